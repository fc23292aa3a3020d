using System;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.UI;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace TortaTra.Compat
{
    /// <summary>
    /// CaltabexTame draws its own creature display. While it is on, it covers the creature bar, and
    /// the settings here that it covers say where they are set.
    /// </summary>
    internal static class CaltabexTame
    {
        private const string Section = "7 - Display";

        private static ModTab _tab;
        private static ConfigEntry<bool> _display;
        private static ConfigEntry<bool> _starCount;
        private static bool _looked;

        internal static void Hook()
        {
            _tab = TortaTraPanel.AddModTab("zenderen.valheim.betrtame", "bt", "CaltabexTame", 2);
            _tab.Read = Look;
            EnemyBars.BarCovered.Add(() => On);
            TortaTraPanel.WhyOffElsewhere.Add(WhyOff);
        }

        private static void AddStarCountSetting()
        {
            if (_starCount != null && !EnemyBars.StarSettings.Contains(_starCount)) {
                EnemyBars.StarSettings.Add(_starCount);
            }
        }

        private static void Look()
        {
            if (_looked) {
                return;
            }
            ConfigFile config = _tab?.Config;
            if (config == null) {
                return;
            }
            _looked = true;
            config.TryGetEntry(Section, "Creature health display", out _display);
            config.TryGetEntry(Section, "Star count above two", out _starCount);
            AddStarCountSetting();
        }

        /// <summary>Whether CaltabexTame's creature display is on.</summary>
        private static bool On
        {
            get {
                Look();
                return _display != null && _display.Value;
            }
        }

        /// <summary>For a setting that CaltabexTame's display covers, says where it is set.</summary>
        private static string WhyOff(ConfigEntryBase entry)
        {
            Look();
            if (!On) {
                return null;
            }
            if (!ReferenceEquals(entry, Cfg.EnemyHealthNumber) &&
                !ReferenceEquals(entry, Cfg.EnemyStars) &&
                !ReferenceEquals(entry, Cfg.EnemyBarSize) &&
                !ReferenceEquals(entry, _starCount)) {
                return null;
            }
            return Loc.T("why.offin")
                      .Replace("{0}", Loc.T(_tab.KeyOf(_display)))
                      .Replace("{1}", Loc.T(_tab.TitleKey));
        }
    }

    /// <summary>
    /// Creature Level &amp; Loot Control draws its own stars. While its level indicators are on,
    /// it is the one showing them, and the settings that would draw them again say so.
    /// Only the plugin's own config is read.
    /// </summary>
    internal static class CllcCompat
    {
        private const string Guid = "org.bepinex.plugins.creaturelevelcontrol";
        private const string Section = "1 - General";
        private const string Key = "Visual indicators for level";
        private const int On = 1;
        private const int BossesOff = 2;

        private static ConfigEntryBase _entry;
        private static bool _looked;
        private static bool _shows;

        internal static void Hook()
        {
            EnemyBars.StarsDrawnElsewhere.Add(() => ShowsCreatureStars);
            TortaTraPanel.WhyOffElsewhere.Add(entry => {
                if (!ShowsCreatureStars ||
                    (!ReferenceEquals(entry, Cfg.EnemyStars) &&
                     !EnemyBars.StarSettings.Contains(entry))) {
                    return null;
                }
                return Loc.T("");
            });
        }

        private static bool ShowsCreatureStars
        {
            get {
                if (!_looked) {
                    Look();
                }
                return _shows;
            }
        }

        private static void Look()
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info?.Instance == null) {
                return;
            }
            _looked = true;
            ConfigFile config = info.Instance.Config;
            ConfigDefinition def = new ConfigDefinition(Section, Key);
            if (!config.ContainsKey(def)) {
                return;
            }
            _entry = config[def];
            config.SettingChanged += (sender, args) => Read();
            Read();
            Log.Info("Creature Level & Loot Control found: it shows the stars itself while its level indicators are on.");
        }

        private static void Read()
        {
            if (_entry == null) {
                return;
            }
            try {
                int level = Convert.ToInt32(_entry.BoxedValue);
                _shows = level == On || level == BossesOff;
            } catch (Exception) {
                _shows = false; // an unreadable value reads as off
            }
        }
    }
}
