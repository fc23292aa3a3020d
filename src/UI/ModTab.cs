using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TortaTra.Core;

namespace TortaTra.UI
{
    /// <summary>
    /// A page of the menu for one of your other mods' settings — built from its
    /// configuration, without knowing the settings by name.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A plugin's settings are its <c>ConfigFile</c>, and BepInEx keeps the whole of it in
    /// <c>ConfigFile.Entries</c> however it is arranged in sections — so a page can be built
    /// for any installed mod. Entries marked not browsable through
    /// <see cref="ConfigurationManagerAttributes"/> are left out.
    /// </para>
    ///
    /// <para>
    /// What this mod adds on top of a page is an order to put it in, and the asking of that
    /// mod's <c>SettingTexts</c> for its own text, before the fallbacks: the section's
    /// title, the setting's key and its description.
    /// </para>
    /// </remarks>
    internal sealed class ModTab
    {
        public readonly string Guid;
        public readonly string Name;
        public readonly int    Order;

        private readonly string _prefix;

        /// <summary>Run once the page's sections have been built.</summary>
        public Action Read;

        /// <summary>
        /// The lookups below are done once for each tab; a plugin without the method is never asked
        /// again.
        /// </summary>
        private MethodInfo _textsMethod;
        private bool       _textsLooked;
        private bool       _textsFailed;

        private MethodInfo _parentsMethod;
        private bool       _parentsLooked;

        // F11: the switch that a group of a mod's own settings goes with, asked of the mod
        // itself (its own <c>SettingParents</c>).
        private readonly Dictionary<ConfigEntryBase, ConfigEntry<bool>> _masters
            = new Dictionary<ConfigEntryBase, ConfigEntry<bool>>();

        public ModTab(string guid, string prefix, string name, int order)
        {
            // The prefix starts every language key of this page, keeping one mod's keys apart from
            // another's.
            Guid = guid; _prefix = prefix; Name = name; Order = order;
        }

        /// <summary>The language keys of the page's title and hint.</summary>
        public string TitleKey { get { return "cat." + Name.ToLowerInvariant(); } }
        public string HintKey  { get { return Name.ToLowerInvariant() + ".hint"; } }

        /// <summary>
        /// The mod's own <see cref="ConfigFile"/> — the instance the plugin itself reads —
        /// or <c>null</c> while it is not installed.
        /// </summary>
        public ConfigFile Config
        {
            get
            {
                // Looked up again on each read, so a plugin that is not loaded yields null rather
                // than a stale instance.
                var info = Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo p) ? p : null;
                return info?.Instance != null ? info.Instance.Config : null;
            }
        }

        public bool Installed { get { return Config != null; } }

        /// <summary>
        /// The mod's own text in the language the menu is showing in — its
        /// <c>SettingTexts</c>.
        /// </summary>
        /// <remarks>
        /// Looked up by the method's <b>name</b>, the way <c>SettingParents</c> is, so no
        /// type of the other mod has to be named here; only the dictionary is shared.
        /// <para>
        /// The method is looked for once and remembered, and a version that does not have
        /// it is not asked again at all.
        /// </para>
        /// </remarks>
        private IDictionary<string, string> OwnTexts()
        {
            var info = Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo p) ? p : null;
            if (info?.Instance == null) return null;

            if (!_textsLooked)
            {
                _textsLooked = true;
                MethodInfo m = info.Instance.GetType().GetMethod("SettingTexts",
                    BindingFlags.Static | BindingFlags.Public,
                    null, new Type[] { typeof(string) }, null);
                // The method is used only when it takes a string and returns a string dictionary,
                // so the cast after Invoke matches.
                if (m != null && typeof(IDictionary<string, string>).IsAssignableFrom(m.ReturnType)) _textsMethod = m;
            }
            if (_textsMethod == null) return null;

