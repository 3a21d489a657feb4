using System.Diagnostics;
using System.IO;
using Xunit;

namespace HistSync.Tests
{
    /// <summary>
    /// -url net://FOLDER/zalvilor.db: packages from FOLDER/Packages, FOLDER/zalvilor.db as the fallback
    /// </summary>
    public class NetFolderTests
    {
        /// <summary>
        /// Writes the given packages into source/Packages and returns the -url option naming
        /// source/zalvilor.db; with no ids, only the option is built.
        /// </summary>
        static string Url(WorkDir w, params int[] packages)
        {
            foreach (var id in packages)
                WorkDir.Package(w.File("source/Packages"), id);
            return "-url net://" + w.File("source/zalvilor.db");
        }

        /// <summary>a folder database with the marker row of table Daily</summary>
        static void FolderDatabase(WorkDir w)
        {
            // 99 is no package id, so finding it in Daily shows that the folder database replaced
            // the local one.
            WorkDir.Sqlite(w.File("source/zalvilor.db"), "CREATE TABLE Daily (v INTEGER); INSERT INTO Daily VALUES (99);");
        }

        [Fact]
        public void AppliesPackagesInOrder()
        {
            using (var w = new WorkDir().WithDatabase())
            {
                var url = Url(w, 1, 2);
                // packages that can't be written, as on a read-only share
                WorkDir.Start("chattr", "-R +i source/Packages", w.Dir).WaitForExit();
                // The exit code is kept and the immutable flag cleared before any assert, so the
                // folder can still be deleted when an assert fails.
                var exitCode = w.Run(url);
                WorkDir.Start("chattr", "-R -i source/Packages", w.Dir).WaitForExit();
                Assert.Equal(0, exitCode);
                Assert.Equal("1\n2", w.Sql("SELECT v FROM Daily ORDER BY rowid"));
                Assert.Equal("2", w.Sql("SELECT MAX(UpdateId) FROM Packages"));
                // The pkg folder must exist after the run and be left empty.
                Assert.Empty(Directory.GetFileSystemEntries(w.File("pkg")));
                // A second run finds UpdateId 2 already applied and no newer package.
                Assert.Equal(0, w.Run(url));
                Assert.Contains("No packages to update", w.Log);
            }
        }

        [Fact]
        public void CopiesFolderDatabaseWhenTooFarBehind()
        {
            using (var w = new WorkDir().WithDatabase())
            {
                // The only package is 6 while the local database has none; with -maxpkgs 5 the
                // folder database is copied instead, and the replaced file, kept as zalvilor.old,
                // still has no package row.
                var url = Url(w, 6);
                FolderDatabase(w);
                Assert.Equal(0, w.Run(url + " -maxpkgs 5"));
                Assert.Equal("99", w.Sql("SELECT v FROM Daily"));
                Assert.Equal("", WorkDir.Sqlite(w.File("zalvilor.old"), "SELECT MAX(UpdateId) FROM Packages"));
            }
        }

        [Fact]
        public void FailedScriptIsNotAppliedAndFolderDatabaseIsCopied()
        {
            using (var w = new WorkDir().WithDatabase())
            {
                var url = Url(w, 1);
                // Package 2's script inserts into a table that does not exist; the saved old
                // database shows that package 1 was applied before the failure.
                WorkDir.Package(w.File("source/Packages"), 2, "INSERT INTO Nowhere VALUES (2);\nINSERT INTO Packages (UpdateId) VALUES (2);\n");
                WorkDir.Package(w.File("source/Packages"), 3);
                FolderDatabase(w);
                Assert.Equal(0, w.Run(url));
                Assert.Contains("fail update 2", w.Log);
                Assert.Equal("1", WorkDir.Sqlite(w.File("zalvilor.old"), "SELECT MAX(UpdateId) FROM Packages"));
                Assert.Equal("99", w.Sql("SELECT v FROM Daily"));
            }
        }

        [Fact]
        public void TakesPackagesFromSourceDir()
        {
            using (var w = new WorkDir().WithDatabase())
            {
                var url = Url(w);
                // The folder's package 1 would fail on a missing table, so reaching UpdateId 1
                // shows that the copy in mine was used instead.
                WorkDir.Package(w.File("source/Packages"), 1, "SELECT * FROM Nowhere;");
                WorkDir.Package(w.File("mine"), 1);
                Assert.Equal(0, w.Run(url + " -pkgssrcdir mine"));
                Assert.Equal("1", w.Sql("SELECT MAX(UpdateId) FROM Packages"));
            }
        }

        [Fact]
        public void CheckRunsExtraChecksBeforeTheScript()
        {
            using (var w = new WorkDir().WithDatabase())
            {
                // -check logs its temp table test, and the package is still applied afterwards.
                Assert.Equal(0, w.Run(Url(w, 1) + " -check"));
                Assert.Contains("check: temp table added and deleted", w.Log);
                Assert.Equal("1", w.Sql("SELECT MAX(UpdateId) FROM Packages"));
            }
        }

        [Fact]
        public void LastWritesTheLastPackageId()
        {
            using (var w = new WorkDir().WithDatabase())
            {
                // The exit code is the folder's last package id, 2, and no package is applied.
                Assert.Equal(2, w.Run(Url(w, 1, 2) + " -last"));
                Assert.Equal("2", File.ReadAllText(w.File("zalvilor.pkg")));
                Assert.Equal("", w.Sql("SELECT MAX(UpdateId) FROM Packages"));
            }
        }

        [Fact]
        public void RefusesToStartWhileAnotherRuns()
        {
            using (var w = new WorkDir().WithDatabase())
            {
                // The pid file names this live test process, so histsync sees another instance
                // running and exits with -501, which the parent reads as its low byte, 11.
                File.WriteAllText(w.File("histsync.pid"), Process.GetCurrentProcess().Id.ToString());
                Assert.Equal(-501 & 0xff, w.Run(Url(w, 1)));
                Assert.Equal("", w.Sql("SELECT MAX(UpdateId) FROM Packages"));
            }
        }

        [Fact]
        public void SqlServerConnectionIsRefusedInNetMode()
        {
            using (var w = new WorkDir().WithDatabase())
            {
                // A second connection with a SQL Server style string makes net mode refuse to run;
                // exit code -1 is read as 255.
                File.AppendAllText(w.File("connections"), "server = Data Source=db.example;Initial Catalog=zalvilor\n");
                Assert.Equal(-1 & 0xff, w.Run(Url(w, 1)));
                Assert.Contains("Could't update Sql Server DB from Net Mode", w.Log);
            }
        }
    }
}
