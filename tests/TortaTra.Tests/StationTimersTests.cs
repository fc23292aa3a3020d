/*
 * Checks the timer lines added to station hover texts. Stations are placed around the player,
 * loaded by use with items from the inventory, and their hovers are read before and after 11
 * seconds of game time. Each timer setting is then switched off in turn to show that its line goes
 * away. Placed objects are tracked in _spawned and setting changes in _undo, and Dispose looks
 * away and undoes both.
 */
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// Every object placed by the test, destroyed in Dispose.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// Undo steps recorded by Set, run in Dispose so each setting gets its old value back.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();

        public StationTimersTests(GameFixture game) { }

        public void Dispose()
        {
            LookAway();
            CleanUp(_spawned, _undo);
        }

        private GameObject Place(string prefab, float x, float z, float y = 0f)
        {
            GameObject go = Spawn(prefab, new Vector3(x, y, z));
            _spawned.Add(go);
            return go;
        }

        private static void Shows(Component part, params string[] lines)
        {
            // Each expected line has to appear wrapped in the timer colour tag, so other hover
            // text cannot match it.
            string text = Look(part);
            foreach (string line in lines) Assert.Contains("<color=#FFD479>" + line + "</color>", text);
        }

        // Mead, meat, ore and fuel go in by E; 11 s later the meat is done and counts to burning.
        [Fact]
        public void StationHoversShowTheTimeLeftAndEachKindsSettingRemovesItsLine()
        {
            // The fermenter gets a roof, since fermenters work only under one.
            Fermenter fermenter = Place("fermenter", -3f, 3f).GetComponent<Fermenter>();
            Roof(_spawned, -3f, 3f);
            // The fire pit sits one metre lower, under the cooking station, which cooks only over
            // a fire.
            Place("fire_pit", 3f, 3f, -1f);
            CookingStation cooking = Place("piece_cookingstation", 3f, 3f).GetComponent<CookingStation>();
            Smelter smelter = Place("smelter", 0f, 4f).GetComponent<Smelter>();
            Beehive hive = Place("piece_beehive", 0f, -3f).GetComponent<Beehive>();
            foreach ((string prefab, int n) in new[] { ("MeadBaseTasty", 1), ("RawMeat", 1), ("Coal", 4), ("CopperOre", 2) })
                Me.GetInventory().AddItem(Item(prefab, n));
            Look(fermenter, use: true);
            Look(cooking, use: true);
            // Four uses of the fuel switch put in the four coal, then two uses of the ore switch
            // put in the two copper ore.
            for (int i = 0; i < 6; i++) Look(i < 4 ? smelter.m_addWoodSwitch : smelter.m_addOreSwitch, use: true);
            Component ore = smelter.m_addOreSwitch;
            Shows(fermenter, "[item_meadtasty] in 40:00");
            Shows(cooking, "[item_cookedmeat] in 0:10");
            // Each ore takes 30 s, so a queue of two is done in 1:00.
            Shows(ore, "[item_copper] in 0:30", "Queue done in 1:00");
            Shows(hive, "[item_honey] in 20:00");
            Set(_undo, Cfg.TimerCooking, false);
            // With the cooking timer off, that station shows no timer line at all.
            Assert.DoesNotContain("<color=#FFD479>", Look(cooking));

            // 110 frames of 0.1 s make 11 s: 40:00 becomes 39:49 and 0:30 becomes 0:19, while the
            // 10 s meat is done and its burn countdown shows 0:09.
            Engine.Frames(110, 0.1f);
            Shows(fermenter, "[item_meadtasty] in 39:49");
            Shows(cooking, "Burns in 0:09");
            Shows(ore, "[item_copper] in 0:19", "Queue done in 0:49");
            Shows(hive, "[item_honey] in 19:49");
            // The master switch hides every line. It is then turned back on directly, and the undo
            // entry restores it later.
            Set(_undo, Cfg.TimersEnabled, false);
            Assert.DoesNotContain("<color=#FFD479>", Look(ore));
            Cfg.TimersEnabled.Value = true;
            // Each kind is switched off in turn and stays off; only its own line is checked to be
            // gone.
            foreach ((ConfigEntry<bool> kind, Component part, string line) in new (ConfigEntry<bool>, Component, string)[]
            {
                (Cfg.TimerFermenters, fermenter, "[item_meadtasty]"), (Cfg.TimerBurnTime, cooking, "Burns"),
                (Cfg.TimerQueueTime, ore, "Queue"), (Cfg.TimerProcessing, ore, "[item_copper]"), (Cfg.TimerBeehives, hive, "[item_honey]"),
            })
            {
                Set(_undo, kind, false);
                Assert.DoesNotContain("<color=#FFD479>" + line, Look(part));
            }
            NoErrors();
        }
    }
}
