using System.Collections.Generic;
using TortaTra.Config;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Info
{
    /// <summary>
    /// Announces how far a skill has come within its level -- the level and the percentage
    /// towards the next.
    ///
    /// Announced only when the level stays the same and the level or the percentage has moved
    /// on since the last message, and at most once every few seconds per skill.
    /// </summary>
    internal static class SkillProgress
    {
        // How long between announcements of one skill.
        private const float Seconds = 3f;

        // Last thing said about each skill: the level, how far up, and when.
        private sealed class Shown
        {
            public int Level = -1;
            public int Percent = -1;
            /// <summary>
            /// Far in the past, so the first raise of a skill is always announced.
            /// </summary>
            public float At = -999f;
        }

        private static readonly Dictionary<Skills.SkillType, Shown> Last =
            new Dictionary<Skills.SkillType, Shown>();

        private static readonly AccessTools.FieldRef<Skills, Player> Owner =
            AccessTools.FieldRefAccess<Skills, Player>("m_player");
        private static readonly System.Func<Skills, Skills.SkillType, Skills.Skill> GetSkill =
            AccessTools.MethodDelegate<System.Func<Skills, Skills.SkillType, Skills.Skill>>(
                AccessTools.Method(typeof(Skills), "GetSkill"));

        private static bool On(Skills skills)
        {
            // Skills of other players are never announced.
            return Plugin.Active && Cfg.SkillProgress.Value &&
                Owner.Invoke(skills) != null && Owner.Invoke(skills) == Player.m_localPlayer;
        }

        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        private static class RaisePatch
        {
            // Keep the level on the way in, compare it on the way out.
            private static void Prefix(Skills __instance, Skills.SkillType skillType, out float __state)
            {
                // A negative state tells the postfix to do nothing.
                __state = -1f;
                if (skillType == Skills.SkillType.None || !On(__instance)) return;
                __state = GetSkill(__instance, skillType).m_level;
            }

            private static void Postfix(Skills __instance, Skills.SkillType skillType, float __state)
            {
                if (__state < 0f) return;
                Skills.Skill skill = GetSkill(__instance, skillType);
                if (skill == null || skill.m_info == null) return;
                // Only progress within a level; a raise that changed the level is left out.
                if (!Mathf.Approximately(skill.m_level, __state)) return;

                int level = (int)skill.m_level;
                // Floored, so 0.999 shows as 99 % and never 100 % before the level changes.
                int percent = Mathf.FloorToInt(skill.GetLevelPercentage() * 100f);

                if (!Last.TryGetValue(skillType, out Shown last))
                    Last[skillType] = last = new Shown();
                // Nothing new since the last message.
                if (level == last.Level && percent <= last.Percent) return;
                // Said recently: a later raise will say what it has reached by then.
                if (Time.time - last.At < Seconds) return;

                last.Level = level;
                last.Percent = percent;
                last.At = Time.time;

                Owner.Invoke(__instance).Message(MessageHud.MessageType.TopLeft,
                    "$skill_" + skill.m_info.m_skill.ToString().ToLower() + " " + level +
                    " · " + percent + " %", 0, skill.m_info.m_icon);
            }
        }
    }
}
