/*
 * Tests QuavadorConfigManager: keeping named configurations in Configurations.xml, results for
 * unknown names and missing or broken files, writing the applications' config files, building URLs
 * and folders, and the sign-on setters. InTempFolder moves the current directory into a fresh
 * temporary folder for each test and restores it on Dispose, so Open and Save only touch that
 * folder. CreateManager gives these tests an active configuration whose ProgramFolder is that
 * folder. ServerManagerFactoryTests instead points WINDIR at its own temporary folder, so the
 * server managers it opens keep their store there.
 */
using System;
using System.IO;
using System.Linq;
using Quavador.Libraries.Utilities;
using Xunit;

namespace Quavador.Tests
{
    /// <summary>
    /// Runs each test with the current directory in a temporary folder, where
    /// QuavadorConfigManager keeps its Configurations.xml.
    /// </summary>
    public abstract class InTempFolder : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so _previousDirectory is captured
        /// before the constructor changes the current directory.
        /// </summary>
        protected readonly TempFolder Temp = new TempFolder();
        private readonly string _previousDirectory = Environment.CurrentDirectory;

        protected InTempFolder()
        {
            Environment.CurrentDirectory = Temp.Path;
        }

        /// <summary>
        /// The manager is never saved here, so no Configurations.xml is written unless a test calls
        /// Save itself.
        /// </summary>
        protected QuavadorConfigManager CreateManager(string name)
        {
            var manager = new QuavadorConfigManager();
            manager.AddConfiguration(name);
            manager.SetActiveConfiguration(name);
            manager.ActiveConfiguration.ProgramFolder = Temp.Path;
            return manager;
        }

