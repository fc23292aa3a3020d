// Stand-in for the game's HUD: bars, food and status-effect tiles, hover and action texts, the build HUD's requirement rows, loading screen, hotbar, key hints, damage texts and messages (global namespace).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using StandIn;

/// <summary>
/// Builds a bare HUD object tree in Awake when the fields were not set beforehand. Each frame it
/// then copies the local player's health, stamina, eitr, food, status effects, action progress,
/// hover text and build requirements into those objects. With no local player, Hud updates only the
/// loading-screen fade. The fast and slow bars of each pair are given identical values, so neither
/// trails the other. HotkeyBar, KeyHints, MessageHud, DamageText and LoadingIndicator also create
/// their own child objects on Awake when their fields are empty.
/// </summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject, m_actionBarRoot, m_eventBar, m_mountPanel, m_buildHud, m_loadingProgress, m_pieceSelectionWindow, m_statusEffectTemplate;
    public GameObject[] m_requirementItems = new GameObject[5];
    public RectTransform m_healthPanel, m_gpRoot, m_statusEffectListRoot;
    public TMP_Text m_healthText, m_staminaText, m_eitrText, m_hoverName, m_actionName, m_loadingTip, m_eventName;
    public GuiBar m_healthBarFast, m_healthBarSlow, m_staminaBar2Fast, m_staminaBar2Slow, m_eitrBarFast, m_eitrBarSlow, m_actionProgress;
    public Animator m_staminaAnimator, m_eitrAnimator;
    public Image[] m_foodIcons;
    public TMP_Text[] m_foodTime;
    public Image m_crosshair, m_loadingImage;
    public CanvasGroup m_loadingScreen;
    public LoadingIndicator m_loadingIndicator;
    public BuildUi m_buildUi;
    public List<RectTransform> m_statusEffects = new List<RectTransform>();
    public List<StatusEffect> m_tempStatusEffects = new List<StatusEffect>();
    public float m_fadeDuration = 1f;

    public void Awake()
    {
        instance = this;
        if (m_rootObject != null) return;
        Transform root = (m_rootObject = GuiMake.Rect("hudroot", transform).gameObject).transform;
        // The HUD and its root cover the whole screen.
        foreach (RectTransform full in new[] { transform as RectTransform, (RectTransform)root })
            if (full != null)
            {
                full.anchorMin = Vector2.zero;
                full.anchorMax = Vector2.one;
                full.offsetMin = full.offsetMax = Vector2.zero;
            }
        m_healthPanel = GuiMake.Rect("HealthPanel", root);
        GuiMake.Place(m_healthPanel, -860f, -440f, 220f, 60f);
        m_healthText = GuiMake.Text("HealthText", m_healthPanel, "");
        m_healthBarFast = Bar("HealthFast", m_healthPanel);
        m_healthBarSlow = Bar("HealthSlow", m_healthPanel);
        m_foodIcons = new Image[3];
        m_foodTime = new TMP_Text[3];
        for (int i = 0; i < 3; i++)
        {
            RectTransform square = GuiMake.Rect("food" + i, m_healthPanel, typeof(Image));
            GuiMake.Place(square, 80f + i * 46f, 0f, 42f, 42f);
            m_foodIcons[i] = GuiMake.Rect("foodicon", square, typeof(Image)).GetComponent<Image>();
            m_foodTime[i] = GuiMake.Text("time", square, "");
        }
        RectTransform stamina = GuiMake.Rect("staminapanel", root, typeof(Animator));
        m_staminaAnimator = stamina.GetComponent<Animator>();
        m_staminaBar2Fast = Bar("StaminaFast", stamina);
        m_staminaBar2Slow = Bar("StaminaSlow", stamina);
        m_staminaText = GuiMake.Text("StaminaText", stamina, "");
        RectTransform eitr = GuiMake.Rect("eitrpanel", root, typeof(Animator));
        m_eitrAnimator = eitr.GetComponent<Animator>();
        m_eitrBarFast = Bar("EitrFast", eitr);
        m_eitrBarSlow = Bar("EitrSlow", eitr);
        m_eitrText = GuiMake.Text("EitrText", eitr, "");
        m_gpRoot = GuiMake.Rect("GuardianPower", root);
        m_statusEffectListRoot = GuiMake.Rect("StatusEffects", root);
        m_statusEffectTemplate = GuiMake.Rect("SETemplate", transform, typeof(Image)).gameObject;
        GuiMake.Text("Name", m_statusEffectTemplate.transform, "");
        GuiMake.Text("TimeText", m_statusEffectTemplate.transform, "");
        GuiMake.Rect("Icon", m_statusEffectTemplate.transform, typeof(Image));
        m_statusEffectTemplate.SetActive(false);
        m_hoverName = GuiMake.Text("HoverName", root, "");
        m_crosshair = GuiMake.Rect("Crosshair", root, typeof(Image)).GetComponent<Image>();
        m_actionBarRoot = GuiMake.Rect("ActionBar", root).gameObject;
        m_actionName = GuiMake.Text("ActionName", m_actionBarRoot.transform, "");
        m_actionProgress = Bar("ActionProgress", m_actionBarRoot.transform);
        m_actionBarRoot.SetActive(false);
        m_eventBar = GuiMake.Rect("EventBar", root).gameObject;
        m_eventName = GuiMake.Text("EventName", m_eventBar.transform, "");
        m_eventBar.SetActive(false);
        m_mountPanel = GuiMake.Rect("MountPanel", root).gameObject;
        m_mountPanel.SetActive(false);
        m_buildHud = GuiMake.Rect("BuildHud", root).gameObject;
        m_pieceSelectionWindow = GuiMake.Rect("PieceSelection", m_buildHud.transform).gameObject;
        m_buildUi = m_buildHud.AddComponent<BuildUi>();
        for (int i = 0; i < m_requirementItems.Length; i++) m_requirementItems[i] = GuiMake.Requirement("res_" + i, m_buildHud.transform);
        m_pieceSelectionWindow.SetActive(false);
        m_buildHud.SetActive(false);
        GuiMake.Rect("HotKeyBar", root).gameObject.AddComponent<HotkeyBar>();
        RectTransform loading = GuiMake.Rect("LoadingBlack", transform, typeof(CanvasGroup));
        m_loadingScreen = loading.GetComponent<CanvasGroup>();
        m_loadingScreen.alpha = 0f;
        m_loadingImage = GuiMake.Rect("Image", loading, typeof(Image)).GetComponent<Image>();
        m_loadingProgress = GuiMake.Rect("progress", loading).gameObject;
        m_loadingIndicator = GuiMake.Rect("LoadingIndicator", m_loadingProgress.transform).gameObject.AddComponent<LoadingIndicator>();
        m_loadingTip = GuiMake.Text("Tip", loading, "");
        GuiMake.Rect("Logotype", loading, typeof(Image));
        GuiMake.Rect("TopFade", loading, typeof(Image));
        GuiMake.Rect("BottomFade", loading, typeof(Image));
    }

    private static GuiBar Bar(string name, Transform parent) => GuiMake.Rect(name, parent, typeof(GuiBar)).GetComponent<GuiBar>();

    public void OnDestroy() { if (instance == this) instance = null; }

    public bool IsVisible() => m_rootObject != null && m_rootObject.activeSelf;

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildHud.activeSelf && instance.m_pieceSelectionWindow.activeSelf;

    public void Update()
    {
        Player player = Player.m_localPlayer;
        float dt = Time.deltaTime;
        UpdateBlackScreen(player, dt);
        if (player == null) return;
        UpdateHealth(player);
        UpdateStamina(player, dt);
        UpdateEitr(player, dt);
        UpdateFood(player);
        m_tempStatusEffects.Clear();
        if (player.m_seman != null) m_tempStatusEffects.AddRange(player.m_seman.GetStatusEffects().FindAll(x => x.m_icon != null));
        UpdateStatusEffects(m_tempStatusEffects);
        UpdateActionProgress(player);
        GameObject hover = player.GetHoverObject();
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
        m_buildHud.SetActive(player.InPlaceMode());
        if (player.InPlaceMode()) UpdateBuild(player);
        else m_pieceSelectionWindow.SetActive(false);
    }

    // The selected piece's requirement rows, set up as the inventory's are.
    public void UpdateBuild(Player player)
    {
        Piece piece = player.GetSelectedPiece();
        for (int i = 0; i < m_requirementItems.Length; i++)
            if (piece != null && i < piece.m_resources.Length) InventoryGui.SetupRequirement(m_requirementItems[i].transform, piece.m_resources[i], player, false, 0);
            else InventoryGui.HideRequirement(m_requirementItems[i].transform);
    }

    public void UpdateBlackScreen(Player player, float dt)
    {
        bool black = player == null || player.IsDead() || player.IsTeleporting();
        m_loadingScreen.gameObject.SetActive(true);
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, black ? 1f : 0f, dt / m_fadeDuration);
        m_loadingProgress.SetActive(black && player != null && player.IsTeleporting());
    }

    public void UpdateHealth(Player player)
    {
        float max = player.GetMaxHealth();
        m_healthBarFast.SetMaxValue(max);
        m_healthBarFast.SetValue(player.GetHealth());
        m_healthBarSlow.SetMaxValue(max);
        m_healthBarSlow.SetValue(player.GetHealth());
        m_healthText.text = Mathf.CeilToInt(player.GetHealth()).ToString();
    }

    public void UpdateStamina(Player player, float dt)
    {
        m_staminaBar2Fast.SetMaxValue(player.GetMaxStamina());
        m_staminaBar2Fast.SetValue(player.GetStamina());
        m_staminaBar2Slow.SetMaxValue(player.GetMaxStamina());
        m_staminaBar2Slow.SetValue(player.GetStamina());
        m_staminaText.text = Mathf.CeilToInt(player.GetStamina()).ToString();
        m_staminaAnimator.SetBool("Visible", player.GetStamina() < player.GetMaxStamina());
    }

    public void UpdateEitr(Player player, float dt)
    {
        m_eitrBarFast.SetMaxValue(player.GetMaxEitr());
        m_eitrBarFast.SetValue(player.GetEitr());
        m_eitrBarSlow.SetMaxValue(player.GetMaxEitr());
        m_eitrBarSlow.SetValue(player.GetEitr());
        m_eitrText.text = Mathf.CeilToInt(player.GetEitr()).ToString();
        m_eitrAnimator.SetBool("Visible", player.GetMaxEitr() > 0f);
    }

    public void UpdateFood(Player player)
    {
        List<Player.Food> foods = player.GetFoods();
        for (int i = 0; i < m_foodIcons.Length; i++)
        {
            bool has = i < foods.Count;
            m_foodIcons[i].gameObject.SetActive(has);
            if (!has) continue;
            m_foodIcons[i].sprite = foods[i].m_item.GetIcon();
            m_foodTime[i].text = Mathf.CeilToInt(foods[i].m_time / 60f) + "m";
        }
    }

    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count > statusEffects.Count)
        {
            Destroy(m_statusEffects[m_statusEffects.Count - 1].gameObject);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
        while (m_statusEffects.Count < statusEffects.Count)
        {
            GameObject tile = Instantiate(m_statusEffectTemplate, m_statusEffectListRoot);
            tile.SetActive(true);
            ((RectTransform)tile.transform).anchoredPosition = new Vector2(-m_statusEffects.Count * 48f, 0f);
            m_statusEffects.Add((RectTransform)tile.transform);
        }
        for (int i = 0; i < statusEffects.Count; i++)
        {
            StatusEffect effect = statusEffects[i];
            RectTransform tile = m_statusEffects[i];
            tile.Find("Icon").GetComponent<Image>().sprite = effect.m_icon;
            tile.Find("Name").GetComponent<TMP_Text>().text = effect.name;
            float left = effect.m_ttl > 0f ? effect.m_ttl - effect.GetDuration() : 0f;
            tile.Find("TimeText").GetComponent<TMP_Text>().text = left > 0f ? Mathf.CeilToInt(left) + "s" : "";
        }
    }

    public void UpdateActionProgress(Player player)
    {
        player.GetActionProgress(out string name, out float progress, out Player.MinorActionData data);
        bool busy = !string.IsNullOrEmpty(name);
        m_actionBarRoot.SetActive(busy);
        if (!busy) return;
        m_actionName.text = name;
        m_actionProgress.SetValue(progress);
    }
}

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_value = 1f, m_maxValue = 1f, m_width = 100f;
    public Color m_color = Color.white, m_originalColor = Color.white;
    public Image m_barImage;

    public void Awake()
    {
        if (m_bar != null) return;
        m_bar = GuiMake.Rect("bar", transform, typeof(Image));
        m_barImage = m_bar.GetComponent<Image>();
        m_originalColor = m_color = m_barImage.color;
    }

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp(value, 0f, m_maxValue);
        if (m_bar != null) m_bar.sizeDelta = new Vector2(m_maxValue > 0f ? m_width * m_value / m_maxValue : 0f, m_bar.sizeDelta.y);
    }

    public void SetMaxValue(float value)
    {
        m_maxValue = value;
        SetValue(m_value);
    }

    public Color GetColor() => m_color;

    public void SetColor(Color color)
    {
        m_color = color;
        if (m_barImage != null) m_barImage.color = color;
    }

    public void ResetColor() => SetColor(m_originalColor);
}

