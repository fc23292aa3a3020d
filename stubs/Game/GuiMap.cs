// Stand-in for the game's minimap and map pins, the menus, text input, chat and console, popups and the small UI helpers (global namespace).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using StandIn;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }
    public enum MapMode { None, Small, Large }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public class PinNameData
    {
        public PinNameData(PinData pin) { ParentPin = pin; }
        public PinData ParentPin { get; }
        public TMP_Text PinNameText { get; set; }
        public GameObject PinNameGameObject { get; set; }
        public RectTransform PinNameRectTransform { get; set; }
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;
    public GameObject m_smallRoot, m_largeRoot;
    public RawImage m_mapImageSmall, m_mapImageLarge;
    public RectTransform m_pinRootSmall, m_pinRootLarge;
    public TMP_Text m_biomeNameSmall, m_biomeNameLarge;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public List<PinData> m_pins = new List<PinData>();
    public MapMode m_mode = MapMode.None;
    public float m_pinSizeSmall = 32f, m_pinSizeLarge = 48f, m_removeRadius = 128f, m_largeZoom = 0.1f, m_smallZoom = 0.01f;
    public Vector3 m_mapCenter;
    public bool m_pinUpdateRequired, m_wasFocused;

    public float PinInteractRadius => m_removeRadius * m_largeZoom * 2f;

    public void Awake()
    {
        instance = this;
        if (m_smallRoot != null) return;
        m_smallRoot = GuiMake.Rect("small", transform, typeof(Image)).gameObject;
        m_mapImageSmall = GuiMake.Rect("map", m_smallRoot.transform, typeof(RawImage)).GetComponent<RawImage>();
        m_pinRootSmall = GuiMake.Rect("pin_root", m_mapImageSmall.transform);
        m_biomeNameSmall = GuiMake.Text("biome", m_smallRoot.transform, "");
        // The large map covers the whole screen.
        m_largeRoot = GuiMake.Rect("large", transform, typeof(Image)).gameObject;
        foreach (RectTransform full in new[] { transform as RectTransform, (RectTransform)m_largeRoot.transform })
            if (full != null)
            {
                full.anchorMin = Vector2.zero;
                full.anchorMax = Vector2.one;
                full.offsetMin = full.offsetMax = Vector2.zero;
            }
        m_mapImageLarge = GuiMake.Rect("map", m_largeRoot.transform, typeof(RawImage)).GetComponent<RawImage>();
        m_pinRootLarge = GuiMake.Rect("pin_root", m_mapImageLarge.transform);
        m_biomeNameLarge = GuiMake.Text("biome", m_largeRoot.transform, "");
        foreach (PinType type in Enum.GetValues(typeof(PinType)))
            m_icons.Add(new SpriteData { m_name = type, m_icon = Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f)) });
        m_largeRoot.SetActive(false);
    }

    public void Start() { SetMapMode(MapMode.Small); }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public static bool InTextInput() => instance != null && instance.m_mode == MapMode.Large && instance.m_wasFocused;

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        bool takeInput = !InventoryGui.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible() && !InTextInput();
        if (takeInput && ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large && !InTextInput() && ZInput.GetKeyDown(KeyCode.Escape))
        {
            ZInput.ResetButtonStatus("Menu");
            SetMapMode(MapMode.Small);
        }
        UpdateMap(player, Time.deltaTime, takeInput);
        UpdatePins();
    }

    public void UpdateMap(Player player, float dt, bool takeInput)
    {
        if (m_mode != MapMode.Large) m_mapCenter = player.transform.position;
        if (!takeInput || m_mode != MapMode.Large) return;
        if (ZInput.GetMouseButtonDown(0)) OnMapLeftClick();
        if (ZInput.GetMouseButtonDown(1)) OnMapRightClick();
    }

    public void SetMapMode(MapMode mode)
    {
        if (mode == m_mode) return;
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_pinUpdateRequired = true;
    }

    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        m_mapCenter = point;
    }

    public Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        return new Vector3(m_mapCenter.x + (mousePos.x - Screen.width * 0.5f) * m_largeZoom, 0f, m_mapCenter.z + (mousePos.y - Screen.height * 0.5f) * m_largeZoom);
    }

    public void OnMapLeftClick()
    {
        PinData pin = GetClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), PinInteractRadius);
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    public void OnMapRightClick()
    {
        PinData pin = GetClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), PinInteractRadius);
        if (pin != null && pin.m_save) RemovePin(pin);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        PinData pin = new PinData { m_type = type, m_name = name, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        SpriteData sprite = m_icons.Find(x => x.m_name == type);
        pin.m_icon = sprite != null ? sprite.m_icon : null;
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    public void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        pin.m_NamePinData = null;
    }

    public PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        PinData best = null;
        float bestDistance = radius;
        // Only the player's own (saved) pins answer to a click.
        foreach (PinData pin in m_pins)
        {
            if (!pin.m_save || mustBeVisible && (pin.m_uiElement == null || !pin.m_uiElement.gameObject.activeInHierarchy)) continue;
            float distance = Utils.DistanceXZ(pos, pin.m_pos);
            if (distance < bestDistance)
            {
                best = pin;
                bestDistance = distance;
            }
        }
        return best;
    }

    public void UpdatePins()
    {
        RectTransform root = m_mode == MapMode.Large ? m_pinRootLarge : m_pinRootSmall;
        float size = m_mode == MapMode.Large ? m_pinSizeLarge : m_pinSizeSmall;
        foreach (PinData pin in m_pins)
        {
            if (m_mode == MapMode.None)
            {
                DestroyPinMarker(pin);
                continue;
            }
            if (pin.m_uiElement == null || pin.m_uiElement.parent != root)
            {
                DestroyPinMarker(pin);
                pin.m_uiElement = GuiMake.Rect("pin", root, typeof(Image));
                pin.m_iconElement = pin.m_uiElement.GetComponent<Image>();
                TMP_Text text = GuiMake.Text("Name", pin.m_uiElement, pin.m_name);
                pin.m_NamePinData = new PinNameData(pin) { PinNameText = text, PinNameGameObject = text.gameObject, PinNameRectTransform = text.rectTransform };
            }
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.color = pin.m_checked ? new Color(0.5f, 0.5f, 0.5f, 0.8f) : Color.white;
            pin.m_uiElement.sizeDelta = new Vector2(size, size);
            pin.m_uiElement.anchoredPosition = new Vector2((pin.m_pos.x - m_mapCenter.x) / (m_mode == MapMode.Large ? m_largeZoom : m_smallZoom * 100f), (pin.m_pos.z - m_mapCenter.z) / (m_mode == MapMode.Large ? m_largeZoom : m_smallZoom * 100f));
            pin.m_NamePinData.PinNameText.text = pin.m_name;
            pin.m_NamePinData.PinNameGameObject.SetActive(m_mode == MapMode.Large && !string.IsNullOrEmpty(pin.m_name));
        }
        m_pinUpdateRequired = false;
    }

    /// <summary>
    /// In this stub oldMapData is ignored and only the saved pins (owner, name, position, type,
    /// checked flag) are packed. The game's shared map data also carries the explored map, merged
    /// with what oldMapData already holds.
    /// </summary>
    public byte[] GetSharedMapData(byte[] oldMapData)
    {
        ZPackage package = new ZPackage();
        List<PinData> saved = m_pins.FindAll(x => x.m_save);
        package.Write(saved.Count);
        foreach (PinData pin in saved)
        {
            package.Write(pin.m_ownerID);
            package.Write(pin.m_name);
            package.Write(pin.m_pos);
            package.Write((int)pin.m_type);
            package.Write(pin.m_checked);
        }
        return package.GetArray();
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root, m_menuDialog;
    public bool m_visible;

    public void Awake()
    {
        instance = this;
        if (m_root != null) return;
        m_root = GuiMake.Rect("Menu", transform).gameObject;
        m_menuDialog = GuiMake.Rect("MenuRoot", m_root.transform).gameObject;
        GuiMake.Button("Continue", m_menuDialog.transform, "$menu_continue", Hide);
        m_root.SetActive(false);
    }

    public void Start() { Hide(); }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Update()
    {
        if (!ZInput.GetButtonDown("Menu")) return;
        if (m_visible) Hide();
        else if (!InventoryGui.IsVisible() && !Minimap.IsOpen() && !TextInput.IsVisible() && !StoreGui.IsVisible()) Show();
    }

    public void Show()
    {
        m_visible = true;
        m_root.SetActive(true);
    }

    public void Hide()
    {
        m_visible = false;
        m_root.SetActive(false);
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public TMP_InputField m_inputField;
    public TMP_Text m_topic;
    public TextReceiver m_queuedSign;
    public bool m_visibleFrame;

    public void Awake()
    {
        instance = this;
        if (m_panel != null) return;
        m_panel = GuiMake.Rect("panel", transform).gameObject;
        m_topic = GuiMake.Text("topic", m_panel.transform, "");
        m_inputField = GuiMake.Rect("InputField", m_panel.transform, typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        m_panel.SetActive(false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visibleFrame;

    public void Update()
    {
        m_visibleFrame = m_panel.activeSelf;
        if (!m_visibleFrame) return;
        if (ZInput.GetKeyDown(KeyCode.Escape))
        {
            ZInput.ResetButtonStatus("Menu");
            Hide();
        }
        else if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter))
        {
            m_queuedSign?.SetText(m_inputField.text);
            Hide();
        }
    }

    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        m_queuedSign = sender;
        m_topic.text = Localization.instance != null ? Localization.instance.Localize(topic) : topic;
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sender.GetText();
        m_panel.SetActive(true);
        m_visibleFrame = true;
        m_inputField.ActivateInputField();
    }

    public void Hide()
    {
        m_panel.SetActive(false);
        m_visibleFrame = false;
        m_queuedSign = null;
    }
}

public class Terminal : MonoBehaviour
{
    public bool m_focused;

    public bool HasFocus() => m_focused;
}

public class Chat : Terminal
{
    public static Chat instance;

    public void Awake() { instance = this; }

    public void OnDestroy() { if (instance == this) instance = null; }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    public void Awake() { instance = this; }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;

    public void Awake()
    {
        instance = this;
        if (m_rootPanel == null) m_rootPanel = GuiMake.Rect("Store", transform).gameObject;
        m_rootPanel.SetActive(false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_rootPanel.activeSelf;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public GameObject m_root;

    public void Awake()
    {
        instance = this;
        if (m_root == null) m_root = GuiMake.Rect("TextViewer", transform).gameObject;
        m_root.SetActive(false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public bool IsVisible() => m_root.activeSelf;
}

public abstract class PopupBase
{
}

public delegate void PopupButtonCallback();

public class YesNoPopup : PopupBase
{
    public readonly string header, text;
    public readonly PopupButtonCallback yesCallback, noCallback;
    public readonly bool localizeText, showBackground;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool showBackground = true)
    {
        this.header = header; this.text = text; this.yesCallback = yesCallback; this.noCallback = noCallback;
        this.localizeText = localizeText; this.showBackground = showBackground;
    }
}

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    public Stack<PopupBase> m_popupStack = new Stack<PopupBase>();

    public void Awake() { instance = this; }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsAvailable() => instance != null;

    public static bool IsVisible() => instance != null && instance.m_popupStack.Count > 0;

    public static void Push(PopupBase popup) { if (instance != null) instance.m_popupStack.Push(popup); }

    public static void Pop() { if (instance != null && instance.m_popupStack.Count > 0) instance.m_popupStack.Pop(); }
}

public class UIGroupHandler : MonoBehaviour
{
    public int m_groupPriority;
    public GameObject m_defaultElement, m_enableWhenActiveAndGamepad;
    public bool m_active;

    public bool IsActive => m_active;

    public void SetActive(bool active)
    {
        m_active = active;
        if (m_enableWhenActiveAndGamepad != null) m_enableWhenActiveAndGamepad.SetActive(active && ZInput.IsGamepadActive());
    }
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "", m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab, m_selectSfxPrefab, m_selectSfxPrefabVibrationOnly;
}

public class Localize : MonoBehaviour
{
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

public class UIInputHint : MonoBehaviour
{
    public GameObject m_mouseKeyboardHint;
}

public class UIDragHandler : MonoBehaviour
{
    public Action<UIDragHandler> m_onReleasedOn;
}

public class SkillsDialog : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_listRoot;
    public List<GameObject> m_elements = new List<GameObject>();

    public void Awake()
    {
        if (m_listRoot != null) return;
        m_listRoot = GuiMake.Rect("SkillList", transform);
        m_elementPrefab = GuiMake.Rect("SkillElement", transform, typeof(UITooltip)).gameObject;
        GuiMake.Text("name", m_elementPrefab.transform, "");
        GuiMake.Text("leveltext", m_elementPrefab.transform, "");
        m_elementPrefab.SetActive(false);
    }

    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        foreach (GameObject element in m_elements) Destroy(element);
        m_elements.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            GameObject element = Instantiate(m_elementPrefab, m_listRoot);
            element.SetActive(true);
            string name = Localization.instance.Localize("$skill_" + skill.m_info.m_skill.ToString().ToLowerInvariant());
            element.transform.Find("name").GetComponent<TMP_Text>().text = name;
            element.transform.Find("leveltext").GetComponent<TMP_Text>().text = ((int)skill.m_level).ToString();
            element.GetComponent<UITooltip>().Set(name, Localization.instance.Localize(skill.m_info.m_description));
            m_elements.Add(element);
        }
    }
}

public class TextsDialog : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_mainMenu, m_showEulaButton, m_showLogButton, m_showChangelogButton;

    public void Awake()
    {
        instance = this;
        if (m_mainMenu != null) return;
        m_mainMenu = GuiMake.Rect("Menu", transform).gameObject;
        m_showEulaButton = GuiMake.Button("showEula", m_mainMenu.transform, "EULA", () => { }).gameObject;
        m_showLogButton = GuiMake.Button("showLog", m_mainMenu.transform, "Log", () => { }).gameObject;
        m_showChangelogButton = GuiMake.Button("showChangelog", m_mainMenu.transform, "Changelog", () => { }).gameObject;
        m_showEulaButton.AddComponent<Localize>();
    }

    public void Start() { SetupGui(); }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void SetupGui() { m_mainMenu.SetActive(true); }
}

