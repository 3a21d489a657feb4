// Stand-in for the maker's Aoc library: regular expressions by cast, "text == (rx)pattern".
using System.Text.RegularExpressions;

namespace Aoc
{
#pragma warning disable 0660, 0661
    public class rx
    {
        /// <summary>groups 1 and 2 of the last match</summary>
        public static string D1;
        public static string D2;
        readonly Regex regex_;

        rx(string pattern, RegexOptions options)
        {
            regex_ = new Regex(pattern, options);
        }

        public static explicit operator rx(string pattern)
        {
            return new rx(pattern, RegexOptions.None);
        }

        public static explicit operator rx(rx_i pattern)
        {
            return new rx(pattern.Pattern, RegexOptions.IgnoreCase);
        }

        public static bool operator ==(string text, rx r)
        {
            var m = r.regex_.Match(text);
            if (m.Success)
            {
                D1 = m.Groups[1].Value;
                D2 = m.Groups[2].Value;
            }
            return m.Success;
        }

        public static bool operator !=(string text, rx r)
        {
            return !(text == r);
        }
    }
#pragma warning restore 0660, 0661

    /// <summary>a pattern that ignores case</summary>
    public class rx_i
    {
        public readonly string Pattern;

        rx_i(string pattern)
        {
            Pattern = pattern;
        }

        public static explicit operator rx_i(string pattern)
        {
            return new rx_i(pattern);
        }
    }
}
