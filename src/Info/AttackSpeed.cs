using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using TortaTra.Config;
using TortaTra.Core;

namespace TortaTra.Info
{
    // Combat tempo: a reserved skill that makes the local player's attack animations faster. It gains
    // experience once for every attack of the player that lands a damaging hit, whichever machine the
    // target lives on.
    internal static class AttackSpeed
    {
        /// <summary>
        /// An identity is shared by an attack and every projectile or area effect it spawns, so all
        /// their hits count as one attack for experience.
        /// </summary>
        private sealed class AttackIdentity
        {
            internal long Id;
            internal Player Owner;
        }

        /// <summary>
        /// Keyed weakly, so an entry dies with its attack, projectile or area effect; a game object
        /// that is destroyed leaves nothing behind.
        /// </summary>
        private static readonly ConditionalWeakTable<object, AttackIdentity> Attacks = new ConditionalWeakTable<object, AttackIdentity>();
        // The identity of the local player's attack, projectile or area effect whose code is running now.
        private static AttackIdentity _source;
        // The last identity handed out to an attack of the local player.
        private static long _nextAttack;
        // The identity of the attack behind the hit that is being received.
        private static long _confirmedAttack;

        /// <summary>
        /// Three channel names: the damage packet with an identity attached, the identity sent
        /// ahead of a plain hit, and the experience request sent to the attacker.
        /// </summary>
        private const string DamageRpc = "TortaTra_CombatTempoDamage";
        private const string AttackRpc = "TortaTra_CombatTempoHit";
        private const string ExperienceRpc = "TortaTra_CombatTempoAttack";

        /// <summary>
        /// Each landed attack earns a quarter point of raw experience before the game's own factors
        /// and the learn factor of the improved skills apply.
        /// </summary>
        private const float ExperiencePerAttack = 0.25f;
        private const float BonusPerLevel = 0.005f;

        // The game's own damage receive step, run with a received identity in effect.
        private static readonly Action<Character, long, HitData> ReceiveDamage =
            AccessTools.MethodDelegate<Action<Character, long, HitData>>(AccessTools.Method(typeof(Character), "RPC_Damage"));

        // An identity sent ahead of the hit it belongs to, kept per target until that hit is received.
        private sealed class PendingAttack
        {
            internal long Sender;
            internal long Id;
        }

        /// <summary>
        /// One slot per target: a second identity sent before the hit arrives replaces the first.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, PendingAttack> Pending = new ConditionalWeakTable<Character, PendingAttack>();

        private static readonly Func<Character, Collider, short> WeakSpot =
            AccessTools.MethodDelegate<Func<Character, Collider, short>>(AccessTools.Method(typeof(Character), "FindWeakSpotIndex"));

        private static readonly AccessTools.FieldRef<Character, ZNetView> View =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

        private static readonly Func<Skills, Skills.SkillType, Skills.Skill> GetSkill =
            AccessTools.MethodDelegate<Func<Skills, Skills.SkillType, Skills.Skill>>(AccessTools.Method(typeof(Skills), "GetSkill"));

        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> AnimatorOf =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");

        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> AnimCharacter =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");

        private static readonly TempoScale Tempo = new();

        internal static Skills.SkillType Skill;

        // Kept so the skill's icon can be set once the game's skills exist.
        private static SkillConfig _skillConfig;

        // The attacks already credited to the local player, so each attack earns experience once.
        private static Player _creditOwner;
        private static AttackCredits _credits;

        private static bool On => CaltabexSkills.On && Cfg.CombatTempo != null && Cfg.CombatTempo.Value;

        internal static void Init()
        {
            _skillConfig = new SkillConfig
            {
                Identifier = "zenderen.valheim.tortatra.combattempo",
                Name = "$betrskills.tempo.name",
                Description = "$betrskills.tempo.description",
                IncreaseStep = 1f,
            };
            Skill = SkillManager.Instance.AddSkill(_skillConfig);
        }

        /// <summary>
        /// The table refuses a key it already holds, so an old entry is removed before the new one
        /// is added.
        /// </summary>
        private static void Remember(object source, AttackIdentity identity)
        {
            Attacks.Remove(source);
            Attacks.Add(source, identity);
        }

        // The reserved skill borrows the game's Swords icon.
        private static void UseVanillaIcon(List<Skills.SkillDef> definitions)
        {
            // Runs only after the skill is registered; with no Swords entry or no icon on it,
            // nothing is changed.
            if (Skill == Skills.SkillType.None || definitions == null) return;
            Sprite icon = null;
            foreach (var definition in definitions)
                if (definition.m_skill == Skills.SkillType.Swords)
                {
                    icon = definition.m_icon;
                    break;
                }
            if (icon == null) return;
            if (_skillConfig != null) _skillConfig.Icon = icon;
            foreach (var definition in definitions)
                if (definition.m_skill == Skill) definition.m_icon = icon;
        }

