/*
 * Dresses the HUD's label roots and gives their texts copies of their font materials fitted to the
 * font each text uses. Tick compares the Hud, KeyHints, DamageText and MessageHud singletons with
 * the ones seen last; a new instance has its roots taken, each text recorded with the material it
 * had then, and forces a refresh. A refresh also runs when CaltabexUi.Version changes: it shows
 * every recorded skin and, while the look is on, sets each text to a twin of its recorded material
 * built on its font atlas and cached per material and font pair.
 */
using System.Collections.Generic;
using TortaTra.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace TortaTra.UI;

// Dresses the HUD's labels and gives their texts materials that match the font in use.
internal static class HudFonts
{
    /// <summary>
    /// Last seen singletons; a different instance is taken again.
    /// </summary>
    private static Hud        _hud;
    private static KeyHints   _hints;
    private static DamageText _damage;
    private static MessageHud _messages;

    private static readonly List<Part> Parts = new List<Part>();
    /// <summary>
    /// Version of the last refresh, -1 until the first.
    /// </summary>
    private static int _look = -1;
    private static readonly Dictionary<(Material, TMP_FontAsset), Material> Twins = new Dictionary<(Material, TMP_FontAsset), Material>();

    public static void Tick()
    {
        bool retake = false;
        Hud hud = Hud.instance;
        if (hud != null && hud != _hud)
        {
            _hud = hud;
            retake = true;
            // Only the hover and action name objects are taken, not the whole Hud; Take skips a
            // null root.
            Take(hud.m_hoverName != null ? hud.m_hoverName.gameObject : null);
            Take(hud.m_actionName != null ? hud.m_actionName.gameObject : null);
            Take(hud.m_eventBar);
            Take(hud.m_mountPanel);
            Take(hud.m_buildHud);
        }

        KeyHints hints = KeyHints.instance;
        if (hints != null && hints != _hints)
        {
            _hints = hints;
            retake = true;
            Take(hints.gameObject);
        }

        DamageText dmg = DamageText.instance;
        if (dmg != null && dmg != _damage)
        {
            _damage = dmg;
            retake = true;
            Take(dmg.m_worldTextBase);
        }

        MessageHud msg = MessageHud.instance;
        if (msg != null && msg != _messages)
        {
            _messages = msg;
            retake = true;
            Take(msg.m_biomeFoundPrefab);
            Take(msg.m_unlockMsgPrefab);
        }

        if (!retake && _look == CaltabexUi.Version)
        {
            return;
        }
        _look = CaltabexUi.Version;
        bool on = CaltabexUi.On;
        for (int i = Parts.Count - 1; i >= 0; i--)
        {
            Part part = Parts[i];
            if (part.Skin == null)
            {
                // Records whose GameObject was destroyed are dropped; the backwards walk keeps the
                // remaining indices valid.
                Parts.RemoveAt(i);   // its GameObject was destroyed
                continue;
            }
            part.Skin.Show();
            // With the look off only Show runs, and text materials are not touched here.
            if (!on)
            {
                continue;
            }
            for (int t = 0; t < part.Texts.Count; t++)
            {
                TMP_Text text = part.Texts[t];
                // A text with no font or no recorded material is left alone.
                if (text == null || text.font == null || part.Game[t] == null)
                {
                    continue;
                }
                // The twin is built from the material recorded at take time, not the text's
                // current one, so a twin is never made from another twin.
                Material twin = Twin(part.Game[t], text.font);
                if (twin != null)
                {
                    // The shared material, so no per-instance copy is made.
                    text.fontSharedMaterial = twin;
                }
            }
        }
    }

    private static void Take(GameObject root)
    {
        // A root already carrying a CaltabexUiSkin was taken before and is not recorded twice.
        if (root == null || root.GetComponent<CaltabexUiSkin>() != null)
        {
            return;
        }
        Part part = new Part();
        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
        {
            part.Texts.Add(text);
            // Texts and Game are filled in step, so Game[t] is the material Texts[t] had when its
            // root was taken.
            part.Game.Add(text.fontSharedMaterial);
        }
        part.Skin = CaltabexUiSkin.Dress(root, null, false, false);
        // If Dress returns no skin, the part is not recorded.
        if (part.Skin == null)
        {
            return;
        }
        Parts.Add(part);
    }

    private static Material Twin(Material game, TMP_FontAsset font)
    {
        Material twin;
        // One twin per game material and font, shared by every text that uses both; a destroyed
        // twin is rebuilt.
        if (Twins.TryGetValue((game, font), out twin) && twin != null)
        {
            return twin;
        }
        // Without a font atlas, or when the game material has no main texture property, null is
        // returned and the text keeps its material.
        if (font.atlasTexture == null || !game.HasProperty(ShaderUtilities.ID_MainTex))
        {
            return null;
        }
        twin = new Material(game)
        {
            name = game.name + " (CaltabexUI)",
        };
        twin.SetTexture(ShaderUtilities.ID_MainTex, font.atlasTexture);
        if (twin.HasProperty(ShaderUtilities.ID_TextureWidth))
        {
            twin.SetFloat(ShaderUtilities.ID_TextureWidth, font.atlasWidth);
        }
        if (twin.HasProperty(ShaderUtilities.ID_TextureHeight))
        {
            twin.SetFloat(ShaderUtilities.ID_TextureHeight, font.atlasHeight);
        }
        if (twin.HasProperty(ShaderUtilities.ID_GradientScale))
        {
            // Gradient scale is the atlas padding plus one, so a padding of 5 gives 6.
            twin.SetFloat(ShaderUtilities.ID_GradientScale, font.atlasPadding + 1);
        }
        // The weights come from the font asset.
        if (twin.HasProperty(ShaderUtilities.ID_WeightNormal))
        {
            twin.SetFloat(ShaderUtilities.ID_WeightNormal, font.normalStyle);
        }
        if (twin.HasProperty(ShaderUtilities.ID_WeightBold))
        {
            twin.SetFloat(ShaderUtilities.ID_WeightBold, font.boldStyle);
        }
        Twins[(game, font)] = twin;
        return twin;
    }

    /// <summary>
    /// One taken root: its skin, and its texts paired by index with the materials they had when
    /// taken.
    /// </summary>
    private sealed class Part
    {
        public CaltabexUiSkin                       Skin;
        public readonly List<TMP_Text>          Texts = new List<TMP_Text>();
        public readonly List<Material>          Game  = new List<Material>();
    }
}
