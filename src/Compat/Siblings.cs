/*
 * Finds companion BepInEx plugins by GUID through the Chainloader and turns their configuration
 * into ordered, localized sections. Sections() walks a plugin's ConfigFile, skips entries marked
 * not browsable, groups the rest by section and registers default texts for each title and entry
 * through Loc.Default. Texts come first from the plugin's own SettingTexts method, which is found
 * by reflection once and called with the current language, and otherwise from the section name or
 * the entry's key and description. KeyOf and Sections build the same dotted keys. Config is read
 * anew on each access, so a plugin that loads later is still found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TortaTra.Core;

namespace TortaTra.Compat
{
    // The companion mods that sit next to this one.
    internal static class Siblings
    {
        public static readonly SiblingMod LetsBuild      = new SiblingMod("zenderen.valheim.letsbuild", "lb");
        public static readonly SiblingMod CaltabexTame       = new SiblingMod("zenderen.valheim.betrtame",   "bt");
        public static readonly SiblingMod CaltabexCompanion  = new SiblingMod("zenderen.valheim.betrcompanion", "bc");
    }

    /// <summary>
    /// The reflection cache below belongs to each instance, so each companion plugin is probed
    /// separately.
    /// </summary>
    internal sealed class SiblingMod
    {
        public readonly string Guid;
        private readonly string _prefix;

        private MethodInfo _textsMethod;
        /// <summary>
        /// Set once the lookup has run, even when no method was found, so reflection happens at
        /// most once.
        /// </summary>
        private bool       _textsLooked;
        /// <summary>
        /// Only stops repeat warnings; the call is still tried again on later reads.
        /// </summary>
        private bool       _textsFailed;

        public SiblingMod(string guid, string prefix)
        {
            Guid    = guid;
            _prefix = prefix;
        }

        public ConfigFile Config
        {
            get
            {
                // Null both when the GUID is not registered and when the plugin has no instance
                // yet.
                return Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) && info?.Instance != null
                    ? info.Instance.Config
                    : null;
            }
        }

        public bool Installed { get { return Config != null; } }

        // The setting texts the plugin itself offers through a public static
        // SettingTexts(string language), in the language the game runs.
        private IDictionary<string, string> OwnTexts()
        {
            // Returns before _textsLooked is set, so a plugin that is not loaded yet gets probed
            // later.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info?.Instance == null) return null;

            if (!_textsLooked)
            {
                _textsLooked = true;
                MethodInfo candidate = info.Instance.GetType().GetMethod("SettingTexts",
                    BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(string) }, null);
                // A method with any other return type is ignored, and a returned value that is not
                // such a dictionary becomes null through the cast.
                if (candidate != null && typeof(IDictionary<string, string>).IsAssignableFrom(candidate.ReturnType))
                    _textsMethod = candidate;
            }
            if (_textsMethod == null) return null;

            // Without a current language the call asks for "English".
            try { return _textsMethod.Invoke(null, new object[] { Loc.Current ?? "English" })
                as IDictionary<string, string>; }
            catch (Exception exception)
            {
                if (!_textsFailed) Log.Warning($"F11: the texts of {Guid} could not be read: {exception.Message}");
                _textsFailed = true;
            }
            return null;
        }

        // The visible sections of that mod's configuration, in section number
        // order, with default texts registered for their titles and entries.
        public List<Section> Sections()
        {
            var sections = new List<Section>();
            ConfigFile file = Config;
            if (file == null) return sections;

            IDictionary<string, string> own = OwnTexts();
            // Keyed by the raw section name; order keeps first appearance, which is then
            // re-sorted.
            var bySection  = new Dictionary<string, Section>(StringComparer.Ordinal);
            var order      = new List<string>();

            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in file)
            {
                ConfigEntryBase entry = pair.Value;
                if (entry == null || Hidden(entry)) continue;

                string sectionName = pair.Key.Section;
                if (!bySection.TryGetValue(sectionName, out Section section))
                {
                    // For "7 - Display" the plugin's own text is looked up as "7_display", the
                    // title key is the prefix plus ".7_display", and the fallback title is
                    // "Display".
                    section = new Section { TitleKey = _prefix + "." + Slug(sectionName) };
                    Loc.Default(section.TitleKey, Own(own, Slug(sectionName)) ?? Title(sectionName));
                    bySection[sectionName] = section;
                    order.Add(sectionName);
                }

                string key = KeyOf(entry);
                // The plugin's own keys carry no prefix, unlike the localization key built by
                // KeyOf.
                string ownKey = Slug(entry.Definition.Section) + "." + Slug(entry.Definition.Key);
                Loc.Default(key,      Own(own, ownKey)       ?? pair.Key.Key);
                Loc.Default(key + ".d", Own(own, ownKey + ".d") ?? entry.Description?.Description ?? string.Empty);
                section.Entries.Add(entry);
            }

            order.Sort(CompareSections);
            foreach (string sectionName in order) sections.Add(bySection[sectionName]);
            return sections;
        }

        private static string Own(IDictionary<string, string> own, string key)
        {
            // An empty own text counts as missing, so the fallback text applies.
            return own != null && own.TryGetValue(key, out string value) && !string.IsNullOrEmpty(value) ? value : null;
        }

        public string KeyOf(ConfigEntryBase entry)
        {
            return _prefix + "." + Slug(entry.Definition.Section) + "." + Slug(entry.Definition.Key);
        }

        private static bool Hidden(ConfigEntryBase entry)
        {
            foreach (object tag in entry.Description?.Tags ?? Array.Empty<object>())
                if (tag is ConfigurationManagerAttributes manager && manager.Browsable == false) return true;
            return false;
        }

        private static string Title(string section)
        {
            int dash = section.IndexOf(" - ", StringComparison.Ordinal);
            // Only strips a numeric prefix: "Misc - Other" stays whole, and a name starting with "
            // - " is left as is because dash must be above zero.
            return dash > 0 && int.TryParse(section.Substring(0, dash), out _) ? section.Substring(dash + 3) : section;
        }

        private static int CompareSections(string a, string b)
        {
            int na = Number(a), nb = Number(b);
            // Unnumbered sections get int.MaxValue and so sort last; "2 - A" comes before "10 - B"
            // because numbers compare as integers, and equal numbers fall back to ordinal name
            // order.
            return na == nb ? string.CompareOrdinal(a, b) : na.CompareTo(nb);
        }

        private static int Number(string section)
        {
            int dash = section.IndexOf(" - ", StringComparison.Ordinal);
            return dash > 0 && int.TryParse(section.Substring(0, dash), out int number) ? number : int.MaxValue;
        }

        /// <summary>
        /// Lowercases the text and turns each run of other characters into a single underscore,
        /// dropping runs at the start and end: "Star count above two" becomes
        /// "star_count_above_two".
        /// </summary>
        private static string Slug(string text)
        {
            var builder = new StringBuilder(text.Length);
            bool dash = false;
            foreach (char c in text.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c))
                {
                    if (dash && builder.Length > 0) builder.Append('_');
                    builder.Append(c);
                    dash = false;
                }
                else dash = true;
            }
            return builder.ToString();
        }

        public sealed class Section
        {
            public string TitleKey;
            public readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
        }
    }
}
