/*
 * Holds installation and connection settings as public fields and properties shaped for XML
 * serialization, with runtime-only values marked XmlIgnore. The parameterless constructor fills
 * defaults and ends with SetDefaultProperties; the copy constructor starts from those defaults and
 * copies a subset from a source. Derived members combine the raw settings: Extension suffixes
 * database names, BackupFolder and BackupExtension give backup paths, and Server, UserId and the
 * decrypted password feed the connection strings. The backup and restore helpers return T-SQL
 * text, the restore one after querying the server for the backup's file list.
 */
using System.Xml.Serialization;
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Collections.Generic;
using Quavador.Libraries.Utilities.Enums;

namespace Quavador.Libraries.Utilities
{
    public class QuavadorConfig
    {
        /// <summary>
        /// Suffix appended to database names by GetDatabase and CreateEffConnectionString, and the
        /// backup suffix while BackupExtension is unset.
        /// </summary>
        public string Extension;
        public string Server;
        public string UserId;
        /// <summary>
        /// AES-encrypted SQL password; write it through Password and read it through ClearPassword.
        /// </summary>
        public string EncPassword;
        public bool Trusted;
        public string Database;
        public string DbInfo;
        public string DbInfo_Namespace;
        public string QuavadorDb_Database;
        public string QuavadorDb_DbInfo;
        public string QuavadorDb_DbInfo_Namespace;
        public int LogonAssembly;
        public bool LogonUseSystemUser;
        public int LastUsedLanguage;
        public int HCPSAssemblyID;
        public int HCPSFormID;
        public string ProgramFolder;
        public string BackupFolder;
        public string RestoreFolder;
        public string EffFolder;
        public string LogFolder;
        public string ServiceName;
        public string ServiceDispName;
        public int ClientPort;
        public int EfficientPort;
        public bool IncludeEffInBuRestore;
        public bool IncludeEffnetXml;
        public bool IsDefault;
        public string SSSyncServer;
        public int SSGenerationDays;
        public DateTime SSOnlineFrom;
        public DateTime SSOnlineTo;
        public DateTime SSRestartTime;
        public string EffIIS;
        public string EffConnectionString;
        public string EffURL;
        public string EffUser;
        public string EffPwd;
        public string PartFTPServer;
        public int PartFTPPort;
        public string PartFTPUser;
        public string PartFTPEncPwd;
        public string PartFTPFolder;
        public string PartUpFolder;
        public string ImportCommType;
        public string ExportCommType;
        public bool IsWeb;
        public bool WebLogonActiveDirectory;
        public bool WebSQLWinAuthentication;
        public bool WebIsTest;
        public string WebDefaultsiteName;
        public bool WebAzureADFSLogon;
        public string WebAzureADFSClientId { get; set; }
        public string WebAzureADFSAuthority { get; set; }
        public string WebAzureADFSRedirectUri { get; set; }
        public string WebAzureADFSLogoutRedirectUri { get; set; }
        public string WebAzureADFSClientSecret { get; set; }

        public bool WebCognitoLogon;
        public string WebCognitoClientId { get; set; }
        public string WebCognitoClientSecret { get; set; }
        public string WebCognitoAuthority { get; set; }
        public string WebCognitoRedirectUri { get; set; }
        public string WebCognitoLogoutRedirectUri { get; set; }
        public string WebCognitoLocalHostPort { get; set; }

        public bool WebAdfsLogon { get; set; }
        public string WebAdfsMetadataAddress { get; set; }
        public string WebAdfsLoadBalancerAddress { get; set; }
        public string WebAdfsRedirectUri { get; set; }
        public string WebAdfsLogoutRedirectUri { get; set; }
        public string WebAdfsWtRealm { get; set; }

        public bool WebHrAccessLogon { get; set; }
        public string WebHrAccessSSOUri { get; set; }

        /// <summary>
        /// Seconds for the HSTS max-age; the default 31536000 equals 365 days.
        /// </summary>
        public int WebHSTSMaxAge { get; set; }

