/*
 * Runs the extra inventory through the game as the player does, by clicking buttons, dragging
 * between grids, tapping keys, dying, and saving and loading the profile. Each test turns settings
 * on through Set, which records a way back in _undo, and tracks what it drops in _spawned.
 * Dispose, which xUnit calls after every test, hides the window, destroys those objects, empties
 * the main inventory, every shown page and any open backpack with gear unequipped, then replays
 * the undos. Tests that tamper with the save find the spot to change with After, which searches
 * the raw profile bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using TortaTra.Config;
using TortaTra.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace TortaTra.Tests
{
    // Extra inventory: the extra pages and their rail, the equipment page and HUD, pages counted as
    // carried, pickup routing, death and the grave, the backpack page, the storage and tidy buttons,
    // switch-off rescue and old save layouts, each run as the player does.
    [Collection("Game")]
    public class ExtraInventoryTests : IDisposable
    {
        /// <summary>
        /// Objects a test puts in the world; Dispose destroys them.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// Actions that restore changed settings, filled by Set and by tests directly, and replayed
        /// in order by Dispose.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();

        public ExtraInventoryTests(GameFixture game) { }

        public void Dispose()
        {
            // Items are emptied before the settings are restored. Switching pages off while they
            // still hold items would move those items into the main inventory, as the switch-off
            // test shows.
            if (InventoryGui.instance != null) InventoryGui.instance.Hide();
            DestroyAll(_spawned);
            foreach (Inventory inv in All()) Empty(inv, unequip: true);
            foreach (Action undo in _undo) undo();
            Unpin();
            Engine.Frame();
        }

        /// <summary>
        /// Reads Inventory's private list directly. CountItems on the main inventory also counts
        /// page contents, so it cannot show where an item actually sits.
        /// </summary>
        private static List<ItemDrop.ItemData> Items(Inventory inv) => HarmonyLib.AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory")(inv);

        private static List<Inventory> All()
        {
            // The main inventory, every page ShownPages reports, and the backpack when one is
            // open: everything Dispose has to empty.
            var all = new List<Inventory> { Me.GetInventory() };
            ExtraInventory.ShownPages(all, true);
            if (ExtraInventory.Backpack != null) all.Add(ExtraInventory.Backpack);
            return all;
        }

        private static void SaveAndLoad()
        {
            Game.instance.m_playerProfile.SavePlayerData(Me);
            // A frame after loading lets the pages be rebuilt from the loaded data.
            Game.instance.m_playerProfile.LoadPlayerData(Me);
            Engine.Frame();
        }

        // The shown button of that name or label.
        private static Button Shown(string name) =>
            InventoryGui.instance.transform.root.GetComponentsInChildren<Button>(false)
                .First(b => b.name == name || b.GetComponentInChildren<TMPro.TMP_Text>(true)?.text == name);

        // Clicks the shown button of that name or label.
        private static void Click(string name)
        {
            Shown(name).onClick.Invoke();
            Engine.Frame();
        }

        /// <summary>
        /// The extra pages as ExtraInventory.Carried lists them, where index 0 is the first page.
        /// </summary>
        private static List<Inventory> Pages() => ExtraInventory.Carried();

        private static Inventory Gear()
        {
            var all = new List<Inventory>();
            ExtraInventory.ShownPages(all, true);
            // Single throws unless exactly one page is named Equipment, so a test fails at once
            // when the equipment page is missing.
            return all.Single(i => i.GetName() == "Equipment");
        }

        private static InventoryGrid Grid(string inventory) =>
            UnityEngine.Object.FindObjectsOfType<InventoryGrid>(false).Single(g => g.GetInventory()?.GetName() == inventory);

        // Drags an item from one grid's cell to another's, as the player clicks them.
        private static void Drag(InventoryGrid from, Vector2i at, InventoryGrid to, int x, int y)
        {
            // The first click picks up the item and the second places it; GetElement uses the grid
            // width to turn x and y into an element.
            from.OnLeftClick(from.GetElement(at.x, at.y, from.GetInventory().GetWidth()));
            to.OnLeftClick(to.GetElement(x, y, to.GetInventory().GetWidth()));
            Engine.Frame();
        }

        private GameObject Drop(string prefab, int amount)
        {
            // Drops the stack one unit to the side of the origin and tracks it for cleanup.
            GameObject go = ItemDrop.DropItem(Item(prefab), amount, new Vector3(1f, 0f, 0f), Quaternion.identity).gameObject;
            _spawned.Add(go);
            return go;
        }

        private void PagesOn(int count = 3)
        {
            Set(_undo, Cfg.ExtraInventory, true);
            Set(_undo, Cfg.ExtraPageCount, count);
            // A frame lets the plug-in create the pages before the test reads them.
            Engine.Frame();
        }

        [Fact]
        public void ExtraPagesAreSavedWithThePlayerAndTheRailTurnsAndFoldsThem()
        {
            PagesOn();
            Set(_undo, Cfg.FoldButton, true);
            List<Inventory> pages = Pages();
            Assert.Equal(3, pages.Count);
            Assert.All(pages, p => Assert.Equal((8, 5), (p.GetWidth(), p.GetHeight())));
            // Cell (3,2) is checked after the save so that the position survives, not just the
            // count.
            Assert.True(pages[1].AddItem(Item("Wood", 7), 7, 3, 2, false));
            SaveAndLoad();
            Assert.Equal(7, Pages()[1].GetItemAt(3, 2)?.m_stack);

            InventoryGui.instance.Show(null);
            Engine.Frame();
            // The rail button makes the second page current and shows it in the page grid.
            Click("EW_RailButton4");
            Assert.Same(Pages()[1], ExtraInventory.Current);
            Assert.Same(Pages()[1], Grid(Pages()[1].GetName()).GetInventory());
            GameObject panel = GameObject.Find("EW_ExtraInventory");
            Click("EW_ExtraCollapse");
            Assert.False(panel.activeSelf);
            Click("EW_ExtraCollapse");
            Assert.True(panel.activeSelf);
            // The fold button, a copy of a tab, turns with the look as the tabs do.
            TMPro.TMP_Text Label(string name) => Shown(name).GetComponentInChildren<TMPro.TMP_Text>(true);
            // Switching the look must give the fold button the same font as a rail tab.
            Set(_undo, Cfg.CaltabexUi, true);
            Engine.Frame();
            Assert.Same(Label("EW_RailButton3").font, Label("EW_ExtraCollapse").font);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TheDPadMovesFromTheInventoryDownThroughThePagesAndBackUp()
        {
            PagesOn();
            _undo.Add(() => Keys.GamepadActive = false);
            InventoryGui.instance.Show(null);
            Engine.Frame();
            void Pad(GamepadButton button, int times)
            {
                for (int i = 0; i < times; i++)
                {
                    Keys.Tap(button);
                    Engine.Frame();
                }
            }

            // Down the player's four rows and on to the first page, then down its five rows to the second.
            Pad(GamepadButton.DpadDown, 4);
            Assert.Same(Pages()[0], ExtraInventory.Current);
            // From row 0 of the first page, four downs reach its last row. The fifth crosses to
            // the second page's row 0, and two more end on row 2.
            Pad(GamepadButton.DpadDown, 7);
            Assert.Same(Pages()[1], ExtraInventory.Current);
            Assert.Equal(new Vector2i(0, 2), Grid(Pages()[1].GetName()).m_selected);
            // Three ups go from row 2 to row 1 to row 0, then cross back to the first page's
            // bottom row, row 4.
            Pad(GamepadButton.DpadUp, 3);
            Assert.Same(Pages()[0], ExtraInventory.Current);
            Assert.Equal(new Vector2i(0, 4), Grid(Pages()[0].GetName()).m_selected);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ADropRuleMarksTheCellsItRefusesWhileAnItemIsDragged()
        {
            // The rule refuses column 5 in any inventory; cleanup removes it again through
            // DropMark.Rules.
            Func<Inventory, Vector2i, ItemDrop.ItemData, bool> rule = (inventory, cell, item) => cell.x != 5;
            TortaTra.Compat.CompanionApi.AddDropRule(rule);
            _undo.Add(() => DropMark.Rules.Remove(rule));
            Carry("Wood", 5, 0, 1);
            InventoryGrid main = InventoryGui.instance.m_playerGrid;
            InventoryGui.instance.Show(null);
            Engine.Frame();
            // Reads the button colour of a cell in row 2 of the 8-wide main grid.
            Color Cell(int x) => main.GetElement(x, 2, 8).m_button.targetGraphic.color;
            Color was = Cell(5);

            // Picking up the wood shows the marks: column 5 changes colour while column 4, which
            // the rule allows, does not. Clicking the same cell puts the wood back and the mark
            // clears.
            main.OnLeftClick(main.GetElement(0, 1, 8));
            Engine.Frame();
            Assert.NotEqual(was, Cell(5));
            Assert.Equal(was, Cell(4));
            main.OnLeftClick(main.GetElement(0, 1, 8));
            Engine.Frame();
            Assert.Equal(was, Cell(5));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void EquipmentPageTakesOnlyItsKindsAndTheHudAndSlotKeysUseIt()
        {
            PagesOn();
            ItemDrop.ItemData helmet = Give("HelmetLeather");
            Give("CookedMeat", 5);
            ItemDrop.ItemData meat = Me.GetInventory().GetItem("$item_cookedmeat");
            InventoryGui.instance.Show(null);
            Engine.Frame();
            Click("EW_RailButton6");
            InventoryGrid gear = Grid("Equipment"), main = InventoryGui.instance.m_playerGrid;
            // The helmet is refused at (6,0) and stays on the cursor, so clicking its own cell
            // puts it back before the meat is tried.
            Drag(main, helmet.m_gridPos, gear, 6, 0);
            Assert.Null(Gear().GetItemAt(6, 0));
            main.OnLeftClick(main.GetElement(helmet.m_gridPos.x, helmet.m_gridPos.y, 8));
            Drag(main, meat.m_gridPos, gear, 6, 0);
            // The meat is accepted at (6,0); the HUD check below expects it in the first food
            // slot.
            Assert.Same(meat, Gear().GetItemAt(6, 0));
            InventoryGui.instance.Hide();

            // Worn, the helmet goes to its slot.
            Assert.True(Me.EquipItem(helmet));
            Engine.Frame();
            Assert.Same(helmet, Gear().GetItemAt(0, 0));

            // Food in the first food slot shows on the HUD and is eaten by its key.
            Assert.True(GameObject.Find("EW_HudSlot_Food1").activeInHierarchy);
            // LeftShift held while 1 is tapped uses food slot 1, and one bite takes the stack from
            // 5 to 4.
            Keys.Press(KeyCode.LeftShift);
            Keys.Tap(KeyCode.Alpha1);
            Engine.Frame();
            Keys.Release(KeyCode.LeftShift);
            Engine.Frame();
            Assert.Equal(4, meat.m_stack);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void PagesCountAsCarriedForCostsCountsRemovalsAndWeight()
        {
            PagesOn();
            // With the weight setting at 50, the 40 wood on the third page add 20 and the 3 in the
            // main inventory add 3, so page items count at half their weight.
            Set(_undo, Cfg.ExtraInventoryWeight, 50);
            float empty = Me.GetInventory().GetTotalWeight();
            Give("Wood", 3);
            Assert.True(Pages()[2].AddItem(Item("Wood", 40), 40, 5, 4, false));
            Engine.Frame();
            // Counting the main inventory includes the pages: 3 + 40 = 43.
            Assert.Equal(43, Me.GetInventory().CountItems("$item_wood"));
            Assert.Equal(empty + 3f + 20f, Me.GetInventory().GetTotalWeight(), 3);
            var wood = new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 10 };
            // Paying 10 wood leaves 33 of the 43, so the cost can be paid from the pages.
            Me.ConsumeResources(new[] { wood }, 1);
            Assert.Equal(33, Me.GetInventory().CountItems("$item_wood"));
            Set(_undo, Cfg.ExtraInventoryWeight, 0);
            // At 0 the page wood weighs nothing, so the total is the empty weight plus only the
            // main inventory's own wood.
            Assert.Equal(empty + Me.GetInventory().CountItems("$item_wood") - Pages()[2].CountItems("$item_wood"), Me.GetInventory().GetTotalWeight(), 3);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void PickedUpItemsGoToThePagesOrTheMainInventoryAsSet()
        {
            PagesOn();
            // With MainInventoryFirst off a pickup goes to the first page, and the raw main list
            // proves none of it landed there.
            Set(_undo, Cfg.MainInventoryFirst, false);
            Assert.True(Me.Pickup(Drop("Stone", 9), true, false));
            Assert.Equal(9, Pages()[0].CountItems("$item_stone"));
            Assert.Equal(0, Items(Me.GetInventory()).Count(i => i.m_shared.m_name == "$item_stone"));
            Set(_undo, Cfg.MainInventoryFirst, true);
            Assert.True(Me.Pickup(Drop("Flint", 4), true, false));
            Assert.Equal(4, Items(Me.GetInventory()).Where(i => i.m_shared.m_name == "$item_flint").Sum(i => i.m_stack));
            // Crafted with the main inventory full, the item goes onto a page.
            Inventory body = Me.GetInventory();
            // Every main cell is filled with a torch, so the sword, added with no grid position
            // (-1,-1), can only go onto the first page.
            for (int i = 0; i < body.GetWidth() * body.GetHeight(); i++) body.AddItem(Item("Torch"), 1, i % body.GetWidth(), i / body.GetWidth(), false);
            Assert.NotNull(body.AddItem("SwordBronze", 1, 1, 0, Me.GetPlayerID(), "Tester", new Vector2i(-1, -1), false, false, false));
            Assert.Equal(1, Pages()[0].CountItems("$item_swordbronze"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void PageItemsGoIntoTheGraveAndBackToTheirCells()
        {
            PagesOn();
            Assert.True(Pages()[1].AddItem(Item("Coal", 12), 12, 4, 3, false));
            Give("Resin", 5);
            Player dead = Die();
            Assert.Equal(0, Pages()[1].CountItems("$item_coal"));
            // The grave is the one owned by the dead player whose container holds all 12 coal.
            TombStone grave = UnityEngine.Object.FindObjectsOfType<TombStone>(false).Single(t => t.GetOwner() == dead.GetPlayerID() && t.m_container.GetInventory().CountItems("$item_coal") == 12);
            _spawned.Add(grave.gameObject);
            // 400 frames of 0.05 s give 20 s of game time for the respawn to bring a new local
            // player.
            Engine.Frames(400, 0.05f);
            Assert.NotSame(dead, Me);
            // Opening the grave returns the coal to cell (4,3) of the second page and the resin to
            // the main inventory.
            Assert.True(grave.Interact(Me, false, false));
            Engine.Frame();
            Assert.Equal(12, Pages()[1].GetItemAt(4, 3)?.m_stack);
            Assert.Equal(5, Me.GetInventory().CountItems("$item_resin"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void AWornBackpackOpensItsOwnPageAndKeepsItsContentsInTheItem()
        {
            // Pages are off while the backpack and the equipment page are on, so the bag is worn
            // from the equipment page alone.
            Set(_undo, Cfg.ExtraInventory, false);
            Set(_undo, Cfg.Backpack, true);
            Set(_undo, Cfg.EquipmentPage, true);
            Engine.Frame();
            ItemDrop.ItemData bag = Give("BV_Backpack");
            Me.UseItem(null, bag, true);
            Engine.Frames(100);
            // Worn, the bag sits at (1,4) on the equipment page.
            Assert.Same(bag, Gear().GetItemAt(1, 4));
            Inventory pack = ExtraInventory.Backpack;
            Assert.NotNull(pack);
            Assert.Equal((Cfg.BackpackColumns[0].Value, Cfg.BackpackRows[0].Value), (pack.GetWidth(), pack.GetHeight()));
            Assert.True(Me.Pickup(Drop("Stone", 6), true, false));
            Assert.Equal(6, pack.CountItems("$item_stone"));
            Assert.True(pack.AddItem(Item("Coal", 3), 3, 1, 1, false));
            // The contents are kept in the bag's custom data, so they travel with the item through
            // the save and load.
            Assert.True(bag.m_customData.ContainsKey("TortaTra_backpack"));
            SaveAndLoad();
            Engine.Frames(20);
            Assert.Equal(3, ExtraInventory.Backpack.GetItemAt(1, 1)?.m_stack);
            // Using the worn bag again takes it off, and its page closes.
            Me.UseItem(null, Gear().GetItemAt(1, 4), true);
            Engine.Frames(100);
            Assert.Null(ExtraInventory.Backpack);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void StoreRestockAndTidyButtonsWorkOnThePages()
        {
            PagesOn();
            Set(_undo, Cfg.QuickStackEnabled, true);
            Set(_undo, Cfg.RestockEnabled, true);
            Inventory box = Chest(_spawned, 2f, 0f).GetInventory();
            Assert.True(box.AddItem(Item("Coal", 1)));
            Assert.True(box.AddItem(Item("ArrowWood", 50)));
            // Wood at (0,0) and (5,3) with coal between them at (4,2) gives the pack and sort
            // buttons something to merge and reorder.
            Assert.True(Pages()[0].AddItem(Item("Wood", 10), 10, 0, 0, false));
            Assert.True(Pages()[0].AddItem(Item("Coal", 3), 3, 4, 2, false));
            Assert.True(Pages()[0].AddItem(Item("Wood", 15), 15, 5, 3, false));
            Assert.True(Gear().AddItem(Item("ArrowWood", 10)));
            Assert.Equal(10, Gear().GetItemAt(7, 0)?.m_stack);
            InventoryGui.instance.Show(null);
            Engine.Frame();

            // Pack merges the wood into 25 at (0,0) and moves the coal up to (1,0); sort then puts
            // the coal first.
            Click(TortaTra.Core.Loc.T("tidy.pack.short"));
            Assert.Equal(25, Pages()[0].GetItemAt(0, 0)?.m_stack);
            Assert.Equal("$item_coal", Pages()[0].GetItemAt(1, 0)?.m_shared.m_name);
            Click(TortaTra.Core.Loc.T("tidy.sort.short"));
            Assert.Equal("$item_coal", Pages()[0].GetItemAt(0, 0)?.m_shared.m_name);
            Assert.Equal(25, Pages()[0].GetItemAt(1, 0)?.m_stack);

            // Quick stack moves the page's 3 coal into the chest, which already held 1: 1 + 3 = 4.
            Click(TortaTra.Core.Loc.T("qs.button"));
            Assert.Equal(4, box.CountItems("$item_coal"));
            Assert.Equal(0, Pages()[0].CountItems("$item_coal"));
            // Restock tops up the arrows on the equipment page from the chest, and together they
            // still hold 10 + 50 = 60.
            Click(TortaTra.Core.Loc.T("rs.button"));
            Assert.True(Gear().CountItems("$item_arrowwood") > 10);
            Assert.Equal(60, Gear().CountItems("$item_arrowwood") + box.CountItems("$item_arrowwood"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void SwitchedOffPagesAreEmptiedAndOldLayoutsAreMigrated()
        {
            PagesOn();
            Engine.Frames(60, 0.1f);
            Assert.True(Pages()[2].AddItem(Item("Tar", 6), 6, 0, 0, false));
            // Dropping to two pages moves the third page's 6 tar onto the remaining pages;
            // switching pages off then moves it into the main inventory.
            Set(_undo, Cfg.ExtraPageCount, 2);
            Engine.Frame();
            Assert.Equal(6, Pages()[0].CountItems("$item_tar") + Pages()[1].CountItems("$item_tar"));
            Set(_undo, Cfg.ExtraInventory, false);
            Engine.Frame();
            Assert.Equal(6, Me.GetInventory().CountItems("$item_tar"));

            // A belt saved in the second utility cell of layout 3 comes back in today's.
            Assert.True(Gear().AddItem(Item("BeltStrength"), 1, 1, 1, false));
            Game.instance.m_playerProfile.SavePlayerData(Me);
            byte[] data = Game.instance.m_playerProfile.m_playerData;
            // The layout value follows its key as a one-byte length of 1 and the digit '4'.
            // Rewriting the digit to '3' makes the load read the save as layout 3.
            int at = After(data, "ew_equipment_layout");
            Assert.Equal(new byte[] { 1, (byte)'4' }, data.Skip(at).Take(2));
            data[at + 1] = (byte)'3';
            Game.instance.m_playerProfile.LoadPlayerData(Me);
            Engine.Frame();
            // Under layout 3 the belt sat at (1,1); today's layout puts it at (2,0) and leaves
            // (1,1) empty.
            Assert.Equal("$item_beltstrength", Gear().GetItemAt(2, 0)?.m_shared.m_name);
            Assert.Null(Gear().GetItemAt(1, 1));
            Assert.Empty(Engine.Errors);
        }

        // Where a text ends in the player's save.
        private static int After(byte[] data, string text)
        {
            byte[] key = System.Text.Encoding.UTF8.GetBytes(text);
            // Returns the index just past the single place the text's UTF-8 bytes occur; Single
            // throws if they occur nowhere or more than once.
            return Enumerable.Range(0, data.Length - key.Length).Single(i => data.Skip(i).Take(key.Length).SequenceEqual(key)) + key.Length;
        }

        [Fact]
        public void UnreadablePagesAreLeftOutAndNeverSavedOver()
        {
            PagesOn();
            Assert.True(Pages()[0].AddItem(Item("Wood", 5), 5, 0, 0, false));
            PlayerProfile profile = Game.instance.m_playerProfile;
            profile.SavePlayerData(Me);
            string saved = Me.m_customData["ew_extra_inventory"];
            // The first byte of the saved page text in the profile bytes is overwritten with '!',
            // so the load meets text it cannot read.
            profile.m_playerData[After(profile.m_playerData, saved) - saved.Length] = (byte)'!';
            string broken = "!" + saved.Substring(1);
            try
            {
                profile.LoadPlayerData(Me);
                Engine.Frame();
                var shown = new List<Inventory>();
                ExtraInventory.ShownPages(shown, true);
                // The unreadable pages are not shown, and their wood is not moved into the main
                // inventory.
                Assert.Empty(shown);
                Assert.Equal(0, Me.GetInventory().CountItems("$item_wood"));
                profile.SavePlayerData(Me);
                // Saving again keeps the broken text as it was rather than writing empty pages
                // over it.
                Assert.Equal(broken, Me.m_customData["ew_extra_inventory"]);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                // Removing the key and doing a save and load lets the plug-in create three fresh
                // pages, which the final check counts.
                Me.m_customData.Remove("ew_extra_inventory");
                profile.SavePlayerData(Me);
                profile.LoadPlayerData(Me);
                Engine.Frame();
            }
            Assert.Equal(3, Pages().Count);
        }
    }
}
