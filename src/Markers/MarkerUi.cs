using TortaTra.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.Markers;

/// <summary>Small helpers that keep the marker windows in the look of the TortaTra ones.</summary>
internal static class MarkerUi
{
    public const float LabelInset = 6f;

    /// <summary>A text label, an empty text is fine when it is filled in later.</summary>
    public static TMP_Text Label(string text, Transform parent, int size, bool bold, Color color, bool body = false)
        => CaltabexUi.Label(text, parent, size, bold, color, body);

    /// <summary>
    /// A button without navigation and without a select sound.
    /// Its caption wraps and shrinks to fit inside the button instead of running past its edges.
    /// </summary>
    public static Button Button(string text, Transform parent, int size)
    {
        Button button = CaltabexUi.Button(text, parent, 100, 30, size);
        // No navigation, so arrow keys typed in the field do not move the selection onto a button.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        // No sound when the button is selected.
        if (button.GetComponent<ButtonSfx>() is { } sound)
        {
            sound.m_selectSfxPrefab = null;
            sound.m_selectSfxPrefabVibrationOnly = null;
        }
        if (button.GetComponentInChildren<TMP_Text>() is { } caption)
        {
            caption.enableWordWrapping = true;
            // Auto sizing shrinks the caption from the given size down to 10 before it would run
            // past the button.
            caption.fontSizeMin = 10;
            caption.fontSizeMax = size;
            caption.enableAutoSizing = true;
            RectTransform rect = caption.rectTransform;
            // Only the sides are inset by 6, keeping the caption's vertical offsets as they were.
            rect.offsetMin = new Vector2(LabelInset, rect.offsetMin.y);
            rect.offsetMax = new Vector2(-LabelInset, rect.offsetMax.y);
        }
        return button;
    }

    /// <summary>A single line text field in the plugin's look.</summary>
    public static TMP_InputField Field(Transform parent, string placeholder)
        => CaltabexUi.Input(parent, TMP_InputField.ContentType.Standard, placeholder, 16, 200, 32);

    /// <summary>Puts a rect into a stretching area, left and right in pixels from their own sides, the top and the bottom where the page wants them.</summary>
    public static void Place(GameObject go, float left, float right, float top, float bottom)
    {
        RectTransform rect = (RectTransform)go.transform;
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        // Offsets count down from the top of the parent, so top 56 and bottom 92 make a rect 36
        // high starting 56 below the top.
        rect.offsetMin = new Vector2(left, -bottom);
        rect.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>Stretches a rect across its parent, <paramref name="left"/> and <paramref name="right"/> pixels in from the sides, filling the height.</summary>
    public static void Span(GameObject go, float left, float right) => Horizontal(go, 0.0f, 1f, left, -right);

    /// <summary>Puts a rect of <paramref name="width"/> against the right of its parent, <paramref name="right"/> pixels in from that edge, filling the height.</summary>
    public static void FromRight(GameObject go, float right, float width) => Horizontal(go, 1f, 1f, -right - width, -right);

    /// <summary>Shared by <see cref="Span"/> and <see cref="FromRight"/>.</summary>
    private static void Horizontal(GameObject go, float anchorLeft, float anchorRight, float offsetLeft, float offsetRight)
    {
        RectTransform rect = (RectTransform)go.transform;
        rect.anchorMin = new Vector2(anchorLeft, 0.0f);
        rect.anchorMax = new Vector2(anchorRight, 1f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        // One pixel is kept free at the top and at the bottom.
        rect.offsetMin = new Vector2(offsetLeft, 1f);
        rect.offsetMax = new Vector2(offsetRight, -1f);
    }
}
