/*
 * Replaces the stock action progress bar with a radial ring while CaltabexUi.On holds, driven by a
 * Harmony postfix on the HUD's action-progress update. Each Update first resets its cached
 * transforms if the Hud object changed. It then calls Switch when CaltabexUi.Version moves, to
 * hide or restore the bar. Only after that does it write the player's progress into the ring's
 * radial fill. Switch records the bar's and label's layout before the first ring under a root is
 * built, so switching off can put it back. The ring sprite is generated once and shared by both
 * ring images.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TortaTra.Core;

namespace TortaTra.UI
{
    /// <summary>
    /// Shows the action progress as a ring, with the action name beneath it, in place
    /// of the stock action bar.
    /// <para>The bar's images are switched off once and back on when the look is
    /// switched off; the ring is built again only after the HUD has been rebuilt.</para></summary>
    internal static class ActionRing
    {
        /// <summary>
        /// Lower is how far the bar root is moved down while the ring shows; Size is the ring's
        /// width and height in the same units.
        /// </summary>
        private const float Lower = 40f, Size = 64f;

        /// <summary>
        /// Last CaltabexUi.Version that Switch was run for; Update runs Switch again only when the
        /// two differ.
        /// </summary>
        private static int _look = -1;
        /// <summary>
        /// Last progress written to the fill; -1 makes the next non-negative progress count as a
        /// change, so it is always written.
        /// </summary>
        private static float _shown = -1f;

        private static Hud _hud;
        private static RectTransform _root, _ring, _word;
        private static Image _fill;
        private static Vector2 _rootPlace, _wordPlace, _wordMin, _wordMax, _wordSize;
        /// <summary>
        /// Bar images that were enabled when the ring was first built under the current root; they
        /// are disabled while the ring shows and re-enabled when it is switched off. The list is
        /// cleared only when the Hud changes, so it is gathered once per Hud.
        /// </summary>
        private static readonly List<Image> Hidden = new List<Image>();
        private static Sprite _ringSprite;

        private static void Update(Hud hud, Player player)
        {
            // Without the bar root there is nothing to hide or to hang the ring on.
            if (!hud.m_actionBarRoot)
                return;

            // A different Hud object means every cached transform belongs to the old one, so they
            // are re-read and _ring is dropped so Switch builds a new ring under the new root.
            if (_hud != hud)
            {
                _hud = hud;
                _root = (RectTransform)hud.m_actionBarRoot.transform;
                _word = hud.m_actionName ? hud.m_actionName.rectTransform : null;
                _ring = null;
                _look = -1;
                Hidden.Clear();
            }

            if (_look != CaltabexUi.Version)
            {
                _look = CaltabexUi.Version;
                Switch(CaltabexUi.On);
            }

            // Progress is written only while the look is on, the root itself is active, the fill
            // exists and a player is given.
            if (!CaltabexUi.On || !_root.gameObject.activeSelf || !_fill || !player)
                return;

            player.GetActionProgress(out _, out float progress, out _);
            // Skips the fillAmount write when progress is unchanged; e.g. 0.5 on two calls in a
            // row writes once.
            if (Mathf.Approximately(progress, _shown))
                return;

            _shown = progress;
            // Clamped so progress above 1 shows a full ring and a negative value an empty one.
            _fill.fillAmount = Mathf.Clamp01(progress);
        }

        /// <summary>
        /// Switching on the first time under a root saves the layout, gathers the enabled images
        /// and builds the ring. Every time it is switched on, it disables those images, shows the
        /// ring, lowers the root and re-centres the label. Switching off undoes each step from the
        /// saved values, or does nothing if no ring was built.
        /// </summary>
        private static void Switch(bool on)
        {
            if (on)
            {
                if (!_ring)
                {
                    // Saved only while _ring is null, so a later Switch(true) never overwrites the
                    // originals with the already moved layout.
                    _rootPlace = _root.anchoredPosition;
                    if (_word)
                    {
                        _wordPlace = _word.anchoredPosition;
                        _wordMin = _word.anchorMin;
                        _wordMax = _word.anchorMax;
                        _wordSize = _word.sizeDelta;
                    }

                    // Every enabled image under the bar goes, so only the ring is left.
                    foreach (Image image in _root.GetComponentsInChildren<Image>(true))
                        if (image.enabled)
                            Hidden.Add(image);

                    // Made after the images are collected, so the ring's own Track and Fill images
                    // are not in Hidden and are never disabled with the bar.
                    _ring = MakeRing();
                    if (_word)
                        CaltabexUiSkin.Dress(_word.gameObject, null);
                }

                // The check skips images destroyed since they were gathered.
                foreach (Image image in Hidden)
                    if (image)
                        image.enabled = false;

                _ring.gameObject.SetActive(true);
                // Moves the root Lower below its saved place; e.g. a saved (0, 120) becomes (0,
                // 80).
                _root.anchoredPosition = _rootPlace - new Vector2(0f, Lower);

                if (_word)
                {
                    // The label is centred on the root and sized at least 240 by 28, so a stock
                    // 200 by 30 becomes 240 by 30; it sits 50 below the centre, just beneath the
                    // ring whose radius is Size / 2 = 32.
                    _word.anchorMin = _word.anchorMax = new Vector2(0.5f, 0.5f);
                    _word.sizeDelta = new Vector2(Mathf.Max(_wordSize.x, 240f), Mathf.Max(_wordSize.y, 28f));
                    _word.anchoredPosition = new Vector2(0f, -50f);
                }

                // Forces the next Update to write the fill even if progress equals the value shown
                // before the switch.
                _shown = -1f;
                return;
            }

            // No ring means nothing was changed, so there is nothing to undo.
            if (!_ring)
                return;

            _ring.gameObject.SetActive(false);
            foreach (Image image in Hidden)
                if (image)
                    image.enabled = true;

            _root.anchoredPosition = _rootPlace;
            if (_word)
            {
                _word.anchorMin = _wordMin;
                _word.anchorMax = _wordMax;
                _word.sizeDelta = _wordSize;
                _word.anchoredPosition = _wordPlace;
            }
        }

        private static RectTransform MakeRing()
        {
            // Layer 5 is Unity's built-in UI layer. SetAsFirstSibling draws the ring behind the
            // root's other children.
            var rect = (RectTransform)new GameObject("CaltabexUI ActionRing", typeof(RectTransform)) { layer = 5 }.transform;
            rect.SetParent(_root, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(Size, Size);
            rect.anchoredPosition = Vector2.zero;
            rect.SetAsFirstSibling();

            // The dark track is drawn first and the accent fill over it. Only the fill is kept,
            // because Update drives it.
            Part(rect, "Track", new Color(0f, 0f, 0f, 0.55f), false);
            _fill = Part(rect, "Fill", CaltabexUi.Accent, true);

            return rect;
        }

        /// <summary>
        /// Creates a child image stretched over parent and using the shared ring sprite; raycasts
        /// are off, so it never catches clicks.
        /// </summary>
        private static Image Part(RectTransform parent, string name, Color colour, bool filled)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform), typeof(Image)) { layer = 5 }.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;

            var image = rect.GetComponent<Image>();
            image.sprite = RingSprite();
            image.color = colour;
            image.raycastTarget = false;
            image.preserveAspect = true;
            // Radial fill starting at the top, clockwise and empty; fillAmount 0.25 shows the arc
            // from twelve to three o'clock.
            if (filled)
            {
                image.type = Image.Type.Filled;
                image.fillMethod = Image.FillMethod.Radial360;
                image.fillOrigin = (int)Image.Origin360.Top;
                image.fillClockwise = true;
                image.fillAmount = 0f;
            }

            return image;
        }

        /// <summary>
        /// Builds a 128-pixel white anti-aliased ring texture once and caches the sprite; each
        /// Image tints it with its own colour.
        /// </summary>
        private static Sprite RingSprite()
        {
            if (_ringSprite)
                return _ringSprite;

            const int Side = 128;
            const float Centre = Side * 0.5f;
            const float Out = 62.5f, In = 46f;

            var texture = new Texture2D(Side, Side, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var pixels = new Color32[Side * Side];
            for (int y = 0; y < Side; y++)
                for (int x = 0; x < Side; x++)
                {
                    // Pixel centres are offset by half a pixel so distances are measured from the
                    // exact texture centre (64, 64).
                    float dx = x + 0.5f - Centre, dy = y + 0.5f - Centre;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);
                    // Each edge fades over one pixel. At radius 50 both factors clamp to 1, so the
                    // pixel is opaque; at 62 the outer factor gives 0.5; at 46 the inner factor
                    // gives 0.5. Beyond 62.5 or below 45.5 the pixel is clear.
                    float alpha = Mathf.Clamp01(Out - radius) * Mathf.Clamp01(radius - In + 0.5f);
                    pixels[y * Side + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }

            texture.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU-side copy, so the texture is no longer
            // readable.
            texture.Apply(false, true);
            _ringSprite = Sprite.Create(texture, new Rect(0f, 0f, Side, Side), new Vector2(0.5f, 0.5f), 100f);
            _ringSprite.name = "CaltabexUI action ring";
            return _ringSprite;
        }

        [HarmonyPatch(typeof(Hud), "UpdateActionProgress")]
        private static class UpdatePatch
        {
            private static void Postfix(Hud __instance, Player player)
            {
                try
                {
                    ActionRing.Update(__instance, player);
                }
                catch (System.Exception ex)
                {
                    Log.Warning("The action ring could not be drawn: " + ex.Message);
                    // Marks the current version as applied, so a failing Switch is not retried on
                    // every call until the version changes again.
                    ActionRing._look = CaltabexUi.Version;
                }
            }
        }
    }
}
