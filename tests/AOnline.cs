using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace HistSync.Tests
{
    /// <summary>
    /// the A-online stand-in, on a free localhost port, serving packages 1 and 2 of its own folder
    /// </summary>
    public sealed class AOnline : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so the port is chosen before the process
        /// that binds it is started.
        /// </summary>
        public readonly string Address = "localhost:" + FreePort();
        readonly WorkDir folder_ = new WorkDir();
        readonly Process process_;

        public AOnline()
        {
            WorkDir.Package(folder_.File("Packages"), 1);
            WorkDir.Package(folder_.File("Packages"), 2);
            process_ = WorkDir.Start("mono", "\"" + Path.Combine(WorkDir.Bin, "aonline.exe") + "\" " + Address + " .", folder_.Dir);
            process_.StandardOutput.ReadLine();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped at once so
            // that another process can bind the port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            process_.Kill();
            process_.WaitForExit();
            folder_.Dispose();
        }
    }
}
