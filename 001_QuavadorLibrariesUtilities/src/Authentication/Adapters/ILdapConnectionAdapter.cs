/*
 * Wraps a Protocols LDAP connection behind an interface: callers can set auth type and session
 * options, bind with a credential, and send requests with or without a timeout.
 */
namespace Quavador.Libraries.Utilities.Authentication.Adapters
{
    using System;
    using System.DirectoryServices.Protocols;
    using System.Net;

    public interface ILdapConnectionAdapter : IDisposable
    {
        AuthType AuthType { get; set; }

        ILdapSessionOptionsAdapter SessionOptions { get; }

        void Bind(NetworkCredential newCredential);

        void Dispose();

        DirectoryResponse SendRequest(DirectoryRequest request, TimeSpan requestTimeout);

        DirectoryResponse SendRequest(DirectoryRequest request);
    }
}
