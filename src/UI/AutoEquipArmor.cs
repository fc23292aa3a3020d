/*
 * Equips armour the local player picks up, and armour or marked gear taken from a grave, when the
 * feature is on and the matching slot is empty. Pickups are caught through Humanoid.Pickup. For
 * graves, qualifying items are noted before the take-all response moves them, then matched in the
 * player's carried items by name, quality and variant. Gear counts there only if DeathPatch
 * stamped it as equipped at death. TryQueue equips at once or queues a tagged equip action. When
 * the queue reaches that action, PreserveWorn re-checks that the item is still held and the slot
 * still free, and cancels the equip otherwise.
 */
using System;
using System.Collections.Generic;
using TortaTra.Backpacks;
using TortaTra.Config;
using UnityEngine;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace TortaTra.UI
{
    internal static class AutoEquipArmor
    {
        /// <summary>
        /// The feature is off if the config entry is missing or false, or if Plugin.Active is
        /// false.
        /// </summary>
        private static bool On =>
            Cfg.AutoEquipArmor != null && Cfg.AutoEquipArmor.Value && Plugin.Active;

        /// <summary>
        /// Harmony-bound accessors to the player's equip queueing method, its action list and the
        /// worn-slot fields, built once and reused on each call.
        /// </summary>
        private static readonly Action<Player, ItemDrop.ItemData> Queue =
            AccessTools.MethodDelegate<Action<Player, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Player), "QueueEquipAction"));

        private static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>>
            Actions = AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>
            Helmet = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem"),
            Chest = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem"),
            Legs = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem"),
            Shoulder = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem"),
            Right = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem"),
            Left = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem"),
            Utility = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem"),
            Trinket = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");

        /// <summary>Equip actions this class queued itself.</summary>
        private static readonly ConditionalWeakTable<Player.MinorActionData, object>
            Automatic = new ConditionalWeakTable<Player.MinorActionData, object>();

        /// <summary>
        /// The single value stored for each tagged action; only whether a key is present matters.
        /// The weak table does not keep an action alive once nothing else refers to it.
        /// </summary>
        private static readonly object Marker = new object();

        /// <summary>What the grave held, matched again by name, quality and variant once
        /// it is in the pack.</summary>
        private struct Piece
        {
            public string Name;
            public int Quality;
            public int Variant;
        }

        /// <summary>
        /// Pairs a tagged action at the head of the queue with its player for the length of one
        /// UpdateActionQueue call.
        /// </summary>
        private struct Running
        {
            public Player Player;
            public Player.MinorActionData Action;
        }

        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        private static class Pickup
        {
            /// <summary>
            /// Keeps the ItemDrop in __state only when the local player picks up armour with
            /// autoequip on; a null __state makes the postfix do nothing.
            /// </summary>
            private static void Prefix(Humanoid __instance, GameObject go, bool autoequip, out ItemDrop __state)
            {
                __state = null;
                if (!On || !autoequip || __instance != Player.m_localPlayer || !go)
                    return;

                ItemDrop item = go.GetComponent<ItemDrop>();
                if (Armor(item?.m_itemData))
                    __state = item;
            }

            /// <summary>
            /// Runs after other postfixes; only a pickup that succeeded (__result true) is followed
            /// up.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Humanoid __instance, bool __result, ItemDrop __state)
            {
                if (__result && __state?.m_itemData != null)
                    TryQueue(__instance as Player, __state.m_itemData, false);
            }
        }

        /// <summary>
        /// Helmet, chest and leg items always count; a shoulder item counts unless BackpackItem.Is
        /// accepts it.
        /// </summary>
        private static bool Armor(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
                return false;

            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                    return true;
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return !BackpackItem.Is(item);
            }
            return false;
        }

        private static bool Gear(ItemDrop.ItemData item)
        {
            // Only non-stacking items of the listed hand, tool, utility and trinket types count;
            // anything with a max stack above 1 is rejected first.
            if (item?.m_shared == null || item.m_shared.m_maxStackSize > 1)
                return false;

            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns what occupies the slot this type would use. Bows, shields and left-handed
        /// two-handers check the left hand; one-handers, torches and tools check the right. A
        /// two-handed weapon sees the slot as taken if either hand holds something. Unlisted types
        /// give null.
        /// </summary>
        private static ItemDrop.ItemData Worn(Player player, ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Chest: return Chest(player);
                case ItemDrop.ItemData.ItemType.Helmet: return Helmet(player);
                case ItemDrop.ItemData.ItemType.Legs: return Legs(player);
                case ItemDrop.ItemData.ItemType.Shoulder: return Shoulder(player);
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return Left(player);
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return Right(player);
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon: return Right(player) ?? Left(player);
                case ItemDrop.ItemData.ItemType.Utility: return Utility(player);
                case ItemDrop.ItemData.ItemType.Trinket: return Trinket(player);
            }
            return null;
        }

        private static bool WornAtDeath(ItemDrop.ItemData item) =>
            item?.m_customData != null && item.m_customData.ContainsKey(WornKey);

        /// <summary>
        /// Armour qualifies from any source, other gear only when fromGrave is true. Items already
        /// equipped or with durability in use at 0 or below are skipped. So is any item whose slot
        /// is filled or that ExtraInventory.Holding does not report.
        /// </summary>
        private static void TryQueue(Player player, ItemDrop.ItemData item, bool fromGrave)
        {
            if (!On || player == null || player != Player.m_localPlayer || player.IsDead())
                return;
            if (!Armor(item) && !(fromGrave && Gear(item)))
                return;
            if (item.m_equipped || (item.m_shared.m_useDurability && item.m_durability <= 0f))
                return;

            Inventory holding = ExtraInventory.Holding(player, item);
            if (holding == null || Worn(player, item.m_shared.m_itemType) != null)
                return;

            List<Player.MinorActionData> actions = Actions(player);
            // A pending equip or unequip of the same item type already decides that slot; e.g. a
            // queued helmet unequip stops a new helmet from being queued.
            foreach (Player.MinorActionData action in actions)
            {
                if (action.m_type == Player.MinorActionData.ActionType.Equip ||
                    action.m_type == Player.MinorActionData.ActionType.Unequip)
                {
                    if (action.m_item?.m_shared?.m_itemType == item.m_shared.m_itemType)
                        return;
                }
            }

            // Items with no equip time are equipped at once, leaving no queue entry to tag.
            if (item.m_shared.m_equipDuration <= 0f)
            {
                player.EquipItem(item);
                return;
            }

            Queue(player, item);
            // If the list is still empty, or its last entry is not an equip of this item, the
            // queue call added nothing that can be recognised, so nothing is tagged.
            if (actions.Count == 0)
                return;

            Player.MinorActionData last = actions[actions.Count - 1];
            if (last.m_type != Player.MinorActionData.ActionType.Equip || last.m_item != item)
                return;

            // The tag lets PreserveWorn find this action later; _everQueued lets QueueContext skip
            // its lookup until the first tag exists.
            Automatic.Add(last, Marker);
            _everQueued = true;
        }

        [HarmonyPatch(typeof(Player), "UpdateActionQueue")]
        private static class QueueContext
        {
            /// <summary>
            /// Saves the outer _running in __state and clears it, so this call never sees an action
            /// left over from another. _running points at the head action only if it is the local
            /// player's and carries a tag.
            /// </summary>
            private static void Prefix(Player __instance, out Running __state)
            {
                __state = AutoEquipArmor._running;
                AutoEquipArmor._running = default(Running);

                if (!_everQueued || __instance != Player.m_localPlayer)
                    return;

                List<Player.MinorActionData> actions = Actions(__instance);
                object marker;
                if (actions.Count > 0 && Automatic.TryGetValue(actions[0], out marker))
                    AutoEquipArmor._running = new Running { Player = __instance, Action = actions[0] };
            }

            /// <summary>
            /// A Harmony finalizer runs even when the original throws, so _running is always put
            /// back to the value the prefix saved.
            /// </summary>
            private static void Finalizer(Running __state)
            {
                AutoEquipArmor._running = __state;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class PreserveWorn
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                Player.MinorActionData action = AutoEquipArmor._running.Action;
                // Only the tagged item, equipped by the same Humanoid during its queue update, is
                // handled. Remove both tests for the tag and consumes it, so each tag is acted on
                // at most once.
                if (action == null || AutoEquipArmor._running.Player != __instance || action.m_item != item
                    || !AutoEquipArmor.Automatic.Remove(action))
                    return true;

                // The equip goes ahead if the feature is still on, the player alive, the item
                // still held and the slot still free. Otherwise it is cancelled with __result
                // false; e.g. when the player put on another helmet while this one waited in the
                // queue.
                if (AutoEquipArmor.On && !AutoEquipArmor._running.Player.IsDead() &&
                    ExtraInventory.Holding(AutoEquipArmor._running.Player, item) != null &&
                    AutoEquipArmor.Worn(AutoEquipArmor._running.Player, item.m_shared.m_itemType) == null)
                    return true;

                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        private static class DeathPatch
        {
            /// <summary>
            /// Runs before the grave is made. First strips old WornKey stamps from every carried
            /// item, then stamps only the gear equipped right now. Armour is not stamped, since
            /// GravePatch accepts armour by type alone.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance)
            {
                if (!Plugin.Active || __instance != Player.m_localPlayer)
                    return;

                try
                {
                    // The shared buffer is emptied again in finally, so no item references are
                    // kept past this call.
                    Carried.Clear();
                    ExtraInventory.CarriedItems(__instance, Carried);
                    foreach (ItemDrop.ItemData item in Carried)
                    {
                        item.m_customData?.Remove(WornKey);
                        if (!item.m_equipped || !Gear(item))
                            continue;
                        if (item.m_customData == null)
                            item.m_customData = new Dictionary<string, string>();
                        item.m_customData[WornKey] = "1";
                    }
                }
                finally
                {
                    Carried.Clear();
                }
            }
        }

        /// <remarks>Stamped only on gear that was equipped at death.</remarks>
        private const string WornKey = "ew_worn";

        /// <summary>
        /// Set when the first action is tagged and never cleared.
        /// </summary>
        private static bool _everQueued;
        private static Running _running;
        /// <summary>
        /// Pieces noted by the grave prefix and consumed by the postfix of the same take-all
        /// response.
        /// </summary>
        private static readonly List<Piece> FromGrave = new List<Piece>(4);

        /// <remarks>One shared buffer, so the passes over the carried items allocate nothing.</remarks>
        private static readonly List<ItemDrop.ItemData> Carried = new List<ItemDrop.ItemData>(64);

        [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
        private static class GravePatch
        {
            /// <summary>
            /// FromGrave is cleared first, so an ignored response leaves nothing for the postfix.
            /// Only granted responses on a container with a TombStone count. Armour is noted by
            /// type, other gear only when it carries the death stamp.
            /// </summary>
            private static void Prefix(Container __instance, bool granted)
            {
                FromGrave.Clear();
                if (!On || !granted || Player.m_localPlayer == null ||
                    __instance.GetComponent<TombStone>() == null)
                    return;

                Inventory bag = __instance.GetInventory();
                if (bag == null)
                    return;

                foreach (ItemDrop.ItemData item in bag.GetAllItems())
                    if (Armor(item) || (WornAtDeath(item) && Gear(item)))
                        FromGrave.Add(new Piece
                        {
                            Name = item.m_shared.m_name,
                            Quality = item.m_quality,
                            Variant = item.m_variant
                        });
            }

            /// <summary>
            /// Matches each noted piece to an unequipped carried item with the same name, quality
            /// and variant; break stops at the first match, so each piece leads to at most one
            /// TryQueue call.
            /// </summary>
            private static void Postfix()
            {
                if (FromGrave.Count == 0)
                    return;

                Player player = Player.m_localPlayer;
                try
                {
                    if (player == null)
                        return;
                    Carried.Clear();
                    ExtraInventory.CarriedItems(player, Carried);

                    foreach (Piece worn in FromGrave)
                        foreach (ItemDrop.ItemData item in Carried)
                            if (!item.m_equipped && item.m_shared.m_name == worn.Name &&
                                item.m_quality == worn.Quality && item.m_variant == worn.Variant &&
                                (Armor(item) || Gear(item)))
                            {
                                TryQueue(player, item, true);
                                break;
                            }

                    /// <remarks>The marker applies to this grave's loot only.</remarks>
                    foreach (ItemDrop.ItemData item in Carried)
                        item.m_customData?.Remove(WornKey);
                }
                finally
                {
                    // Both buffers are emptied even if matching throws, so the next response
                    // starts clean.
                    FromGrave.Clear();
                    Carried.Clear();
                }
            }
        }
    }
}
