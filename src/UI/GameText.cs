using TortaTra.Core;
using TMPro;
using UnityEngine;

namespace TortaTra.UI;

// Adds a text label styled after an existing one.
internal static class GameText
{
    /// <summary>
    /// The model may be null; the label then keeps TextMeshPro's defaults. With takeColor false the
    /// model's font is used but not its colour.
    /// </summary>
    public static TextMeshProUGUI Add(GameObject go, TMP_Text model, bool takeColor = true)
    {
        // Added INACTIVE, configured, then turned on, so TextMeshPro's Awake does not run before the font
        // and colour are set.
        bool wasActive = go.activeSelf;
        if (wasActive)
        {
            go.SetActive(false);
        }

        TextMeshProUGUI added = go.AddComponent<TextMeshProUGUI>();
        if (model != null)
        {
            added.font                 = model.font;
            added.fontSharedMaterial   = model.fontSharedMaterial;
            if (takeColor)
            {
                added.color = model.color;
            }
        }

        // Only a GameObject that was active when passed in is turned back on, so an inactive one
        // stays inactive.
        if (wasActive)
        {
            go.SetActive(true);
        }
        return added;
    }
}
