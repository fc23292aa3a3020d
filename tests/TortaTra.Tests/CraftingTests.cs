using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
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
        private readonly GameFixture _game;
        private readonly List<GameObject> _spawned = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public CraftingTests(GameFixture game) => _game = game;

        private static Player Me => Player.m_localPlayer;
        private static InventoryGui Gui => InventoryGui.instance;
        private static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        public void Dispose()
        {
            Gui.Hide();
            Me.SetCraftingStation(null);
            foreach (GameObject go in _spawned.Where(go => go != null))
            {
                go.GetComponent<ZNetView>().GetZDO()?.SetLocal();
                ZNetScene.instance.Destroy(go);
            }
            foreach (Action undo in _undo) undo();
            foreach (ItemDrop.ItemData item in Me.GetInventory().GetAllItems().ToList())
                if (item.m_shared.m_name != "$item_hammer") Me.GetInventory().RemoveItem(item);
            Engine.Frame();
        }

        private void Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            _undo.Add(() => entry.Value = old);
            entry.Value = value;
        }

        private GameObject Place(string prefab, Vector3 at)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            go.GetComponent<Piece>().SetCreator(Me.GetPlayerID());
            _spawned.Add(go);
            return go;
        }

        private Container Chest(float x, params (string, int)[] items)
        {
            Container chest = Place("piece_chest_wood", new Vector3(x, 0f, 0f)).GetComponent<Container>();
            foreach ((string prefab, int amount) in items) chest.GetInventory().AddItem(Item(prefab, amount));
            return chest;
        }

        private static ItemDrop.ItemData Item(string prefab, int amount)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            return item;
        }

        private static ItemDrop.ItemData Carry(string prefab, int amount, int x, int y = 1)
        {
            Assert.True(Me.GetInventory().AddItem(Item(prefab, amount), amount, x, y, false));
            return Me.GetInventory().GetItemAt(x, y);
        }

        private static int Count(Container chest, string prefab) => Count(chest.GetInventory(), prefab);
        private static int Count(Inventory inv, string prefab) => inv.CountItems("$item_" + prefab.ToLowerInvariant());
        private static int Carried(string prefab) => Count(Me.GetInventory(), prefab);

        private static void Click(Button button) => button.onClick.Invoke();

        private void Know(string name)
        {
            if (Me.m_knownRecipes.Add(name)) _undo.Add(() => Me.m_knownRecipes.Remove(name));
        }

        // Uses a station placed beside the player, who knows the given recipes.
        private CraftingStation AtStation(string prefab, params string[] known)
        {
            foreach (string item in known) Know("$item_" + item.ToLowerInvariant());
            CraftingStation station = Place(prefab, new Vector3(0f, 0f, 2f)).GetComponent<CraftingStation>();
            station.Interact(Me, false, false);
            Engine.Frame();
            return station;
        }

        private static string[] Listed => Gui.m_availableRecipes.Select(p => p.Recipe.name).ToArray();

        private static void Choose(string recipe)
        {
            Click(Gui.m_availableRecipes.Single(p => p.Recipe.name == "Recipe_" + recipe).InterfaceElement.GetComponent<Button>());
            Engine.Frame();
        }

        private static string Row(int index) => Gui.m_recipeRequirementList[index].transform.Find("res_amount").GetComponent<TMP_Text>().text;

        [Fact]
        public void CraftingCountsAndSpendsStorageAndGroundWithinCraftRange()
        {
            Set(Cfg.UseGroundItems, true);
            Set(Cfg.CraftRange, 10f);
            Container near = Chest(3f, ("Flint", 4));
            Container far = Chest(15f, ("Flint", 10));
            ItemDrop wood = ItemDrop.DropItem(Item("Wood", 3), 3, new Vector3(3f, 0f, -3f), Quaternion.identity);
            _spawned.Add(wood.gameObject);
            Engine.Frames(30, 0.02f);
            Carry("Wood", 1, 0);
            Carry("Flint", 2, 1);
            AtStation("piece_workbench", "AxeFlint");
            Choose("AxeFlint");
            Assert.Equal(new[] { "4/4", "6/6" }, new[] { Row(0), Row(1) });

            Set(Cfg.CraftFromContainers, false);
            Engine.Frame();
            Assert.False(Gui.m_craftButton.interactable);
            Cfg.CraftFromContainers.Value = true;
            Engine.Frame();
            Assert.True(Gui.m_craftButton.interactable);
            Click(Gui.m_craftButton);
            Engine.Frames(120, 0.02f);

            Assert.Empty(Engine.Errors);
            Assert.Equal(1, Carried("AxeFlint"));
            Assert.Equal(0, Carried("Wood") + Carried("Flint"));
            Assert.Equal(0, Count(near, "Flint"));
            Assert.Equal(10, Count(far, "Flint"));
            Assert.True(wood == null);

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

            field.ActivateInputField();
            Keys.Type("axe");
            Engine.Frame();

            Assert.Empty(Engine.Errors);
            Assert.Equal(new[] { "Recipe_AxeFlint" }, Listed);
            Gui.Hide();
            Gui.Show(null);
            Assert.Contains("Recipe_ArrowFlint", Listed);
        }

        [Fact]
        public void BatchCraftsTheChosenNumberWithMaterialsFromStorageUntilTheyRunOut()
        {
            Container chest = Chest(3f, ("Wood", 30));
            Carry("Flint", 10, 0);
            AtStation("piece_workbench", "ArrowFlint");
            Choose("ArrowFlint");
            Transform panel = Gui.m_crafting.Find("Bkg");
            Button Labeled(string label) => panel.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text == label);

            Click(Labeled("Max"));
            Engine.Frame();
            Assert.Equal("3", panel.GetComponentsInChildren<TMP_InputField>().Single().text);
            Assert.Equal(new[] { "30/24", "10/6" }, new[] { Row(0), Row(1) });
            Click(Labeled("+"));
            Click(Labeled("+"));
            Engine.Frame();
            Assert.Equal("40", Row(0).Split('/')[1]);
            Click(Gui.m_craftButton);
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
            Container chest = Chest(3f, ("Wood", 30), ("Iron", 1));
            PieceTable hammer = Hammer;
            Piece box = hammer.m_pieces.Single(p => p.name == "BV_BeeBox").GetComponent<Piece>();
            Know(box.m_name);
            Piece.PieceCategory category = hammer.m_selectedCategory;
            _undo.Add(() => (Me.m_buildPieces, hammer.m_selectedCategory) = (null, category));
            Me.m_buildPieces = hammer;
            Me.UpdateAvailablePiecesList();
            hammer.m_selectedCategory = box.m_category;
            int at = hammer.m_availablePieces[(int)box.m_category].IndexOf(box);
            hammer.m_selectedPiece[(int)box.m_category] = new Vector2i(at % 15, at / 15);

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
        public void UsingAStationRepairsItsItemsAndWithRepairAnywhereAllItems()
        {
            ItemDrop.ItemData axe = Carry("AxeFlint", 1, 0);
            ItemDrop.ItemData knife = Carry("KnifeCopper", 1, 1);
            axe.m_durability = knife.m_durability = 10f;

            CraftingStation bench = AtStation("piece_workbench");
            Assert.Equal(100f, axe.m_durability);
            Assert.Equal(10f, knife.m_durability);
            Set(Cfg.RepairAnywhere, true);
            bench.Interact(Me, false, false);

            Assert.Empty(Engine.Errors);
            Assert.Equal(100f, knife.m_durability);
        }

        [Fact]
        public void SalvageTabTakesACraftedItemApartForTheSetShare()
        {
            Set(Cfg.SalvageReturn, 75);
            Carry("AxeFlint", 1, 3, 0);
            Carry("AxeFlint", 1, 2);
            AtStation("piece_workbench", "AxeFlint");

            Click(Gui.m_tabUpgrade.transform.parent.Find("BV_SalvageTab").GetComponent<Button>());
            Assert.Single(Gui.m_availableRecipes);
            Choose("AxeFlint");
            Assert.Equal(new[] { "+3", "+5" }, new[] { Row(0), Row(1) });
            Assert.True(Gui.m_craftButton.interactable);
            Click(Gui.m_craftButton);
            Engine.Frames(120, 0.02f);

            Assert.Empty(Engine.Errors);
            Assert.Equal(1, Carried("AxeFlint"));
            Assert.NotNull(Me.GetInventory().GetItemAt(3, 0));
            Assert.Equal(3, Carried("Wood"));
            Assert.Equal(5, Carried("Flint"));
        }
    }
}
