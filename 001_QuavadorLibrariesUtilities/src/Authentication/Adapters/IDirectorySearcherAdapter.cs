/*
 * Puts a directory searcher behind an interface: callers can set its scope, fetch one result with
 * FindOne, and dispose it.
 */
namespace Quavador.Libraries.Utilities.Authentication.Adapters
{
    #region Using Directives

    using System;
    using System.DirectoryServices;

    using Quavador.Libraries.Utilities.Authentication.Adapters;

    #endregion

    public interface IDirectorySearcherAdapter : IDisposable
    {
        SearchScope SearchScope { get; set; }

        void Dispose();

        SearchResult FindOne();
    }

}
