/*
 * Runs the mod's storage features end to end inside the running game. Each test builds chests and
 * carried stacks with shared helpers. It drives them by key presses, clicks or simulated frames.
 * It then checks item counts and that Engine.Errors stayed empty. Objects a test creates go into
 * _spawned, and setting changes are recorded in _undo. Dispose hides the inventory window and
 * hands both lists to CleanUp, so the next test in the Game collection starts from the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using StandIn;
using TortaTra.Config;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TortaTra.Tests
{
    // Storage: quick stack, restock, chest rules and their window, the chest A-Z button, favourites
    // and the ground collector, each run as the player does from the keys, clicks and placed chests.
    [Collection("Game")]
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// Every chest, drop or placed piece a test makes, handed to CleanUp in Dispose.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// Passed to each Set call and then to CleanUp, so config changes made by one test can be
        /// undone after it.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();

        /// <summary>
        /// xUnit injects the Game collection's shared fixture; nothing from it is kept here.
        /// </summary>
        public StorageTests(GameFixture game) { }

        public void Dispose()
        {
            // Hidden before cleanup, since several tests leave a chest open in the inventory
            // window.
            if (InventoryGui.instance != null) InventoryGui.instance.Hide();
            CleanUp(_spawned, _undo, takeOver: true);
        }

        [Fact]
        public void QuickStackKeyStoresCarriedItemsOnlyInNearbyChestsTheyMayUse()
        {
            Container near = Chest(_spawned, 2f, 0f, ("Wood", 1));
            Container inUse = Chest(_spawned, 3f, 0f, ("Stone", 1));
            ZDO other = inUse.m_nview.GetZDO();
            // Another owner plus s_inUse marks this chest as open by someone else, so quick stack
            // must skip it.
            other.SetOwner(424242L);
            other.Set(ZDOVars.s_inUse, 1);
            // Twenty units away, outside the reach quick stack is expected to use.
            Container far = Chest(_spawned, 20f, 0f, ("Coal", 1));
            Container warded = Chest(_spawned, -3f, 0f, ("Resin", 1));
            // The chest checks ward access, and the enabled guard stone one unit away belongs to
            // another player id, so the player may not use it.
            warded.m_checkGuardStone = true;
            Place(_spawned, "guard_stone", new Vector3(-4f, 0f, 0f), 777L).GetComponent<PrivateArea>().SetEnabled(true);
            Carry("Wood", 10, 0, 1);
            Carry("Stone", 5, 1, 1);
            Carry("Coal", 5, 2, 1);
            Carry("Resin", 5, 3, 1);
            // A second Wood stack in another slot; the asserts expect it to stay (7) while only
            // the first 10 join the chest's 1, giving 11.
            Carry("Wood", 7, 1, 0);

            Press(KeyCode.K);

            Assert.Empty(Engine.Errors);
            Assert.Equal(11, Count(near, "Wood"));
            Assert.Equal(7, Count(Me.GetInventory(), "Wood"));
            Assert.Equal(1, Count(inUse, "Stone"));
            Assert.Equal(1, Count(far, "Coal"));
            Assert.Equal(1, Count(warded, "Resin"));
            // 5 each of Stone, Coal and Resin must still be carried, since every chest holding
            // them was barred.
            Assert.Equal(15, Count(Me.GetInventory(), "Stone") + Count(Me.GetInventory(), "Coal") + Count(Me.GetInventory(), "Resin"));
        }

        [Fact]
        public void RestockKeyTopsUpPartialStacksFromNearbyChests()
        {
            Container chest = Chest(_spawned, 2f, 0f, ("ArrowWood", 80), ("CookedMeat", 5), ("Wood", 30));
            ItemDrop.ItemData arrows = Carry("ArrowWood", 37, 0, 1);
            ItemDrop.ItemData meat = Carry("CookedMeat", 18, 1, 1);
            Carry("Wood", 10, 2, 1);

            // Worked: arrows 37 need 63 to reach 100, leaving 80 - 63 = 17; meat 18 needs 2 to
            // reach 20, leaving 5 - 2 = 3; Wood is not topped up, so the chest keeps 30.
            Press(KeyCode.L);

            Assert.Empty(Engine.Errors);
            Assert.Equal(100, arrows.m_stack);
            Assert.Equal(20, meat.m_stack);
            Assert.Equal(17, Count(chest, "ArrowWood"));
            Assert.Equal(3, Count(chest, "CookedMeat"));
            Assert.Equal(30, Count(chest, "Wood"));
        }

        [Fact]
        public void ChestRulesWindowEditsRulesThatQuickStackAndTheCollectorFollow()
        {
            Set(_undo, Cfg.ChestCategories, true);
            Set(_undo, Cfg.CollectEnabled, true);
            Container plain = Chest(_spawned, 2f, 0f, ("Wood", 1), ("Stone", 1));
            Container ruled = Chest(_spawned, 3f, 0f);

            // The alternate interaction (third argument) opens the rules window instead of the
            // chest.
            ruled.Interact(Me, false, true);
            Engine.Frame();
            Transform window = GUIManager.CustomGUIFront.transform.Find("TortaTra_ChestRules");
            Assert.True(window.gameObject.activeSelf);
            // Ticks the box of the fifth group row; the asserts below expect that group to cover
            // both Wood and Stone.
            Click(window.Find("Groups").GetChild(4).Find("Box").GetComponent<Button>());
            Press(KeyCode.Escape);
            Assert.False(window.gameObject.activeSelf);

            Carry("Wood", 10, 0, 1);
            Press(KeyCode.K);
            ItemDrop drop = ItemDrop.DropItem(Item("Stone", 4), 4, new Vector3(4f, 0f, 3f), Quaternion.identity);
            _spawned.Add(drop.gameObject);
            // 250 frames of 0.02 s give the collector five seconds of game time to pick up the
            // Stone drop.
            Engine.Frames(250, 0.02f);

            Assert.Empty(Engine.Errors);
            Assert.Equal(10, Count(ruled, "Wood"));
            Assert.Equal(4, Count(ruled, "Stone"));
            Assert.Equal(2, Count(plain, "Wood") + Count(plain, "Stone"));
            // Unity's overloaded == reports a destroyed object as null, so this checks the drop
            // was taken.
            Assert.True(drop == null);
        }

        [Fact]
        public void RuledChestsRankByPriorityTakeNoExcludedItemsAndAloneTakeUnstackables()
        {
            Set(_undo, Cfg.ChestCategories, true);
            Container all = Chest(_spawned, 2f, 0f);
            Container first = Chest(_spawned, 4f, 0f);
            Container swords = Chest(_spawned, 3f, 0f, ("SwordBronze", 1));
            // all links every group ("*") and names Wood outright; first has priority 1, links the
            // materials group and excludes Stone.
            var everything = new TortaTra.Storage.ChestRules.Rules();
            everything.Links.Add("*");
            everything.Include.Add("Wood");
            var materials = new TortaTra.Storage.ChestRules.Rules { Priority = 1 };
            materials.Links.Add("materials");
            materials.Exclude.Add("Stone");
            TortaTra.Storage.ChestRules.Save(all, everything);
            TortaTra.Storage.ChestRules.Save(first, materials);
            Carry("Wood", 10, 0, 1);
            Carry("Stone", 5, 1, 1);
            Carry("SwordBronze", 1, 2, 1);

            Press(KeyCode.K);

            Assert.Empty(Engine.Errors);
            // Wood goes to the higher-priority chest, Stone skips it for the exclusion and falls
            // to all, and the sword goes only to a ruled chest even though swords already holds
            // one.
            Assert.Equal(10, Count(first, "Wood"));
            Assert.Equal(5, Count(all, "Stone"));
            Assert.Equal(1, Count(all, "SwordBronze"));
            Assert.Equal(1, Count(swords, "SwordBronze"));
        }

        [Fact]
        public void ChestSortButtonSortsTheOpenChestByName()
        {
            Set(_undo, Cfg.ChestSortButton, true);
            Container chest = Chest(_spawned, 2f, 0f, ("Wood", 3), ("Stone", 2), ("Coal", 1));
            InventoryGui.instance.Show(chest);
            Engine.Frame();

            // The sort button is looked up by object name as a sibling of the stack-all button.
            Click(InventoryGui.instance.m_stackAllButton.transform.parent.Find("BV_ChestSort").GetComponent<Button>());

            Assert.Empty(Engine.Errors);
            Inventory inv = chest.GetInventory();
            // The first three cells of the top row must hold coal, stone, wood in that order.
            Assert.Equal(new[] { "$item_coal", "$item_stone", "$item_wood" },
                new[] { inv.GetItemAt(0, 0), inv.GetItemAt(1, 0), inv.GetItemAt(2, 0) }.Select(i => i.m_shared.m_name));
        }

        [Fact]
        public void FavouriteStaysWithThePlayerOnQuickStackAndStackAll()
        {
            Container chest = Chest(_spawned, 2f, 0f, ("Wood", 1), ("Stone", 1));
            ItemDrop.ItemData wood = Carry("Wood", 10, 0, 1);
            Carry("Stone", 5, 1, 1);
            InventoryGui.instance.Show(null);
            Keys.Press(KeyCode.LeftAlt);
            // Alt-click on the cell holding the 10 Wood marks it as a favourite.
            Click(InventoryGui.instance.m_playerGrid.GetElement(0, 1, 8).m_button);
            Keys.Release(KeyCode.LeftAlt);

            Press(KeyCode.K);
            Assert.Equal(10, Count(Me.GetInventory(), "Wood"));
            // 1 + 5 = 6: Stone still goes while the favourite Wood stays.
            Assert.Equal(6, Count(chest, "Stone"));

            InventoryGui.instance.Show(chest);
            // Stack all then adds these 5: 6 + 5 = 11, while the favourite keeps its same item
            // object and stack of 10.
            Carry("Stone", 5, 1, 1);
            Click(InventoryGui.instance.m_stackAllButton);
            Engine.Frame();

            Assert.Empty(Engine.Errors);
            Assert.Equal(10, wood.m_stack);
            Assert.True(Me.GetInventory().ContainsItem(wood));
            Assert.Equal(11, Count(chest, "Stone"));
        }

        [Fact]
        public void CollectorStoresLooseDropsInChestsThatHoldThem()
        {
            Set(_undo, Cfg.CollectEnabled, true);
            Container chest = Chest(_spawned, 20f, 0f, ("Wood", 1));
            ItemDrop wood = ItemDrop.DropItem(Item("Wood", 6), 6, new Vector3(15f, 0f, 0f), Quaternion.identity);
            ItemDrop stone = ItemDrop.DropItem(Item("Stone", 3), 3, new Vector3(16f, 0f, 0f), Quaternion.identity);
            _spawned.Add(wood.gameObject);
            _spawned.Add(stone.gameObject);

            Engine.Frames(250, 0.02f);

            Assert.Empty(Engine.Errors);
            // The chest holds Wood but no Stone, so only the Wood drop (1 + 6 = 7) is collected
            // and the Stone drop stays on the ground.
            Assert.Equal(7, Count(chest, "Wood"));
            Assert.True(wood == null);
            Assert.True(stone != null);
        }
    }
}