public class BuildUi : MonoBehaviour
{
    public RectTransform m_pieceButtonsContainer, m_specialButtonsContainer, m_tagListScrollContent;
    public TMP_InputField m_searchField;
    public GameObject m_pieceButtonPrefab;
    public PieceTable m_pieceTable;
    public List<GameObject> m_pieceButtons = new List<GameObject>();

    public bool SearchFieldFocused => m_searchField != null && m_searchField.isFocused;

    public void Awake()
    {
        if (m_pieceButtonsContainer != null) return;
        m_pieceButtonsContainer = GuiMake.Rect("PieceButtons", transform);
        m_specialButtonsContainer = GuiMake.Rect("SpecialButtons", transform);
        m_tagListScrollContent = GuiMake.Rect("TagList", transform);
        m_searchField = GuiMake.Rect("Search", transform, typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        m_pieceButtonPrefab = GuiMake.Rect("PieceButton", transform, typeof(Image), typeof(Button), typeof(UITooltip)).gameObject;
        GuiMake.Rect("icon", m_pieceButtonPrefab.transform, typeof(Image));
        m_pieceButtonPrefab.SetActive(false);
    }

    public void OpenBuildMenu()
    {
        gameObject.SetActive(true);
        UpdateTagButtons();
        UpdatePieceButtons();
    }

    public void UpdatePieceButtons()
    {
        foreach (GameObject button in m_pieceButtons) Destroy(button);
        m_pieceButtons.Clear();
        if (m_pieceTable == null) return;
        foreach (GameObject prefab in m_pieceTable.m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) continue;
            GameObject button = Instantiate(m_pieceButtonPrefab, m_pieceButtonsContainer);
            button.SetActive(true);
            button.name = prefab.name;
            button.transform.Find("icon").GetComponent<Image>().sprite = piece.m_icon;
            button.GetComponent<UITooltip>().Set(piece.m_name, piece.m_description);
            m_pieceButtons.Add(button);
        }
    }

    public void UpdateTagButtons()
    {
    }
}
