using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TortaTra.Compat;
using TortaTra.Portals;
using StandIn;
using TMPro;
using TortaTra.Config;
using TortaTra.Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TortaTra.Tests
{
    [Collection("Game")]
    public class PortalsTests
    {
        private readonly GameFixture _game;

        public PortalsTests(GameFixture game) => _game = game;

        private static Player P => Player.m_localPlayer;

        private static GameObject Portal(string tag, Vector3 at, float yaw = 0f)
        {
            GameObject portal = Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), at, Quaternion.Euler(0f, yaw, 0f));
            portal.GetComponent<TeleportWorld>().SetText(tag);
            return portal;
        }

        private static void Remove(params GameObject[] objects)
        {
            foreach (GameObject go in objects) if (go != null) ZNetScene.instance.Destroy(go);
            P.transform.position = Vector3.zero;
            P.transform.rotation = Quaternion.identity;
            Engine.Frames(2);
        }

        // The player walks to a spot; the physics step finds the door they walked into.
        private static void WalkTo(Vector3 at)
        {
            P.transform.position = at;
            Engine.Frames(2);
        }

        private static void Click(Component control) =>
            ((UnityEngine.EventSystems.IPointerClickHandler)control.GetComponent<Selectable>()).OnPointerClick(null);

        private static Transform Picker() => Minimap.instance.m_largeRoot.transform.Find("BV_PortalPicker");

        // The picker's destination rows, top to bottom, by their first button's text.
        private static Transform[] Rows() => Picker().GetComponentsInChildren<Transform>().Where(t => t.name == "PortalRow")
            .OrderBy(t => t.GetSiblingIndex()).ToArray();

        private static string Text(Transform row) => row.GetComponentInChildren<TMP_Text>().text;

        private static void Choose(string name)
        {
            Click(Rows().Single(r => Text(r).StartsWith(name + " ")).GetComponentInChildren<Button>());
            Engine.Frames(200);
        }

        [Fact]
        public void WalkingIntoAPortalListsTheOthersAndChoosingOneTakesThePlayerThere()
        {
            GameObject home = Portal("Home", new Vector3(0f, 0f, 5f)), mine = Portal("Mine", new Vector3(100f, 0f, 0f), 90f),
                farm = Portal("Farm", new Vector3(-50f, 0f, 20f));
            try
            {
                WalkTo(new Vector3(0f, 0f, 5f));
                Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
                Assert.Equal(new[] { "Farm   ·   52 m", "Mine   ·   100 m" }, Rows().Select(Text));

                // The admin moves Farm down; the order is kept in the portal order file.
                Click(Picker().GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text == "Edit"));
                Engine.Frame();
                Click(Rows()[0].GetComponentsInChildren<Button>().Last());
                Assert.Equal(new[] { "Mine", "Farm" }, Rows().Select(r => Text(r).Split(' ')[0]));
                string[] order = File.ReadAllLines(Path.Combine(Paths.ConfigPath, "zenderen.tortatra.portalorder.1337.txt"));
                Assert.Equal(new[] { "1000,0,0", "-500,0,200" }, order.Where(k => k != "0,0,50"));

                Choose("Mine");
                Assert.True(Vector3.Distance(new Vector3(101f, 1f, 0f), P.transform.position) < 0.01f);
                Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
                Assert.Empty(Engine.Errors);
            }
            finally { Remove(home, mine, farm); }
        }

        [Fact]
        public void TheServersBroadcastPutsEveryPortalOnTheMapAndMinimap()
        {
            GameObject east = Portal("East", new Vector3(300f, 0f, 0f)), west = Portal("West", new Vector3(-300f, 0f, 0f));
            Cfg.PortalsOnMap.Value = Cfg.PortalsOnMinimap.Value = true;
            try
            {
                int sent = ZRoutedRpc.instance.m_sent.Count;
                Engine.Frames(120);
                Assert.Contains("ZendeRen.TortaTra.PortalMap.v1", ZRoutedRpc.instance.m_sent.Skip(sent));
                Minimap.PinData pin = Minimap.instance.m_pins.Single(p => p.m_name == "East");
                Assert.Equal(new Vector3(300f, 0f, 0f), pin.m_pos);
                Assert.True(pin.m_uiElement.gameObject.activeSelf);
                Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "West");
                ZNetScene.instance.Destroy(west);
                Engine.Frames(120);
                Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_name == "West");
                Assert.Empty(Engine.Errors);
            }
            finally { Cfg.PortalsOnMap.Value = Cfg.PortalsOnMinimap.Value = false; Remove(east, west); }
            Engine.Frames(15);
            Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_name == "East");
        }

        [Fact]
        public void TheTravelRuneOpensThePickerAnywhereAndOneIsUsedUpOnArrival()
        {
            GameObject rune = ObjectDB.instance.GetItemPrefab("BV_TravelRune");
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.gameObject == rune);
            Assert.True(recipe.m_enabled);
            Assert.Equal("$piece_artisanstation", recipe.m_craftingStation.m_name);
            Assert.Equal(new[] { "FreezeGland:1", "RoundLog:10" }, recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            GameObject far = Portal("Far", new Vector3(0f, 0f, -400f), 180f);
            ItemDrop.ItemData runes = rune.GetComponent<ItemDrop>().m_itemData.Clone();
            runes.m_stack = 2;
            Assert.True(P.GetInventory().AddItem(runes));
            try
            {
                InventoryGui.instance.Show(null);
                InventoryGrid grid = InventoryGui.instance.m_playerGrid;
                grid.OnRightClick(grid.GetElement(runes.m_gridPos.x, runes.m_gridPos.y, P.GetInventory().GetWidth()));
                Engine.Frame();
                Assert.False(InventoryGui.IsVisible());
                Choose("Far");
                Engine.Frames(100);
                Assert.True(Vector3.Distance(new Vector3(0f, 1f, -401f), P.transform.position) < 0.01f);
                Assert.Equal(1, runes.m_stack);
                Assert.Empty(Engine.Errors);
            }
            finally { P.GetInventory().RemoveItem(runes); Remove(far); }
        }

        [Fact]
        public void AFollowingTameComesAlongThroughThePortal()
        {
            GameObject a = Portal("A", new Vector3(20f, 0f, 0f)), b = Portal("B", new Vector3(20f, 0f, 200f));
            GameObject boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(17f, 0f, -4f), Quaternion.identity);
            boar.GetComponent<Character>().SetTamed(true);
            boar.GetComponent<MonsterAI>().SetFollowTarget(P.gameObject);
            try
            {
                WalkTo(new Vector3(20f, 0f, 0f));
                Choose("B");
                Assert.True(Vector3.Distance(new Vector3(20f, 1f, 201f), P.transform.position) < 0.01f);
                Assert.True(Vector3.Distance(boar.transform.position, P.transform.position) < 5f);
                Assert.Empty(Engine.Errors);
            }
            finally { Remove(a, b, boar); }
        }

        [Fact]
        public void AProtectedPortalTakesNoDamage()
        {
            WearNTear portal = Portal("Keep", new Vector3(0f, 0f, 30f)).GetComponent<WearNTear>();
            var hit = new HitData { m_point = portal.transform.position };
            hit.m_damage.m_blunt = 50f;
            Cfg.ProtectPortals.Value = true;
            try
            {
                portal.Damage(hit);
                Assert.Equal(portal.m_health, portal.GetHealth());
                Assert.Equal(DamageText.TextType.Immune, DamageText.instance.m_shown.Last().Key);
                Cfg.ProtectPortals.Value = false;
                portal.Damage(hit);
                Assert.True(portal.GetHealth() < portal.m_health);
            }
            finally { Cfg.ProtectPortals.Value = false; Remove(portal.gameObject); }
        }

        [Fact]
        public void OreGoesThroughAPortalOnlyWithTheSettingOn()
        {
            GameObject a = Portal("OreA", new Vector3(40f, 0f, 0f)), b = Portal("OreB", new Vector3(40f, 0f, 100f));
            ItemDrop.ItemData ore = Content.Prefabs["CopperOre"].GetComponent<ItemDrop>().m_itemData.Clone();
            Assert.True(P.GetInventory().AddItem(ore));
            try
            {
                WalkTo(new Vector3(40f, 0f, 0f));
                Assert.False(PortalNetwork.PickerOpen);
                Assert.Contains("msg_noteleport", MessageHud.instance.m_shown.Last().Value);
                WalkTo(Vector3.zero);
                Cfg.PortalsAllowAllItems.Value = true;
                WalkTo(new Vector3(40f, 0f, 0f));
                Choose("OreB");
                Assert.True(Vector3.Distance(new Vector3(40f, 1f, 101f), P.transform.position) < 0.01f);
                Assert.Empty(Engine.Errors);
            }
            finally { Cfg.PortalsAllowAllItems.Value = false; P.GetInventory().RemoveItem(ore); Remove(a, b); }
        }

        // World Control is read once per session: the check is made again as at a new start.
        private static void Recheck()
        {
            foreach (string field in new[] { "_checked", "_hasPortals" })
                typeof(WorldControlApi).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.SetValue(null, false);
        }

        [Fact]
        public void ThePickerStandsDownWhereWorldControlRunsItsOwnPortals()
        {
            const string guid = "zenderen.valheim.windcontrol";
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, "World Control", "2.8.0") };
            Recheck();
            GameObject a = Portal("Pair", new Vector3(60f, 0f, 0f)), b = Portal("Pair", new Vector3(60f, 0f, 100f));
            try
            {
                WalkTo(new Vector3(60f, 0f, 0f));
                Assert.False(PortalNetwork.PickerOpen);
                Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
                Engine.Frames(150);
                Assert.True(Vector3.Distance(new Vector3(60f, 1f, 101f), P.transform.position) < 0.01f);
                Assert.Empty(Engine.Errors);
            }
            finally { Chainloader.PluginInfos.Remove(guid); Recheck(); Remove(a, b); }
            Assert.True(PortalNetwork.PickerEnabled);
        }
    }
}
