/*
 * Runs the station features in a live game: stations and chests are placed around the player,
 * settings are changed through Set, and frames of 0.1 s are stepped so the refiller and collectors
 * act. Results are read from each station's ZDO and from chest counts. Alt-use opens the station
 * choice window, whose controls are clicked by name, and the choices are stored on the station's
 * ZDO. Placed objects and setting changes are tracked and undone in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using StandIn;
using TortaTra.Config;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TortaTra.Tests
{
    // Stations: the refiller, the manual refill, the station choice window, lazy cooking and lazy
    // harvest, and the production timer, each run as the player does with placed stations and chests.
    [Collection("Game")]
    public class StationsTests : IDisposable
    {
        /// <summary>
        /// Objects placed by the test and undo steps for changed settings, both cleared in Dispose.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public StationsTests(GameFixture game) { }

        public void Dispose()
        {
            LookAway();
            CleanUp(_spawned, _undo);
        }

        /// <summary>
        /// Places through the shared helper, which records the object for cleanup, and returns the
        /// component the test needs.
        /// </summary>
        private T Place<T>(string prefab, float x, float z, float y = 0f) where T : Component =>
            Play.Place(_spawned, prefab, new Vector3(x, y, z)).GetComponent<T>();

        /// <summary>
        /// Finds the first transform with this name anywhere in the station choice window and
        /// invokes its button's onClick directly.
        /// </summary>
        private static void Click(string name) =>
            GUIManager.CustomGUIFront.transform.Find("TortaTra_StationChoice").GetComponentsInChildren<Transform>()
                .First(t => t.name == name).GetComponentInChildren<Button>().onClick.Invoke();

        /// <summary>
        /// Station state such as fuel, queue and the player's choices is kept on the station's ZDO.
        /// </summary>
        private static ZDO Zdo(Component station) => station.GetComponent<ZNetView>().GetZDO();

        [Fact]
        public void RefillerFeedsNearbyStationsOfTheKindsSwitchedOnKeepingReservesAndSkippingBlockedItems()
        {
            // Two of each reserved item stay in storage, tin ore never goes to a station, and the
            // kiln and standing-torch kinds are off.
            Set(_undo, Cfg.KeepInContainer, 2);
            Set(_undo, Cfg.ReservedItems, "CopperOre");
            Set(_undo, Cfg.BlockedStationItems, "TinOre");
            Set(_undo, Cfg.StationKiln, false);
            Set(_undo, Cfg.StationStandingTorch, false);
            Container chest = Chest(_spawned, 8f, 0f, ("Coal", 40), ("CopperOre", 5), ("TinOre", 5), ("Wood", 30), ("Resin", 10));
            Smelter smelter = Place<Smelter>("smelter", 8f, 4f);
            Smelter kiln = Place<Smelter>("charcoal_kiln", 8f, -4f);
            Fireplace pit = Place<Fireplace>("fire_pit", 12f, 0f);
            Fireplace torch = Place<Fireplace>("piece_groundtorch_wood", 4f, 4f);

            // 130 frames of 0.1 s give the refiller 13 s of game time.
            Engine.Frames(130, 0.1f);

            NoErrors();
            // The smelter took 20 coal (40 down to 20) and three copper ore, which is five minus
            // the two kept back, so item2, the third queue slot, is copper ore.
            Assert.Equal(20f, Zdo(smelter).GetFloat(ZDOVars.s_fuel));
            Assert.Equal(3, Zdo(smelter).GetInt(ZDOVars.s_queued));
            Assert.Equal("CopperOre", Zdo(smelter).GetString("item2"));
            // The kiln kind is off, so the kiln gets no wood; the fire pit took the 9 wood missing
            // from the chest (30 down to 21).
            Assert.Equal(0, Zdo(kiln).GetInt(ZDOVars.s_queued));
            Assert.InRange(Zdo(pit).GetFloat(ZDOVars.s_fuel), 9f, 10f);
            // The torch kind is off, so the torch's fuel only stays near 2 and its resin is not
            // touched.
            Assert.InRange(Zdo(torch).GetFloat(ZDOVars.s_fuel), 1.9f, 2f);
            // Tin ore stays at 5 because it is blocked.
            Assert.Equal(new[] { 20, 2, 5, 21, 10 }, new[] { "Coal", "CopperOre", "TinOre", "Wood", "Resin" }.Select(p => Count(chest, p)));
        }

        [Fact]
        public void UsingAStationWithNothingFittingInHandPullsOneItemFromNearbyStorage()
        {
            // The automatic refiller is off, so only the manual pull acts.
            Set(_undo, Cfg.RefillEnabled, false);
            Container chest = Chest(_spawned, 3f, 3f, ("Coal", 5), ("CopperOre", 5));
            Smelter smelter = Place<Smelter>("smelter", 0f, 3f);

            // With nothing fitting in hand, each use takes one item from the chest: a coal for
            // fuel and a copper ore into the queue.
            Look(smelter.m_addWoodSwitch, use: true);
            Look(smelter.m_addOreSwitch, use: true);
            // With a coal in the inventory, the next use burns that coal instead, and the chest
            // stays at four.
            Assert.True(Me.GetInventory().AddItem(Item("Coal", 1)));
            Look(smelter.m_addWoodSwitch, use: true);

            NoErrors();
            // Fuel 2 is one coal from the chest plus one from the player.
            Assert.Equal(2f, Zdo(smelter).GetFloat(ZDOVars.s_fuel));
            Assert.Equal("CopperOre", Zdo(smelter).GetString("item0"));
            Assert.Equal(1, Zdo(smelter).GetInt(ZDOVars.s_queued));
            Assert.Equal(4, Count(chest, "Coal"));
            Assert.Equal(4, Count(chest, "CopperOre"));
            Assert.Equal(0, Me.GetInventory().CountItems("$item_coal"));
        }

        [Fact]
        public void AltUseChoosesTheMaterialsAStationIsRefilledWithAndTheStationKeepsTheChoice()
        {
            // The refiller is held off until the choice is made, so it cannot queue tin ore first.
            Set(_undo, Cfg.RefillMaterial, false);
            Container chest = Chest(_spawned, 3f, 3f, ("CopperOre", 5), ("TinOre", 5));
            Smelter smelter = Place<Smelter>("smelter", 0f, 3f);

            Look(smelter.m_addOreSwitch, use: true, alt: true);
            Transform window = GUIManager.CustomGUIFront.transform.Find("TortaTra_StationChoice");
            Assert.True(window.gameObject.activeSelf);
            // Row1 marks tin ore as skipped, which is stored under TortaTra_refill_skip.
            Click("Row1");
            // Escape closes the window without opening the game menu.
            Press(KeyCode.Escape);
            Assert.False(window.gameObject.activeSelf);
            Assert.False(Menu.IsVisible());
            Cfg.RefillMaterial.Value = true;
            // With refilling on, 3 s is enough for all five copper ore to be queued while the tin
            // ore is left in the chest.
            Engine.Frames(30, 0.1f);
            string hover = Look(smelter.m_addOreSwitch);

            NoErrors();
            Assert.Equal("TinOre", Zdo(smelter).GetString("TortaTra_refill_skip"));
            Assert.Equal(5, Zdo(smelter).GetInt(ZDOVars.s_queued));
            Assert.Equal(0, Count(chest, "CopperOre"));
            Assert.Equal(5, Count(chest, "TinOre"));
            // The hover names the only material the station takes.
            Assert.Contains("Only: [item_copperore]", hover);
        }

        [Fact]
        public void PausedStationsTakeNothingAndAStationStopsAtTheStockChosenForAProduct()
        {
            // Refilling stays off until both choices are made.
            Set(_undo, Cfg.RefillMaterial, false);
            Container chest = Chest(_spawned, 0f, 6f, ("CopperOre", 5), ("TinOre", 5), ("Copper", 10));
            Smelter paused = Place<Smelter>("smelter", -3f, 3f);
            Smelter limited = Place<Smelter>("smelter", 3f, 3f);

            Look(paused.m_addOreSwitch, use: true, alt: true);
            // Pause stops refilling this smelter altogether.
            Click("Pause");
            Press(KeyCode.Escape);
            Look(limited.m_addOreSwitch, use: true, alt: true);
            // Until sets a stock of 10 for the product. The chest already holds 10 Copper, so
            // copper ore is held back and only tin ore is fed.
            Click("Until");
            Press(KeyCode.Escape);
            Cfg.RefillMaterial.Value = true;
            Engine.Frames(30, 0.1f);

            NoErrors();
            Assert.Equal(0, Zdo(paused).GetInt(ZDOVars.s_queued));
            Assert.Equal(10, Zdo(limited).GetInt("TortaTra_refill_until"));
            Assert.Equal(5, Zdo(limited).GetInt(ZDOVars.s_queued));
            // Five tin ore fill queue slots 0 to 4, so item4 is tin ore.
            Assert.Equal("TinOre", Zdo(limited).GetString("item4"));
            Assert.Equal(5, Count(chest, "CopperOre"));
        }

        [Fact]
        public void RefillerFeedsFermentersOnlyUnderARoofAndCookingStationsOnlyOverAFire()
        {
            // Cooking stations are switched on as a refill kind for this test.
            Set(_undo, Cfg.StationCookingStation, true);
            Container chest = Chest(_spawned, 0f, 6f, ("MeadBaseTasty", 5), ("RawMeat", 5));
            Fermenter roofed = Place<Fermenter>("fermenter", -3f, 6f);
            Roof(_spawned, -3f, 6f);
            Fermenter open = Place<Fermenter>("fermenter", 3f, 6f);
            Place<Fireplace>("fire_pit", -3f, 9f, -1f);
            CookingStation fired = Place<CookingStation>("piece_cookingstation", -3f, 9f);
            CookingStation cold = Place<CookingStation>("piece_cookingstation", 3f, 9f);

            Engine.Frames(50, 0.1f);

            NoErrors();
            // The fermenter's content is stored as the stable hash of the prefab name.
            Assert.Equal("MeadBaseTasty".GetStableHashCode(), Zdo(roofed).GetInt(ZDOVars.s_content));
            Assert.Equal(0, Zdo(open).GetInt(ZDOVars.s_content));
            Assert.Equal("RawMeat", Zdo(fired).GetString("slot0"));
            // The station with no fire under it keeps an empty slot.
            Assert.Equal("", Zdo(cold).GetString("slot0"));
            // Only the roofed fermenter took mead base: one of the five.
            Assert.Equal(4, Count(chest, "MeadBaseTasty"));
        }

        [Fact]
        public void LazyCookingAndHarvestBringFinishedFoodMeadAndHoneyIntoNearbyStorage()
        {
            Set(_undo, Cfg.LazyCooking, true);
            Set(_undo, Cfg.CollectEnabled, true);
            Container chest = Chest(_spawned, 0f, 3f, ("CookedMeat", 1), ("MeadTasty", 1), ("Honey", 1));
            Place<Fireplace>("fire_pit", 3f, 0f, -1f);
            CookingStation cooking = Place<CookingStation>("piece_cookingstation", 3f, 0f);
            Fermenter fermenter = Place<Fermenter>("fermenter", -3f, 0f);
            Roof(_spawned, -3f, 0f);
            Beehive hive = Place<Beehive>("piece_beehive", 0f, -3f);
            // Two seconds per honey lets the hive fill during the 13 s run.
            hive.m_secPerUnit = 2f;
            Me.GetInventory().AddItem(Item("RawMeat", 1));
            Me.GetInventory().AddItem(Item("MeadBaseTasty", 1));

            Look(cooking, use: true);
            Look(fermenter, use: true);
            Engine.Frames(130, 0.1f);
            // Production is then slowed almost to nothing, so the honey level stays at 4 for the
            // harvest check.
            hive.m_secPerUnit = 1e6f;
            Assert.Equal(4, Zdo(hive).GetInt(ZDOVars.s_level));
            // Network time jumps 2401 s, just past the fermenter's 40:00 brew, so the mead is
            // ready.
            ZNet.instance.m_netTime += 2401.0;
            // Harvest is turned on only now, so the honey is not collected before its level is
            // checked.
            Set(_undo, Cfg.LazyHarvest, true);
            Engine.Frames(60, 0.1f);

            NoErrors();
            Assert.Equal("", Zdo(cooking).GetString("slot0"));
            Assert.Equal(0, Zdo(fermenter).GetInt(ZDOVars.s_content));
            Assert.Equal(0, Zdo(hive).GetInt(ZDOVars.s_level));
            // Each count is the chest's one starting item plus the harvest: one cooked meat, six
            // mead and four honey.
            Assert.Equal(new[] { 2, 7, 5 }, new[] { "CookedMeat", "MeadTasty", "Honey" }.Select(p => Count(chest, p)));
        }

        [Fact]
        public void BeeBoxHoverShowsTheTimeToTheNextHoneyAsTheTimerSettingsSay()
        {
            // The bee box is a container, and a queen bee inside starts its honey timer.
            Container box = Place<Container>("BV_BeeBox", 0f, 3f, 1f);
            box.GetInventory().AddItem(Item("QueenBee", 1));
            Assert.Contains("<color=#FFD479>[item_honey] in 20:00</color>", Look(box));

            Set(_undo, Cfg.TimerBeehives, false);
            // One second lets the setting change reach the hover text.
            Engine.Frames(10, 0.1f);
            Assert.DoesNotContain("<color=#FFD479>", Look(box));
            Cfg.TimerBeehives.Value = true;
            Set(_undo, Cfg.TimersEnabled, false);
            Engine.Frames(10, 0.1f);
            Assert.DoesNotContain("<color=#FFD479>", Look(box));
            NoErrors();
        }
    }
}
