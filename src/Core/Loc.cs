using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Managers;

namespace TortaTra.Core
{
    // Localisation
    // --------------------------------------------------------------------------
    // A language file is one flat JSON document per language. Keys starting
    // with "_" describe the file itself ("_name" is the display name,
    // "_language" the game's own language it belongs to); every other key is a
    // text.
    //
    // Files are built in as resources under "locales", and further files may
    // be put into a "locales" folder beside the assembly. A file in the folder
    // replaces a built-in file with the same id.
    //
    // The language used is the configured one, unless that is "Auto" or
    // unknown; then the one matching the game's language; then English.
    // --------------------------------------------------------------------------
    internal static class Loc
    {
        public const string Auto = "Auto";
        private const string FolderName = "locales";
        private const string EnglishId = "en_EN";
        private const string ResourcePrefix = "TortaTra.locales.";
        private static Language _current;
        private static Language _english;
        private static bool _loaded;

        internal sealed class Language
        {
            public string Id;
            public string Name;
            public string Game;                // the game's own language "english"
            public readonly Dictionary<string, string> Texts = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        private static readonly List<Language> All = new List<Language>();

        public static int Version { get; private set; } = 0;

        public static IReadOnlyList<Language> Languages { get { EnsureLoaded(); return All; } }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before loading, so a Refresh call from inside loading, or a failing read, never
            // starts the load again.
            _loaded = true;

            var assembly = typeof(Loc).Assembly;
            foreach (var resource in assembly.GetManifestResourceNames())
            {
                if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal) || !resource.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                using (var resourceStream = assembly.GetManifestResourceStream(resource))
                using (var resourceReader = new StreamReader(resourceStream))
                {
                    // Cuts the prefix and ".json" off, so "TortaTra.locales.en_EN.json" gives
                    // the id "en_EN".
                    var name = resource.Substring(ResourcePrefix.Length, resource.Length - ResourcePrefix.Length - ".json".Length);
                    Read(name, resourceReader.ReadToEnd(), "built in " + name);
                }
            }

            // Folder files are read after the built-in ones, so the removal in Read lets them
            // replace a built-in file with the same id.
            try
            {
                var folder = Path.Combine(Path.GetDirectoryName(assembly.Location) ?? string.Empty, FolderName);
                if (Directory.Exists(folder))
                    foreach (var file in Directory.GetFiles(folder, "*.json"))
                        Read(Path.GetFileNameWithoutExtension(file), File.ReadAllText(file), file);
            }
            catch (Exception e)
            {
                // A broken folder only costs the user files; the built-in languages stay loaded.
                Log.Warning("The locales folder could not be read: " + e.Message);
            }

            // Sorted by display name for listing; the order of reading has no effect on which file
            // wins.
            All.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            // With no English file the first file by name stands in, and with no files at all it
            // stays null.
            _english = Find(EnglishId) ?? (All.Count > 0 ? All[0] : null);
            // Picks the first current language as soon as the files are in.
            Refresh();
        }

        private static void Read(string id, string json, string from)
        {
            Dictionary<string, string> all;
            string error;
            // A file that does not parse is left out whole, so a language is never half loaded.
            if (!FlatJson.TryParse(json, out all, out error))
            {
                Log.Warning("Language file " + from + " could not be read and is left out: " + error);
                return;
            }
            var language = new Language { Id = id, };
            // An empty or missing "_name" falls back to the id.
            language.Name = all.TryGetValue("_name", out var name) && name.Length > 0 ? name : id;
            language.Game = all.TryGetValue("_language", out var game) ? game : string.Empty;
            foreach (var pair in all)
                if (!pair.Key.StartsWith("_", StringComparison.Ordinal)) language.Texts[pair.Key] = pair.Value;
            // Ids are compared ignoring case, so "de_DE" and "DE_DE" replace each other.
            All.RemoveAll(other => string.Equals(other.Id, id, StringComparison.OrdinalIgnoreCase));
            All.Add(language);
        }

        private static Language Find(string id)
        {
            foreach (var language in All)
                if (string.Equals(language.Id, id, StringComparison.OrdinalIgnoreCase)) return language;
            return null;
        }

        /// <summary>
        /// Gives the current file's game language, not its id, and null when no file is loaded.
        /// </summary>
        public static string Current { get { EnsureLoaded(); return _current?.Game; } }

        private static string GameLanguage()
        {
            // A headless server has no selected game language, so it falls through to English.
            if (GUIManager.IsHeadless()) return null;
            // Any failure while asking the game counts as no game language.
            try { return Localization.instance?.GetSelectedLanguage(); }
            catch { return null; }
        }

        private static Language ForGame()
        {
            var game = GameLanguage();
            if (string.IsNullOrEmpty(game)) return null;
            foreach (var language in All)
                if (string.Equals(language.Game, game, StringComparison.OrdinalIgnoreCase)) return language;
            return null;
        }

        public static void Refresh()
        {
            EnsureLoaded();
            // Before the configuration is bound this behaves as "Auto".
            var required = TortaTra.Config.Cfg.Language != null ? TortaTra.Config.Cfg.Language.Value : Auto;
            var language = string.IsNullOrEmpty(required) || string.Equals(required, Auto, StringComparison.OrdinalIgnoreCase)
                ? null
                : Find(required);
            // An unknown configured id falls back the same way as "Auto".
            language = language ?? ForGame() ?? _english;

            // Version only goes up on a real change, so callers can compare it to know when texts
            // need rebuilding.
            if (!ReferenceEquals(language, _current))
            {
                _current = language;
                ++Version;
                Log.Info("Language: " + (language != null ? language.Name + " (" + language.Id + ")" : "none")
                    + "; the game's language is \"" + GameLanguage() + "\"; files: "
                    + string.Join(", ", All.ConvertAll(other => other.Id).ToArray()) + ".");
            }
        }

        // A missing key shows itself. After the language, English; then the
        // registered defaults; last of all the key itself.
        public static string T(string key)
        {
            EnsureLoaded();
            if (_current != null && _current.Texts.TryGetValue(key, out var text)) return text;
            if (_english != null && _english.Texts.TryGetValue(key, out text)) return text;
            return Defaults.TryGetValue(key, out text) ? text : key;
        }

        // Texts of last resort, used when no loaded language has the key.
        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>(StringComparer.Ordinal);

        internal static void Default(string key, string text)
        {
            // An empty key is ignored, a null text is kept as empty, and registering a key again
            // replaces its text.
            if (!string.IsNullOrEmpty(key)) Defaults[key] = text ?? string.Empty;
        }

    }
}
