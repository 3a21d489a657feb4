// Stand-in for the maker's Aoc library: the log of the program, <program>.log in the current directory.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Aoc
{
    public static class Logger
    {
        public enum RenameType { Overwrite }

        public static SourceLevels FileVerbosity = SourceLevels.Information;
        public static SourceLevels ScreenVerbosity = SourceLevels.Information;
        static string file_;
        static bool screen_ = true;
        static readonly object sync_ = new object();

        public static void Init(RenameType rename, bool screen)
        {
            file_ = Path.GetFullPath(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location) + ".log");
            screen_ = screen;
            File.WriteAllText(file_, "");
        }

        public static void WriteInfo(string fmt, params object[] args)
        {
            Write(SourceLevels.Information, "INFO", fmt, args);
        }

        public static void WriteError(string fmt, params object[] args)
        {
            Write(SourceLevels.Error, "ERROR", fmt, args);
        }

        static void Write(SourceLevels level, string name, string fmt, object[] args)
        {
            var text = args.Length > 0 ? string.Format(fmt, args) : fmt;
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, name, text);
            lock (sync_)
            {
                if (file_ == null || (screen_ && (ScreenVerbosity & level) == level))
                    Console.WriteLine(line);
                if (file_ != null && (FileVerbosity & level) == level)
                    File.AppendAllText(file_, line + Environment.NewLine);
            }
        }
    }
}
