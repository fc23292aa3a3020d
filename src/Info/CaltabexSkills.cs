using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TortaTra.Config;
using TortaTra.Core;

namespace TortaTra.Info
{
    // Improved Skills: the vanilla skills carry extra effects. Every bonus is computed from the skill's
    // levels, and the skill sheet shows the same numbers the bonuses use. Disabling the feature
    // restores the game's texts at once.
    internal static class CaltabexSkills
    {
        // Every skill gains experience half again as fast.
        private const float LearnFactor = 1.5f;
        // The regen multiplier a supporting skill reaches at level a hundred.
        private const float RegenAtHundred = 5f;

        // One entry per skill and stat; the bonus is recomputed from the levels whenever the value is read.
        private struct Bonus
        {
            public Skills.SkillType Skill;
            public Stat Stat;
            public float PerLevel;
            public Bonus(Skills.SkillType skill, Stat stat, float perLevel)
            { Skill = skill; Stat = stat; PerLevel = perLevel; }
        }

        private enum Stat { Health, Stamina, Eitr, Carry }

        /// <summary>
        /// Half a point per whole level: level 60 Blocking adds 30 health, and Run and Dodge both
        /// at 40 add 40 stamina.
        /// </summary>
        private static readonly Bonus[] Bonuses =
        [
            new(Skills.SkillType.Blocking, Stat.Health, 0.5f),
            new(Skills.SkillType.Run, Stat.Stamina, 0.5f),
            new(Skills.SkillType.Dodge, Stat.Stamina, 0.5f),
            new(Skills.SkillType.ElementalMagic, Stat.Eitr, 0.5f),
            new(Skills.SkillType.BloodMagic, Stat.Eitr, 0.5f),
            new(Skills.SkillType.WoodCutting, Stat.Carry, 0.5f),
            new(Skills.SkillType.Pickaxes, Stat.Carry, 0.5f),
        ];

        // The skills that raise each kind of regeneration.
        private static readonly Skills.SkillType[] HealthRegen = [Skills.SkillType.Blocking];
        /// <summary>
        /// Each list must name the same skills as the bonus rows for its stat, so the tooltip's
        /// regen line matches the bonus actually applied.
        /// </summary>
        private static readonly Skills.SkillType[] StaminaRegen = [Skills.SkillType.Run, Skills.SkillType.Dodge];
        private static readonly Skills.SkillType[] EitrRegen = [Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic];

        // One reflection each, once.
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");
        private static readonly Func<Skills, Skills.SkillType, Skills.Skill> GetSkill =
            AccessTools.MethodDelegate<Func<Skills, Skills.SkillType, Skills.Skill>>(AccessTools.Method(typeof(Skills), "GetSkill"));
        private static readonly AccessTools.FieldRef<SkillsDialog, List<GameObject>> Elements =
            AccessTools.FieldRefAccess<SkillsDialog, List<GameObject>>("m_elements");

        // The text keys of every skill name, to mark them with the prefix.
        private static readonly HashSet<string> SkillWords = [];

        internal static bool On =>
            Cfg.ModEnabled != null && Cfg.ModEnabled.Value &&
            Cfg.CaltabexSkills != null && Cfg.CaltabexSkills.Value;

        public static void Init()
        {
            AttackSpeed.Init();
            foreach (Skills.SkillType skill in Enum.GetValues(typeof(Skills.SkillType)))
                switch (skill) { case Skills.SkillType.None: case Skills.SkillType.All: break;
                    default: SkillWords.Add("skill_" + skill.ToString().ToLowerInvariant()); break; }
            // Both settings change whether the prefix shows, so either one clears the cache.
            Cfg.CaltabexSkills.SettingChanged += (sender, args) => ForgetTexts();
            Cfg.ModEnabled.SettingChanged += (sender, args) => ForgetTexts();
        }

        // The name hook is a postfix of Localization.Translate, which caches its answers: the cache is
        // cleared so a changed setting shows at once.
        private static void ForgetTexts()
        {
            if (Localization.instance == null) return;
            // Reached by reflection, so a failure is only logged and the old texts stay until the
            // cache empties by itself.
            try { Traverse.Create(Localization.instance).Field("m_cache").Method("EvictAll").GetValue(); }
            catch (Exception exception)
            { Log.Debug("Could not clear the game's text cache: " + exception.Message); }
        }

        // Only the levels a stat's skills actually have count, a missing skill adding nothing.
        private static float Sum(Skills skills, Stat stat)
        {
            float total = 0f;
            foreach (Bonus bonus in Bonuses)
            {
                if (bonus.Stat != stat) continue;
                Skills.Skill entry = GetSkill(skills, bonus.Skill);
                // Only whole levels count: a level of 24.9 gives 24 times the step.
                if (entry != null) total += Mathf.Floor(entry.m_level) * bonus.PerLevel;
            }
            return total;
        }

