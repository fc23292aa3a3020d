using TortaTra.Config;
using TortaTra.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Component = UnityEngine.Component;
using Object = UnityEngine.Object;

namespace TortaTra.UI
{
    // A link added to the corner links of the main menu. It is a copy of one of the game's own, so it
    // keeps their sprite, size and font; a click asks first and then opens the configured address in
    // the browser.
    internal static class MainMenuEntry
    {
        private const string EntryName = "EW_MoreFrom";

        /// <summary>
        /// Runs after the game builds its start menu.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "SetupGui")]
        private static class MenuPatch
        {
            private static void Postfix(FejdStartup __instance)
            {
                // A failure here is logged and leaves the menu as the game made it.
                try { Add(__instance); }
                catch (System.Exception e) { Log.Warning("Could not add the main menu link: " + e.Message); }
            }
        }

        // Copies a corner link, gives the copy our text and our click, and puts it one row above
        // the top link.
        static void Add(FejdStartup startup)
        {
            if (startup == null || Cfg.MoreFrom == null || !Cfg.MoreFrom.Value) return;

            // The game's corner links that are shown.
            System.Collections.Generic.List<RectTransform> links = Links(startup);
            if (links.Count == 0) { Log.Warning("The main menu has none of its corner links; nothing was added."); return; }
            RectTransform first = links[0];

            Transform parent = first.parent;
            // A link already present under this name is not added twice when the menu is set up
            // again.
            if (parent == null || parent.Find(EntryName) != null) return;

            GameObject entry = Object.Instantiate(first.gameObject, parent);
            entry.name = EntryName;
            entry.SetActive(true);
            // Our text replaces the copy's before it is placed, so no Localize restores the
            // game's.
            Name(entry, Loc.T("menu.more"));
            Place(entry, links);

            Button button = entry.GetComponent<Button>();
            if (button != null)
            {
                // The copy also carries the original's click; removing it keeps only ours.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(Open);
            }
            Log.Debug("Main menu link added.");
        }

        // The corner links that are shown; a hidden one takes no row.
        private static System.Collections.Generic.List<RectTransform> Links(FejdStartup startup)
        {
            System.Collections.Generic.List<RectTransform> all = new System.Collections.Generic.List<RectTransform>();
            // Order here does not matter; Place sorts by height.
            foreach (GameObject go in new[] { startup.m_showEulaButton, startup.m_showLogButton, startup.m_showChangelogButton })
            {
                if (go == null || !go.activeInHierarchy) continue;
                RectTransform rt = go.transform as RectTransform;
                if (rt != null) all.Add(rt);
            }
            return all;
        }

        // One row above the top link, exactly the same distance as between the links. The link has
        // the same size, anchors and pivot as the game's own, so it is filled into the same lines.
        private static void Place(GameObject entry, System.Collections.Generic.List<RectTransform> links)
        {
            RectTransform here = entry.transform as RectTransform;
            if (here == null) return;

            // Highest first, so the first is the top link.
            links.Sort((a, b) => b.anchoredPosition.y.CompareTo(a.anchoredPosition.y));
            RectTransform first = links[0];
            float step = links.Count > 1 ? Mathf.Abs(first.anchoredPosition.y - links[1].anchoredPosition.y) : 0f;
            // With one link, or links on one height, the step is the link's height plus 6, at
            // least 20.
            if (step < 1f) step = Mathf.Max(20f, first.rect.height + 6f);

            here.anchorMin = first.anchorMin;
            here.anchorMax = first.anchorMax;
            here.pivot = first.pivot;
            here.sizeDelta = first.sizeDelta;
            here.anchoredPosition = new Vector2(first.anchoredPosition.x, first.anchoredPosition.y + step);
        }

        // Every text in the copy, whatever class it is, takes our text and keeps its place (its size,
        // alignment, font and color); a Localize in it would put the game's name back over it.
        private static void Name(GameObject entry, string text)
        {
            // Destroyed at once, so it cannot write the game's text back in the same frame.
            foreach (Localize localize in entry.GetComponentsInChildren<Localize>(true))
                Object.DestroyImmediate(localize);
            foreach (Text t in entry.GetComponentsInChildren<Text>(true)) t.text = text;
            foreach (TMP_Text t in entry.GetComponentsInChildren<TMP_Text>(true)) t.text = text;
        }

        private static void Open()
        {
            string link = Cfg.MoreFromLink != null ? Cfg.MoreFromLink.Value : string.Empty;
            // Only https addresses are opened; anything else is logged and ignored.
            if (string.IsNullOrEmpty(link) || !link.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
            {
                Log.Warning("The main menu link has no usable https address; nothing was opened.");
                return;
            }

            // Without the popup system the address opens without asking.
            if (!UnifiedPopup.IsAvailable()) { Browse(link); return; }
            UnifiedPopup.Push(new YesNoPopup(Loc.T("menu.more"), Loc.T("menu.more.ask") + "\n\n" + link,
                () => { UnifiedPopup.Pop(); Browse(link); },
                () => { UnifiedPopup.Pop(); },
                true, false));
        }

        internal static void Browse(string link)
        {
            try
            {
                // Errors are logged so a failed open leaves the menu working.
                Application.OpenURL(link);
                Log.Info("Opened " + link + " in the browser.");
            }
            catch (System.Exception e) { Log.Warning("Could not open " + link + ": " + e.Message); }
        }
    }
}
