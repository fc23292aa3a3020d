using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Crafting;
using TortaTra.Drawers;
using TortaTra.UI;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Compat
{
    /// <summary>
    /// Epic Loot's tables read the player's grid directly. This registers an inventory provider
    /// with its API, so they also see this mod's equipment pages and, while crafting from
    /// containers is on, nearby chests and drawers. Epic Loot's enchantment check is also lent
    /// to the salvage tab.
    /// </summary>
    internal static class EpicLootCompat
    {
        private const string ProviderId = "zenderen.tortatra.storage";

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class RegisterPatch
        {
            private static void Postfix() => Register();
        }
        private static bool _tried;

        private static int _storageScope; // > 0 while one of Epic Loot's item lists is being built

        private static readonly Dictionary<ItemDrop.ItemData, Container> FromChest = new Dictionary<ItemDrop.ItemData, Container>();
        private static readonly Dictionary<ItemDrop.ItemData, Drawer> FromDrawer = new Dictionary<ItemDrop.ItemData, Drawer>();

        // Each drawer's item is kept, so a list only rebuilds a drawer's item when what is
        // stored changed. The cache is emptied once it holds more than 256 drawers.
        private static readonly Dictionary<Drawer, ItemDrop.ItemData> DrawerItems = new Dictionary<Drawer, ItemDrop.ItemData>();

        private static readonly List<Container> Chests = new List<Container>(32);
        private static readonly List<Drawer> Drawers = new List<Drawer>(32);

        private static void Register()
        {
            if (_tried) {
                return;
            }
            _tried = true;
            Type api = AccessTools.TypeByName("EpicLoot.API");
            HookEnchanted(api);
            HookTemperList();
            HookStorageLists();
            MethodInfo register = api?.GetMethod("RegisterInventoryProvider",
                BindingFlags.Public | BindingFlags.Static);
            if (register == null) {
                return;
            }
            try {
                // (id, getItems, getItemCount, takeItems, takeItem)
                object added = register.Invoke(null, new object[] {
                    ProviderId,
                    (Func<List<ItemDrop.ItemData>>)PageItems,
                    (Func<string, int>)Count,
                    (Func<string, int, int>)Take,
                    (Func<ItemDrop.ItemData, int, int>)TakeExact,
                });
                Log.Info("Epic Loot found: its enchanting table pays from nearby storage" +
                         (added is false ? " (not registered)." : "."));
            } catch (Exception e) {
                Log.Warning("Epic Loot's inventory API could not be used: " + e.Message);
            }
        }

        /// <summary>
        /// Lends Epic Loot's own magic item check to the salvage tab. A missing or changed method
        /// leaves the check off.
        /// </summary>
        private static void HookEnchanted(Type api)
        {
            MethodInfo isMagic = api?.GetMethod("IsMagicItem", BindingFlags.Public | BindingFlags.Static,
                null, new[] { typeof(ItemDrop.ItemData) }, null);
            if (isMagic == null || isMagic.ReturnType != typeof(bool)) {
                return;
            }
            try {
                Salvage.IsEnchanted = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(
                    typeof(Func<ItemDrop.ItemData, bool>), isMagic);
                Log.Info("Epic Loot found: the salvage tab warns that an enchantment is lost.");
            } catch (Exception e) {
                Log.Warning("Epic Loot's enchantment check could not be used: " + e.Message);
            }
        }

        private static bool On =>
            Plugin.Active && Cfg.CraftFromContainers.Value && !CraftingScope.Active && Player.m_localPlayer != null;

        /// <summary>
        /// Counts what nearby storage holds of an item by its shared name.
        /// </summary>
        private static int Count(string sharedName)
        {
            if (!On || string.IsNullOrEmpty(sharedName)) {
                return 0;
            }
            Vector3 at = Player.m_localPlayer.transform.position;
            return ItemSources.CountShared(at, at, sharedName, -1, true);
        }

        /// <summary>Takes an item by its shared name from nearby storage.</summary>
        private static int Take(string sharedName, int amount)
        {
            if (!On || string.IsNullOrEmpty(sharedName) || amount <= 0) {
                return 0;
            }
            // No-cost mode spends nothing.
            if (Player.m_localPlayer.NoCostCheat()) {
                return 0;
            }
            return ItemSources.TakeShared(Player.m_localPlayer.transform.position, sharedName, amount, -1, true, null);
        }

        // The items of this mod's pages, and nearby storage while one of Epic Loot's lists is built.
        private static List<ItemDrop.ItemData> PageItems()
        {
            if (!Plugin.Active) {
                return new List<ItemDrop.ItemData>();
            }
            List<ItemDrop.ItemData> into = ExtraInventory.PageItems();
            if (_storageScope > 0 && On) {
                AddStorageItems(into);
            }
            return into;
        }

        /// <summary>
        /// Takes from the very chest or drawer a listed storage item came from. An item no
        /// storage holds any more takes nothing.
        /// </summary>
        private static int TakeExact(ItemDrop.ItemData item, int amount)
        {
            if (!On || item == null || amount <= 0) {
                return 0;
            }
            if (FromChest.TryGetValue(item, out Container container)) {
                int taken = TakeFromChest(container, item, amount);
                if (taken > 0 && item.m_stack <= 0) {
                    FromChest.Remove(item);
                }
                return taken;
            }
            if (FromDrawer.TryGetValue(item, out Drawer drawer)
                && drawer != null && drawer.ItemName == Prefab.NameOf(item)) {
                int taken = drawer.Withdraw(Mathf.Min(amount, drawer.Count));
                if (taken > 0) {
                    item.m_stack = drawer.Count;
                    ItemSources.InvalidateCounts();
                }
                return taken;
            }
            return 0;
        }

        // The tempering list reads the player's items, so this mod's pages are read with them.
        private static void HookTemperList()
        {
            MethodInfo fill = AccessTools.Method(AccessTools.TypeByName("EpicLoot.TemperPanel"), "FillItemList");
            if (fill == null) {
                return;
            }
            try {
                new Harmony("zenderen.valheim.tortatra.epicloot").Patch(fill,
                    prefix: new HarmonyMethod(typeof(EpicLootCompat), nameof(ReadAllBefore)),
                    finalizer: new HarmonyMethod(typeof(EpicLootCompat), nameof(ReadAllAfter)));
            } catch (Exception e) {
                Log.Warning("Epic Loot's tempering list could not be extended: " + e.Message);
            }
        }

        /// <summary>
        /// While the enchanting table builds these lists, nearby storage is merged into them.
        /// </summary>
        private static void HookStorageLists()
        {
            Type controller = AccessTools.TypeByName("EpicLoot.CraftingV2.EnchantingUIController");
            if (controller == null) {
                return;
            }
            Harmony harmony = new Harmony("zenderen.valheim.tortatra.epicloot.storage");
            foreach (string list in new[] { "GetSacrificeItems", "GetUnidentifiedItems", "LootRollSelectedItems" }) {
                MethodInfo method = AccessTools.Method(controller, list);
                if (method == null) {
                    continue;
                }
                try {
                    harmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(EpicLootCompat), nameof(StorageBefore)),
                        finalizer: new HarmonyMethod(typeof(EpicLootCompat), nameof(StorageAfter)));
                } catch (Exception e) {
                    Log.Warning("Epic Loot's " + list + " could not see nearby storage: " + e.Message);
                }
            }
        }

        // Counts the scope in and out; the finalizer runs even when the list throws.
        private static void StorageBefore()
        {
            _storageScope++;
        }

        private static void StorageAfter()
        {
            if (_storageScope > 0) {
                _storageScope--;
            }
        }

        private static void ReadAllBefore()
        {
            ExtraInventory.BeginPlayerRead();
        }

        private static void ReadAllAfter()
        {
            ExtraInventory.EndPlayerRead();
        }

        // Lists what nearby chests and drawers hold, remembering where each piece came from.
        // A drawer's item is a clone of its prefab's, reused while it stays the same item.
        private static void AddStorageItems(List<ItemDrop.ItemData> into)
        {
            FromChest.Clear();
            FromDrawer.Clear();
            Vector3 at = Player.m_localPlayer.transform.position;
            float range = Cfg.CraftRange.Value;
            if (Cfg.UseContainers.Value) {
                ContainerIndex.CollectNearby(at, range, Chests, true);
                foreach (Container container in Chests) {
                    if (ContainerIndex.InUse(container)) {
                        continue;
                    }
                    Inventory storage = container.GetInventory();
                    if (storage == null) {
                        continue;
                    }
                    foreach (ItemDrop.ItemData item in storage.GetAllItems()) {
                        if ((item != null && item.m_shared != null) && !FromChest.ContainsKey(item)) {
                            FromChest[item] = container;
                            into.Add(item);
                        }
                    }
                }
                Chests.Clear();
            }
            if (Cfg.UseDrawers.Value) {
                DrawerIndex.CollectNearby(at, range, Drawers, false);
                foreach (Drawer drawer in Drawers) {
                    string name = drawer.ItemName;
                    int count = drawer.Count;
                    if (string.IsNullOrEmpty(name) || count <= 0) {
                        continue;
                    }
                    if (!DrawerItems.TryGetValue(drawer, out ItemDrop.ItemData item)
                        || Prefab.NameOf(item) != name) {
                        // A fresh item like the game's own drop, at the world's level.
                        GameObject dropPrefab = ObjectDB.instance != null
                            ? ObjectDB.instance.GetItemPrefab(name) : null;
                        ItemDrop prefab = dropPrefab != null ? dropPrefab.GetComponent<ItemDrop>() : null;
                        if (prefab == null) {
                            continue;
                        }
                        item = prefab.m_itemData.Clone();
                        item.m_dropPrefab = dropPrefab;
                        item.m_worldLevel = (byte)Game.m_worldLevel;
                        DrawerItems[drawer] = item;
                    }
                    item.m_stack = count;
                    FromDrawer[item] = drawer;
                    into.Add(item);
                }
                Drawers.Clear();
                if (DrawerItems.Count > 256) {
                    DrawerItems.Clear();
                }
            }
        }

        /// <summary>Takes part of a stack straight out of the container that holds the object.</summary>
        private static int TakeFromChest(Container container, ItemDrop.ItemData item, int amount)
        {
            if (container == null || item == null || amount <= 0 || ContainerIndex.InUse(container)) {
                return 0;
            }
            Inventory inventory = container.GetInventory();
            if (inventory == null || !inventory.ContainsItem(item)) {
                return 0;
            }
            // Only the owner writes the container's inventory, so ownership is claimed first.
            if (!container.IsOwner()) {
                ZNetView view = ContainerIndex.ViewOf(container);
                if (view == null || !view.IsValid()) {
                    return 0;
                }
                view.ClaimOwnership();
                if (!container.IsOwner()) {
                    return 0;
                }
            }
            int taken = Mathf.Min(amount, item.m_stack);
            if (!inventory.RemoveItem(item, taken)) {
                return 0;
            }
            ItemSources.InvalidateCounts();
            return taken;
        }
    }
}