        // The regen multiplier follows the highest of the supporting skills.
        private static float Regen(SEMan seman, Skills.SkillType[] types)
        {
            // Non-player characters and a feature switched off keep the game's regen.
            if (!On || seman == null || !(SemanOwner(seman) is Player player)) return 1f;
            var skills = player.GetSkills();
            if (skills == null) return 1f;
            float best = 0f;
            foreach (var type in types)
            {
                var entry = GetSkill(skills, type);
                // The highest level counts, not the sum: Run 30 and Dodge 70 give the factor for
                // 70.
                if (entry != null && entry.m_level > best) best = entry.m_level;
            }
            return RegenFactor(best);
        }

        // Once at level nought and five times at level a hundred, growing evenly with each whole level.
        private static float RegenFactor(float level) => 1f +
            (RegenAtHundred - 1f) * Mathf.Clamp(Mathf.Floor(level), 0f, 100f) / 100f;

        // Health, stamina and eitr are added to what the food gives.
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class Maximums
        {
            private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                if (!On) return;
                var skills = __instance.GetSkills();
                if (skills == null) return;
                hp += Sum(skills, Stat.Health);
                stamina += Sum(skills, Stat.Stamina);
                eitr += Sum(skills, Stat.Eitr);
            }
        }

        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        private static class Carry
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (!On) return;
                var skills = __instance.GetSkills();
                if (skills != null) __result += Sum(skills, Stat.Carry);
            }
        }

        [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
        private static class HealthRegenPatch
        { private static void Postfix(SEMan __instance, ref float regenMultiplier) => regenMultiplier *= Regen(__instance, HealthRegen); }

        [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
        private static class StaminaRegenPatch
        { private static void Postfix(SEMan __instance, ref float staminaMultiplier) => staminaMultiplier *= Regen(__instance, StaminaRegen); }

        [HarmonyPatch(typeof(SEMan), "ModifyEitrRegen")]
        private static class EitrRegenPatch
        { private static void Postfix(SEMan __instance, ref float eitrMultiplier) => eitrMultiplier *= Regen(__instance, EitrRegen); }

        // Every raise of a skill is multiplied by the learn factor.
        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        private static class Learn
        { private static void Prefix(ref float factor) { if (On) factor *= LearnFactor; } }

        // Skill names get the feature's prefix, unless the text is an untranslated key.
        [HarmonyPatch(typeof(Localization), "Translate")]
        private static class Names
        {
            private static void Postfix(string word, ref string __result)
            {
                // Text starting with a bracket is how the game shows a key it could not translate.
                if (!On || word == null || !SkillWords.Contains(word) || string.IsNullOrEmpty(__result) || __result[0] == '[') return;
                __result = Loc.T("betrskills.prefix").Replace("{0}", __result);
            }
        }

        // One tooltip per skill entry in the page, so the sheet says what each skill gives at the
        // player's actual level.
        [HarmonyPatch(typeof(SkillsDialog), "Setup")]
        private static class Window
        {
            private static void Postfix(SkillsDialog __instance, Player player)
            {
                if (!On || player == null) return;
                var skills = player.GetSkills();
                var elements = Elements(__instance);
                if (skills == null || elements == null) return;
                var have = skills.GetSkillList();
                for (int i = 0; i < have.Count && i < elements.Count; ++i)
                {
                    var entry = have[i];
                    if (entry?.m_info == null || elements[i] == null) continue;
                    // Only the first bonus row for a skill is shown; every skill in the table has
                    // one row.
                    foreach (Bonus bonus in Bonuses)
                    {
                        if (bonus.Skill != entry.m_info.m_skill) continue;
                        var tooltip = elements[i].GetComponentInChildren<UITooltip>();
                        if (tooltip == null) break;
                        float value = Mathf.Floor(entry.m_level) * bonus.PerLevel;
                        var rule = bonus.Stat == Stat.Carry ? "" :
                            "\n" + Loc.T(RegenKey(bonus.Stat)).Replace("{0}", RegenFactor(entry.m_level).ToString("0.##"));
                        tooltip.m_text += "\n\n<color=orange>" + Loc.T(StatKey(bonus.Stat)).Replace("{0}", value.ToString("0.##")) + rule + "</color>";
                        break;
                    }
                }
            }
        }

        private static string StatKey(Stat stat)
        {
            switch (stat)
            {
                case Stat.Health: return "betrskills.health";
                case Stat.Stamina: return "betrskills.stamina";
                case Stat.Eitr: return "betrskills.eitr";
                default: return "betrskills.carry";
            }
        }

        private static string RegenKey(Stat stat)
        {
            switch (stat)
            {
                case Stat.Health: return "betrskills.regen.health";
                case Stat.Stamina: return "betrskills.regen.stamina";
                default: return "betrskills.regen.eitr";
            }
        }
    }
}
