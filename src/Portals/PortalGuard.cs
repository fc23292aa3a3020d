/*
 * Makes portal structures indestructible and untargetable while both config switches are on. When
 * a portal wakes, the WearNTear and Piece found on it or its parents go into two sets, and the
 * matching OnDestroy postfixes remove them again. Damage prefixes on WearNTear skip the game's
 * code for recorded walls, and target-check postfixes turn a true answer into false for recorded
 * pieces.
 */
using System.Collections.Generic;
using TortaTra.Config;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Portals
{
    internal static class PortalGuard
    {
        /// <summary>
        /// Reads false until both config entries exist, so any patch that runs before the config is
        /// bound behaves as in the unmodified game.
        /// </summary>
        private static bool On
        {
            get { return Cfg.ModEnabled != null && Cfg.ModEnabled.Value && Cfg.ProtectPortals != null && Cfg.ProtectPortals.Value; }
        }

        /// <summary>
        /// Each set holds a component once, so several portal Awakes under one parent add no
        /// duplicates.
        /// </summary>
        private static readonly HashSet<WearNTear> Walls = new HashSet<WearNTear>();
        private static readonly HashSet<Piece> Pieces = new HashSet<Piece>();

        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        private static class RememberPatch
        {
            private static void Postfix(TeleportWorld __instance)
            {
                // GetComponentInParent searches the portal's own object first and then its
                // parents, so a portal that is built as a piece still finds its wear component.
                WearNTear wall = __instance.GetComponentInParent<WearNTear>();
                if (wall != null)
                {
                    Walls.Add(wall);
                }
                Piece piece = __instance.GetComponentInParent<Piece>();
                if (piece != null)
                {
                    Pieces.Add(piece);
                }
            }
        }

        [HarmonyPatch(typeof(WearNTear), "OnDestroy")]
        private static class ForgetWallPatch
        {
            private static void Postfix(WearNTear __instance)
            {
                Walls.Remove(__instance);
            }
        }

        [HarmonyPatch(typeof(Piece), "OnDestroy")]
        private static class ForgetPiecePatch
        {
            private static void Postfix(Piece __instance)
            {
                Pieces.Remove(__instance);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static class HitPatch
        {
            /// <summary>
            /// Returning false makes Harmony skip the original RPC handler, so no damage is
            /// applied. The hit point is used only to place the immune text.
            /// </summary>
            private static bool Prefix(WearNTear __instance, HitData hit)
            {
                if (!On || !Walls.Contains(__instance))
                {
                    return true;
                }
                if (hit != null && DamageText.instance != null)
                {
                    DamageText.instance.ShowText(DamageText.TextType.Immune, hit.m_point, 0f, false);
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        private static class DamagePatch
        {
            private static bool Prefix(WearNTear __instance, ref bool __result)
            {
                if (!On || !Walls.Contains(__instance))
                {
                    return true;
                }
                // ApplyDamage reports false to its caller as though nothing was damaged, and the
                // original method is skipped.
                __result = false;
                return false;
            }
        }

        // Keeps creatures from choosing the portal as a target.
        [HarmonyPatch(typeof(Piece), "IsPriorityTarget")]
        private static class PriorityTargetPatch
        {
            private static void Postfix(Piece __instance, ref bool __result)
            {
                if (__result && On && Pieces.Contains(__instance))
                {
                    __result = false;
                }
            }
        }

        [HarmonyPatch(typeof(Piece), "IsRandomTarget")]
        private static class RandomTargetPatch
        {
            private static void Postfix(Piece __instance, ref bool __result)
            {
                if (__result && On && Pieces.Contains(__instance))
                {
                    __result = false;
                }
            }
        }
    }
}