        // Half a percent more per whole level, from nothing at level nought to one and a half times at level one hundred.
        internal static float Factor(float level) => 1f + Math.Min(100f, Math.Max(0f, Mathf.Floor(level))) * BonusPerLevel;

        /// <summary>
        /// Hits with no skill, the All pseudo skill, or zero, negative, infinite or NaN damage
        /// never train the tempo skill.
        /// </summary>
        internal static bool Trainable(Skills.SkillType skill, float damage) =>
            skill != Skills.SkillType.None && skill != Skills.SkillType.All && damage > 0f &&
                !float.IsInfinity(damage) && !float.IsNaN(damage);

        private static void Award(Player player, long attack)
        {
            // Experience is only raised on the machine that owns the player, so a remote copy of a
            // player never trains itself.
            if (!On || Skill == Skills.SkillType.None || player != Player.m_localPlayer || player.IsDead()) return;
            // A new local player, as after a respawn or a character switch, starts with an empty
            // record of credited attacks.
            if (_creditOwner != player)
            {
                _creditOwner = player;
                _credits = new AttackCredits();
            }
            // Take answers false for an identity already seen, so several targets hit by one swing
            // still give a single award.
            if (_credits.Take(attack)) player.RaiseSkill(Skill, ExperiencePerAttack);
        }

        private static float LocalFactor(Character character)
        {
            // Every character but the local player animates at the game's own speed, and so does
            // the local player while the feature is off.
            if (!On || Skill == Skills.SkillType.None || character == null || character != Player.m_localPlayer) return 1f;
            return Factor(GetSkill(character.GetSkills(), Skill).m_level);
        }

        // A damage packet that carries the attack identity: the game's own receive step runs with that
        // identity in effect, and the previous one is restored afterwards.
        [HarmonyPatch(typeof(Character), "Awake")]
        private static class RegisterDamageRpc
        {
            private static void Postfix(Character __instance)
            {
                var nview = View(__instance);
                if (nview == null || !nview.IsValid()) return;
                // The previous identity is put back in a finally block, so a nested or throwing
                // receive step cannot leak an identity into later hits.
                nview.Register<HitData, long>(DamageRpc, (sender, hit, attack) =>
                {
                    var previous = _confirmedAttack;
                    _confirmedAttack = attack;
                    try { ReceiveDamage(__instance, sender, hit); }
                    finally { _confirmedAttack = previous; }
                });
                nview.Register<long>(AttackRpc, (sender, attack) =>
                {
                    // Remove then Add, because the weak table throws on a key it already holds.
                    Pending.Remove(__instance);
                    Pending.Add(__instance, new PendingAttack { Sender = sender, Id = attack });
                });
            }
        }

