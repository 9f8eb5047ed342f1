/*
 * Counts named events in a dictionary. The two-part Hit overloads check Enabled before joining
 * strings, so disabled counting builds no strings, and Dump lists the counts sorted by key.
 */
using System.Collections.Generic;
using System.Linq;

namespace Mayhem.Core
{
    /// <summary>
    /// Named counters, off unless Enabled is set. When off, every Hit returns
    /// after a single check.
    /// </summary>
    public static class Stats
    {
        public static bool Enabled;

        static readonly Dictionary<string, int> counts = new Dictionary<string, int>();

        public static void Hit(string prefix, Kind kind)
        {
            if (Enabled)
                Hit(prefix + kind);
        }

        public static void Hit(string prefix, string suffix)
        {
            if (Enabled)
                Hit(prefix + suffix);
        }

        public static void Hit(string key)
        {
            if (!Enabled)
                return;
            // A missing key yields 0, so the first hit stores 1.
            counts.TryGetValue(key, out int n);
            counts[key] = n + 1;
        }

        public static string Dump() =>
            string.Join(", ", counts.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value));

        public static void Clear() => counts.Clear();
    }
}
