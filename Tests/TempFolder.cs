using System;
using System.Configuration;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quavador.Tests
{
    /// <summary>
    /// A folder under the temp path, deleted again on Dispose.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "quavador-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }

        /// <summary>
        /// A .config file in this folder, opened as a program's configuration.
        /// </summary>
        public System.Configuration.Configuration OpenConfig(string name)
        {
            return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = File(name) }, ConfigurationUserLevel.None);
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
