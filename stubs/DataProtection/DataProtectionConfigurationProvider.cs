// Stand-in for Windows' DPAPI protected-configuration provider ("DataProtectionConfigurationProvider"),
// which Mono does not implement. It encrypts a configuration section with Mono's ProtectedData under
// the machine's key, in the EncryptedData/CipherData/CipherValue form of the Windows provider.
// A program uses it when its own .exe.config registers it under that name:
//   <configProtectedData><providers>
//     <remove name="DataProtectionConfigurationProvider" />
//     <add name="DataProtectionConfigurationProvider" type="Stubs.DataProtectionConfigurationProvider, DataProtectionConfigurationProvider" />
//   </providers></configProtectedData>
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Stubs
{
    public class DataProtectionConfigurationProvider : ProtectedConfigurationProvider
    {
        public override XmlNode Encrypt(XmlNode node)
        {
            var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(node.OuterXml), null, DataProtectionScope.LocalMachine);
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml("<EncryptedData><CipherData><CipherValue>" + Convert.ToBase64String(cipher) + "</CipherValue></CipherData></EncryptedData>");
            return document.DocumentElement;
        }

        public override XmlNode Decrypt(XmlNode encryptedNode)
        {
            var cipher = Convert.FromBase64String(encryptedNode.SelectSingleNode(".//CipherValue").InnerText);
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, null, DataProtectionScope.LocalMachine)));
            return document.DocumentElement;
        }
    }
}