        public bool XpsTracing;
        public bool XpsSSL;
        public string XpsLogFile;
        public string XpsDomain;
        public string XpsExtension;
        public string XpsHost;
        public int XpsPort;
        public string XpsDateSeparator;
        public int XpsSessionTimeout;
        public string XpsOnWebName;
        public string XpsServiceName;
        public string PartVersion;
        private Version _version;
        /// <summary>
        /// Sentinel meaning no backup extension has been set, so BackupExtension falls back to
        /// Extension.
        /// </summary>
        private const string _noBackupExt = "$$_€€";
        private string _backupExtension;
        public string IpAddress;

        public string BindingInformation
        {
            // IIS binding in ip:port:host form; the defaults give "*:443:" followed by the machine
            // name.
            get { return String.Format("{0}:{1}:{2}", IpAddress, XpsPort, XpsHost); }
        }

        public string SslCertificateThumbprint;
        public string ApplicationPoolName;


        public bool DebugFolderSet
        {
            // A program folder containing "QuavadorLibs" is treated as a development layout and
            // the Plan@Quavador subfolders are not appended.
            get { return ProgramFolder.IndexOf("QuavadorLibs", StringComparison.OrdinalIgnoreCase) >= 0; }
        }
        
        /// <summary>
        /// ProgramFolder with trailing backslashes trimmed plus the fixed application subfolder, or
        /// without it in a development layout: "D:\Apps\" gives "D:\Apps" followed by the
        /// subfolder. The Bin and Client variants follow the same rule.
        /// </summary>
        public string ApplicationFolder
        {
            get
            {
                return ProgramFolder.TrimEnd(new char[] { '\\' }) +
                    (DebugFolderSet ? string.Empty : @"\Plan@Quavador");
            }
        }

        public string ApplicationBinFolder
        {
            get 
            {
                return ProgramFolder.TrimEnd(new char[] { '\\' }) +
                    (DebugFolderSet ? string.Empty : @"\Plan@Quavador\BIN");
            }
        }

        public string ApplicationClientFolder
        {
            get 
            {
                return ProgramFolder.TrimEnd(new char[] { '\\' }) +
                    (DebugFolderSet ? string.Empty : @"\Plan@Quavador\Client");
            }
        }

        public bool IsSSL {get;set;}


        public int PerformanceTracing { get; set; }

        /// <summary>
        /// Returns Extension while the field holds the sentinel; any other value set here, even an
        /// empty string, fixes the suffix independently of Extension.
        /// </summary>
        public string BackupExtension 
        {
            get { return _backupExtension != _noBackupExt ? _backupExtension : Extension; }
            set { _backupExtension = value; }
        }
     
        /// <summary>
        /// The getter always returns an empty string, so serialization writes no clear text; a null
        /// or empty value leaves EncPassword unchanged, which also stops the empty element read
        /// back from XML from wiping the stored password.
        /// </summary>
        public string Password
        {
            get { return string.Empty; }
            set {
                if (!string.IsNullOrEmpty(value))
                    EncPassword = Encryption.EncryptAes(value, EncryptionAesType.Default);  
            }
        }

        /// <summary>
        /// Tries AES decryption first and falls back to General.Decrypt when that yields null or
        /// empty.
        /// </summary>
        [XmlIgnore]
        public string ClearPassword
        {
            get {
                string clearPwd = Encryption.DecryptAes(EncPassword, EncryptionAesType.Default);
                if (string.IsNullOrEmpty(clearPwd))
                    clearPwd = Quavador.Libraries.Utilities.General.Decrypt(EncPassword);
                return clearPwd;
            }
        }

        /// <summary>
        /// Only PartFTPEncPwd is serialized; this property converts through General.Encrypt and
        /// General.Decrypt on every access.
        /// </summary>
        [XmlIgnore]
        public string PartFTPPwd
        {
            get {return General.Decrypt(PartFTPEncPwd);}
            set {PartFTPEncPwd = General.Encrypt(value);}
        }

        /// <summary>
        /// Setting Version also marks VersionChecked; both are runtime state kept out of the XML.
        /// </summary>
        [XmlIgnore]
        public Version Version
        {
            get { return _version; }
            set 
            {
                _version = value;
                VersionChecked = true;
            }
        }

