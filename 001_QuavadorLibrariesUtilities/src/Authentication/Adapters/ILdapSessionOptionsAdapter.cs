/*
 * Exposes settable LDAP session options: protocol version, SSL use and the server-certificate
 * verification callback.
 */
namespace Quavador.Libraries.Utilities.Authentication.Adapters
{
    using System.DirectoryServices.Protocols;

    public interface ILdapSessionOptionsAdapter
    {
        int ProtocolVersion { get; set; }

        bool SecureSocketLayer { get; set; }

        VerifyServerCertificateCallback VerifyServerCertificate { get; set; }
    }

}
