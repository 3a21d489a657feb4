/*
 * Tests of histsync.exe's command line: -h prints the usage and exits with 0, while an empty or
 * unsupported -url logs an error and exits with 1.
 */
using Xunit;

namespace HistSync.Tests
{
    public class UsageTests
    {
        [Fact]
        public void HelpPrintsUsage()
        {
            using (var w = new WorkDir())
            {
                Assert.Equal(0, w.Run("-h"));
                Assert.Contains("USAGE: histsync [options]", w.Output);
            }
        }

        [Fact]
        public void MissingUrlIsAnError()
        {
            using (var w = new WorkDir())
            {
                Assert.Equal(1, w.Run(""));
                Assert.Contains("ERROR: missing/bad '-url' arg", w.Log);
                Assert.Equal(1, w.Run("-url http://nowhere"));
            }
        }
    }
}
