// Stand-in for FedUtil.exe, the Windows SDK tool that QuavadorConfigManager.SetAdfsValues runs to
// create an application's federation metadata; these machines lack it.
//   FedUtil.exe /silent <user input file> /output <output file>
// It reads the fedUtilUserInput file, writes FederationMetadata/2007-06/FederationMetadata.xml beside
// the application's web.config for its application URI and the STS address it names, and writes the
// output file with the line that reports success.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace FedUtil
{
    static class Program
    {
        static readonly XNamespace Metadata = "urn:oasis:names:tc:SAML:2.0:metadata";

        static int Main(string[] args)
        {
            var input = args[Array.IndexOf(args, "/silent") + 1];
            var output = args[Array.IndexOf(args, "/output") + 1];
            try
            {
                var application = XDocument.Load(input).Root.Element("application");
                var applicationUri = (string)application.Attribute("applicationUri");
                var sts = (string)application.Element("securityTokenService").Attribute("federationMetadataLocation");
                var claims = application.Element("claimTypeRequirements").Elements("add").Select(add => (string)add.Attribute("claimType"));

                var folder = Path.Combine(Path.GetDirectoryName((string)application.Attribute("location")), "FederationMetadata", "2007-06");
                Directory.CreateDirectory(folder);
                new XDocument(new XElement(Metadata + "EntityDescriptor",
                    new XAttribute("entityID", applicationUri),
                    new XElement(Metadata + "RoleDescriptor",
                        new XAttribute("protocolSupportEnumeration", "http://docs.oasis-open.org/wsfed/federation/200706"),
                        new XElement(Metadata + "Extensions", new XElement("SecurityTokenServiceMetadata", new XAttribute("location", sts))),
                        claims.Select(claim => new XElement("ClaimType", new XAttribute("Uri", claim))),
                        new XElement("PassiveRequestorEndpoint", applicationUri))))
                    .Save(Path.Combine(folder, "FederationMetadata.xml"));

                File.WriteAllLines(output, new[]
                {
                    "Application: " + applicationUri,
                    "Security token service: " + sts,
                    "You have successfully configured your application to trust the security token service."
                });
                return 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(output, "FedUtil failed: " + ex.Message);
                return 1;
            }
        }
    }
}
