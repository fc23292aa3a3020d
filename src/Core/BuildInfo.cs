/*
 * Builds the mod's display string and appends a short commit id taken from the assembly's
 * informational version, which is read once and cached.
 */
using System.Reflection;

namespace TortaTra.Core
{
    /// <summary>
    /// Build display: name, mod version and short commit, read from the
    /// InformationalVersion ("version+commit").
    /// </summary>
    internal static class BuildInfo
    {
        private static string _commit;

        /// <summary>
        /// The value is memoized, and an empty string is cached as well, because only null triggers
        /// another read.
        /// </summary>
        public static string Commit => _commit ?? (_commit = ReadCommit());

        public static string Display =>
            "ZendeRen - TortaTra - 5.1.11"
            + (Commit.Length > 0 ? " (" + Commit + ")" : string.Empty);

        private static string ReadCommit()
        {
            object[] attributes = typeof(BuildInfo).Assembly
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
            if (attributes.Length == 0)
            {
                return string.Empty;
            }

            string info = ((AssemblyInformationalVersionAttribute)attributes[0]).InformationalVersion ?? string.Empty;
            int plus = info.IndexOf('+');
            if (plus < 0 || plus + 1 >= info.Length)
            {
                return string.Empty;
            }

            string raw = info.Substring(plus + 1);
            // Keeps at most seven characters after the plus, so "1.0.0+abcdef123" gives "abcdef1".
            // A missing plus, or nothing after it, gives an empty string.
            return raw.Length <= 7 ? raw : raw.Substring(0, 7);
        }
    }
}
