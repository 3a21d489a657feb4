/*
 * Command-line entry point: it refuses to start while the pid file names another live process,
 * then parses options, sets up logging and writes its own pid file. It then either records the
 * latest package id or runs a database sync. Main owns the pid file for the whole run: it is
 * written after logging starts and removed in a finally block whatever Start returns or throws.
 * Start builds a DbSyncContext from -url and -listen, hands the other options to a DBSync
 * instance, and only then calls Run. The exit code is 0 for a finished sync, the package id or -1
 * for -last, -1 for an exception and -501 when another instance is running.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;

using Aoc;
using Aoc.Collections;

using ZalviLor;
using HistSync;
using ZalviLor.Commands;
using System.ServiceModel;
using System.ServiceModel.Channels;

// module histSync 
namespace HistSync
{
    public class HistSyncApp : Aoc.App
    {
        public static Uri Uri;
        public static int Interval;
        /// <summary>
        /// Relative path, so the pid file lives in the process's current directory; IsProgramRun,
        /// CreatePidFile and RemovePidFile all use this same name.
        /// </summary>
        static string m_PidFileName = "histsync.pid";

        //----------------------------------------
        //  HELP
        //----------------------------------------
        static int USAGE()
        {
            Console.WriteLine(
@"USAGE: histsync [options]
DESCRIPTION
Update zalvilor database from a-online 

PARAMETERS
-url         url to daily update package source - aonline or proxy histsync
             the default is aonline distribution center: dist.example

             aonline distribution center:  aonline://ADDRESS 
             proxy : proxy://ADDRESS:PORT

-proxy       proxy mode  
             when this option is not specified it means that current histsync
             is updating database 
-listen      (optional) proxy server listen port (default:7777)
-interval    fetch interval in minutes (default = 5 minutes)
-nopkgs      avoid save downloaded packages on 'aonline://ADDRESS' mode (default:false)
-maxpkgs     max packages number to update on 'net://Folder' mode (default: 5)
-pkgsdir     Downloded packages Dir on '-nopkgs=false'
-pkgssrcdir  Download packages FROM dir 
-check       write extra messages to log. check creating temp file. check adding temp tabel and delete.
-h           print this help

EXAMPLES
1) Direct connection to AOC webservice: histsync.exe -url aonline://dist.example 
2) Connect through a proxy server: histsync.exe -url proxy://203.0.113.1:7777
3) Proxy connecting to AOC webservice: histsync.exe -proxy -url aonline://dist.example


          **DB**
            |            
   +===================================================+
   + -url proxy://203.0.113.1:7777                     +
   +===================================================+
            |
            |
   +===================================================+
   + -url aonline://dist.example -listen localhost:7777   +
   +===================================================+
            |
            |
        *** AONLINE ***


"
 );
            // Returning 0 lets Main pass USAGE's result straight out as the exit code for -h.
            return 0;
        }

        //----------------------------------------
        //  ENTRY
        //----------------------------------------
        static int Main(string[] args)
        {
            // Checked before options, logging or the pid file, so a second instance leaves the
            // running one's pid file and log untouched.
            if (IsProgramRun())
                return -501;
            
            // Args read/validate/init           
            Args.ProcessOptions(args, "-h :b; -proxy :b; -url :s; -listen :s; -last :b;" +
                " -nopkgs; -pkgsdir :s; -check :b; -maxpkgs :s; -pkgssrcdir :s;");
            // -h exits before the logger and pid file are set up, so help output leaves no log or
            // pid file behind.
            if (Args.bopt("-h"))
                return USAGE();
            // Set on a static before any command is built, so every Sqlite script command in this
            // process sees the -check setting.
            ZalviLor.Commands.SqliteScriptCommand.IsExtraCheck = Args.bopt("-check");

            // Logger basic initialization
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Logger.Init(Logger.RenameType.Overwrite, true);
            // The log file gets verbose entries while the console shows only Information and
            // above.
            Logger.FileVerbosity = SourceLevels.Verbose;
            Logger.ScreenVerbosity = SourceLevels.Information;
            Logger.WriteInfo("========START: ver:{0}=============", ProgVer);
            Logger.WriteInfo("ARGS: " + String.Join(" ", args));

            // create pid file
            CreatePidFile();

            // sqlite3 global config
            SqlScriptCommand.Sqlite3FullPath =
                System.IO.Path.Combine(Environment.CurrentDirectory, "sqlite3.exe");

            // Any exception escaping Start becomes exit code -1, and the finally block removes the
            // pid file on both paths.
            try
            {
                var ec = Start();
                Logger.WriteInfo("========Exit with code: {0} =============", ec);
                return ec;
            }
            catch (Exception ex)
            {
                Logger.WriteError("Exception (Exit with code: -1): {0}", ex.Message);
                return -1;
            }
            finally
            {
                // remove pid file
                RemovePidFile();
            }
        }

        private static int Start()
        {
            // target and connection
            String listen = null;
            if (Args.Opt.ContainsKey("-listen"))
                listen = Args.Opt["-listen"];
            // DbSyncContext checks -url itself and ends the process with code 1 if it is missing
            // or malformed; listen stays null without -listen, and the context fills in a default
            // only in proxy mode.
            var ctx = new DbSyncContext(Args.Opt["-url"], listen);

            // [special] write last package id
            if (Args.Opt.ContainsKey("-last"))
            {
                // The old zalvilor.pkg is deleted first, so after a failed fetch no stale id
                // remains and the exit code is -1.
                String file = "zalvilor.pkg";
                if (File.Exists(file))
                    File.Delete(file);
                int last_id = -1;
                var service = DBSync.FactorySyncService(ctx);
                try
                {
                    last_id = service.GetLastPackage().UpdateId;
                    File.WriteAllText(file, last_id.ToString());
                }
                catch (Exception ex)
                {
                    Logger.WriteError("fail to get last package (error: {0})", ex.Message);
                }
                // The package id itself becomes the process exit code in -last mode; no sync runs.
                return last_id;
            }

            // DB sync
            var sync = new DBSync(ctx);

            // Start tests these options with ContainsKey, so for -nopkgs its presence alone
            // decides the setting.
            if (Args.Opt.ContainsKey("-nopkgs"))
                sync.SavePackages = false;
            if (Args.Opt.ContainsKey("-pkgsdir"))
                sync.PackagesDir = Args.Opt["-pkgsdir"];
            if (Args.Opt.ContainsKey("-pkgssrcdir"))
                sync.PackagesSourceDir = Args.Opt["-pkgssrcdir"];
            if (Args.Opt.ContainsKey("-maxpkgs"))
            {
                int num;
                // A -maxpkgs value that is not an integer falls back to 5, e.g. "-maxpkgs abc"
                // gives 5; without the option DBSync keeps its own value.
                if (!Int32.TryParse(Args.Opt["-maxpkgs"], out num))
                {
                    num = 5;
                }
                sync.MaxPackagesToUpdate = num;
            }

            // Exceptions from Run propagate to Main, which logs them and returns -1.
            sync.Run();
            return 0;
        }

        private static int WriteLastPackage()
        {
            return -1;
        }

        #region Handling UnhandledException
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.WriteError("HistSync terminated unexpectedly");
            Exception ex = e.ExceptionObject as Exception;
            Logger.WriteError(ex.Message);
            Logger.WriteError(ex.StackTrace);
            throw (ex);
        }
        #endregion

        /// <summary>
        /// Writes the formatted message, then the full exception text including its stack trace as
        /// a second entry.
        /// </summary>
        public static void LogError(Exception ex, string fmt, params object[] args)
        {
            Logger.WriteError(fmt, args);
            Logger.WriteError(ex.ToString());
        }

        /// <summary>
        /// True only when the pid file holds the id of a live process other than this one. For
        /// example, if the file holds 4120 and no process 4120 exists, GetProcessById throws, the
        /// file is deleted and false is returned, which clears files left by a crashed run. An
        /// unparsable id likewise deletes the file, and any other I/O failure just yields false.
        /// </summary>
        public static bool IsProgramRun()
        {
            try
            {
                if (!File.Exists(m_PidFileName))
                {
                    return false;
                }
                int processId;
                if (Int32.TryParse(File.ReadAllText(m_PidFileName), out processId) == false)
                {
                    File.Delete(m_PidFileName);
                    return false;
                }
                try
                {
                    System.Diagnostics.Process.GetProcessById(processId);
                    // A pid file naming this very process does not count as another instance.
                    return (processId != System.Diagnostics.Process.GetCurrentProcess().Id);
                }
                catch
                {
                    //process not run
                    File.Delete(m_PidFileName);
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        static void CreatePidFile()
        {
                try
                {
                    // Overwrites any existing file; a write failure is only logged, so the run
                    // continues without a pid file.
                    File.WriteAllText(m_PidFileName, String.Format("{0}", Process.GetCurrentProcess().Id));
                }
                catch (Exception ex)
                {
                    Logger.WriteError("Fail to creatte pid file. {0}", ex.Message);
                }
        }

        static void RemovePidFile()
        {
                try
                {
                    // Errors are logged rather than thrown because this runs in Main's finally
                    // block.
                    File.Delete(m_PidFileName);
                }
                catch (Exception ex)
                {
                    Logger.WriteError("Fail to remove pid file. {0}", ex.Message);
                }
        }
    }
}
