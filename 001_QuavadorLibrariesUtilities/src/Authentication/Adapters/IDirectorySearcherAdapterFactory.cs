/*
 * Creates directory searcher adapters from a domain-and-port string and user credentials.
 */
namespace Quavador.Libraries.Utilities.Authentication.Adapters
{
    #region Using Directives


    #endregion

    public interface IDirectorySearcherAdapterFactory
    {
        IDirectorySearcherAdapter GetDirectoryConnection(string domainNamePort, string username, string passWord);
    }
}
