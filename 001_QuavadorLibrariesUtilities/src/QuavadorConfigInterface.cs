/*
 * Declares three enums naming databases, database settings and started applications; none sets
 * explicit values, so each enum's members count up from zero.
 */
using System.Linq;

namespace Quavador.Libraries.Utilities
{
    // Databases
    public enum Database {Hcps, QuavadorDb, Effnet};

    // Settings from any quavador database
    public enum QuavadorSetting { Server, UserId, Password, Options, Database, DbInfo, DbInfo_Namespace, QuavadorDb_Database, QuavadorDb_DbInfo, QuavadorDb_DbInfo_Namespace, LogonAssembly, LogonUseSystemUser, LastUsedLanguage, HCPSAssemblyID, HCPSFormID, ClientPort, EfficientPort,ProgramFolder, BackupFolder, RestoreFolder, Configurations, DefaultConfiguration, LogFolder, VirtualDirectory,PerformanceTracing }

    // Possible sagaclients started
    public enum QuavadorApplication
    {
        /// <summary>
        /// Value 0, so a default-initialised QuavadorApplication reads as HcpsClient, not Unknown.
        /// </summary>
        HcpsClient,
        SyncServer,
        SyncService,
        CustQuavadorRemoting,
        HcpsManager,
        ImportPartezis,
        UpgradeHcps,
        /// <summary>
        /// Value 7; inserting members above it shifts this number.
        /// </summary>
        Unknown
    }
}