        [XmlIgnore]
        public bool VersionChecked;

        /// <summary>
        /// SQL login connection string for a database named from a fixed prefix plus Extension,
        /// with the decrypted password in clear text.
        /// </summary>
        public string CreateEffConnectionString()
        {
            return string.Format("server={0};database={1};UID={2};PWD={3}",
                                 Server, "effnet" + Extension, UserId, ClearPassword);
        }


        /// <summary>
        /// SetDefaultProperties must run last because it builds EffConnectionString from Server,
        /// UserId, Extension and EncPassword; that string is a snapshot and is not rebuilt when
        /// those fields change later.
        /// </summary>
        public QuavadorConfig()
        {
            try
            {
                // A failure to read the computer name is ignored and leaves Server null.
                Server = SystemInformation.ComputerName;
            }catch{}

            UserId = "sa";
            EncPassword = string.Empty;
            Trusted = false;
            IsSSL = false;
            Database = "Hcps";
            DbInfo = "Quavador.Hcps.DbInfo";
            DbInfo_Namespace = "Hcps";
            QuavadorDb_Database = "QuavadorDb";
            QuavadorDb_DbInfo = "Quavador.DbInfo.QuavadorDb";
            QuavadorDb_DbInfo_Namespace = "QuavadorDb";
            LogonAssembly = 20;
            LogonUseSystemUser = true;
            LastUsedLanguage = 1;
            HCPSAssemblyID = 13;
            HCPSFormID = 6;
            ClientPort = 8085;
            EfficientPort = 8086;
            Extension = string.Empty;
            // Puts BackupExtension into its fallback state, so it tracks Extension until set
            // explicitly.
            BackupExtension = _noBackupExt;
            ProgramFolder = @"C:\Program files\Quavador\Hcps";
            BackupFolder = @"C:\Sqldb";
            RestoreFolder = @"C:\Sqldb";
            EffFolder = @"C:\Program files\Captor\Effnet";
            LogFolder = @"C:\log";
            ServiceName = @"QuavadorHcpsSyncService";
            ServiceDispName = @"Quavador Hcps SyncService";
            XpsOnWebName = @"XpsOnWeb";
            XpsServiceName = @"XpsService";
            IncludeEffInBuRestore = false;
            IncludeEffnetXml = false;
            IsDefault = false;

            XpsDateSeparator = "|";
            XpsSessionTimeout = 1200;
            XpsDomain = Environment.UserDomainName;
            XpsHost = Environment.MachineName;
            XpsTracing = false;
            XpsSSL = false;
            XpsPort = 443;
            XpsLogFile = @"C:\logs";
            XpsExtension = string.Empty;

            WebDefaultsiteName = "Lanvavo";
            WebHSTSMaxAge = 31536000;

            IpAddress = "*";
            SslCertificateThumbprint = string.Empty;
            ApplicationPoolName = "LanvavoAppPool";
            PerformanceTracing = (int)PerfTracing.UseSystemSetting;

            SetDefaultProperties();
        }

        /// <summary>
        /// Public, so it can reset the SS, Eff and Part settings on an existing instance;
        /// PartFTPPwd is assigned through its encrypting setter.
        /// </summary>
        public void SetDefaultProperties()
        {
            SSSyncServer = SystemInformation.ComputerName;
            SSGenerationDays = 30;
            // Times of day on a fixed placeholder date: 07:00, 23:00 and 00:05.
            SSOnlineFrom = new DateTime(1900, 1, 1, 7, 0, 0);
            SSOnlineTo = new DateTime(1900, 1, 1, 23, 0, 0);
            SSRestartTime = new DateTime(1900, 1, 1, 0, 5, 0);
            EffIIS = SystemInformation.ComputerName;
            EffConnectionString = CreateEffConnectionString();
            EffURL = "http://" + SystemInformation.ComputerName + "/effnet/full";
            EffUser = "quavadorImport";
            EffPwd = "<eff-password>";
            PartFTPServer = "ftp.payroll-partner.example";
            PartFTPPort = 21;
            PartFTPUser = "quavador1";
            PartFTPPwd = "<ftp-password>";
            PartFTPFolder = "quavador/quavador1";
            PartUpFolder = "c:\\";
            ImportCommType = "f";
            ExportCommType = "l";
            PartVersion = "1000";
        }

