using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Text;

namespace Quavador.Libraries.Utilities
{
   /// <summary>
   /// Configuration object that contains all needed Settings for the Hcps
   /// Applications
   /// </summary>
   public class Config
   {
      /// <summary>
      /// Runs once before first use of Config: the application table is created first because
      /// ReadSettingsFromExecutingConfigFile fills it through GetApplicationSettings.
      /// </summary>
      static Config()
      {
         // The capacity is only a sizing hint taken from the number of QuavadorApplication names;
         // the table still grows if more are added.
         _Applications = new Hashtable(Enum.GetNames(typeof(QuavadorApplication)).Length);
         // Fill application settings with values from App.config
         ReadSettingsFromExecutingConfigFile();
      }
      
      #region Methode Generate xml

      /// <summary>
      /// Get application settings by the specified application. If the application setting does
      /// not exist, the method "SetDefaultValues" is called
      /// </summary>
      /// <param name="app"></param>
      /// <returns></returns>
      private static Hashtable GetApplicationSettings(QuavadorApplication app)
      {
         // Settings of an application are created lazily on first access, so every public getter
         // and setter sees that application's defaults without any explicit initialization.
         if (!_Applications.Contains(app))
         {
            _Applications[app] = new Hashtable();
            // Defaults are filled after the table is stored, so SetDefaultValues writes straight
            // into the instance that later callers get back.
            SetDefaultValues(app, (Hashtable)_Applications[app]);
         }
         return (Hashtable)_Applications[app];
      }
      /// <summary>
      /// Generates an Xml out of the properties of the config object
      /// </summary>
      /// <returns></returns>
      public static string GenerateXml(QuavadorApplication app)
      {
         Hashtable appSetting = GetApplicationSettings(app);
         //Liste solange in einem StringBuilder vor, bis die Datei geschrieben werden soll
         StringBuilder strBuilder = new StringBuilder();
         strBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n");
         strBuilder.Append("<configuration>\r\n");
         strBuilder.AppendLine("   <configSections>");
         strBuilder.AppendLine("      <section name = \"log4net\" type = \"log4net.Config.Log4NetConfigurationSectionHandler, log4net\" />");
         strBuilder.AppendLine("   </configSections>");
         strBuilder.Append("\t<appSettings>\r\n");
         string key, value;
         // Hashtable order is not defined, so the order of the add lines in the written file can
         // change between runs.
         foreach (object keyValue in appSetting.Keys)
         {
            // Enum keys are written by their string value, while keys added through AddValue are
            // plain strings and are written as they are.
            if (keyValue is QuavadorSetting)
            {
               key = string.Format("\t\t<add key=\"{0}\"", Setting.GetStringValue((QuavadorSetting)keyValue));
            }
            else
            {
               key = string.Format("\t\t<add key=\"{0}\"", keyValue.ToString());
            }
            // Pads so value attributes line up at column 40; a key line of 40 or more characters
            // still gets one space. Example: a key part of 25 characters gets 15 spaces. Values
            // are inserted without XML escaping.
            value = string.Format("{0}value=\"{1}\"/>", new string(' ', Math.Max(1, 40 - key.Length)), appSetting[keyValue]);
            strBuilder.Append(key + value + "\r\n");
         }
         strBuilder.Append("\t</appSettings>\r\n");
         // The log4net block is only written for applications whose defaults include LogFolder,
         // that is the ones set up by SetFrameworkDefaultValues.
         if (appSetting.ContainsKey(QuavadorSetting.LogFolder))
         {
            const string Workflow = "Workflow";
            const string Framework = "FrameWork";
            strBuilder.AppendLine("   <log4net debug=\"false\" >");
            GenerateLog4NetAppender(strBuilder, appSetting, app, Workflow);
            GenerateLog4NetAppender(strBuilder, appSetting, app, Framework);
            strBuilder.AppendLine("      <root>");
            strBuilder.AppendLine("         <level value=\"WARN\" />");
            // Root logs only to the Workflow appender; the Framework logger is non-additive so its
            // entries go only to its own file and not also to the root appender.
            strBuilder.AppendLine("         <appender-ref ref=\"" + Workflow + "Log\" />");
            strBuilder.AppendLine("      </root>");
            strBuilder.AppendLine("      <logger additivity = \"false\" name = \"" + Framework + "Log\" >");
            strBuilder.AppendLine("        <level value = \"WARN\" />");
            strBuilder.AppendLine("        <appender-ref ref= \"" + Framework + "Log\" />");
            strBuilder.AppendLine("      </logger >");
            strBuilder.AppendLine("   </log4net>");
         }
         strBuilder.Append("</configuration>\r\n");
         return strBuilder.ToString();
      }
      private static void GenerateLog4NetAppender(StringBuilder sb, Hashtable appSettings, QuavadorApplication app, string logName)
      {
         sb.AppendLine("      <appender name=\"" + logName + "Log\" type=\"log4net.Appender.RollingFileAppender\" >");
         // Produces a file path like "<LogFolder>\HcpsClient.Workflow.log"; a LogFolder ending in
         // a backslash gives a doubled separator.
         sb.AppendLine(string.Format("         <file value=\"{0}\\{1}.{2}.log\" />", appSettings[QuavadorSetting.LogFolder], app.ToString(), logName));
         sb.AppendLine("         <appendToFile value=\"true\" />");
         sb.AppendLine("         <maxSizeRollBackups value=\"10\" />");
         sb.AppendLine("         <maximumFileSize value=\"10MB\" />");
         // Rolling is by size only, so datePattern has no effect here; at most 10 backups of 10MB
         // each are kept per log.
         sb.AppendLine("         <rollingStyle value=\"Size\" />");
         sb.AppendLine("         <staticLogFileName value=\"true\" />");
         sb.AppendLine("         <datePattern value=\"dd.MM.yyyy'.log'\" />");
         sb.AppendLine("         <layout type=\"log4net.Layout.PatternLayout\" >");
         sb.AppendLine("            <conversionPattern value=\"%d ; %-22.22c{1} ; %-18.18M ; %m%n\" /> ");
         sb.AppendLine("         </layout>");
         sb.AppendLine("      </appender>");
      }
      #endregion Methode Generate xml

