/*
 * Runs QuavadorStart as a separate mono process against the SQL Server named by
 * QUAVADOR_SQL_SERVER and checks what it leaves behind. Each StartFixture instance owns a temp
 * folder and a uniquely named database. Install fills the folder and creates the schema, AddBuild
 * inserts Build and BuildDetail rows, and RunStart runs the program. The tests then read the
 * files, the Started text written by QuavadorFramework.exe, and the EventLog files. Install must
 * come first, because AddBuild needs the tables that Install's script creates.
 * RestoreStatementTests separately checks the restore statement that QuavadorConfig builds before
 * and after a real backup.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Quavador.Libraries.Utilities;
using Xunit;

namespace Quavador.Tests
{
    /// <summary>
    /// The SQL Server stand-in that run-tests.sh starts, and QuavadorStart run as its own process in
    /// a folder of its own against it.
    /// </summary>
    public abstract class StartFixture : IDisposable
    {
        /// <summary>
        /// Read once when the type loads. The fixtures and RestoreStatementTests all share it.
        /// </summary>
        public static readonly string Server = Environment.GetEnvironmentVariable("QUAVADOR_SQL_SERVER");
        protected static readonly string BuildFolder = Path.GetDirectoryName(typeof(StartFixture).Assembly.Location);
        /// <summary>
        /// The build output of QuavadorAutoUpgr, four folders above the test build folder. Install
        /// copies every file at its top level.
        /// </summary>
        private static readonly string StartFolder = Path.GetFullPath(Path.Combine(BuildFolder, "../../../../002_Quavador/src/QuavadorAutoUpgr/bin/Debug/net48"));

        protected readonly TempFolder Folder = new TempFolder();
        /// <summary>
        /// Eight hex digits of a new GUID, for example QuavadorDb_3f2a9c1b, so tests never share a
        /// database.
        /// </summary>
        protected readonly string Database = "QuavadorDb_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public static SqlConnection Connect(string database)
        {
            // With pooling off, disposing the connection ends its session on the server instead of
            // keeping it in a pool.
            var connection = new SqlConnection("Data Source=" + Server + ";Initial Catalog=" + database + ";User Id=sa;Password=pw;Pooling=false");
            connection.Open();
            return connection;
        }

        public static void Execute(string database, string sql, params object[] values)
        {
            using (var connection = Connect(database))
            using (var command = new SqlCommand(sql, connection))
            {
                for (var i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A folder as installed: QuavadorStart with its libraries, the QuavadorFramework.exe stand-in
        /// and QuavadorFramework.exe.config pointing at a new QuavadorDb on the stand-in.
        /// </summary>
        protected void Install(bool withConfig = true)
        {
            // File.Copy without overwrite throws when the target exists. So Install can run only
            // once per fixture, and StartFolder must not also hold QuavadorFramework.exe.
            // Subfolders are not copied.
            foreach (var file in Directory.GetFiles(StartFolder))
                File.Copy(file, Folder.File(Path.GetFileName(file)));
            File.Copy(Path.Combine(BuildFolder, "QuavadorFramework.exe"), Folder.File("QuavadorFramework.exe"));
            // QuavadorDb.sql arrives with the StartFolder copy, so this step must follow the copy
            // loop.
            Execute(Database, File.ReadAllText(Folder.File("QuavadorDb.sql")));
            // Each Replace changes only its exact text in the copied config: the quoted
            // "localhost", the value QuavadorDb, and an empty Password value. A setting whose text
            // differs keeps its shipped value.
            if (!withConfig)
                File.Delete(Folder.File("QuavadorFramework.exe.config"));
            else
                File.WriteAllText(Folder.File("QuavadorFramework.exe.config"), File.ReadAllText(Folder.File("QuavadorFramework.exe.config"))
                    .Replace("\"localhost\"", "\"" + Server + "\"")
                    .Replace("value=\"QuavadorDb\"", "value=\"" + Database + "\"")
                    .Replace("key=\"Password\" value=\"\"", "key=\"Password\" value=\"" + General.Encrypt("pw") + "\""));
        }

        protected void AddBuild(string type, string version, params (string Name, DateTime CreationDate, byte[] Content, bool Forced)[] files)
        {
            Execute(Database, "INSERT INTO [Build] ([Type], [VersionNr]) VALUES (@p0, @p1)", type, version);
            foreach (var file in files)
                Execute(Database, "INSERT INTO [BuildDetail] ([BuildType], [AssemblyName], [AssemblyVersion], [CreationDate], [Content], [Forced]) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                    type, file.Name, version, file.CreationDate, file.Content, file.Forced);
        }

        /// <summary>
        /// The bytes of an assembly of that name and version.
        /// </summary>
        protected static byte[] AssemblyBytes(string name, string version)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(Path.GetFileNameWithoutExtension(name)) { Version = new Version(version) }, AssemblyBuilderAccess.Save, folder);
            assembly.DefineDynamicModule(name, name);
            assembly.Save(name);
            var bytes = File.ReadAllBytes(Path.Combine(folder, name));
            Directory.Delete(folder, true);
            return bytes;
        }

        protected void RunStart(params string[] args)
        {
            // The length of Started is taken before the run, so the wait below can tell when a new
            // line has been appended.
            var starts = Started.Length;
            var info = new ProcessStartInfo("mono", "QuavadorStart.exe " + string.Join(" ", args)) { WorkingDirectory = Folder.Path, UseShellExecute = false };
            // Makes Mono's EventLog write into files under the test folder's eventlog folder,
            // which the EventLog property reads.
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Folder.File("eventlog");
            using (var process = Process.Start(info))
                Assert.True(process.WaitForExit(120000), "QuavadorStart did not end");
            // QuavadorFramework.exe may still be starting when QuavadorStart has ended.
            for (var i = 0; i < 100 && Started.Length == starts; i++)
                System.Threading.Thread.Sleep(100);
        }

        protected string Started
        {
            // Gives an empty string before the framework has ever started, so its Length is 0.
            get { return File.Exists(Folder.File("QuavadorFramework.started")) ? File.ReadAllText(Folder.File("QuavadorFramework.started")) : string.Empty; }
        }

        protected string EventLog
        {
            // All *.log files in any subfolder, concatenated. Directory.GetFiles throws when the
            // eventlog folder was never created.
            get { return string.Concat(Directory.GetFiles(Folder.File("eventlog"), "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)); }
        }

        public void Dispose()
        {
            // Only the folder is removed; the test database stays on the server.
            Folder.Dispose();
        }
    }

    public class StartTests : StartFixture
    {
        [Fact]
        public void UpgradesFromTheDatabaseAndStartsTheFramework()
        {
            Install();
            File.WriteAllBytes(Folder.File("Quavador.Core.dll"), AssemblyBytes("Quavador.Core.dll", "1.0.0.0"));
            File.WriteAllBytes(Folder.File("Quavador.EvtLogS.dll"), AssemblyBytes("Quavador.EvtLogS.dll", "3.0.0.0"));
            // The write time is set older than the build's CreationDate, so the file counts as out
            // of date.
            File.WriteAllText(Folder.File("Forced.txt"), "old");
            File.SetLastWriteTime(Folder.File("Forced.txt"), new DateTime(2020, 1, 1));
            Directory.CreateDirectory(Folder.File("Data"));
            File.WriteAllText(Folder.File("Data/Forced.txt"), "old");
            File.SetLastWriteTime(Folder.File("Data/Forced.txt"), new DateTime(2020, 1, 1));
            var core = AssemblyBytes("Quavador.Core.dll", "2.0.0.0");
            AddBuild("O", "1.5.0.0", ("Quavador.Core.dll", new DateTime(2023, 1, 1), new byte[] { 1 }, false));
            AddBuild("O", "2.0.0.0", ("Quavador.Core.dll", new DateTime(2024, 3, 1, 10, 0, 0), core, false));
            AddBuild("L", "3.0.0.0", ("Forced.txt", new DateTime(2024, 3, 2, 8, 0, 0), new byte[] { 110, 101, 119 }, true),
                ("Data/Forced.txt", new DateTime(2024, 3, 2, 8, 0, 0), new byte[] { 110, 101, 119 }, true),
                ("Quavador.EvtLogS.dll", new DateTime(2024, 3, 2), new byte[] { 2 }, false));

            RunStart("a");

            Assert.Equal(core, File.ReadAllBytes(Folder.File("Quavador.Core.dll")));
            // The replaced file takes the row's CreationDate as its write time.
            Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0), File.GetLastWriteTime(Folder.File("Quavador.Core.dll")));
            // The previous file is kept beside the new one with ".QuavadorOld" appended to its
            // name, still at version 1.0.0.0.
            Assert.Equal(new Version(1, 0, 0, 0), AssemblyName.GetAssemblyName(Folder.File("Quavador.Core.dll.QuavadorOld")).Version);
            Assert.Equal("new", File.ReadAllText(Folder.File("Forced.txt")));
            Assert.NotEqual(new byte[] { 2 }, File.ReadAllBytes(Folder.File("Quavador.EvtLogS.dll")));
            // The arguments given to QuavadorStart reach QuavadorFramework.exe, which records them
            // in brackets.
            Assert.Equal("started [a]" + Environment.NewLine, Started);
            Assert.Contains("Upgrading .... [Quavador.Core.dll]", EventLog);

            // A second upgrade of a file in a subfolder, where the first one left its old copy.
            Execute(Database, "UPDATE [BuildDetail] SET [CreationDate] = @p0, [Content] = @p1 WHERE [AssemblyName] = @p2", new DateTime(2024, 3, 3), new byte[] { 50 }, "Data/Forced.txt");
            RunStart();

            Assert.Equal("2", File.ReadAllText(Folder.File("Data/Forced.txt")));

            // The ".QuavadorOld" copies left by the first run are gone after the second start.
            Assert.False(File.Exists(Folder.File("Quavador.Core.dll.QuavadorOld")));
            Assert.False(File.Exists(Folder.File("Forced.txt.QuavadorOld")));
            // EndsWith, because Started now holds a line from each run.
            Assert.EndsWith("started []" + Environment.NewLine, Started);
        }

        [Fact]
        public void ReadsAProtectedConnection()
        {
            Install();
            var file = Folder.File("QuavadorFramework.exe.config");
            // The password is switched to the AES form, and a Database key is added.
            File.WriteAllText(file, File.ReadAllText(file).Replace(General.Encrypt("pw"), Encryption.EncryptAes("pw")).Replace("</appSettings>", "<add key=\"Database\" value=\"Hcps\" /></appSettings>"));
            SConvert.P(Folder.OpenConfig("QuavadorFramework.exe.config"), "quavador", out var connection);
            // After the call, the file must no longer show the database name in plain text.
            Assert.DoesNotContain(Database, File.ReadAllText(file));
            // QuavadorStart's own config registers the DPAPI stand-in, as on this machine it must.
            File.Copy(Path.Combine(BuildFolder, "DataProtectionConfigurationProvider.dll"), Folder.File("DataProtectionConfigurationProvider.dll"));
            File.WriteAllText(Folder.File("QuavadorStart.exe.config"), File.ReadAllText(Folder.File("QuavadorStart.exe.config")).Replace("</configuration>",
                "<configProtectedData><providers><remove name=\"DataProtectionConfigurationProvider\" /><add name=\"DataProtectionConfigurationProvider\" type=\"Stubs.DataProtectionConfigurationProvider, DataProtectionConfigurationProvider\" /></providers></configProtectedData></configuration>"));
            // This row can only arrive if QuavadorStart read its connection from the protected
            // config.
            AddBuild("C", "1.0.0.0", ("Quavador.Calendar.dll", new DateTime(2024, 3, 1), new byte[] { 7 }, false));

            RunStart();

            Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(Folder.File("Quavador.Calendar.dll")));
            Assert.Equal("started []" + Environment.NewLine, Started);
        }

        [Fact]
        public void WithoutConfigLogsTheErrorAndStillStartsTheFramework()
        {
            Install(withConfig: false);
            RunStart();
            // The event log is expected to name the missing config file, and the framework still
            // starts.
            Assert.Contains("QuavadorFramework.exe.config", EventLog);
            Assert.Equal("started []" + Environment.NewLine, Started);
        }

        [Fact]
        public void RefusesFilesOutsideItsFolder()
        {
            Install();
            // The path leads out of the install folder. It must not be written, and the rejection
            // must be logged with the path as given.
            AddBuild("O", "2.0.0.0", ("../outside.txt", new DateTime(2024, 3, 1), new byte[] { 1 }, false));
            RunStart();
            Assert.False(File.Exists(Path.Combine(Folder.Path, "../outside.txt")));
            Assert.Contains("Invalid file path ../outside.txt", EventLog);
            Assert.Equal("started []" + Environment.NewLine, Started);
        }
    }

    public class RestoreStatementTests : IDisposable
    {
        private readonly TempFolder _backups = new TempFolder();

        [Fact]
        public void ReadsTheLogicalNamesFromTheBackup()
        {
            // The random Extension makes the database name unique. RestoreFolder only appears in
            // the generated text, never on disk.
            var config = new QuavadorConfig { Server = StartFixture.Server, Extension = "_" + Guid.NewGuid().ToString("N").Substring(0, 8), BackupFolder = _backups.Path, RestoreFolder = @"D:\Data\" };
            var database = config.GetDatabase(Database.QuavadorDb);
            // Creates the table in the per-test database, which exists before any backup is taken.
            StartFixture.Execute(database, "CREATE TABLE [Build] ([Type] nvarchar(10))");
            // Before a backup file exists, the statement is a single SQL comment line rather than
            // an exception.
            Assert.Equal("--Could not connect to server or '" + config.GetBackupFile(Database.QuavadorDb) + "' not found", config.CreateRestoreStatement(Database.QuavadorDb));

            // Run against master, since the backup statement names the database itself.
            StartFixture.Execute("master", config.CreateBackupStatement(Database.QuavadorDb));

            // The logical names are expected to be the database name for data and the name plus
            // "_log" for the log. Both are moved into RestoreFolder as .mdf and .ldf, with the
            // lines joined by "\n".
            Assert.Equal("RESTORE DATABASE " + database + "\nFROM DISK='" + config.GetBackupFile(Database.QuavadorDb) + "'\nWITH MOVE '" + database + "' TO 'D:\\Data\\" + database + ".mdf',\nMOVE '" + database + "_log' TO 'D:\\Data\\" + database + "_log.ldf', REPLACE, STATS = 10",
                config.CreateRestoreStatement(Database.QuavadorDb));
        }

        public void Dispose()
        {
            _backups.Dispose();
        }
    }
}
