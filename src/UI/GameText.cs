using TortaTra.Core;
using TMPro;
using UnityEngine;

namespace TortaTra.UI;

// Adds a text label styled after an existing one.
internal static class GameText
{
    /// <summary>
    /// The model may be null; the label then keeps TextMeshPro's defaults. With takeColor false the
    /// model's font is used but not its colour. crisp takes the font's own material instead of the
    /// model's, without its softness or shadow; outline puts a dark edge around the letters, so
    /// they read on any background; enrich also takes the model's style, spacing and rich text.
    /// </summary>
    public static TextMeshProUGUI Add(GameObject go, TMP_Text model, bool takeColor = true,
        bool crisp = false, bool outline = false, bool enrich = false)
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
            added.fontSharedMaterial   = crisp && model.font != null ? model.font.material : model.fontSharedMaterial;
            if (takeColor)
            {
                added.color = model.color;
            }
            if (enrich)
            {
                added.fontStyle   = model.fontStyle;
                added.lineSpacing = model.lineSpacing;
                added.richText    = model.richText;
            }
        }
        if (outline)
        {
            CornerHud.Edged(added);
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
