/*
 * Maps between application enum values and file names in both directions: GetFilename gives an
 * application's configuration file name, and GetApplication turns an executable file name back
 * into an enum value. The two maps are not inverses, because ImportPartezis has a config name but
 * no executable match, while UpgradeHcps has an executable match but no config name.
 */
using System;

namespace Quavador.Libraries.Utilities
{
    internal class Application
    {
        /// <summary>
        /// Returns "" for any value without a case, for example UpgradeHcps or Unknown.
        /// </summary>
        public static String GetFilename(QuavadorApplication app)
        {
            switch (app)
            {
                case QuavadorApplication.HcpsClient:
                    return "QuavadorFramework.exe.config";

                case QuavadorApplication.SyncServer:
                    return "Quavador.Hcps.ExtData.SyncServer.exe.config";

                case QuavadorApplication.SyncService:
                    return "Quavador.Hcps.ExtData.SyncService.exe.config";

                case QuavadorApplication.CustQuavadorRemoting:
                    return "Quavador.Hcps.ExtData.Eff.CustQuavadorRemotingService.exe.config";

                case QuavadorApplication.HcpsManager:
                    return "Quavador.Hcps.ConfigManager.exe.config";

                case QuavadorApplication.ImportPartezis:
                    return "Quavador.ImportPartezis.exe.config";

                default:
                    return "";
            }
        }

        public static QuavadorApplication GetApplication(string fileName)
        {
            // Lower-casing makes the match case-insensitive. Only the bare executable name
            // matches, so a full path or a ".exe.config" name falls through. A null fileName
            // throws here.
            switch (fileName.ToLower())
            {
                case "quavadorframework.exe":
                    return QuavadorApplication.HcpsClient;
                case "quavador.hcps.extdata.syncserver.exe":
                    return QuavadorApplication.SyncServer;
                case "quavador.hcps.extdata.syncservice.exe":
                    return QuavadorApplication.SyncService;
                case "quavador.hcps.extdata.eff.custquavadorremotingservice.exe":
                    return QuavadorApplication.CustQuavadorRemoting;
                case "quavador.hcps.configmanager.exe":
                    return QuavadorApplication.HcpsManager;
                case "upgradehcps.exe":
                    return QuavadorApplication.UpgradeHcps;
            }
            // Reached for every name not listed above.
            return QuavadorApplication.Unknown;
        }
    }
}
