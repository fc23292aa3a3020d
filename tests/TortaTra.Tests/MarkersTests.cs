using System.Linq;
using StandIn;
using TMPro;
using TortaTra.Markers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TortaTra.Tests
{
    // The markers are part of the portal and map area (Portals).
    [Collection("Game")]
    public class MarkersTests
    {
        private readonly GameFixture _game;

        public MarkersTests(GameFixture game) => _game = game;

        private static Player P => Player.m_localPlayer;

        private static void Click(Component control) =>
            ((UnityEngine.EventSystems.IPointerClickHandler)control.GetComponent<Selectable>()).OnPointerClick(null);

        private static string[] Names() => MarkerStore.All.Select(m => m.Name).ToArray();

        // The marker key with nothing named under the crosshair asks for a name: the offered one is
        // erased, the name typed and confirmed.
        private static void Mark(string name)
        {
            Keys.Tap(KeyCode.B);
            Engine.Frame();
            for (int i = MarkerStore.LastName.Length; i > 0; i--)
            {
                Keys.Tap(KeyCode.Backspace);
                Engine.Frame();
            }
            Keys.Type(name);
            Engine.Frame();
            Keys.Tap(KeyCode.Return);
            Engine.Frame();
        }

        private static void Clear()
        {
            if (Minimap.instance.m_mode == Minimap.MapMode.Large) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            foreach (string group in MarkerStore.GroupNames()) MarkerStore.RemoveGroup(group);
            P.transform.position = Vector3.zero;
            Engine.Frames(2);
        }

        [Fact]
        public void TheMarkerKeyMarksWhatIsHoveredOrAsksForANameAndTheMarkersComeBackAfterAReload()
        {
            GameObject portal = null;
            try
            {
                Keys.Tap(KeyCode.B);
                Engine.Frame();
                System.Console.WriteLine("DBG " + string.Join(",", Names()) + " hover=" + P.GetHoverObject() + " " + MessageHud.instance.m_shown.LastOrDefault().Value);
                Assert.True(MarkerPrompt.IsVisible);
                Transform prompt = GameObject.Find("TortaTra_MarkerPrompt").transform;
                Click(prompt.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text == "OK"));
                Assert.True(MarkerPrompt.IsVisible);
                Keys.Type("Iron");
                Engine.Frame();
                Keys.Tap(KeyCode.Return);
                Engine.Frame();
                Assert.False(MarkerPrompt.IsVisible);

                portal = Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), new Vector3(0f, 1.2f, 3f), Quaternion.identity);
                Engine.Frame();
                Keys.Tap(KeyCode.B);
                Engine.Frame();
                Assert.Equal(new[] { "Iron", "Portal" }, Names());
                Assert.True(P.m_customData.ContainsKey("TortaTra.Markers." + ZNet.instance.GetWorldUID()));

                // The character is saved, leaves the world and comes back.
                Game.instance.GetPlayerProfile().SavePlayerData(P);
                Object.DestroyImmediate(P.gameObject);
                Game.instance.SpawnPlayer(Vector3.zero);
                Engine.Frames(3);
                Assert.Equal(new[] { "Iron", "Portal" }, Names());
                Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "Portal");
                Assert.Empty(Engine.Errors);
            }
            finally
            {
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
                Keys.Tap(KeyCode.M);
                Engine.Frames(2);
                Minimap.PinData pin = Minimap.instance.m_pins.Single(p => p.m_name == "Cave");
                Assert.False(pin.m_checked);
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

        private static string[] Groups() => List().GetComponentsInChildren<TMP_Text>().Select(t => t.text)
            .Where(t => t.StartsWith("+ ") || t.StartsWith("- ")).ToArray();

        // The group's row, hovered so that its tools show.
        private static Button[] Tools(string group)
        {
            Transform row = List().GetComponentsInChildren<MarkerRowHover>().Select(h => h.transform)
                .Single(r => r.GetComponentInChildren<TMP_Text>().text.StartsWith("+ " + group + " "));
            row.GetComponent<MarkerRowHover>().OnPointerEnter(null);
            return row.GetComponentsInChildren<Button>();
        }

        [Fact]
        public void TheMarkerListSearchesSortsRenamesAndDeletesGroups()
        {
            Mark("Iron");
            P.transform.position = new Vector3(30f, 0f, 0f);
            Mark("Iron");
            P.transform.position = new Vector3(10f, 0f, 0f);
            Mark("Copper");
            P.transform.position = Vector3.zero;
            try
            {
                Keys.Tap(KeyCode.M);
                Engine.Frames(2);
                Assert.Equal(new[] { "+ Copper  (1)", "+ Iron  (2)" }, Groups());

                Button sort = List().GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<TMP_Text>()?.text == "By name");
                Click(sort);
                Click(sort);
                Engine.Frame();
                Assert.Equal("By count", sort.GetComponentInChildren<TMP_Text>().text);
                Assert.Equal(new[] { "+ Iron  (2)", "+ Copper  (1)" }, Groups());

                TMP_InputField search = List().GetComponentInChildren<TMP_InputField>();
                search.Select();
                Keys.Type("cop");
                Engine.Frames(2);
                Assert.Equal(new[] { "+ Copper  (1)" }, Groups());
                Keys.Tap(KeyCode.Escape);
                Engine.Frame();
                search.text = "";
                Engine.Frame();

                Click(Tools("Iron")[2]);
                Keys.Type(" Ore");
                Engine.Frame();
                Keys.Tap(KeyCode.Return);
                Engine.Frames(2);
                Assert.Equal(new[] { "Iron Ore", "Iron Ore", "Copper" }, Names());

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
            Mark("Camp");
            GameObject table = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_cartographytable"), new Vector3(0f, 1.2f, 2f), Quaternion.identity);
            try
            {
                Engine.Frame();
                Keys.Tap(KeyCode.E);
                Engine.Frame();
                var shared = new ZPackage(table.GetComponent<ZNetView>().GetZDO().GetByteArray("data"));
                Assert.Equal(1, shared.ReadInt());
                shared.ReadLong();
                Assert.Equal("Camp", shared.ReadString());
                shared.ReadVector3();
                Assert.Equal((int)Minimap.PinType.Icon3, shared.ReadInt());
                Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_save);
                Assert.Empty(Engine.Errors);
            }
            finally { ZNetScene.instance.Destroy(table); Clear(); }
        }
    }
}
