using System;
using BepInEx.Configuration;
using TortaTra.Core;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.UI
{
    /// <summary>Where on the HUD a frame sits, and how two of them are made to share it.</summary>
    internal static class HudPlacement
    {
        /// <summary>Reused for the canvas' world corners.</summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// The root canvas a part is drawn in, kept in <paramref name="cache"/> while
        /// the part stays under it.
        /// </summary>
        public static RectTransform RootCanvas(Transform part, ref RectTransform cache)
        {
            if (part == null)
            {
                return null;
            }

            // The cache is reused only while the part is still under it. A part moved to another
            // canvas looks up its canvas again.
            if (cache != null && part.IsChildOf(cache))
            {
                return cache;
            }

            Canvas canvas = part.GetComponentInParent<Canvas>();
            // Uses the root canvas, not the nearest nested one, so shares are measured against the
            // whole screen space.
            cache = canvas == null ? null : canvas.rootCanvas.transform as RectTransform;
            return cache;
        }

        /// <summary>A point of the canvas, for showing where a box would be.</summary>
        public static Vector3 WorldAt(RectTransform canvas, Vector2 units)
        {
            return canvas.TransformPoint(canvas.rect.center + units);
        }

        /// <summary>The canvas' own corners, so a thing is fitted into the same space it is drawn in.</summary>
        public static void Frame(RectTransform canvas, out Vector2 min, out Vector2 size)
        {
            canvas.GetWorldCorners(Corners);
            min = Corners[0];
            // Corners 0 and 2 are the bottom-left and top-right corners. For example, a canvas
            // from (0,0) to (1920,1080) gives a size of (1920,1080).
            size = Corners[2] - Corners[0];
        }

        /// <summary>
        /// How far along each axis the element sits in the room the canvas leaves
        /// it, from 0 to 1; 0.5 where there is no room.
        /// </summary>
        public static Vector2 ShareOf(Vector2 canvasMin, Vector2 canvasSize, Vector2 elementMin, Vector2 size)
        {
            return new Vector2(
                Share(elementMin.x - canvasMin.x, canvasSize.x - size.x),
                Share(elementMin.y - canvasMin.y, canvasSize.y - size.y));
        }

        private static float Share(float offset, float room)
        {
            // A box as large as the canvas has no room to move in: it sits in the middle.
            return room > EqualWithin ? Mathf.Clamp01(offset / room) : CentreShare;
        }

        /// <summary>Room below this counts as none.</summary>
        private const float EqualWithin = 0.0001f;

        private const float CentreShare = 0.5f;

        /// <summary>Where the element's bottom-left corner goes for a given share.</summary>
        public static Vector2 MinAt(Vector2 canvasMin, Vector2 canvasSize, Vector2 size, Vector2 share)
        {
            // This is the inverse of ShareOf. Negative room counts as 0, so a box larger than the
            // canvas sits at the canvas minimum.
            return canvasMin + new Vector2(
                Mathf.Max(0f, canvasSize.x - size.x) * Mathf.Clamp01(share.x),
                Mathf.Max(0f, canvasSize.y - size.y) * Mathf.Clamp01(share.y));
        }

        /// <summary>The room the element leaves on screen, in pixels.</summary>
        public static Vector2 RoomInPixels(Vector2 canvasSize, Vector2 size)
        {
            return new Vector2(
                canvasSize.x > 0f ? Screen.width * Mathf.Max(0f, 1f - size.x / canvasSize.x) : Screen.width,
                canvasSize.y > 0f ? Screen.height * Mathf.Max(0f, 1f - size.y / canvasSize.y) : Screen.height);
        }

        /// <summary>How far a box must move to lie wholly inside the canvas.</summary>
        public static Vector3 IntoScreen(RectTransform canvas, Vector2 min, Vector2 max)
        {
            canvas.GetWorldCorners(Corners);

            float dx = 0f;
            float dy = 0f;

            if (max.x > Corners[2].x)
            {
                dx = Corners[2].x - max.x;
            }

            // The left edge is checked after the right, so a box wider than the canvas ends up
            // aligned to the left edge.
            if (min.x + dx < Corners[0].x)
            {
                dx = Corners[0].x - min.x;
            }

            if (min.y < Corners[0].y)
            {
                dy = Corners[0].y - min.y;
            }

            // The top edge is checked after the bottom, so a box taller than the canvas ends up
            // aligned to the top edge.
            if (max.y + dy > Corners[2].y)
            {
                dy = Corners[2].y - max.y;
            }

            return new Vector3(dx, dy, 0f);
        }

        /// <summary>Kept behind the map while it is up: they share its corner.</summary>
        private static readonly string[] UnderTheMap = { "EW_CornerHud", "BV_Compass" };

        /// <summary>
        /// Opening the map must not paint the corner table or the compass over it.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
        private static class MapPatch
        {
            private static void Postfix(Minimap __instance, Minimap.MapMode mode)
            {
                if (mode != Minimap.MapMode.Large || __instance == null || __instance.m_largeRoot == null)
                {
                    return;
                }

                // Each named part is moved just behind the map's parent, so the map
                // is drawn over it.
                Transform cover = __instance.m_largeRoot.transform.parent;
                Transform heads = cover != null ? cover.parent : null;
                if (heads == null)
                {
                    return;
                }

                foreach (string name in UnderTheMap)
                {
                    Transform part = heads.Find(name);
                    // A part is only ever moved down the sibling order. One already drawn below
                    // the map keeps its place.
                    if (part != null && part.GetSiblingIndex() > cover.GetSiblingIndex())
                    {
                        // Taking the map's index moves the map one place later, so the map is now
                        // drawn over the part.
                        part.SetSiblingIndex(cover.GetSiblingIndex());
                    }
                }
            }
        }
    }

    /// <summary>A box's place in its own canvas, kept as a share so any canvas can hold it.</summary>
    internal sealed class OwnPosition
    {
        private readonly ConfigEntry<bool> _moved;
        private readonly ConfigEntry<float> _x;
        private readonly ConfigEntry<float> _y;
        private Vector2 _auto;
        private bool _autoKnown;
        private bool _seeding;

        private TakeOldPlace _takeOld;

        public OwnPosition(ConfigEntry<bool> moved, ConfigEntry<float> x, ConfigEntry<float> y, TakeOldPlace takeOld)
        {
            _moved = moved;
            _x = x;
            _y = y;
            _takeOld = takeOld;
            _x.SettingChanged += OnSet;
            _y.SettingChanged += OnSet;
        }

        public bool Moved => _moved.Value;

        public ConfigEntry<float> X => _x;

        public ConfigEntry<float> Y => _y;

        public Vector2 Share => new Vector2(_x.Value, _y.Value);

        public Vector2 Room { get; set; }

        /// <summary>Where the box goes while it has not been moved, as a share of its canvas.</summary>
        public void SetAuto(Vector2 share)
        {
            _auto = share;
            _autoKnown = true;
        }

        /// <summary>
        /// Puts the box at its automatic place, unless it has been moved or that
        /// place is not known yet.
        /// </summary>
        public void Seed(bool placed)
        {
            if (_moved.Value || !_autoKnown || !placed)
            {
                return;
            }

            // Placing is not a drag: it is written without marking the box moved.
            SetQuietly(_auto);
        }

        /// <summary>
        /// Asks the old place once; later calls return false.
        /// </summary>
        public bool TakeOld(out Vector2 units)
        {
            units = Vector2.zero;
            if (_takeOld == null)
            {
                return false;
            }

            TakeOldPlace once = _takeOld;
            _takeOld = null;

            // The delegate is cleared before it runs, so it is used at most once, even if it
            // throws. The old place counts only when the box is also marked as moved.
            return once(out units) && _moved.Value;
        }

        /// <summary>Writes the share without marking the box moved.</summary>
        public void SetQuietly(Vector2 share)
        {
            _seeding = true;

            try
            {
                // Rounding to four decimals keeps the stored values short. For example, 0.123456
                // is stored as 0.1235.
                _x.Value = Mathf.Round(Mathf.Clamp01(share.x) * 10000f) / 10000f;
                _y.Value = Mathf.Round(Mathf.Clamp01(share.y) * 10000f) / 10000f;
            }
            finally
            {
                // The flag is reset in finally, so a throwing setter cannot leave later edits
                // wrongly treated as quiet.
                _seeding = false;
            }
        }

        public delegate bool TakeOldPlace(out Vector2 units);

        private void OnSet(object sender, EventArgs args)
        {
            // Writes made through SetQuietly are ignored here, and so are writes to a box already
            // marked as moved, so the panel refresh runs only once.
            if (_seeding || _moved.Value)
            {
                return;
            }

            // A change from outside means the box has been moved.
            _moved.Value = true;
            TortaTraPanel.RefreshValues();
        }
    }
}
