/*
 * Entry point that runs the upgrade form and discards any exception that escapes it.
 */
using System;
using System.Windows.Forms;
using QuavadorAutoUpgr.Properties;

namespace Quavador.AutoUpgr
{
    /// <summary>
    /// The names are the language subfolders under Manuals that DeleteOldFiles scans.
    /// </summary>
    public enum LanguageMap { en = 1, fr, nl };

    internal delegate void ExitHandler();

    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try { Application.Run(new Main()); }
            catch { }
        }
    }
}
