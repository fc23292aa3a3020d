/*
 * Harmony patches that fold the player's extra pages, backpacks, equipment inventory and extra
 * utility items into the vanilla player and inventory code. Read-only inventory queries on the
 * main inventory temporarily swap its item list for a combined list, while removals, adds,
 * take-all, crafting costs, grave fitting and auto-pickup weight are rerouted or recomputed across
 * the same inventories. The extra utility items are kept in Extras and added into equip checks,
 * set counts, weight, durability, eitr regen, stat modifiers and status effects. Static flags and
 * counters (_queryInventory, _playerReadDepth, _picker, _autoPicker, _routingAdd, _inEquip,
 * _unequippingAll, _keepingEffects) are set in prefixes and reset in finalizers, so they are
 * restored even when the patched method throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using TortaTra.Core;
using HarmonyLib;
using UnityEngine;


namespace TortaTra.UI;


static partial class ExtraInventory
{
    // Inventory reads that should see the pages too: the main inventory's item list is swapped for the combined one
    // for the duration of the call and put back afterwards.
    [HarmonyPatch]
    static class PlayerQueriesPatch
    {
        /// <summary>
        /// Picks public instance Inventory methods by name; the parameterless GetAllItems is left
        /// to PlayerListPatch, and GetItem is only taken in overloads whose first parameter is a
        /// string.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            var names = new HashSet<string> { "CountItems", "CountItemsByName", "CountItemsByType", "HaveItem", "ContainsItem", "ContainsItemByName", "GetAmmoItem", "GetEquippedItems", "GetWornItems", "GetValuableItems", "GetAllItemsOfType", "GetAllItemsSortedByName", "GetAllItemsInGridOrder", "GetAllPieceTables", "ItemCheated", "AnyCheatedItem", "CheatedDamagingItemEquipped", "IsTeleportable" };
            foreach (MethodInfo method in typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public))
                if (names.Contains(method.Name) || method.Name == "GetAllItems" && method.GetParameters().Length != 0 || method.Name == "GetItem" && method.GetParameters()[0].ParameterType == typeof(string))
                    yield return method;
        }
        /// <summary>
        /// Running first means later prefixes on the same query already see the swapped list.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(Inventory __instance, MethodBase __originalMethod, out List<ItemDrop.ItemData> __state)
        {
            __state = null;
            // A non-null _queryInventory means an outer patched query has already swapped a list,
            // so this nested call leaves __state null and its finalizer restores nothing.
            if (_queryInventory != null) return;
            bool teleportCheck = __originalMethod.Name == "IsTeleportable";
            // IsTeleportable is patched on any inventory that carries pages; every other query
            // only on the main inventory.
            if (teleportCheck ? !CarriesPages(__instance) : !IsMain(__instance)) return;
            // The original list is kept in __state so the finalizer can put it back.
            __state = Items(__instance);
            // The teleport check sees every item, while the other queries see the combined list
            // built with the crafting backpack for names in StockQueries and with the worn
            // backpack otherwise.
            Items(__instance) = teleportCheck ? FillAllItems(__instance) : FillQueryItems(__instance, StockQueries.Contains(__originalMethod.Name) ? CraftingBackpack : WornBackpack);
            _queryInventory = __instance;
        }
        /// <summary>
        /// The finalizer also runs when the original throws, so the main inventory never keeps the
        /// combined list; a null __state marks a call that swapped nothing.
        /// </summary>
        static void Finalizer(Inventory __instance, List<ItemDrop.ItemData> __state)
        {
            if (__state == null) return;
            Items(__instance) = __state;
            _queryInventory = null;
            // The shared QueryItems list is emptied once the swap is undone, so the next query
            // starts from nothing.
            QueryItems.Clear();
        }
    }
    /// <summary>
    /// The parameterless GetAllItems returns all player items only inside the methods counted by
    /// PlayerReadPatch, and not during a swapped query, whose list is already combined.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "GetAllItems", new Type[] { })]
    static class PlayerListPatch
    {
        static void Postfix(Inventory __instance, ref List<ItemDrop.ItemData> __result)
        {
            if (_playerReadDepth > 0 && IsMain(__instance) && _queryInventory == null) __result = AllPlayerItems(__instance);
        }
    }
    [HarmonyPatch]
    static class PlayerReadPatch
    {
        /// <summary>
        /// These player methods read the inventory through the parameterless GetAllItems, so while
        /// they run it returns the combined list.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Player), "OnInventoryChanged");
            yield return AccessTools.Method(typeof(Humanoid), "UpdateEquipment");
            yield return AccessTools.Method(typeof(Humanoid), "EquipBestWeapon");
            yield return AccessTools.Method(typeof(Player), "AddAdrenaline");
        }
        /// <summary>
        /// A counter instead of a flag keeps the state raised until the outermost targeted call
        /// ends when these calls nest; the finalizer lowers it even on an exception.
        /// </summary>
        static void Prefix() => _playerReadDepth++;
        static void Finalizer() => _playerReadDepth--;
    }
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    static class UsePageItemPatch
    {
        static void Prefix(Humanoid __instance, ref Inventory inventory, ItemDrop.ItemData item)
        {
            // When the owner uses an item that sits in one of the owned inventories, the call is
            // given the main inventory instead.
            if (__instance == _owner && Available && OwnsInventory(inventory) && item != null && Items(inventory).Contains(item)) inventory = _owner.GetInventory();
        }
    }
    [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(ItemDrop.ItemData) })]
    static class RemovePageItemPatch
    {
        // The whole-item overload passes true with a zero amount; the two amount-based overloads
        // below pass false with their amount, and RemoveFromPage's return value decides whether
        // the original runs.
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result) => RemoveFromPage(__instance, item, true, 0, ref __result);
    }
    [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
    static class RemovePageAmountPatch
    {
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result) => RemoveFromPage(__instance, item, false, amount, ref __result);
    }
    [HarmonyPatch(typeof(Inventory), "RemoveOneItem")]
    static class RemovePageOnePatch
    {
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result) => RemoveFromPage(__instance, item, false, 1, ref __result);
    }
    [HarmonyPatch(typeof(Inventory), "RemoveAll")]
    static class RemoveAllPatch
    {
        static void Prefix(Inventory __instance)
        {
            // Clearing the main inventory also empties the worn backpack and every counted page.
            if (!IsMain(__instance)) return;
            bool changed = false;
            Inventory worn = WornBackpack;
            if (worn != null && Items(worn).Count > 0)
            {
                Items(worn).Clear();
                Notify(worn);
                changed = true;
            }
            for (int i = 0; i < _pages.Length; i++)
            {
                // Pages that do not count or are already empty are skipped, so they get no
                // notification.
                if (!Counts(i) || Items(_pages[i]).Count == 0) continue;
                Items(_pages[i]).Clear();
                Notify(_pages[i]);
                changed = true;
            }
            // PagesChanged runs at most once, and only if something was actually cleared.
            if (changed) PagesChanged();
        }
    }
    // Crafting and building costs: what the main inventory lacks is taken from the pages first, then the backpack.
    [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    static class PayPagesPatch
    {
        // Runs after the other prefixes and lowers the amount by reference, so the original
        // removes from the main inventory only what the other inventories did not cover.
        [HarmonyPriority(Priority.Last)]
        static void Prefix(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
        {
            if (!IsMain(__instance) || amount <= 0) return;
            int owned = 0;
            // Counting stops as soon as the main inventory covers the cost; in that case nothing
            // else is touched.
            foreach (ItemDrop.ItemData item in Items(__instance))
            {
                if (!Matches(item, name, itemQuality, worldLevelBased)) continue;
                owned += item.m_stack;
                if (owned >= amount) return;
            }
            // Example: a cost of 10 with main stacks of 4 and 3 gives owned 7 and missing 3.
            int missing = amount - owned;
            for (int i = 0; i < _pages.Length && missing > 0; i++)
            {
                if (!Counts(i)) continue;
                Inventory page = _pages[i];
                // Each page gives at most what is still missing. Continuing the example, page 0
                // holding 2 gives 2 (amount 8, missing 1), then page 1 holding 5 gives 1 (amount
                // 7), and the original takes 7 from the main inventory.
                int take = Math.Min(missing, page.CountItems(name, itemQuality, worldLevelBased));
                if (take <= 0) continue;
                page.RemoveItem(name, take, itemQuality, worldLevelBased);
                amount -= take;
                missing -= take;
            }
            // The crafting backpack is tried only after all pages; if it is still short, the
            // amount stays above what the main inventory holds.
            Inventory backpack = CraftingBackpack;
            if (missing <= 0 || backpack == null) return;
            int fromBackpack = Math.Min(missing, backpack.CountItems(name, itemQuality, worldLevelBased));
            if (fromBackpack <= 0) return;
            backpack.RemoveItem(name, fromBackpack, itemQuality, worldLevelBased);
            amount -= fromBackpack;
        }
    }
    /// <summary>
    /// Serialized item bytes with two integers; Deconstruct yields only the bytes and prefab, so
    /// deconstruction into two variables drops Format.
    /// </summary>
    sealed class StoredItem
    {
        internal readonly byte[] Bytes;
        internal readonly int Prefab;
        internal readonly int Format;
        internal StoredItem(byte[] bytes, int prefab, int format)
        {
            Bytes = bytes;
            Prefab = prefab;
            Format = format;
        }
        public void Deconstruct(out byte[] bytes, out int prefab)
        {
            bytes = Bytes;
            prefab = Prefab;
        }
    }
    /// <summary>
    /// One configurable shortcut tied to a slot kind and number, which ItemIn resolves to an item.
    /// </summary>
    sealed class SlotKeyBinding
    {
        public ConfigEntry<KeyboardShortcut> Entry;
        public SlotKind Kind;
        public int Number;
    }
    [HarmonyPatch(typeof(Player), "Update")]
    static class SlotKeyPatch
    {
        /// <summary>
        /// Only the local player reacts, and only to the first pressed binding: every path after a
        /// pressed key returns, including an empty slot, so later bindings are not checked that
        /// frame.
        /// </summary>
        static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            foreach (SlotKeyBinding binding in SlotKeyBindings())
            {
                if (!OwnKeys.IsDown(binding.Entry)) continue;
                ItemDrop.ItemData item = ItemIn(binding);
                if (item == null) return;
                if (binding.Kind == SlotKind.Ammo)
                {
                    // Ammo is equipped only when it isn't already the current ammo.
                    if (__instance.GetAmmoItem() != item) __instance.EquipItem(item, true);
                    return;
                }
                // Other slot kinds are used as items of the Equipment inventory.
                __instance.UseItem(Equipment, item, false);
                return;
            }
        }
    }
    // A single thrown item remembers which page and cell it left, so it can go back there when picked up.
    [HarmonyPatch(typeof(Attack), "ConsumeItem")]
    static class ThrowPatch
    {
        /// <summary>
        /// Only a single item is marked: either not stackable or a stack of one.
        /// </summary>
        static void Prefix(Attack __instance)
        {
            if (!Available || AttackCharacter(__instance) != _owner) return;
            ItemDrop.ItemData weapon = AttackWeapon(__instance);
            if (weapon == null || weapon.m_shared.m_maxStackSize > 1 && weapon.m_stack > 1) return;
            if (!Where(weapon, out int page)) return;
            // Custom data can be null on an item, so it is created before writing.
            weapon.m_customData ??= new Dictionary<string, string>();
            // The value is player id, page, then cell x and y; for player 123, page 2, cell (4, 1)
            // it reads "123,2,4,1".
            weapon.m_customData[ThrownKey] = $"{_owner.GetPlayerID()},{page},{weapon.m_gridPos.x},{weapon.m_gridPos.y}";
        }
    }
    [HarmonyPatch(typeof(Humanoid), "Pickup")]
    static class PickupPatch
    {
        /// <summary>
        /// The previous picker is kept in __state and restored by the finalizer, so a nested pickup
        /// does not leave the outer one's value behind.
        /// </summary>
        static void Prefix(Humanoid __instance, out Player __state)
        {
            __state = _picker;
            _picker = Available && __instance == _owner ? _owner : null;
        }
        static void Finalizer(Player __state) => _picker = __state;
    }
    [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
    static class AddPatch
    {
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // While _routingAdd is set, adds pass through unchanged, so the routing below does not
            // apply to adds made inside it.
            if (_routingAdd || !IsMain(__instance) || item == null) return true;
            // During a pickup, an item marked by ThrowPatch is first offered back to its old
            // place; on success the original is skipped with ReturnThrown's result.
            if (_picker != null && ReturnThrown(item, ref __result)) return false;
            ClearHome(item);
            TopUpEquipment(item);
            // If topping up equipment used up the whole stack, the add counts as done without
            // touching any inventory.
            if (item.m_stack <= 0)
            {
                __result = true;
                return false;
            }
            Inventory backpack = PickupBackpack;
            // A pickup goes to the pickup backpack alone first when the item is allowed there.
            if (_picker != null && backpack != null && Allowed(item) && InventoryTransfers.Deposit(BackpackAlone, null, item))
            {
                __result = true;
                return false;
            }
            // The vanilla add runs when this is not a pickup, or the main inventory is preferred,
            // and it has room for the whole stack.
            if ((_picker == null || MainFirst) && InventoryTransfers.Capacity(__instance, item) >= item.m_stack) return true;
            _routingAdd = true;
            try
            {
                // A pickup without main-first deposits into the visible pages with the main
                // inventory passed alongside; otherwise the main inventory is tried alone and then
                // the pages.
                __result = _picker != null && !MainFirst
                    ? InventoryTransfers.Deposit(Visible, __instance, item)
                    : InventoryTransfers.Deposit(new[] { __instance }, null, item) || InventoryTransfers.Deposit(Visible, null, item);
                return false;
            }
            finally { _routingAdd = false; }
        }
    }
    [HarmonyPatch(typeof(Inventory), "CanAddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
    static class CanAddPatch
    {
        // Replaces the vanilla answer with the sum of all places the stack could go. Example:
        // stack 0 uses the item's own stack of 20; equipment top-up 5, backpack 0, pages 10 and
        // main 5 give 20, so it fits.
        static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            if (!IsMain(__instance) || item == null) return;
            int needed = stack <= 0 ? item.m_stack : stack;
            int topUp = EquipmentOn && Equipment != null && item.m_shared.m_maxStackSize > 1 ? InventoryTransfers.StackSpace(Equipment, item) : 0;
            Inventory backpack = PickupBackpack;
            int packed = backpack != null && Allowed(item) ? InventoryTransfers.Capacity(backpack, item) : 0;
            __result = topUp + packed + InventoryTransfers.Capacity(Visible, item) + InventoryTransfers.Capacity(__instance, item) >= needed;
        }
    }
    [HarmonyPatch(typeof(Player), "AutoPickup")]
    static class AutoPickupPatch
    {
        /// <summary>
        /// Same save-and-restore pattern as PickupPatch, for auto pickup.
        /// </summary>
        static void Prefix(Player __instance, out Player __state)
        {
            __state = _autoPicker;
            _autoPicker = Available && __instance == _owner ? _owner : null;
        }
        static void Finalizer(Player __state) => _autoPicker = __state;
    }
    // While auto pickup weighs an item, its weight is split by where the stack would land.
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight")]
    static class WeightPatch
    {
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            // Only ground items weighed during auto pickup are scaled; items already in the main
            // inventory keep their full weight.
            if (_autoPicker == null || !Available || __result <= 0f || __instance.m_stack <= 0 || Items(_owner.GetInventory()).Contains(__instance)) return;
            int stack = __instance.m_stack;
            Inventory backpack = PickupBackpack;
            int packed = backpack != null && Allowed(__instance) ? Math.Min(stack, InventoryTransfers.Capacity(backpack, __instance)) : 0;
            int rest = stack - packed;
            // With main-first, the main inventory takes what it can of the rest; otherwise it
            // takes only what overflows the pages.
            int inMain = MainFirst ? Math.Min(rest, InventoryTransfers.Capacity(_owner.GetInventory(), __instance)) : Math.Max(0, rest - InventoryTransfers.Capacity(Visible, __instance));
            // Weight becomes a weighted average by destination. Example: stack 10 weighing 10, 4
            // into a backpack with share 0.5, main-first with room for 3, the last 3 onto pages
            // with share 0.25: (2 + 3 + 0.75) / 10 gives 5.75.
            __result *= (BackpackWeightShare * packed + inMain + WeightShare * (rest - inMain)) / stack;
        }
    }
    [HarmonyPatch(typeof(Inventory), "MoveAll")]
    static class TakeAllPatch
    {
        static bool Prefix(Inventory __instance, Inventory fromInventory)
        {
            // Only take-all from a foreign inventory into the main inventory is rerouted; moves
            // between owned inventories run vanilla.
            if (!IsMain(__instance) || fromInventory == __instance || OwnsInventory(fromInventory)) return true;
            _routingAdd = true;
            try
            {
                // Lists are copied because the loops move items out of the source. Every item gets
                // its ReturnHome pass before any general transfer, and the second snapshot holds
                // only what is left.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(Items(fromInventory))) ReturnHome(fromInventory, item);
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(Items(fromInventory)))
                {
                    TopUpEquipmentFrom(fromInventory, item);
                    InventoryTransfers.Transfer(fromInventory, item, Visible, __instance, MainFirst);
                }
            }
            finally { _routingAdd = false; }
            // Returning false skips vanilla even if some items stay in the source.
            return false;
        }
    }
    [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    static class TakeOnePatch
    {
        static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            // A single move clears the item's home marker instead of sending it home, then tops up
            // equipment and transfers the rest.
            if (!IsMain(__instance) || OwnsInventory(fromInventory) || fromInventory == __instance) return true;
            ClearHome(item);
            _routingAdd = true;
            try
            {
                TopUpEquipmentFrom(fromInventory, item);
                InventoryTransfers.Transfer(fromInventory, item, Visible, __instance, MainFirst);
            }
            finally { _routingAdd = false; }
            return false;
        }
    }
    // The grave fits when every item finds room in copies of the main inventory and pages, within the carry weight.
    [HarmonyPatch(typeof(TombStone), "EasyFitInInventory")]
    static class GraveFitPatch
    {
        /// <summary>
        /// Fitting is simulated on clones, so the real main inventory and pages are left unchanged
        /// by the check.
        /// </summary>
        static bool Prefix(TombStone __instance, Player player, ref bool __result)
        {
            if (!Available || player != _owner) return true;
            Inventory[] pages = Visible.Select(CloneInventory).ToArray();
            Inventory main = CloneInventory(player.GetInventory());
            Inventory grave = __instance.GetComponent<Container>().GetInventory();
            float equipmentWeight = 0f;
            foreach (ItemDrop.ItemData item in Items(grave))
            {
                // Items with an equipment home are not placed; only their weight is counted, and
                // only if equipment is on.
                if (HasEquipmentHome(item)) equipmentWeight += RawWeight(item, item.m_stack);
                else if (!InventoryTransfers.Deposit(pages, main, item.Clone(), MainFirst))
                {
                    __result = false;
                    return false;
                }
            }
            float share = WeightShare;
            float weight = main.GetTotalWeight();
            // Example: share 0.5, main 100, pages 40, equipment off gives 120, compared with the
            // maximum carry weight.
            if (share > 0f) weight += share * (PagesWeight(pages) + (EquipmentOn ? PagesWeight(new[] { Equipment }) + equipmentWeight : 0f));
            __result = weight <= player.GetMaxCarryWeight();
            return false;
        }
    }
    // Equipping a second utility item moves the worn one into the extras instead of taking it off.
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    static class WearUtilityPatch
    {
        /// <summary>
        /// _inEquip is raised for every equip by a player who wears more, so the refill postfix in
        /// TakeOffUtilityPatch stays idle meanwhile; the finalizer lowers it.
        /// </summary>
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result, out ItemDrop.ItemData __state)
        {
            __state = null;
            if (!WearsMore(__instance)) return true;
            _inEquip = true;
            if (!IsUtility(item)) return true;
            ItemDrop.ItemData worn = UtilityItem(__instance);
            // Vanilla handles the case with no worn utility, re-equipping the worn one, or
            // equipping an item already among the extras.
            if (worn == null || worn == item || Extras.Contains(item)) return true;
            bool same = worn.m_shared.m_name == item.m_shared.m_name;
            foreach (ItemDrop.ItemData extra in Extras) same |= extra.m_shared.m_name == item.m_shared.m_name;
            // A second copy of a utility already worn or in the extras is refused with a message.
            if (same)
            {
                __instance.Message(MessageHud.MessageType.Center, Loc.T("utility.same"), 0, null, false);
                __result = false;
                _inEquip = false;
                return false;
            }
            // With the extras full, vanilla swaps the worn utility out as usual.
            if (Extras.Count >= MaxExtras) return true;
            Extras.Add(worn);
            // Clearing the slot lets vanilla equip the new item without taking the old one off;
            // __state remembers it for rollback.
            UtilityItem(__instance) = null;
            __state = worn;
            return true;
        }
        static void Finalizer(Humanoid __instance, bool __result, ItemDrop.ItemData __state)
        {
            _inEquip = false;
            // On failure the moved item leaves the extras and goes back into the slot only if that
            // slot is still empty.
            if (__state == null || __result) return;
            Extras.Remove(__state);
            if (UtilityItem(__instance) == null) UtilityItem(__instance) = __state;
        }
    }
    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    static class TakeOffUtilityPatch
    {
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects)
        {
            // Remove both tests membership and takes the item out, so only extras are handled here
            // and the original is skipped for them.
            if (item == null || __instance != _owner || !Extras.Remove(item)) return true;
            item.m_equipped = false;
            Refit(__instance);
            item.m_shared.m_unequipEffect.Create(__instance.transform.position, Quaternion.identity, null, 1f, -1, default);
            if (triggerEquipEffects) TriggerEquipEffect(__instance, item);
            return false;
        }
        // An empty utility slot is refilled from the extras.
        static void Postfix(Humanoid __instance)
        {
            // Skipped during an equip and during unequip-all; otherwise the oldest extra fills the
            // empty slot.
            if (__instance != _owner || _inEquip || _unequippingAll || Extras.Count == 0 || UtilityItem(__instance) != null) return;
            ItemDrop.ItemData next = Extras[0];
            Extras.RemoveAt(0);
            UtilityItem(__instance) = next;
            Refit(__instance);
        }
    }
    [HarmonyPatch]
    static class TakeOffAllPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Humanoid), "UnequipAllItems");
            yield return AccessTools.Method(typeof(Player), "UnequipDeathDropItems");
        }
        /// <summary>
        /// The flag keeps the refill postfix from moving extras into the slot while everything is
        /// being taken off.
        /// </summary>
        static void Prefix(Humanoid __instance)
        {
            if (__instance == _owner) _unequippingAll = true;
        }
        static void Finalizer(Humanoid __instance)
        {
            if (__instance != _owner) return;
            // The extras come off after vanilla finishes, and the flag is cleared even if that
            // throws.
            try { TakeOffExtras(__instance); }
            finally { _unequippingAll = false; }
        }
    }
    [HarmonyPatch(typeof(Humanoid), "IsItemEquiped")]
    static class WornUtilityPatch
    {
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Extras count as equipped even though they are not in the utility slot.
            if (!__result && item != null && __instance == _owner && Extras.Contains(item)) __result = true;
        }
    }
    // The extras' status effects survive the vanilla refresh and are added back after it.
    [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
    static class UtilityEffectsPatch
    {
        static void Prefix(Humanoid __instance)
        {
            // The name hashes of each extra's equip effect, and its set effect when the set
            // applies, are recorded so KeepUtilityEffectPatch blocks their removal during the
            // vanilla refresh.
            if (__instance != _owner || Extras.Count == 0) return;
            KeepEffects.Clear();
            _keepingEffects = true;
            foreach (ItemDrop.ItemData extra in Extras)
            {
                StatusEffect effect = extra.m_shared.m_equipStatusEffect;
                if (effect != null) KeepEffects.Add(effect.NameHash());
                StatusEffect setEffect = extra.m_shared.m_setStatusEffect;
                if (setEffect != null && HasSetEffect(__instance, extra)) KeepEffects.Add(setEffect.NameHash());
            }
        }
        static void Finalizer(Humanoid __instance)
        {
            // Runs only if the prefix started keeping; otherwise there is nothing to restore.
            if (!_keepingEffects) return;
            _keepingEffects = false;
            try
            {
                SEMan effects = Effects(__instance);
                HashSet<StatusEffect> equipmentEffects = EquipmentEffects(__instance);
                foreach (ItemDrop.ItemData extra in Extras)
                {
                    StatusEffect effect = extra.m_shared.m_equipStatusEffect;
                    if (effect != null)
                    {
                        equipmentEffects.Add(effect);
                        // Effects are added only when missing, since the blocked removals usually
                        // leave them in place.
                        if (!effects.HaveStatusEffect(effect.NameHash())) effects.AddStatusEffect(effect, false, 0, 0f, -1);
                    }
                    StatusEffect setEffect = extra.m_shared.m_setStatusEffect;
                    if (setEffect != null && HasSetEffect(__instance, extra))
                    {
                        equipmentEffects.Add(setEffect);
                        if (!effects.HaveStatusEffect(setEffect.NameHash())) effects.AddStatusEffect(setEffect, false, 0, 0f, -1);
                    }
                }
            }
            finally { KeepEffects.Clear(); }
        }
    }
    [HarmonyPatch(typeof(SEMan), "RemoveStatusEffect", new Type[] { typeof(int), typeof(bool) })]
    static class KeepUtilityEffectPatch
    {
        static bool Prefix(int nameHash, ref bool __result)
        {
            // While keeping, removing a kept effect reports false and skips the original.
            if (!_keepingEffects || !KeepEffects.Contains(nameHash)) return true;
            __result = false;
            return false;
        }
    }
    [HarmonyPatch(typeof(Humanoid), "GetSetCount")]
    static class UtilitySetPatch
    {
        static void Postfix(Humanoid __instance, string setName, ref int __result)
        {
            if (__instance != _owner) return;
            // Each extra in the set adds one; two worn pieces of a set plus one extra give 3.
            foreach (ItemDrop.ItemData extra in Extras)
                if (extra.m_shared.m_setName == setName) __result++;
        }
    }
    [HarmonyPatch(typeof(Humanoid), "GetEquipmentWeight")]
    static class UtilityWeightPatch
    {
        static void Postfix(Humanoid __instance, ref float __result)
        {
            if (__instance != _owner) return;
            // Each extra's base item weight is added to the equipment weight.
            foreach (ItemDrop.ItemData extra in Extras) __result += extra.m_shared.m_weight;
        }
    }
    [HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
    static class UtilityWearPatch
    {
        static void Postfix(Humanoid __instance, float dt)
        {
            if (__instance != _owner) return;
            // Iterating backwards keeps the loop valid if DrainDurability removes the current
            // extra.
            for (int i = Extras.Count - 1; i >= 0; i--)
            {
                ItemDrop.ItemData extra = Extras[i];
                if (extra.m_shared.m_useDurability) DrainDurability(__instance, extra, dt);
            }
        }
    }
    [HarmonyPatch(typeof(Player), "GetEquipmentEitrRegenModifier")]
    static class UtilityEitrPatch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            if (__instance != _owner) return;
            // Each extra's eitr regen modifier is added on top of the vanilla total.
            foreach (ItemDrop.ItemData extra in Extras) __result += extra.m_shared.m_eitrRegenModifier;
        }
    }
    [HarmonyPatch(typeof(Player), "UpdateModifiers")]
    static class UtilityModifiersPatch
    {
        static void Postfix(Player __instance)
        {
            if (__instance != _owner || Extras.Count == 0) return;
            // Values and source fields are parallel arrays, and the loop stops at the shorter one;
            // a cached getter is used when present, reflection otherwise, and each extra's value
            // is added per modifier.
            float[] values = ModifierValues(__instance);
            FieldInfo[] fields = ModifierSourceFields();
            if (values == null || fields == null) return;
            AccessTools.FieldRef<ItemDrop.ItemData.SharedData, float>[] getters = _modifierGetters;
            for (int i = 0; i < values.Length && i < fields.Length; i++)
            {
                AccessTools.FieldRef<ItemDrop.ItemData.SharedData, float> getter = getters?[i];
                foreach (ItemDrop.ItemData extra in Extras)
                {
                    if (getter != null) values[i] += getter(extra.m_shared);
                    else if (fields[i].GetValue(extra.m_shared) is float value) values[i] += value;
                }
            }
        }
    }
}
