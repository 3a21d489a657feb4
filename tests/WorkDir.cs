using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace HistSync.Tests
{
    /// <summary>
    /// a new temporary working directory in which histsync.exe runs under mono, as a user runs it
    /// </summary>
    public sealed class WorkDir : IDisposable
    {
        /// <summary>
        /// histsync.exe, aonline.exe and schema.sqlite are expected next to the test assembly.
        /// </summary>
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new Guid per instance keeps tests that run in parallel out of each other's
        /// directories.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "histsync-" + Guid.NewGuid().ToString("N"));
        public string Output;

        public WorkDir()
        {
            Directory.CreateDirectory(Dir);
        }

        /// <summary>
        /// connections naming zalvilor.db, made from the schema, and sqlite3.exe linked to sqlite3
        /// </summary>
        public WorkDir WithDatabase()
        {
            // The relative Data Source resolves against Dir, where histsync runs.
            System.IO.File.WriteAllText(File("connections"), "# test\nmain = Data Source=zalvilor.db\n");
            // The link needs /usr/bin/sqlite3. WaitForExit makes sure the link exists before the
            // database is built or histsync runs.
            Start("ln", "-s /usr/bin/sqlite3 sqlite3.exe", Dir).WaitForExit();
            Sqlite(File("zalvilor.db"), System.IO.File.ReadAllText(Path.Combine(Bin, "schema.sqlite")));
            return this;
        }

        /// <summary>
        /// package id of dir; its script, unless given, adds the data row id and the package's own row
        /// </summary>
        public static void Package(string dir, int id, string script = null)
        {
            Directory.CreateDirectory(dir);
            // Create mode won't overwrite, so each id can be written only once per folder.
            using (var zip = ZipFile.Open(Path.Combine(dir, "zalvilor_" + id + ".pkg"), ZipArchiveMode.Create))
            {
                Entry(zip, "zalvilor_" + id + ".xml", "<SqlScriptCommand><Id>" + id + "</Id><Invoker>Process</Invoker><InputKind>Script</InputKind></SqlScriptCommand>");
                // The default script adds both rows, so MAX(UpdateId) advances only if the script
                // really ran.
                Entry(zip, "daily.sqlite", script ?? string.Format("CREATE TABLE IF NOT EXISTS Daily (v INTEGER);\nINSERT INTO Daily VALUES ({0});\nINSERT INTO Packages (UpdateId) VALUES ({0});\n", id));
            }
        }

        static void Entry(ZipArchive zip, string name, string text)
        {
            using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                w.Write(text);
        }

        /// <summary>
        /// runs sql on the database file db with sqlite3 and returns its output
        /// </summary>
        public static string Sqlite(string db, string sql)
        {
            // The SQL goes in on standard input, so scripts of many statements need no quoting.
            // Closing the input ends sqlite3's session.
            using (var p = Start("sqlite3", "\"" + db + "\"", null))
            {
                p.StandardInput.Write(sql);
                p.StandardInput.Close();
                // Output is read before WaitForExit so a full pipe can't stall sqlite3. Trim makes
                // an empty table or a NULL read as "".
                var output = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                return output;
            }
        }

        public string Sql(string sql)
        {
            return Sqlite(File("zalvilor.db"), sql);
        }

        public string File(string name)
        {
            return Path.Combine(Dir, name);
        }

        public string Log
        {
            get { return System.IO.File.ReadAllText(File("histsync.log")); }
        }

        /// <summary>
        /// starts histsync.exe here
        /// </summary>
        public Process Start(string args)
        {
            return Start("mono", "\"" + Path.Combine(Bin, "histsync.exe") + "\" " + args, Dir);
        }

        public int Run(string args)
        {
            using (var p = Start(args))
            {
                // Output is read to the end before WaitForExit, since a child blocked on a full
                // output pipe would never exit.
                Output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static Process Start(string program, string args, string dir)
        {
            return Process.Start(new ProcessStartInfo(program, args)
            {
                WorkingDirectory = dir ?? "",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            });
        }

        public void Dispose()
        {
            // The recursive delete fails while any file in the tree is still immutable.
            Directory.Delete(Dir, true);
        }
    }
}
