using System;
using System.Collections.Generic;
using System.IO;
using TortaTra.Config;
using TortaTra.Core;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace TortaTra.UI
{
    /// <summary>
    /// One switch for the whole mod: with it on, every window TortaTra builds is drawn
    /// from plain colours and one 24px rounded shape, in Oswald, instead of the stone, scrollbar
    /// and button sprites the game's own windows use.
    /// </summary>
    internal static class CaltabexUi
    {
        /// <summary>
        /// Reads false while the config entry is still unbound, so anything built before config
        /// setup gets the game's look.
        /// </summary>
        public static bool On => Cfg.CaltabexUi != null && Cfg.CaltabexUi.Value;

        public const float TallLines = -22f;

        /// <summary>
        /// Built on first use and cached after that, like every sprite in this class.
        /// </summary>
        public static Sprite BoxSprite => Round();

        // ------------------------------------------------------------------
        // One colour per kind of surface.
        // ------------------------------------------------------------------
        private static readonly Color WindowColour = Rgb(0x2c, 0x20, 0x17);
        private static readonly Color EdgeColour   = Rgb(0x18, 0x11, 0x0c);
        private static readonly Color InsetColour  = Rgb(0x21, 0x18, 0x11);
        private static readonly Color ButtonColour = Rgb(0x3e, 0x2e, 0x21);
        private static readonly Color ButtonHover  = Rgb(0x52, 0x3d, 0x2c);
        private static readonly Color ButtonDown   = Rgb(0x32, 0x25, 0x1b);
        private static readonly Color LitColour    = Rgb(0xc4, 0x7c, 0x34);
        private static readonly Color LitHover     = Rgb(0xd6, 0x8c, 0x40);
        private static readonly Color FieldColour  = Rgb(0x11, 0x0c, 0x08);
        private static readonly Color HandleColour = Rgb(0x60, 0x48, 0x34);
        public static Color ChosenFill => Rgb(0x5c, 0x44, 0x2e);
        public static Color PanelColour => WindowColour;
        public static Color SlotColour => FieldColour;

        /// <summary>
        /// Always fully opaque. Colours that need transparency are built with new Color instead.
        /// </summary>
        private static Color Rgb(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f, 1f);

        // The colours used for writing: warm paper on the dark ground while this is on,
        // the game's own tones otherwise.
        public static Color Accent => On ? Rgb(0xf0, 0xa0, 0x46) : GUIManager.Instance.ValheimOrange;
        public static Color ControlText => On ? Rgb(0xee, 0xe4, 0xd2) : GUIManager.Instance.ValheimBeige;
        public static Color Text => On ? Rgb(0xee, 0xe4, 0xd2) : Color.white;
        public static Color Muted => On ? Rgb(0xaa, 0x9a, 0x84) : Color.white;
        public static Color Heading => On ? Rgb(0xf0, 0xa0, 0x46) : new Color(1f, 0.718f, 0.361f);
        public static Color Hint => On ? Rgb(0xd6, 0xbe, 0x96) : new Color(0.84f, 0.78f, 0.6f);
        public static Color Idle => On ? Rgb(0xc8, 0xbc, 0xa8) : new Color(0.85f, 0.83f, 0.78f);

        /// <summary>Bumps when the look flips. A window already on screen when it changes
        /// compares this against the version it was built under.</summary>
        public static int Version { get; private set; }

        private static bool _cursorOn;
        private static Texture2D _cursor;
        /// <summary>
        /// Meant to be called repeatedly. Only a change of On does any work. _cursorOn starts
        /// false, so with the look off nothing happens, not even a Version bump.
        /// </summary>
        public static void Tick()
        {
            bool now = On;
            if (now == _cursorOn) return;
            _cursorOn = now;
            // Bumped before the surfaces are switched, so anything rebuilt during SwitchAll
            // already sees the new version.
            Version++;

            // Surfaces Jotunn owns rather than one of our windows. See CaltabexUiSkin.
            CaltabexUiSkin.SwitchAll(now);

            // The version bump and the skin switch have already happened. Only the pointer is
            // skipped where there is no screen.
            if (Jotunn.Managers.GUIManager.IsHeadless()) return;
            if (now)
            {
                // The hotspot is the arrow's tip, scaled with the texture.
                Cursor.SetCursor(CursorTexture(), new Vector2(2f, 2f) * CursorScale, CursorMode.Auto);
            }
            else
            {
                // null rather than the white arrow: clearing an active texture cursor is what
                // hands drawing back to the operating system.
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            }
        }

        // ------------------------------------------------------------------
        // A pointer drawn rather than shipped as a file: an arrow with a dark rim, rasterised
        // 16 samples a pixel on a 32px canvas and scaled by CursorScale.
        // ------------------------------------------------------------------
        private const float CursorScale = 1.25f;

        /// <summary>
        /// Built once and cached. The same texture is reused each time the look is switched back
        /// on.
        /// </summary>
        private static Texture2D CursorTexture()
        {
            if (_cursor != null) return _cursor;

            var arrow = new[]
            {
                new Vector2(2f, 2f), new Vector2(11.87f, 7.85f), new Vector2(16.7f, 13.72f),
                new Vector2(15.96f, 19.92f), new Vector2(12.62f, 20.4f), new Vector2(10.54f, 23.05f),
                new Vector2(4.8f, 20.59f), new Vector2(2.13f, 13.47f)
            };
            var arrowSkeleton = new[] { arrow[0], arrow[1], arrow[2], arrow[3], new Vector2(10.44f, 16.61f) };
            var heart = Grown(arrow, new Vector2(9.58f, 15.12f), 1.12f);

            var ink = new Color32(0x12, 0x0c, 0x08, 0xff);
            var body = new Color32(0x5f, 0x5a, 0x55, 0xff);
            var tipLight = new Color32(0xf0, 0xaa, 0x5a, 0xff);

            var px = new Color32[32 * 32];
            for (int row = 0; row < 32; row++)
            {
                for (int col = 0; col < 32; col++)
                {
                    float r = 0f, g = 0f, b = 0f, cov = 0f;
                    for (int sy = 0; sy < 4; sy++)
                    for (int sx = 0; sx < 4; sx++)
                    {
                        // Each pixel takes 4x4 samples. Rows are counted from the top (32 - row)
                        // because the arrow's points are in screen orientation with y down, and
                        // texture row 0 is the bottom. Dividing by CursorScale draws the arrow
                        // 1.25 times larger: its lowest point, y 23.05, lands near 28.8 on the
                        // 32px canvas.
                        var p = (new Vector2(col + (sx + 0.5f) / 4f, 32 - row - (sy + 0.5f) / 4f)) / CursorScale;
                        Color32 tone;
                        if (Inside(arrow, p))
                        {
                            // An ink line from the tip to the fifth skeleton point. Ridge accepts
                            // points within 0.25 arrow units of it, before scaling.
                            if (Ridge(arrow[0], arrowSkeleton[4], p)) tone = ink;
                            else tone = Inside(arrowSkeleton, p) ? tipLight : body;
                        }
                        else if (Inside(heart, p)) tone = ink;
                        else continue;
                        // Only samples that hit a shape are summed, so an edge pixel keeps its
                        // true colour, and its partial coverage goes into alpha instead of
                        // darkening it.
                        r += tone.r; g += tone.g; b += tone.b; cov++;
                    }
                    // A pixel with no hits stays default(Color32), which is fully transparent.
                    if (cov <= 0f) continue;
                    // Alpha is the covered share of 16 samples. For example, 8 hits give 8 / 16 *
                    // 255 = 127.
                    px[row * 32 + col] = new Color32((byte)(r / cov), (byte)(g / cov), (byte)(b / cov), (byte)(cov / 16f * 255f));
                }
            }

            _cursor = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "CaltabexUI cursor" };
            _cursor.SetPixels32(px);
            // Left readable.
            _cursor.Apply(false, false);
            return _cursor;
        }

        /// <summary>
        /// Whether the point lies within a quarter pixel of the segment between the two ends.
        /// </summary>
        private static bool Ridge(Vector2 from, Vector2 to, Vector2 point)
        {
            var d = to - from;
            // The projection onto the line is clamped to 0..1, so a point beyond either end is
            // measured to that end, not to the infinite line. 0.0625 is the square of 0.25.
            float t = Mathf.Clamp01(Vector2.Dot(point - from, d) / d.sqrMagnitude);
            return (from + d * t - point).sqrMagnitude < 0.0625f;
        }

        private static Vector2[] Grown(Vector2[] points, Vector2 centre, float factor)
        {
            var result = new Vector2[points.Length];
            // Scales each point away from centre. For a factor above 1 the shape grows about that
            // point.
            for (int i = 0; i < points.Length; i++) result[i] = centre + (points[i] - centre) * factor;
            return result;
        }

        private static bool Inside(Vector2[] polygon, Vector2 point)
        {
            bool inside = false;
            // Even-odd ray test. j trails i, so every edge, including last to first, is checked
            // once. The first condition only passes when the two y values differ, so the division
            // never divides by zero.
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                var a = polygon[i]; var b = polygon[j];
                if ((a.y > point.y) != (b.y > point.y)
                    && point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            // Points exactly on an edge may fall on either side.
            return inside;
        }

        // ------------------------------------------------------------------
        // Reading: Oswald. It is loaded from the plugin folder, and the pair is cached after
        // the first build.
        // ------------------------------------------------------------------
        private const string RegularFile = "Oswald-Regular.ttf";
        private const string BoldFile = "Oswald-SemiBold.ttf";

        private static TMP_FontAsset _oswald;
        private static TMP_FontAsset _gameFont;
        private static TMP_FontAsset _gameSerif;
        private static bool _oswaldMissing;

        // Body and heading sit on different game fonts, and each gets its own outlined material.
        private static Material _gameOutlined;
        private static Material _serifOutlined;

        private const string Letters =
            " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~" +
            "°·ÀÄÖ×Üßàáâãäçéêíóôõöúü–—’“”„…→";

        // Every Russian letter, added to the atlas when the game runs in Russian.
        private const string Cyrillic = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя«»";

        private static TMP_FontAsset Oswald()
        {
            // _oswaldMissing stops the file from being looked for again after a failed load. From
            // then on every caller gets null and uses the game's font.
            if (_oswald != null || _oswaldMissing) return _oswald;

            _oswald = FromFile(RegularFile);
            if (_oswald == null)
            {
                _oswaldMissing = true;
                Log.Warning(RegularFile + " is not beside the plugin; CaltabexUI uses the game's font.");
                return null;
            }

            // The semi-bold file stands in for bold in the weight table's slot 7.
            var bold = FromFile(BoldFile);
            // Slot 7 is TMP's entry for weight 700, the one it uses for bold text. Without the
            // semi-bold file, bold stays synthesised from the regular face.
            if (bold != null && _oswald.fontWeightTable != null && _oswald.fontWeightTable.Length > 7)
            {
                var pair = _oswald.fontWeightTable[7];
                pair.regularTypeface = bold;
                _oswald.fontWeightTable[7] = pair;
            }

            // The game's face as fallback for letters Oswald lacks, on both weights.
            var game = GameFont();
            if (game != null)
            {
                if (_oswald.fallbackFontAssetTable == null) _oswald.fallbackFontAssetTable = new List<TMP_FontAsset>();
                // The fallback is added only on the first successful build, because _oswald is
                // cached after that and this code is not reached again.
                _oswald.fallbackFontAssetTable.Add(game);
                if (bold != null)
                {
                    if (bold.fallbackFontAssetTable == null) bold.fallbackFontAssetTable = new List<TMP_FontAsset>();
                    bold.fallbackFontAssetTable.Add(game);
                }
            }

            // Built here, once, so the letters are in the atlas before any text asks for them.
            Warm(_oswald);
            // Cyrillic is added only if the language is Russian at this first build. A later
            // language change does not add it.
            Warm(bold);

            return _oswald;
        }

        /// <summary>Build a face's atlas up front with the letters this mod uses.</summary>
        private static void Warm(TMP_FontAsset font)
        {
            if (font == null) return;
            try
            {
                font.TryAddCharacters(Letters, out _);
                // Loc.Current is checked once per face, here.
                if (Loc.Current == "Russian") font.TryAddCharacters(Cyrillic, out _);
            }
            catch (Exception e)
            {
                Log.Warning("Could not prepare the letters of " + font.name + ": " + e.Message);
            }
        }

        private static TMP_FontAsset FromFile(string name)
        {
            string path = Packed.AsFile(name);
            if (path == null) return null;
            try
            {
                // Face index 0, sampled at 72 points with 7 padding, SDF anti-aliased, into a
                // 1024x1024 atlas. The atlas is dynamic, so letters outside Letters are added when
                // first drawn.
                var font = TMP_FontAsset.CreateFontAsset(path, 0, 72, 7, GlyphRenderMode.SDFAA, 1024, 1024);
                // The asset is named after the file without ".ttf", and that name appears in the
                // warning from Warm.
                if (font != null) font.name = Path.GetFileNameWithoutExtension(name);
                return font;
            }
            catch (Exception e)
            {
                Log.Warning("Could not read " + name + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The game's body face: Jotunn's reference if it has one, else the game's asset by name.
        /// </summary>
        private static TMP_FontAsset GameFont()
        {
            // Jotunn's reference is tried first, and the prefab cache only when that is null. A
            // null result is retried on the next call.
            if (_gameFont == null) _gameFont = GUIManager.Instance.TMP_AveriaSansLibre;
            if (_gameFont == null) _gameFont = PrefabManager.Cache.GetPrefab<TMP_FontAsset>("Valheim-AveriaSansLibre");
            return _gameFont;
        }

        /// <summary>
        /// The serif face, for words the game itself writes in one. Falls back to the body
        /// face rather than leaving a line unstyled.
        /// </summary>
        private static TMP_FontAsset GameSerif()
        {
            if (_gameSerif == null) _gameSerif = PrefabManager.Cache.GetPrefab<TMP_FontAsset>("Valheim-AveriaSerifLibre");
            // Never returns the serif when it is absent. The body face takes its place, and that
            // can still be null.
            return _gameSerif ?? GameFont();
        }

        private static Material Outlined(TMP_FontAsset font, string name, ref Material cached)
        {
            // The result is cached per caller-supplied slot, so body and heading each keep their
            // own.
            if (cached != null) return cached;
            if (font == null || font.material == null) return null;

            // The game's own outlined material, if it belongs to the same atlas.
            var prefab = PrefabManager.Cache.GetPrefab<Material>(name);
            // The game's outline material is used only when it samples the same atlas texture as
            // this font asset. Otherwise glyphs would be read from the wrong atlas.
            if (prefab != null && prefab.mainTexture == font.material.mainTexture) return cached = prefab;

            // A copy, so the outline never changes the font's shared material that other text
            // uses.
            var material = new Material(font.material) { name = "TortaTra " + name };
            material.EnableKeyword(ShaderUtilities.Keyword_Outline);
            material.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.1f);
            material.SetColor(ShaderUtilities.ID_OutlineColor, Color.black);
            return cached = material;
        }

        // ------------------------------------------------------------------
        // Panels: solid shapes with rounded corners.
        // ------------------------------------------------------------------
        private static Sprite _round;
        private static Sprite _ring;
        private static Sprite _arrow;

        /// <summary>24px, corner radius 8, sliced - the one shape used by every rounded row,
        /// field and slider element.</summary>
        private static Sprite Round()
        {
            if (_round != null) return _round;
            const int size = 24, radius = 8;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dx and dy are the distances past the inner 8..16 square, and 0 inside it. At
                    // x = 0.5, dx = 7.5.
                    float dx = Mathf.Max(0f, Mathf.Max(radius - (x + 0.5f), x + 0.5f - (size - radius)));
                    float dy = Mathf.Max(0f, Mathf.Max(radius - (y + 0.5f), y + 0.5f - (size - radius)));
                    // Coverage falls from 1 to 0 across one pixel at distance 8. The corner pixel
                    // (0.5, 0.5) is at about 10.6, giving 0. The centre is at 0, clamped to 1.
                    float d = Mathf.Clamp01(radius + 0.5f - Mathf.Sqrt(dx * dx + dy * dy));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(d * 255));
                }
            }
            texture.SetPixels32(pixels);
            // The second true releases the CPU copy, so the pixels cannot be read back afterwards.
            texture.Apply(false, true);
            // 10px borders are wider than the 8px radius, so whole corners stay unstretched when
            // sliced. Only the middle 4px stretch.
            _round = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(10f, 10f, 10f, 10f));
            _round.name = "CaltabexUI round";
            return _round;
        }

        /// <summary>The same rounded shape as an anti-aliased 2px outline.</summary>
        private static Sprite Ring()
        {
            if (_ring != null) return _ring;
            const int size = 24, radius = 8, border = 2;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = Mathf.Max(0f, Mathf.Max(radius - (x + 0.5f), x + 0.5f - (size - radius)));
                    float dy = Mathf.Max(0f, Mathf.Max(radius - (y + 0.5f), y + 0.5f - (size - radius)));
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float outer = Mathf.Clamp01(radius + 0.5f - d);

                    // Along a straight side d is 0, so the distance to the texture edge stands in
                    // for the inner edge there.
                    float edge = Mathf.Min(Mathf.Min(x + 0.5f, size - x - 0.5f), Mathf.Min(y + 0.5f, size - y - 0.5f));
                    // Inner coverage starts 2px in. At x = 0.5 on a side it is clamp(0.5 - 2 +
                    // 0.5) = 0, so the pixel is opaque. At x = 2.5 it is 1, so the pixel is empty.
                    float inner = Mathf.Clamp01((d > 0f ? radius - d : edge) - border + 0.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(outer - inner) * 255));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            _ring = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(10f, 10f, 10f, 10f));
            _ring.name = "CaltabexUI ring";
            return _ring;
        }

        /// <summary>A 16px chevron with a 3px stroke, used by the number steppers and the
        /// dropdown caret.</summary>
        internal static Sprite Arrow()
        {
            if (_arrow != null) return _arrow;

            const int size = 16;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;

                    // The first term is the signed distance below a V with its point at (8, 3) and
                    // sides of slope 1.5. The second cuts the shape to the band between y = 3 and
                    // y = 12. With y up, the mark points down.
                    float d = Mathf.Min((py - 3f) / 1.5f - Mathf.Abs(px - 8f), Mathf.Min(py - 3f, 12f - py) * 2f);

                    // Adding 0.5 centres a one-pixel fade on the edge.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(d + 0.5f) * 255));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            // Not sliced, unlike Round and Ring. It is meant to be drawn Simple and keep its
            // aspect.
            _arrow = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            _arrow.name = "CaltabexUI arrow";
            return _arrow;
        }

        /// <summary>The rounded shape, sliced, in one colour.</summary>
        private static void Flat(Image image, Color colour)
        {
            if (image == null) return;
            image.sprite = Round();
            image.type = Image.Type.Sliced;
            // Kept at 1 so the 10px borders are not scaled by a multiplier left on a reused image.
            image.pixelsPerUnitMultiplier = 1f;
            image.color = colour;
        }

        /// <summary>Sets the colour block and pushes the current state's colour straight onto
        /// the graphic, so the control shows it at once.</summary>
        private static void Tint(Selectable control, ColorBlock block)
        {
            if (control == null) return;
            if (control.targetGraphic != null)
                control.targetGraphic.canvasRenderer.SetColor((control.IsInteractable() ? block.normalColor : block.disabledColor) * block.colorMultiplier);
            control.colors = block;
        }

        private static ColorBlock Colours(Color normal, Color hover, Color down) => new ColorBlock
        {
            normalColor = normal,
            highlightedColor = hover,
            pressedColor = down,
            selectedColor = normal,
            disabledColor = Color.Lerp(normal, InsetColour, 0.6f),
            colorMultiplier = 1f,
            fadeDuration = 0.08f
        };

        // ------------------------------------------------------------------
        // The pieces a setting or a panel is made of.
        // ------------------------------------------------------------------

        /// <summary>A label in the right family and the right tone: body text in the game's
        /// sans, other text in its serif and in capitals; Oswald for both while this is on.</summary>
        public static TMP_Text Label(string text, Transform parent, float size, bool bold, Color colour,
                                      bool body = false)
        {
            // Layer 5 is Unity's built-in UI layer.
            var go = new GameObject("Text", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(parent, false);
            var label = AddText(go);
            // A body label keeps its case. Any other label is set in capitals while the look is
            // on.
            Dress(label, size, bold, colour, !body, body);
            label.text = text ?? string.Empty;
            label.raycastTarget = false;

            // Single line that may spill past its rect. Callers size the rect, for example with
            // Measure.
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;

            label.alignment = TextAlignmentOptions.Center;
            return label;
        }

        /// <summary>
        /// The font, size, style and colour half of <see cref="Label"/>, for text that already
        /// exists. <paramref name="capitals"/> sets the text in capitals while this is on.
        /// </summary>
        public static void Dress(TMP_Text label, float size, bool bold, Color colour, bool capitals = true, bool body = true)
        {
            // Oswald replaces both families while on, and keeps its own material. The game's
            // outlined materials are only used while off.
            if (On && Oswald() != null)
            {
                label.font = _oswald;
            }
            else if (body)
            {
                var game = GameFont();
                if (game != null) label.font = game;
                var material = Outlined(game, "Valheim-AveriaSansLibre - Outline", ref _gameOutlined);
                if (material != null) label.fontSharedMaterial = material;
            }
            else
            {
                var game = GameSerif();
                if (game != null) label.font = game;
                var material = Outlined(game, "Valheim-AveriaSerifLibre - Outline", ref _serifOutlined);
                if (material != null) label.fontSharedMaterial = material;
                // This forces bold for serif labels whatever the caller asked.
                bold = true;                // the serif face's regular is too light to read on brown
            }
            label.fontSize = size;
            var style = bold ? FontStyles.Bold : FontStyles.Normal;
            // Capitals only ever apply while on. With the look off, case is left as written.
            if (On && capitals) style |= FontStyles.UpperCase;
            label.fontStyle = style;
            label.color = colour;
        }

        /// <summary>
        /// Creates the text with the right font already on it. The component is added to an
        /// inactive object, so it does not build its mesh from the default font first.
        /// </summary>
        private static TextMeshProUGUI AddText(GameObject go)
        {
            bool wasActive = go.activeSelf;
            // Only deactivated if it was active, so an already inactive object is not switched on
            // by this.
            if (wasActive) go.SetActive(false);

            var label = go.AddComponent<TextMeshProUGUI>();
            var font = Font;
            // With no font found, TMP's default face stays.
            if (font != null) label.font = font;

            if (wasActive) go.SetActive(true);
            return label;
        }

        /// <summary>
        /// Sets TMP's shared default font asset and returns what it was, so controls built by
        /// TMP_DefaultControls start with the right face.
        /// </summary>
        private static TMP_FontAsset SwapDefault(TMP_FontAsset font)
        {
            // Without a settings instance there is no default to repoint.
            if (TMP_Settings.instance == null) return null;

            var previous = TMP_Settings.defaultFontAsset;
            // If both are null nothing is written, so a missing default is not overwritten with
            // another null.
            if (font != null || previous != null) TMP_Settings.defaultFontAsset = font;
            return previous;
        }

        /// <summary>Oswald while that is in force, else the game's own body face.</summary>
        private static TMP_FontAsset Font => On && Oswald() != null ? _oswald : GameFont();

        /// <summary>
        /// The preferred size of <paramref name="value"/> set in <paramref name="like"/>'s
        /// style, measured on an offscreen label with auto-sizing off.
        /// </summary>
        public static Vector2 Measure(TMP_Text like, string value, float width)
        {
            if (like == null) return Vector2.zero;
            if (_measure == null)
            {
                // The offscreen label needs a canvas. Without Jotunn's front canvas, the sample
                // label measures itself, with its current settings, auto-size included.
                var front = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform : null;
                if (front == null) return like.GetPreferredValues(value, width, float.PositiveInfinity);

                var go = new GameObject("CaltabexUI Measure", typeof(RectTransform)) { layer = 5 };
                go.transform.SetParent(front, false);
                // Pushed far off screen and made fully transparent below, so it never shows. It is
                // created once and reused for every measurement.
                go.GetComponent<RectTransform>().anchoredPosition = new Vector2(-100000f, -100000f);
                _measure = AddText(go);
                _measure.raycastTarget = false;
                _measure.color = new Color(0f, 0f, 0f, 0f);
            }
            _measure.font = like.font;
            _measure.fontSize = like.fontSize;
            _measure.fontStyle = like.fontStyle;
            _measure.richText = like.richText;
            _measure.characterSpacing = like.characterSpacing;
            _measure.wordSpacing = like.wordSpacing;
            _measure.lineSpacing = like.lineSpacing;
            _measure.enableWordWrapping = like.enableWordWrapping;
            // Auto-sizing is switched off here, or preferred values would follow the auto-sized
            // font, not the style's size.
            _measure.enableAutoSizing = false;
            // Height is unbounded, so with wrapping on the result is the full wrapped height for
            // the given width.
            return _measure.GetPreferredValues(value ?? string.Empty, width, float.PositiveInfinity);
        }
        private static TextMeshProUGUI _measure;

        /// <summary>
        /// While this is off, sets a window title in the game's Norse face with its outlined
        /// material, in the heading colour.
        /// </summary>
        public static void TitleLook(TMP_Text title)
        {
            // While on, titles are dressed by Dress like any other label.
            if (On || title == null) return;
            var game = PrefabManager.Cache.GetPrefab<TMP_FontAsset>("Valheim-Norsebold");
            if (game == null) game = GUIManager.Instance.TMP_Norse;
            if (game == null) return;
            title.font = game;
            var material = PrefabManager.Cache.GetPrefab<Material>("Valheim-Norsebold - Outline");
            // The outline material is used only when it shares the Norse font's atlas. Otherwise
            // the font's own material is used.
            title.fontSharedMaterial = material != null && material.mainTexture == game.material.mainTexture
                ? material : game.material;
            title.color = Heading;
            title.fontStyle = FontStyles.Normal;
        }

        /// <summary>The TMP alignment for a legacy text anchor.</summary>
        public static TextAlignmentOptions Align(TextAnchor anchor)
        {
            switch (anchor)
            {
                case TextAnchor.UpperLeft: return TextAlignmentOptions.TopLeft;
                case TextAnchor.UpperCenter: return TextAlignmentOptions.Top;
                case TextAnchor.UpperRight: return TextAlignmentOptions.TopRight;
                case TextAnchor.MiddleLeft: return TextAlignmentOptions.Left;
                case TextAnchor.MiddleRight: return TextAlignmentOptions.Right;
                case TextAnchor.LowerLeft: return TextAlignmentOptions.BottomLeft;
                case TextAnchor.LowerCenter: return TextAlignmentOptions.Bottom;
                case TextAnchor.LowerRight: return TextAlignmentOptions.BottomRight;
                // MiddleCenter and any other value come back as Center.
                default: return TextAlignmentOptions.Center;
            }
        }

        public static GameObject Window(Transform parent, float width, float height, bool draggable = true)
        {
            return Window(parent, width, height, draggable, new Vector2(0.5f, 0.5f), Vector2.zero);
        }

        /// <summary>
        /// The window itself: the game's wood panel while this is off, else a transparent root
        /// carrying the mod's own window surface. The root only has to receive clicks that
        /// landed nowhere else.
        /// </summary>
        public static GameObject Window(Transform parent, float width, float height, bool draggable, Vector2 anchor, Vector2 position)
        {
            // Off: Jotunn's wood panel, whose anchors both sit at anchor.
            if (!On) return GUIManager.Instance.CreateWoodpanel(parent, anchor, anchor, position, width, height, draggable);

            var root = new GameObject("CaltabexUI Window", typeof(RectTransform), typeof(Image)) { layer = 5 };
            root.transform.SetParent(parent, false);

            var rect = (RectTransform)root.transform;
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = position;

            var image = root.GetComponent<Image>();
            image.sprite = null;
            // Transparent but kept, so the root still takes the clicks that miss its children, as
            // the summary says.
            image.color = new Color(0f, 0f, 0f, 0f);

            CaltabexUiDecor.OwnWindow(root.transform, WindowColour);

            // Jotunn's drag component moves the window by its root.
            if (draggable) root.AddComponent<DragWindowCntrl>();
            return root;
        }

        /// <summary>
        /// A flat inset panel placed behind <paramref name="over"/>, covering the same rect.
        /// Only while this is on.
        /// </summary>
        public static void Inset(Transform parent, RectTransform over)
        {
            if (!On || over == null) return;
            var go = new GameObject("CaltabexUI Inset", typeof(RectTransform), typeof(Image)) { layer = 5 };
            go.transform.SetParent(parent, false);
            // Taking over's index moves over up one place, so the inset is drawn just behind it.
            go.transform.SetSiblingIndex(over.GetSiblingIndex());

            var rect = (RectTransform)go.transform;
            rect.anchorMin = over.anchorMin;
            rect.anchorMax = over.anchorMax;
            rect.pivot = over.pivot;
            rect.offsetMin = over.offsetMin;
            rect.offsetMax = over.offsetMax;

            var image = go.GetComponent<Image>();
            Flat(image, InsetColour);
            image.raycastTarget = false;
        }

        public static void FlatButton(Selectable control, Image image)
        {
            Flat(image, Color.white);
            CaltabexUiDecor.Shade(image, true);
            control.transition = Selectable.Transition.ColorTint;
            control.spriteState = default;
            // Toggles rest on the field colour, and other selectables on the button colour.
            Tint(control, control is UnityEngine.UI.Toggle ? Colours(FieldColour, new Color(0x28 / 255f, 0x1e / 255f, 0x16 / 255f), ButtonDown) : Colours(ButtonColour, ButtonHover, ButtonDown));
        }

        /// <summary>
        /// A tab dressed as a flat button. The game makes the chosen tab not interactable, so its
        /// disabled colour is the lit one.
        /// </summary>
        public static void FlatTab(Selectable control, Image image)
        {
            Flat(image, Color.white);
            CaltabexUiDecor.Shade(image, true);
            control.transition = Selectable.Transition.ColorTint;
            control.spriteState = default;
            var block = Colours(ButtonColour, ButtonHover, ButtonDown);
            block.disabledColor = LitColour;
            Tint(control, block);
        }

        /// <summary>
        /// Takes the tint that FlatTab pushed onto the tab's graphic off again: the game's tab
        /// swaps sprites and would keep it.
        /// </summary>
        public static void UnTab(Selectable control, Image image)
        {
            if (control.targetGraphic != null) control.targetGraphic.canvasRenderer.SetColor(Color.white);
        }

        /// <summary>
        /// A button with a centred label: Jotunn's stock button while this is off, else a
        /// flat shaded one with the game's click sounds.
        /// </summary>
        public static Button Button(string text, Transform parent, float width, float height, float size = 16f)
        {
            GameObject go;
            if (!On)
            {
                go = GUIManager.Instance.CreateButton(string.Empty, parent, Vector2.zero, Vector2.zero, Vector2.zero, width, height);

                // CreateButton builds a legacy Text label; it is removed so only ours remains.
                var stock = go.GetComponentInChildren<UnityEngine.UI.Text>(true);
                // Destroyed at once, not at frame end, so the label lookup in Switch finds ours
                // and not the stock one.
                if (stock != null) UnityEngine.Object.DestroyImmediate(stock.gameObject);
            }
            else
            {
                go = new GameObject("CaltabexUI Button", typeof(RectTransform), typeof(Image), typeof(Button)) { layer = 5 };
                go.transform.SetParent(parent, false);
                ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);

                var image = go.GetComponent<Image>();
                Flat(image, Color.white);
                CaltabexUiDecor.Shade(image, true);
                var button = go.GetComponent<Button>();
                button.targetGraphic = image;
                Tint(button, Colours(ButtonColour, ButtonHover, ButtonDown));

                // A button built from scratch has no ButtonSfx, so it is attached by hand.
                var sound = go.AddComponent<ButtonSfx>();
                if (_sfx == null) _sfx = PrefabManager.Cache.GetPrefab<GameObject>("sfx_gui_button");
                if (_selectSfx == null) _selectSfx = PrefabManager.Cache.GetPrefab<GameObject>("sfx_gui_select");
                sound.m_sfxPrefab = _sfx;
                sound.m_selectSfxPrefab = _selectSfx;
            }

            // No keyboard navigation between controls.
            go.GetComponent<Button>().navigation = new Navigation { mode = Navigation.Mode.None };

            // Bold and in control text while on. While off, in the game's accent and not bold.
            var label = Label(text, go.transform, size, On, On ? ControlText : Accent);
            var rect = label.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(6f, 2f);
            rect.offsetMax = new Vector2(-6f, -2f);
            label.alignment = TextAlignmentOptions.Center;
            return go.GetComponent<Button>();
        }
        private static GameObject _sfx;
        private static GameObject _selectSfx;

        /// <summary>
        /// Re-faces an existing label in place with Oswald, keeping its own font size and
        /// alignment.
        /// </summary>
        public static void Reface(TMP_Text text, FontStyles style)
        {
            Reface(text, style, true);
        }

        public static void Reface(TMP_Text text, FontStyles style, bool capitals)
        {
            // Without capitals the style is taken as given.
            if (!capitals)
            {
                // Does nothing when Oswald cannot be loaded, so the label keeps its current face.
                var latin = Oswald();
                if (latin == null) return;
                text.font = latin;
                text.fontSharedMaterial = latin.material;
                text.fontStyle = style;
                return;
            }

            var font = Oswald();
            if (font == null) return;

            text.font = font;
            text.fontSharedMaterial = font.material;

            // An input field's own text stays as typed, case included.
            var field = text.GetComponentInParent<TMP_InputField>();
            // A label inside an input field, such as its typed text or placeholder, never gets
            // forced capitals.
            text.fontStyle = field != null ? style : style | FontStyles.UpperCase;
        }

        /// <summary>
        /// Sets a field's sprite and colour: the rounded inset while this is on, else the
        /// game's. Only assigns what changed, so it is safe to call every frame.
        /// </summary>
        public static void GroupField(Image field, Sprite gameSprite, Color gameColour)
        {
            if (field == null) return;
            Sprite sprite = On ? Round() : gameSprite;
            Color colour = On ? InsetColour : gameColour;
            // A value is assigned only when it differs, so repeat calls don't dirty the graphic.
            if (field.sprite != sprite) field.sprite = sprite;
            if (field.color != colour) field.color = colour;
        }

        /// <summary>
        /// Dresses a scrollbar's handle flat and tinted.
        /// </summary>
        public static void FlatScrollbar(Scrollbar bar, Image handle)
        {
            Flat(handle, Color.white);
            bar.transition = Selectable.Transition.ColorTint;
            bar.spriteState = default;
            Tint(bar, Colours(HandleColour, ButtonHover, LitColour));
        }

        /// <summary>
        /// Dresses one image by the kind of surface it is.
        /// </summary>
        public static void FlatPicture(Image image, CaltabexUiSkin.Kind kind)
        {
            switch (kind)
            {
                case CaltabexUiSkin.Kind.Panel:
                    Flat(image, WindowColour);
                    // The window sprite replaces the rounded sprite Flat just set, and Flat's
                    // slicing and colour stay.
                    image.sprite = CaltabexUiDecor.WindowSprite();
                    CaltabexUiDecor.Window(image, true, 1f);
                    break;
                case CaltabexUiSkin.Kind.Inset:
                    Flat(image, InsetColour);
                    break;
                case CaltabexUiSkin.Kind.Flap:
                    Flat(image, WindowColour);
                    break;
                case CaltabexUiSkin.Kind.Field:
                    Flat(image, FieldColour);
                    break;
                case CaltabexUiSkin.Kind.Track:
                    Flat(image, new Color(0f, 0f, 0f, 0.28f));
                    break;
                case CaltabexUiSkin.Kind.Shape:
                    image.sprite = Round();
                    image.type = Image.Type.Sliced;
                    image.pixelsPerUnitMultiplier = 1f;
                    break;
                case CaltabexUiSkin.Kind.Frame:
                    image.sprite = Ring();
                    image.type = Image.Type.Sliced;
                    image.pixelsPerUnitMultiplier = 1f;
                    break;
                case CaltabexUiSkin.Kind.Line:
                    image.sprite = null;
                    image.type = Image.Type.Simple;
                    image.color = EdgeColour;
                    break;

                case CaltabexUiSkin.Kind.Chosen:
                    // Alpha is at least 0.6, or higher if the image was already more opaque.
                    Flat(image, new Color(LitColour.r, LitColour.g, LitColour.b, Mathf.Max(image.color.a, 0.6f)));
                    break;

                // Hidden by disabling the image rather than the object, so its own Update
                // still runs.
                case CaltabexUiSkin.Kind.Hide:
                    // Nothing is restored here. Re-enabling is left to whoever switches the look
                    // back.
                    image.enabled = false;
                    break;
            }
        }

        /// <summary>
        /// A flat window or inset panel.
        /// </summary>
        public static void FlatPanel(Image image, bool inset)
        {
            Flat(image, inset ? InsetColour : WindowColour);
        }

        /// <summary>
        /// The stepper's chevron drawn onto a button.
        /// </summary>
        public static void ArrowMark(Transform button, bool up)
        {
            var go = new GameObject("CaltabexUI Arrow", typeof(RectTransform), typeof(Image)) { layer = 5 };
            go.transform.SetParent(button, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(14f, 14f);
            // the chevron is drawn pointing down, so up is the same mark turned over
            if (up) rect.localRotation = Quaternion.Euler(0f, 0f, 180f);
            var image = go.GetComponent<Image>();
            image.sprite = Arrow();
            image.preserveAspect = true;
            image.color = ControlText;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Lights a button in the accent colour, or returns it to the plain button colours.
        /// Only while this is on.
        /// </summary>
        public static void Lit(Button button, bool lit)
        {
            if (!On || button == null) return;
            // While off this returns without a change, so the button keeps whatever colours it
            // has.
            Tint(button, lit ? Colours(LitColour, LitHover, ButtonDown) : Colours(ButtonColour, ButtonHover, ButtonDown));
        }

        /// <summary>
        /// Marks a button as switched on or off: its label in the accent colour, and while
        /// this is on a ring frame around it.
        /// </summary>
        public static void Switch(Button button, bool on)
        {
            if (button == null) return;

            var label = button.GetComponentInChildren<TMP_Text>();
            // The label colour is set in both looks. Only the ring below depends on On.
            if (label != null) label.color = on ? Accent : ControlText;
            if (!On) return;

            var frame = button.transform.Find("CaltabexUI Frame");
            if (frame == null)
            {
                // A ring is created only when one is first needed. Afterwards it is just shown or
                // hidden.
                if (!on) return;            // nothing drawn and nothing wanted - leave the prefab alone
                frame = new GameObject("CaltabexUI Frame", typeof(RectTransform), typeof(Image)) { layer = 5 }.transform;
                frame.SetParent(button.transform, false);
                var rect = (RectTransform)frame;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = rect.offsetMax = Vector2.zero;
                var image = frame.GetComponent<Image>();
                image.sprite = Ring();      // interior untouched, so the button's own fill reads through
                image.type = Image.Type.Sliced;
                image.color = LitColour;
                image.raycastTarget = false;
            }
            // Found by name, so "CaltabexUI Frame" must stay unique among the button's children.
            if (frame.gameObject.activeSelf != on) frame.gameObject.SetActive(on);
        }

        /// <summary>
        /// The background of a list row, alternating by index.
        /// </summary>
        public static Color Stripe(int index)
        {
            if (!On)
            {
                // Checking != 0, not == 1, keeps negative odd indexes odd, since -1 % 2 is -1 in
                // C#.
                bool odd = index % 2 != 0;
                return odd ? new Color(0f, 0f, 0f, 0.12f) : new Color(1f, 1f, 1f, 0.035f);
            }
            return index % 2 != 0 ? new Color(0f, 0f, 0f, 0.14f) : new Color(0.36f, 0.26f, 0.18f, 0.28f);
        }

        /// <summary>
        /// The colour of a note line, with its own tone for one that waits for an admin.
        /// </summary>
        public static Color Note(bool waitsForAdmin)
        {
            if (!On)
            {
                if (waitsForAdmin) return new Color(0.9f, 0.8f, 0.55f);
                return new Color(0.75f, 0.85f, 0.7f);
            }
            if (!waitsForAdmin) return Hint;
            return Rgb(232, 196, 130);
        }

        /// <summary>The sprites TMP_DefaultControls builds its controls from.</summary>
        private static TMP_DefaultControls.Resources Resources()
        {
            // One sliced sprite covers every part. While on, dropdown and checkmark are null
            // because the caret is replaced and the item tick hidden below.
            var sliced = On ? Round() : GUIManager.Instance.GetSprite("text_field");
            return new TMP_DefaultControls.Resources
            {
                standard = sliced,
                background = sliced,
                inputField = sliced,
                dropdown = On ? null : GUIManager.Instance.GetSprite("map_marker"),
                checkmark = On ? null : GUIManager.Instance.GetSprite("checkbox_marker"),
                knob = sliced,
                mask = sliced
            };
        }

        public static TMP_InputField Input(Transform parent, TMP_InputField.ContentType type, string placeholder,
                                           float size, float width, float height)
        {
            // The default face is swapped only for the duration of the build, and the finally
            // restores it even if creation throws.
            var previous = SwapDefault(Font);
            GameObject go;
            try
            {
                go = TMP_DefaultControls.CreateInputField(Resources());
            }
            finally
            {
                SwapDefault(previous);
            }
            go.layer = 5;
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);

            var input = go.GetComponent<TMP_InputField>();
            input.contentType = type;

            var field = go.GetComponent<Image>();
            if (On)
            {
                // The on look replaces the field sprite. The off look keeps the game's text field
                // sprite and only resets tint and slicing.
                Flat(field, FieldColour);
            }
            else if (field != null)
            {
                field.color = Color.white;
                field.type = Image.Type.Sliced;
            }

            if (input.textComponent != null)
            {
                // Typed text stays as typed (no capitals).
                Dress(input.textComponent, size, false, On ? ControlText : Color.white, capitals: false, body: true);
                input.textComponent.alignment = TextAlignmentOptions.Left;
                input.textComponent.enableWordWrapping = false;
            }
            var holder = input.placeholder as TMP_Text;
            if (holder != null)
            {
                Dress(holder, size, false, On ? Muted : Color.grey, capitals: false, body: true);
                holder.text = placeholder ?? string.Empty;
                holder.alignment = TextAlignmentOptions.Left;
                holder.enableWordWrapping = false;
                // Added after Dress, since Dress replaces fontStyle entirely.
                holder.fontStyle |= FontStyles.Italic;
            }

            input.caretColor = On ? ControlText : Color.white;
            input.selectionColor = On
                ? new Color(LitColour.r, LitColour.g, LitColour.b, 0.45f)
                : new Color(1f, 0.68f, 0.1f, 0.4f);
            input.navigation = new Navigation { mode = Navigation.Mode.None };
            return input;
        }

        public static TMP_Dropdown Dropdown(Transform parent, float size, float width, float height)
        {
            var previous = SwapDefault(Font);
            GameObject go;
            try
            {
                go = TMP_DefaultControls.CreateDropdown(Resources());
            }
            finally
            {
                SwapDefault(previous);
            }
            go.layer = 5;
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);

            var dropdown = go.GetComponent<TMP_Dropdown>();
            // Removes the sample options TMP_DefaultControls puts in, so callers start empty.
            dropdown.ClearOptions();
            dropdown.navigation = new Navigation { mode = Navigation.Mode.None };

            // Covers the inactive template too, so the list it opens is also on the UI layer.
            foreach (var child in go.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = 5;

            if (dropdown.captionText != null)
            {
                Dress(dropdown.captionText, size, false, On ? ControlText : Color.white, capitals: true, body: true);
                dropdown.captionText.alignment = TextAlignmentOptions.Left;
                dropdown.captionText.enableWordWrapping = false;
                dropdown.captionText.overflowMode = TextOverflowModes.Overflow;
            }
            if (dropdown.itemText != null)
            {
                Dress(dropdown.itemText, size, false, On ? ControlText : Color.white, capitals: true, body: true);
                dropdown.itemText.enableWordWrapping = false;
            }

            var frame = go.GetComponent<Image>();
            var handle = go.transform.Find("Arrow");
            var caret = handle != null ? handle.GetComponent<Image>() : null;
            var panel = dropdown.template != null ? dropdown.template.GetComponent<Image>() : null;

            // Item/Item Background/Item Checkmark inside the template.
            var row = dropdown.template != null ? dropdown.template.Find("Viewport/Content/Item") : null;
            var rowToggle = row != null ? row.GetComponent<Toggle>() : null;
            var rowFill = row != null ? row.Find("Item Background")?.GetComponent<Image>() : null;
            var rowMark = row != null ? row.Find("Item Checkmark")?.GetComponent<Image>() : null;

            if (On)
            {
                Flat(frame, FieldColour);
                if (dropdown.template != null) Flat(panel, InsetColour);
                if (caret != null)
                {
                    caret.sprite = Arrow();
                    caret.type = Image.Type.Simple;
                    caret.preserveAspect = true;
                    caret.color = ControlText;

                    ((RectTransform)handle).sizeDelta = new Vector2(14f, 14f);
                }
                if (rowFill != null) Flat(rowFill, Color.white);

                if (rowToggle != null)
                {
                    var rowColours = Colours(InsetColour, ButtonHover, ButtonDown);
                    // The selected state takes the lit colour, so the current item stands out in
                    // the open list.
                    rowColours.selectedColor = LitColour;
                    Tint(rowToggle, rowColours);
                }
                // The tick is hidden, and only the row colour marks the chosen item.
                if (rowMark != null) rowMark.enabled = false;
                if (dropdown.template != null) ScrollbarLook(dropdown.template.GetComponentInChildren<Scrollbar>(true));
            }
            else
            {
                if (frame != null) frame.type = Image.Type.Sliced;

                if (caret != null)
                {
                    // The off look turns the caret sprite over and enlarges it to 25px.
                    handle.localRotation = Quaternion.Euler(0f, 0f, 180f);
                    ((RectTransform)handle).sizeDelta = new Vector2(25f, 25f);
                    caret.color = Color.white;
                }
                if (panel != null)
                {
                    panel.sprite = GUIManager.Instance.GetSprite("button_small");
                    panel.type = Image.Type.Sliced;
                    panel.color = Color.white;
                }
                if (rowToggle != null) Tint(rowToggle, GUIManager.Instance.ValheimToggleColorBlock);
                // Off: no row fill, only the game's toggle tints and the tick.
                if (rowFill != null) rowFill.enabled = false;
                if (rowMark != null)
                {
                    rowMark.color = Color.white;
                    rowMark.type = Image.Type.Simple;
                }
                if (dropdown.template != null) GUIManager.Instance.ApplyScrollRectStyle(dropdown.template.GetComponent<ScrollRect>());
            }

            if (dropdown.captionText != null)
            {
                var captionRect = dropdown.captionText.rectTransform;
                // The caption always starts 10px in from the left, and its vertical offset is
                // kept.
                captionRect.offsetMin = new Vector2(10f, captionRect.offsetMin.y);
            }

            return dropdown;
        }

        public static Slider Slider(Transform parent)
        {
            var go = DefaultControls.CreateSlider(GUIManager.Instance.ValheimControlResources);
            go.transform.SetParent(parent, false);
            go.layer = 5;

            var slider = go.GetComponent<Slider>();
            slider.navigation = new Navigation { mode = Navigation.Mode.None };
            if (!On)
            {
                // Off: Jotunn's slider style with a 22x24 handle, and none of the flat sizing
                // below.
                GUIManager.Instance.ApplySliderStyle(slider, new Vector2(22f, 24f));
                return slider;
            }

            var track = go.transform.Find("Background")?.GetComponent<Image>();
            Flat(track, FieldColour);
            if (track != null)
            {
                var rect = track.rectTransform;
                rect.anchorMin = new Vector2(0f, 0.5f);
                rect.anchorMax = new Vector2(1f, 0.5f);
                // The track is an 8px bar centred vertically across the full width.
                rect.sizeDelta = new Vector2(0f, 8f);
            }
            if (slider.fillRect != null)
            {
                Flat(slider.fillRect.GetComponent<Image>(), LitColour);
                var rect = (RectTransform)slider.fillRect.parent;
                rect.anchorMin = new Vector2(0f, 0.5f);
                rect.anchorMax = new Vector2(1f, 0.5f);
                // The fill area is also 8px high, but 10px narrower than the slider.
                rect.sizeDelta = new Vector2(-10f, 8f);
            }
            if (slider.handleRect != null)
            {
                var handle = slider.handleRect.GetComponent<Image>();
                Flat(handle, Color.white);
                // A 14px-wide handle. Height 0 with the area anchored to the full rect makes it as
                // tall as the slider.
                slider.handleRect.sizeDelta = new Vector2(14f, 0f);
                var area = (RectTransform)slider.handleRect.parent;
                area.anchorMin = new Vector2(0f, 0f);
                area.anchorMax = new Vector2(1f, 1f);
                // The handle becomes the tint target, so hover and press colour the knob.
                slider.targetGraphic = handle;
                Tint(slider, Colours(new Color32(0xee, 0xe4, 0xd2, 0xff), Color.white, new Color32(0xd6, 0xc8, 0xb4, 0xff)));
            }
            return slider;
        }

        public static GameObject ScrollView(Transform parent, float width, float height)
        {
            // A vertical scroll view only, with a 10px bar and 5px handle, using Jotunn's handle
            // colours while off.
            var view = GUIManager.Instance.CreateScrollView(parent, false, true, 10f, 5f,
                GUIManager.Instance.ValheimScrollbarHandleColorBlock,
                new Color(0f, 0f, 0f, 0.35f), width, height);

            var scroll = view.GetComponentInChildren<ScrollRect>(true);
            if (On && scroll != null)
            {
                foreach (var image in view.GetComponentsInChildren<Image>(true))
                {
                    // the scrollbar is dressed separately below
                    if (image.GetComponentInParent<Scrollbar>() != null) continue;
                    if (image.GetComponent<Mask>() != null)
                    {
                        // Nearly invisible rather than removed, so the mask still clips.
                        image.color = new Color(1f, 1f, 1f, 0.004f);
                        image.sprite = null;
                    }
                    else
                    {
                        // Every other background image is cleared to fully transparent, but stays
                        // in place.
                        image.sprite = null;
                        image.color = new Color(0f, 0f, 0f, 0f);
                    }
                }
                ScrollbarLook(scroll.verticalScrollbar);
            }
            return view;
        }

        /// <summary>
        /// Strips an existing scroll view's stock art and repaints its bars flat, the same
        /// dressing <see cref="ScrollView"/> gives views built fresh.
        /// </summary>
        public static void ScrollLook(ScrollRect view)
        {
            if (view == null) return;
            if (!On)
            {
                GUIManager.Instance.ApplyScrollRectStyle(view);
                return;
            }

            foreach (var image in view.GetComponentsInChildren<Image>(true))
            {
                // the scrollbars are dressed separately below
                if (image.GetComponentInParent<Scrollbar>() != null) continue;
                if (image.GetComponent<Mask>() != null)
                {
                    // Nearly invisible rather than removed, so the mask still clips.
                    image.color = new Color(1f, 1f, 1f, 0.004f);
                    image.sprite = null;
                }
                else
                {
                    image.sprite = null;
                    image.color = new Color(0f, 0f, 0f, 0f);
                }
            }
            // Both bars are dressed here. ScrollView only dresses the vertical one, because it
            // builds no horizontal bar.
            ScrollbarLook(view.verticalScrollbar);
            ScrollbarLook(view.horizontalScrollbar);
        }

        /// <summary>
        /// Jotunn's own toggle, dressed flat while this is on.
        /// </summary>
        public static Toggle Toggle(Transform parent, float size)
        {
            var toggle = GUIManager.Instance.CreateToggle(parent, size, size).GetComponent<Toggle>();
            // Off, or if Jotunn's toggle lacks a Toggle, it is returned undressed.
            if (!On || toggle == null) return toggle;

            var box = toggle.targetGraphic as Image;
            if (box != null)
            {
                Flat(box, Color.white);
                Tint(toggle, Colours(FieldColour, new Color(0x28 / 255f, 0x1e / 255f, 0x16 / 255f), ButtonDown));   // a tick shows ON, so rest needs no fill
            }

            var mark = toggle.graphic as Image;
            if (mark != null)
            {
                Flat(mark, LitColour);
                var rect = mark.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                // The mark is inset 5px on each side, a filled square inside the box.
                rect.offsetMin = new Vector2(5f, 5f);
                rect.offsetMax = new Vector2(-5f, -5f);
            }
            return toggle;
        }

        /// <summary>Repaints one bar's track and handle flat.</summary>
        private static void ScrollbarLook(Scrollbar bar)
        {
            if (bar == null) return;

            var track = bar.GetComponent<Image>();
            if (track != null)
            {
                Flat(track, new Color(0f, 0f, 0f, 0.28f));
                // Kept as a raycast target, so clicks on the empty track still reach the
                // scrollbar.
                track.raycastTarget = true;
            }

            if (bar.handleRect != null)
            {
                var handle = bar.handleRect.GetComponent<Image>();
                Flat(handle, Color.white);
                bar.targetGraphic = handle;

                // Pressing the handle lights it in the accent colour.
                Tint(bar, Colours(HandleColour, ButtonHover, LitColour));
            }
        }
    }
}