      #region Methoden Save, NewSave

      /// <summary>
      /// Saves all settings to the configuration file
      /// </summary>
      public static void Save()
      {
         // Writes next to the entry executable as "<exe>.config", the file ConfigurationManager
         // reads on the next start.
         Save(_ExecutingApplication, Assembly.GetEntryAssembly().Location + ".config");
      }
      /// <summary>
      /// Saves all settings to the configuration file in one folder
      /// </summary>
      /// <param name="app"></param>
      /// <param name="folder"></param>
      public static void SaveToFolder(QuavadorApplication app, String folder)
      {
         // Makes sure the folder and file name are joined with exactly one backslash.
         if (!folder.EndsWith("\\"))
         {
            folder += "\\";
         }
         Save(app, folder + Quavador.Libraries.Utilities.Application.GetFilename(app));
      }
      /// <summary>
      /// Saves all settings of one Application to the config file
      /// </summary>
      /// <param name="app"></param>
      /// <param name="fileName"></param>
      public static void Save(QuavadorApplication app, String fileName)
      {
         // StreamWriter overwrites an existing file and writes UTF-8, matching the declared
         // encoding.
         using (StreamWriter file = new StreamWriter(fileName))
         {
            file.WriteLine(GenerateXml(app));
         }
      }
      #endregion MethodenSave, NewSave

      #region Methoden SetValue, GetValue

