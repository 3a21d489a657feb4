// Stand-in for the maker's Aoc library: file system helpers.
using System.IO;

namespace Aoc.Utils
{
    public static class Sys
    {
        /// <summary>deletes every file and folder inside dir</summary>
        public static void EmptyDir(string dir)
        {
            foreach (var file in Directory.GetFiles(dir))
                File.Delete(file);
            foreach (var sub in Directory.GetDirectories(dir))
                Directory.Delete(sub, true);
        }
    }
}
