using System;
using System.Diagnostics;
using System.IO;

namespace HistSync.Tests
{
    /// <summary>
    /// a new temporary working directory in which histsync.exe runs under mono, as a user runs it
    /// </summary>
    public sealed class WorkDir : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "histsync-" + Guid.NewGuid().ToString("N"));
        public string Output;

        public WorkDir()
        {
            Directory.CreateDirectory(Dir);
        }

        public string File(string name)
        {
            return Path.Combine(Dir, name);
        }

        public string Log
        {
            get { return System.IO.File.ReadAllText(File("histsync.log")); }
        }

        public int Run(string args)
        {
            using (var p = Start("mono", "\"" + Path.Combine(Bin, "histsync.exe") + "\" " + args, Dir))
            {
                Output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static Process Start(string program, string args, string dir)
        {
            return Process.Start(new ProcessStartInfo(program, args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            });
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
