/*
 * Lets the mouse wheel turn panel pages. TurnPagesByWheel checks that the pointer is over the
 * panel, maps the current page to a linear wheel order with PageOrder, steps one place, and maps
 * the result back to a page index. A pause on unscaled time throttles repeated turns.
 */
using UnityEngine;
using HarmonyLib;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        private static readonly Inventory[] NoPages = new Inventory[0];

        /// <summary>Turns pages with the mouse wheel while the pointer is over the panel.</summary>
        private static void TurnPagesByWheel()
        {
            if (!ZInput.IsMouseActive()) return;
            if (!PagesOn) return;
            float wheel = ZInput.GetMouseScrollWheel();
            if (wheel == 0f || Time.unscaledTime < _nextWheelTurn) return;
            RectTransform rect = (RectTransform)_panel.transform;
            Canvas canvas = rect.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for the hit test; other render modes use their
            // world camera.
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            if (!RectTransformUtility.RectangleContainsScreenPoint(rect, ZInput.pointerPosition, camera)) return;
            // Scrolling down (a negative value) moves forward; scrolling up moves back.
            int order = PageOrder(_page) + (wheel < 0f ? 1 : -1);
            int first = WornBackpack != null ? 1 : 0;
            // For example, with a worn backpack, 3 pages and equipment on, first is 1 and last is
            // 1+3-1+1 = 4. Orders 0 to 4 are then the backpack, pages 0 to 2, and equipment.
            int last = first + PageCount - 1 + (EquipmentOn ? 1 : 0);
            // Steps past either end are ignored, so the wheel never wraps around.
            if (order < 0 || order > last) return;
            _nextWheelTurn = Time.unscaledTime + WheelPause;
            ChangePage(order < first ? BackpackPage : order - first < PageCount ? order - first : EquipmentPage);
        }

        /// <summary>A page's place in wheel order: backpack first, then the carried pages, then equipment.</summary>
        private static int PageOrder(int page)
        {
            int first = WornBackpack != null ? 1 : 0;
            if (page == BackpackPage) return 0;
            if (page == EquipmentPage) return first + PageCount;
            return first + page;
        }
    }
}