      /// <summary>
      /// Get the value of the specified setting
      /// </summary>
      /// <param name="setting"></param>
      /// <returns></returns>
      public static string GetValue(QuavadorSetting setting)
      {
         return GetValue(_ExecutingApplication, setting);
      }
      /// <summary>
      /// Get the value for a setting of the specified application
      /// </summary>
      /// <param name="app"></param>
      /// <param name="setting"></param>
      /// <returns></returns>
      public static string GetValue(QuavadorApplication app, QuavadorSetting setting)
      {
         // Settings that are not part of this application's defaults return "" rather than
         // throwing.
         if (GetApplicationSettings(app).Contains(setting))
         {
            // Encrypted settings are stored encrypted in the table and in the written file, and
            // are decrypted only when read.
            if (Setting.IsEncrypted(setting))
            {
               return General.Decrypt(GetApplicationSettings(app)[setting].ToString());
            }
            else
            {
               return GetApplicationSettings(app)[setting].ToString();
            }
         }
         else
         {
            return "";
         }
      }
      /// <summary>
      /// Set the value for a setting of the executing application
      /// </summary>
      /// <param name="setting"></param>
      /// <param name="theValue"></param>
      public static void SetValue(QuavadorSetting setting, string theValue)
      {
         SetValue(_ExecutingApplication, setting, theValue);
      }

      public static void SetValue(QuavadorApplication application, QuavadorSetting setting, string theValue)
      {
         SetValue(GetApplicationSettings(application), setting, theValue);
      }
      // Set a value to an application setting hashtable
      private static void SetValue(Hashtable appSettings, QuavadorSetting setting, string theValue)
      {
         // Only settings already present, meaning those set up by the defaults, can be changed;
         // any other setting is silently ignored.
         if (appSettings.Contains(setting))
         {
            // The value is encrypted before storing, so GetValue returns the plain text again
            // through General.Decrypt.
            appSettings[setting] = Setting.IsEncrypted(setting) ? Encryption.EncryptAes(theValue, default(EncryptionAesType), null) : theValue;
         }
      }
      /// <summary>
      /// Adds one key/value pair to the setting/value pair of the specified applicaiton.
      /// Can only be used for settings that are not stored in QuavadorApp.config .
      /// </summary>
      /// <param name="application"></param>
      /// <param name="setting"></param>
      /// <param name="theValue"></param>
      public static void AddValue(QuavadorApplication application, string setting, string theValue)
      {
         // Unlike SetValue this adds any string key, and never encrypts; the key is a string and
         // so never matches a QuavadorSetting lookup.
         GetApplicationSettings(application)[setting] = theValue;
      }
      /// <summary>
      /// Adds one key/value pair to the setting/value pair of the executing applicaiton.
      /// Can only be used for settings that are not stored in QuavadorApp.config .
      /// </summary>
      /// <param name="setting"></param>
      /// <param name="theValue"></param>
      public static void AddValue(string setting, string theValue)
      {
         AddValue(_ExecutingApplication, setting, theValue);
      }
      /// <summary>
      /// Get the value of the specified setting
      /// </summary>
      /// <param name="setting"></param>
      /// <returns></returns>
      public static string GetValue(string setting)
      {
         return GetValue(_ExecutingApplication, setting);
      }
      /// <summary>
      /// Get the value for a setting of the specified application
      /// </summary>
      /// <param name="application"></param>
      /// <param name="setting"></param>
      /// <returns></returns>
      public static string GetValue(QuavadorApplication application, string setting)
      {
         return GetValue(GetApplicationSettings(application), setting);
      }
      /// <summary>
      /// Only string keys added by AddValue match here; enum-keyed settings are not found by their
      /// name.
      /// </summary>
      private static string GetValue(Hashtable appSettings, string setting)
      {
         if (appSettings.Contains(setting))
         {
            return appSettings[setting].ToString();
         }
         return "";
      }
      /// <summary>
      /// Sets the values in a hashtable to the specified application. The key of a
      /// hashtale entry must be the string-value of a QuavadorSetting!
      /// </summary>
      /// <param name="app">Application to assign settings to</param>
      /// <param name="newValues">Hashtable with name-value pairs</param>
      public static void SetValues(QuavadorApplication app, Hashtable newValues)
      {
         QuavadorSetting setting;
         Hashtable appSettings = GetApplicationSettings(app);
         foreach (object keyValuePair in newValues.Keys)
         {
            try
            {
               // Parsing ignores case; keys that are not setting names throw and are skipped by
               // the catch, as is a null value through ToString.
               setting = (QuavadorSetting)Enum.Parse(typeof(QuavadorSetting), keyValuePair.ToString(), true);
               SetValue(appSettings, setting, newValues[keyValuePair].ToString());
            }
            catch (Exception)
            {
               // do nothing, only valid settings are taken over
            }
         }
      }