        /// <summary>
        /// Starts from the parameterless defaults and copies connection, database, folder, port and
        /// binding settings; everything else, such as Extension, BackupExtension and the service,
        /// web and Xps settings, keeps its default. A null source gives a default instance.
        /// </summary>
        public QuavadorConfig(QuavadorConfig source)
            : this()
        {
            if (source != null)
            {
                Server = source.Server;
                UserId = source.UserId;
                EncPassword = source.EncPassword;
                Trusted = source.Trusted;
                IsSSL = source.IsSSL;

                Database = source.Database;
                DbInfo = source.DbInfo;
                DbInfo_Namespace = source.DbInfo_Namespace;
                QuavadorDb_Database = source.QuavadorDb_Database;
                QuavadorDb_DbInfo = source.QuavadorDb_DbInfo;
                QuavadorDb_DbInfo_Namespace = source.QuavadorDb_DbInfo_Namespace;
                LogonAssembly = source.LogonAssembly;
                LogonUseSystemUser = source.LogonUseSystemUser;
                LastUsedLanguage = source.LastUsedLanguage;
                HCPSAssemblyID = source.HCPSAssemblyID;
                HCPSFormID = source.HCPSFormID;
                ClientPort = source.ClientPort;
                EfficientPort = source.EfficientPort;
                ProgramFolder = source.ProgramFolder;
                BackupFolder = source.BackupFolder;
                RestoreFolder = source.RestoreFolder;
                EffFolder = source.EffFolder;
                LogFolder = source.LogFolder;
                IncludeEffInBuRestore = source.IncludeEffInBuRestore;
                IncludeEffnetXml = source.IncludeEffnetXml;

                IpAddress = source.IpAddress;
                SslCertificateThumbprint = source.SslCertificateThumbprint;
                ApplicationPoolName = source.ApplicationPoolName;

                PerformanceTracing = source.PerformanceTracing;
            }
        }
        
        /// <summary>
        /// Enum member name plus Extension: a member "Abc" with Extension "_2" gives "Abc_2".
        /// </summary>
        public string GetDatabase(Database db)
        {
            return db.ToString() + Extension;
        }

        /// <summary>
        /// Uses BackupExtension rather than Extension, so a backup can carry its own suffix: "Abc"
        /// with BackupExtension "_2" gives "Abc_2.bak".
        /// </summary>
        public string GetBackupFileNoPath(Database db)
        {
            return string.Format("{0}{1}.bak", db.ToString(), BackupExtension);
        }

        /// <summary>
        /// Trailing backslashes are trimmed so exactly one separator is inserted: "C:\Sqldb\" gives
        /// "C:\Sqldb\Abc_2.bak".
        /// </summary>
        public string GetBackupFile(Database db)
        {
            return string.Format("{0}\\{1}", BackupFolder.TrimEnd(new char[]{'\\'}), GetBackupFileNoPath(db));
        }
        

        /// <summary>
        /// A positive poolSize enables pooling with that maximum, zero or negative disables it.
        /// Windows authentication is added for desktop use when Trusted is set or for web use when
        /// WebSQLWinAuthentication is set: (3, false) with Trusted gives "Max Pool
        /// Size=3;Pooling=true;Integrated Security=SSPI", and SqlClient then ignores uid and pwd.
        /// </summary>
        public string GetOptionsParameter(int poolSize, bool forWeb)
        {
            
            string options = (poolSize > 0) ?
                                string.Format("Max Pool Size={0};Pooling=true", poolSize) : "Pooling=false";

            if ((!forWeb && Trusted) || (forWeb && WebSQLWinAuthentication))
            {
                options += ";Integrated Security=SSPI";
            }

            return options;
        }

