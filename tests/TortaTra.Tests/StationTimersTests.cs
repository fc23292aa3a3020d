using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using StandIn;
using TortaTra.Config;
using UnityEngine;
using Xunit;

namespace TortaTra.Tests
{
    // The production timers in the hover texts of the game's stations, as the player sees them.
    [Collection("Game")]
    public class StationTimersTests : IDisposable
    {
        private readonly List<GameObject> _spawned = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public StationTimersTests(GameFixture game) { }

        private static Player Me => Player.m_localPlayer;

        public void Dispose()
        {
            Me.transform.rotation = Quaternion.LookRotation(Vector3.up);
            Engine.Frame();
            foreach (GameObject go in _spawned.Where(go => go != null))
                if (go.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(go);
                else UnityEngine.Object.Destroy(go);
            foreach (Action undo in _undo) undo();
            Me.transform.rotation = Quaternion.identity;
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

        private GameObject Place(string prefab, float x, float z, float y = 0f)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, y, z), Quaternion.identity);
            _spawned.Add(go);
            return go;
        }

        // Looks at the part for a frame, pressing E when asked; returns the HUD's hover text.
        private static string Look(Component part, bool use = false)
        {
            Vector3 eye = Me.transform.position + Vector3.up * 1.6f;
            Me.transform.rotation = Quaternion.LookRotation(part.GetComponentInChildren<Collider>().bounds.center - eye);
            if (use) Keys.Tap(KeyCode.E);
            Engine.Frame();
            Engine.Frame();
            return Hud.instance.m_hoverName.text;
        }

        private static void Shows(Component part, params string[] lines)
        {
            string text = Look(part);
            foreach (string line in lines) Assert.Contains("<color=#FFD479>" + line + "</color>", text);
        }

        // Mead, meat, ore and fuel go in by E; 11 s later the meat is done and counts to burning.
        [Fact]
        public void StationHoversShowTheTimeLeftAndEachKindsSettingRemovesItsLine()
        {
            Fermenter fermenter = Place("fermenter", -3f, 3f).GetComponent<Fermenter>();
            var roof = new GameObject("roof");
            roof.AddComponent<BoxCollider>().size = new Vector3(3f, 0.2f, 3f);
            roof.transform.position = new Vector3(-3f, 3f, 3f);
            _spawned.Add(roof);
            Place("fire_pit", 3f, 3f, -1f);
            CookingStation cooking = Place("piece_cookingstation", 3f, 3f).GetComponent<CookingStation>();
            Smelter smelter = Place("smelter", 0f, 4f).GetComponent<Smelter>();
            Beehive hive = Place("piece_beehive", 0f, -3f).GetComponent<Beehive>();
            foreach ((string prefab, int n) in new[] { ("MeadBaseTasty", 1), ("RawMeat", 1), ("Coal", 4), ("CopperOre", 2) })
            {
                ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_stack = n;
                Me.GetInventory().AddItem(item);
            }
            Look(fermenter, use: true);
            Look(cooking, use: true);
            for (int i = 0; i < 6; i++) Look(i < 4 ? smelter.m_addWoodSwitch : smelter.m_addOreSwitch, use: true);
            Component ore = smelter.m_addOreSwitch;
            Shows(fermenter, "[item_meadtasty] in 40:00");
            Shows(cooking, "[item_cookedmeat] in 0:10");
            Shows(ore, "[item_copper] in 0:30", "Queue done in 1:00");
            Shows(hive, "[item_honey] in 20:00");
            Set(Cfg.TimerCooking, false);
            Assert.DoesNotContain("<color=#FFD479>", Look(cooking));

            Engine.Frames(110, 0.1f);
            Shows(fermenter, "[item_meadtasty] in 39:49");
            Shows(cooking, "Burns in 0:09");
            Shows(ore, "[item_copper] in 0:19", "Queue done in 0:49");
            Shows(hive, "[item_honey] in 19:49");
            Set(Cfg.TimersEnabled, false);
            Assert.DoesNotContain("<color=#FFD479>", Look(ore));
            Cfg.TimersEnabled.Value = true;
            foreach ((ConfigEntry<bool> kind, Component part, string line) in new (ConfigEntry<bool>, Component, string)[]
            {
                (Cfg.TimerFermenters, fermenter, "[item_meadtasty]"), (Cfg.TimerBurnTime, cooking, "Burns"),
                (Cfg.TimerQueueTime, ore, "Queue"), (Cfg.TimerProcessing, ore, "[item_copper]"), (Cfg.TimerBeehives, hive, "[item_honey]"),
            })
            {
                Set(kind, false);
                Assert.DoesNotContain("<color=#FFD479>" + line, Look(part));
            }
            Assert.True(Engine.Errors.Count == 0, string.Join("\n", Engine.Errors));
        }
    }
}