public class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public int m_selected = -1;
    public List<GameObject> m_elements = new List<GameObject>();
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public void Awake()
    {
        if (m_elementPrefab != null) return;
        m_elementPrefab = GuiMake.Rect("HotkeyElement", transform).gameObject;
        Transform t = m_elementPrefab.transform;
        GuiMake.Rect("bkg", t, typeof(Image));
        GuiMake.Rect("icon", t, typeof(Image));
        GuiMake.Rect("durability", t, typeof(GuiBar));
        GuiMake.Rect("equiped", t, typeof(Image));
        GuiMake.Rect("queued", t, typeof(Image));
        RectTransform selected = GuiMake.Rect("selected", t, typeof(Image));
        GuiMake.Rect("selected inner", selected, typeof(Image));
        GuiMake.Text("binding", t, "");
        GuiMake.Text("amount", t, "");
        m_elementPrefab.SetActive(false);
    }

    public void Update() { if (Player.m_localPlayer != null) UpdateIcons(Player.m_localPlayer); }

    public void UpdateIcons(Player player)
    {
        m_items.Clear();
        if (player != null)
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_gridPos.y == 0 && item.m_gridPos.x < 8) m_items.Add(item);
        while (m_elements.Count < 8)
        {
            GameObject go = Instantiate(m_elementPrefab, transform);
            go.SetActive(true);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(m_elements.Count * m_elementSpace, 0f);
            go.transform.Find("binding").GetComponent<TMP_Text>().text = (m_elements.Count + 1).ToString();
            m_elements.Add(go);
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            Transform t = m_elements[i].transform;
            ItemDrop.ItemData item = m_items.Find(x => x.m_gridPos.x == i);
            Image icon = t.Find("icon").GetComponent<Image>();
            icon.gameObject.SetActive(item != null);
            if (item != null) icon.sprite = item.GetIcon();
            t.Find("amount").gameObject.SetActive(item != null && item.m_shared.m_maxStackSize > 1);
            if (item != null) t.Find("amount").GetComponent<TMP_Text>().text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            t.Find("equiped").gameObject.SetActive(item != null && item.m_equipped);
            t.Find("queued").gameObject.SetActive(false);
            t.Find("selected").gameObject.SetActive(i == m_selected);
            t.Find("durability").gameObject.SetActive(item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability());
        }
    }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_buildHints;

    public void Awake()
    {
        instance = this;
        if (m_buildHints != null) return;
        m_buildHints = GuiMake.Rect("BuildHints", transform, typeof(UIInputHint)).gameObject;
        RectTransform row = GuiMake.Rect("Keyboard", m_buildHints.transform);
        m_buildHints.GetComponent<UIInputHint>().m_mouseKeyboardHint = row.gameObject;
        Hint(row, "Place", "$hud_place", "LMB");
        Hint(row, "Copy", "$hud_copy", "Ctrl", "MMB");
    }

    private static void Hint(Transform row, string name, string label, params string[] keys)
    {
        RectTransform hint = GuiMake.Rect(name, row);
        GuiMake.Text("Text", hint, label).gameObject.AddComponent<Localize>();
        for (int i = 0; i < keys.Length; i++)
        {
            if (i > 0) GuiMake.Text("plus", hint, "+");
            GuiMake.Text("Key", GuiMake.Rect("key_bkg", hint, typeof(Image)), keys[i]);
        }
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update() => UpdateHints();

    public void UpdateHints()
    {
        Player player = Player.m_localPlayer;
        m_buildHints.SetActive(player != null && player.InPlaceMode() && !InventoryGui.IsVisible());
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageText, m_messageCenterText;
    public GameObject m_biomeFoundPrefab, m_unlockMsgPrefab;
    public List<KeyValuePair<MessageType, string>> m_shown = new List<KeyValuePair<MessageType, string>>();

    public void Awake()
    {
        instance = this;
        if (m_messageText != null) return;
        m_messageText = GuiMake.Text("TopLeftMessage", transform, "");
        m_messageCenterText = GuiMake.Text("CenterMessage", transform, "");
        m_biomeFoundPrefab = GuiMake.Rect("BiomeFound", transform).gameObject;
        GuiMake.Text("Title", m_biomeFoundPrefab.transform, "");
        m_biomeFoundPrefab.SetActive(false);
        m_unlockMsgPrefab = GuiMake.Rect("UnlockMessage", transform).gameObject;
        GuiMake.Text("Title", m_unlockMsgPrefab.transform, "");
        m_unlockMsgPrefab.SetActive(false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        if (Localization.instance != null) text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        m_shown.Add(new KeyValuePair<MessageType, string>(type, text));
        (type == MessageType.Center ? m_messageCenterText : m_messageText).text = text;
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public static DamageText instance;
    public GameObject m_worldTextBase;
    public List<KeyValuePair<TextType, Vector3>> m_shown = new List<KeyValuePair<TextType, Vector3>>();

    public void Awake()
    {
        instance = this;
        if (m_worldTextBase != null) return;
        m_worldTextBase = GuiMake.Rect("WorldText", transform).gameObject;
        GuiMake.Text("Text", m_worldTextBase.transform, "");
        m_worldTextBase.SetActive(false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        m_shown.Add(new KeyValuePair<TextType, Vector3>(type, pos));
        GameObject text = Instantiate(m_worldTextBase, transform);
        text.SetActive(true);
        text.transform.Find("Text").GetComponent<TMP_Text>().text = type == TextType.Immune ? "$msg_immune" : Mathf.CeilToInt(dmg).ToString();
        Destroy(text, 1.5f);
    }
}

public class LoadingIndicator : MonoBehaviour
{
    public Image m_spinner;

    public void Awake() { if (m_spinner == null) m_spinner = GuiMake.Rect("Spinner", transform, typeof(Image)).GetComponent<Image>(); }
}
