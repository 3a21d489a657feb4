using Xunit;

namespace HistSync.Tests
{
    /// <summary>
    /// -proxy serving the A-online stand-in over net.tcp, and -url proxy:// updating through it
    /// </summary>
    public class ProxyTests
    {
        [Fact]
        public void UpdatesThroughTheProxy()
        {
            using (var aonline = new AOnline())
            using (var proxy = new WorkDir())
            using (var w = new WorkDir().WithDatabase())
            {
                var listen = "localhost:" + AOnline.FreePort();
                var p = proxy.Start("-proxy -url aonline://" + aonline.Address + " -listen " + listen);
                while (!p.StandardOutput.ReadLine().Contains("enter 'quit' to exit")) ;
                Assert.Equal(0, w.Run("-url proxy://" + listen));
                // 'quit' on standard input ends the proxy, which must exit with 0 within 30
                // seconds.
                p.StandardInput.WriteLine("quit");
                Assert.True(p.WaitForExit(30000));
                Assert.Equal(0, p.ExitCode);
                Assert.Equal("1\n2", w.Sql("SELECT v FROM Daily ORDER BY rowid"));
                // The proxy's own log must record the requests it forwarded for the client.
                Assert.Contains("Request: GetPackagesForUpdate (0, 2)", proxy.Log);
                Assert.Contains("Request: GetFile (2)", proxy.Log);
            }
        }
    }
}
