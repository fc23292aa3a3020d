using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TortaTra.Core;
using TortaTra.Config;

namespace TortaTra.UI
{
    /// <summary>
    /// An in-game clock on the minimap.
    /// </summary>
    /// <remarks>
    /// It sits in the lower right corner of the small minimap image, and is a child of
    /// it, the way the vanilla biome name belongs to the small map. The large map is a
    /// separate window and does not show it.
    /// </remarks>
    internal static class MinimapClock
    {
        /// <summary>
        /// Gap in canvas units between the clock and the right edge of the small map image.
        /// </summary>
        private const float Margin = 6f;

        /// <summary>
        /// -1 is never a real day, minute or language version, so the first Tick after a build
        /// always writes the text.
        /// </summary>
        private static int   _shownDay    = -1;
        private static int   _shownMinute = -1;
        private static int   _shownLanguage = -1;
        private static TMP_Text _text;

        private static void Build(Minimap map)
        {
            if (map == null || map.m_mapImageSmall == null) return;

            // Minimap.Start can run again for a new Minimap, so a clock left from the old one is
            // destroyed before another is made.
            if (_text != null) Object.Destroy(_text.gameObject);
            _text = null;

            GameObject go = new GameObject("BV_MinimapClock", typeof(RectTransform));
            go.transform.SetParent(map.m_mapImageSmall.transform, worldPositionStays: false);

            RectTransform rect = (RectTransform) go.transform;
            rect.pivot = new Vector2(1f, 0f);
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
            rect.anchoredPosition = new Vector2(-Margin, 3f);
            rect.sizeDelta = new Vector2(160f, 24f);

            // The same font the vanilla biome name uses, so the clock is native text
            // rather than something that was pasted in, and an outline, so it
            // reads against whatever the map happens to be showing.
            TMP_Text font = map.m_biomeNameSmall;

            TextMeshProUGUI text = GameText.Add(go, font, outline: true);
            CaltabexUiSkin.Dress(text.gameObject, null);
            text.fontSize      = 16f;
            text.alignment     = TextAlignmentOptions.BottomRight;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.raycastTarget = false;

            _text = text;
            // Resets the cache so the new text object is filled on the next Tick rather than left
            // empty until the minute changes.
            _shownLanguage = _shownMinute = _shownDay = -1;
            // Starts hidden; Tick decides whether it shows, once the environment and the network
            // are up.
            go.SetActive(false);
        }

        /// <summary>
        /// Shows or hides the clock, and rewrites it when the minute, the day or the
        /// language has changed.
        /// </summary>
        public static void Tick()
        {
            if (_text == null) return;

            EnvMan env = EnvMan.instance;
            bool on = Cfg.MinimapClock.Value && env != null && ZNet.instance != null;

            if (_text.gameObject.activeSelf != on) _text.gameObject.SetActive(on);
            if (!on) return;

            // 1440 minutes a day; a fraction of 0.5 gives minute 720, shown as 12:00. The clamp
            // keeps a fraction of exactly 1 from reading 24:00.
            int minute = Mathf.Clamp(Mathf.FloorToInt(env.GetDayFraction() * 1440f), 0, 1439);
            int day    = env.GetDay();
            // Nothing is rewritten unless something visible changed, so the string is not rebuilt
            // every frame.
            if (minute == _shownMinute && day == _shownDay && Loc.Version == _shownLanguage) return;

            _shownMinute = minute;
            _shownDay    = day;
            _shownLanguage = Loc.Version;

            // Two digits each, the way a clock is read, so the figure does not change width
            // from one minute to the next.
            _text.text = Loc.T("clock.day").Replace("{0}", day.ToString()) + "  " +
                (minute / 60).ToString("00") + ":" + (minute % 60).ToString("00");
        }

        // --------------------------------------------------------------- hook

        /// <summary>The small minimap is built once, in <c>Minimap.Start</c>.</summary>
        [HarmonyPatch(typeof(Minimap), "Start")]
        private static class MinimapStartPatch
        {
            private static void Postfix(Minimap __instance) => Build(__instance);
        }
    }
}
