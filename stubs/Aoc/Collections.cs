// Stand-in for the maker's Aoc library: its string keyed dictionary.
using System;
using System.Collections.Generic;

namespace Aoc.Collections
{
    /// <summary>
    /// dictionary keyed by string, ignoring case; a missing key reads as default(T)
    /// </summary>
    public class DSi<T> : Dictionary<string, T>
    {
        public DSi() : base(StringComparer.OrdinalIgnoreCase) { }

        public new T this[string key]
        {
            get
            {
                T value;
                TryGetValue(key, out value);
                return value;
            }
            set { base[key] = value; }
        }
    }
}
