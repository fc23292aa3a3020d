/*
 * Builds modded pieces in the running game and drives them with simulated keys and frames: drawers
 * that store one kind of item, bee boxes that join and make honey, a feeding trough for tames, the
 * backpack recipe and its worn look, the stack and weight settings, and the switches that hide
 * pieces from the build menu. Build places a piece where the player looks, so E targets it. Use
 * taps E with modifier keys held, Lying sums item drops on the ground, and Clear removes named
 * items from the ground and from all shown inventory pages so one test's items do not reach the
 * next. Tests share the "Game" fixture, and config values changed by a test are restored in
 * finally.
 */
using System.Linq;
using StandIn;
using TortaTra.Config;
using TortaTra.Drawers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TortaTra.Tests
{
    [Collection("Game")]
    public class PiecesTests
    {
        public PiecesTests(GameFixture game) { }

        // A piece built from its prefab straight ahead of the player, at eye height so it is looked at.
        private static GameObject Build(string prefab, float distance)
        {
            GameObject go = Spawn(prefab, new Vector3(0f, 0f, distance));
            // Lifts the piece so its collider centre sits at 1.6: a centre at 0.4 moves it up by
            // 1.2.
            go.transform.position += Vector3.up * (1.6f - go.GetComponentInChildren<Collider>().bounds.center.y);
            return go;
        }

        private static void Use(params KeyCode[] held)
        {
            // The modifiers are held before the tap so they count in the same frame as E.
            foreach (KeyCode key in held) Keys.Press(key);
            Keys.Tap(KeyCode.E);
            Engine.Frame();
            foreach (KeyCode key in held) Keys.Release(key);
            // A second frame lets the released keys register before the next action.
            Engine.Frame();
        }

        /// <summary>
        /// Matches drops by the prefab name taken from the object name and adds up their stacks.
        /// </summary>
        private static int Lying(string prefab) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => ItemDrop.PrefabName(d.name) == prefab).Sum(d => d.m_itemData.m_stack);

        private static void Clear(params string[] prefabs)
        {
            foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (prefabs.Contains(ItemDrop.PrefabName(drop.name))) Object.Destroy(drop.gameObject);
            var all = new System.Collections.Generic.List<Inventory> { Me.GetInventory() };
            // Adds the extra inventory pages, so items carried outside the main grid are cleared
            // too.
            TortaTra.UI.ExtraInventory.ShownPages(all, true);
            foreach (Inventory inventory in all)
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
                    if (prefabs.Contains(item.m_dropPrefab?.name)) inventory.RemoveItem(item);
            // These frames let the Destroy calls take effect.
            Engine.Frames(2, 0.3f);
        }

        [Fact]
        public void DrawersAreBuiltFromTheHammerAndTakeGiveStoreShowAndDropTheirItems()
        {
            var drawers = Hammer.m_pieces.Where(p => p.name.StartsWith("DV_Drawer_")).Select(p => p.GetComponent<Piece>()).ToList();
            // There are twelve DV_Drawer_ pieces on the hammer.
            Assert.Equal(12, drawers.Count);
            Piece darkwood = drawers.Single(p => p.name == "DV_Drawer_Darkwood");
            Assert.Equal("FineWood10 Coal2", string.Join(" ", darkwood.m_resources.Select(r => r.m_resItem.name + r.m_amount)));
            Assert.Equal("$piece_stonecutter", drawers.Single(p => p.name == "DV_Drawer_Molten").m_craftingStation.m_name);
            // The older EW_ prefabs still carry a Drawer component.
            foreach (string old in new[] { "EW_Drawer", "EW_Drawer_Concrete", "EW_Drawer_Marble", "EW_Drawer_Copper" })
                Assert.NotNull(ZNetScene.instance.GetPrefab(old).GetComponent<Drawer>());

            Drawer drawer = Build("DV_Drawer_Wood", 3.5f).GetComponent<Drawer>();
            // Carry puts 30 wood in the hotbar slot at (1, 0), which key 2 uses, and 20 wood in
            // the next slot.
            Carry("Wood", 30, 1, 0);
            Carry("Wood", 20, 2, 0);
            // Pressing 2 while looking at the empty drawer stores that slot's 30 wood and sets the
            // drawer's item.
            Keys.Tap(KeyCode.Alpha2);
            Engine.Frame();
            Assert.Equal("Wood", drawer.ItemName);
            Assert.Equal(30, drawer.Count);
            Assert.Equal(20, Carried("Wood"));

            // Shift with E stores every carried item of the drawer's kind: 30 + 20 = 50.
            Use(KeyCode.LeftShift);
            Assert.Equal(50, drawer.Count);
            Assert.Equal(0, Carried("Wood"));
            // The drawer face refreshes its count and icon after some frames.
            Engine.Frames(30);
            Assert.Equal("50", drawer.transform.Find("EW_DrawerFace/Count").GetComponent<Text>().text);
            Assert.Same(ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.GetIcon(),
                drawer.transform.Find("EW_DrawerFace/Icon").GetComponent<Image>().sprite);

            // Ctrl with E takes out one; a plain E takes out the rest.
            Use(KeyCode.LeftControl);
            Assert.Equal(49, drawer.Count);
            Assert.Equal(1, Carried("Wood"));
            Use();
            Assert.Equal(0, drawer.Count);
            Assert.Equal(50, Carried("Wood"));
            // Ctrl with E on an empty drawer clears its item kind.
            Use(KeyCode.LeftControl);
            Assert.Null(drawer.ItemName);

            Clear("Wood");
            Assert.True(Me.Pickup(ItemDrop.DropItem(Item("Stone"), 40, Vector3.zero, Quaternion.identity).gameObject, true, false));
            Inventory mine = Me.GetInventory();
            // The stone is moved to slot (1, 0) so that key 2 stores it.
            Assert.True(mine.MoveItemToThis(mine, mine.GetAllItems().Single(i => i.m_shared.m_name == "$item_stone"), 40, 1, 0));
            Keys.Tap(KeyCode.Alpha2);
            Engine.Frame();
            Assert.Equal("Stone", drawer.ItemName);
            // Destroying the drawer drops all 40 stored stone on the ground.
            drawer.GetComponent<WearNTear>().Destroy();
            Engine.Frame();
            // The Unity == check treats a destroyed component as null.
            Assert.True(drawer == null);
            Assert.Equal(40, Lying("Stone"));
            Clear("Wood", "Stone");
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ADrawerWithItemsCannotBeRemovedAndSuppliesWhatIsBuilt()
        {
            Drawer drawer = Build("DV_Drawer_Wood", 3.5f).GetComponent<Drawer>();
            Carry("Wood", 30, 1, 0);
            Keys.Tap(KeyCode.Alpha2);
            Engine.Frames(2);
            Piece piece = Hammer.m_pieces.Single(p => p.name == "DV_Drawer_Stone").GetComponent<Piece>();
            Carry("Stone", 10, 1, 0);
            // The stone drawer can be built from 10 carried stone plus wood in the nearby drawer.
            Assert.True(Me.HaveRequirements(piece, Player.RequirementMode.CanBuild));
            Me.ConsumeResources(piece.m_resources, 0);
            // Its 4 wood come out of the drawer: 30 - 4 = 26.
            Assert.Equal(26, drawer.Count);
            Assert.Equal(0, Carried("Stone"));

            Me.m_buildPieces = Hammer;
            // With the hammer set, right mouse tries to remove the looked-at drawer, which is
            // refused because it still holds items.
            Keys.Tap(KeyCode.Mouse1);
            Engine.Frame();
            Me.m_buildPieces = null;
            Assert.True(drawer != null);
            Assert.Equal(TortaTra.Core.Loc.T("drawer.notempty"), MessageHud.instance.m_shown.Last().Value);
            Object.Destroy(drawer.gameObject);
            Clear("Wood", "Stone");
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TouchingBeeBoxesShareOneLeaderThatMakesHoneyOverTimeWhichUseExtracts()
        {
            Piece piece = Hammer.m_pieces.Single(p => p.name == "BV_BeeBox").GetComponent<Piece>();
            Assert.Equal("Wood10 Iron2", string.Join(" ", piece.m_resources.Select(r => r.m_resItem.name + r.m_amount)));
            Container leader = Build("BV_BeeBox", 3f).GetComponent<Container>();
            // The frame lets the first box register before the second one is placed.
            Engine.Frame();
            Container other = Build("BV_BeeBox", 3f).GetComponent<Container>();
            // Shifting one unit to the side makes the two boxes touch.
            other.transform.position += Vector3.right;
            Engine.Frame();
            ItemDrop.ItemData queens = Item("QueenBee", 3);
            leader.GetInventory().AddItem(queens);
            other.GetInventory().AddItem(queens);
            // Each box takes only one queen from the same stack of three.
            Assert.Equal(1, queens.m_stack);

            // Frames before and after the 1800 s jump in net time let the boxes settle and then
            // count the time passed.
            Engine.Frames(16, 1f);
            ZNet.instance.m_netTime += 1800.0;
            Engine.Frames(10, 1f);
            // The leader holds the shared two-wide inventory: both queens end up there and the
            // other box is left empty.
            Assert.Equal(2, leader.GetInventory().GetWidth());
            Assert.Equal(2, leader.GetInventory().NrOfItems());
            Assert.Equal(0, other.GetInventory().NrOfItems());
            Use();
            // Use drops the 3 honey made; a second Use finds none left.
            Assert.Equal(3, Lying("Honey"));
            Use();
            Assert.Equal(3, Lying("Honey"));
            Object.Destroy(leader.gameObject);
            Object.Destroy(other.gameObject);
            Clear("Honey", "QueenBee");
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void AHungryTameWalksToTheTroughAndEatsOneUnitOfTheAnimalFoodItTakes()
        {
            Piece piece = Hammer.m_pieces.Single(p => p.name == "BV_FeedingTrough").GetComponent<Piece>();
            Assert.Equal("FineWood5 BronzeNails10", string.Join(" ", piece.m_resources.Select(r => r.m_resItem.name + r.m_amount)));
            GameObject trough = Spawn("BV_FeedingTrough", new Vector3(0f, 0f, -6f));
            Engine.Frame();
            Inventory food = trough.GetComponent<Container>().GetInventory();
            // The trough takes only animal food: wood is refused, raspberries are accepted.
            Assert.False(food.AddItem(Item("Wood")));
            Assert.True(food.AddItem(Item("Raspberry", 5)));

            GameObject boar = Spawn("Boar", new Vector3(9f, 0f, -6f));
            // 60 frames of 0.5 s give the boar 30 s to walk from x = 9 to the trough and eat.
            Engine.Frames(60, 0.5f);
            Assert.Equal(4, food.CountItems("$item_raspberry"));
            // The boar stops 3 to 4 units from the trough and eats a single raspberry.
            Assert.InRange(boar.transform.position.x, 3f, 4f);
            Assert.False(boar.GetComponent<Tameable>().IsHungry());
            Object.Destroy(boar);
            Object.Destroy(trough);
            Engine.Frame();
            Assert.Empty(Engine.Errors);
        }

        // Picks the recipe in the open crafting panel and presses craft, as the player clicks them.
        private static void Craft(string recipe)
        {
            InventoryGui gui = InventoryGui.instance;
            gui.m_availableRecipes.First(r => r.Recipe.name == recipe).InterfaceElement.GetComponent<Button>().onClick.Invoke();
            gui.m_craftButton.onClick.Invoke();
            // 12 frames of 0.2 s is 2.4 s, time for the craft to finish.
            Engine.Frames(12, 0.2f);
        }

        [Fact]
        public void TheBackpackIsMadeAndUpgradedAtTheWorkbenchAtEachLevelsCostKeepingWhatItHolds()
        {
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "BV_Backpack");
            Assert.Equal(5, recipe.m_item.m_itemData.m_shared.m_maxQuality);
            // GetAmount(5) gives each resource's amount at quality 5.
            Assert.Equal("LeatherScraps6 DeerHide6 BronzeNails5 FineWood5", string.Join(" ", recipe.m_resources.Select(r => r.m_resItem.name + r.GetAmount(5))));
            string before = Cfg.BackpackCosts[1].Value;
            // Index 1 is the cost of upgrading to quality 2, set here to seven wood.
            Cfg.BackpackCosts[1].Value = "Wood:7";
            GameObject bench = Build("piece_workbench", 2f);
            // Bench level 2 allows the quality 2 upgrade.
            bench.GetComponent<CraftingStation>().m_level = 2;
            Me.m_knownRecipes.Add("$bv_backpack");
            // These are exactly the first-level amounts, so nothing of them is left after
            // crafting.
            Carry("LeatherScraps", 2, 1, 0);
            Carry("DeerHide", 2, 2, 0);
            Carry("BronzeNails", 1, 3, 0);
            Carry("FineWood", 1, 4, 0);
            Carry("Wood", 9, 5, 0);
            try
            {
                // Use on the bench opens its crafting panel.
                Use();
                Craft(recipe.name);
                ItemDrop.ItemData bag = Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab?.name == "BV_Backpack");
                Assert.Equal(1, bag.m_quality);
                Assert.Equal(0, Carried("LeatherScraps") + Carried("DeerHide") + Carried("BronzeNails") + Carried("FineWood"));
                Me.UseItem(null, bag, true);
                Engine.Frames(6, 0.2f);
                // Coal placed at (1, 1) of the worn pack must survive the upgrade.
                Assert.True(TortaTra.UI.ExtraInventory.Backpack.AddItem(Item("Coal"), 1, 1, 1, false));

                InventoryGui.instance.m_tabUpgrade.onClick.Invoke();
                Craft(recipe.name);
                // The upgrade spends 7 of the 9 wood, leaving 2.
                Assert.Equal(2, Carried("Wood"));
                var pages = new System.Collections.Generic.List<Inventory>();
                TortaTra.UI.ExtraInventory.ShownPages(pages, true);
                // After the upgrade the bag may be on any shown page, so every page is searched.
                ItemDrop.ItemData upgraded = pages.SelectMany(p => p.GetAllItems()).Single(i => i.m_dropPrefab?.name == "BV_Backpack");
                Assert.Equal(2, upgraded.m_quality);
                Me.UseItem(null, upgraded, true);
                Engine.Frames(6, 0.2f);
                Inventory pack = TortaTra.UI.ExtraInventory.Backpack;
                // The worn bag's grid takes the quality 2 size from the config.
                Assert.Equal((Cfg.BackpackColumns[1].Value, Cfg.BackpackRows[1].Value), (pack.GetWidth(), pack.GetHeight()));
                Assert.Equal("$item_coal", pack.GetItemAt(1, 1)?.m_shared.m_name);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                InventoryGui.instance.Hide();
                Cfg.BackpackCosts[1].Value = before;
                Me.m_knownRecipes.Remove("$bv_backpack");
                Object.Destroy(bench);
                Clear("Wood", "BV_Backpack", "LeatherScraps", "DeerHide", "BronzeNails", "FineWood", "Coal");
            }
        }

        [Fact]
        public void AWornBackpackShowsOnTheBackWhileThatSettingIsOn()
        {
            VisEquipment look = Me.GetComponent<VisEquipment>();
            ItemDrop.ItemData bag = Give("BV_Backpack");
            try
            {
                Me.UseItem(null, bag, true);
                Engine.Frames(6, 0.2f);
                SkinnedMeshRenderer worn = Me.transform.Find("BV_Backpack")?.GetComponent<SkinnedMeshRenderer>();
                Assert.NotNull(worn);
                // The worn mesh uses the body's bone array, so it follows the body's animation.
                Assert.Same(look.m_bodyModel.bones, worn.bones);
                // Every vertex has a bone weight.
                Assert.Equal(worn.sharedMesh.vertexCount, worn.sharedMesh.boneWeights.Length);
                Cfg.BackpackOnBack.Value = false;
                Engine.Frames(2);
                Assert.True(Me.transform.Find("BV_Backpack") == null);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                Cfg.BackpackOnBack.Value = true;
                // Using the bag again takes it off.
                Me.UseItem(null, bag, true);
                Engine.Frames(6, 0.2f);
                Clear("BV_Backpack");
            }
        }

        [Fact]
        public void StackAndWeightSettingsTuneEveryItemAndStacksOverTheSizeAreSplitOnLoad()
        {
            var items = ObjectDB.instance.m_items.Select(i => i.GetComponent<ItemDrop>().m_itemData.m_shared).ToList();
            var before = items.Select(s => (s.m_maxStackSize, s.m_weight)).ToList();
            ItemDrop.ItemData stone = Carry("Stone", 40, 3, 0);
            var saved = new ZPackage();
            try
            {
                Cfg.StackFactor.Value = 3;
                Cfg.ItemWeight.Value = 50;
                for (int i = 0; i < items.Count; i++)
                {
                    // Stackable items get three times their stack size; single items stay at 1.
                    Assert.Equal(before[i].m_maxStackSize > 1 ? before[i].m_maxStackSize * 3 : 1, items[i].m_maxStackSize);
                    // Weight 50 halves every item's weight.
                    Assert.Equal(before[i].m_weight / 2f, items[i].m_weight, 3);
                }
                // Stone's normal stack of 50 becomes 150.
                Assert.Equal(150, stone.m_shared.m_maxStackSize);
                // 140 is over the normal stack of 50, so loading must split it.
                stone.m_stack = 140;
                Me.GetInventory().Save(saved);
            }
            finally
            {
                Cfg.StackFactor.Value = 1;
                Cfg.ItemWeight.Value = 100;
            }
            Assert.Equal(50, stone.m_shared.m_maxStackSize);
            Me.GetInventory().Load(new ZPackage(saved.GetArray()));
            // After the settings are reset, loading splits 140 stone into 50 + 50 + 40.
            Assert.Equal(new[] { 40, 50, 50 }, Me.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "$item_stone").Select(i => i.m_stack).OrderBy(n => n));
            Clear("Stone");
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TurningABuildSwitchOffTakesItsPiecesOutOfTheBuildMenuAtOnce()
        {
            Me.m_buildPieces = Hammer;
            Me.m_noPlacementCost = true;
            var switches = new[] { Cfg.BuildDrawers, Cfg.BuildBeeBoxes, Cfg.BuildFeedingTrough };
            // Lists the distinct DV_ and BV_ pieces in the hammer menu, sorted.
            string Menu() => string.Join(" ", Hammer.m_availablePieces.SelectMany(l => l).Select(p => p.name).Where(n => n.StartsWith("DV_") || n.StartsWith("BV_")).Distinct().OrderBy(n => n));
            try
            {
                Me.UpdateAvailablePiecesList();
                // 14 is the twelve drawers, the bee box and the trough.
                Assert.Equal(14, Menu().Split(' ').Length);
                foreach (var entry in switches) entry.Value = false;
                // The pieces leave the menu as soon as the switches change, with no new call to
                // UpdateAvailablePiecesList.
                Assert.Equal("", Menu());
                Cfg.BuildBeeBoxes.Value = true;
                Assert.Equal("BV_BeeBox", Menu());
            }
            finally
            {
                foreach (var entry in switches) entry.Value = true;
                Me.m_buildPieces = null;
                Me.m_noPlacementCost = false;
            }
        }

        [Fact]
        public void FourQueensInAStandingSquareMakeAFifthMoreHoneyUpToTheCapAndNoneInTheCold()
        {
            // The four boxes form a standing 2 × 2 square on the x and y axes.
            var boxes = new[] { Vector3.zero, Vector3.right, Vector3.up, Vector3.up + Vector3.right }.Select(at =>
            {
                GameObject box = Spawn("BV_BeeBox", new Vector3(-10f, 0f, 10f) + at);
                Engine.Frame();
                Assert.True(box.GetComponent<Container>().GetInventory().AddItem(Item("QueenBee")));
                return box;
            }).ToList();
            // The honey count is read from the first box's ZDO.
            ZDO hive = boxes[0].GetComponent<ZNetView>().GetZDO();
            int HoneyAfter(double seconds)
            {
                Engine.Frames(16, 1f);
                ZNet.instance.m_netTime += seconds;
                Engine.Frames(10, 1f);
                return hive.GetInt("bv_bee_honey", 0);
            }
            try
            {
                // After one hour the square has made 15 honey; the next hour stops at the cap of
                // 20.
                Assert.Equal(15, HoneyAfter(3600.0));
                Assert.Equal(20, HoneyAfter(3600.0));
                hive.Set("bv_bee_honey", 0);
                EnvMan.instance.m_cold = true;
                // With the cold flag set, an hour makes no honey.
                Assert.Equal(0, HoneyAfter(3600.0));
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                EnvMan.instance.m_cold = false;
                foreach (GameObject box in boxes) Object.Destroy(box);
                Engine.Frame();
            }
        }
    }
}
