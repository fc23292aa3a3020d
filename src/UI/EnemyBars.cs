using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TortaTra.Config;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TortaTra.UI
{
    /// <summary>
    /// The game's health bar over a creature, after the HUD settings: how far it shows, its size,
    /// its health as a number and all of its stars. Where another mod draws the bar
    /// (<see cref="BarCovered"/>) or the stars (<see cref="StarsDrawnElsewhere"/>), that part is
    /// left to it. Bosses keep their own bar.
    /// </summary>
    internal static class EnemyBars
    {
        /// <summary>Hooks that say another mod draws the creature bar itself.</summary>
        public static readonly List<Func<bool>> BarCovered = new List<Func<bool>>();

        /// <summary>Hooks that say another mod draws the creature stars itself.</summary>
        public static readonly List<Func<bool>> StarsDrawnElsewhere = new List<Func<bool>>();

        /// <summary>Other mods' settings about the stars, which a stars hook also speaks for.</summary>
        public static readonly List<ConfigEntryBase> StarSettings = new List<ConfigEntryBase>();

        private const string RowName = "TortaTra_Stars";
        private const int MostStars = 5;

        private static bool Any(List<Func<bool>> hooks)
        {
            foreach (Func<bool> hook in hooks)
                if (hook()) return true;
            return false;
        }

        [HarmonyPatch(typeof(EnemyHud), "LateUpdate")]
        private static class HudPatch
        {
            private static void Postfix(EnemyHud __instance)
            {
                if (!Plugin.Active) return;
                __instance.m_maxShowDistance = Cfg.EnemyBarDistance.Value;
                if (Any(BarCovered)) return;
                bool stars = Cfg.EnemyStars.Value && !Any(StarsDrawnElsewhere);
                Vector3 scale = Vector3.one * (Cfg.EnemyBarSize.Value / 100f);
                foreach (EnemyHud.HudData hud in __instance.m_huds.Values)
                {
                    Character creature = hud.m_character;
                    if (creature == null || hud.m_gui == null || creature.m_boss || creature.IsPlayer()) continue;
                    if (hud.m_gui.transform.localScale != scale) hud.m_gui.transform.localScale = scale;
                    if (hud.m_healthText != null)
                    {
                        hud.m_healthText.gameObject.SetActive(Cfg.EnemyHealthNumber.Value);
                        if (Cfg.EnemyHealthNumber.Value)
                            hud.m_healthText.text = Mathf.CeilToInt(creature.GetHealth()) + " / " + Mathf.CeilToInt(creature.GetMaxHealth());
                    }
                    Stars(hud, stars ? creature.GetLevel() - 1 : 0);
                }
            }
        }

        // The game shows one and two stars itself; above that, up to five as stars, beyond
        // that one star and the number.
        private static void Stars(EnemyHud.HudData hud, int stars)
        {
            if (hud.m_level2 == null) return;
            Transform row = hud.m_level2.parent.Find(RowName);
            if (stars <= 2)
            {
                if (row != null && row.gameObject.activeSelf) row.gameObject.SetActive(false);
                return;
            }
            if (row == null) row = NewRow(hud);
            row.gameObject.SetActive(true);
            int shown = stars > MostStars ? 1 : stars;
            for (int i = 0; i < MostStars; i++) row.GetChild(i).gameObject.SetActive(i < shown);
            TMP_Text count = row.GetChild(MostStars).GetComponent<TMP_Text>();
            count.gameObject.SetActive(stars > MostStars);
            count.text = stars.ToString();
        }

        // A copy of the one-star mark, with four more stars in a line and a number after the first.
        private static Transform NewRow(EnemyHud.HudData hud)
        {
            GameObject row = Object.Instantiate(hud.m_level2.gameObject, hud.m_level2.parent);
            row.name = RowName;
            RectTransform star = (RectTransform)row.transform.GetChild(0);
            for (int i = 1; i < MostStars; i++)
            {
                RectTransform more = (RectTransform)Object.Instantiate(star.gameObject, row.transform).transform;
                more.anchoredPosition = star.anchoredPosition + new Vector2(i * star.sizeDelta.x, 0f);
            }
            GameObject number = new GameObject("Count", typeof(RectTransform));
            number.transform.SetParent(row.transform, false);
            RectTransform rect = (RectTransform)number.transform;
            rect.sizeDelta = new Vector2(star.sizeDelta.x * 2f, star.sizeDelta.y);
            rect.anchoredPosition = star.anchoredPosition + new Vector2(star.sizeDelta.x * 1.5f, 0f);
            TextMeshProUGUI text = GameText.Add(number, hud.m_name, outline: true);
            text.fontSize = star.sizeDelta.y;
            text.alignment = TextAlignmentOptions.Left;
            return row.transform;
        }
    }
}