        // The owner of the attacked character gets the attack identity ahead of the damage, when the
        // hit comes from the running attack of the local player.
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class SendAttackIdentity
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Only hits whose attacker is the owner of the running source are tagged; damage
                // from other characters during the same code passes untouched.
                if (!On || _source == null || _source.Owner != (UnityEngine.Object)hit.GetAttacker()) return;
                var nview = View(__instance);
                if (nview != null && nview.IsValid()) nview.InvokeRPC(AttackRpc, _source.Id);
            }
        }

        // An identity sent ahead of a hit is consumed by the next hit received from the same sender;
        // the previous value is restored afterwards.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class ReceiveAttackIdentity
        {
            private static void Prefix(Character __instance, long sender, out long __state)
            {
                __state = _confirmedAttack;
                PendingAttack pending;
                // The pending identity is taken on any hit, even one from another sender, so a
                // stale identity never waits for a later hit.
                if (!Pending.TryGetValue(__instance, out pending)) return;
                Pending.Remove(__instance);
                if (pending.Sender == sender) _confirmedAttack = pending.Id;
            }

            /// <summary>
            /// A finalizer rather than a postfix, so the identity is restored even when the game's
            /// method throws.
            /// </summary>
            private static void Finalizer(long __state) => _confirmedAttack = __state;
        }

        [HarmonyPatch(typeof(Skills), "Awake")]
        private static class SkillPresentation
        {
            /// <summary>
            /// Runs after Jotunn has added its skills, so the reserved skill's definition is
            /// already in the list.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("com.jotunn.jotunn")]
            private static void Postfix(Skills __instance) => UseVanillaIcon(__instance.m_skills);
        }

        // The attacker's own machine awards the experience a landed hit earns.
        [HarmonyPatch(typeof(Player), "Awake")]
        private static class RegisterHitRpc
        {
            private static void Postfix(Player __instance)
            {
                var view = View(__instance);
                if (view != null && view.IsValid())
                    view.Register<long>(ExperienceRpc, (sender, attack) =>
                    {
                        // Every copy of the player registers the handler, but only the owning
                        // machine awards.
                        if (view.IsOwner()) Award(__instance, attack);
                    });
            }
        }

        // The received hit is handed to Hit at the one point where the game reads its poison damage.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class ConfirmHit
        {
            internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var code = new List<CodeInstruction>(instructions);
                var damage = AccessTools.Field(typeof(HitData), "m_damage");
                var poison = AccessTools.Field(typeof(HitData.DamageTypes), "m_poison");
                var at = -1;
                // Looks for the load of the hit argument, its damage field and that field's poison
                // value, which appears exactly once in the method.
                for (var i = 0; i + 2 < code.Count; ++i)
                {
                    if (code[i].opcode != OpCodes.Ldarg_2 || !code[i + 1].LoadsField(damage, true) || !code[i + 2].LoadsField(poison)) continue;
                    // Two or more matches, or none, stop the patch outright instead of hooking a
                    // wrong spot.
                    if (at >= 0) throw new InvalidOperationException("Combat tempo: ambiguous damage confirmation point.");
                    at = i;
                }
                if (at < 0) throw new InvalidOperationException("Combat tempo: damage confirmation point not found.");

                // Labels and exception blocks move to the first inserted instruction, so jumps
                // that reached the old point now run the call as well.
                var first = new CodeInstruction(OpCodes.Ldarg_0);
                first.labels.AddRange(code[at].labels);
                first.blocks.AddRange(code[at].blocks);
                code[at].labels.Clear();
                code[at].blocks.Clear();
                code.InsertRange(at, new[]
                {
                    first,
                    new CodeInstruction(OpCodes.Ldarg_2),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AttackSpeed), "Hit")),
                });
                return code;
            }
        }

        // Rows of the reserved skill show its own name, with the skill prefix while the feature is on.
        [HarmonyPatch(typeof(Localization), "Translate")]
        private static class SkillTexts
        {
            private static string _nameKey;

            private static void Postfix(string word, ref string __result)
            {
                // Built lazily, because the skill number is only known after registration.
                _nameKey ??= "skill_" + Skill.ToString().ToLowerInvariant();
                if (word == _nameKey || word == "betrskills.tempo.name")
                {
                    __result = Loc.T("betrskills.tempo.name");
                    if (CaltabexSkills.On) __result = Loc.T("betrskills.prefix").Replace("{0}", __result);
                }
                else if (word == "betrskills.tempo.description")
                    __result = Loc.T(word);
            }
        }

        [HarmonyPatch(typeof(SkillsDialog), "Setup")]
        private static class Tooltip
        {
            private static readonly AccessTools.FieldRef<SkillsDialog, List<GameObject>> Elements =
                AccessTools.FieldRefAccess<SkillsDialog, List<GameObject>>("m_elements");

            private static void Postfix(SkillsDialog __instance, Player player)
            {
                if (!On || player == null) return;
                var skills = player.GetSkills().GetSkillList();
                var elements = Elements(__instance);
                // Skill rows and dialog elements are matched by position; the walk stops at the
                // shorter list.
                for (var i = 0; i < skills.Count && i < elements.Count; ++i)
                {
                    if (skills[i].m_info.m_skill != Skill || elements[i] == null) continue;
                    var tooltip = elements[i].GetComponentInChildren<UITooltip>();
                    if (tooltip != null)
                        tooltip.m_text += "\n\n<color=orange>" + Loc.T("betrskills.tempo.bonus")
                            .Replace("{0}", ((Factor(skills[i].m_level) - 1f) * 100f).ToString("0.#")) + "</color>";
                }
            }
        }

        // Called from the game's damage handling once a hit is accepted: the attack behind it earns its
        // owner experience, here when the owner is the local player, otherwise on the owner's machine.
        private static void Hit(Character target, HitData hit)
        {
            if (!On || _confirmedAttack <= 0 || !Trainable(hit.m_skill, hit.GetTotalDamage())) return;
            var owner = hit.GetAttacker() as Player;
            // Self-hits and hits on a target already at zero health earn nothing.
            if (owner == null || target == owner || target.GetHealth() <= 0f) return;

            if (owner == Player.m_localPlayer) Award(owner, _confirmedAttack);
            else
            {
                var nview = View(owner);
                // A remote attacker gets the request on its own player object; its owner awards it
                // there.
                if (nview != null && nview.IsValid()) nview.InvokeRPC(ExperienceRpc, _confirmedAttack);
            }
        }

        // A new attack of the local player starts at the game's speed times the skill's factor.
        [HarmonyPatch(typeof(Attack), "Start")]
        private static class AttackBegins
        {
            private static void Postfix(Humanoid character, CharacterAnimEvent animEvent, bool __result)
            {
                if (!__result || animEvent == null) return;
                var factor = LocalFactor(character);
                // A factor of exactly one leaves the animator alone.
                if (factor == 1f) return;
                var animator = AnimatorOf(animEvent);
                // An animator frozen near zero speed is not touched, so a stop set by the game is
                // not overridden.
                if (animator == null || animator.speed < 0.01f) return;
                // The remembered game speed is the base, so the factor is applied once and does
                // not compound with the speed already scaled.
                animator.speed = Tempo.Game(animator) * factor;
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        private static class ClipSpeed
        {
            private static void Prefix(CharacterAnimEvent __instance, ref float speedScale)
            {
                var character = AnimCharacter(__instance);
                if (character == null || character != Player.m_localPlayer) return;
                // The speed the game asks for is recorded before scaling, so it can be restored at
                // the right base later.
                Tempo.GameSet(AnimatorOf(__instance), speedScale);
                if (!character.InAttack()) return;
                var factor = LocalFactor(character);
                if (factor != 1f) speedScale *= factor;
            }
        }

        // Outside any attack, minor action or emote, the remembered game speed goes back to normal.
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class Resting
        {
            private static void Postfix(CharacterAnimEvent __instance)
            {
                var character = AnimCharacter(__instance);
                if (character == null || character != Player.m_localPlayer) return;
                // Resetting only when the character is idle and free to move keeps a game slowdown
                // in force for the action that set it.
                if (!character.InAttack() && !character.InMinorAction() && !character.InEmote() &&
                    character.CanMove()) Tempo.GameSet(AnimatorOf(__instance), 1f);
            }
        }

        [HarmonyPatch(typeof(Attack), "Start")]
        private static class StartedAttack
        {
            private static void Postfix(Attack __instance, Humanoid ___m_character, bool __result)
            {
                if (!On || !__result || ___m_character != Player.m_localPlayer) return;
                // Identities start at one and rise; zero means no confirmed attack, which is why
                // Hit ignores values of zero or below.
                Remember(__instance, new AttackIdentity { Id = ++_nextAttack, Owner = Player.m_localPlayer });
            }
        }

        [HarmonyPatch(typeof(Attack), "StartWithoutAnimation")]
        private static class StartedWithoutAnimation
        {
            private static void Postfix(Attack __instance, Humanoid ___m_character)
            {
                if (On && ___m_character == Player.m_localPlayer)
                    Remember(__instance, new AttackIdentity { Id = ++_nextAttack, Owner = Player.m_localPlayer });
            }
        }

        // While an attack, a projectile or an area effect runs its hit code, its identity is the
        // active source; the previous one is restored afterwards.
        [HarmonyPatch]
        private static class AttackContext
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Attack), "OnAttackTrigger");
                yield return AccessTools.Method(typeof(Attack), "FireProjectileBurst");
                yield return AccessTools.Method(typeof(Attack), "DoMeleeAttack");
                yield return AccessTools.Method(typeof(Attack), "DoAreaAttack");
                yield return AccessTools.Method(typeof(Projectile), "OnHit");
                yield return AccessTools.Method(typeof(Projectile), "DoAOE");
                yield return AccessTools.Method(typeof(Projectile), "SpawnOnHit");
                yield return AccessTools.Method(typeof(Aoe), "OnHit");
            }

            private static void Prefix(object __instance, out AttackIdentity __state)
            {
                __state = _source;
                // Objects never remembered, or all objects while the feature is off, run with no
                // source.
                _source = On && Attacks.TryGetValue(__instance, out var identity) ? identity : null;
            }

            private static void Finalizer(AttackIdentity __state) => _source = __state;
        }

        [HarmonyPatch]
        private static class SpawnedProjectile
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Projectile), "Setup");
                yield return AccessTools.Method(typeof(Aoe), "Setup");
            }

            private static void Postfix(object __instance, Character __0)
            {
                // A projectile or area effect set up by the running attack inherits its identity,
                // so its later hits still trace back to that attack.
                if (On && _source != null && __0 == _source.Owner) Remember(__instance, _source);
            }
        }
    }
}
