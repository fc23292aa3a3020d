// Stand-in for TextMesh Pro (TMPro): text components keep their text and settings and measure it
// simply (half the font size per character); input fields take typed text; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH = 4117, SDFAA = 4165, SDFAA_HINTED = 4169 }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    [Serializable]
    public struct TMP_FontWeightPair
    {
        public TMP_FontAsset regularTypeface;
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
        public Texture2D atlasTexture;
        public int atlasWidth, atlasHeight, atlasPadding;
        public float normalStyle, boldStyle = 0.75f;
        public string m_sourcePath;
        public TMP_FontWeightPair[] fontWeightTable = new TMP_FontWeightPair[10];
        public List<TMP_FontAsset> fallbackFontAssetTable;
        public readonly HashSet<char> m_characters = new();

        /// <summary>A dynamic font asset over a font file; null when the file is missing.</summary>
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
                                                    GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            // This stub ignores faceIndex, samplingPointSize and renderMode and fails only when
            // the file is missing, unlike TextMesh Pro, which loads the face through its font
            // engine using those arguments and also returns null when that load fails.
            if (string.IsNullOrEmpty(fontFilePath) || !File.Exists(fontFilePath)) return null;
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = Path.GetFileNameWithoutExtension(fontFilePath);
            font.m_sourcePath = fontFilePath;
            font.atlasPadding = atlasPadding;
            font.atlasWidth = atlasWidth;
            font.atlasHeight = atlasHeight;
            font.atlasTexture = new Texture2D(atlasWidth, atlasHeight);
            font.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
            return font;
        }

        /// <summary>A dynamic font can add every character.</summary>
        public bool TryAddCharacters(string characters, out string missingCharacters)
        {
            // This stub accepts every character and never reports any missing, unlike TextMesh
            // Pro, which returns false and lists in missingCharacters those the font has no glyph
            // for.
            missingCharacters = string.Empty;
            if (characters == null) return false;
            foreach (char c in characters) m_characters.Add(c);
            return true;
        }
    }

    public class TMP_Settings : ScriptableObject
    {
        static TMP_Settings s_instance;
        public TMP_FontAsset m_defaultFontAsset;

        /// <summary>
        /// This stub creates an empty settings object on first use, so defaultFontAsset stays null
        /// until code assigns it, unlike TextMesh Pro, which loads its settings asset from
        /// Resources.
        /// </summary>
        public static TMP_Settings instance => s_instance != null ? s_instance : s_instance = ScriptableObject.CreateInstance<TMP_Settings>();
        public static TMP_FontAsset defaultFontAsset { get => instance.m_defaultFontAsset; set => instance.m_defaultFontAsset = value; }
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_MainTex = Shader.PropertyToID("_MainTex");
        public static readonly int ID_TextureWidth = Shader.PropertyToID("_TextureWidth");
        public static readonly int ID_TextureHeight = Shader.PropertyToID("_TextureHeight");
        public static readonly int ID_GradientScale = Shader.PropertyToID("_GradientScale");
        public static readonly int ID_WeightNormal = Shader.PropertyToID("_WeightNormal");
        public static readonly int ID_WeightBold = Shader.PropertyToID("_WeightBold");
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static readonly int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public const string Keyword_Outline = "OUTLINE_ON";
    }

    public class TMP_Text : MaskableGraphic, ILayoutElement
    {
        public string m_text = string.Empty;
        public TMP_FontAsset m_fontAsset;
        public Material m_sharedMaterial;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing, richText = true;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public Vector4 margin;
        public float lineSpacing, characterSpacing, wordSpacing, outlineWidth;
        public Color32 outlineColor = new Color32(0, 0, 0, 255);

        public virtual string text { get => m_text; set => m_text = value ?? string.Empty; }
        public void SetText(string sourceText) => text = sourceText;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set { m_fontAsset = value; m_sharedMaterial = value != null ? value.material : null; }
        }

        public Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : font != null ? font.material : null;
            set => m_sharedMaterial = value;
        }

        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        protected virtual void Awake()
        {
            if (m_fontAsset == null) font = TMP_Settings.defaultFontAsset;
        }

        /// <summary>The text as shown: rich text tags removed, capitals applied.</summary>
        string Shown(string value)
        {
            value ??= string.Empty;
            // This stub strips anything between angle brackets, known tag or not, unlike TextMesh
            // Pro, which leaves unrecognized tags visible as text.
            if (richText) value = Regex.Replace(value, "<[^<>]*>", "");
            if ((fontStyle & FontStyles.UpperCase) != 0) value = value.ToUpperInvariant();
            else if ((fontStyle & FontStyles.LowerCase) != 0) value = value.ToLowerInvariant();
            return value;
        }

        /// <summary>Each character is half the font size wide and a line 1.2 font sizes high;
        /// lines wrap at the width when wrapping is on.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            // Wrapping here splits by character count, not at words, and wordSpacing, bold and
            // auto sizing are ignored. For example, with fontSize 36 and no spacing, a
            // 20-character line is 360 wide; in an inner width of 100 it counts as ceil(3.6) = 4
            // lines, or 4 × 43.2 = 172.8 high.
            float charWidth = fontSize * (0.5f + characterSpacing / 100f), lineHeight = fontSize * (1.2f + lineSpacing / 100f);
            float inner = width - margin.x - margin.z, widest = 0f;
            int lines = 0;
            foreach (var line in Shown(text).Split('\n'))
            {
                float w = line.Length * charWidth;
                int n = 1;
                if (enableWordWrapping && !float.IsInfinity(inner) && inner > 0f && w > inner)
                {
                    n = Mathf.CeilToInt(w / inner);
                    w = inner;
                }
                widest = Mathf.Max(widest, w);
                lines += n;
            }
            return new Vector2(widest + margin.x + margin.z, lines * lineHeight + margin.y + margin.w);
        }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues() => GetPreferredValues(m_text);

        public float preferredWidth => GetPreferredValues(m_text).x;
        public float preferredHeight => GetPreferredValues(m_text, rectTransform != null ? rectTransform.rect.width : float.PositiveInfinity, float.PositiveInfinity).y;
        public float minWidth => 0f;
        public float minHeight => 0f;
        public float flexibleWidth => -1f;
        public float flexibleHeight => -1f;
        public int layoutPriority => 0;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent(), onSubmit = new SubmitEvent();
        public TMP_Text textComponent;
        public Graphic placeholder;
        public ContentType contentType;
        public int characterLimit;
        public bool readOnly, m_focused;
        public Color caretColor = new Color(0.2f, 0.2f, 0.2f, 1f), selectionColor = new Color(0.66f, 0.8f, 1f, 0.75f);
        public string m_Text = string.Empty, m_OriginalText = string.Empty;

        public string text { get => m_Text; set => Set(value, true); }
        public bool isFocused => m_focused && IsActive();
        public void SetTextWithoutNotify(string input) => Set(input, false);

        void Set(string value, bool send)
        {
            value ??= string.Empty;
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
            if (send) onValueChanged.Invoke(value);
        }

        /// <summary>Whether a typed character fits the content type at the end of the text.</summary>
        bool Accepts(char c)
        {
            switch (contentType)
            {
                case ContentType.IntegerNumber: case ContentType.Pin: return char.IsDigit(c) || (c == '-' && m_Text.Length == 0 && contentType == ContentType.IntegerNumber);
                case ContentType.DecimalNumber: return char.IsDigit(c) || (c == '-' && m_Text.Length == 0) || ((c == '.' || c == ',') && m_Text.IndexOfAny(new[] { '.', ',' }) < 0);
                case ContentType.Alphanumeric: return char.IsLetterOrDigit(c);
                case ContentType.Name: return char.IsLetter(c) || c == ' ' || c == '\'' || c == '-';
                default: return !char.IsControl(c);
            }
        }

        public void ActivateInputField()
        {
            if (m_focused || !IsActive()) return;
            m_focused = true;
            m_OriginalText = m_Text;
            var events = EventSystem.current;
            if (events != null && events.currentSelectedGameObject != gameObject) events.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_focused) return;
            m_focused = false;
            onEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        public virtual void OnSubmit(BaseEventData eventData) => ActivateInputField();

        /// <summary>Takes this frame's typed text and editing keys while focused.</summary>
        void LateUpdate()
        {
            if (!isFocused) return;
            if (StandIn.Keys.IsDown(KeyCode.Escape)) { Set(m_OriginalText, true); DeactivateInputField(); return; }
            if (readOnly) return;
            var sb = new StringBuilder(m_Text);
            // This stub only appends typed characters at the end and Backspace removes only the
            // last one, unlike TextMesh Pro, which edits at a caret with selection, paste and
            // arrow keys.
            foreach (char c in StandIn.Keys.Typed)
                if (Accepts(c) && (characterLimit <= 0 || sb.Length < characterLimit)) sb.Append(c);
            if (StandIn.Keys.IsDown(KeyCode.Backspace) && sb.Length > 0) sb.Length--;
            Set(sb.ToString(), true);
            if (StandIn.Keys.IsDown(KeyCode.Return) || StandIn.Keys.IsDown(KeyCode.KeypadEnter))
            {
                onSubmit.Invoke(m_Text);
                DeactivateInputField();
            }
        }
    }

    /// <summary>
    /// This stub has no Show, Hide or click handling, so the template list never opens, unlike
    /// TextMesh Pro, which opens it when the dropdown is clicked or submitted.
    /// </summary>
    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public string text;
            public Sprite image;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }

        public class DropdownEvent : UnityEvent<int> { }
        public DropdownEvent onValueChanged = new DropdownEvent();
        public List<OptionData> options = new();
        public TMP_Text captionText, itemText;
        public RectTransform template;
        public int m_Value;

        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int input, bool send)
        {
            int v = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
            if (v == m_Value) return;
            m_Value = v;
            RefreshShownValue();
            if (send) onValueChanged.Invoke(v);
        }

        public void RefreshShownValue()
        {
            var option = m_Value >= 0 && m_Value < options.Count ? options[m_Value] : null;
            if (captionText != null) captionText.text = option?.text ?? string.Empty;
        }

        public void AddOptions(List<string> names)
        {
            foreach (var n in names) options.Add(new OptionData(n));
            RefreshShownValue();
        }

        public void AddOptions(List<OptionData> list)
        {
            options.AddRange(list);
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }
    }

    /// <summary>Builds the TMP controls as plain GameObjects, laid out as TextMesh Pro lays them out.</summary>
    public static class TMP_DefaultControls
    {
        public struct Resources
        {
            public Sprite standard, background, inputField, knob, checkmark, dropdown, mask;
        }

        static TextMeshProUGUI Label(string name, Transform parent, string value, float size)
        {
            var go = DefaultControls.Part(name, parent, typeof(TextMeshProUGUI));
            var t = go.GetComponent<TextMeshProUGUI>();
            t.text = value;
            t.fontSize = size;
            t.color = new Color(0.196f, 0.196f, 0.196f, 1f);
            DefaultControls.Stretch(go);
            return t;
        }

        public static GameObject CreateInputField(Resources resources)
        {
            var root = DefaultControls.Part("InputField (TMP)", null, typeof(Image), typeof(TMP_InputField));
            ((RectTransform)root.transform).sizeDelta = new Vector2(160f, 30f);
            var image = DefaultControls.Sliced(root, resources.inputField);
            var area = DefaultControls.Part("Text Area", root.transform, typeof(RectMask2D));
            var areaRect = DefaultControls.Stretch(area);
            areaRect.offsetMin = new Vector2(10f, 6f);
            areaRect.offsetMax = new Vector2(-10f, -7f);
            var placeholder = Label("Placeholder", area.transform, "Enter text...", 14f);
            placeholder.fontStyle = FontStyles.Italic;
            placeholder.color = new Color(0.196f, 0.196f, 0.196f, 0.5f);
            var text = Label("Text", area.transform, string.Empty, 14f);
            var input = root.GetComponent<TMP_InputField>();
            input.targetGraphic = image;
            input.textComponent = text;
            input.placeholder = placeholder;
            return root;
        }

        public static GameObject CreateDropdown(Resources resources)
        {
            var root = DefaultControls.Part("Dropdown", null, typeof(Image), typeof(TMP_Dropdown));
            ((RectTransform)root.transform).sizeDelta = new Vector2(160f, 30f);
            var image = DefaultControls.Sliced(root, resources.standard);
            var label = Label("Label", root.transform, string.Empty, 14f);
            label.rectTransform.offsetMin = new Vector2(10f, 6f);
            label.rectTransform.offsetMax = new Vector2(-25f, -7f);
            label.alignment = TextAlignmentOptions.Left;
            var arrow = DefaultControls.Part("Arrow", root.transform, typeof(Image));
            arrow.GetComponent<Image>().sprite = resources.dropdown;
            var arrowRect = (RectTransform)arrow.transform;
            arrowRect.anchorMin = arrowRect.anchorMax = new Vector2(1f, 0.5f);
            arrowRect.sizeDelta = new Vector2(20f, 20f);
            arrowRect.anchoredPosition = new Vector2(-15f, 0f);

            var template = DefaultControls.Part("Template", root.transform, typeof(Image), typeof(ScrollRect));
            DefaultControls.Sliced(template, resources.standard);
            var templateRect = (RectTransform)template.transform;
            templateRect.anchorMin = Vector2.zero;
            templateRect.anchorMax = new Vector2(1f, 0f);
            templateRect.pivot = new Vector2(0.5f, 1f);
            templateRect.anchoredPosition = new Vector2(0f, 2f);
            templateRect.sizeDelta = new Vector2(0f, 150f);
            var viewport = DefaultControls.Part("Viewport", template.transform, typeof(Image), typeof(Mask));
            DefaultControls.Sliced(viewport, resources.mask);
            viewport.GetComponent<Mask>().showMaskGraphic = false;
            var viewportRect = DefaultControls.Stretch(viewport);
            viewportRect.sizeDelta = new Vector2(-18f, 0f);
            viewportRect.pivot = new Vector2(0f, 1f);
            var content = DefaultControls.Part("Content", viewport.transform);
            var contentRect = (RectTransform)content.transform;
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = Vector2.one;
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.sizeDelta = new Vector2(0f, 28f);
            var item = DefaultControls.Part("Item", content.transform, typeof(Toggle));
            var itemRect = (RectTransform)item.transform;
            itemRect.anchorMin = new Vector2(0f, 0.5f);
            itemRect.anchorMax = new Vector2(1f, 0.5f);
            itemRect.sizeDelta = new Vector2(0f, 20f);
            var itemBackground = DefaultControls.Part("Item Background", item.transform, typeof(Image));
            DefaultControls.Stretch(itemBackground);
            var check = DefaultControls.Part("Item Checkmark", item.transform, typeof(Image));
            check.GetComponent<Image>().sprite = resources.checkmark;
            var checkRect = (RectTransform)check.transform;
            checkRect.anchorMin = checkRect.anchorMax = new Vector2(0f, 0.5f);
            checkRect.sizeDelta = new Vector2(20f, 20f);
            checkRect.anchoredPosition = new Vector2(10f, 0f);
            var itemLabel = Label("Item Label", item.transform, "Option A", 14f);
            itemLabel.rectTransform.offsetMin = new Vector2(20f, 1f);
            itemLabel.rectTransform.offsetMax = new Vector2(-10f, -2f);
            var toggle = item.GetComponent<Toggle>();
            toggle.targetGraphic = itemBackground.GetComponent<Image>();
            toggle.graphic = check.GetComponent<Image>();
            toggle.isOn = true;
            var bar = DefaultControls.VerticalScrollbar("Scrollbar", template.transform,
                new DefaultControls.Resources { background = resources.background, knob = resources.knob });
            var scroll = template.GetComponent<ScrollRect>();
            scroll.content = contentRect;
            scroll.viewport = viewportRect;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.verticalScrollbar = bar;
            template.SetActive(false);

            var dropdown = root.GetComponent<TMP_Dropdown>();
            dropdown.targetGraphic = image;
            dropdown.template = templateRect;
            dropdown.captionText = label;
            dropdown.itemText = itemLabel;
            dropdown.AddOptions(new List<string> { "Option A", "Option B", "Option C" });
            return root;
        }
    }
}
