using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TortaTra.Core;

namespace TortaTra.UI
{
    /// <summary>The repair window, and a slot to repair with.</summary>
    /// <remarks>
    /// The crafting panel's <c>RepairSimple</c> flap is drawn as one of the menu's own
    /// windows, set to the left of the panel's upper corner, a square a slot wide, with
    /// the repair button centred in it at the size of an ordinary inventory slot.
    ///
    /// <para>
    /// The original anchors, pivots, sizes and positions are kept, and put back when the
    /// menu's own look is turned off.
    /// </para>
    /// </remarks>
    internal static class RepairWindow
    {
        /// <summary>
        /// m_elements is not public, so it is read through a field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        /// <summary>The InventoryGui the parts below were found in.</summary>
        private static InventoryGui _gui;

        private static RectTransform _flap;   // RepairSimple
        private static RectTransform _button; // RepairButton
        private static RectTransform _background;
        private static Image         _flapImage;

        private static readonly Dictionary<RectTransform, Place> Kept = new Dictionary<RectTransform, Place>();

        private struct Place
        {
            public Vector2 AnchorMin, AnchorMax, Pivot, Size, Position;
        }

        /// <summary>
        /// -1 never equals a CaltabexUi version, so the first update always applies the look.
        /// </summary>
        private static int _look = -1;
        private static bool _on;

        // ----------------------------------------------------------------- layout

        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static class UpdatePatch
        {
            // The flap and the button are laid out again after every update of the
            // container, so whatever Valheim set on them in between is overruled.
            private static void Postfix(InventoryGui __instance)
            {
                try { Update(__instance); }
                catch (System.Exception ex)
                {
                    // Off until the look changes again, rather than failing every frame.
                    Log.Warning("The repair window could not be laid out: " + ex.Message);
                    // Marking the current version as handled stops retries until CaltabexUi.Version
                    // changes.
                    _look = CaltabexUi.Version; _on = false;
                }
            }
        }

        /// <summary>
        /// Finds the flap, the panel's background and the repair button, dresses or
        /// undresses the flap when the look has changed, and lays it out while it shows.
        /// </summary>
        private static void Update(InventoryGui gui)
        {
            // A new InventoryGui means the parts must be found again and the look applied afresh.
            if (_gui != gui)
            {
                _gui = gui;
                Transform crafting = gui.m_crafting;
                _flap       = crafting != null ? crafting.Find("RepairSimple") as RectTransform : null;
                _background = crafting != null ? crafting.Find("Bkg")          as RectTransform : null;
                _button     = gui.m_repairButton != null ? gui.m_repairButton.transform as RectTransform : null;
                _flapImage  = _flap != null ? _flap.GetComponent<Image>() : null;
                _look = -1;
            }
            if (_flap == null || _button == null || _background == null) return;

            if (_look != CaltabexUi.Version)
            {
                _look = CaltabexUi.Version;
                _on   = CaltabexUi.On;

                if (_on)
                {
                    // Keep saves only the first layout seen, so switching on again never stores
                    // this mod's own layout as the original.
                    Keep(_flap); Keep(_button);
                    if (_flapImage != null)
                    {
                        // Drawn as one of the menu's windows, in the panel's colour.
                        _flapImage.sprite = CaltabexUiDecor.WindowSprite();
                        _flapImage.color  = CaltabexUi.PanelColour;
                        CaltabexUiDecor.Window(_flapImage, true);
                    }
                }
                else
                {
                    if (_flapImage != null) CaltabexUiDecor.Window(_flapImage, false);
                    Restore(_flap); Restore(_button);
                }
            }

            // Layout is skipped while the flap is hidden, since its parent's rect may not be valid
            // then.
            if (!_on || !_flap.gameObject.activeInHierarchy) return;
            Lay();
        }