            try
            {
                // English is asked for when no language has been set.
                return _textsMethod.Invoke(null, new object[] { Loc.Current ?? "English" })
                    as IDictionary<string, string>;
            }
            catch (Exception ex)
            {
                // Said once, so it is known why the fallback texts stand in for the mod's own.
                if (!_textsFailed) Log.Warning("F11: the texts of " + Guid + " could not be read: " + ex.Message);
                // Logged only on the first failure; the method is still tried on every later read.
                _textsFailed = true; return null;
            }
        }

        /// <summary>
        /// The other settings this mod's own plugin says are switched off when one of its
        /// switches is off — its <c>SettingParents</c>, asked for the same way its texts
        /// are.
        /// </summary>
        private void ReadParents()
        {
            // Cleared first, so pairs from an earlier read never linger when this one fails or
            // finds nothing.
            _masters.Clear();

            var info = Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo p) ? p : null;
            if (info?.Instance == null) return;

            if (!_parentsLooked)
            {
                _parentsLooked = true;
                MethodInfo m = info.Instance.GetType().GetMethod("SettingParents",
                    BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (m != null && typeof(IDictionary<ConfigEntryBase, ConfigEntryBase>).IsAssignableFrom(m.ReturnType)) _parentsMethod = m;
            }
            if (_parentsMethod == null) return;

            try
            {
                var pairs = _parentsMethod.Invoke(null, null) as IDictionary<ConfigEntryBase, ConfigEntryBase>;
                if (pairs == null) return;
                foreach (var pair in pairs)
                {
                    if (pair.Key == null) continue;
                    // Only a bool entry can serve as a switch; pairs with another parent type are
                    // dropped.
                    if (pair.Value is ConfigEntry<bool> master) _masters[pair.Key] = master;
                }
            }
            catch (Exception ex)
            {
                // Not asked again, and said, for the reason the texts error is.
                _parentsMethod = null;
                Log.Warning("F11: which settings of " + Guid + " belong together could not be read: " + ex.Message);
            }
        }

        /// <summary>The mod's own switch this setting is a consequence of, or <c>null</c>.</summary>
        public ConfigEntry<bool> MasterOf(ConfigEntryBase entry)
        {
            return entry != null && _masters.TryGetValue(entry, out ConfigEntry<bool> m) ? m : null;
        }

        // ------------------------------------------------------------------ content

        public List<Section> Sections()
        {
            var result = new List<Section>();
            ConfigFile cfg = Config;
            if (cfg == null) return result;

            // The mod's own first — and asked once, not once per setting.
            IDictionary<string, string> own = OwnTexts();

            // Sections keep the first spelling met; the list keeps the order in which they were
            // found before sorting.
            var byTitle = new Dictionary<string, Section>(StringComparer.Ordinal);
            var titles  = new List<string>();

            foreach (var kvp in cfg)
            {
                ConfigEntryBase entry = kvp.Value;
                if (entry == null || Hidden(entry)) continue;

                string title = kvp.Key.Section;
                if (!byTitle.TryGetValue(title, out Section sec))
                {
                    sec = new Section { TitleKey = _prefix + "." + Slug(title) };
                    // The mod's own text is tried first, then the title with any leading number
                    // taken off, e.g. "10 - Farming" becomes "Farming".
                    Loc.Default(sec.TitleKey, Own(own, Slug(title)) ?? Title(title));
                    byTitle[title] = sec;
                    titles.Add(title);
                }

                string key = KeyOf(entry);
                // The mod's own keys have no prefix: section and key slugs joined by a dot, with
                // ".d" added for the description.
                string ownKey = Slug(entry.Definition.Section) + "." + Slug(entry.Definition.Key);
                Loc.Default(key,       Own(own, ownKey)       ?? kvp.Key.Key);
                Loc.Default(key + ".d",Own(own, ownKey + ".d") ?? entry.Description?.Description ?? string.Empty);

                sec.Entries.Add(entry);
            }

            // "6 - Brewery" sorts after "10 - ..." as a string, so sort on the number.
            titles.Sort(CompareSections);
            foreach (string title in titles) result.Add(byTitle[title]);

            // Read after the sections, so Read callbacks can already use MasterOf.
            ReadParents();
            Read?.Invoke();

            return result;
        }

        private static string Own(IDictionary<string, string> own, string key)
        {
            // An empty string counts as missing, so the fallback is used instead.
            return own != null && own.TryGetValue(key, out string s) && !string.IsNullOrEmpty(s) ? s : null;
        }

        /// <summary>The language key of one of this mod's entries.</summary>
        public string KeyOf(ConfigEntryBase entry)
        {
            return _prefix + "." + Slug(entry.Definition.Section) + "." + Slug(entry.Definition.Key);
        }

        private static bool Hidden(ConfigEntryBase entry)
        {
            var tags = entry.Description?.Tags;
            if (tags != null)
                foreach (object t in tags)
                    if (t is ConfigurationManagerAttributes a && a.Browsable == false) return true;
            return false;
        }

        // "10 - Some Section" is how sections are often titled; the number is the order
        // that whoever wrote it meant them in, the rest is the name.
        private static string Title(string section)
        {
            int dash = section.IndexOf(" - ", StringComparison.Ordinal);
            // Only a leading whole number before " - " is removed; "A - B" is kept as it is.
            return dash > 0 && int.TryParse(section.Substring(0, dash), out _) ? section.Substring(dash + 3) : section;
        }

        private static int CompareSections(string a, string b)
        {
            int na = Number(a), nb = Number(b);
            // Equal numbers, or sections with no number, fall back to ordinal order; unnumbered
            // ones sort after all numbered ones.
            return na != nb ? na.CompareTo(nb) : string.CompareOrdinal(a, b);
        }

        private static int Number(string section)
        {
            int dash = section.IndexOf(" - ", StringComparison.Ordinal);
            // int.MaxValue puts sections without a number last.
            return dash > 0 && int.TryParse(section.Substring(0, dash), out int n) ? n : int.MaxValue;
        }

        private static string Slug(string text)
        {
            var sb = new System.Text.StringBuilder(text.Length);
            bool gap = false;
            foreach (char c in text.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c))
                {
                    // Any run of non-alphanumerics becomes a single underscore, and none at the
                    // start or end: "10 - Some Section!" becomes "10_some_section".
                    if (gap && sb.Length > 0) sb.Append('_');
                    sb.Append(c); gap = false;
                }
                else gap = true;
            }
            return sb.ToString();
        }

        public sealed class Section
        {
            public string TitleKey;
            public readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
        }
    }
}
