using System.IO;
using System.IO.Compression;

namespace ZalviLor
{
    public static class Zip
    {
        /// <summary>
        /// extracts the zip archive file into dir, the current directory when dir is null
        /// </summary>
        public static void Decompress(string file, string dir)
        {
            ZipFile.ExtractToDirectory(file, dir ?? Directory.GetCurrentDirectory());
        }
    }
}