        public virtual void Dispose()
        {
            // The old directory must be restored before the folder is deleted, because Windows
            // will not delete a folder that is the process's current directory.
            Environment.CurrentDirectory = _previousDirectory;
            Temp.Dispose();
        }
    }

    public class ConfigManagerTests : InTempFolder
    {
        [Fact]
        public void KeepsConfigurationsInConfigurationsXml()
        {
            var manager = new QuavadorConfigManager();
            var changes = 0;
            manager.ConfigChangedEvent += () => changes++;
            manager.AddConfiguration("First");
            manager.AddConfiguration("Second");
            manager.GetConfiguration("First").Server = "db01";
            manager.GetConfiguration("First").Password = "pw1";
            manager.DefaultConfiguration = manager.GetConfiguration("First");
            manager.Save();
            // The count is checked exactly, so adding or removing a raise of ConfigChangedEvent in
            // any of these calls breaks the test.
            Assert.Equal(3, changes);

            var read = QuavadorConfigManager.Open();
            Assert.Equal(new[] { "First", "Second" }, read.Configurations.Keys.ToArray());
            Assert.Equal("db01", read.DefaultConfiguration.Server);
            // After reading back, ClearPassword returns the password as it was set, in plain text.
            Assert.Equal("pw1", read.GetConfiguration("First").ClearPassword);

            read.AddConfiguration("Third");
            // A newly added configuration takes its Server from the default configuration, First,
            // which has "db01".
            Assert.Equal("db01", read.GetConfiguration("Third").Server);
            read.DeleteConfiguration("Second");
            read.SetActiveConfiguration("Third");
            Assert.Same(read.GetConfiguration("Third"), read.ActiveConfiguration);
            // Save is not called again, yet the reread file already lists Third and lacks Second.
            Assert.Equal(new[] { "First", "Third" }, QuavadorConfigManager.Open().Configurations.Keys.ToArray());
        }

        [Fact]
        public void UnknownConfigurationAndMissingFileGiveNothingAndABrokenFileThrows()
        {
            // When no Configurations.xml exists, Open returns an empty manager rather than
            // throwing.
            var manager = QuavadorConfigManager.Open();
            Assert.Empty(manager.Configurations);
            Assert.Null(manager.GetConfiguration("None"));
            manager.SetActiveConfiguration("None");
            Assert.Null(manager.ActiveConfiguration);
            // With no active configuration, the folder comes back as an empty string.
            Assert.Equal(string.Empty, manager.GetFolderWebConfig());
            File.WriteAllText("Configurations.xml", "<QuavadorConfigManager><Configurations>");
            // Truncated XML makes Open throw InvalidOperationException, the exception type
            // XmlSerializer raises on malformed input.
            Assert.ThrowsAny<InvalidOperationException>(() => QuavadorConfigManager.Open());
        }

        [Fact]
        public void CreateConfigFilesWritesTheApplicationsConfigFiles()
        {
            var manager = CreateManager("Test");
            var config = manager.ActiveConfiguration;
            config.Server = "db01";
            config.UserId = "u1";
            config.Password = "pw1";
            // The extension "_2" is appended to the database names, giving QuavadorDb_2 and
            // effnet_2.
            config.Extension = "_2";
            // IsSSL adds ";encrypt=true" to the Server setting.
            config.IsSSL = true;
            config.IncludeEffnetXml = true;
            config.EffFolder = Temp.File("eff");
            var bin = Directory.CreateDirectory(Temp.File("Plan@Quavador/BIN")).FullName;
            var client = Directory.CreateDirectory(Temp.File("Plan@Quavador/Client")).FullName;
            // The effnet.xml file is looked up under EffFolder\client\config, and its CONNECTSTR
            // element is rewritten in place.
            var effnet = Directory.CreateDirectory(Temp.File("eff/client/config")).FullName + "/effnet.xml";
            File.WriteAllText(effnet, "<effnet>\r\n  <CONNECTSTR>old</CONNECTSTR>\r\n</effnet>\r\n");

            manager.CreateConfigFiles(true);

            var settings = Temp.OpenConfig("Plan@Quavador/BIN/QuavadorFramework.exe.config").AppSettings.Settings;
            Assert.Equal("db01;encrypt=true", settings["Server"].Value);
            Assert.Equal("QuavadorDb_2", settings["QuavadorDb.Database"].Value);
            // The client config files get a pool size of 5, while the web api config gets 25 in
            // IisTests.
            Assert.Equal("Max Pool Size=5;Pooling=true", settings["Options"].Value);
            // The password is stored in General's DES format, not in the AES format used for the
            // web configs.
            Assert.Equal("pw1", General.Decrypt(settings["Password"].Value));
            Assert.True(File.Exists(Path.Combine(bin, "Quavador.Hcps.ExtData.Eff.CustQuavadorRemotingService.exe.config")));
            Assert.True(File.Exists(Path.Combine(bin, "Quavador.Hcps.ExtData.SyncService.exe.config")));
            Assert.True(File.Exists(Path.Combine(bin, "Quavador.Hcps.ExtData.SyncServer.exe.config")));
            Assert.True(File.Exists(Path.Combine(client, "QuavadorFramework.exe.config")));
            Assert.Contains("<CONNECTSTR>server=db01;database=effnet_2;UID=u1;PWD=pw1;driver=sql server;network=dbmssocn</CONNECTSTR>", File.ReadAllText(effnet));
        }

        [Fact]
        public void BuildsUrlsAndFolders()
        {
            var manager = CreateManager("Test");
            var config = manager.ActiveConfiguration;
            config.XpsHost = "web01";
            config.XpsPort = 8443;
            config.XpsExtension = "/x1/";
            // The Xps service URL uses http, with the extension trimmed of its slashes and
            // appended to "XpsService". The punch and logon URLs use https and keep the path
            // segment.
            Assert.Equal("http://web01:8443/XpsServicex1/Quavador.XpsService.XpsService.svc", manager.GetXpsServiceURL());
            Assert.Equal("https://web01:8443/x1/mvc/Time/Punch", manager.GetWebPunchURL());
            Assert.Equal("https://web01:8443/x1/mvc/User/Logon", manager.GetLogonURL());
            Assert.Equal("/x1/api", manager.GetApiApplicationName());
            Assert.Equal("x1", manager.GetExtension());
            // The web config folder is ProgramFolder\WEB\<name>.
            Assert.Equal(Temp.Path + "\\WEB\\api", manager.GetFolderWebConfig("api"));
            Assert.Null(manager.GetDefaultConfig(Temp.File("none.xml")));

            config.ProgramFolder = @"C:\src\Quavador\bin\QuavadorLibs";
            config.XpsExtension = "";
            // A ProgramFolder ending in bin\QuavadorLibs resolves two levels up, to
            // C:\src\Quavador, and then to WEB\WorkForce.mvc instead of WEB\mvc.
            Assert.Equal(@"C:\src\Quavador\WEB\WorkForce.mvc", manager.GetFolderWebConfig("mvc"));
            // With an empty extension, the application name is only "/mvc".
            Assert.Equal("/mvc", manager.GetMvcApplicationName());
        }

        [Fact]
        public void SignOnSettersFillRedirectsOrWarn()
        {
            var manager = CreateManager("Test");
            var config = manager.ActiveConfiguration;
            config.XpsHost = "web01";
            config.XpsExtension = "x1";
            // With every sign-on flag off, the setters have nothing to check and return null.
            Assert.Null(manager.SetADFSAzureValues());
            config.WebAzureADFSLogon = config.WebCognitoLogon = config.WebAdfsLogon = config.WebHrAccessLogon = true;
            // With a flag on and its values missing, the returned message names the missing
            // setting.
            Assert.Contains("WebAzureADFSAuthority", manager.SetADFSAzureValues());
            Assert.Contains("WebCognitoClientSecret", manager.SetCognitoValues());
            Assert.Contains("WebAdfsMetadataAddress", manager.SetAdfsValues(false));
            Assert.Contains("WebHrAccessSSOUri", manager.SetHrAccessValues());

            config.WebAzureADFSClientId = config.WebAzureADFSAuthority = "a";
            config.WebCognitoAuthority = config.WebCognitoClientId = config.WebCognitoClientSecret = "c";
            config.WebAdfsMetadataAddress = "https://sts/metadata.xml";
            config.WebHrAccessSSOUri = "https://sso";
            // The warning about the client secret still comes back, but the redirect URI is filled
            // anyway.
            Assert.Contains("No WebAzureADFSClientSecret", manager.SetADFSAzureValues());
            // XpsPort is not set in this test, and the redirect URIs carry port 443.
            Assert.Equal("https://web01:443/x1/mvc/user/logon", config.WebAzureADFSRedirectUri);
            Assert.Null(manager.SetCognitoValues());
            Assert.Equal("https://web01:443/x1/mvc/user/logoncognito", config.WebCognitoRedirectUri);
            Assert.Null(manager.SetAdfsValues(false));
            // The ADFS realm and logout URI carry no port, unlike the Azure and Cognito redirects.
            Assert.Equal("https://web01/x1/", config.WebAdfsWtRealm);
            Assert.Equal("https://web01/x1/mvc/user/logout?external=true", config.WebAdfsLogoutRedirectUri);
            Assert.Null(manager.SetHrAccessValues());
        }
    }

    public class ServerManagerFactoryTests : IDisposable
    {
        private readonly TempFolder _windows = new TempFolder();

        public ServerManagerFactoryTests()
        {
            // Pointing WINDIR at a temporary folder makes the server managers keep their store
            // under it.
            Environment.SetEnvironmentVariable("WINDIR", _windows.Path);
        }

        [Fact]
        public void OpensTheLocalOrARemoteServer()
        {
            // The name "LOCALHOST " in upper case with a trailing space still opens the local
            // server, because the next manager sees Pool1.
            using (var local = ServerManagerFactory.Instance.GetServerManager("LOCALHOST "))
            {
                local.ApplicationPools.Add("Pool1");
                local.CommitChanges();
            }
            using (var local = ServerManagerFactory.Instance.GetServerManager())
                Assert.NotNull(local.ApplicationPools["Pool1"]);
            // The remote server has a separate store, so it does not see the pool committed
            // locally.
            using (var remote = ServerManagerFactory.Instance.GetServerManager("remote01"))
                Assert.Null(remote.ApplicationPools["Pool1"]);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WINDIR", null);
            _windows.Dispose();
        }
    }
}
