/*
 * Adds LookupUserAndValidate beside ValidateUser, taking the same domain, username and password
 * arguments and also returning bool.
 */
namespace Quavador.Libraries.Utilities.Authentication
{
    using System;

    using Quavador.Libraries.Utilities.Authentication;

    public interface ILdapAuthenticator : IAuthenticator, IDisposable
    {
        bool LookupUserAndValidate(string domainNameWithPort, string username, string passWord);
    }

}
