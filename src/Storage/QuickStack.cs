/*
 * Moves items between the local player's inventories and nearby player-built chests and drawers,
 * and replaces the game's "Stack all" when extra pages, favourites or chest rules are involved.
 * StoreNearby, StoreFrom and Restock each call Gather first, which fills the shared Chests and
 * Drawers lists around a centre and sorts them nearest first. The per-item helpers then walk those
 * lists in that order. All lists here are static scratch buffers shared across calls, so each
 * entry point clears them before returning. The Harmony patches at the end pass the chest being
 * stacked into through the static _stacking field, so its rules reach the "Stack all" replacement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Drawers;
using TortaTra.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TortaTra.Storage
{
    internal static class QuickStack
    {
        /// <summary>
        /// Filled by Gather with writable chests in range, sorted nearest first; IntoChests and
        /// FromChests read it in that order.
        /// </summary>
        private static readonly List<Container> Chests = new List<Container>(64);
        private static readonly List<Drawer> Drawers = new List<Drawer>(32);
        /// <summary>
        /// Inventories walked by one StoreNearby or Restock pass: the main inventory first, then
        /// any shown extra pages and the backpack.
        /// </summary>
        private static readonly List<Inventory> Sources = new List<Inventory>(8);
        /// <summary>
        /// Copy of a source's items taken before iterating, because moving an item removes it from
        /// the list that GetAllItems returns.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Scratch = new List<ItemDrop.ItemData>(64);

        /// <summary>
        /// Set by Gather before the sorts below run, since both comparisons measure distance from
        /// it.
        /// </summary>
        private static Vector3 _center;
        /// <summary>
        /// Compares squared distances, which keeps the same order as true distances without a
        /// square root; a chest 3 m away (9) sorts before one 5 m away (25).
        /// </summary>
        private static readonly Comparison<Container> ChestOrder = (a, b) =>
        {
            float da = (a.transform.position - _center).sqrMagnitude;
            return da.CompareTo((b.transform.position - _center).sqrMagnitude);
        };
        private static readonly Comparison<Drawer> DrawerOrder = (a, b) =>
        {
            float da = (a.transform.position - _center).sqrMagnitude;
            return da.CompareTo((b.transform.position - _center).sqrMagnitude);
        };
        /// <summary>
        /// Delegate bound once to Inventory's non-public Changed method, called after stacks are
        /// edited in place.
        /// </summary>
        private static readonly System.Action<Inventory, bool, bool> Changed =
            AccessTools.MethodDelegate<System.Action<Inventory, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "Changed"));

        /// <summary>
        /// Runs the store and restock actions on their configured keys; both run in one tick if
        /// both keys are down.
        /// </summary>
        public static void Tick()
        {
            if (!Plugin.Active) return;

            bool store = Cfg.QuickStackEnabled.Value && OwnKeys.IsDown(Cfg.QuickStackKey);
            bool restock = Cfg.RestockEnabled.Value && OwnKeys.IsDown(Cfg.RestockKey);
            if (!store && !restock) return;
            if (store) StoreNearby(Player.m_localPlayer);
            if (restock) Restock(Player.m_localPlayer);
        }

        /// <summary>
        /// Returns false whenever chat, a console, a menu, the map, free-fly camera, a build search
        /// field, one of this mod's own windows, or any focused text field could be taking the key
        /// press.
        /// </summary>
        internal static bool KeysAllowed()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible() || Menu.IsVisible()) return false;
            if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return false;
            if (Minimap.IsOpen() || GameCamera.InFreeFly() || PlayerCustomizaton.IsBarberGuiVisible()) return false;
            if (Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused) return false;
            if (UI.TortaTraPanel.IsVisible || Markers.MarkerPrompt.IsVisible || ChestRulesWindow.IsVisible) return false;
            return !Typing();
        }

        /// <summary>
        /// Checks both the legacy Unity InputField and the TextMeshPro field on the selected UI
        /// object, because a focused field of either kind means keys are text.
        /// </summary>
        private static bool Typing()
        {
            GameObject focus = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (focus == null) return false;

            InputField legacy = focus.GetComponent<InputField>();
            if (legacy != null && legacy.isFocused) return true;

            TMPro.TMP_InputField typed = focus.GetComponent<TMPro.TMP_InputField>();
            return typed != null && typed.isFocused;
        }

        public static void StoreNearby(Player player)
        {
            if (!Plugin.Active || !Cfg.QuickStackEnabled.Value || player == null || player.IsDead() || player.IsTeleporting()) return;

            Gather(player.transform.position);

            Inventory main = player.GetInventory();
            Sources.Clear();
            Sources.Add(main);
            // The false flag is passed through to ShownPages unchanged; Restock passes true here
            // and adds no backpack.
            ExtraInventory.ShownPages(Sources, false);
            if (ExtraInventory.Backpack != null) Sources.Add(ExtraInventory.Backpack);

            // The item currently held is never stored, so it does not vanish from the player's
            // hand.
            ItemDrop.ItemData held = ExtraInventory.Held();
            bool drawersFirst = Cfg.DrawersBeforeChests;

            int moved = 0;
            foreach (Inventory source in Sources)
            {
                Scratch.Clear();
                Scratch.AddRange(source.GetAllItems());

                foreach (var item in Scratch)
                {
                    bool single;
                    // Storable both filters the item and reports through single whether it is
                    // unstackable, which changes where it may go.
                    if (!Storable(player, item, source == main, held, out single)) continue;

                    // Unstackable items skip drawers and go only to chests whose rules rank them
                    // above the holds level.
                    if (single) { moved += IntoChests(source, item, true); continue; }

                    // Whichever storage kind is tried first, the second is asked only for what the
                    // first left behind.
                    if (drawersFirst)
                    {
                        moved += IntoDrawers(source, item);
                        if (!Gone(source, item)) moved += IntoChests(source, item);
                    }
                    else
                    {
                        moved += IntoChests(source, item);
                        if (!Gone(source, item)) moved += IntoDrawers(source, item);
                    }
                }
            }

            // Clears every shared list, Choices included, so nothing carries over to the next
            // call.
            Scratch.Clear();
            Sources.Clear();
            Chests.Clear();
            Drawers.Clear();
            Choices.Clear();

            if (moved > 0)
            {
                // Cached item counts are now out of date once items have left the player.
                ItemSources.InvalidateCounts();
                InventoryGui.instance?.m_moveItemEffects.Create(player.transform.position, Quaternion.identity);
                player.Message(MessageHud.MessageType.Center, Loc.T("qs.stored") + " " + moved);
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("qs.none"));
            }
        }

        // Files the items of one inventory, from the given row on, into storage around a point.
        internal static int StoreFrom(Inventory source, Vector3 center, float range, int fromRow)
        {
            // Same filing as StoreNearby but for any inventory, with a caller-given range and row
            // start, no held, equipped or favourite checks, no messages, and the moved count
            // returned.
            if (!Plugin.Active || source == null) return 0;

            Gather(center, range);
            bool drawersFirst = Cfg.DrawersBeforeChests;

            int moved = 0;
            Scratch.Clear();
            Scratch.AddRange(source.GetAllItems());

            foreach (var item in Scratch)
            {
                if (item == null || item.m_shared == null || item.m_stack <= 0) continue;
                // Rows above fromRow are left alone; with fromRow 2, items at y 0 and 1 stay put.
                if (item.m_gridPos.y < fromRow || item.m_shared.m_questItem) continue;

                if (item.m_shared.m_maxStackSize <= 1)
                {
                    // Unstackables are filed only under chest rules and only into chests made for
                    // them; otherwise they are skipped.
                    if (ChestRules.On) moved += IntoChests(source, item, true);
                    continue;
                }

                if (drawersFirst)
                {
                    moved += IntoDrawers(source, item);
                    if (!Gone(source, item)) moved += IntoChests(source, item);
                }
                else
                {
                    moved += IntoChests(source, item);
                    if (!Gone(source, item)) moved += IntoDrawers(source, item);
                }
            }

            Scratch.Clear();
            Chests.Clear();
            Drawers.Clear();
            Choices.Clear();
            if (moved > 0) ItemSources.InvalidateCounts();
            return moved;
        }

        // Unstackable items are only filed when chest rules are on, and then only into chests made for them.
        private static bool Storable(Player player, ItemDrop.ItemData item, bool fromMain, ItemDrop.ItemData held, out bool single)
        {
            single = false;
            // An empty or zero-sized stack, or the held item, is never filed.
            if (item == null || item.m_shared == null || item == held || item.m_stack <= 0) return false;
            if (item.m_shared.m_questItem) return false;

            if (item.m_shared.m_maxStackSize <= 1)
            {
                if (!ChestRules.On) return false;
                single = true;
            }

            if (item.m_equipped || player.IsItemEquiped(item)) return false;
            // Row 0 of the main inventory is the hotbar and is never emptied.
            if (fromMain && item.m_gridPos.y == 0) return false;
            return !Favourites.Is(item);
        }

        /// <summary>
        /// True when the item was fully taken: either its stack reached zero or the source no
        /// longer lists it.
        /// </summary>
        private static bool Gone(Inventory source, ItemDrop.ItemData item)
        {
            return item.m_stack <= 0 || !source.GetAllItems().Contains(item);
        }

        private static int IntoDrawers(Inventory source, ItemDrop.ItemData item)
        {
            // Drawers are matched by prefab name, so an item with no prefab name cannot go into
            // any drawer.
            string key = Prefab.NameOf(item);
            if (string.IsNullOrEmpty(key)) return 0;

            int left = item.m_stack;
            int moved = 0;

            foreach (Drawer drawer in Drawers)
            {
                if (left <= 0) break;
                // Only drawers already set to this item and with room are used; empty drawers are
                // not claimed here.
                if (drawer == null || drawer.ItemName != key || drawer.FreeSpace <= 0) continue;

                // Deposit returns how many the drawer accepted, and exactly that many are removed
                // from the source stack.
                int got = drawer.Deposit(key, left);
                if (got > 0)
                {
                    source.RemoveItem(item, got);
                    left -= got;
                    moved += got;
                }
            }

            return moved;
        }

        /// <summary>
        /// With madeFor true, only chests whose rule rank is above ChestRules.LevelHolds are
        /// candidates, as used for unstackable items.
        /// </summary>
        private static int IntoChests(Inventory source, ItemDrop.ItemData item, bool madeFor = false)
        {
            int moved = 0;
            Choices.Clear();

            for (int i = 0; i < Chests.Count; i++)
            {
                Container chest = Chests[i];
                Inventory inv = chest != null ? chest.GetInventory() : null;
                ChestRules.Rank rank;
                if (inv == null || !ChestRules.Suits(chest, inv, item, out rank)) continue;
                if (madeFor && rank.Level <= ChestRules.LevelHolds) continue;
                // Near keeps the chest's index in the distance-sorted list, used to break ties
                // between equal ranks.
                Choices.Add(new Choice { Chest = chest, Rank = rank, Near = i });
            }

            if (Choices.Count > 1) Choices.Sort(ChoiceOrder);

            foreach (Choice choice in Choices)
            {
                Container chest = choice.Chest;
                Inventory inv = chest.GetInventory();
                // A chest is skipped if it cannot take the item or if ownership of it cannot be
                // claimed.
                if (inv == null || !inv.CanAddItem(item) || !Claim(chest)) continue;

                int stack = item.m_stack;
                // When AddItem takes the whole item it is removed from the source and the full
                // stack counted; otherwise whatever AddItem took from the stack is counted and the
                // next chest is tried.
                if (inv.AddItem(item))
                {
                    source.RemoveItem(item);
                    return moved + stack;
                }
                moved += stack - item.m_stack;
                // The source stack was changed in place by a partial add, so the inventory is told
                // it changed.
                Changed(source, false, false);
            }

            Choices.Clear();
            return moved;
        }

        private static void Gather(Vector3 center) => Gather(center, Cfg.QuickStackRange.Value);

        private static void Gather(Vector3 center, float range)
        {
            _center = center;
            // Chests not passing Writable are removed by walking backward, so RemoveAt does not
            // shift entries still to be checked.
            ContainerIndex.CollectNearby(center, range, Chests, false);
            for (int i = Chests.Count - 1; i >= 0; i--)
                if (!Writable(Chests[i])) Chests.RemoveAt(i);
            Chests.Sort(ChestOrder);

            // The true flag is passed through to the drawer index unchanged.
            DrawerIndex.CollectNearby(center, range, Drawers, true);
            Drawers.Sort(DrawerOrder);
        }

        // Player-placed pieces only: no wagons, ships or tombstones.
        // A chest with a root override also needs its built-in view.
        private static bool Writable(Container chest)
        {
            // Wagons are refused here; ships and tombstones a few lines down.
            if (chest == null || chest.m_wagon != null) return false;

            bool moved = chest.m_rootObjectOverride != null;
            // A chest whose root is overridden is usable only when the index can give its built-in
            // view.
            if (moved && (ContainerIndex.BuiltInView == null || ContainerIndex.BuiltInView(chest) == null)) return false;
            if (chest.GetComponentInParent<Ship>() != null || chest.GetComponent<TombStone>() != null) return false;

            // For an overridden chest the Piece is read from the root object, since that is what
            // the player placed.
            Piece piece = moved ? chest.m_rootObjectOverride.GetComponent<Piece>() : chest.GetComponent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer()) return false;

            return ContainerIndex.PlayerMayOpen(chest);
        }

        /// <summary>
        /// Takes network ownership before writing, so only one client edits a chest at a time; a
        /// chest in use by someone is refused.
        /// </summary>
        private static bool Claim(Container chest)
        {
            if (ContainerIndex.InUse(chest)) return false;

            if (chest.IsOwner()) return true;

            ZNetView view = ContainerIndex.ViewOf(chest);
            if (view == null || !view.IsValid()) return false;

            view.ClaimOwnership();
            // Ownership is checked again after claiming, and the chest is used only if the claim
            // took.
            return chest.IsOwner();
        }

        /// <summary>
        /// With rules, an item moves when the rules give it a level above zero, except the main
        /// inventory's hotbar row; without rules, only items the chest already holds by name move,
        /// as in the game's own "Stack all".
        /// </summary>
        private static void StackInto(Inventory chest, Inventory source, Player player, ChestRules.Rules rules)
        {
            PageScratch.Clear();
            PageScratch.AddRange(source.GetAllItems());

            foreach (ItemDrop.ItemData item in PageScratch)
            {
                bool move = rules != null
                    ? ChestRules.LevelOf(rules, item) > 0 && (source != player.GetInventory() || item.m_gridPos.y != 0)
                    : chest.ContainsItemByName(item.m_shared.m_name);

                if (!move || player.IsItemEquiped(item) || Favourites.Is(item)) continue;

                // An item is removed from the source only when the chest took all of it.
                if (chest.AddItem(item)) source.RemoveItem(item);
            }

            PageScratch.Clear();
        }

        /// <summary>
        /// Tops up consumable and ammo stacks in the shown inventories from nearby drawers and
        /// chests, taking items out of storage and adding them straight onto the player's stacks.
        /// </summary>
        public static void Restock(Player player)
        {
            if (!Plugin.Active || !Cfg.RestockEnabled.Value || player == null || player.IsDead() || player.IsTeleporting()) return;

            Gather(player.transform.position);

            Sources.Clear();
            Sources.Add(player.GetInventory());
            ExtraInventory.ShownPages(Sources, true);

            ItemDrop.ItemData held = ExtraInventory.Held();
            bool drawersFirst = Cfg.DrawersBeforeChests;

            int fed = 0;
            foreach (Inventory source in Sources)
            {
                bool changed = false;
                Scratch.Clear();
                Scratch.AddRange(source.GetAllItems());

                foreach (ItemDrop.ItemData item in Scratch)
                {
                    if (!Restockable(item, held)) continue;

                    // For a stack of 12 with a maximum of 50, need is 38.
                    int need = item.m_shared.m_maxStackSize - item.m_stack;
                    if (need <= 0) continue;

                    int got = drawersFirst ? FromDrawers(item, need) : FromChests(item, need);
                    // If the first kind of storage gave 30 of 38, the other is asked for the
                    // remaining 8.
                    if (got < need)
                        got += drawersFirst ? FromChests(item, need - got) : FromDrawers(item, need - got);

                    if (got > 0)
                    {
                        // The stack is raised in place, so Changed is called once per source
                        // afterwards instead of per item.
                        item.m_stack += got;
                        fed += got;
                        changed = true;
                    }
                }

                if (changed) Changed(source, false, false);
            }

            Scratch.Clear();
            Sources.Clear();
            Chests.Clear();
            Drawers.Clear();

            if (fed > 0)
            {
                ItemSources.InvalidateCounts();
                InventoryGui.instance?.m_moveItemEffects.Create(player.transform.position, Quaternion.identity);
                player.Message(MessageHud.MessageType.Center, Loc.T("rs.done") + " " + fed);
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rs.none"));
            }
        }

        private static bool Restockable(ItemDrop.ItemData item, ItemDrop.ItemData held)
        {
            // Unstackables, empty stacks and the held item are never topped up.
            if (item == null || item.m_shared == null || item == held || item.m_stack <= 0 || item.m_shared.m_maxStackSize <= 1) return false;

            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return true;
                default:
                    return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
            }
        }

        private static int FromDrawers(ItemDrop.ItemData item, int amount)
        {
            // Items above quality 1 are not taken from drawers at all, so only chests can top them
            // up.
            if (amount <= 0 || item.m_quality > 1) return 0;

            string key = Prefab.NameOf(item);
            if (string.IsNullOrEmpty(key)) return 0;

            // Withdraws around the centre set by the last Gather, using the quick-stack range from
            // config.
            return DrawerIndex.Withdraw(_center, Cfg.QuickStackRange.Value, key, amount, null, false, true);
        }

        /// <summary>
        /// Takes up to amount matching items from the sorted chests, nearest first, and returns how
        /// many it took.
        /// </summary>
        private static int FromChests(ItemDrop.ItemData item, int amount)
        {
            string name = item.m_shared.m_name;
            int quality = item.m_quality;
            int world = item.m_worldLevel;

            int gotBack = 0;
            foreach (Container chest in Chests)
            {
                if (gotBack >= amount) break;

                Inventory inv = chest != null ? chest.GetInventory() : null;
                if (inv == null) continue;

                List<ItemDrop.ItemData> all = inv.GetAllItems();
                // Counts matches before claiming, so ownership is requested only from chests that
                // hold something useful.
                int found = 0;
                for (int i = 0; i < all.Count; i++)
                    if (Same(all[i], name, quality, world)) found += all[i].m_stack;

                int left = Mathf.Min(found, amount - gotBack);
                if (left <= 0 || !Claim(chest)) continue;

                // Walks backward so removing a stack from the live list does not skip the next
                // entry.
                for (int i = all.Count - 1; i >= 0 && left > 0; i--)
                {
                    ItemDrop.ItemData stored = all[i];
                    if (!Same(stored, name, quality, world)) continue;

                    int take = Mathf.Min(stored.m_stack, left);
                    if (inv.RemoveItem(stored, take))
                    {
                        left -= take;
                        gotBack += take;
                    }
                }
            }

            return gotBack;
        }

        /// <summary>
        /// Items match on name, quality and world level, so a stack is never topped up with a
        /// different quality or world level.
        /// </summary>
        private static bool Same(ItemDrop.ItemData item, string name, int quality, int worldLevel)
        {
            return item != null && item.m_shared != null && item.m_shared.m_name == name
                && item.m_quality == quality && item.m_worldLevel == worldLevel;
        }

        /// <summary>
        /// Extra pages used by the "Stack all" patch, kept apart from Sources.
        /// </summary>
        private static readonly List<Inventory> Pages = new List<Inventory>(4);
        private static readonly List<ItemDrop.ItemData> PageScratch = new List<ItemDrop.ItemData>(64);

        private static readonly List<Choice> Choices = new List<Choice>(64);
        /// <summary>
        /// Orders chest choices by rule rank first and, on a tie, by distance from the centre.
        /// </summary>
        private static readonly Comparison<Choice> ChoiceOrder = (a, b) =>
        {
            int rank = ChestRules.Compare(a.Rank, b.Rank);
            return rank == 0 ? a.Near.CompareTo(b.Near) : rank;
        };

        private struct Choice
        {
            public Container Chest;
            public ChestRules.Rank Rank;
            public int Near;
        }

        // Extends the game's "Stack all" to the shown extra pages, favourites and the chest's rules;
        // when none of these apply, the game's own method runs.
        [HarmonyPatch(typeof(Inventory), "StackAll")]
        private static class OpenChestPatch
        {
            /// <summary>
            /// Returning true lets the game's own StackAll run; returning false skips it and
            /// reports moved through __result.
            /// </summary>
            private static bool Prefix(Inventory __instance, Inventory fromInventory, bool message, ref int __result)
            {
                Player player = Player.m_localPlayer;
                if (!Plugin.Active || player == null || fromInventory == null
                    || fromInventory != player.GetInventory() || __instance == fromInventory) return true;

                Pages.Clear();
                ExtraInventory.ShownPages(Pages, false);

                // Rules apply only for the chest being stacked into, and only when it has any.
                ChestRules.Rules rules = ChestRules.On && _stacking != null
                    && _stacking.GetInventory() == __instance ? ChestRules.Of(_stacking) : null;
                if (rules != null && rules.Empty) rules = null;

                // With no extra pages, favourites off and no rules, the game's method behaves the
                // same, so it runs instead.
                if (Pages.Count == 0 && !Favourites.On && rules == null) return true;

                int before = __instance.CountItems(null);
                StackInto(__instance, fromInventory, player, rules);
                foreach (Inventory page in Pages) StackInto(__instance, page, player, rules);

                // The moved count is the rise in the chest's item total, covering both the main
                // inventory and every page.
                int moved = __instance.CountItems(null) - before;

                if (message)
                    player.Message(MessageHud.MessageType.Center,
                        moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");

                // Every inventory touched is marked changed: the chest, the main inventory and
                // each page.
                Changed(__instance, false, false);
                Changed(fromInventory, false, false);
                foreach (Inventory page in Pages) Changed(page, false, false);
                Pages.Clear();

                Game.instance?.IncrementPlayerStat(PlayerStatType.ItemStackAll, 1f);
                __result = moved;
                return false;
            }
        }

        /// <summary>
        /// Accessor for the open container field, which InventoryGui does not expose publicly.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> OpenContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        // Remembers the container being stacked into, so its rules reach the patch above.
        [HarmonyPatch(typeof(InventoryGui), "OnStackAll")]
        private static class StackButtonPatch
        {
            /// <summary>
            /// Captures the open container before "Stack all" runs so the StackAll prefix can find
            /// its rules.
            /// </summary>
            private static void Prefix(InventoryGui __instance) =>
                _stacking = OpenContainer(__instance);

            /// <summary>
            /// A Finalizer runs even when the patched method throws, so _stacking never stays set
            /// after the call.
            /// </summary>
            private static void Finalizer() => _stacking = null;
        }

        /// <summary>
        /// Set only while a stack-all call is in progress, and cleared by the finalizers
        /// afterwards.
        /// </summary>
        private static Container _stacking;

        [HarmonyPatch(typeof(Container), "RPC_StackResponse")]
        private static class StackHoldPatch
        {
            /// <summary>
            /// The container receiving the stack response is the one being stacked into during that
            /// call.
            /// </summary>
            private static void Prefix(Container __instance) => _stacking = __instance;
            private static void Finalizer() => _stacking = null;
        }
    }
}
