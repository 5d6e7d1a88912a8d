/*
 * Keeps a named set of QuavadorConfig entries, stored as XML in Configurations.xml, and uses the
 * selected entry (ActiveConfiguration) to set up and configure a local IIS site and the
 * application config files. Open loads the set or starts empty, and SetActiveConfiguration picks
 * an entry. Most other methods read ActiveConfiguration, so it has to be set before they are
 * called. DeployHrAtQuavador creates the application pool, site, child applications and HTTPS
 * binding through Microsoft.Web.Administration. UpdateConfigFilesWeb then rebuilds the api and mvc
 * web.config files with database settings, app settings, log4net paths, a new machineKey and
 * login-provider values. Save and SetActiveConfiguration raise ConfigChangedEvent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using Microsoft.Web.Administration;
using Quavador.Libraries;

namespace Quavador.Libraries.Utilities
{
    public class QuavadorConfigManager
    {
        /// <summary>
        /// Keyed by configuration name. This is the only state written to Configurations.xml,
        /// because the active and default properties are marked XmlIgnore. Which entry is the
        /// default is stored inside each QuavadorConfig as its IsDefault flag.
        /// </summary>
        public SerializableDictionary<string, QuavadorConfig> Configurations;

        /// <summary>
        /// Not persisted, so it is null after Open until SetActiveConfiguration is called. It
        /// refers to an object held in Configurations, so changes made through it, such as the
        /// redirect URIs set by the login-provider methods, are written by the next Save.
        /// </summary>
        [XmlIgnore]
        public QuavadorConfig ActiveConfiguration;

        /// <summary>
        /// A relative path, so the file is found through the process's current directory rather
        /// than the executable's folder.
        /// </summary>
        private static string _fileName = ".\\Configurations.xml";

        /// <summary>
        /// Appended to the server name in CreateConfigFiles when IsSSL is set, e.g. "db1" becomes
        /// "db1;encrypt=true".
        /// </summary>
        private const string SSL = ";encrypt=true";

        /// <summary>
        /// Both paths are relative to the mvc application's physical path. SetClientlogo copies the
        /// underscore-prefixed file over the live logo name only when no live logo exists yet.
        /// </summary>
        private const string ClientLogoPath = "\\static\\images\\client_logo.png";
        private const string ClientLogoDefaultPath = "\\static\\images\\_client_logo.png";

        /// <summary>
        /// The bounding box that GetIdealSize fits uploaded client logos into.
        /// </summary>
        private const int MaxWidth = 240;
        private const int MaxHeight = 40;

        /// <summary>
        /// Folder and application-name parts used by GetApplicationName and GetFolderWebConfig for
        /// the api, mvc and static web parts of the site.
        /// </summary>
        private const string _api = "api";
        private const string _mvc = "mvc";
        private const string _web = "web";

        /// <summary>
        /// Port suffix used by GetXpsServiceURL. Port 80 gives an empty string and any other port
        /// gives ":" plus the number, e.g. 8080 gives ":8080" and 443 gives ":443".
        /// </summary>
        private string PortString
        {
            get
            {
                if (ActiveConfiguration.XpsPort != 80)
                    return string.Format(":{0}", ActiveConfiguration.XpsPort);
                return string.Empty;
            }
        }

        /// <summary>
        /// Raised with no arguments after Save and after SetActiveConfiguration.
        /// </summary>
        public event ConfigChangedHandler ConfigChangedEvent;

        protected void OnConfigChangedEvent()
        {
            // Raising is skipped when no handler is attached.
            if (ConfigChangedEvent != null)
                ConfigChangedEvent();
        }
        
        /// <summary>
        /// The getter returns the first entry flagged IsDefault in dictionary enumeration order, or
        /// null if none is flagged. The setter clears IsDefault on every entry and sets it only on
        /// the entry that is the same object as value. Assigning null, or an object not held in
        /// Configurations, leaves no default at all.
        /// </summary>
        [XmlIgnore]
        public QuavadorConfig DefaultConfiguration
        {
            get
            {
                foreach (var cfg in Configurations.Values)
                    if (cfg.IsDefault)
                        return cfg;
                return null;
            }
            set
            {
                // The values are copied into an array before the loop. The walk order does not
                // matter, because each flag is set independently by reference comparison.
                var configs = new QuavadorConfig[Configurations.Count];
                Configurations.Values.CopyTo(configs, 0);
                for (var i = configs.Length - 1; i >= 0; i--)
                    configs[i].IsDefault = ReferenceEquals(configs[i], value);
            }
        }

        public QuavadorConfigManager()
        {
            Configurations = new SerializableDictionary<string, QuavadorConfig>();
        }

        /// <summary>
        /// Serializes the whole manager and overwrites the file, then notifies listeners. If the
        /// write throws, the event is not raised.
        /// </summary>
        public void Save()
        {
            File.WriteAllText(_fileName, ClassSerializer.Serialize(this));
            OnConfigChangedEvent();
        }

        /// <summary>
        /// Never restores ActiveConfiguration, so callers select one with SetActiveConfiguration
        /// after opening.
        /// </summary>
        public static QuavadorConfigManager Open()
        {
            QuavadorConfigManager Result = null;
            try
            {
                string data;

                using (var sr = File.OpenText(_fileName))
                    data = sr.ReadToEnd();

                Result = ClassSerializer.DeSerialize<QuavadorConfigManager>(ref data, true);
            }
            catch (FileNotFoundException)
            {
            }
            // A missing or empty file leaves Result null, so an empty manager is returned; an
            // unreadable or unparsable one throws, so that no Save overwrites it.
            if (Result == null)
                Result = new QuavadorConfigManager();
            return Result;
        }

        /// <summary>
        /// An unknown name makes TryGetValue write null into ActiveConfiguration, and the event is
        /// still raised, so listeners can observe a null active configuration.
        /// </summary>
        public void SetActiveConfiguration(string config)
        {
            Configurations.TryGetValue(config, out ActiveConfiguration);
            OnConfigChangedEvent();
        }

        /// <summary>
        /// Returns null when no entry has that name.
        /// </summary>
        public QuavadorConfig GetConfiguration(string config)
        {
            QuavadorConfig Result = null;
            Configurations.TryGetValue(config, out Result);
            return Result;
        }

        /// <summary>
        /// The new entry is copied from the current default through QuavadorConfig's copy
        /// constructor. That constructor receives null when no entry is flagged as default. An
        /// existing name is left alone and nothing is saved. Otherwise the file is written at once
        /// and ConfigChangedEvent fires.
        /// </summary>
        public void AddConfiguration(string newConfig)
        {
            if (!Configurations.ContainsKey(newConfig))
            {
                var cfg = new QuavadorConfig(DefaultConfiguration);
                Configurations.Add(newConfig, cfg);
                Save();
            }
        }

        /// <summary>
        /// ActiveConfiguration keeps its reference even when the removed entry is the active one.
        /// An unknown name does nothing and saves nothing.
        /// </summary>
        public void DeleteConfiguration(string delConfig)
        {
            if (Configurations.ContainsKey(delConfig))
            {
                Configurations.Remove(delConfig);
                Save();
            }
        }

        /// <summary>
        /// Pool first, then site, which assigns that pool to its applications. A single
        /// CommitChanges writes both together, so if CreateWebsite throws (for example when the
        /// certificate is not found), nothing is committed. The logo step runs afterwards with a
        /// new ServerManager so that it reads the committed site.
        /// </summary>
        public void DeployHrAtQuavador()
        {
           using (var serverManager = ServerManagerFactory.Instance.GetServerManager("localhost"))
           {
                CreateApplicationPool(serverManager);
                CreateWebsite(serverManager);
                serverManager.CommitChanges();
            }
            SetClientlogo();
        }

        /// <summary>
        /// Copies the shipped default logo only when no client logo exists, so a logo uploaded with
        /// UpdateClientLogo is kept across redeploys. If the site is missing, GetWebsite shows a
        /// message box and nothing is copied.
        /// </summary>
        private void SetClientlogo()
        {
            using (var serverManager = ServerManagerFactory.Instance.GetServerManager("localhost"))
            {
                var site = GetWebsite(serverManager);
                if (site == null) return;

                var application = site.Applications[GetMvcApplicationName()];

                var fileName = application.VirtualDirectories["/"].PhysicalPath + ClientLogoPath;
                var fileNameDefault = application.VirtualDirectories["/"].PhysicalPath + ClientLogoDefaultPath;
                if (!File.Exists(fileName))
                    File.Copy(fileNameDefault, fileName);
            }
        }

        /// <summary>
        /// Adds the pool only when no pool has the configured name. It then always sets .NET 4
        /// runtime, integrated pipeline and 64-bit mode, so an existing pool with that name is
        /// reconfigured too.
        /// </summary>
        private ApplicationPool CreateApplicationPool(ServerManager serverManager)
        {
            if (serverManager.ApplicationPools.All(x => x.Name != ActiveConfiguration.ApplicationPoolName))
                serverManager.ApplicationPools.Add(ActiveConfiguration.ApplicationPoolName);
            var pool = serverManager.ApplicationPools[ActiveConfiguration.ApplicationPoolName];
            pool.ManagedRuntimeVersion = "v4.0";
            pool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
            pool.Enable32BitAppOnWin64 = false;
            return pool;
        }

        public string GetApiApplicationName()
        {
            return GetApplicationName(_api);
        }

        public string GetMvcApplicationName()
        {
            return GetApplicationName(_mvc);
        }

        /// <summary>
        /// GetExtension already trims slashes. Example: extension "/hr/" becomes "hr" and gives
        /// "/hr/api". An empty extension gives "/api".
        /// </summary>
        private string GetApplicationName(string name)
        {
            var extension = GetExtension();
            if (string.IsNullOrWhiteSpace(extension))
                return "/" + name;

            return "/" + extension.Trim('/') + "/" + name;
        }
        

        /// <summary>
        /// Creates or updates the site from ActiveConfiguration without committing, because the
        /// caller commits. The certificate lookup comes before any change, so a missing certificate
        /// aborts before anything is added to the ServerManager.
        /// </summary>
        private void CreateWebsite(ServerManager serverManager)
        {

            //1. create folder if not exists
            var webFolder = new DirectoryInfo(GetFolderWebConfig());

            var webConfigFolder = GetFolderWebConfig(_web);
            var apiConfigFolder = GetFolderWebConfig(_api);
            var mvcConfigFolder = GetFolderWebConfig(_mvc);


            //2. create site if it not already exist
            var webSite = GetWebsite(serverManager, false);
            // Captured before the site may be created below. Step 3 and the application-defaults
            // step at the end use it to tell a new site from an existing one.
            var webSiteExists = webSite != null;
            byte[] certificateHash;
            X509Store store;
            // Throws when the thumbprint is not found in any store, listing every store name
            // searched.
            if (!GetCertificateHash(out certificateHash, out store))
                throw new ApplicationException("Certificate '" + ActiveConfiguration.SslCertificateThumbprint + "' not found in certificatestores (" + string.Join(", ", StoreNames) + ")");
            



            //3. create virtual base application and add default application
            if (!webSiteExists)
                webSite = serverManager.Sites.Add(ActiveConfiguration.WebDefaultsiteName, ActiveConfiguration.BindingInformation, webConfigFolder, certificateHash);

            var virtualfolder = GetExtension();

            var apiName = GetApiApplicationName();
            var mvcName = GetMvcApplicationName();

            // With a virtual folder such as "a/b", applications "/a" and "/a/b" are created on the
            // base web folder. Without one, only the root application is made sure to exist.
            if (!string.IsNullOrEmpty(virtualfolder))
            {
                AddVirtualDirectoriesAsApplications(webSite, virtualfolder, webConfigFolder);
            }
            else
            {//no virtual folder specified
                if (webSite.Applications["/"] == null)
                    webSite.Applications.Add("/", webConfigFolder);
            }

            // Existing api and mvc applications are reused, and only their pool is reassigned.
            // Their physical paths are set further down for both new and existing applications.
            var applicationAPI = webSite.Applications[apiName];
            if (applicationAPI == null)
                applicationAPI = webSite.Applications.Add(apiName, apiConfigFolder);
            applicationAPI.ApplicationPoolName = ActiveConfiguration.ApplicationPoolName;

            var applicationMVC = webSite.Applications[mvcName];
            if (applicationMVC == null)
                applicationMVC = webSite.Applications.Add(mvcName, mvcConfigFolder);
            applicationMVC.ApplicationPoolName = ActiveConfiguration.ApplicationPoolName;



            //4. create binding if it not already exist
            var httpsBindings = webSite.Bindings
                .Where(i => i.Protocol == "https")
                .Where(i => i.BindingInformation == ActiveConfiguration.BindingInformation).ToList();
            if (httpsBindings.Count() == 0)
                webSite.Bindings.Add(ActiveConfiguration.BindingInformation, certificateHash, store.Name);
            else
                httpsBindings[0].CertificateHash = certificateHash;

            // The root application points at the web folder when there is no virtual folder.
            // Otherwise it points at the bare WEB base folder, and the virtual-folder applications
            // carry the web folder.
            webSite.Applications["/"].VirtualDirectories["/"].PhysicalPath = string.IsNullOrWhiteSpace(virtualfolder) ? webConfigFolder : GetFolderWebConfig(string.Empty);
            webSite.Applications[apiName].VirtualDirectories["/"].PhysicalPath = apiConfigFolder;
            webSite.Applications[mvcName].VirtualDirectories["/"].PhysicalPath = mvcConfigFolder;

            // Only a newly created site gets its application defaults set, so the defaults of an
            // existing site are left unchanged.
            if (!webSiteExists)
                webSite.ApplicationDefaults.ApplicationPoolName = ActiveConfiguration.ApplicationPoolName;
        }

        /// <summary>
        /// Builds nested application paths one segment at a time. Example: "hr/test" gives "/hr"
        /// and then "/hr/test". Empty segments from leading, trailing or doubled slashes are
        /// skipped. Each application, new or existing, is assigned the configured pool.
        /// </summary>
        private void AddVirtualDirectoriesAsApplications(Site site, string virtualDirPath, string webDirectory)
        {
            //walk through virtualpath and create hierachically all applications
            var virtualFolders = virtualDirPath.Split('/');
            var applicationName = string.Empty;
            foreach (var virtualFolder in virtualFolders)
                if (!string.IsNullOrWhiteSpace(virtualFolder))
                {
                    applicationName = applicationName + "/" + virtualFolder;
                    var application = site.Applications[applicationName];
                    if (application == null)
                        application = site.Applications.Add(applicationName, webDirectory);
                    application.ApplicationPoolName = ActiveConfiguration.ApplicationPoolName;
                }
        }

        /// <summary>
        /// Finds the site by name. The message box is only informational, so callers still get null
        /// and must return early. CreateWebsite passes false because a missing site is expected
        /// there.
        /// </summary>
        private Site GetWebsite(ServerManager serverManager, bool messageBoxWhenNotFound = true)
        {
            var webSite = serverManager.Sites.Where(i => i.Name == ActiveConfiguration.WebDefaultsiteName).FirstOrDefault();
            if (webSite == null && messageBoxWhenNotFound)
                MessageBox.Show("Site (" + ActiveConfiguration.WebDefaultsiteName + "), not found");
            return webSite;
        }

        /// <summary>
        /// The stores searched under LocalMachine, in this order. The first store holding the
        /// thumbprint is used. "WebHosting" has no StoreName member, so it is given as a literal.
        /// </summary>
        public static string[] StoreNames = 
            new string[] {
                StoreName.AddressBook.ToString(),
                StoreName.AuthRoot.ToString(),
                StoreName.CertificateAuthority.ToString(),
                StoreName.My.ToString(),
                StoreName.Root.ToString(),
                StoreName.TrustedPeople.ToString(),
                StoreName.TrustedPublisher.ToString(),
                "WebHosting"
            };


        /// <summary>
        /// Searches each store in StoreNames order with validOnly false, so an expired or untrusted
        /// certificate with the right thumbprint is accepted. On a match, the store is returned
        /// still open and its Name is later used for the binding. A store that throws is logged to
        /// debug output and the search moves on to the next one.
        /// </summary>
        private bool GetCertificateHash(out byte[] certificateHash, out X509Store store)
        {
            foreach (var storeName in StoreNames)
            try
            {
                {
                    store = new X509Store(storeName, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadOnly);

                    //criteria voor validOnly = true, er moet minstens 1 valid certificaat zijn
                    //voor search criteria false, finden we ook wel wat.
                     var certWithValidateOnly = store.Certificates.Find(
                        X509FindType.FindByThumbprint, ActiveConfiguration.SslCertificateThumbprint, true);

                    var certWithoutValidateOnly = store.Certificates.Find(
                      X509FindType.FindByThumbprint, ActiveConfiguration.SslCertificateThumbprint, false);


                    if (certWithoutValidateOnly.Count > 0)
                    {
                        certificateHash = certWithoutValidateOnly[0].GetCertHash();
                        return true;
                    }
                    store.Close();
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine("Ignoring exception while searching in store " + storeName + ":\n" + e.Message);
            }
            store = null;
            certificateHash = null;
            return false;
        }

        /// <summary>
        /// Writes the four application config files with pool size 5 and then, when requested,
        /// patches effnet.xml as the last step.
        /// </summary>
        public void CreateConfigFiles(bool includeEfficient)
        {
            CreateConfigFiles(QuavadorApplication.HcpsClient, 5);
            CreateConfigFiles(QuavadorApplication.CustQuavadorRemoting, 5);
            CreateConfigFiles(QuavadorApplication.SyncServer, 5);
            CreateConfigFiles(QuavadorApplication.SyncService, 5);
            if (includeEfficient)
                UpdateEffnetXml();
        }

        /// <summary>
        /// Rewrites the file line by line. On a line containing &lt;CONNECTSTR (any case), the text
        /// between the first "&gt;" on that line and the closing tag is replaced. Example:
        /// "&lt;ConnectStr&gt;old&lt;/ConnectStr&gt;" becomes "&lt;ConnectStr&gt;" + new string +
        /// ";driver=sql server;network=dbmssocn&lt;/ConnectStr&gt;". A tag spread over several
        /// lines is copied unchanged. The whole file is written back with CRLF line endings.
        /// </summary>
        private void UpdateEffnetXml()
        {
            // A read or write failure reaches the caller.
            if (ActiveConfiguration.IncludeEffnetXml)
                {
                    var path = ActiveConfiguration.EffFolder + "\\client\\config\\effnet.xml";
                    string data = String.Empty;

                    var line = String.Empty;

                    using (var sr = File.OpenText(path))
                    {
                        while (sr.EndOfStream == false)
                        {
                            line = sr.ReadLine();

                            int startIndex = line.ToUpper().IndexOf("<CONNECTSTR");

                            if (startIndex >= 0)
                            {
                                startIndex = line.ToUpper().IndexOf(">");

                                int endIndex = line.ToUpper().IndexOf("</CONNECTSTR", startIndex + 1);

                                // A line with an opening tag but no closing tag after the ">"
                                // gives -1 here and is kept as is.
                                if (endIndex > 0)
                                {
                                    line =
                                        line.Substring(0, startIndex + 1)
                                        + ActiveConfiguration.CreateEffConnectionString()
                                        + ";driver=sql server;network=dbmssocn" + line.Substring(endIndex);
                                }
                            }
                            data = data + line + "\r\n";
                        }
                    }
                    File.WriteAllText(path, data);
                }
        }

        /// <summary>
        /// Fills the shared settings from ActiveConfiguration for one application, then writes that
        /// application's config into the bin folder. The client application is also written into
        /// the client folder, but only when that folder exists.
        /// </summary>
        public void CreateConfigFiles(QuavadorApplication app, int poolSize)
        {
            var sSettings = new Hashtable();
            sSettings[QuavadorSetting.Server] = ActiveConfiguration.IsSSL ? ActiveConfiguration.Server + SSL : ActiveConfiguration.Server;
            sSettings[QuavadorSetting.UserId] = ActiveConfiguration.UserId;
            // The desktop config files receive the password through ClearPassword, whereas the web
            // custom section stores an AES-encrypted copy.
            sSettings[QuavadorSetting.Password] = ActiveConfiguration.ClearPassword;
            sSettings[QuavadorSetting.Options] = ActiveConfiguration.GetOptionsParameter(poolSize, false);
            sSettings[QuavadorSetting.LogFolder] = ActiveConfiguration.LogFolder;
            sSettings[QuavadorSetting.VirtualDirectory] = ActiveConfiguration.XpsExtension;
            sSettings[QuavadorSetting.Database] = ActiveConfiguration.GetDatabase(Database.Hcps);
            sSettings[QuavadorSetting.QuavadorDb_Database] = ActiveConfiguration.GetDatabase(Database.QuavadorDb);
            sSettings[QuavadorSetting.ClientPort] = ActiveConfiguration.ClientPort;
            sSettings[QuavadorSetting.EfficientPort] = ActiveConfiguration.EfficientPort;
            sSettings[QuavadorSetting.HCPSAssemblyID] = ActiveConfiguration.HCPSAssemblyID;
            sSettings[QuavadorSetting.HCPSFormID] = ActiveConfiguration.HCPSFormID;
            sSettings[QuavadorSetting.LastUsedLanguage] = ActiveConfiguration.LastUsedLanguage;
            sSettings[QuavadorSetting.LogonUseSystemUser] = ActiveConfiguration.LogonUseSystemUser;
            sSettings[QuavadorSetting.LogonAssembly] = ActiveConfiguration.LogonAssembly;
            sSettings[QuavadorSetting.DbInfo] = ActiveConfiguration.DbInfo;
            sSettings[QuavadorSetting.DbInfo_Namespace] = ActiveConfiguration.DbInfo_Namespace;
            sSettings[QuavadorSetting.QuavadorDb_DbInfo] = ActiveConfiguration.QuavadorDb_DbInfo;
            sSettings[QuavadorSetting.QuavadorDb_DbInfo_Namespace] = ActiveConfiguration.QuavadorDb_DbInfo_Namespace;
            sSettings[QuavadorSetting.PerformanceTracing] = ActiveConfiguration.PerformanceTracing;
            Config.SetValues(app, sSettings);
            Config.SaveToFolder(app, ActiveConfiguration.ApplicationBinFolder);

            if (app == QuavadorApplication.HcpsClient && Directory.Exists(ActiveConfiguration.ApplicationClientFolder))
                Config.SaveToFolder(app, ActiveConfiguration.ApplicationClientFolder);
        }

        /// <summary>
        /// The ServerManager stays open for the whole update. The inner overload commits through
        /// UpdateCustomConfigSection.
        /// </summary>
        public void UpdateConfigFilesWeb()
        {
            using (var serverManager = ServerManagerFactory.Instance.GetServerManager("localhost"))
            {
               

                UpdateConfigFilesWeb(serverManager);
                
            }
        }

        /// <summary>
        /// For each of api and mvc: back up and delete web.config, recreate it from the template
        /// and fill the custom section through IIS, edit appSettings through System.Configuration,
        /// then edit log4net and machineKey through XDocument. Each step reloads the file, so it
        /// sees the earlier edits. The same generated key pair is written to both web.config files.
        /// </summary>
        private void UpdateConfigFilesWeb(ServerManager serverManager)
        {
  
            var apiName = GetApiApplicationName();
            BackupOldWebConfigAndDelete(_api);
            var folderApi = UpdateCustomConfigSection(serverManager, _api, apiName);

            System.Configuration.Configuration webConfiguration = ConfigurationManager.OpenMappedExeConfiguration(
                 new ExeConfigurationFileMap { ExeConfigFilename = folderApi + "\\web.config" }, ConfigurationUserLevel.None);
            AddOrUpdateAppSetting(webConfiguration, "Jwt.Issuer", string.Format("https://{0}:{1}/{2}/", ActiveConfiguration.XpsHost, ActiveConfiguration.XpsPort, apiName.Trim('/')));
            webConfiguration.Save();

            var machineKey = GetMachineKey();
            UpdateLog4NetAndMachineKey(folderApi, machineKey);


            var mvcName = GetMvcApplicationName();

            BackupOldWebConfigAndDelete(_mvc);
            var folderMvc = UpdateCustomConfigSection(serverManager, _mvc, mvcName);

            System.Configuration.Configuration mvcConfiguration = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = folderMvc + "\\web.config" }, ConfigurationUserLevel.None);
            AddOrUpdateAppSetting(mvcConfiguration, "apiStartupUrl", string.Format("https://{0}:{1}/{2}/Test", ActiveConfiguration.XpsHost, ActiveConfiguration.XpsPort, apiName.Trim('/')));
            AddOrUpdateAppSetting(mvcConfiguration, "apiLogoffUrl", string.Format("https://{0}:{1}/{2}/Logoff", ActiveConfiguration.XpsHost, ActiveConfiguration.XpsPort, apiName.Trim('/')));
           
            // Edits the static web folder's web.config, not the mvc one.
            ApplyStrictTransportSecurity();

            // Each provider method only updates fields on ActiveConfiguration. A warning is shown
            // in a message box and processing continues with the next provider.
            var warning = SetADFSAzureValues();
            if (!string.IsNullOrEmpty(warning))
            {
                MessageBox.Show(warning);
            }

            warning = SetCognitoValues();
            if (!string.IsNullOrEmpty(warning))
            {
                MessageBox.Show(warning);
            }

            warning = SetAdfsValues();
            if (!string.IsNullOrEmpty(warning))
            {
                MessageBox.Show(warning);
            }

            warning = SetHrAccessValues();
            if (!string.IsNullOrEmpty(warning))
            {
                MessageBox.Show(warning);
            }

            // Saved before the XDocument pass, because UpdateLog4NetAndMachineKey reloads the file
            // from disk and would otherwise overwrite the appSettings edits.
            mvcConfiguration.Save();
            UpdateLog4NetAndMachineKey(folderMvc, machineKey);
        }



        public string SetAdfsValues(bool createAdfsMetaData = true)
        {
            if (ActiveConfiguration.WebAdfsLogon)
            {
                var warning = string.Empty;
                if (string.IsNullOrEmpty(ActiveConfiguration.WebAdfsMetadataAddress))
                    warning = "WebAdfsMetadataAddress";
                if (!string.IsNullOrEmpty(warning))
                {
                    warning += " \n are not filled out";
                    return warning;
                }
           

                
                string host; 

                if (!string.IsNullOrEmpty(ActiveConfiguration.WebAdfsLoadBalancerAddress))
                    host = ActiveConfiguration.WebAdfsLoadBalancerAddress;
                else
                    host = "https://" + ActiveConfiguration.XpsHost;

                if (ActiveConfiguration.XpsPort != 443)
                    host = string.Format("{0}:{1}", host, ActiveConfiguration.XpsPort);

                if (!string.IsNullOrEmpty(ActiveConfiguration.XpsExtension))
                    host = host + "/" + ActiveConfiguration.XpsExtension;

                ActiveConfiguration.WebAdfsRedirectUri = host + "/mvc/user/logon";
                ActiveConfiguration.WebAdfsLogoutRedirectUri = host + "/mvc/user/logout?external=true";
                
                // The trim-then-append gives a realm that ends in exactly one slash.
                ActiveConfiguration.WebAdfsWtRealm = host.Trim('/') + "/";

                if (createAdfsMetaData) CreateFederationMetaData();
            }
            return null;
        }

       

        /// <summary>
        /// Runs FedUtil.exe from the application base directory in silent mode, with a generated
        /// input file and a dummy web.config, then scans its output file for the success phrase.
        /// Every exception ends in a message box and is not rethrown, so SetAdfsValues still
        /// returns null.
        /// </summary>
        private void CreateFederationMetaData()
        {
            try
            {
                var webConfigFileName = AppDomain.CurrentDomain.BaseDirectory + "FederationData\\web.config";
                var fedutilOutputFileName = AppDomain.CurrentDomain.BaseDirectory + "FederationData\\FedutilOutput.txt";
                var userInputFileName = AppDomain.CurrentDomain.BaseDirectory + "FederationData\\SymeriaHRUserInput.xml";

                // The input file is written first because CreateUserInputFile creates the
                // FederationData folder, and CreateDummyWebConfig writes into that same folder.
                CreateUserInputFile(webConfigFileName, ActiveConfiguration.WebAdfsWtRealm, ActiveConfiguration.WebAdfsMetadataAddress, userInputFileName);
                CreateDummyWebConfig(webConfigFileName);


                var process = new Process();

                process.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "FedUtil.exe";

                process.StartInfo.Arguments = "/silent \"" + userInputFileName + "\" /output \"" + fedutilOutputFileName + "\"";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();

                // The tool's output is read to its end, so it never blocks on a full pipe, and the
                // output file is read once it has exited.
                Console.Write(process.StandardOutput.ReadToEnd());
                process.WaitForExit();

                // The first line containing the success phrase ends the method. If no line
                // matches, the failure message names the output file.
                foreach (var line in File.ReadAllLines(fedutilOutputFileName))
                {
                    Console.WriteLine(line);
                    if (line.Contains("You have successfully configured your application"))
                    {
                        MessageBox.Show("FederationData File created");
                        return;
                    }
                }
                MessageBox.Show("FederationData File not created. : see " + fedutilOutputFileName + " for details");

            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not create FederationData file : \n\n " + ex.Message);
            }
        }



        /// <summary>
        /// Builds the FedUtil input naming the dummy config, the realm and the metadata location,
        /// with a required name claim and an optional role claim, and with metadata updating turned
        /// off. The target folder is created when missing.
        /// </summary>
        private void CreateUserInputFile(string dummyWebConfig, string appUri, string FederationMetaDataAddress, string userinputFileName)
        {
            XDocument content = new XDocument(
                new XElement("fedUtilUserInput",
                    new XElement("application",
                        new XAttribute("location", dummyWebConfig),
                        new XAttribute("applicationUri", appUri),
                        new XAttribute("updateMetadata", "false"),
                        new XElement("securityTokenService",
                            new XAttribute("federationMetadataLocation", FederationMetaDataAddress)),
                        new XElement("claimTypeRequirements",
                            new XElement("add",
                                new XAttribute("claimType", "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name"),
                                new XAttribute("isOptional", "false")),
                            new XElement("add",
                                new XAttribute("claimType", "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/role"),
                                new XAttribute("isOptional", "true")))))
                );
            if (!Directory.Exists(Path.GetDirectoryName(userinputFileName)))
                Directory.CreateDirectory(Path.GetDirectoryName(userinputFileName));
            content.Save(userinputFileName);
        }

        /// <summary>
        /// More than one Strict-Transport-Security header throws before anything is saved. An
        /// existing header gets only its value attribute rewritten. Otherwise a new one is appended
        /// under customHeaders, which must already exist. Example: WebHSTSMaxAge 600 gives
        /// "max-age=600; includeSubDomains".
        /// </summary>
        private void ApplyStrictTransportSecurity()
        {
            //alter internet browser download-settings to prevent mixed-content-warnings
            string webConfigPath = GetFolderWebConfig(_web) + "\\web.config";
            XDocument webConfig = XDocument.Load(webConfigPath);
            string hstsHeaderName = "Strict-Transport-Security";

            IList<XElement> hstsCustomheader = webConfig.XPathSelectElements("//system.webServer/httpProtocol/customHeaders/add[@name=\"" + hstsHeaderName + "\"]").ToList();
            if (hstsCustomheader.Count > 1)
            {
                throw new System.IO.InvalidDataException("More than 1 element found that configures " + hstsHeaderName + " (in: " + webConfigPath + "). Please investigate");
            }

            XElement thisElement = hstsCustomheader.FirstOrDefault();
            if (thisElement != null)
            {
                XAttribute xat = ((IEnumerable)thisElement.XPathEvaluate("./@value")).Cast<XAttribute>().SingleOrDefault();
                if (xat != null)
                    xat.Value = "max-age=" + ActiveConfiguration.WebHSTSMaxAge + "; includeSubDomains";
            }
            else
            {
                thisElement = new XElement("add",
                    new XAttribute("name", hstsHeaderName),
                    new XAttribute("value", "max-age=" + ActiveConfiguration.WebHSTSMaxAge + "; includeSubDomains")
                    );


                webConfig.XPathSelectElement("//system.webServer/httpProtocol/customHeaders").Add(thisElement);

            }
            webConfig.Save(webConfigPath);
        }

        /// <summary>
        /// A bare configuration with an empty system.web, overwriting any file already at that
        /// path.
        /// </summary>
        private void CreateDummyWebConfig(string filename)
        {
            XDocument config = new XDocument(
                 new XElement("configuration",
                    new XElement("system.web")));

            config.Save(filename);
        }

        /// <summary>
        /// Changes only the in-memory configuration. The caller saves it.
        /// </summary>
        private void AddOrUpdateAppSetting(System.Configuration.Configuration config, string key, string value)
        {
            if (config.AppSettings.Settings[key] != null)
                config.AppSettings.Settings[key].Value = value;
            else
                config.AppSettings.Settings.Add(key, value);
        }

        /// <summary>
        /// Loads web.config fresh from disk and writes it back to the same path. That is why it
        /// runs after the System.Configuration save.
        /// </summary>
        private void UpdateLog4NetAndMachineKey(string folder, Tuple<string, string> key)
        {
            var config = GetConfig(folder);
            UpdateLog4Net(config);
            UpdateMachineKey(config, key);
            config.Save(folder + "\\web.config");
        }

        /// <summary>
        /// Creates machineKey under configuration/system.web when it is absent. If system.web is
        /// missing, a message box is shown and no key is written, but the caller still saves the
        /// document. RemoveAttributes drops any other attributes, leaving exactly these four. Item1
        /// becomes the decryption key and Item2 the validation key.
        /// </summary>
        private void UpdateMachineKey(XDocument config, Tuple<String, String> key)
        {
            var setting = GetMachineKeyElement(config);
            if (setting == null)
            {
                var systemweb = GetSystemWebElement(config);
                if (systemweb == null)
                {
                    MessageBox.Show("Invalid config file, system.web not found");
                    return;
                }
                systemweb.Add(new XElement("machineKey"));
                setting = GetMachineKeyElement(config);
            }
            setting.RemoveAttributes();
            setting.SetAttributeValue("validationKey", key.Item2);
            setting.SetAttributeValue("decryptionKey", key.Item1);
            setting.SetAttributeValue("validation", "SHA1");
            setting.SetAttributeValue("decryption", "AES");
        }

        /// <summary>
        /// For each appender with a known name, sets file/value to the log folder, site name,
        /// optional extension and file name. Every backslash is doubled. Example: XpsLogFile
        /// "C:\Logs", site "HR", extension "hr" and ApiLog give
        /// C:\\Logs\\HR\\hr\\WorkForce.Api.log. A known appender without a file element that has a
        /// value attribute throws NullReferenceException.
        /// </summary>
        private void UpdateLog4Net(XDocument config)
        {
            string fileName = null;
            foreach (var element in config.Root.Descendants("appender"))
            {
                // Reset for each element, so an appender with an unknown name is never written
                // with the previous appender's file name.
                fileName = null;
                var name = (string)element.Attribute("name");
                if (name != null)
                    switch (name)
                    {
                        case "ApiLog":
                            fileName = "WorkForce.Api.log";
                            break;
                        case "RollingLogFileAppender":
                            fileName = "WorkForce.Mvc.log";
                            break;
                        case "WorkflowLog":
                            fileName = "WorkForce.Workflow.log";
                            break;
                        case "FrameWorkLog":
                            fileName = "WorkForce.FrameWork.log";
                            break;
                        case "FirstChanceExceptionsLogApi":
                            fileName = "WorkForce.Api.FirstChanceExceptions.log";
                            break;
                        case "FirstChanceExceptionsLogMvc":
                            fileName = "WorkForce.Mvc.FirstChanceExceptions.log";
                            break;
                        default:
                            fileName = null;
                            break;
                    }
                if (fileName != null)
                    element.Element("file").Attribute("value").Value = ActiveConfiguration.XpsLogFile.Replace("\\", "\\\\") + "\\\\" + ActiveConfiguration.WebDefaultsiteName + GetVirtualDirectoryString() + "\\\\"  + fileName;
            }
           
        }

        private XDocument GetConfig(string folder)
        {
            return XDocument.Load(folder + "\\web.config");
        }

        /// <summary>
        /// Uses the same doubled backslash as UpdateLog4Net. Example: "hr" gives two backslashes
        /// plus "hr", and a blank extension gives an empty string. Slashes in the extension are not
        /// trimmed here.
        /// </summary>
        private string GetVirtualDirectoryString()
        {
            string extension = ActiveConfiguration.XpsExtension;
            if (String.IsNullOrWhiteSpace(extension))
                extension = string.Empty;
            else
                extension = "\\\\" + extension;
            return extension;
        }

        /// <summary>
        /// Matches the element name anywhere in the document, ignoring case. More than one
        /// machineKey makes SingleOrDefault throw InvalidOperationException.
        /// </summary>
        private XElement GetMachineKeyElement(XDocument config)
        {
            return config.Descendants().Where(x => String.Equals(x.Name.ToString(), "machineKey", StringComparison.InvariantCultureIgnoreCase)).SingleOrDefault();
        }

        /// <summary>
        /// A document without a configuration root throws NullReferenceException. A missing
        /// system.web returns null.
        /// </summary>
        private XElement GetSystemWebElement(XDocument config)
        {
            return config.Element("configuration").Element("system.web");
        }

        /// <summary>
        /// Two independent 32-byte random values, each as 64 hex characters. Item1 is used as the
        /// AES decryption key and Item2 as the validation key.
        /// </summary>
        private Tuple<String, String> GetMachineKey()
        {
            string key = CreateKey(32);
            string key2 = CreateKey(32);
            return new Tuple<String, String>(key, key2);
        }

        /// <summary>
        /// Uses the operating system's cryptographic random generator.
        /// </summary>
        private string CreateKey(int numBytes)
        {
            var rng = new RNGCryptoServiceProvider();
            var buff = new byte[numBytes];
            rng.GetBytes(buff);
            return BytesToHexString(buff);
        }

        /// <summary>
        /// Two uppercase hex digits per byte, e.g. 0x0A gives "0A". The capacity of 64 matches the
        /// 32-byte keys used here.
        /// </summary>
        private string BytesToHexString(byte[] bytes)
        {
            var hexString = new StringBuilder(64);
            for (var counter = 0; counter < bytes.Length; counter++)
                hexString.Append(string.Format("{0:X2}", bytes[counter]));
            return hexString.ToString();
        }

        /// <summary>
        /// Copies web.config to a file named web_ followed by the current local time down to
        /// milliseconds, using a 12-hour hour with no AM/PM. It then deletes the original, so
        /// UpdateCustomConfigSection always rebuilds it from the template.
        /// </summary>
        private string BackupOldWebConfigAndDelete(string name)
        {
            string folderApi = GetFolderWebConfig(name);
            if (File.Exists(folderApi + "\\web.config"))
            {
                string fileName = string.Format("{0}_{1:yyyy-MM-dd_hh-mm-ss-fff}.config", Path.GetFileNameWithoutExtension(folderApi + "\\web.config"), DateTime.Now);
                File.Copy(folderApi + "\\web.config", folderApi + "\\" + fileName);
                File.Delete(folderApi + "\\web.config");
            }
            return folderApi;
        }

        /// <summary>
        /// The site and the named application must already exist. A missing site shows a message
        /// box and returns an empty string, and a missing application throws. A missing web.config
        /// is recreated from web_.config, which throws if the template is absent. The database
        /// values are then written into the custom section and committed.
        /// </summary>
        private string UpdateCustomConfigSection(ServerManager serverManager, string name, string applicationVirtualPath)
        {
            var site = GetWebsite(serverManager);
            if (site == null) return string.Empty;
            var application = site.Applications[applicationVirtualPath];
            if (application == null) throw new Exception("missing '" + name + "' website, please deploy first");

            var webConfig = GetFolderWebConfig(name);
            if (!File.Exists(webConfig + "\\web.config"))
            {
                File.Copy(webConfig+ "\\web_.config", webConfig + "\\web.config");
                var attributes = File.GetAttributes(webConfig + "\\web.config");

                // The copy keeps the template's attributes, so a read-only flag is cleared before
                // IIS writes the section into the file.
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    attributes = RemoveAttribute(attributes, FileAttributes.ReadOnly);                    
                    File.SetAttributes(webConfig + "\\web.config", attributes);
                }
            }
            Microsoft.Web.Administration.Configuration configuration = application.GetWebConfiguration();
            
            var section = GetCustomConfigSection(configuration);

            var db = section.GetChildElement("DatabaseInfo");
            var path = section.GetChildElement("PathPrefix");

            UpdateAttribute(db, "QuavadorDb", ActiveConfiguration.GetDatabase(Database.QuavadorDb));
            UpdateAttribute(db, "QuavadorDbInfo", ActiveConfiguration.QuavadorDb_DbInfo);
            UpdateAttribute(db, "QuavadorDbNameSpace", ActiveConfiguration.QuavadorDb_DbInfo_Namespace);
            UpdateAttribute(db, "AppDb", ActiveConfiguration.GetDatabase(Database.Hcps));
            UpdateAttribute(db, "AppDbInfo", ActiveConfiguration.DbInfo);
            UpdateAttribute(db, "AppDbNameSpace", ActiveConfiguration.DbInfo_Namespace);
            // The web applications use pool size 25, whereas CreateConfigFiles writes 5 for the
            // desktop applications.
            UpdateAttribute(db, "ConnStringOptions", ActiveConfiguration.GetOptionsParameter(25, true));
            UpdateAttribute(db, "SqlUId", ActiveConfiguration.UserId);            
            UpdateAttribute(db, "SqlEncrPassword", Encryption.EncryptAes(ActiveConfiguration.ClearPassword));
            UpdateAttribute(db, "SqlServer", ActiveConfiguration.Server);



            if (!string.IsNullOrEmpty(ActiveConfiguration.XpsExtension))
            {
                // PathPrefix is written only for version 8.3 or later. For example, 8.2 skips it,
                // while 8.3 and 9.0 write it. With an empty extension, the existing value is kept.
                if (ActiveConfiguration.Version.Major > 8 || (ActiveConfiguration.Version.Major == 8 && ActiveConfiguration.Version.Minor >= 3))
                    UpdateAttribute(path, "Value", ActiveConfiguration.XpsExtension);
            }

            serverManager.CommitChanges();
            return webConfig;

        }

        private static FileAttributes RemoveAttribute(FileAttributes attributes, FileAttributes attributesToRemove)
        {
            return attributes & ~attributesToRemove;
        }

        /// <summary>
        /// Reads CustomConfigSection and checks that its PathPrefix child can be read. When IIS
        /// does not know the schema (FileNotFoundException or COMException), it copies
        /// WfcCustomConfigSection.xml from the current directory into inetsrv\config\schema. That
        /// path always ends in an exception asking for a restart, whether the copy worked or not.
        /// Any other exception is rethrown unchanged.
        /// </summary>
        private Microsoft.Web.Administration.ConfigurationSection GetCustomConfigSection(Microsoft.Web.Administration.Configuration config)
        {
            DirectoryInfo directory = null;
            FileInfo source = null;
            FileInfo destination = null;

            try
            {
                var section = config.GetSection("CustomConfigSection");

                var path = section.GetChildElement("PathPrefix");
                return section;
            }
            catch (Exception err)
            {

                if ((err is FileNotFoundException) || (err is System.Runtime.InteropServices.COMException))
                {
                    source = new FileInfo(Path.Combine(Environment.CurrentDirectory, @"WfcCustomConfigSection.xml"));
                    var windowsDirectory = Environment.GetEnvironmentVariable("WINDIR");
                    directory = new DirectoryInfo(Path.Combine(windowsDirectory, "System32"));

                    // Falls back to SysNative when no System32 folder is found under WINDIR.
                    if (!directory.Exists)
                        directory = new DirectoryInfo(Path.Combine(windowsDirectory, "SysNative"));

                    destination = new FileInfo(Path.Combine(directory.FullName, @"inetsrv\config\schema\",
                        @"WfcCustomConfigSection.xml"));
                    try
                    {
                        File.Copy(source.FullName, destination.FullName, true);

                        using (var serverManager = ServerManagerFactory.Instance.GetServerManager("localhost"))
                        {
                            var mySite = GetWebsite(serverManager);
                            if (mySite == null)
                                return null;
                            config = mySite.Applications[GetApiApplicationName()].GetWebConfiguration();
                        }
                    }
                    catch (Exception re)
                    {

                        throw new Exception(string.Format("Cannot read customconfigsection.\nTry to manually copy\n{0}\nTO\n{1}\n\n**** Then restart the Config manager ****", source.FullName, destination), re);
                    }
                    throw new Exception(string.Format("File copied:\n{0}\nTO\n{1}\n\n**** Please restart the config manager ****", source.FullName, destination));
                }
                throw;
            }
        }

        /// <summary>
        /// Leaves the attribute alone when newValue is null or equal ignoring case. So a null
        /// setting keeps the stored value, and a change only in letter case is not written.
        /// </summary>
        private void UpdateAttribute(Microsoft.Web.Administration.ConfigurationElement section, String name, String newValue)
        {
            var value = section.Attributes[name].Value.ToString();
            if (newValue == null || value.Equals(newValue, StringComparison.OrdinalIgnoreCase))
                return;

            section.Attributes[name].Value = newValue;
        }



        public string GetXpsServiceURL()
        {
            return String.Format("{0}://{1}{2}/{3}{4}/{5}",
                ActiveConfiguration.XpsSSL ? "https" : "http",
                ActiveConfiguration.XpsHost, PortString,
                ActiveConfiguration.XpsServiceName,
                GetExtension(),
                "Quavador.XpsService.XpsService.svc");
        }

        public string GetWebPunchURL()
        {
            return String.Format("https://{0}:{1}{2}/Time/Punch",
                ActiveConfiguration.XpsHost, ActiveConfiguration.XpsPort, GetMvcApplicationName());
        }

        /// <summary>
        /// Removes surrounding slashes, so "/hr/" gives "hr". A blank or whitespace-only extension
        /// gives an empty string.
        /// </summary>
        public string GetExtension()
        {
            if (!string.IsNullOrWhiteSpace(ActiveConfiguration.XpsExtension))
                return ActiveConfiguration.XpsExtension.Trim('/');
            else
                return string.Empty;
        }

        /// <summary>
        /// Returns null when the file does not exist. Malformed XML makes Load throw.
        /// </summary>
        public XmlDocument GetDefaultConfig(string filename)
        {
            if (!File.Exists(filename))
                return null;
            var doc = new XmlDocument();
            doc.Load(filename);
            return doc;
        }

        /// <summary>
        /// The WEB base folder, or an empty string when no configuration is active.
        /// </summary>
        public string GetFolderWebConfig()
        {
            if (ActiveConfiguration != null)
                return GetFolderWebConfig(string.Empty);
            return string.Empty;
        }

        /// <summary>
        /// ActiveConfiguration must be set. Example outside debug mode: ProgramFolder "C:\Prog\"
        /// and app "api" give "C:\Prog\WEB\api", and an empty app gives "C:\Prog\WEB\". In debug
        /// mode, a folder "D:\src\bin\QuavadorLibs\x" with "api" gives "D:\src\WEB\WorkForce.api".
        /// </summary>
        public string GetFolderWebConfig(string app)
        {
            var folder = GetProgramFolder();
            if (ActiveConfiguration.DebugFolderSet)
            {
                // In a debug layout the folder is cut at "\bin\QuavadorLibs" and apps map to
                // "WorkForce.<app>"; the path must contain that segment, otherwise the substring
                // call throws.
                var binIndex = folder.IndexOf("\\bin\\QuavadorLibs", StringComparison.InvariantCultureIgnoreCase);
                folder = folder.Substring(0, binIndex);
                return folder + "\\WEB\\" + (ActiveConfiguration == null ? string.Empty : string.IsNullOrEmpty(app) ? string.Empty : "WorkForce." + app);
            }
            return folder + "\\WEB\\" + (ActiveConfiguration == null ? string.Empty : app);
        }

        /// <summary>
        /// The program folder plus "\Web.config", or an empty string when no configuration is
        /// active.
        /// </summary>
        private string GetFileNameXpsWebConfig()
        {
            if (ActiveConfiguration != null)
                return string.Format("{0}\\{1}", GetProgramFolder(), "Web.config");
            return string.Empty;
        }

        public string GetLogonURL()
        {
            return String.Format("https://{0}:{1}{2}/User/Logon",
                ActiveConfiguration.XpsHost, ActiveConfiguration.XpsPort, GetMvcApplicationName());
        }

        /// <summary>
        /// Trailing backslashes are removed so callers can append "\..." without doubling them. A
        /// null ProgramFolder throws.
        /// </summary>
        public string GetProgramFolder()
        {
            return ActiveConfiguration.ProgramFolder.TrimEnd('\\');
        }

        #region Client Logo

        /// <summary>
        /// Loads the image and rescales it whenever its size differs from the fitted size, so small
        /// images are enlarged too. It then overwrites the mvc application's client logo as a PNG.
        /// If the site is not found, it returns after the message box without writing anything.
        /// </summary>
        public void UpdateClientLogo(string fileName)
        {
            Image image = Image.FromFile(fileName);
            var size = GetIdealSize(image.Size);
            if (image.Size != size)
                using (var source = image)
                    image = GetScaledImage(source, size);


            using (image)
            using (var serverManager = ServerManagerFactory.Instance.GetServerManager("localhost"))
            {
                var site = GetWebsite(serverManager);
                if (site == null) return;

                var folder = site.Applications[GetMvcApplicationName()].VirtualDirectories["/"].PhysicalPath;

                var locationImage = folder + ClientLogoPath;


                using (var stream = File.Create(locationImage))
                    image.Save(stream, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Draws the whole source stretched into the target rectangle with high-quality bicubic
        /// settings. The caller owns and disposes the returned bitmap.
        /// </summary>
        private static Image GetScaledImage(Image sourceImage, Size newSize)
        {
            Bitmap objResult = new Bitmap(newSize.Width, newSize.Height);

            using (Graphics objGraphics = Graphics.FromImage(objResult))
            {
                objGraphics.SmoothingMode = SmoothingMode.HighQuality;
                objGraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                objGraphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Draw into the "new" bitmap
                objGraphics.DrawImage(sourceImage, new Rectangle(0, 0, newSize.Width, newSize.Height));
            }

            return objResult;

        }

        /// <summary>
        /// Divides by the larger of the width and height ratios, so both sides fit the 240x40 box
        /// with the aspect ratio kept. Example: 480x40 gives ratios 2 and 1, so the result is
        /// 240x20. 100x10 gives ratios 0.417 and 0.25, so the result is 240x24.
        /// </summary>
        private Size GetIdealSize(Size imageSize)
        {
            float maxFactor = Math.Max((float)imageSize.Width / MaxWidth, (float)imageSize.Height / MaxHeight);

            imageSize.Width = Convert.ToInt32(imageSize.Width / maxFactor);
            imageSize.Height = Convert.ToInt32(imageSize.Height / maxFactor);

            return imageSize;

        }

        #endregion
        #region ADFS Azure

        public string SetADFSAzureValues()
        {
            if (ActiveConfiguration.WebAzureADFSLogon)
            {

                var warning = string.Empty;
                if (string.IsNullOrEmpty(ActiveConfiguration.WebAzureADFSClientId))
                    warning = "WebAzureADFSClientId";
                if (string.IsNullOrEmpty(ActiveConfiguration.WebAzureADFSAuthority))
                    warning += " \n WebAzureADFSAuthority";

                if (!string.IsNullOrEmpty(warning))
                {
                    warning += " \n are not filled out";
                    return warning;
                }

                if (string.IsNullOrEmpty(ActiveConfiguration.WebAzureADFSClientSecret))
                    warning = "!!! No WebAzureADFSClientSecret specified,\n validation will not be implemented in client !!!";

                var host = string.Format("https://{0}:{1}", ActiveConfiguration.XpsHost, ActiveConfiguration.XpsPort);

                if (!string.IsNullOrEmpty(ActiveConfiguration.XpsExtension))
                    host = host + "/" + ActiveConfiguration.XpsExtension;

                ActiveConfiguration.WebAzureADFSRedirectUri = host + "/mvc/user/logon";
                ActiveConfiguration.WebAzureADFSLogoutRedirectUri = host + "/mvc/user/logout?external=true";
                return warning;
            }
            return null;
        }

        #endregion

        #region Amazon Cognito

        /// <summary>
        /// All three settings are required. Missing ones are listed in the returned warning and no
        /// URIs are set. When all are present, the redirect URIs use the logoncognito path, the
        /// port is always included, and the method returns null.
        /// </summary>
        public string SetCognitoValues()
        {
            if (ActiveConfiguration.WebCognitoLogon)
            {
                var warning = string.Empty;

                if (string.IsNullOrEmpty(ActiveConfiguration.WebCognitoAuthority))
                    warning = "WebCognitoAuthority";

                if (string.IsNullOrEmpty(ActiveConfiguration.WebCognitoClientId))
                    warning += " \n WebCognitoClientId";

                if (string.IsNullOrEmpty(ActiveConfiguration.WebCognitoClientSecret))
                    warning += " \n WebCognitoClientSecret";

                if (!string.IsNullOrEmpty(warning))
                {
                    warning += " \n are not filled out";
                    return warning;
                }

                var host = string.Format("https://{0}:{1}", ActiveConfiguration.XpsHost, ActiveConfiguration.XpsPort);

                if (!string.IsNullOrEmpty(ActiveConfiguration.XpsExtension))
                    host = host + "/" + ActiveConfiguration.XpsExtension;

                ActiveConfiguration.WebCognitoRedirectUri = host + "/mvc/user/logoncognito";
                ActiveConfiguration.WebCognitoLogoutRedirectUri = host + "/mvc/user/logout?external=true";
            }
            return null;
        }


        #endregion

        #region HR-Access

        /// <summary>
        /// Only checks that the SSO URI is filled in. It sets no values and returns null when the
        /// check passes or when HR-Access logon is disabled.
        /// </summary>
        public string SetHrAccessValues()
        {
            if (ActiveConfiguration.WebHrAccessLogon)
            {
                var warning = string.Empty;
                if (string.IsNullOrEmpty(ActiveConfiguration.WebHrAccessSSOUri))
                    warning = "WebHrAccessSSOUri";                
                if (!string.IsNullOrEmpty(warning))
                {
                    warning += " \n are not filled out";
                    return warning;
                }                
            }
            return null;
        }

        #endregion
    }
}
