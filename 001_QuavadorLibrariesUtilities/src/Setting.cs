/*
 * Supplies three things for each setting enum value: its settings key, a built-in default, and
 * whether it is marked encrypted. GetStringValue derives the key from the enum name alone.
 * GetDefaultValue returns a hard-coded fallback as a string, and IsEncrypted marks only Password.
 */
using System;
using System.Windows.Forms;
using Quavador.Libraries.Utilities.Enums;

namespace Quavador.Libraries.Utilities
{
    internal class Setting
    {
        /// <summary>
        /// Turns an enum name into a settings key by replacing underscores with dots, e.g.
        /// QuavadorDb_DbInfo becomes "QuavadorDb.DbInfo".
        /// </summary>
        public static String GetStringValue(QuavadorSetting setting)
        {
            return setting.ToString().Replace('_', '.');
        }

        /// <summary>
        /// Every default is returned as text, including numbers and flags, for example "8085" for
        /// ClientPort and "true" for LogonUseSystemUser.
        /// </summary>
        public static String GetDefaultValue(QuavadorSetting setting)
        {
            switch (setting)
            {
                case QuavadorSetting.Server:
                    // Server defaults to the local computer's name. If reading it throws, the
                    // result is "".
                    try
                    { 
                        return SystemInformation.ComputerName; 
                    }
                    catch
                    {
                        return "";
                    }
                case QuavadorSetting.UserId:
                    return "sa";
                case QuavadorSetting.Password:
                    return "";
                case QuavadorSetting.Options:
                    // These are ADO.NET connection-string keywords: at most 5 pooled connections,
                    // pooling on, and integrated Windows authentication off.
                    return "Max Pool Size=5;Pooling=true;Integrated Security=False";
                case QuavadorSetting.Database:
                    return "Hcps";
                case QuavadorSetting.DbInfo:
                    return "Quavador.Hcps.DbInfo";
                case QuavadorSetting.DbInfo_Namespace:
                    return "Hcps";
                case QuavadorSetting.QuavadorDb_Database:
                    return "QuavadorDb";
                case QuavadorSetting.QuavadorDb_DbInfo:
                    return "Quavador.DbInfo.QuavadorDb";
                case QuavadorSetting.QuavadorDb_DbInfo_Namespace:
                    return "QuavadorDb";
                case QuavadorSetting.LogonAssembly:
                    return "19";
                case QuavadorSetting.LogonUseSystemUser:
                    return "true";
                case QuavadorSetting.LastUsedLanguage:
                    return "1";
                case QuavadorSetting.HCPSAssemblyID:
                    return "13";
                case QuavadorSetting.HCPSFormID:
                    return "6";
                case QuavadorSetting.ClientPort:
                    return "8085";
                case QuavadorSetting.EfficientPort:
                    return "8086";
                case QuavadorSetting.ProgramFolder:
                    // Folder defaults are fixed literal paths and are not read from the
                    // environment.
                    return "c:\\Program files\\Quavador\\Hcps";
                case QuavadorSetting.BackupFolder:
                    return "c:\\Program files\\Quavador\\Hcps\\DbBackup";
                case QuavadorSetting.RestoreFolder:
                    return "c:\\Program files\\Quavador\\Hcps";
                case QuavadorSetting.Configurations:
                    return "Hcps";
                case QuavadorSetting.DefaultConfiguration:
                    return "Hcps";
                case QuavadorSetting.LogFolder:
                    return "C:\\log";
                case QuavadorSetting.PerformanceTracing:
                    // Stores the enum's integer value as text rather than its name, so the string
                    // depends on PerfTracing's numbering.
                    return ((int)PerfTracing.UseSystemSetting).ToString();
            }

            // Any setting without a case gets "", the same result as Password's explicit default
            // and Server's failure fallback, so an empty result does not say which case applied.
            return "";
        }

        /// <summary>
        /// True only for Password; every other setting, including connection options, yields false.
        /// </summary>
        public static Boolean IsEncrypted(QuavadorSetting setting)
        {
            return (setting == QuavadorSetting.Password);
        }
    }
}
