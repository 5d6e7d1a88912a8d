/*
 * Hands out IIS ServerManager objects through one lazily created shared factory instance.
 */
using System;
using System.Linq;
using Microsoft.Web.Administration;

namespace Quavador.Libraries.Utilities
{
    public class ServerManagerFactory
    {
        private static ServerManagerFactory _instance;

        private ServerManagerFactory() { }

        public static ServerManagerFactory Instance
        {
            get
            {
                if (_instance == null) _instance = new ServerManagerFactory();
                return _instance;
            }
        }

        /// <summary>
        /// Null, empty or local names, compared trimmed and lower-cased so " LocalHost" counts,
        /// open the local configuration; any other name is opened remotely.
        /// </summary>
        public ServerManager GetServerManager(string serverName = null)
        {
            var localAddresses = new[] {"localhost", "127.0.0.1", "::1", Environment.MachineName.ToLower()};

            return string.IsNullOrEmpty(serverName) || localAddresses.Contains(serverName.ToLower().Trim()) 
                ? new ServerManager() 
                : ServerManager.OpenRemote(serverName);
        }
    }
}