      #endregion Methoden SetValue, GetValue

      #region Methoden Initialize, Read

      /// <summary>
      /// Sets the default values for all applications
      /// </summary>
      private static void SetDefaultValues(QuavadorApplication app, Hashtable keyValue)
      {
         switch (app)
         {
            // Fill application setting hashtable with important parameters and default values
            case QuavadorApplication.HcpsClient :
               SetFrameworkDefaultValues(keyValue);
               // Set after the framework defaults so this client's LogonAssembly overrides the
               // common default value.
               keyValue[QuavadorSetting.LogonAssembly] = "20";
               keyValue[QuavadorSetting.HCPSAssemblyID] = Setting.GetDefaultValue(QuavadorSetting.HCPSAssemblyID);
               keyValue[QuavadorSetting.HCPSFormID] = Setting.GetDefaultValue(QuavadorSetting.HCPSFormID);
               keyValue[QuavadorSetting.PerformanceTracing] = Setting.GetDefaultValue(QuavadorSetting.PerformanceTracing);
               break;
            case QuavadorApplication.SyncServer:
            case QuavadorApplication.SyncService:
            case QuavadorApplication.ImportPartezis:
               SetFrameworkDefaultValues(keyValue);
               keyValue[QuavadorSetting.ClientPort] = Setting.GetDefaultValue(QuavadorSetting.ClientPort);
               keyValue[QuavadorSetting.EfficientPort] = Setting.GetDefaultValue(QuavadorSetting.EfficientPort);
               break;
            // No database or log settings are added, so no log4net section is generated for this
            // application.
            case QuavadorApplication.CustQuavadorRemoting:
               keyValue[QuavadorSetting.EfficientPort] = Setting.GetDefaultValue(QuavadorSetting.EfficientPort);
               break;
            case QuavadorApplication.HcpsManager :
               SetDatabaseDefaultValues(keyValue);
               keyValue[QuavadorSetting.ProgramFolder] = Setting.GetDefaultValue(QuavadorSetting.ProgramFolder);
               keyValue[QuavadorSetting.BackupFolder] = Setting.GetDefaultValue(QuavadorSetting.BackupFolder);
               keyValue[QuavadorSetting.RestoreFolder] = Setting.GetDefaultValue(QuavadorSetting.RestoreFolder);
               keyValue[QuavadorSetting.Configurations] = Setting.GetDefaultValue(QuavadorSetting.Configurations);
               keyValue[QuavadorSetting.DefaultConfiguration] = Setting.GetDefaultValue(QuavadorSetting.DefaultConfiguration);                              
               break;
         }
      }
      private static void SetFrameworkDefaultValues(Hashtable keyValue)
      {
         SetDatabaseDefaultValues(keyValue);
         keyValue[QuavadorSetting.Database] = Setting.GetDefaultValue(QuavadorSetting.Database);
         keyValue[QuavadorSetting.DbInfo] = Setting.GetDefaultValue(QuavadorSetting.DbInfo);
         keyValue[QuavadorSetting.DbInfo_Namespace] = Setting.GetDefaultValue(QuavadorSetting.DbInfo_Namespace);
         keyValue[QuavadorSetting.QuavadorDb_Database] = Setting.GetDefaultValue(QuavadorSetting.QuavadorDb_Database);
         keyValue[QuavadorSetting.QuavadorDb_DbInfo] = Setting.GetDefaultValue(QuavadorSetting.QuavadorDb_DbInfo);
         keyValue[QuavadorSetting.QuavadorDb_DbInfo_Namespace] = Setting.GetDefaultValue(QuavadorSetting.QuavadorDb_DbInfo_Namespace);
         keyValue[QuavadorSetting.LogonAssembly] = Setting.GetDefaultValue(QuavadorSetting.LogonAssembly);
         keyValue[QuavadorSetting.LogonUseSystemUser] = Setting.GetDefaultValue(QuavadorSetting.LogonUseSystemUser);
         keyValue[QuavadorSetting.LastUsedLanguage] = Setting.GetDefaultValue(QuavadorSetting.LastUsedLanguage);
         keyValue[QuavadorSetting.LogFolder] = Setting.GetDefaultValue(QuavadorSetting.LogFolder);
      }
      private static void SetDatabaseDefaultValues(Hashtable keyValue)
      {
         keyValue[QuavadorSetting.Server] = Setting.GetDefaultValue(QuavadorSetting.Server);
         keyValue[QuavadorSetting.UserId] = Setting.GetDefaultValue(QuavadorSetting.UserId);
         keyValue[QuavadorSetting.Password] = Setting.GetDefaultValue(QuavadorSetting.Password);
         keyValue[QuavadorSetting.Options] = Setting.GetDefaultValue(QuavadorSetting.Options);
      }
      #endregion Methoden Initialize, Read

