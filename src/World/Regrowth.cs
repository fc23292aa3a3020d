using System;
using System.Collections.Generic;
using TortaTra.Core;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.World
{
    /// <summary>
    /// World chests and one-time creature camps renew after a configurable number of days.
    /// A world chest whose inventory became empty is noted with a time; once the days have
    /// passed and its stored inventory is still empty, its default-items flag is cleared when
    /// it loads, so the game fills it again.
    /// A once-only spawner whose spawned creature no longer exists is noted the same way; once
    /// the days have passed, its connection is removed when it loads, so the game's own
    /// spawner logic can spawn the creature again.
    /// </summary>
    internal static class Regrowth
    {
        /// <summary>
        /// ZDO keys for the time in ticks since empty or gone; 0 means no countdown is running.
        /// </summary>
        private const string EmptySince = "TortaTra_regrow_empty";
        private const string GoneSince = "TortaTra_regrow_gone";

        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Container, Inventory> ContainerInventory =
            AccessTools.FieldRefAccess<Container, Inventory>("m_inventory");
        private static readonly AccessTools.FieldRef<Container, Piece> ContainerPiece =
            AccessTools.FieldRefAccess<Container, Piece>("m_piece");

        private static readonly AccessTools.FieldRef<CreatureSpawner, ZNetView> SpawnerView =
            AccessTools.FieldRefAccess<CreatureSpawner, ZNetView>("m_nview");

        private static bool Active =>
            Config.Cfg.ModEnabled != null && Config.Cfg.ModEnabled.Value && ZNet.instance != null;

        private static bool ChestsOn => Active && Config.Cfg.RegrowChests.Value;
        private static bool CampsOn => Active && Config.Cfg.RegrowCamps.Value;

        private static bool DaysOver(ZDO zdo, string key)
        {
            long since = zdo.GetLong(key, 0);
            // A missing note never counts as over.
            if (since == 0) return false;
            // Falls back to 1200 seconds per day when EnvMan is not available.
            long oneDay = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200;
            // Example: RegrowDays 3 with 1200 second days needs 3600 seconds since the note was
            // written.
            return (ZNet.instance.GetTime().Ticks - since) / (double)TimeSpan.TicksPerSecond
                >= (double)Config.Cfg.RegrowDays.Value * oneDay;
        }

        /// <summary>
        /// A chest counts for regrowth only when it is not destroyed once empty, has a default
        /// loot table, was not built by a player, and is not a tombstone.
        /// </summary>
        private static bool WorldChest(Container chest, Piece piece)
        {
            if (chest.m_autoDestroyEmpty) return false;
            if (chest.m_defaultItems == null || chest.m_defaultItems.m_drops == null ||
                chest.m_defaultItems.m_drops.Count == 0) return false;
            // A non-zero creator id means a player built the piece.
            if (piece != null && piece.GetCreator() != 0L) return false;
            if (chest.GetComponent<TombStone>() != null) return false;
            return true;
        }

        /// <summary>
        /// Whether the stored inventory is empty, read the way the game writes it: version
        /// 108 and above store a UShort count, anything older a Int32.
        /// </summary>
        private static bool StoredEmpty(ZDO zdo)
        {
            // Reads the stored bytes instead of the live inventory, because this runs in Awake
            // before the inventory is loaded.
            byte[] bytes = zdo.GetByteArray(ZDOVars.s_items, null);
            if (bytes == null || bytes.Length == 0) return true;
            try
            {
                ZPackage pkg = new ZPackage(bytes);
                // The first int read is the version; it decides the width of the item count that
                // follows.
                int count = pkg.ReadInt() >= 108 ? pkg.ReadUShort() : pkg.ReadInt();
                return count == 0;
            }
            catch (Exception)
            {
                // Bytes that cannot be read count as not empty, so the chest is not refilled on
                // top of unknown contents.
                return false;
            }
        }

        /// <summary>
        /// A spawner counts as once-only when it has no respawn time of its own, has a creature
        /// prefab, and that creature may return.
        /// </summary>
        private static bool OnceSpawner(CreatureSpawner spawner)
        {
            // A spawner with its own respawn time already returns its creature and is left alone.
            if (spawner.m_respawnTimeMinuts > 0f) return false;
            if (spawner.m_creaturePrefab == null) return false;
            return MayReturn(spawner.m_creaturePrefab);
        }

        /// <summary>
        /// Keyed by prefab and never cleared, so each prefab is checked only once per session.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> Returns = new Dictionary<GameObject, bool>();

        private static bool MayReturn(GameObject prefab)
        {
            bool cached;
            if (Returns.TryGetValue(prefab, out cached)) return cached;
            bool result = false;
            Character character = prefab.GetComponent<Character>();
            // Bosses and creatures that start an event or set a global key on death never return.
            if (character != null && !character.m_boss &&
                string.IsNullOrEmpty(character.m_bossEvent) && string.IsNullOrEmpty(character.m_defeatSetGlobalKey))
            {
                result = true;
                CharacterDrop drops = prefab.GetComponent<CharacterDrop>();
                if (drops != null)
                {
                    foreach (CharacterDrop.Drop d in drops.m_drops)
                    {
                        ItemDrop item = d != null && d.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
                        if (item == null) continue;
                        ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
                        // A creature that drops a quest item or a non-teleportable item does not return.
                        if (shared.m_questItem || !shared.m_teleportable)
                        {
                            result = false;
                            break;
                        }
                    }
                }
            }
            Returns[prefab] = result;
            return result;
        }

        /// <summary>
        /// Notes the time a world chest's inventory became empty, and clears the note once it
        /// holds items again.
        /// </summary>
        [HarmonyPatch(typeof(Container), "CheckForChanges")]
        private static class NoteEmptyPatch
        {
            private static void Postfix(Container __instance)
            {
                if (!ChestsOn) return;
                ZNetView view = ContainerView(__instance);
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                Inventory inv = ContainerInventory(__instance);
                if (inv == null) return;
                if (!WorldChest(__instance, ContainerPiece(__instance))) return;
                ZDO zdo = view.GetZDO();
                bool empty = inv.NrOfItems() == 0;
                long since = zdo.GetLong(EmptySince, 0);
                // Only the first empty check writes the time, so the countdown is not restarted
                // every time this runs.
                if (empty && since == 0) zdo.Set(EmptySince, ZNet.instance.GetTime().Ticks);
                else if (!empty && since != 0) zdo.Set(EmptySince, 0L);
            }
        }

        /// <summary>
        /// When a world chest loads after its countdown has passed and its stored inventory
        /// still reads empty, clears the default-items flag so the game adds its loot again.
        /// </summary>
        [HarmonyPatch(typeof(Container), "Awake")]
        private static class RefillPatch
        {
            private static void Prefix(Container __instance)
            {
                if (!ChestsOn) return;
                // The ZNetView may sit on a root object set by m_rootObjectOverride.
                ZNetView view = __instance.m_rootObjectOverride
                    ? __instance.m_rootObjectOverride.GetComponent<ZNetView>() : __instance.GetComponent<ZNetView>();
                ZDO zdo = view != null ? view.GetZDO() : null;
                if (zdo == null || !view.IsOwner()) return;
                if (!WorldChest(__instance, __instance.GetComponent<Piece>())) return;
                // Only a chest that already received its default items is reset; a fresh chest
                // gets them anyway.
                if (!zdo.GetBool(ZDOVars.s_addedDefaultItems, false)) return;
                if (!DaysOver(zdo, EmptySince)) return;
                if (!StoredEmpty(zdo)) return;
                // With the flag cleared, the game's own Awake adds the default items again.
                zdo.Set(ZDOVars.s_addedDefaultItems, false);
                // The note is cleared so the next countdown starts only once the chest is emptied
                // again.
                zdo.Set(EmptySince, 0L);
            }
        }

        /// <summary>
        /// Notes the time a once-only spawner's spawned creature stopped existing, and clears
        /// the note while it exists.
        /// </summary>
        [HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
        private static class NoteGonePatch
        {
            private static void Prefix(CreatureSpawner __instance)
            {
                if (!CampsOn) return;
                ZNetView view = SpawnerView(__instance);
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                if (!OnceSpawner(__instance)) return;
                ZDO zdo = view.GetZDO();
                ZDOConnection connection = zdo.GetConnection();
                if (connection == null || connection.m_type != ZDOExtraData.ConnectionType.Spawned) return;
                // A missing ZDO for the target means the spawned creature no longer exists
                // anywhere.
                bool gone = ZDOMan.instance.GetZDO(connection.m_target) == null;
                long since = zdo.GetLong(GoneSince, 0);
                if (gone && since == 0) zdo.Set(GoneSince, ZNet.instance.GetTime().Ticks);
                else if (!gone && since != 0) zdo.Set(GoneSince, 0L);
            }
        }

        /// <summary>
        /// When a once-only spawner loads after its countdown has passed, removes its
        /// connection to the creature that no longer exists, so the game's spawner logic can
        /// spawn it again.
        /// </summary>
        [HarmonyPatch(typeof(CreatureSpawner), "Awake")]
        private static class ReturnPatch
        {
            private static void Prefix(CreatureSpawner __instance)
            {
                if (!CampsOn) return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                ZDO zdo = view != null ? view.GetZDO() : null;
                if (zdo == null || !view.IsOwner()) return;
                if (!OnceSpawner(__instance)) return;
                if (!DaysOver(zdo, GoneSince)) return;
                ZDOConnection connection = zdo.GetConnection();
                if (connection == null || connection.m_type != ZDOExtraData.ConnectionType.Spawned) return;
                // The creature still exists: keep the connection so it is not doubled.
                if (ZDOMan.instance.GetZDO(connection.m_target) != null) return;
                // Without a connection the spawner treats its creature as never spawned.
                zdo.SetConnection(ZDOExtraData.ConnectionType.None, ZDOID.None);
                zdo.Set(GoneSince, 0L);
            }
        }
    }
}
