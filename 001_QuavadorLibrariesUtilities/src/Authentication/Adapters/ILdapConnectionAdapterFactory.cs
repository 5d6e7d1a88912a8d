/*
 * Creates LDAP connection adapters from a domain-and-port string alone; this factory takes no
 * credentials.
 */
namespace Quavador.Libraries.Utilities.Authentication.Adapters
{
    #region Using Directives


    using Quavador.Libraries.Utilities.Authentication.Adapters;

    #endregion

    public interface ILdapConnectionAdapterFactory
    {
        ILdapConnectionAdapter GetLDapConnection(string domainNamePort);
    }
}
