/*
 * Drives crafting, building, repairing and salvage through the running game's GUI and checks what
 * is spent and what is gained. Each test places chests, stations or ground items and records them
 * in _spawned. Every setting or known recipe it changes pushes its reverse onto _undo, and Dispose
 * closes the GUI, clears the station and hands both lists to CleanUp. AtStation, Choose and Row
 * open a bench, pick a recipe by its Recipe_ name and read a requirement row, while Pick equips
 * the hammer on a piece instead. Frames are run between a click and the check that reads its
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using TMPro;
using TortaTra.Config;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TortaTra.Tests
{
    // Crafting: crafting and building from nearby storage, the recipe search, batch crafting, fetching
    // a piece's materials, repairing and the salvage tab, each run as the player does at a workbench.
    [Collection("Game")]
    public class CraftingTests : IDisposable
    {
        private readonly List<GameObject> _spawned = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        /// <summary>
        /// The fixture is taken only so xUnit shares the one running game across the Game
        /// collection; it is not stored.
        /// </summary>
        public CraftingTests(GameFixture game) { }

        private static InventoryGui Gui => InventoryGui.instance;

        public void Dispose()
        {
            Gui.Hide();
            Me.SetCraftingStation(null);
            CleanUp(_spawned, _undo, takeOver: true);
        }

        private void Know(string name)
        {
            // The undo is recorded only when Add reports the name as new, so recipes the player
            // already knew stay known after the test.
            if (Me.m_knownRecipes.Add(name)) _undo.Add(() => Me.m_knownRecipes.Remove(name));
        }

        // Uses a station placed beside the player, who knows the given recipes.
        private CraftingStation AtStation(string prefab, params string[] known)
        {
            // Recipe keys are $item_ plus the lowercased name, so AxeFlint becomes $item_axeflint.
            foreach (string item in known) Know("$item_" + item.ToLowerInvariant());
            CraftingStation station = Place(_spawned, prefab, new Vector3(0f, 0f, 2f)).GetComponent<CraftingStation>();
            // Interacting opens the station's crafting view, and a frame is run before returning
            // so callers see it opened.
            station.Interact(Me, false, false);
            Engine.Frame();
            return station;
        }

        /// <summary>
        /// Recipe asset names of the entries now in the crafting list, in list order; the search
        /// test compares this to an exact array.
        /// </summary>
        private static string[] Listed => Gui.m_availableRecipes.Select(p => p.Recipe.name).ToArray();

        private static void Choose(string recipe)
        {
            // Single throws if the recipe is missing from the list or appears twice, so a filter
            // or tab that hides it fails the test here.
            Click(Gui.m_availableRecipes.Single(p => p.Recipe.name == "Recipe_" + recipe).InterfaceElement.GetComponent<Button>());
            Engine.Frame();
        }

        /// <summary>
        /// Reads a requirement row's res_amount label; it reads have/need while crafting and +n on
        /// the salvage tab.
        /// </summary>
        private static string Row(int index) => Gui.m_recipeRequirementList[index].transform.Find("res_amount").GetComponent<TMP_Text>().text;

        // Takes up the hammer, which the player knows the piece for, and chooses the piece in its menu.
        private void Pick(string prefab)
        {
            PieceTable table = Hammer;
            Piece piece = table.m_pieces.Single(p => p.name == prefab).GetComponent<Piece>();
            Know(piece.m_name);
            ItemDrop.ItemData hammer = Me.GetInventory().GetItem("$item_hammer");
            Piece.PieceCategory category = table.m_selectedCategory;
            // The undo is pushed before the equip is asserted, so a failed equip still unequips
            // the hammer and restores the old category.
            _undo.Add(() => { Me.UnequipItem(hammer, false); table.m_selectedCategory = category; });
            Assert.True(Me.EquipItem(hammer));
            table.m_selectedCategory = piece.m_category;
            int at = table.m_availablePieces[(int)piece.m_category].IndexOf(piece);
            // The index in the category list becomes column and row at 15 per row, so index 17
            // selects (2, 1).
            table.m_selectedPiece[(int)piece.m_category] = new Vector2i(at % 15, at / 15);
        }

        [Fact]
        public void CraftingCountsAndSpendsStorageAndGroundWithinCraftRange()
        {
            // Ground items count and the range is 10, so the chest placed at 15 is out of reach
            // while the one at 3 and the dropped wood are in.
            Set(_undo, Cfg.UseGroundItems, true);
            Set(_undo, Cfg.CraftRange, 10f);
            Container near = Chest(_spawned, 3f, 0f, ("Flint", 4));
            Container far = Chest(_spawned, 15f, 0f, ("Flint", 10));
            ItemDrop wood = ItemDrop.DropItem(Item("Wood", 3), 3, new Vector3(3f, 0f, -3f), Quaternion.identity);
            _spawned.Add(wood.gameObject);
            Engine.Frames(30, 0.02f);
            Carry("Wood", 1, 0, 1);
            Carry("Flint", 2, 1, 1);
            AtStation("piece_workbench", "AxeFlint");
            Choose("AxeFlint");
            // Wood reads 4/4 from 1 carried plus 3 on the ground, and flint reads 6/6 from 2
            // carried plus 4 in the near chest; the far chest's 10 are not counted.
            Assert.Equal(new[] { "4/4", "6/6" }, new[] { Row(0), Row(1) });

            Set(_undo, Cfg.CraftFromContainers, false);
            Engine.Frame();
            // With storage off only 1 wood and 2 flint are carried, so the button is disabled
            // until the setting is turned back on.
            Assert.False(Gui.m_craftButton.interactable);
            Cfg.CraftFromContainers.Value = true;
            Engine.Frame();
            Assert.True(Gui.m_craftButton.interactable);
            Click(Gui.m_craftButton);
            Engine.Frames(120, 0.02f);

            Assert.Empty(Engine.Errors);
            // The near chest is emptied, the far one keeps its 10, and the ground stack is
            // destroyed, which Unity's == reports as null.
            Assert.Equal(1, Carried("AxeFlint"));
            Assert.Equal(0, Carried("Wood") + Carried("Flint"));
            Assert.Equal(0, Count(near, "Flint"));
            Assert.Equal(10, Count(far, "Flint"));
            Assert.True(wood == null);

            // Storage also counts for building: with 10 wood and 2 iron added to the near chest,
            // the bee box is buildable and ConsumeResources drains both from it.
            Piece box = Hammer.m_pieces.Single(p => p.name == "BV_BeeBox").GetComponent<Piece>();
            near.GetInventory().AddItem(Item("Wood", 10));
            near.GetInventory().AddItem(Item("Iron", 2));
            Engine.Frames(15, 0.02f);
            Assert.True(Me.HaveRequirements(box, Player.RequirementMode.CanBuild));
            Me.ConsumeResources(box.m_resources, 0);
            Assert.Equal(0, Count(near, "Wood") + Count(near, "Iron"));
        }

        [Fact]
        public void SearchFieldFiltersTheRecipeList()
        {
            AtStation("piece_workbench", "AxeFlint", "ArrowFlint");
            Assert.Contains("Recipe_ArrowFlint", Listed);
            TMP_InputField field = Gui.GetComponentsInChildren<TMP_InputField>().Single(f => f.name == "BV_CraftingSearch");

            // The field is focused before typing so the keys reach it.
            field.ActivateInputField();
            Keys.Type("axe");
            Engine.Frame();

            Assert.Empty(Engine.Errors);
            Assert.Equal(new[] { "Recipe_AxeFlint" }, Listed);
            // Closing and reopening the GUI clears the filter, so ArrowFlint is listed again.
            Gui.Hide();
            Gui.Show(null);
            Assert.Contains("Recipe_ArrowFlint", Listed);
        }

        [Fact]
        public void BatchCraftsTheChosenNumberWithMaterialsFromStorageUntilTheyRunOut()
        {
            Container chest = Chest(_spawned, 3f, 0f, ("Wood", 30));
            Carry("Flint", 10, 0, 1);
            AtStation("piece_workbench", "ArrowFlint");
            Choose("ArrowFlint");
            Transform panel = Gui.m_crafting.Find("Bkg");
            // Finds a button in the crafting panel by its label; Single fails if the label is
            // missing or shared.
            Button Labeled(string label) => panel.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text == label);

            // Max gives 3: the rows read 30/24 and 10/6, so each craft takes 8 wood and 2 flint,
            // and the 30 wood allows only three.
            Click(Labeled("Max"));
            Engine.Frame();
            Assert.Equal("3", panel.GetComponentsInChildren<TMP_InputField>().Single().text);
            Assert.Equal(new[] { "30/24", "10/6" }, new[] { Row(0), Row(1) });
            // Two presses raise the count to 5, so the wood need becomes 40, more than is held.
            Click(Labeled("+"));
            Click(Labeled("+"));
            Engine.Frame();
            Assert.Equal("40", Row(0).Split('/')[1]);
            Click(Gui.m_craftButton);
            // The batch stops after three crafts: 60 arrows, 30 - 24 leaves 6 wood in the chest,
            // and 10 - 6 leaves 4 flint.
            Engine.Frames(400, 0.02f);

            Assert.Empty(Engine.Errors);
            Assert.Equal(60, Carried("ArrowFlint"));
            Assert.Equal(6, Count(chest, "Wood"));
            Assert.Equal(0, Carried("Wood"));
            Assert.Equal(4, Carried("Flint"));
        }

        [Fact]
        public void FetchKeyBringsTheChosenPiecesMaterialsFromNearbyStorage()
        {
            // The chest holds only one iron, so fetching takes 10 wood and that iron and leaves 20
            // wood.
            Container chest = Chest(_spawned, 3f, 0f, ("Wood", 30), ("Iron", 1));
            Pick("BV_BeeBox");

            // Ctrl is held through the middle click and the frame that reads it, then released.
            Keys.Press(KeyCode.LeftControl);
            Keys.Tap(KeyCode.Mouse2);
            Engine.Frame();
            Keys.Release(KeyCode.LeftControl);

            Assert.Empty(Engine.Errors);
            Assert.Equal(10, Carried("Wood"));
            Assert.Equal(1, Carried("Iron"));
            Assert.Equal(20, Count(chest, "Wood"));
            Assert.Equal(0, Count(chest, "Iron"));
        }

        [Fact]
        public void TheHammerBuildsWithMaterialsFromANearbyChestWhichPaysTheShortfallAndTheBuildHudShowsHeldOverCost()
        {
            Container chest = Chest(_spawned, 3f, 0f, ("Wood", 30), ("Iron", 2));
            Carry("Wood", 4, 0, 1);
            Pick("BV_BeeBox");
            Engine.Frame();
            // The HUD shows held over cost: 4 carried plus 30 in the chest reads 34/10.
            Assert.Equal(new[] { "34/10", "2/2" }, Hud.instance.m_requirementItems.Take(2).Select(r => r.transform.Find("res_amount").GetComponent<TMP_Text>().text));

            Press(KeyCode.Mouse0);
            // The newest registered piece is taken as the one just built and is tracked for
            // removal.
            Piece built = Piece.s_allPieces.Last();
            _spawned.Add(built.gameObject);

            Assert.Empty(Engine.Errors);
            Assert.Equal("BV_BeeBox(Clone)", built.name);
            // Of the cost of 10, the 4 carried are spent and the chest pays the other 6, leaving
            // 24.
            Assert.Equal(0, Carried("Wood"));
            Assert.Equal(24, Count(chest, "Wood"));
            Assert.Equal(0, Count(chest, "Iron"));
        }

        [Fact]
        public void UsingAStationRepairsItsItemsAndWithRepairAnywhereAllItems()
        {
            ItemDrop.ItemData axe = Carry("AxeFlint", 1, 0, 1);
            ItemDrop.ItemData knife = Carry("KnifeCopper", 1, 1, 1);
            // Both start at 10 durability; opening the workbench restores the axe to 100 but
            // leaves the knife.
            axe.m_durability = knife.m_durability = 10f;

            CraftingStation bench = AtStation("piece_workbench");
            Assert.Equal(100f, axe.m_durability);
            Assert.Equal(10f, knife.m_durability);
            // With RepairAnywhere on, using the same bench again also repairs the knife.
            Set(_undo, Cfg.RepairAnywhere, true);
            bench.Interact(Me, false, false);

            Assert.Empty(Engine.Errors);
            Assert.Equal(100f, knife.m_durability);
        }

        [Fact]
        public void SalvageTabTakesACraftedItemApartForTheSetShare()
        {
            // At 75 the share of the axe's 4 wood and 6 flint shows as +3 and +5.
            Set(_undo, Cfg.SalvageReturn, 75);
            Carry("AxeFlint", 1, 3, 0);
            Carry("AxeFlint", 1, 2, 1);
            AtStation("piece_workbench", "AxeFlint");

            Click(Gui.m_tabUpgrade.transform.parent.Find("BV_SalvageTab").GetComponent<Button>());
            // Two axes are carried, yet the salvage tab lists AxeFlint once.
            Assert.Single(Gui.m_availableRecipes);
            Choose("AxeFlint");
            Assert.Equal(new[] { "+3", "+5" }, new[] { Row(0), Row(1) });
            Assert.True(Gui.m_craftButton.interactable);
            Click(Gui.m_craftButton);
            Engine.Frames(120, 0.02f);

            Assert.Empty(Engine.Errors);
            // One axe is taken apart, and the one in cell (3, 0) is kept.
            Assert.Equal(1, Carried("AxeFlint"));
            Assert.NotNull(Me.GetInventory().GetItemAt(3, 0));
            Assert.Equal(3, Carried("Wood"));
            Assert.Equal(5, Carried("Flint"));

            // A stack made one at a time loses one unit for one unit's share.
            Recipe bronze = ScriptableObject.CreateInstance<Recipe>();
            // A throwaway forge recipe of 2 copper per bronze is registered here and removed again
            // by the undo.
            bronze.name = "Recipe_Bronze";
            bronze.m_item = ObjectDB.instance.GetItemPrefab("Bronze").GetComponent<ItemDrop>();
            bronze.m_craftingStation = ZNetScene.instance.GetPrefab("forge").GetComponent<CraftingStation>();
            bronze.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Copper").GetComponent<ItemDrop>(), m_amount = 2 } };
            ObjectDB.instance.m_recipes.Add(bronze);
            _undo.Add(() => ObjectDB.instance.m_recipes.Remove(bronze));
            Carry("Bronze", 5, 4, 1);
            // The GUI is hidden so that the forge opens its own crafting view.
            Gui.Hide();
            AtStation("forge", "Bronze");
            Click(Gui.m_tabUpgrade.transform.parent.Find("BV_SalvageTab").GetComponent<Button>());
            Choose("Bronze");
            Click(Gui.m_craftButton);
            Engine.Frames(120, 0.02f);

            // One of the five bronze is removed, and its share returns 2 copper.
            Assert.Equal(4, Carried("Bronze"));
            Assert.Equal(2, Carried("Copper"));
        }
    }
}
