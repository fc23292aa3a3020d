using BepInEx.Configuration;

namespace TortaTra.Compat
{
    // Reads two display settings from CaltabexTame's own configuration:
    // "Creature health display" and "Star count above two". Where CaltabexTame is
    // missing or lacks these settings, the entries stay null.
    internal static class CaltabexTameDisplay
    {
        private const string Section = "7 - Display";
        private static ConfigEntry<bool> _display;
        private static ConfigEntry<bool> _starCount;

        private static bool _looked;

        private static void Look()
        {
            if (_looked) return;
            ConfigFile file = Siblings.CaltabexTame.Config;
            // Left unmarked while CaltabexTame is not loaded, so a later call looks again once its
            // config exists.
            if (file == null) return;
            _looked = true;
            file.TryGetEntry(Section, "Creature health display", out _display);
            file.TryGetEntry(Section, "Star count above two",    out _starCount);
        }

        // The entry of the health display switch itself.
        public static ConfigEntry<bool> Switch    { get { Look(); return _display; } }
        public static ConfigEntry<bool> StarCount { get { Look(); return _starCount; } }
        /// <summary>
        /// False whenever the setting is missing, not just when it is turned off.
        /// </summary>
        public static bool On { get { Look(); return _display != null && _display.Value; } }
    }
}
