using UnityEngine;

namespace TortaTra.UI
{
    /// <summary>
    /// Scale the menu's windows down when the client asks for less of the screen.
    /// </summary>
    /// <remarks>
    /// Valheim is resizable, and at its smallest some windows did not fit — they are
    /// sized in canvas units, which is indifferent to what the client is actually showing.
    ///
    /// <para>
    /// The window is scaled so that it fits its parent with a margin on every side.
    /// </para>
    ///
    /// <para>
    /// Nothing happens while at least that much is on screen, and nothing ever shrinks
    /// below half size.
    /// </para>
    /// </remarks>
    internal static class ScreenFit
    {
        private const float Margin   = 12f;
        private const float Smallest = 0.5f;

        /// <summary>
        /// <paramref name="window"/> is laid out in canvas units, <paramref name="width"/>
        /// by <paramref name="height"/> — which is why the room there is has to be asked of
        /// the window's parent, rather than of the screen.
        /// </summary>
        public static void Apply(GameObject window, float width, float height)
        {
            if (window == null || width <= 0f || height <= 0f) return;

            var rect = window.transform.parent as RectTransform;
            if (rect == null) return;

            Rect area = rect.rect;
            if (area.width <= 0f || area.height <= 0f) return;

            // Fits whichever axis is tighter, and never grows above 1. A parent 824 wide gives
            // (824-24)/1000 = 0.8 for a window 1000 wide.
            float scale = Mathf.Min(1f, (area.width - Margin * 2f) / width,
                                         (area.height - Margin * 2f) / height);
            // Below half size the window is left to overflow rather than become unreadable.
            scale = Mathf.Max(Smallest, scale);

            window.transform.localScale = new Vector3(scale, scale, 1f);
        }
    }
}
