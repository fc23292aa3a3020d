/*
 * A prefix on VisEquipment.SetHelmetItem swaps the item hash for 0 on the local player's model
 * while ShowHelmet is off. A change to ShowHelmet calls Refresh, which sends the currently worn
 * helmet again so the model updates at once.
 */
using TortaTra.Config;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Visuals
{
    /// <summary>
    /// Hides the worn helmet on the own character's third-person model only; remote players'
    /// models are never touched.
    /// </summary>
    internal static class HiddenHelmet
    {
        internal static void Init()
        {
            Cfg.ShowHelmet.SettingChanged += (sender, args) => Refresh();
        }

        private static bool IsOwn(VisEquipment equipment)
        {
            Player local = Player.m_localPlayer;
            // This compares game objects; Refresh reads VisEquipment from the player's own object.
            return local != null && equipment.gameObject == local.gameObject;
        }

        private static void Refresh()
        {
            Player player = Player.m_localPlayer;
            VisEquipment equipment = player != null ? player.GetComponent<VisEquipment>() : null;
            if (equipment == null) return;
            ItemDrop.ItemData helmet = HelmetOf(player);
            // With ShowHelmet off, the prefix turns this hash into 0. With it on, the stable hash
            // of the prefab name brings the model back; no helmet sends 0.
            equipment.SetHelmetItem(helmet?.m_dropPrefab != null ? helmet.m_dropPrefab.name.GetStableHashCode() : 0);
        }

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HelmetOf =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetHelmetItem))]
        private static class SetHelmetPatch
        {
            private static void Prefix(VisEquipment __instance, ref int itemHash)
            {
                // A hash that is already 0 needs no change and skips the ownership check.
                if (itemHash != 0 && !Cfg.ShowHelmet.Value && IsOwn(__instance)) itemHash = 0;
            }
        }
    }
}