        /// <summary>
        /// Sets the flap to the left of the panel's upper left corner and the slot in its
        /// middle.
        /// </summary>
        /// <remarks>
        /// Each one's size and placement is set only when it is not so already.
        /// </remarks>
        private static void Lay()
        {
            var parent = _flap.parent as RectTransform;
            if (parent == null) return;

            Vector2 slot = SlotSize(parent);
            // The window is one slot plus 8 units of border on each side; a 64 slot gives a square
            // of 80.
            float   side = slot.x + 16f;

            Rect   r = _background.rect;
            Vector3 topLeft = parent.InverseTransformPoint(
                _background.TransformPoint(new Vector3(r.xMin, r.yMax, 0f)));

            // The top left corner of the background, brought into the parent's space; the flap's
            // centre lies 6 units left of it plus half the square, and half the square down, so
            // its top lines up with the panel's.
            Vector2 at = new Vector2(topLeft.x - 6f - side * 0.5f, topLeft.y - side * 0.5f);
            // With centre anchors, anchoredPosition is measured from the parent's rect centre,
            // hence the subtraction.
            Set(_flap, new Vector2(side, side), at - parent.rect.center);

            var holder = _button.parent as RectTransform;
            if (holder != null)
            {
                // The button can sit under another parent, so the same point is converted into
                // that holder's space.
                var local = holder.InverseTransformPoint(parent.TransformPoint(at));
                Set(_button, slot, (Vector2)local - holder.rect.center);
            }
        }

        private static void Set(RectTransform rect, Vector2 size, Vector2 position)
        {
            Vector2 centre = new Vector2(0.5f, 0.5f);
            if (rect.anchorMin != centre) rect.anchorMin = centre;
            if (rect.anchorMax != centre) rect.anchorMax = centre;
            if (rect.pivot     != centre) rect.pivot     = centre;
            // Values are written only when they differ by more than 0.1 unit, so a repeat layout
            // does not mark the rect dirty every frame.
            if ((rect.sizeDelta        - size    ).sqrMagnitude > 0.01f) rect.sizeDelta        = size;
            if ((rect.anchoredPosition - position).sqrMagnitude > 0.01f) rect.anchoredPosition = position;
        }

        /// <summary>
        /// An ordinary slot of the player's own grid, in the flap's parent's coordinates.
        /// </summary>
        /// <remarks>
        /// Measured from the two corners of the grid's first cell; 64 by 64 when the grid
        /// has no cells yet.
        /// </remarks>
        private static Vector2 SlotSize(RectTransform parent)
        {
            var grid = _gui.m_playerGrid;
            var list = grid != null ? Elements(grid) : null;

            if (list == null || list.Count == 0 || list[0] == null)
                return new Vector2(64f, 64f);

            var rect = list[0].transform as RectTransform;
            // Measured through both transforms so that scaling of the grid is included in the
            // size.
            var lo   = parent.InverseTransformPoint(rect.TransformPoint(new Vector3(rect.rect.xMin, rect.rect.yMin, 0f)));
            var hi   = parent.InverseTransformPoint(rect.TransformPoint(new Vector3(rect.rect.xMax, rect.rect.yMax, 0f)));

            return new Vector2(Mathf.Abs(hi.x - lo.x), Mathf.Abs(hi.y - lo.y));
        }

        private static void Keep(RectTransform rect)
        {
            if (Kept.ContainsKey(rect)) return;
            Kept[rect] = new Place
            {
                AnchorMin = rect.anchorMin,     AnchorMax = rect.anchorMax,
                Pivot     = rect.pivot,         Size      = rect.sizeDelta,
                Position  = rect.anchoredPosition
            };
        }

        private static void Restore(RectTransform rect)
        {
            if (!Kept.TryGetValue(rect, out Place p)) return;
            rect.anchorMin        = p.AnchorMin;
            rect.anchorMax        = p.AnchorMax;
            rect.pivot            = p.Pivot;
            rect.sizeDelta        = p.Size;
            rect.anchoredPosition = p.Position;
        }
    }
}
