using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace TortaTra.UI
{
    /// <summary>
    /// How far one scroll of the wheel moves a list in this GUI.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <c>scrollSensitivity</c> is what ScrollRect multiplies the wheel offset by, and it
    /// is one number a <b>view</b> is given rather than a property of its widgets, so
    /// it is set on every scroll view the menu makes.
    /// </para>
    ///
    /// <para>
    /// It is divided by how far the input module reports one notch of the wheel, so that
    /// a notch moves the list the same distance whatever the input module reports.
    /// </para>
    /// </remarks>
    internal static class ScrollSpeed
    {
        /// <summary>
        /// 75 pixels a notch.
        /// </summary>
        public const float PixelsPerNotch = 75f;

        /// <summary>
        /// Used when the input module is not the Input System's, or reports no step per
        /// notch.
        /// </summary>
        private const float FallbackSensitivity = PixelsPerNotch;

        /// <summary>Sets how far one notch of the wheel scrolls this view.</summary>
        public static void Apply(ScrollRect scroll)
        {
            if (scroll == null) return;

            var input = EventSystem.current != null
                ? EventSystem.current.currentInputModule as InputSystemUIInputModule : null;
            // Zero when the module is not the Input System's, which selects the fallback.
            float tick = input != null ? Mathf.Abs(input.scrollDeltaPerTick) : 0f;

            // Sensitivity times the delta per notch gives 75 pixels; a tick of 120 gives 0.625.
            // The threshold also guards against dividing by zero.
            scroll.scrollSensitivity = tick > 1e-5f ? PixelsPerNotch / tick : FallbackSensitivity;
        }
    }
}
