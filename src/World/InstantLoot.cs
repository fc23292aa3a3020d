using System;
using TortaTra.Core;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.World
{
    /// <summary>
    /// Spawns a dead creature's loot as soon as its ragdoll is set up instead of when the
    /// ragdoll is removed. Only the owner of a ragdoll with pending drops spawns them, and the
    /// pending count is cleared afterwards so they drop only once.
    /// </summary>
    internal static class InstantLoot
    {
        private static bool On =>
            Config.Cfg.ModEnabled != null && Config.Cfg.ModEnabled.Value &&
            Config.Cfg.InstantLoot != null && Config.Cfg.InstantLoot.Value;

        /// <summary>
        /// Built once through reflection; SpawnLoot is not public on Ragdoll.
        /// </summary>
        private static readonly Action<Ragdoll, Vector3> SpawnLoot =
            AccessTools.MethodDelegate<Action<Ragdoll, Vector3>>(AccessTools.Method(typeof(Ragdoll), "SpawnLoot"));

        [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
        private static class SetupPatch
        {
            private static void Postfix(Ragdoll __instance)
            {
                if (!On) return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Only the owner spawns, so peers that also run Setup do not drop the loot again.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                ZDO zdo = view.GetZDO();
                // Zero or fewer pending drops means nothing is left, including after this patch
                // has already run once.
                if (zdo.GetInt(ZDOVars.s_drops, 0) <= 0) return;
                Vector3 pos = __instance.m_lootSpawnJoint != null
                    ? __instance.m_lootSpawnJoint.transform.position
                    : __instance.GetAverageBodyPosition();
                SpawnLoot(__instance, pos);
                // Set to zero after spawning so the game's own spawn on ragdoll removal finds
                // nothing to drop.
                zdo.Set(ZDOVars.s_drops, 0);
            }
        }
    }
}
