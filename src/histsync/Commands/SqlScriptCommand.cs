/*
 * Runs a package's script through an external command-line program and reports success as a
 * boolean. SqlScriptCommand passes a script path to sqlcmd, while SqliteScriptCommand pipes the
 * script text to the program at Sqlite3FullPath. Both use Run, which returns the exit code, and
 * only an exit code of zero counts as success.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Aoc;

namespace ZalviLor.Commands
{
    public enum SqlInputKind
    {
        Script
    }

    public enum SqlInvokeKind
    {
        Process
    }

    /// <summary>
    /// runs the package's sql script on a Sql Server database with sqlcmd
    /// </summary>
    public class SqlScriptCommand : HistCommand
    {
        /// <summary>
        /// This is static and read only by SqliteScriptCommand.Execute, so it has to be set before
        /// any SQLite command runs.
        /// </summary>
        public static string Sqlite3FullPath;

        public string Script { get; set; }
        public string ConnectionString { get; set; }
        public SqlInputKind InputKind { get; set; }
        public SqlInvokeKind Invoker { get; set; }

        /// <summary>
        /// Throws if the script file is absent or the connection string is empty; Execute does not
        /// call this itself.
        /// </summary>
        public void Validate()
        {
            if (!File.Exists(Script))
                throw new Exception("missing script file " + Script);
            if (string.IsNullOrEmpty(ConnectionString))
                throw new Exception("missing connection string");
        }

        public override bool Execute()
        {
            var cs = new SqlConnectionStringBuilder(ConnectionString);
            var login = cs.IntegratedSecurity ? "-E" : string.Format("-U \"{0}\" -P \"{1}\"", cs.UserID, cs.Password);
            // For example, Data Source=srv;Initial Catalog=hist;Integrated Security=true yields -S
            // "srv" -d "hist" -E -b -i "<script>". The -b flag makes sqlcmd exit nonzero when the
            // script fails, which becomes false here.
            var args = string.Format("-S \"{0}\" -d \"{1}\" {2} -b -i \"{3}\"", cs.DataSource, cs.InitialCatalog, login, Script);
            return Run("sqlcmd", args, null, true) == 0;
        }

        /// <summary>
        /// runs a program, logs its output and returns its exit code
        /// </summary>
        protected static int Run(string program, string args, string input, bool log)
        {
            var info = new ProcessStartInfo(program, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = input != null,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                if (input != null)
                {
                    process.StandardInput.Write(input);
                    process.StandardInput.Close();
                }
                // Standard error is read asynchronously while standard output is drained, so
                // output filling either pipe cannot stall the child. The error text is appended
                // after the output.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                if (log && output.Length > 0)
                    Logger.WriteInfo(output);
                if (process.ExitCode != 0)
                    Logger.WriteError("{0} exit code {1}: {2}", program, process.ExitCode, output);
                return process.ExitCode;
            }
        }
    }

    /// <summary>
    /// runs the package's sqlite script on a SQLite database with sqlite3
    /// </summary>
    public class SqliteScriptCommand : SqlScriptCommand
    {
        public static bool IsExtraCheck;

        public override bool Execute()
        {
            // The database path is the connection string minus its Data Source= prefix, so Data
            // Source=hist.db gives hist.db.
            var db = ConnectionString.Replace("Data Source=", "");
            var args = string.Format("-bail \"{0}\"", db);
            if (IsExtraCheck)
            {
                Logger.WriteInfo("check: {0} {1} < {2}", Sqlite3FullPath, args, Script);
                var tmp = Path.GetTempFileName();
                File.Delete(tmp);
                Logger.WriteInfo("check: temp file {0} created", tmp);
                // In check mode a throwaway table is created and dropped first, so a database that
                // cannot be written fails before the real script runs.
                if (Run(Sqlite3FullPath, args, "CREATE TABLE histsync_check(id INTEGER); DROP TABLE histsync_check;", true) != 0)
                    return false;
                Logger.WriteInfo("check: temp table added and deleted in {0}", db);
            }
            // The script goes in on standard input; its output is logged only in check mode, but
            // Run logs failures regardless.
            return Run(Sqlite3FullPath, args, File.ReadAllText(Script), IsExtraCheck) == 0;
        }
    }
}
