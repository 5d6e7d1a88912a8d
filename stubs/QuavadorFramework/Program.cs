// Stand-in for QuavadorFramework.exe, the product's main program, which this repository does not
// hold. QuavadorStart starts it after the upgrade; it records that it started, and with which
// arguments, as a line in QuavadorFramework.started in its working folder, and ends.
using System;
using System.IO;

namespace QuavadorFramework
{
    static class Program
    {
        static void Main(string[] args)
        {
            File.AppendAllText("QuavadorFramework.started", "started [" + string.Join(" ", args) + "]" + Environment.NewLine);
        }
    }
}
