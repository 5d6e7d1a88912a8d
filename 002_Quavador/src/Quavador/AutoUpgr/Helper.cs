/*
 * Static helpers for the upgrade launcher. They build a SQL connection from the framework's config
 * file and read the newest build version per type from the Build and BuildDetail tables. Assembly
 * versions are read, and a password is decrypted, inside short-lived AppDomains, so the assemblies
 * loaded for that work are released when each domain unloads. RunPath and AvailableVersion are
 * shared static state: GetCurrentVersionFromDb fills AvailableVersion and callers read it
 * afterwards. Database methods open the connection they are given, so it must be closed on entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using System.Configuration;
using System.Reflection;

namespace Quavador.AutoUpgr
{
    public class Helper
    {
        public static readonly String ManualsFolder = "Manuals";

        /// <summary>
        /// The three arrays are aligned by index. The file at index i is the local reference whose
        /// version is compared with the database's newest build of type VersionRefTypes[i].
        /// </summary>
        public static String[] VersionRefFiles = new[] 
        { 
            "Quavador.EvtLogS.dll",
            "Quavador.Core.dll",
            "QuavadorFramework.Exe",
            "FarPoint.Win.Spread.dll", 
            "Stimulsoft.Report.dll", 
            "SandDock.dll",
            "Quavador.Hcps.BLogic.dll",
            "Quavador.Calendar.dll"
        };
        /// <summary>
        /// Build type keys, matching the [Type] column of [Build] and the keys of AvailableVersion.
        /// </summary>
        public static String[] VersionRefTypes = new[] 
        { 
            "L",
            "O",
            "S",
            "F", 
            "R", 
            "D", 
            "H",
            "C"
        };

        /// <summary>
        /// Wildcard search patterns, aligned by index with VersionRefFiles.
        /// </summary>
        public static String[] VersionRefSearch = new[] 
        { 
            "Quavador.*.dll",
            "Quavador.Core.dll",
            "Quavador*.dll",
            "FarPoint*dll", 
            "Stimulsoft*dll", 
            "SandDock*dll",
            "Quavador.Hcps*dll",
            "Quavador*Calendar*dll"
        };

        /// <summary>
        /// Evaluated once, when the type initializes: the directory holding the running assembly.
        /// </summary>
        public static String RunPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Keyed by build type. GetCurrentVersionFromDb overwrites entries and never clears them,
        /// so a type that has left the database keeps its old value.
        /// </summary>
        public static Dictionary<String, Version> AvailableVersion = new Dictionary<String,Version>();

        /// <summary>
        /// Returns a new connection that is not yet opened. A missing config file and any failure
        /// while reading it are both thrown as exceptions that name the config path.
        /// </summary>
        public static SqlConnection ConnectDatabase()
        {
            String connectionString = String.Empty;

            String configFileName = Path.Combine(Helper.RunPath, "QuavadorFramework.exe.config");

            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = configFileName;
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            if (!config.HasFile)
                throw new Exception("Missing Config file " + config.FilePath);

            try
            {
                // GetType is called with throwOnError false, so a missing type yields null, and
                // the InvokeMember call then fails into the catch below.
                Type type = Assembly.LoadFrom(Path.Combine(Helper.RunPath, "Quavador.BaseUtils.dll")).GetType("Quavador.Libraries.Utilities.SConvert", false, true);
                // args[2] starts as null and is read after the call, so the connection string must
                // come back through the method's third, by-reference argument.
                Object[] args = { config, "quavador", null };
                if ((Boolean)type.InvokeMember("IsV", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, args))
                    connectionString = args[2].ToString();
                else
                {
                    // Fallback when IsV returns false: the string is assembled from appSettings
                    // keys. With Server "srv", QuavadorDb.Database "db", UserId "u" and Options
                    // "Pooling=false", it becomes "Data Source=srv;Initial Catalog=db;User
                    // Id=u;Password=<decrypted>;Pooling=false". A missing key gives a null
                    // element, and the resulting exception is caught below.
                    AppSettingsSection appSettings = config.GetSection("appSettings") as AppSettingsSection;
                    KeyValueConfigurationElement configElement = appSettings.Settings["Server"];
                    StringBuilder connectionText = new StringBuilder("Data Source=");
                    connectionText.Append(configElement.Value);
                    connectionText.Append(";Initial Catalog=");

                    configElement = appSettings.Settings["QuavadorDb.Database"];
                    connectionText.Append(configElement.Value);

                    connectionText.Append(";User Id=");
                    configElement = appSettings.Settings["UserId"];
                    connectionText.Append(configElement.Value);
                    connectionText.Append(";Password=");

                    configElement = appSettings.Settings["Password"];
                    connectionText.Append(Decrypt(configElement.Value));
                    connectionText.Append(";");

                    configElement = appSettings.Settings["Options"];
                    connectionText.Append(configElement.Value);

                    connectionString = connectionText.ToString();
                }
            }
            catch (Exception ex)
            {
                // Wraps every failure from reflection or appSettings, keeping only the inner
                // message.
                throw new Exception("Invalid Config file " + config.FilePath + Environment.NewLine + ex.Message);
            }

            SqlConnection conn = new SqlConnection(connectionString);
            return conn;
        }

        private enum fields { Type, Version };

        /// <summary>
        /// Resolves the name against RunPath rather than the current directory.
        /// </summary>
        public static Version GetAssemblyVersion(String filename)
        {
            return GetAssemblyVersionDyn(Path.Combine(Helper.RunPath, filename));
        }

        /// <summary>
        /// Fills AvailableVersion with one entry per build type, using the maximum ordered by
        /// dbo.ConvertVersion. Opening a connection that is already open throws, so the caller must
        /// pass a closed one; the finally block closes it again.
        /// </summary>
        public static void GetCurrentVersionFromDb(SqlConnection sqlConnection)
        {
            string type;
            Version version;

            SqlCommand cmd = new SqlCommand("SELECT [Type], MAX(dbo.ConvertVersion([VersionNr])) AS [VersionNr] FROM [Build] GROUP BY [Type]", sqlConnection);

            sqlConnection.Open();
            try
            {
                SqlDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    type = reader[0] as String;
                    // A NULL, non-string or malformed value also lands in the catch. That type is
                    // then recorded as version 0.0 after a message box is shown.
                    try { version = new Version(reader[1] as String); }
                    catch (Exception ex) { version = new Version(); MessageBox.Show("Invalid versions in the database" + ex.Message); }
                    AvailableVersion[type] = version;
                }
                reader.Close();
                cmd.Dispose();
            }
            finally { sqlConnection.Close(); }
        }

        /// <summary>
        /// Selects rows marked Forced whose AssemblyVersion equals the newest build of their own
        /// type. The connection is left open, and the reader is returned live, so the caller must
        /// close both.
        /// </summary>
        public static SqlDataReader GetForcedFilesFromDb(SqlConnection sqlConnection)
        {
            SqlCommand cmd = new SqlCommand(
@"SELECT [BuildType], [AssemblyName], [AssemblyVersion], [CreationDate] 
FROM [BuildDetail] bd 
WHERE 
  dbo.ConvertVersion([AssemblyVersion]) = (SELECT MAX(dbo.ConvertVersion([VersionNr])) AS [VersionNr] FROM [Build] b WHERE b.[Type] = bd.[BuildType] GROUP BY [Type]) 
  AND [Forced] = 1", sqlConnection);

            sqlConnection.Open();
            return cmd.ExecuteReader();
        }

        /// <summary>
        /// Runs DecryptViaUtils in a separate AppDomain and passes the value in and out through the
        /// "pwd" data slot. Unloading the domain releases the utility assemblies it loaded. On any
        /// failure it shows a message box and returns an empty string.
        /// </summary>
        private static String Decrypt(String password)
        {
            try
            {
                AppDomain encDomain = AppDomain.CreateDomain("NewAppDomain");
                encDomain.SetData("pwd", password);
                encDomain.DoCallBack(new CrossAppDomainDelegate(DecryptViaUtils));
                String result = encDomain.GetData("pwd") as String;
                AppDomain.Unload(encDomain);
                return result;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error Loading Utils:" + ex.Message);
            }
            return String.Empty;
        }

        /// <summary>
        /// Runs inside the child domain, so AppDomain.CurrentDomain refers to that domain's data
        /// slots. It first tries General.Decrypt and falls back to Encryption.DecryptAesStandard
        /// only when that result is null or empty.
        /// </summary>
        private static void DecryptViaUtils()
        {
            Assembly encDll = Assembly.LoadFrom(Path.Combine(Helper.RunPath, "Quavador.Utils.dll"));
            String password = AppDomain.CurrentDomain.GetData("pwd") as String;
            String decrypted = (String)encDll.GetType("Quavador.Libraries.Utilities.General", false, true).InvokeMember("Decrypt", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new Object[] { password });
            if (String.IsNullOrEmpty(decrypted))
            {
                encDll = Assembly.LoadFrom(Path.Combine(Helper.RunPath, "Quavador.BaseUtils.dll"));
                decrypted = (String)encDll.GetType("Quavador.Libraries.Utilities.Encryption", false, true).InvokeMember("DecryptAesStandard", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new Object[] { password });
            }

            AppDomain.CurrentDomain.SetData("pwd", decrypted);
        }

        /// <summary>
        /// Uses the same AppDomain pattern, with "file" as input and "version" as output, so the
        /// inspected assembly is not kept loaded in this process. It returns version 0.0 when
        /// anything fails.
        /// </summary>
        private static Version GetAssemblyVersionDyn(String fullPathAndFilename)
        {
            try
            {
                AppDomain versionDomain = AppDomain.CreateDomain("NewAppDomain");
                versionDomain.SetData("file", fullPathAndFilename);
                versionDomain.DoCallBack(new CrossAppDomainDelegate(GetAssemblyVersionDyn));
                Version ret = versionDomain.GetData("version") as Version;
                AppDomain.Unload(versionDomain);
                return ret;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error Loading Utils:" + ex.Message);
            }
            return new Version();
        }

        /// <summary>
        /// Sets "version" on both paths. On failure the value is 0.0, so the caller's GetData finds
        /// a value even when loading fails.
        /// </summary>
        private static void GetAssemblyVersionDyn()
        {
            string file=String.Empty;
            try
            {
                file = AppDomain.CurrentDomain.GetData("file") as String;
                AssemblyName an = Assembly.LoadFrom(file).GetName();
                AppDomain.CurrentDomain.SetData("version", an.Version);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load version info off: " + file + "\n" + ex.Message);
                AppDomain.CurrentDomain.SetData("version", new Version());
            }
        }

        /// <summary>
        /// Returns null, not an empty array, when the directory is missing. The second argument is
        /// a search pattern, such as "*.dll", not a bare extension.
        /// </summary>
        public static FileInfo[] GetFiles(string directoryPath, string fileExtension)
        {
            DirectoryInfo exeDir;

            if (Directory.Exists(directoryPath))
            {
                exeDir = new DirectoryInfo(directoryPath);
                return exeDir.GetFiles(fileExtension);
            }
            return null;
        }

        /// <summary>
        /// Makes up to three attempts and sleeps one second after each failure. After the third
        /// failure it gives up without reporting.
        /// </summary>
        public static void UpdateFileCreationDate(String fileFullPath, DateTime creationDate)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    FileInfo backFile = new FileInfo(fileFullPath);
                    // The chained assignment sets the access, write and creation times to the same
                    // value, right to left.
                    backFile.CreationTime = backFile.LastWriteTime = backFile.LastAccessTime = creationDate;
                    break;
                }
                catch
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Removes all files and, recursively, all subdirectories, but keeps the directory itself.
        /// A missing directory is a no-op, and delete errors propagate to the caller.
        /// </summary>
        public static void EmptyDirectory(String directoryPath)
        {
            DirectoryInfo directory = new DirectoryInfo(directoryPath);
            if (directory.Exists)
            {
                directory.GetFiles().ToList().ForEach(x => x.Delete());
                directory.GetDirectories().ToList().ForEach(x => x.Delete(true));
            }
        }
    }
}
