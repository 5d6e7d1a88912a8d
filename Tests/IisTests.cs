/*
 * Tests QuavadorConfigManager's IIS jobs. DeployHrAtQuavador creates the application pool, the
 * site, its applications and the HTTPS binding. UpdateConfigFilesWeb rewrites the api, mvc and
 * root web.config files, and UpdateClientLogo scales a logo into place. Each test sets WINDIR to a
 * temporary folder, so ServerManager keeps applicationHost.config there, and adds the two test
 * certificates to the LocalMachine My and WebHosting stores. Dispose removes them again. The
 * constructor builds the WEB folder tree with web_.config templates and then sets the host,
 * extension, version, thumbprint, server, password and HSTS max-age that the assertions depend on.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Microsoft.Web.Administration;
using Quavador.Libraries.Utilities;
using Quavador.Libraries.Utilities.CustomConfig;
using Xunit;

namespace Quavador.Tests
{
    /// <summary>
    /// QuavadorConfigManager's IIS jobs on the IIS stand-in, whose store lies under a temporary
    /// WINDIR; the certificates are the tests' own, added to a LocalMachine store for the test.
    /// </summary>
    public class IisTests : InTempFolder
    {
        /// <summary>
        /// One certificate goes into the My store and the other into WebHosting, so a deployment
        /// has to find the thumbprint in either store.
        /// </summary>
        private static readonly X509Certificate2 Certificate1 = new X509Certificate2(Convert.FromBase64String(
            "MIICEjCCAXugAwIBAgIUckvGJDRAoAIjgt9wr1b2tYzPRk4wDQYJKoZIhvcNAQELBQAwGjEYMBYGA1UEAwwPcXVhdmFkb3ItdGVzdC0xMCAXDTI2MTIxMzE2MjAzNVoYDzIxMjYxMTE5MTYyMDM1WjAaMRgwFgYDVQQDDA9xdWF2YWRvci10ZXN0LTEwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBAK3h7BvsLchgPzQedJ3vrVxPS86JeAsUaiYZ5uY5XNDVAOA7QsbMd68wKYtS5Hmzq1kCm6d9IJi51+Oqrrk7/j/ZyYfN0ezRwhPzDDfUpMT158rhVmFL+ZKfn4NB/9Cqg2hKBJ5lGRUs8j9l20EsBIwRPK6nbOXB1Jj7ztxcz2X3AgMBAAGjUzBRMB0GA1UdDgQWBBTr1JKdwRAtCeeo3B34ot1OeVliHjAfBgNVHSMEGDAWgBTr1JKdwRAtCeeo3B34ot1OeVliHjAPBgNVHRMBAf8EBTADAQH/MA0GCSqGSIb3DQEBCwUAA4GBABRFQWUzwyS1TsvNIZdkQEj9YmGi3XRMImFrKlrLFSahC4xcDhcWnSMGo2z0PmTTq393Mau6+/0lyrG0tgc+5GGP/V+ZBqyPwKl05HyYMVf4Xu6UKr3PFmbwhUtGWZz6LvndQ8Tpzzqb379dUejfw+kk/4jIDeg68ZcN43muLRBq"));
        private static readonly X509Certificate2 Certificate2 = new X509Certificate2(Convert.FromBase64String(
            "MIICEjCCAXugAwIBAgIUVjeLgXURSANWz8XouUHFvQbGpJMwDQYJKoZIhvcNAQELBQAwGjEYMBYGA1UEAwwPcXVhdmFkb3ItdGVzdC0yMCAXDTI2MTIxMzE2MjAzNVoYDzIxMjYxMTE5MTYyMDM1WjAaMRgwFgYDVQQDDA9xdWF2YWRvci10ZXN0LTIwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBAL8e4Ga90IyVn81nj5sKAfwRW3gWMt7+PQdRrr7bpnHVJio6dW3at0QHyVzZzHygXaxkk2Cu2atErNOQqp1BOzXim6Z9XvlkO0TUc01fvsY/bwYjD3UyMhRucMT4JYjbxcqYvTFWIgoYDN169EbIzpcm+UEcrG0IwmBkY1fHs44LAgMBAAGjUzBRMB0GA1UdDgQWBBQOCBuitv/ndqKlDDuYBlJHEqYF8DAfBgNVHSMEGDAWgBQOCBuitv/ndqKlDDuYBlJHEqYF8DAPBgNVHRMBAf8EBTADAQH/MA0GCSqGSIb3DQEBCwUAA4GBAIOVMQ+g8oslHfKcnBpJJ2Tu0LmgdrbuTZ05vPIFKiOrZL2nZldOf+pYwfu5nBg0us1hQcEdhALv3wZAScg7lycqcmjBN/qBpXwU3DPfLZTtnpmLFxGklSnAt3W8oeOsaXP3Y3JdWcvYsHsQ7nHMqlCN0PRPVmsRjUrALtEn48v+"));

        /// <summary>
        /// The template is filled in with string.Format, so {0} becomes the appender name and the
        /// template must contain no other braces. The empty attributes, old.log and the
        /// AutoGenerate machineKey are the values UpdateConfigFilesWeb is expected to replace.
        /// </summary>
        private const string ApplicationTemplate = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""CustomConfigSection"" type=""Quavador.Libraries.Utilities.CustomConfig.CustomConfigSection, Quavador.BaseUtils"" />
    <section name=""log4net"" type=""log4net.Config.Log4NetConfigurationSectionHandler, log4net"" />
  </configSections>
  <CustomConfigSection>
    <DatabaseInfo QuavadorDb=""QuavadorDb"" QuavadorDbInfo="""" QuavadorDbNameSpace="""" AppDb=""Hcps"" AppDbInfo="""" AppDbNameSpace="""" ConnStringOptions="""" SqlUId="""" SqlEncrPassword="""" SqlServer="""" />
    <PathPrefix Value="""" />
    <LogonInfo CookieLifetime=""20"" />
  </CustomConfigSection>
  <appSettings>
    <add key=""Jwt.Issuer"" value="""" />
  </appSettings>
  <log4net>
    <appender name=""{0}"" type=""log4net.Appender.RollingFileAppender"">
      <file value=""old.log"" />
    </appender>
  </log4net>
  <system.web>
    <machineKey validationKey=""AutoGenerate"" />
  </system.web>
</configuration>";

        private readonly TempFolder _windows = new TempFolder();
        private readonly QuavadorConfigManager _manager;
        private readonly QuavadorConfig _config;

        public IisTests()
        {
            Environment.SetEnvironmentVariable("WINDIR", _windows.Path);
            // The certificates must be in the stores before any deployment, because a thumbprint
            // found in no store makes DeployHrAtQuavador throw.
            AddToStore("My", Certificate1);
            AddToStore("WebHosting", Certificate2);
            _manager = CreateManager("Test");
            _config = _manager.ActiveConfiguration;
            _config.XpsHost = "web01";
            // An extension with two segments produces the nested applications /x1 and /x1/x2, each
            // with its own entry in the site.
            _config.XpsExtension = "x1/x2";
            _config.Version = new Version(8, 3);
            _config.SslCertificateThumbprint = Certificate1.Thumbprint;
            _config.Server = "db01";
            _config.Password = "pw1";
            // This value ends up in the Strict-Transport-Security header, as "max-age=600;
            // includeSubDomains".
            _config.WebHSTSMaxAge = 600;
            foreach (var folder in new[] { "web", "api", "mvc/static/images" })
                Directory.CreateDirectory(Temp.File("WEB/" + folder));
            // Deployment copies _client_logo.png to client_logo.png, as the test at 666 checks
            // byte for byte.
            File.WriteAllBytes(Temp.File("WEB/mvc/static/images/_client_logo.png"), new byte[] { 1, 2, 3 });
            File.WriteAllText(Temp.File("WEB/api/web_.config"), string.Format(ApplicationTemplate, "ApiLog"));
            File.WriteAllText(Temp.File("WEB/mvc/web_.config"), string.Format(ApplicationTemplate, "RollingLogFileAppender"));
            // The root web.config starts with an empty customHeaders element, which the update
            // fills with the HSTS header.
            File.WriteAllText(Temp.File("WEB/web/web.config"),
                "<configuration><system.webServer><httpProtocol><customHeaders /></httpProtocol></system.webServer></configuration>");
        }

        private static void AddToStore(string name, X509Certificate2 certificate)
        {
            // Writing to a LocalMachine store needs administrator rights, so these tests only run
            // elevated.
            var store = new X509Store(name, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            store.Close();
        }

        private static void RemoveFromStore(string name, X509Certificate2 certificate)
        {
            var store = new X509Store(name, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(certificate);
            store.Close();
        }

        private string ApplicationHost
        {
            get { return _windows.File("System32/inetsrv/config/applicationHost.config"); }
        }

        [Fact]
        public void DeploysTheSiteItsApplicationsAndBinding()
        {
            _manager.DeployHrAtQuavador();

            using (var serverManager = new ServerManager())
            {
                Assert.Equal("v4.0", serverManager.ApplicationPools["LanvavoAppPool"].ManagedRuntimeVersion);
                var site = serverManager.Sites.Single();
                Assert.Equal("Lanvavo", site.Name);
                // There are five applications: the root, one for each prefix segment, and api and
                // mvc under the full prefix.
                Assert.Equal(5, site.Applications.Count());
                Assert.All(new[] { "/", "/x1", "/x1/x2", "/x1/x2/api", "/x1/x2/mvc" }, path => Assert.NotNull(site.Applications[path]));
                Assert.Equal(Temp.Path + "\\WEB\\", site.Applications["/"].VirtualDirectories["/"].PhysicalPath);
                Assert.Equal(Temp.Path + "\\WEB\\api", site.Applications["/x1/x2/api"].VirtualDirectories["/"].PhysicalPath);
                Assert.Equal("LanvavoAppPool", site.Applications["/x1/x2/mvc"].ApplicationPoolName);
                Assert.Equal("LanvavoAppPool", site.ApplicationDefaults.ApplicationPoolName);
                var binding = site.Bindings.Single();
                // The binding covers all addresses on port 443, with web01 as the host header.
                Assert.Equal("*:443:web01", binding.BindingInformation);
                Assert.Equal(Certificate1.GetCertHash(), binding.CertificateHash);
            }
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Temp.File("WEB/mvc/static/images/client_logo.png")));

            var first = File.ReadAllText(ApplicationHost);
            _config.SslCertificateThumbprint = Certificate2.Thumbprint;
            _manager.DeployHrAtQuavador();
            // Deploying again with the WebHosting certificate changes applicationHost.config only
            // where the thumbprint appears, so a redeployment adds no duplicate entries.
            Assert.Equal(first.Replace(Certificate1.Thumbprint, Certificate2.Thumbprint), File.ReadAllText(ApplicationHost));
        }

        [Fact]
        public void AThumbprintInNoStoreWritesNothing()
        {
            // This thumbprint is in neither store. The deployment throws an ApplicationException
            // naming it, and no applicationHost.config is created, so the check happens before
            // anything is written.
            _config.SslCertificateThumbprint = "00112233445566778899AABBCCDDEEFF00112233";
            var error = Assert.Throws<ApplicationException>(() => _manager.DeployHrAtQuavador());
            Assert.Contains("00112233445566778899AABBCCDDEEFF00112233", error.Message);
            Assert.False(File.Exists(ApplicationHost));
        }

        [Fact]
        public void UpdatesTheWebConfigFiles()
        {
            _manager.DeployHrAtQuavador();
            // After the update, the existing web.config is kept as a single file matching
            // web_2*.config.
            File.WriteAllText(Temp.File("WEB/api/web.config"), "previous");

            _manager.UpdateConfigFilesWeb();

            Assert.Equal("previous", File.ReadAllText(Directory.GetFiles(Temp.File("WEB/api"), "web_2*.config").Single()));
            var api = Temp.OpenConfig("WEB/api/web.config");
            var section = (CustomConfigSection)api.GetSection(ConfigProperties.CustomConfigSection);
            // No extension is set, so the database name stays "QuavadorDb".
            Assert.Equal("QuavadorDb", section.DatabaseInfo.QuavadorDb);
            Assert.Equal("db01", section.DatabaseInfo.SqlServer);
            // The web config stores the password in Encryption's AES format, not in General's DES
            // format.
            Assert.Equal("pw1", Encryption.DecryptAes(section.DatabaseInfo.SqlEncrPassword));
            Assert.Equal("Max Pool Size=25;Pooling=true", section.DatabaseInfo.ConnStringOptions);
            Assert.Equal("x1/x2", section.PathPrefix.Value);
            // Jwt.Issuer is the https api URL, including the prefix and a trailing slash.
            Assert.Equal("https://web01:443/x1/x2/api/", api.AppSettings.Settings["Jwt.Issuer"].Value);

            var mvc = Temp.OpenConfig("WEB/mvc/web.config");
            Assert.Equal("https://web01:443/x1/x2/api/Test", mvc.AppSettings.Settings["apiStartupUrl"].Value);
            Assert.Equal("https://web01:443/x1/x2/api/Logoff", mvc.AppSettings.Settings["apiLogoffUrl"].Value);

            var apiXml = XDocument.Load(Temp.File("WEB/api/web.config"));
            var mvcXml = XDocument.Load(Temp.File("WEB/mvc/web.config"));
            // The log paths hold doubled backslashes, with the prefix x1/x2 inserted unchanged.
            Assert.Equal(@"C:\\logs\\Lanvavo\\x1/x2\\WorkForce.Api.log", (string)apiXml.Descendants("file").Single().Attribute("value"));
            Assert.Equal(@"C:\\logs\\Lanvavo\\x1/x2\\WorkForce.Mvc.log", (string)mvcXml.Descendants("file").Single().Attribute("value"));
            var apiKey = apiXml.Descendants("machineKey").Single();
            Assert.Matches("^[0-9A-F]{64}$", (string)apiKey.Attribute("validationKey"));
            // The api and mvc files end up with an identical machineKey element, with a 64-digit
            // uppercase hex validationKey.
            Assert.Equal(apiKey.ToString(), mvcXml.Descendants("machineKey").Single().ToString());
            Assert.Equal("max-age=600; includeSubDomains",
                (string)XDocument.Load(Temp.File("WEB/web/web.config")).Descendants("add").Single(e => (string)e.Attribute("name") == "Strict-Transport-Security").Attribute("value"));
        }

        [Fact]
        public void UpdateConfigFilesWebRefusesWhatItCannotUpdate()
        {
            using (var serverManager = new ServerManager())
            {
                // The site exists but its applications do not, so the update refuses and asks for
                // a deployment first.
                serverManager.Sites.Add("Lanvavo", "*:443:web01", Temp.File("WEB/web"), null);
                serverManager.CommitChanges();
            }
            Assert.Contains("please deploy first", Assert.ThrowsAny<Exception>(() => _manager.UpdateConfigFilesWeb()).Message);

            _manager.DeployHrAtQuavador();
            // Two Strict-Transport-Security headers in one file make the update throw
            // InvalidDataException.
            File.WriteAllText(Temp.File("WEB/web/web.config"),
                "<configuration><system.webServer><httpProtocol><customHeaders><add name=\"Strict-Transport-Security\" value=\"a\" /><add name=\"Strict-Transport-Security\" value=\"b\" /></customHeaders></httpProtocol></system.webServer></configuration>");
            Assert.Throws<InvalidDataException>(() => _manager.UpdateConfigFilesWeb());
        }

        [Fact]
        public void UpdateClientLogoScalesTheImageInto240By40()
        {
            _manager.DeployHrAtQuavador();
            // A 120 by 10 image is scaled by the smaller of 240/120 = 2 and 40/10 = 4, giving 240
            // by 20, so the aspect ratio is kept.
            using (var image = new Bitmap(120, 10))
                image.Save(Temp.File("logo.png"), ImageFormat.Png);

            _manager.UpdateClientLogo(Temp.File("logo.png"));

            using (var logo = Image.FromFile(Temp.File("WEB/mvc/static/images/client_logo.png")))
                Assert.Equal(new Size(240, 20), logo.Size);
        }

        /// <summary>
        /// Certificates and WINDIR are cleaned up first. Then base.Dispose restores the current
        /// directory and deletes the temporary folder.
        /// </summary>
        public override void Dispose()
        {
            RemoveFromStore("My", Certificate1);
            RemoveFromStore("WebHosting", Certificate2);
            Environment.SetEnvironmentVariable("WINDIR", null);
            _windows.Dispose();
            base.Dispose();
        }
    }
}
