/*
 * Drives the portal features through the running game as a player would: portals are placed by
 * tag, the player walks into one or uses a travel rune, and the picker on the large map is read
 * and clicked. Shared helpers place and remove portals, click controls through their pointer
 * handler, pick destination rows by name and then step frames so the game can react. Each test
 * restores what it changed in a finally block, because every test in the collection shares one
 * game and one player. The later tests cover markers: the marker key and its name prompt, map
 * pins, the marker list and sharing at a cartography table.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using StandIn;
using TMPro;
using TortaTra.Compat;
using TortaTra.Config;
using TortaTra.Markers;
using TortaTra.Portals;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TortaTra.Tests
{
    /// <summary>
    /// Every class in the "Game" collection shares one fixture, so xUnit runs them one after
    /// another and never in parallel.
    /// </summary>
    [Collection("Game")]
    public class PortalsTests
    {
        /// <summary>
        /// The fixture is requested only so that the shared game exists; nothing is kept from it.
        /// </summary>
        public PortalsTests(GameFixture game) { }

        /// <summary>
        /// Places a wooden portal turned by yaw degrees about the vertical axis and sets its tag,
        /// which becomes its name in the picker and on pins. With a yaw of 90 the portal faces +x,
        /// which is why travel to Mine lands at x 101.
        /// </summary>
        private static GameObject Portal(string tag, Vector3 at, float yaw = 0f)
        {
            GameObject portal = Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), at, Quaternion.Euler(0f, yaw, 0f));
            portal.GetComponent<TeleportWorld>().SetText(tag);
            return portal;
        }

        /// <summary>
        /// Destroys the given objects and puts the player back unrotated and at home, so the next
        /// test starts from the same pose. Callers run it in finally, so it also happens when an
        /// assert fails.
        /// </summary>
        private static void Remove(params GameObject[] objects)
        {
            DestroyAll(objects);
            Me.transform.rotation = Quaternion.identity;
            Home();
        }

        // The player walks to a spot; the physics step finds the door they walked into.
        private static void WalkTo(Vector3 at)
        {
            Me.transform.position = at;
            Engine.Frames(2);
        }

        /// <summary>
        /// Calls the control's click handler directly with no event data, so no mouse position or
        /// raycast is needed. The cast throws if the control's Selectable does not handle clicks.
        /// </summary>
        private static void Click(Component control) =>
            ((UnityEngine.EventSystems.IPointerClickHandler)control.GetComponent<Selectable>()).OnPointerClick(null);

        /// <summary>
        /// Returns null when no picker has been built under the large map's root, and then Rows()
        /// throws.
        /// </summary>
        private static Transform Picker() => Minimap.instance.m_largeRoot.transform.Find("BV_PortalPicker");

        // The picker's destination rows, top to bottom, by their first button's text.
        private static Transform[] Rows() => Picker().GetComponentsInChildren<Transform>().Where(t => t.name == "PortalRow")
            .OrderBy(t => t.GetSiblingIndex()).ToArray();

        /// <summary>
        /// Reads the first text in the row: the destination name, spaces, a dot and the distance,
        /// as in "Farm   ·   52 m".
        /// </summary>
        private static string Text(Transform row) => row.GetComponentInChildren<TMP_Text>().text;

        /// <summary>
        /// Matching on the name plus a space keeps "Far" from matching a row named "Farm". Single
        /// throws when no row matches or more than one does. The 200 frames give the trip time to
        /// finish before the caller checks the position.
        /// </summary>
        private static void Choose(string name)
        {
            Click(Rows().Single(r => Text(r).StartsWith(name + " ")).GetComponentInChildren<Button>());
            Engine.Frames(200);
        }

        [Fact]
        public void WalkingIntoAPortalListsTheOthersAndChoosingOneTakesThePlayerThere()
        {
            // The player stands at Home, so the picker lists only the other two. Farm at (-50, 0,
            // 20) is sqrt(50² + 15²) ≈ 52.2 m from (0, 0, 5) and Mine is about 100.1 m away; both
            // are shown in whole metres.
            GameObject home = Portal("Home", new Vector3(0f, 0f, 5f)), mine = Portal("Mine", new Vector3(100f, 0f, 0f), 90f),
                farm = Portal("Farm", new Vector3(-50f, 0f, 20f));
            try
            {
                WalkTo(new Vector3(0f, 0f, 5f));
                // Walking into the door opens the large map, which holds the picker.
                Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
                Assert.Equal(new[] { "Farm   ·   52 m", "Mine   ·   100 m" }, Rows().Select(Text));

                // The admin moves Farm down; the order is kept in the portal order file.
                Click(Picker().GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text == "Edit"));
                // One frame lets edit mode add its move buttons before the rows are read again.
                Engine.Frame();
                // The last button on the top row, which is Farm, moves it one place down.
                Click(Rows()[0].GetComponentsInChildren<Button>().Last());
                // Split(' ')[0] keeps only the name from each row's text.
                Assert.Equal(new[] { "Mine", "Farm" }, Rows().Select(r => Text(r).Split(' ')[0]));
                // The order file sits in the BepInEx config folder and holds one portal key per
                // line.
                string[] order = File.ReadAllLines(Path.Combine(Paths.ConfigPath, "zenderen.tortatra.portalorder.1337.txt"));
                // The keys are the portals' positions times ten, so Mine at (100, 0, 0) is
                // "1000,0,0" and Farm is "-500,0,200". Home's "0,0,50" is filtered out because its
                // place in the file is not part of the check.
                Assert.Equal(new[] { "1000,0,0", "-500,0,200" }, order.Where(k => k != "0,0,50"));

                Choose("Mine");
                // Arrival is one metre in front of the target portal along its facing and one
                // metre up: Mine at (100, 0, 0) with yaw 90 faces +x, which gives (101, 1, 0).
                Assert.True(Vector3.Distance(new Vector3(101f, 1f, 0f), Me.transform.position) < 0.01f);
                // The trip closes the large map and returns it to the minimap.
                Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
                Assert.Empty(Engine.Errors);
            }
            finally { Remove(home, mine, farm); }
        }

        [Fact]
        public void TheServersBroadcastPutsEveryPortalOnTheMapAndMinimap()
        {
            GameObject east = Portal("East", new Vector3(300f, 0f, 0f)), west = Portal("West", new Vector3(-300f, 0f, 0f));
            // Both display settings are turned on before any frames run, so the broadcast portals
            // become pins on the map and on the minimap.
            Cfg.PortalsOnMap.Value = Cfg.PortalsOnMinimap.Value = true;
            try
            {
                // Counting the messages already sent means the check below looks only at messages
                // sent during this test.
                int sent = ZRoutedRpc.instance.m_sent.Count;
                Engine.Frames(120);
                // Within 120 frames a message goes out under this RPC name.
                Assert.Contains("ZendeRen.TortaTra.PortalMap.v1", ZRoutedRpc.instance.m_sent.Skip(sent));
                // The pin carries the portal's tag and its exact position; Single also proves that
                // East is pinned only once.
                Minimap.PinData pin = Minimap.instance.m_pins.Single(p => p.m_name == "East");
                Assert.Equal(new Vector3(300f, 0f, 0f), pin.m_pos);
                // An active UI element shows that the pin is drawn and not only stored.
                Assert.True(pin.m_uiElement.gameObject.activeSelf);
                Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "West");
                // Destroying West through ZNetScene takes it off the network, so after the next
                // 120 frames its pin has to be gone.
                ZNetScene.instance.Destroy(west);
                Engine.Frames(120);
                Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_name == "West");
                Assert.Empty(Engine.Errors);
            }
            finally { Cfg.PortalsOnMap.Value = Cfg.PortalsOnMinimap.Value = false; Remove(east, west); }
            // Once the settings are off and the portals removed, 15 frames are enough for the East
            // pin to be dropped as well.
            Engine.Frames(15);
            Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_name == "East");
        }

        [Fact]
        public void TheTravelRuneOpensThePickerAnywhereAndOneIsUsedUpOnArrival()
        {
            // The rune is an added item with its own recipe; Single fails if that recipe is
            // registered twice or not at all.
            GameObject rune = ObjectDB.instance.GetItemPrefab("BV_TravelRune");
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.gameObject == rune);
            Assert.True(recipe.m_enabled);
            Assert.Equal("$piece_artisanstation", recipe.m_craftingStation.m_name);
            // Resources are compared as prefab name and amount, in recipe order.
            Assert.Equal(new[] { "SurtlingCore:1", "FreezeGland:1", "RoundLog:10", "GreydwarfEye:10", "Silver:1" }, recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            GameObject far = Portal("Far", new Vector3(0f, 0f, -400f), 180f);
            // Two runes are given so that using one shows up as the stack falling to one.
            ItemDrop.ItemData runes = Give("BV_TravelRune", 2);
            try
            {
                // The inventory is opened so the rune can be right-clicked in the player grid, as
                // a player would.
                InventoryGui.instance.Show(null);
                InventoryGrid grid = InventoryGui.instance.m_playerGrid;
                // The grid element is looked up from the rune's grid position, with the inventory
                // width passed so x and y can be located.
                grid.OnRightClick(grid.GetElement(runes.m_gridPos.x, runes.m_gridPos.y, Me.GetInventory().GetWidth()));
                Engine.Frame();
                // Using the rune closes the inventory and opens the picker even though no portal
                // is near.
                Assert.False(InventoryGui.IsVisible());
                Choose("Far");
                // The extra frames give the rune time to be used up after arrival.
                Engine.Frames(100);
                // Far at z -400 with yaw 180 faces -z, so one metre in front and one metre up is
                // (0, 1, -401).
                Assert.True(Vector3.Distance(new Vector3(0f, 1f, -401f), Me.transform.position) < 0.01f);
                // One trip spends one rune: the stack of 2 becomes 1.
                Assert.Equal(1, runes.m_stack);
                Assert.Empty(Engine.Errors);
            }
            finally { Me.GetInventory().RemoveItem(runes); Remove(far); }
        }

        [Fact]
        public void AFollowingTameComesAlongThroughThePortal()
        {
            GameObject a = Portal("A", new Vector3(20f, 0f, 0f)), b = Portal("B", new Vector3(20f, 0f, 200f));
            // The boar starts about 5 m from portal A and is tamed and set to follow the player
            // before the walk.
            GameObject boar = Spawn("Boar", new Vector3(17f, 0f, -4f));
            boar.GetComponent<Character>().SetTamed(true);
            boar.GetComponent<MonsterAI>().SetFollowTarget(Me.gameObject);
            try
            {
                WalkTo(new Vector3(20f, 0f, 0f));
                Choose("B");
                Assert.True(Vector3.Distance(new Vector3(20f, 1f, 201f), Me.transform.position) < 0.01f);
                // The follower is moved with the player: it ends within 5 m of the arrival point
                // at B, 200 m from where it started.
                Assert.True(Vector3.Distance(boar.transform.position, Me.transform.position) < 5f);
                Assert.Empty(Engine.Errors);
            }
            finally { Remove(a, b, boar); }
        }

        [Fact]
        public void AProtectedPortalTakesNoDamage()
        {
            // Damage is applied through the portal's WearNTear, which holds its health.
            WearNTear portal = Portal("Keep", new Vector3(0f, 0f, 30f)).GetComponent<WearNTear>();
            // The hit is 50 blunt damage at the portal's own position.
            var hit = new HitData { m_point = portal.transform.position };
            hit.m_damage.m_blunt = 50f;
            Cfg.ProtectPortals.Value = true;
            try
            {
                portal.Damage(hit);
                // With protection on, health stays at the full m_health value and the last damage
                // text shown is Immune.
                Assert.Equal(portal.m_health, portal.GetHealth());
                Assert.Equal(DamageText.TextType.Immune, DamageText.instance.m_shown.Last().Key);
                // The same hit with protection off has to lower health, which shows the first
                // result came from the setting.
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
            // Copper ore in the inventory makes the plain door refuse the player.
            ItemDrop.ItemData ore = Give("CopperOre");
            try
            {
                WalkTo(new Vector3(40f, 0f, 0f));
                // The picker stays shut, and the game's no-teleport message is the last one shown.
                Assert.False(PortalNetwork.PickerOpen);
                Assert.Contains("msg_noteleport", MessageHud.instance.m_shown.Last().Value);
                // The player steps off to the origin so the next walk reaches the door afresh.
                WalkTo(Vector3.zero);
                // With every item allowed, the same walk opens the picker, and the trip to OreB
                // lands at (40, 1, 101).
                Cfg.PortalsAllowAllItems.Value = true;
                WalkTo(new Vector3(40f, 0f, 0f));
                Choose("OreB");
                Assert.True(Vector3.Distance(new Vector3(40f, 1f, 101f), Me.transform.position) < 0.01f);
                Assert.Empty(Engine.Errors);
            }
            finally { Cfg.PortalsAllowAllItems.Value = false; Me.GetInventory().RemoveItem(ore); Remove(a, b); }
        }

        [Fact]
        public void ANoPortalsWorldBlocksTheDoorAndTheRuneAndARuneWithThePickerOffSaysSo()
        {
            GameObject a = Portal("NoA", new Vector3(80f, 0f, 0f)), b = Portal("NoB", new Vector3(80f, 0f, 100f));
            ItemDrop.ItemData rune = Give("BV_TravelRune");
            // The NoPortals world key has to block both the door and the rune.
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoPortals);
            try
            {
                WalkTo(new Vector3(80f, 0f, 0f));
                Assert.False(PortalNetwork.PickerOpen);
                Assert.Contains("msg_blocked", MessageHud.instance.m_shown.Last().Value);
                WalkTo(Vector3.zero);
                // Using the rune directly is refused with the same blocked message as the door.
                Me.UseItem(null, rune, true);
                Assert.False(PortalNetwork.PickerOpen);
                Assert.Contains("msg_blocked", MessageHud.instance.m_shown.Last().Value);
                // With the key removed but the picker setting off, the rune is refused with its
                // own message instead.
                ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoPortals);
                Cfg.PortalPicker.Value = false;
                Me.UseItem(null, rune, true);
                Assert.False(PortalNetwork.PickerOpen);
                Assert.Equal("The travel rune is switched off.", MessageHud.instance.m_shown.Last().Value);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                // The key is removed again here in case an assert failed before the removal in the
                // try block.
                ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoPortals);
                // The picker is turned back on for the other tests.
                Cfg.PortalPicker.Value = true;
                Me.GetInventory().RemoveItem(rune);
                Remove(a, b);
            }
        }

        // World Control is read once per session: the check is made again as at a new start.
        private static void Recheck()
        {
            // Clears both private static flags by reflection; ?. skips a field that is not found
            // instead of failing.
            foreach (string field in new[] { "_checked", "_hasPortals" })
                typeof(WorldControlApi).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.SetValue(null, false);
        }

        [Fact]
        public void ThePickerStandsDownWhereWorldControlRunsItsOwnPortals()
        {
            // An entry is added to BepInEx's loaded-plugin table under this guid as if that plugin
            // were installed, and the cached check is cleared so it is made again.
            const string guid = "zenderen.valheim.windcontrol";
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, "World Control", "2.8.0") };
            Recheck();
            // Both portals carry the tag "Pair", so the game's own tag pairing links them.
            GameObject a = Portal("Pair", new Vector3(60f, 0f, 0f)), b = Portal("Pair", new Vector3(60f, 0f, 100f));
            try
            {
                WalkTo(new Vector3(60f, 0f, 0f));
                // The picker stays shut and the map does not open; the game's own teleport runs
                // instead and lands one metre in front of and above the other portal within 150
                // frames.
                Assert.False(PortalNetwork.PickerOpen);
                Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
                Engine.Frames(150);
                Assert.True(Vector3.Distance(new Vector3(60f, 1f, 101f), Me.transform.position) < 0.01f);
                Assert.Empty(Engine.Errors);
            }
            finally { Chainloader.PluginInfos.Remove(guid); Recheck(); Remove(a, b); }
            // With the entry removed and the check run again, the picker is enabled, so the test
            // leaves nothing behind.
            Assert.True(PortalNetwork.PickerEnabled);
        }

        // --- Markers
        private static string[] Names() => MarkerStore.All.Select(m => m.Name).ToArray();

        // The marker key with nothing named under the crosshair asks for a name: the offered one is
        // erased, the name typed and confirmed.
        private static void Mark(string name)
        {
            Keys.Tap(KeyCode.B);
            Engine.Frame();
            // The prompt arrives with text already in it, so that text is erased before the name
            // is typed.
            Erase();
            Keys.Type(name);
            // A frame between typing and Return lets the input field take the text.
            Engine.Frame();
            Keys.Tap(KeyCode.Return);
            Engine.Frame();
        }

        private static void Erase()
        {
            // Taps Backspace once for each character of the last name used, with a frame after
            // each tap so every key press is read.
            for (int i = MarkerStore.LastName.Length; i > 0; i--)
            {
                Keys.Tap(KeyCode.Backspace);
                Engine.Frame();
            }
        }

        private static void Clear()
        {
            // The large map is closed first so that its marker list does not stay open into the
            // next test.
            if (Minimap.instance.m_mode == Minimap.MapMode.Large) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            // Removing every group empties the store whatever names the test used.
            foreach (string group in MarkerStore.GroupNames()) MarkerStore.RemoveGroup(group);
            Home();
        }

        [Fact]
        public void TheMarkerKeyMarksWhatIsHoveredOrAsksForANameAndTheMarkersComeBackAfterAReload()
        {
            GameObject portal = null;
            try
            {
                // Nothing is hovered, so the key opens the name prompt.
                Keys.Tap(KeyCode.B);
                Engine.Frame();
                Assert.True(MarkerPrompt.IsVisible);
                Erase();
                Transform prompt = GameObject.Find("TortaTra_MarkerPrompt").transform;
                // Pressing OK with an empty name keeps the prompt open, because an empty name is
                // not accepted.
                Click(prompt.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text == "OK"));
                Assert.True(MarkerPrompt.IsVisible);
                Keys.Type("Iron");
                Engine.Frame();
                Keys.Tap(KeyCode.Return);
                Engine.Frame();
                Assert.False(MarkerPrompt.IsVisible);

                // A portal placed just ahead of the player at crosshair height is hovered, so the
                // key marks it under its own name without a prompt.
                portal = Spawn("portal_wood", new Vector3(0f, 1.2f, 3f));
                Engine.Frame();
                Keys.Tap(KeyCode.B);
                Engine.Frame();
                Assert.Equal(new[] { "Iron", "Portal" }, Names());
                // Markers are saved in the player's custom data under a key built from the world's
                // uid, so each world keeps its own list.
                Assert.True(Me.m_customData.ContainsKey("TortaTra.Markers." + ZNet.instance.GetWorldUID()));

                // The character is saved, leaves the world and comes back.
                Game.instance.GetPlayerProfile().SavePlayerData(Me);
                // Destroying the player object drops what was held in memory, so the respawned
                // player must read the markers back.
                Object.DestroyImmediate(Me.gameObject);
                Game.instance.SpawnPlayer(Vector3.zero);
                Engine.Frames(3);
                Assert.Equal(new[] { "Iron", "Portal" }, Names());
                // The reloaded markers are pinned on the map again.
                Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "Portal");
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                // portal is null when the test failed before spawning it.
                if (portal != null) ZNetScene.instance.Destroy(portal);
                Clear();
            }
        }

        [Fact]
        public void MarkersArePinnedOnTheMapAndAClickTicksThemOff()
        {
            Mark("Cave");
            try
            {
                // M opens the large map, where each marker is a pin named after it.
                Keys.Tap(KeyCode.M);
                Engine.Frames(2);
                Minimap.PinData pin = Minimap.instance.m_pins.Single(p => p.m_name == "Cave");
                Assert.False(pin.m_checked);
                // The click at the centre of the screen lands on the pin: the marker is ticked
                // done and its pin is shown as checked.
                Keys.MousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f);
                Keys.Tap(KeyCode.Mouse0);
                Engine.Frames(2);
                Assert.True(MarkerStore.All.Single().Done);
                Assert.True(pin.m_checked);
                Assert.Empty(Engine.Errors);
            }
            finally { Clear(); }
        }

        private static Transform List() => Minimap.instance.m_largeRoot.transform.Find("TortaTra_MarkerList");

        /// <summary>
        /// Only group headers start with "+ " or "- ", so marker rows and button labels are left
        /// out.
        /// </summary>
        private static string[] Groups() => List().GetComponentsInChildren<TMP_Text>().Select(t => t.text)
            .Where(t => t.StartsWith("+ ") || t.StartsWith("- ")).ToArray();

        // The group's row, hovered so that its tools show.
        private static Button[] Tools(string group)
        {
            // The header is matched as "+ name " with a trailing space, so "Iron" cannot match
            // "Iron Ore"; Single throws on no match or several.
            Transform row = List().GetComponentsInChildren<MarkerRowHover>().Select(h => h.transform)
                .Single(r => r.GetComponentsInChildren<TMP_Text>().Any(t => t.text.StartsWith("+ " + group + " ")));
            // Entering the row with no event data shows its tools, which appear only while the row
            // is hovered.
            row.GetComponent<MarkerRowHover>().OnPointerEnter(null);
            return row.GetComponentsInChildren<Button>();
        }

        [Fact]
        public void TheMarkerListSearchesSortsRenamesAndDeletesGroups()
        {
            // Two Iron markers are made 30 m apart and one Copper marker at 10 m, then the player
            // goes back to the origin.
            Mark("Iron");
            Me.transform.position = new Vector3(30f, 0f, 0f);
            Mark("Iron");
            Me.transform.position = new Vector3(10f, 0f, 0f);
            Mark("Copper");
            Me.transform.position = Vector3.zero;
            try
            {
                Keys.Tap(KeyCode.M);
                Engine.Frames(2);
                // Groups first come sorted by name, each with its marker count after two spaces.
                Assert.Equal(new[] { "+ Copper  (1)", "+ Iron  (2)" }, Groups());

                Button sort = List().GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<TMP_Text>()?.text == "By name");
                // Two clicks are needed to reach by count; Iron with 2 then comes before Copper
                // with 1.
                Click(sort);
                Click(sort);
                Engine.Frame();
                Assert.Equal("By count", sort.GetComponentInChildren<TMP_Text>().text);
                Assert.Equal(new[] { "+ Iron  (2)", "+ Copper  (1)" }, Groups());

                TMP_InputField search = List().GetComponentInChildren<TMP_InputField>();
                // Selecting the field sends typed keys into it; "cop" matches Copper even though
                // the case differs.
                search.Select();
                Keys.Type("cop");
                Engine.Frames(2);
                Assert.Equal(new[] { "+ Copper  (1)" }, Groups());
                // Escape while searching leaves the large map open.
                Keys.Tap(KeyCode.Escape);
                Engine.Frame();
                Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
                // The search is cleared so both groups are listed again for the rename.
                search.text = "";
                Engine.Frame();

                // The third tool of Iron starts a rename that keeps the current name, so typing "
                // Ore" gives "Iron Ore" for both of its markers.
                Click(Tools("Iron")[2]);
                Keys.Type(" Ore");
                Engine.Frame();
                Keys.Tap(KeyCode.Return);
                Engine.Frames(2);
                // Names stay in the order the markers were made.
                Assert.Equal(new[] { "Iron Ore", "Iron Ore", "Copper" }, Names());

                // Delete is the last tool. The first click does not remove the group and the
                // second does, with the row looked up again after each frame.
                Click(Tools("Copper").Last());
                Engine.Frame();
                Click(Tools("Copper").Last());
                Engine.Frame();
                Assert.Equal(new[] { "+ Iron Ore  (2)" }, Groups());
                Assert.Equal(new[] { "Iron Ore", "Iron Ore" }, Names());
                Assert.Empty(Engine.Errors);
            }
            finally { Clear(); }
        }

        [Fact]
        public void MarkersAreSharedAtTheCartographyTable()
        {
            // The table is placed just ahead of the player so that E uses it.
            Mark("Camp");
            GameObject table = Spawn("piece_cartographytable", new Vector3(0f, 1.2f, 2f));
            try
            {
                Engine.Frame();
                Keys.Tap(KeyCode.E);
                Engine.Frame();
                // E writes the table's ZDO byte array "data", which is read back field by field in
                // the order it was written.
                var shared = new ZPackage(table.GetComponent<ZNetView>().GetZDO().GetByteArray("data"));
                Assert.Equal(1, shared.ReadInt());
                // The long and the position are skipped; only the first int, the name and the pin
                // type are checked.
                shared.ReadLong();
                Assert.Equal("Camp", shared.ReadString());
                shared.ReadVector3();
                Assert.Equal((int)Minimap.PinType.Icon3, shared.ReadInt());
                // After sharing, no map pin is flagged to be saved.
                Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_save);
                Assert.Empty(Engine.Errors);
            }
            finally { ZNetScene.instance.Destroy(table); Clear(); }
        }

        [Fact]
        public void AMarkerIsNotSetTwiceAndAnUnreadableListIsLeftAsItIs()
        {
            // A second marker with the same name at the same spot is refused with a message.
            Mark("Well");
            Mark("Well");
            Assert.Equal(new[] { "Well" }, Names());
            Assert.Equal("There is already a marker here.", MessageHud.instance.m_shown.Last().Value);
            // The world is swapped for one with uid 77 whose saved marker entry is not a list; the
            // real world is kept so it can be restored.
            global::World home = ZNet.instance.m_world;
            ZNet.instance.m_world = new global::World { m_uid = 77L };
            Me.m_customData["TortaTra.Markers.77"] = "not a list";
            try
            {
                // Marking in that world adds nothing and leaves the unreadable entry as it was.
                Mark("Ruin");
                Assert.Empty(Names());
                Assert.Equal("not a list", Me.m_customData["TortaTra.Markers.77"]);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                // The prompt may still be open after a refused mark; it is cancelled so it does
                // not catch keys in later tests.
                if (MarkerPrompt.IsVisible) MarkerPrompt.Cancel();
                Me.m_customData.Remove("TortaTra.Markers.77");
                ZNet.instance.m_world = home;
                Clear();
            }
        }
    }
}