      #region Eigenschaften System und ExecutingClientApplication

      /// <summary>
      /// Fills up applications with the valid settings read from the app.config file.
      /// If a setting is not defined within the app.config file, the default value of the
      /// setting is taken
      /// </summary>
      private static void ReadSettingsFromExecutingConfigFile()
      {
         // Only the executing application is read from App.config; other applications keep their
         // defaults until set.
         Hashtable appSettings = GetApplicationSettings(ExecutingApplication);
         // fill app.settings with values from app.config
         foreach (QuavadorSetting setting in ((Hashtable)appSettings.Clone()).Keys)
         {
            // Settings not in App.config keep their default; values read here are taken as stored,
            // so encrypted settings are expected to be encrypted in the file.
            if (ConfigurationManager.AppSettings[Setting.GetStringValue(setting)] != null)
            {
               appSettings[setting] = ConfigurationManager.AppSettings[Setting.GetStringValue(setting)];
            }
         }
      }

      /// <summary>
      /// Return the executing application enum, e.g. QuavadorApplication.HcpsClient
      /// </summary>
      public static QuavadorApplication ExecutingApplication
      {
         get
         {
            // The name is resolved once and cached; an empty name marks it as not yet resolved.
            if (_ExecutingApplicationName.Length == 0)
            {
               // GetEntryAssembly is used, so the executable's file name decides the application,
               // not the name of this library.
               _ExecutingApplicationName = Assembly.GetEntryAssembly().Location;
               int pos = _ExecutingApplicationName.LastIndexOf(Path.DirectorySeparatorChar);
               if (pos != -1)
               {
                  _ExecutingApplicationName = _ExecutingApplicationName.Substring(pos + 1);
               }
               _ExecutingApplication = Quavador.Libraries.Utilities.Application.GetApplication(_ExecutingApplicationName);
            }
            return _ExecutingApplication;
         }
      }

      #endregion Eigenschaften System und ExecutingClientApplication

      #region member variables
      /// <summary>
      /// Holds the settings of all HCPS Sagaapplications. Application setting Ids are the keys.
      /// Values are sotred as strings.
      /// </summary>
      private static Hashtable _Applications;
      private static string _ExecutingApplicationName = "";
      /// <summary>
      /// Until ExecutingApplication is read, this holds the enum's default value, which is what
      /// Save and the setters use.
      /// </summary>
      private static QuavadorApplication _ExecutingApplication;
      #endregion member variables
   }
}
