using System;
using System.IO;
using System.Linq;
using Xunit;

namespace HistSync.Tests
{
    /// <summary>
    /// -url aonline://HOST:PORT against the A-online stand-in
    /// </summary>
    public class AOnlineTests : IClassFixture<AOnline>
    {
        readonly string url_;

        /// <summary>
        /// xUnit creates the AOnline fixture once and hands the same instance to every test of this
        /// class.
        /// </summary>
        public AOnlineTests(AOnline aonline)
        {
            url_ = "-url aonline://" + aonline.Address;
        }

        static string[] Files(string dir)
        {
            // Sorting the names makes the comparison independent of the order in which the file
            // system lists files.
            return Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x).ToArray();
        }

        [Fact]
        public void AppliesDownloadedPackagesAndKeepsThem()
        {
            using (var w = new WorkDir().WithDatabase())
            {
                // Each package's default script inserts its own id into Daily, so rows 1 then 2
                // show that both were applied in order.
                Assert.Equal(0, w.Run(url_));
                Assert.Equal("1\n2", w.Sql("SELECT v FROM Daily ORDER BY rowid"));
                Assert.Equal(new[] { "zalvilor_1.pkg", "zalvilor_2.pkg" }, Files(w.File("Packages")));
            }
        }

        [Fact]
        public void PkgsDirKeepsPackagesThereAndRemovesOldOnes()
        {
            using (var w = new WorkDir().WithDatabase())
            {
                Directory.CreateDirectory(w.File("kept"));
                File.WriteAllText(w.File("kept/zalvilor_0.pkg"), "");
                // A package file dated a week back must be gone after the run, while the
                // downloaded packages stay in kept and no Packages folder is made.
                File.SetLastWriteTime(w.File("kept/zalvilor_0.pkg"), DateTime.Today.AddDays(-7));
                Assert.Equal(0, w.Run(url_ + " -pkgsdir kept"));
                Assert.Equal(new[] { "zalvilor_1.pkg", "zalvilor_2.pkg" }, Files(w.File("kept")));
                Assert.False(Directory.Exists(w.File("Packages")));
            }
            using (var w = new WorkDir().WithDatabase())
            {
                // With -nopkgs the packages are still applied, up to UpdateId 2, but no Packages
                // folder is left behind.
                Assert.Equal(0, w.Run(url_ + " -nopkgs"));
                Assert.Equal("2", w.Sql("SELECT MAX(UpdateId) FROM Packages"));
                Assert.False(Directory.Exists(w.File("Packages")));
            }
        }

        [Fact]
        public void LastWritesTheServiceLastPackageId()
        {
            using (var w = new WorkDir().WithDatabase())
            {
                // With -last the exit code is the service's last package id, 2, and the same id is
                // written to zalvilor.pkg.
                Assert.Equal(2, w.Run(url_ + " -last"));
                Assert.Equal("2", File.ReadAllText(w.File("zalvilor.pkg")));
            }
        }

        [Fact]
        public void MissingServiceIsLogged()
        {
            using (var w = new WorkDir().WithDatabase())
            {
                // A port that was free a moment ago has no listener, so the connection fails; the
                // run still exits with 0, and MAX over the empty Packages table prints an empty
                // string.
                Assert.Equal(0, w.Run("-url aonline://localhost:" + AOnline.FreePort()));
                Assert.Contains("Failed to connect AOC webservice", w.Log);
                Assert.Equal("", w.Sql("SELECT MAX(UpdateId) FROM Packages"));
            }
        }
    }
}
