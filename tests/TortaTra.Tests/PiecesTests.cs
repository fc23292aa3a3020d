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
        private readonly GameFixture _game;

        public PiecesTests(GameFixture game) => _game = game;

        private static Player Me => Player.m_localPlayer;

        private static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        // A piece built from its prefab straight ahead of the player, at eye height so it is looked at.
        private static GameObject Build(string prefab, float distance)
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(0f, 0f, distance), Quaternion.identity);
            go.transform.position += Vector3.up * (1.6f - go.GetComponentInChildren<Collider>().bounds.center.y);
            return go;
        }

        private static ItemDrop.ItemData Carry(string prefab, int amount, int x)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            Assert.True(Me.GetInventory().AddItem(item, amount, x, 0, false));
            return Me.GetInventory().GetItemAt(x, 0);
        }

        private static int Carried(string prefab) => Me.GetInventory().CountItems("$item_" + prefab.ToLowerInvariant());

        private static void Use(params KeyCode[] held)
        {
            foreach (KeyCode key in held) Keys.Press(key);
            Keys.Tap(KeyCode.E);
            Engine.Frame();
            foreach (KeyCode key in held) Keys.Release(key);
            Engine.Frame();
        }

        private static int Lying(string prefab) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => ItemDrop.PrefabName(d.name) == prefab).Sum(d => d.m_itemData.m_stack);

        private static void Clear(params string[] prefabs)
        {
            foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (prefabs.Contains(ItemDrop.PrefabName(drop.name))) Object.Destroy(drop.gameObject);
            foreach (ItemDrop.ItemData item in Me.GetInventory().GetAllItems().ToArray())
                if (prefabs.Contains(item.m_dropPrefab?.name)) Me.GetInventory().RemoveItem(item);
            Engine.Frame();
        }

        [Fact]
        public void DrawersAreBuiltFromTheHammerAndTakeGiveStoreShowAndDropTheirItems()
        {
            var drawers = Hammer.m_pieces.Where(p => p.name.StartsWith("DV_Drawer_")).Select(p => p.GetComponent<Piece>()).ToList();
            Assert.Equal(12, drawers.Count);
            Piece darkwood = drawers.Single(p => p.name == "DV_Drawer_Darkwood");
            Assert.Equal("FineWood10 Coal2", string.Join(" ", darkwood.m_resources.Select(r => r.m_resItem.name + r.m_amount)));
            Assert.Equal("$piece_stonecutter", drawers.Single(p => p.name == "DV_Drawer_Molten").m_craftingStation.m_name);
            foreach (string old in new[] { "EW_Drawer", "EW_Drawer_Concrete", "EW_Drawer_Marble", "EW_Drawer_Copper" })
                Assert.NotNull(ZNetScene.instance.GetPrefab(old).GetComponent<Drawer>());

            Drawer drawer = Build("DV_Drawer_Wood", 3.5f).GetComponent<Drawer>();
            Carry("Wood", 30, 1);
            Carry("Wood", 20, 2);
            Keys.Tap(KeyCode.Alpha2);
            Engine.Frame();
            Assert.Equal("Wood", drawer.ItemName);
            Assert.Equal(30, drawer.Count);
            Assert.Equal(20, Carried("Wood"));

            Use(KeyCode.LeftShift);
            Assert.Equal(50, drawer.Count);
            Assert.Equal(0, Carried("Wood"));
            Engine.Frames(30);
            Assert.Equal("50", drawer.transform.Find("EW_DrawerFace/Count").GetComponent<Text>().text);
            Assert.Same(ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.GetIcon(),
                drawer.transform.Find("EW_DrawerFace/Icon").GetComponent<Image>().sprite);

            Use(KeyCode.LeftControl);
            Assert.Equal(49, drawer.Count);
            Assert.Equal(1, Carried("Wood"));
            Use();
            Assert.Equal(0, drawer.Count);
            Assert.Equal(50, Carried("Wood"));
            Use(KeyCode.LeftControl);
            Assert.Null(drawer.ItemName);

            Carry("Stone", 40, 1);
            Keys.Tap(KeyCode.Alpha2);
            Engine.Frame();
            Assert.Equal("Stone", drawer.ItemName);
            drawer.GetComponent<WearNTear>().Destroy();
            Engine.Frame();
            Assert.True(drawer == null);
            Assert.Equal(40, Lying("Stone"));
            Clear("Wood", "Stone");
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ADrawerWithItemsCannotBeRemovedAndSuppliesWhatIsBuilt()
        {
            Drawer drawer = Build("DV_Drawer_Wood", 3.5f).GetComponent<Drawer>();
            Carry("Wood", 30, 1);
            Keys.Tap(KeyCode.Alpha2);
            Engine.Frames(2);
            Piece piece = Hammer.m_pieces.Single(p => p.name == "DV_Drawer_Stone").GetComponent<Piece>();
            Carry("Stone", 10, 1);
            Assert.True(Me.HaveRequirements(piece, Player.RequirementMode.CanBuild));
            Me.ConsumeResources(piece.m_resources, 0);
            Assert.Equal(26, drawer.Count);
            Assert.Equal(0, Carried("Stone"));

            Me.m_buildPieces = Hammer;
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
            Engine.Frame();
            Container other = Build("BV_BeeBox", 3f).GetComponent<Container>();
            other.transform.position += Vector3.right;
            Engine.Frame();
            ItemDrop.ItemData queens = ObjectDB.instance.GetItemPrefab("QueenBee").GetComponent<ItemDrop>().m_itemData.Clone();
            queens.m_stack = 3;
            leader.GetInventory().AddItem(queens);
            other.GetInventory().AddItem(queens);
            Assert.Equal(1, queens.m_stack);

            Engine.Frames(16, 1f);
            ZNet.instance.m_netTime += 1800.0;
            Engine.Frames(10, 1f);
            Assert.Equal(2, leader.GetInventory().GetWidth());
            Assert.Equal(2, leader.GetInventory().NrOfItems());
            Assert.Equal(0, other.GetInventory().NrOfItems());
            Use();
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
            GameObject trough = Object.Instantiate(ZNetScene.instance.GetPrefab("BV_FeedingTrough"), new Vector3(0f, 0f, -6f), Quaternion.identity);
            Engine.Frame();
            Inventory food = trough.GetComponent<Container>().GetInventory();
            ItemDrop.ItemData wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
            Assert.False(food.AddItem(wood));
            ItemDrop.ItemData berries = ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>().m_itemData.Clone();
            berries.m_stack = 5;
            Assert.True(food.AddItem(berries));

            GameObject boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(9f, 0f, -6f), Quaternion.identity);
            Engine.Frames(60, 0.5f);
            Assert.Equal(4, food.CountItems("$item_raspberry"));
            Assert.InRange(boar.transform.position.x, 3f, 4f);
            Assert.False(boar.GetComponent<Tameable>().IsHungry());
            Object.Destroy(boar);
            Object.Destroy(trough);
            Engine.Frame();
            Assert.Empty(Engine.Errors);
        }
    }
}
