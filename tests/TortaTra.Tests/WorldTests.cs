/*
 * Checks the mod's world features against the running game: floating drops, instant creature loot,
 * and regrowth of emptied treasure chests and creature camps. It also covers mist and sail
 * opacity, a hidden helmet, and immediate network sends after a teleport. Tests change settings
 * through Set with _undo, spawn prefabs, advance frames or net time, and read back component
 * fields and ZDO values. Reload mimics leaving and re-entering an area, so regrowth is judged on
 * objects rebuilt from their stored ZDOs. Dispose runs the undo actions, removes leftover drops,
 * bodies and carried test items, and sends the player Home.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using TortaTra.Config;
using UnityEngine;
using Xunit;

namespace TortaTra.Tests
{
    [Collection("Game")]
    public class WorldTests : IDisposable
    {
        /// <summary>
        /// Filled by Set; each action is run in Dispose before leftover objects are removed.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();

        public WorldTests(GameFixture game) { }

        // Gives the stack; returns the player's first stack of the item, which it may have joined.
        private static ItemDrop.ItemData Carry(string prefab, int amount)
        {
            Give(prefab, amount);
            return Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == prefab);
        }

        /// <summary>
        /// Every ItemDrop in the scene whose prefab name, as ItemDrop.PrefabName derives it from
        /// the object name, matches; used both to find fresh drops and to clean them up.
        /// </summary>
        private static ItemDrop[] Lying(string prefab) => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => ItemDrop.PrefabName(d.name) == prefab).ToArray();

        /// <summary>
        /// Counts by the shared item name token, not the prefab name.
        /// </summary>
        private static int Flint(GameObject chest) => chest.GetComponent<Container>().GetInventory().CountItems("$item_flint");

        /// <summary>
        /// A single slash hit of 100 at the character's own position; the tests rely on it to kill
        /// a Greydwarf.
        /// </summary>
        private static void Kill(Character character) =>
            character.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 100f }, m_point = character.transform.position });

        // The area is left and loaded again: the object goes, its ZDO stays, and it is made anew from it.
        private static GameObject Reload(GameObject go)
        {
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            UnityEngine.Object.Destroy(go);
            // Unity destroys objects at the end of the frame, so this frame lets the old instance
            // go before a new one is made from the same ZDO.
            Engine.Frame();
            return ZNetScene.instance.CreateObject(zdo);
        }

        /// <summary>
        /// Follows the spawner ZDO's Spawned connection to the loaded creature; null when there is
        /// none or it is not in the scene.
        /// </summary>
        private static Character Spawned(GameObject spawner) => ZNetScene.instance
            .FindInstance(spawner.GetComponent<ZNetView>().GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned))?.GetComponent<Character>();

        public void Dispose()
        {
            InventoryGui.instance.Hide();
            foreach (Action undo in _undo) undo();
            // The drops, ragdolls and carried items named here are the ones these tests can leave
            // behind.
            foreach (ItemDrop drop in Lying("Resin").Concat(Lying("Stone"))) ZNetScene.instance.Destroy(drop.gameObject);
            foreach (Ragdoll body in UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(body.gameObject);
            TakeAway(Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name is "Resin" or "Stone" or "Flint" or "HelmetLeather").ToArray());
            Home();
        }

        [Fact]
        public void DroppedItemsFloatWithWoodsSettingsExceptTheListedOnes()
        {
            Set(_undo, Cfg.FloatingItems, true);
            // Lowercase "stone" and the space after the comma: the test still expects Stone to be
            // excluded, so names must match past case and spacing.
            Set(_undo, Cfg.FloatingExceptions, "Flint, stone");
            InventoryGui.instance.Show(null);
            foreach (ItemDrop.ItemData item in new[] { Carry("Resin", 5), Carry("Stone", 5) })
                InventoryGui.instance.OnSelectedItem(InventoryGui.instance.m_playerGrid, item, item.m_gridPos, InventoryGrid.Modifier.Drop);
            Engine.Frame();

            Floating wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<Floating>();
            Floating resin = Lying("Resin").Single().GetComponent<Floating>();
            // Resin gets Wood's water offset, force and damping, and shares Wood's impact effects
            // object rather than a copy.
            Assert.Equal((wood.m_waterLevelOffset, wood.m_force, wood.m_damping), (resin.m_waterLevelOffset, resin.m_force, resin.m_damping));
            Assert.Same(wood.m_impactEffects, resin.m_impactEffects);
            Assert.Null(Lying("Stone").Single().GetComponent<Floating>());
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void AKilledCreaturesLootFallsAtOnce()
        {
            Set(_undo, Cfg.InstantLoot, true);
            GameObject creature = Spawn("Greydwarf", new Vector3(0f, 0f, 6f));
            Engine.Frame();
            Kill(creature.GetComponent<Character>());
            Engine.Frame();

            // The Greydwarf's loot is expected on the ground in the very next frame.
            Assert.Equal(2, Lying("Resin").Sum(d => d.m_itemData.m_stack));
            Ragdoll body = UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).Single();
            // No drops are left stored on the body's ZDO to spawn later.
            Assert.Equal(0, body.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_drops));
            // When the body goes, it drops nothing more.
            Engine.Frames(10, 1f);
            Assert.Equal(2, Lying("Resin").Sum(d => d.m_itemData.m_stack));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void AnEmptiedWorldChestAndACampsCreatureComeBackAfterTheDays()
        {
            Set(_undo, Cfg.RegrowChests, true);
            Set(_undo, Cfg.RegrowCamps, true);
            Set(_undo, Cfg.RegrowDays, 1);
            GameObject chest = Spawn("TreasureChest_meadows", new Vector3(2f, 0f, 2f));
            GameObject spawner = Spawn("Spawner_Greydwarf", new Vector3(-10f, 0f, 10f));
            try
            {
                // Two seconds let the chest fill and the camp spawn its creature.
                Engine.Frames(2, 1f);
                Assert.Equal(3, Flint(chest));
                InventoryGui.instance.Show(chest.GetComponent<Container>());
                InventoryGui.instance.OnTakeAll();
                InventoryGui.instance.Hide();
                Kill(Spawned(spawner));
                Engine.Frames(6, 1f);

                // Back before the days are over: the chest is empty and the camp stays empty.
                chest = Reload(chest);
                spawner = Reload(spawner);
                Engine.Frames(6, 1f);
                Assert.Equal(0, Flint(chest));
                Assert.Null(Spawned(spawner));

                // Moves the network clock on by one full day length, matching RegrowDays of 1, so
                // the next reload sees the days as passed.
                ZNet.instance.m_netTime += EnvMan.instance.m_dayLengthSec;
                chest = Reload(chest);
                spawner = Reload(spawner);
                Engine.Frames(2, 1f);
                Assert.Equal(3, Flint(chest));
                Assert.NotNull(Spawned(spawner));
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                // Runs even when an assert fails, so no creature, chest or spawner from this test
                // stays in the scene.
                if (Spawned(spawner) != null) ZNetScene.instance.Destroy(Spawned(spawner).gameObject);
                ZNetScene.instance.Destroy(chest);
                ZNetScene.instance.Destroy(spawner);
            }
        }

        [Fact]
        public void MistOpacityFadesTheMist()
        {
            Set(_undo, Cfg.MistOpacity, 40);
            GameObject mist = Spawn("Mistlands_Mist", Vector3.zero);
            try
            {
                Renderer renderer = mist.GetComponent<ParticleSystemRenderer>();
                // 40% of the prefab's alpha 0.8 is 0.32.
                Assert.Equal(0.32f, renderer.sharedMaterial.color.a, 3);
                // The prefab keeps 0.8, so the spawned mist must have a material of its own.
                Assert.Equal(0.8f, ZNetScene.instance.GetPrefab("Mistlands_Mist").GetComponent<ParticleSystemRenderer>().sharedMaterial.color.a, 3);
                // Setting 100 is applied live and brings the full 0.8 back.
                Cfg.MistOpacity.Value = 100;
                Assert.Equal(0.8f, renderer.sharedMaterial.color.a, 3);
            }
            finally { UnityEngine.Object.Destroy(mist); }
        }

        [Fact]
        public void AHiddenHelmetIsWornButNotShown()
        {
            Set(_undo, Cfg.ShowHelmet, false);
            ItemDrop.ItemData helmet = Carry("HelmetLeather", 1);
            InventoryGui.instance.Show(null);
            // Right-clicking a carried helmet equips it; the frames let the equipment and ZDO
            // update.
            InventoryGui.instance.OnRightClickItem(InventoryGui.instance.m_playerGrid, helmet, helmet.m_gridPos);
            Engine.Frames(150);
            VisEquipment look = Me.GetComponent<VisEquipment>();
            ZDO zdo = Me.GetComponent<ZNetView>().GetZDO();
            Assert.True(Me.IsItemEquiped(helmet));
            // Worn, yet neither the local visual nor the synced ZDO holds the helmet hash.
            Assert.Equal(0, look.m_helmetItem);
            Assert.Equal(0, zdo.GetInt(ZDOVars.s_helmetItem));

            Cfg.ShowHelmet.Value = true;
            Engine.Frame();
            // Turning the setting back on writes the helmet's stable name hash into the ZDO within
            // one frame.
            Assert.Equal("HelmetLeather".GetStableHashCode(), zdo.GetInt(ZDOVars.s_helmetItem));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void SailOpacityMakesSailsSeeThroughAndBack()
        {
            Set(_undo, Cfg.SailOpacity, 30);
            GameObject ship = Spawn("Karve", new Vector3(20f, 0f, 20f));
            try
            {
                Engine.Frames(2);
                SkinnedMeshRenderer sail = ship.GetComponentInChildren<SkinnedMeshRenderer>();
                // Below 100 the sail is switched to a particle shader whose color alpha carries
                // 30% as 0.3.
                Assert.Equal("Custom/LitParticles", sail.sharedMaterial.shader.name);
                Assert.Equal(0.3f, sail.sharedMaterial.color.a, 3);

                Cfg.SailOpacity.Value = 100;
                Engine.Frames(2);
                // At 100 the sail's own material returns.
                Assert.Equal("sail_mat", sail.sharedMaterial.name);
                Assert.Empty(Engine.Errors);
            }
            finally { ZNetScene.instance.Destroy(ship); }
        }

        [Fact]
        public void ATeleportedPlayerIsSentAtOnceButAWalkingOneIsNot()
        {
            ZDOID me = Me.GetZDOID();
            Engine.Frames(20);
            // Cleared after the player has settled, so only sends caused by the moves below are
            // seen.
            ZDOMan.instance.m_forceSent.Clear();
            // Setting the transform directly stands for walking; that position change must go out
            // on the normal schedule, not as a forced send.
            Me.transform.position = new Vector3(10f, 0f, 0f);
            Engine.Frames(20);
            Assert.DoesNotContain(me, ZDOMan.instance.m_forceSent);

            // The third argument marks it as a distant teleport.
            Assert.True(Me.TeleportTo(new Vector3(200f, 0f, 0f), Quaternion.identity, true));
            Engine.Frames(150);
            Assert.Equal(new Vector3(200f, 0f, 0f), ZDOMan.instance.GetZDO(me).GetPosition());
            // The teleport put the player's ZDO among those sent at once, carrying its new
            // position.
            Assert.Contains(me, ZDOMan.instance.m_forceSent);
            Assert.Empty(Engine.Errors);
        }
    }
}
