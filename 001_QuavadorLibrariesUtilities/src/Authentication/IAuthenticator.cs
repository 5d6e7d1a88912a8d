/*
 * Validates a username and password against a domain-with-port string, returning a bool.
 */
namespace Quavador.Libraries.Utilities.Authentication
{
    using System;

    public interface IAuthenticator : IDisposable
    {
        bool ValidateUser(string domainNameWithPort, string username, string passWord);
    }

}