        /// <summary>
        /// Always applies the desktop authentication rule; usePooling maps to a pool of at most 3
        /// connections, otherwise to "Pooling=false". The server name is lower-cased.
        /// </summary>
        public string GetConnectionString(string dbName, bool usePooling)
        {
            return string.Format("Persist Security Info=True;server={0};database={1};uid={2};pwd={3};{4}",
                                 Server.ToLower(), dbName, UserId, ClearPassword, GetOptionsParameter(usePooling?3:-1, false));
        }

        public string GetConnectionString(string dbName)
        {
            return GetConnectionString(dbName, true);
        }

        /// <summary>
        /// Moves the data file, using the logical name read from the backup, and the log file,
        /// using that name plus "_log", into RestoreFolder as &lt;database&gt;.mdf and
        /// &lt;database&gt;_log.ldf. If the backup cannot be read, a T-SQL comment line is
        /// returned, which does nothing when executed.
        /// </summary>
        public string CreateRestoreStatement(Database db)
        {
            string database, restoreFile;
            string backupFile = GetBackupFile(db);
            if (GetRestoreInfoFromBuFile(backupFile, out database, out restoreFile))
            {
                return string.Format("RESTORE DATABASE {0}\nFROM DISK='{1}'\nWITH MOVE '{3}' TO '{2}\\{0}.mdf',\nMOVE '{3}_log' TO '{2}\\{0}_log.ldf', REPLACE, STATS = 10",
                                     GetDatabase(db), backupFile, RestoreFolder.TrimEnd(new char[] { '\\' }), database);
            }
            else
            {
                return string.Format("--Could not connect to server or '{0}' not found", backupFile);
            }
        }

        
        /// <summary>
        /// INIT overwrites existing backup sets in the file; COMPRESSION requests a compressed
        /// backup.
        /// </summary>
        public string CreateBackupStatement(Database db)
        {
            return string.Format("BACKUP DATABASE {0}\nTO DISK='{1}'\nWITH INIT, COMPRESSION",
                                     GetDatabase(db), GetBackupFile(db));
        }

        /// <summary>
        /// Connects without a database name and runs RESTORE FILELISTONLY, which returns one row
        /// per file in the backup. The first row whose Type is "D", a data file, supplies
        /// LogicalName and the folder of PhysicalName, and the method returns true at once. Any
        /// exception, including a failed connection, is swallowed and yields false; the connection
        /// is disposed whenever it was created.
        /// </summary>
        public bool GetRestoreInfoFromBuFile(string buFile, out string database, out string restoreFile)
        {
            database = string.Empty;
            restoreFile = string.Empty;
            SqlConnection con = null;

            try
            {
                string connectionString = GetConnectionString(string.Empty);
                // add connection timeout to avoid long freeze when SQL not present
                if (connectionString.IndexOf("ConnectTimeout") < 0)
                {
                    connectionString += ";Connection Timeout=1";
                }
                con = new SqlConnection(connectionString);
                con.Open();
                SqlCommand cmdSQL = con.CreateCommand();
                cmdSQL.CommandText = "RESTORE FILELISTONLY FROM DISK=@buFile";
                cmdSQL.Parameters.AddWithValue("@buFile", buFile);
                SqlDataReader reader = cmdSQL.ExecuteReader();
                while (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        if (reader.GetName(i) == "Type" && reader.GetString(i) == "D")
                        {
                            for (int j = 0; j < reader.FieldCount; j++)
                            {
                                if (reader.GetName(j) == "LogicalName")
                                    database = reader.GetString(j);
                                else if (reader.GetName(j) == "PhysicalName")
                                    restoreFile = GetFolderFromFile(reader.GetString(j));
                            }
                            return true;
                        }
                    }
                }

                reader.Close();
                con.Close();
            }
            catch (Exception)
            { }
            finally
            {
                if (con != null)
                {
                    con.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Cuts the name at its last backslash: "D:\Data\Abc.mdf" gives "D:\Data". A name without a
        /// backslash, or ending in one, is returned unchanged.
        /// </summary>
        public static string GetFolderFromFile(string fileName)
        {
            int pos = fileName.LastIndexOf('\\');
            if (pos != -1 && pos != fileName.Length - 1)
                return fileName.Remove(pos, fileName.Length - pos);
            else
                return fileName;
        }
    }
}
