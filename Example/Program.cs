// A short example of Quavador.BaseUtils and Quavador.Utils: an installation configuration, the
// applications' config files, the password read back through Config, and one expression.
using System;
using System.Collections.Generic;
using System.IO;
using Quavador.Libraries.Utilities;

namespace Example
{
    public class Shift : ExpressionVariables
    {
        public double Hours { get; set; }
        public double Pay { get; set; }
    }

    static class Program
    {
        static void Main()
        {
            var folder = Path.Combine(Path.GetTempPath(), "quavador-example");
            // The config files are written into Plan@Quavador\BIN of the program folder, which is
            // created here beforehand.
            Directory.CreateDirectory(Path.Combine(folder, "Plan@Quavador", "BIN"));
            // Open and Save work on Configurations.xml in the current directory, so the current
            // directory is moved into the example folder first.
            Environment.CurrentDirectory = folder;

            // Configurations.xml in the current folder holds the installation configurations.
            var manager = QuavadorConfigManager.Open();
            manager.AddConfiguration("Example");
            manager.SetActiveConfiguration("Example");
            manager.ActiveConfiguration.ProgramFolder = folder;
            manager.ActiveConfiguration.Server = "db01";
            manager.ActiveConfiguration.UserId = "quavador";
            manager.ActiveConfiguration.Password = "s3cret";
            manager.Save();
            Console.WriteLine("Configuration 'Example' saved in " + Path.Combine(folder, "Configurations.xml"));

            manager.CreateConfigFiles(false);
            Console.WriteLine("Config files written in " + manager.ActiveConfiguration.ApplicationBinFolder);
            Console.WriteLine("Password read back through Config: " + Config.GetValue(QuavadorApplication.HcpsClient, QuavadorSetting.Password));

            var context = ExpressionParser.CreateExpressionContext(new Shift { Hours = 7.5 });
            // The argument separator is ';' and the decimal mark is ','. With 8:00 as eight hours,
            // Max(7.5; 8) * 12.5 gives 100.
            var pay = ExpressionParser.Evaluate<double>(context, "Pay = Max(Hours; 8:00) * 12,5", new List<string> { "Pay" });
            Console.WriteLine("Pay = Max(Hours; 8:00) * 12,5 with Hours = 7.5 gives " + pay);
        }
    }
}
