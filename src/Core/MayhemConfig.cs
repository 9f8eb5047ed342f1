/*
 * Holds the BepInEx settings bound in Load and builds the lobby version tag, whose last part is a
 * fingerprint of every key and value passed to Feed. Calls to Feed change the tag only once
 * ComputeFingerprint runs; until then the fingerprint reads "0".
 */
using System.Text;
using BepInEx.Configuration;

namespace Mayhem.Core
{
    /// <summary>
    /// User settings and the version tag that tells players running different
    /// Mayhem versions or ability settings apart.
    /// </summary>
    public static class MayhemConfig
    {
        public static ConfigEntry<bool> ShowVersionTagInMenu;
        public static ConfigEntry<bool> TagLobbies;

        /// <summary>
        /// Example: the fingerprint "1a2b3c" gives "+Mayhem1.0.0-1a2b3c".
        /// </summary>
        public static string VersionTag => "+Mayhem1.0.0-" + Fingerprint;

        public static void Load(ConfigFile cfg)
        {
            ShowVersionTagInMenu = cfg.Bind("General", "ShowVersionTagInMenu", true,
                "Show the Mayhem version tag next to the game version on the main menu.");
            TagLobbies = cfg.Bind("General", "TagLobbies", true,
                "Keep this on. It stops you from joining or matchmaking with players who do not run the " +
                "exact same Mayhem version and ability settings, which would otherwise desync the match.");
        }

        /// <summary>
        /// Six hex digits computed from every key and value fed in, so the tag
        /// changes whenever those settings differ.
        /// </summary>
        public static string Fingerprint { get; private set; } = "0";

        static readonly StringBuilder fingerprintSource = new StringBuilder();

        /// <summary>
        /// Example: Feed("speed", 5) appends "speed=5;". Order matters, so matching fingerprints
        /// need the same keys fed in the same order.
        /// </summary>
        internal static void Feed(string key, long raw) => fingerprintSource.Append(key).Append('=').Append(raw).Append(';');

        /// <summary>
        /// FNV-1a over the feed. Not cryptographic; only meant to detect differences.
        /// </summary>
        internal static void ComputeFingerprint()
        {
            uint h = 2166136261;
            string s = fingerprintSource.ToString();
            for (int i = 0; i < s.Length; i++)
            {
                h ^= s[i];
                // The uint multiplication wraps around and keeps 32 bits.
                h *= 16777619;
            }
            // x8 always pads to eight digits, so the first six are the top 24 bits of the hash.
            Fingerprint = h.ToString("x8").Substring(0, 6);
        }
    }
}
