// Stand-in for the game's EnemyHud: a health bar over each creature near the local player (global namespace).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public float m_maxShowDistance = 30f;
    public float m_maxShowDistanceBoss = 100f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
        public TextMeshProUGUI m_healthText;
        public RectTransform m_level2;
        public RectTransform m_level3;
    }

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Bars come for creatures within show distance and go for the rest; one star shows level 2, two stars level 3.
    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        var gone = new List<Character>();
        foreach (var pair in m_huds)
            if (pair.Key == null || player == null || !Near(pair.Key, player)) gone.Add(pair.Key);
        foreach (Character c in gone)
        {
            Destroy(m_huds[c].m_gui);
            m_huds.Remove(c);
        }
        if (player == null) return;
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && c != player && !m_huds.ContainsKey(c) && Near(c, player)) m_huds[c] = NewHud(c);
        foreach (HudData hud in m_huds.Values)
        {
            hud.m_name.text = hud.m_character.m_name;
            hud.m_level2.gameObject.SetActive(hud.m_character.GetLevel() == 2);
            hud.m_level3.gameObject.SetActive(hud.m_character.GetLevel() == 3);
        }
    }

    private bool Near(Character c, Player player) =>
        Vector3.Distance(c.transform.position, player.transform.position) <= (c.m_boss ? m_maxShowDistanceBoss : m_maxShowDistance);

    /// <summary>
    /// No health bar is made or updated in this stub, unlike the game's HUD.
    /// </summary>
    private HudData NewHud(Character c)
    {
        var gui = new GameObject("EnemyHud", typeof(RectTransform));
        gui.transform.SetParent(transform, false);
        var hud = new HudData { m_character = c, m_gui = gui };
        hud.m_name = Part(gui, "Name").gameObject.AddComponent<TextMeshProUGUI>();
        hud.m_healthText = Part(gui, "HealthText").gameObject.AddComponent<TextMeshProUGUI>();
        hud.m_healthText.gameObject.SetActive(false);
        hud.m_level2 = Stars(gui, "level_2", 1);
        hud.m_level3 = Stars(gui, "level_3", 2);
        return hud;
    }

    private static RectTransform Part(GameObject parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return (RectTransform)go.transform;
    }

    private static RectTransform Stars(GameObject parent, string name, int count)
    {
        RectTransform row = Part(parent, name);
        for (int i = 0; i < count; i++)
        {
            RectTransform star = Part(row.gameObject, "star");
            star.sizeDelta = new Vector2(16f, 16f);
            star.anchoredPosition = new Vector2(i * 16f, 0f);
            star.gameObject.AddComponent<Image>();
        }
        row.gameObject.SetActive(false);
        return row;
    }
}
