// Stand-in for the maker's Aoc library: the application base class and the command line options.
using System.Linq;
using System.Reflection;
using Aoc.Collections;

namespace Aoc
{
    public class App
    {
        public static string ProgVer
        {
            get { return Assembly.GetEntryAssembly().GetName().Version.ToString(); }
        }
    }

    public static class Args
    {
        public static DSi<string> Opt = new DSi<string>();

        /// <summary>
        /// spec: "-name :b;" or "-name;" is a flag, "-name :s;" takes the next argument as its value
        /// </summary>
        public static void ProcessOptions(string[] args, string spec)
        {
            var kinds = new DSi<string>();
            foreach (var item in spec.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0))
            {
                var parts = item.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                kinds[parts[0]] = parts.Length > 1 ? parts[1] : ":b";
            }
            for (int i = 0; i < args.Length; ++i)
            {
                var kind = kinds[args[i]];
                if (kind == ":s" && i + 1 < args.Length)
                    Opt[args[i]] = args[++i];
                else if (kind == ":b")
                    Opt[args[i]] = "true";
            }
        }

        public static bool bopt(string name)
        {
            return Opt.ContainsKey(name);
        }
    }
}
