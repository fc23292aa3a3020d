using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TortaTra.Core;
using TortaTra.Config;

namespace TortaTra.UI
{
    /// <summary>The logo under the minimap.</summary>
    /// <remarks>
    /// A child of the minimap's <b>small</b> root, hanging just below its lower edge,
    /// so it is hidden with the small map and returns with it. The large map is a
    /// separate window and does not show it.
    /// </remarks>
    internal static class MinimapLogo
    {
        private const float Width = 180f;
        private const float Gap   = 6f;

        private static GameObject _logo;

        internal static void Init()
        {
            // Toggling the setting shows or hides the logo at once, without waiting for the map to
            // be built again.
            Cfg.MinimapLogo.SettingChanged += delegate { Refresh(); };
        }

        private static void Build(Minimap map)
        {
            if (map == null || map.m_smallRoot == null) return;

            // Minimap.Start can run again, so the old logo is removed before a new one is made.
            if (_logo != null) Object.Destroy(_logo);
            _logo = null;

            Sprite sprite = TortaTraPanel.LogoSprite();
            // A zero width would make the height below divide by zero, so no logo is made then.
            if (sprite == null || sprite.rect.width <= 0f) return;

            // The width is fixed and the height follows the sprite's own aspect ratio.
            GameObject go = new GameObject("BV_MinimapLogo", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(map.m_smallRoot.transform, worldPositionStays: false);

            RectTransform rect = (RectTransform) go.transform;
            // Anchored at the bottom middle of the small root with the pivot at its top, so it
            // hangs Gap units below the map. A sprite 400 by 100 gives 180 by 45.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -Gap);
            rect.sizeDelta = new Vector2(Width, Width * sprite.rect.height / sprite.rect.width);

            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;

            _logo = go;

            Refresh();
        }

        private static void Refresh()
        {
            // Called from the setting's event before any map exists, so a missing logo is simply
            // skipped.
            if (_logo != null) _logo.SetActive(Cfg.MinimapLogo.Value);
        }

        // ---------------------------------------------------------------- hook

        [HarmonyPatch(typeof(Minimap), "Start")]
        private static class MinimapStartPatch
        {
            private static void Postfix(Minimap __instance) => Build(__instance);
        }
    }
}
