/*
 * A form that does all of its work in its constructor and then closes itself. It checks that the
 * run folder is writable, and removes copies displaced by an earlier run. It then downloads builds
 * newer than the local reference files, plus forced files whose local copy is older, from the
 * BuildDetail table. Last, it starts QuavadorFramework.exe. Each file to be replaced is first
 * renamed with the _oldFileExtension suffix, and the next run deletes these copies at its start.
 * The window stays hidden unless a download is needed, and the progress bar moves one step per
 * reference file.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Text;
using System.Reflection;
using System.Linq;

namespace Quavador.AutoUpgr
{
    public partial class Main : Form
    {
        /// <summary>
        /// One BuildDetail row: a path relative to the current directory, the timestamp to stamp on
        /// the written file, and the file's bytes.
        /// </summary>
        internal class BuildDetail
        {
            public String AssemblyName { get; set; }
            public DateTime CreationDate { get; set; }
            public Byte[] Content { get; set; }
        }

        public Main()
        {
            InitializeComponent();
            
            try
            {
                pgrsUpgrade.Minimum = 0;

                // One step per reference file, matching the i + 1 values set in
                // UpgradeNewAssemblies.
                pgrsUpgrade.Maximum = Helper.VersionRefFiles.Length;

                this.Visible = false;
                
                // Must run before any EventLogHelper.WriteEntry call. Otherwise every error and
                // warning goes to a message box.
                EventLogHelper.CreateSource();      

                // WriteRightsOK has already reported the failure. Returning here skips both the
                // upgrade and the launch, while the finally block still closes the form.
                if (!WriteRightsOK())
                    return;

                // Upgrade logs its own exceptions instead of throwing them, so the framework is
                // launched even after a failed upgrade.
                Upgrade();

                ProcessStartInfo psi = new ProcessStartInfo("QuavadorFramework.exe");
                // GetCommandLineArgs includes the program path as element 0. The LINQ Contains
                // matches whole elements, so only a literal "a" argument is passed on.
                if (Environment.GetCommandLineArgs().Contains("a"))
                    psi.Arguments = "a";
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                string message = String.Format("Unexpected exception occured in QuavadorStart: {0}", ex.Message);
                // Writes directly under the source name rather than through EventLogHelper. If
                // that fails too, the log error is appended to the message box text.
                try
                {
                    System.Diagnostics.EventLog.WriteEntry(EventLogHelper.EventSource, message);
                }
                catch (Exception logex)
                {
                    message += String.Format("\nAlso saving this error to the eventlog failed with error: {0}", logex.Message);
                }
                MessageBox.Show(message);
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Old copies are deleted first, so a failure to delete them throws and cancels all
        /// downloads. Forced files are checked after the newer builds are installed. Any exception
        /// is logged as an error.
        /// </summary>
        private void Upgrade()
        {
            try
            {
                DeleteOldFiles(Helper.RunPath);

                SqlConnection conn = Helper.ConnectDatabase();
                UpgradeNewAssemblies(conn);
                UpgradeForcedAssemblies(conn);
                conn.Close();

            }
            catch (Exception ex)
            {
                EventLogHelper.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
        }

        private Version UpgradeNewAssemblies(SqlConnection sql)
        {
            String type, fileName;
            Version currentVersion= new Version();

            Helper.GetCurrentVersionFromDb(sql);

            for (int i = 0, len = Helper.VersionRefFiles.Length; i < len; i++)
            {
                fileName = Helper.VersionRefFiles[i];
                type = Helper.VersionRefTypes[i];
                bool fileExists = File.Exists(fileName);
                if (fileExists)
                    currentVersion = Helper.GetAssemblyVersion(fileName);
                // ContainsKey is checked first, so the indexer is never used for a type the
                // database lacks.
                if (Helper.AvailableVersion.ContainsKey(type) && ((!fileExists) || currentVersion < Helper.AvailableVersion[type]))
                {
                    this.Visible = true;
                    GetFilesFromDb(sql, type, Helper.AvailableVersion[type]);
                }
                pgrsUpgrade.Value = i + 1;
            }

            return currentVersion;
        }

        /// <summary>
        /// Collects forced files that exist locally but are older than their database CreationDate,
        /// and fetches all of them with one OR-joined query. Forced files missing locally are not
        /// fetched here.
        /// </summary>
        private void UpgradeForcedAssemblies(SqlConnection sql)
        {
            DateTime creationDate;
            string type, fileName;
            Version versionDatabase;
            FileInfo fi;
            SqlDataReader reader= null;
            StringBuilder whereClause = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();

            try
            {
                reader = Helper.GetForcedFilesFromDb(sql);
                while (reader.Read())
                {
                    type = reader[0] as String;
                    fileName = reader[1] as String;
                    versionDatabase = new Version(reader[2] as String);
                    creationDate = (DateTime)reader[3];
                    fi = new FileInfo(fileName);
                    // Both times are cut to whole seconds before comparing. A local time of
                    // 10:00:05.700 and a database time of 10:00:05.200 both become 10:00:05, so
                    // the file is not treated as older.
                    if (File.Exists(fileName) && fi.LastWriteTime.Date.AddSeconds((int)fi.LastWriteTime.TimeOfDay.TotalSeconds) < creationDate.Date.AddSeconds((int)creationDate.TimeOfDay.TotalSeconds))
                    {
                        if (whereClause.Length > 0)
                            whereClause.Append(" OR ");
                        // Each match adds three parameters, so the count divided by three gives a
                        // new suffix each time: 0 for the first match, 1 for the second.
                        int index = parameters.Count / 3;
                        whereClause.AppendFormat("([BuildType]=@type{0} AND [AssemblyName]=@name{0} AND [AssemblyVersion] = @version{0})", index);
                        parameters.Add(new SqlParameter("@type" + index, type ?? String.Empty));
                        parameters.Add(new SqlParameter("@name" + index, fileName));
                        parameters.Add(new SqlParameter("@version" + index, versionDatabase.ToString()));
                    }
                }
                // The reader must be closed and the connection closed before GetFilesFromDb opens
                // the same connection again.
                reader.Close();
                sql.Close();

                // When nothing matched, the clause is empty, so GetFilesFromDb replaces it with
                // "0=1" and no rows are read.
                GetFilesFromDb(sql, whereClause.ToString(), parameters.ToArray());
            }
            catch (Exception ex)
            {
                // Cleanup on failure. Files already installed by UpgradeNewAssemblies stay in
                // place.
                if (reader != null)
                    reader.Close();
                if (sql.State == ConnectionState.Open)
                    sql.Close(); 

                EventLogHelper.WriteEntry("UpgradeForcedAssemblies\r\n" + ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Deletes files with the displaced-copy suffix in the folder. It then checks again and
        /// throws if any remain, which aborts Upgrade. Last, it repeats the same cleanup in
        /// Manuals\&lt;language&gt; for each LanguageMap name.
        /// </summary>
        private void DeleteOldFiles(string path) 
        {
            DirectoryInfo dir= new DirectoryInfo(path);
            
            FileInfo[] files=dir.GetFiles("*" + _oldFileExtension);
            for (int i = 0, len = files.Length; i < len; i++)
            {
                if ((files[i].Attributes & FileAttributes.ReadOnly) > 0)
                {
                    // Clears the read-only flag first, because File.Delete refuses read-only
                    // files. The check above ensures the bit is set before it is subtracted.
                    files[i].Attributes -= FileAttributes.ReadOnly;
                }
                File.Delete(files[i].FullName);
            }
            files = dir.GetFiles("*" + _oldFileExtension);
            if (files.Length > 0)
                throw new Exception("Failed to delete " + files[0].FullName);

            foreach (String s in Enum.GetNames(typeof(LanguageMap)))
            {
                string manualPath = Path.Combine(path, Path.Combine(Helper.ManualsFolder, s));
                if(Directory.Exists(manualPath))
                    DeleteOldFiles(manualPath);
            }
        }

        /// <summary>
        /// Downloads every BuildDetail row for one build type at one version.
        /// </summary>
        private void GetFilesFromDb(SqlConnection sql, String type, Version version)
        {
            GetFilesFromDb(sql, "[AssemblyVersion]=@version AND [BuildType]=@type",
                new SqlParameter("@version", version.ToString()),
                new SqlParameter("@type", type ?? String.Empty));
        }

        /// <summary>
        /// The clause text is concatenated into the SQL, while the values travel as parameters. The
        /// command may run for up to 600 seconds. The connection is opened here, so it must be
        /// closed on entry.
        /// </summary>
        private void GetFilesFromDb(SqlConnection connection, string whereClause, params SqlParameter[] parameters)
        {
            if (String.IsNullOrEmpty(whereClause))
                whereClause = "0=1";

            SqlCommand cmd = new SqlCommand("SELECT [AssemblyName], [CreationDate], [Content] FROM [BuildDetail] WHERE " + whereClause, connection);
            cmd.CommandTimeout = 600;
            if (parameters != null)
                cmd.Parameters.AddRange(parameters);
            connection.Open();
            try{
                SqlDataReader reader = cmd.ExecuteReader();

                // ToList reads every row before the reader closes, because ReadBuildDetails is
                // lazy and needs an open reader.
                var results = ReadBuildDetails(reader).ToList();
                reader.Close();
                cmd.Dispose();
                // Manual folders are emptied before any file is written, so they end up holding
                // only the downloaded set.
                DeleteOldManuals(results);

                foreach (var buildDetail in results)
                    CreateBuildDetailFile(buildDetail);
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// For rows under the Manuals folder (matched case-insensitively) that resolve inside the
        /// base folder, each distinct parent directory is emptied once. For example,
        /// "Manuals\en\a.pdf" and "Manuals\en\b.pdf" empty "Manuals\en" once.
        /// </summary>
        private static void DeleteOldManuals(IEnumerable<BuildDetail> buildDetails)
        {
            var manualPaths = from result in buildDetails
                              where result.AssemblyName.StartsWith(Helper.ManualsFolder, StringComparison.InvariantCultureIgnoreCase)
                                    && IsInsideBaseFolder(result.AssemblyName)
                              select Path.GetDirectoryName(result.AssemblyName);

            foreach (var manualPath in manualPaths.Distinct())
                Helper.EmptyDirectory(manualPath);
        }

        /// <summary>
        /// Writes one downloaded file. A failure is logged as a warning and does not stop the other
        /// files.
        /// </summary>
        private void CreateBuildDetailFile(BuildDetail buildDetail)
        {
            try
            {
                this.Text = "Upgrading .... [" + buildDetail.AssemblyName + "]";
                EventLogHelper.WriteEntry(this.Text, EventLogEntryType.Information);                

                // Paths that resolve outside the current directory are rejected before any file is
                // moved or written.
                if (!IsInsideBaseFolder(buildDetail.AssemblyName))
                    throw new IOException("Invalid file path " + buildDetail.AssemblyName);

                if (File.Exists(buildDetail.AssemblyName))
                {
                    // Only the root and manual folders lose their old copies at start.
                    File.Delete(buildDetail.AssemblyName + _oldFileExtension);
                    // File.Move throws when the target already exists, which is why the previous
                    // displaced copy is deleted just before.
                    File.Move(buildDetail.AssemblyName, buildDetail.AssemblyName + _oldFileExtension);
                }

                // GetDirectoryName returns an empty string for a bare file name, so files at the
                // root skip folder creation.
                if (!String.IsNullOrEmpty(Path.GetDirectoryName(buildDetail.AssemblyName)))
                    Directory.CreateDirectory(Path.GetDirectoryName(buildDetail.AssemblyName));

                File.WriteAllBytes(buildDetail.AssemblyName, buildDetail.Content);
                Helper.UpdateFileCreationDate(buildDetail.AssemblyName, buildDetail.CreationDate);
            }
            catch (Exception ex)
            {
                EventLogHelper.WriteEntry(String.Format("GetFilesFromDb ({0})\r\n{1}", buildDetail.AssemblyName, ex.Message), EventLogEntryType.Warning);               
            }
        }

        /// <summary>
        /// Resolves the path against the current directory and tests it with a prefix match. The
        /// trailing separator keeps a sibling such as "C:\AppX\f" from matching a base of "C:\App".
        /// </summary>
        private static bool IsInsideBaseFolder(String relativePath)
        {
            String baseFolder = Path.GetFullPath(Directory.GetCurrentDirectory());
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFolder += Path.DirectorySeparatorChar;
            String fullPath = Path.GetFullPath(relativePath);
            return fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An iterator, so each row is read only when enumerated. A NULL CreationDate or Content
        /// fails the casts.
        /// </summary>
        private IEnumerable<BuildDetail> ReadBuildDetails(SqlDataReader reader)
        {
            while (reader.Read())
            {
                BuildDetail buildDetail = new BuildDetail
                {
                    AssemblyName = reader[0] as String,
                    CreationDate = (DateTime)reader[1],
                    Content = (Byte[])reader[2]
                };
                yield return buildDetail;
            }
        }


        /// <summary>
        /// Creates, writes, renames and deletes a uniquely named file in RunPath, the same
        /// operations the upgrade performs. Any failure is logged and shown, and the method returns
        /// false.
        /// </summary>
        private bool WriteRightsOK()
        {
            String tempFile = Path.Combine(Helper.RunPath, "T" + Guid.NewGuid().ToString("N") + ".txt");

            try
            {
                // File.Delete does not throw for a missing file, so this only clears a leftover
                // file with the same name.
                File.Delete(tempFile);
                StreamWriter file = File.CreateText(tempFile);
                file.WriteLine("Hello World");
                file.Close();

                String renameTo = tempFile + ".ren";

                File.Move(tempFile, renameTo);

                File.Delete(renameTo);

                return true;
            }
            catch (Exception ex)
            {
                EventLogHelper.WriteEntry("Not enough rights available on Folder: " + Helper.RunPath + "\r\n" + ex.Message, EventLogEntryType.Error);
                MessageBox.Show("Not enough rights available on Folder: " + Helper.RunPath + "\r\n" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The suffix used when displacing files and when cleaning them up on the next run.
        /// </summary>
        private static string _oldFileExtension = ".QuavadorOld";
    }
}
