using System;
using System.Collections.Generic;
using System.Reflection;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.UI;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace TortaTra.Items
{
    /// <summary>
    /// Adjust items: stack size and weight. One single multiplier each, applied to the
    /// original stack size and weight of every item.
    ///
    /// - Stacks loaded over the stack size are cut to it; the rest goes onto free slots
    ///   of the same inventory, or back onto its stack when there is no free slot.
    /// - An item added to an inventory first tops up the partial stacks of its kind.
    ///
    /// Turned off, everything goes back the way the game has it.
    /// </summary>
    internal static class ItemTuning
    {
        /// <summary>
        /// Original stack size and weight per item prefab, so applying again does not
        /// compound the values.
        /// </summary>
        private static readonly Dictionary<GameObject, Original> Originals = new Dictionary<GameObject, Original>(1024);

        /// <summary>
        /// The factor and percentage last applied; Apply compares against them to decide whether
        /// existing items must be synced.
        /// </summary>
        private static int _appliedFactor = 1;
        private static int _appliedPercent = 100;

        /// <summary>
        /// When set, loading an inventory does not split stacks over the stack size.
        /// </summary>
        internal static bool NoSplit;

        /// <summary>
        /// The list of all item drops in the world.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<ItemDrop>> GroundItems =
            AccessTools.StaticFieldRefAccess<List<ItemDrop>>(AccessTools.Field(typeof(ItemDrop), "s_instances"));

        /// <summary>
        /// The inventory's private item list, read directly so items can be visited and topped up
        /// without going through the public API.
        /// </summary>
        private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> InventoryItems =
            AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");

        /// <summary>
        /// The inventory's private change notification.
        /// </summary>
        private static readonly Action<Inventory, bool, bool> Changed =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "Changed"));

        /// <summary>
        /// The values a prefab had before the first apply, the base every later multiplier is
        /// computed from.
        /// </summary>
        private struct Original
        {
            public int Stack;
            public float Weight;
        }

        /// <summary>
        /// Both tunings fall back to the game's values (factor 1, 100 %) when the mod is off or the
        /// setting is not bound yet.
        /// </summary>
        private static bool On => Cfg.ModEnabled != null && Cfg.ModEnabled.Value;

        /// <summary>The stack multiplier, cut to its range.</summary>
        public static int StackFactor =>
            On && Cfg.StackFactor != null ? Mathf.Clamp(Cfg.StackFactor.Value, 1, 100) : 1;

        /// <summary>The weight percentage, rounded to steps of 5.</summary>
        public static int WeightPercent =>
            On && Cfg.ItemWeight != null ? Mathf.Clamp(Mathf.RoundToInt(Cfg.ItemWeight.Value / 5f) * 5, 0, 100) : 100;

        /// <summary>
        /// Every trigger runs the full Apply; the originals make repeated calls safe to stack.
        /// </summary>
        public static void Init()
        {
            ItemManager.OnItemsRegistered += Apply;
            Cfg.StackFactor.SettingChanged += (sender, args) => Apply();
            Cfg.ItemWeight.SettingChanged += (sender, args) => Apply();
            Cfg.ModEnabled.SettingChanged += (sender, args) => Apply();
        }

        /// <summary>
        /// Applies the stack size and weight to the item prefabs. When the values differ
        /// from the last applied ones, the items already in inventories and on the ground
        /// are brought in line as well.
        ///
        /// The original values are saved by prefab, so running this repeatedly (for
        /// example on setting changes) does not accumulate them.
        /// </summary>
        public static void Apply()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                return;
            }

            // Read once so every prefab in this pass gets the same values even if a setting
            // changes meanwhile.
            int factor = StackFactor;
            int percent = WeightPercent;
            foreach (GameObject item in db.m_items)
            {
                ItemDrop.ItemData.SharedData shared = SharedOf(item);
                if (shared == null)
                {
                    continue;
                }

                // Only the first sighting of a prefab is recorded; later passes must not store
                // already scaled values as originals.
                if (!Originals.TryGetValue(item, out Original original))
                {
                    original = new Original { Stack = shared.m_maxStackSize, Weight = shared.m_weight };
                    Originals[item] = original;
                }

                // Unstackable items (size 1) stay at 1. The product is done in long and capped, so
                // a size of 50 times 100 gives 5000, and a huge size cannot wrap to a negative
                // int.
                shared.m_maxStackSize = original.Stack > 1
                    ? (int)Math.Min((long)original.Stack * factor, int.MaxValue)
                    : original.Stack;
                // The weight is scaled from the original, e.g. 2.0 at 55 % gives 1.1, and 0 %
                // makes items weightless.
                shared.m_weight = original.Weight * percent / 100f;
            }

            // Existing items are only walked when the values actually moved, since Sync visits
            // every container in the world.
            bool changed = factor != _appliedFactor || percent != _appliedPercent;
            _appliedFactor = factor;
            _appliedPercent = percent;
            if (changed)
            {
                Log.Info($"Item stacks x{factor}, item weight {percent} % " +
                         $"({Originals.Count} kinds of item).");
                Sync();
            }
        }

        /// <summary>The shared data of an item prefab, the stack size and weight are in it.</summary>
        private static ItemDrop.ItemData.SharedData SharedOf(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop?.m_itemData?.m_shared;
        }

        /// <summary>
        /// Adjusts the SharedData of the items that already exist. The values in the
        /// prefab do not reach items that have been made or loaded before - they have
        /// their own copy.
        /// </summary>
        private static void Sync()
        {
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                SyncInventory(player.GetInventory());
            }

            foreach (Inventory inventory in ExtraInventory.OwnInventories())
            {
                SyncInventory(inventory);
            }

            // The containers in the loaded world.
            foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(
                         FindObjectsSortMode.None))
            {
                SyncInventory(container.GetInventory());
            }

            // Item drops on the ground have their own shared data too.
            List<ItemDrop> ground = GroundItems();
            if (ground != null)
            {
                foreach (ItemDrop drop in ground)
                {
                    if (drop != null)
                    {
                        SyncItem(drop.m_itemData);
                    }
                }
            }
        }

        private static void SyncInventory(Inventory inventory)
        {
            if (inventory == null)
            {
                return;
            }

            // Items keep their own shared data, so a changed prefab does not reach them without
            // this copy.
            foreach (ItemDrop.ItemData item in InventoryItems(inventory))
            {
                SyncItem(item);
            }

            // Lets the inventory's listeners see the new values.
            Changed(inventory, false, false);
        }

        private static void SyncItem(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData prefab = SharedOf(item?.m_dropPrefab);
            // Items sharing the prefab's object already carry the new values; items without a drop
            // prefab cannot be matched and keep theirs.
            if (prefab == null || item.m_shared == null || prefab == item.m_shared)
            {
                return;
            }

            item.m_shared.m_maxStackSize = prefab.m_maxStackSize;
            item.m_shared.m_weight = prefab.m_weight;
        }

        /// <summary>
        /// What is over the stack size after loading goes onto free slots of the
        /// inventory itself. What finds no free slot goes back onto its stack.
        /// </summary>
        private static void PlaceOverflow(Inventory inventory)
        {
            int stacks = 0;
            int kept = 0;
            // Set so the cut patch leaves the re-added pieces alone; reset in finally even if an
            // add throws.
            _placing = true;
            try
            {
                foreach (Overflow overflow in Over)
                {
                    // The current stack size of the kind; the whole rest when it is unknown.
                    ItemDrop.ItemData.SharedData shared =
                        SharedOf(ObjectDB.instance.GetItemPrefab(overflow.PrefabHash));
                    // A stack size below 1 is treated as 1, so the inner loop always makes
                    // progress.
                    int room = shared != null ? Math.Max(1, shared.m_maxStackSize) : overflow.Stack;
                    int pieces = overflow.Stack;
                    while (pieces > 0)
                    {
                        // Free slots are searched anew each time because each add fills one.
                        Vector2i slot = FreeSlot(inventory);
                        if (slot.x < 0)
                        {
                            break;
                        }

                        // For example 250 extra pieces with a size of 100 become stacks of 100,
                        // 100 and 50.
                        int place = Math.Min(pieces, room);
                        AddLoaded(inventory, overflow.PrefabHash, place, overflow.Durability, slot, false,
                            overflow.Quality, overflow.Variant, overflow.CrafterID, overflow.CrafterName,
                            new Dictionary<string, string>(overflow.CustomData), overflow.WorldLevel, overflow.PickedUp,
                            overflow.Cheated, false);

                        // A full inventory refuses the slot; do not loop over it.
                        if (inventory.GetItemAt(slot.x, slot.y) == null)
                        {
                            break;
                        }

                        pieces -= place;
                        stacks++;
                    }

                    if (pieces > 0)
                    {
                        // No free slot left in the inventory itself - the rest stays on
                        // its stack (at the cost of the size), not lost.
                        ItemDrop.ItemData left = inventory.GetItemAt(overflow.Pos.x, overflow.Pos.y);
                        if (left != null)
                        {
                            // This stack may end up over the size again; keeping the pieces is
                            // preferred to dropping them.
                            left.m_stack += pieces;
                        }
                        else
                        {
                            Log.Warning($"{pieces} items over the stack size found no place in " +
                                        $"{inventory.GetName()}.");
                        }
                        kept += pieces;
                    }
                }
            }
            finally
            {
                _placing = false;
            }

            Changed(inventory, false, false);
            Log.Info($"Stacks over the size in {inventory.GetName()}: {stacks} new stacks on " +
                     $"free slots" +
                     (kept > 0 ? $", {kept} items kept on their stack" : "") + ".");
        }

        /// <summary>
        /// A slot with no item, or (-1, -1) when there is none.
        /// </summary>
        private static Vector2i FreeSlot(Inventory inventory)
        {
            // Rows first, so the rest fills the inventory top-left to bottom-right.
            for (int y = 0; y < inventory.GetHeight(); y++)
            {
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    if (inventory.GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
            return new Vector2i(-1, -1);
        }

        /// <summary>
        /// Applies the values again after the game copies another item database.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static class CopyPatch
        {
            /// <summary>
            /// Runs after other patches of the copy, so the final database gets the values.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                Apply();
            }
        }

        /// <summary>
        /// The delegate for the private AddItem overload that takes a prefab hash.
        /// </summary>
        private delegate bool AddByPrefab(Inventory inventory, int prefabHash, int stack, float durability,
            Vector2i pos, bool equipped, int quality, int variant, long crafterID, string crafterName,
            Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool cheated,
            bool skipValidPositionCheck);

        /// <summary>
        /// An added item first tops up the partial stacks of the same kind, quality and
        /// world level in the inventory.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
        private static class FillAtOncePatch
        {
            /// <summary>
            /// Last, so a prefix of another mod that skips the original is seen through
            /// __runOriginal.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Inventory __instance, ItemDrop.ItemData item, bool __runOriginal,
                out int __state)
            {
                __state = 0;
                // With factor 1 the game's own stacking is left as it is; single pieces have
                // nothing to spread.
                if (!__runOriginal || _appliedFactor <= 1 ||
                    item?.m_shared == null || item.m_shared.m_maxStackSize <= 1 || item.m_stack <= 1)
                {
                    return; // Nothing to spread over other stacks.
                }

                // The stack the item came with, given back in the postfix if it all went
                // onto other stacks.
                __state = item.m_stack;

                List<ItemDrop.ItemData> items = InventoryItems(__instance);
                string name = item.m_shared.m_name;
                // A cheated item marks the stacks it tops up as cheated too, unless cheat checks
                // are bypassed.
                bool cheated = item.m_cheated && !PlayerProfile.s_bypassCheatChecks;
                for (int i = 0; i < items.Count && item.m_stack > 0; i++)
                {
                    ItemDrop.ItemData partial = items[i];
                    // Only stacks of the same name, quality and world level are merged, the same
                    // pieces the game would stack.
                    if (partial == item || partial.m_shared.m_name != name ||
                        partial.m_quality != item.m_quality || partial.m_worldLevel != item.m_worldLevel)
                    {
                        continue;
                    }

                    int room = partial.m_shared.m_maxStackSize - partial.m_stack;
                    if (room <= 0)
                    {
                        continue;
                    }

                    int move = Math.Min(room, item.m_stack);
                    partial.m_stack += move;
                    item.m_stack -= move;
                    if (cheated)
                    {
                        partial.m_cheated = true;
                    }
                }
            }

            // When the whole stack went onto other stacks and the add succeeded, the item
            // gets its original count back for the code that reads it afterwards.
            private static void Postfix(ItemDrop.ItemData item, bool __result, int __state)
            {
                // An add that failed keeps the lowered count, since the pieces already sit on the
                // other stacks.
                if (__state > 0 && __result && item != null && item.m_stack == 0)
                {
                    item.m_stack = __state;
                }
            }
        }

        // The inventory being loaded whose stacks over the stack size are cut.
        private static Inventory _loading;

        // The parts over the stack size collected while an inventory loads.
        private static readonly List<Overflow> Over = new List<Overflow>();
        /// <summary>
        /// The field name is spelled as the game spells it; temporary inventories are never split.
        /// </summary>
        private static readonly AccessTools.FieldRef<Inventory, bool> Temporary =
            AccessTools.FieldRefAccess<Inventory, bool>("m_temoraryInventory");

        private static readonly AddByPrefab AddLoaded = AccessTools.MethodDelegate<AddByPrefab>(
            AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
                new[]
                {
                    typeof(int), typeof(int), typeof(float), typeof(Vector2i), typeof(bool), typeof(int),
                    typeof(int), typeof(long), typeof(string), typeof(Dictionary<string, string>), typeof(int),
                    typeof(bool), typeof(bool), typeof(bool)
                }));

        /// <summary>
        /// While a non-temporary inventory loads, stacks over the stack size are cut; the
        /// rest is placed afterwards.
        /// </summary>
        [HarmonyPatch]
        private static class LoadPatch
        {
            /// <summary>
            /// Every Load overload reading a ZPackage is patched, whatever other parameters it has.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (MethodInfo m in typeof(Inventory).GetMethods())
                {
                    if (m.Name == nameof(Inventory.Load) && m.GetParameters().Length >= 1 &&
                        m.GetParameters()[0].ParameterType == typeof(ZPackage))
                    {
                        yield return m;
                    }
                }
            }

            /// <summary>
            /// The previous loading inventory is saved and restored, so a load nested inside
            /// another does not lose the outer one.
            /// </summary>
            private static void Prefix(Inventory __instance, out Inventory __state)
            {
                __state = _loading;
                // NoSplit and temporary inventories leave _loading null, which turns the cut patch
                // off.
                _loading = Temporary(__instance) || NoSplit ? null : __instance;
                Over.Clear();
            }

            /// <summary>
            /// A finalizer runs even when the load throws, so the state is always reset.
            /// </summary>
            private static void Finalizer(Inventory __instance, Inventory __state)
            {
                try
                {
                    // The overflow is placed only after the load, when all loaded items occupy
                    // their slots.
                    if (_loading == __instance && Over.Count > 0)
                    {
                        PlaceOverflow(__instance);
                    }
                }
                catch (Exception e)
                {
                    // Placing the rest does not crash the load.
                    Log.Warning($"Placing stacks over the size failed: {e.Message}");
                }
                finally
                {
                    Over.Clear();
                    _loading = __state;
                }
            }
        }

        /// <summary>
        /// Cuts a stack added to the loading inventory to the stack size and keeps the
        /// rest for <see cref="PlaceOverflow"/>.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            typeof(int), typeof(int), typeof(float), typeof(Vector2i), typeof(bool), typeof(int), typeof(int),
            typeof(long), typeof(string), typeof(Dictionary<string, string>), typeof(int), typeof(bool),
            typeof(bool), typeof(bool))]
        private static class CutPatch
        {
            private static void Prefix(Inventory __instance, int prefabHash, ref int stack, float durability,
                Vector2i pos, int quality, int variant, long crafterID, string crafterName,
                Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool cheated)
            {
                // Single pieces and adds outside the loading inventory pass through unchanged.
                if (_placing || _loading != __instance || stack <= 1 ||
                    ObjectDB.instance == null)
                {
                    return;
                }

                ItemDrop.ItemData.SharedData shared = SharedOf(ObjectDB.instance.GetItemPrefab(prefabHash));
                if (shared == null || stack <= shared.m_maxStackSize)
                {
                    return;
                }

                // The custom data is copied because the dictionary passed in may be reused by the
                // caller.
                Over.Add(new Overflow
                {
                    PrefabHash = prefabHash, Stack = stack - shared.m_maxStackSize,
                    Durability = durability, Pos = pos, Quality = quality,
                    Variant = variant, CrafterID = crafterID, CrafterName = crafterName,
                    CustomData = customData != null
                        ? new Dictionary<string, string>(customData)
                        : new Dictionary<string, string>(),
                    WorldLevel = worldLevel, PickedUp = pickedUp, Cheated = cheated
                });
                // The loaded stack keeps exactly the stack size; for example 350 with a size of
                // 100 keeps 100 and records 250.
                stack = shared.m_maxStackSize;
            }
        }

        /// <summary>
        /// Set while <see cref="PlaceOverflow"/> adds the rest, so those stacks are not
        /// cut again.
        /// </summary>
        private static bool _placing;

        /// <summary>
        /// The part of a loaded stack over the stack size.
        /// </summary>
        private struct Overflow
        {
            public int PrefabHash;
            public int Stack;
            public int Quality;
            public int Variant;
            public int WorldLevel;
            public float Durability;
            public Vector2i Pos;
            public long CrafterID;
            public string CrafterName;
            public Dictionary<string, string> CustomData;
            public bool PickedUp;
            public bool Cheated;
        }
    }
}
