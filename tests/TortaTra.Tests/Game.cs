// Every test file calls the shared helpers below (Play) by their bare names.
global using static TortaTra.Tests.Play;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using StandIn;
using TortaTra.Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TortaTra.Tests
{
    // One game per process: the plug-in is started once through the host's start, and every test
    // plays in that game.
    public sealed class GameFixture : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "tortatra-tests-" + Guid.NewGuid().ToString("N"));

        public GameFixture()
        {
            Start.Launch(Root);
        }

        public void Dispose()
        {
            Start.Stop();
        }
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }

    // What the test classes share: the local player, items, pieces and chests placed for a test, the
    // settings a test changes, and putting all of it back afterwards. The lists a test keeps (what it
    // placed, what to undo) are its own and passed in.
    internal static class Play
    {
        public static Player Me => Player.m_localPlayer;

        public static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        // A stack of the item, not yet anywhere.
        public static ItemDrop.ItemData Item(string prefab, int amount = 1)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            return item;
        }

        // A stack of the item put into the player's inventory wherever it fits.
        public static ItemDrop.ItemData Give(string prefab, int amount = 1)
        {
            ItemDrop.ItemData item = Item(prefab, amount);
            Assert.True(Me.GetInventory().AddItem(item));
            return item;
        }

        // A stack of the item put into that cell of the player's inventory; returns what lies there.
        public static ItemDrop.ItemData Carry(string prefab, int amount, int x, int y)
        {
            Assert.True(Me.GetInventory().AddItem(Item(prefab, amount), amount, x, y, false));
            return Me.GetInventory().GetItemAt(x, y);
        }

        public static int Count(Inventory inv, string prefab) => inv.CountItems("$item_" + prefab.ToLowerInvariant());
        public static int Count(Container chest, string prefab) => Count(chest.GetInventory(), prefab);
        public static int Carried(string prefab) => Count(Me.GetInventory(), prefab);

        // Takes the items from the player, unequipping them first.
        public static void TakeAway(params ItemDrop.ItemData[] items)
        {
            foreach (ItemDrop.ItemData item in items)
            {
                Me.UnequipItem(item, false);
                Me.GetInventory().RemoveItem(item);
            }
        }

        // Empties the inventory but for the hammer, unequipping each item first when asked.
        public static void Empty(Inventory inv, bool unequip = false)
        {
            foreach (ItemDrop.ItemData item in inv.GetAllItems().ToList())
                if (item.m_shared.m_name != "$item_hammer")
                {
                    if (unequip) Me.UnequipItem(item, false);
                    inv.RemoveItem(item);
                }
        }

        // Sets the setting for the test; the undo list puts the old value back.
        public static void Set<T>(List<Action> undo, ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            undo.Add(() => entry.Value = old);
            entry.Value = value;
        }

        public static GameObject Spawn(string prefab, Vector3 at) =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        // A piece built by the player (or the given creator), kept in the list to be removed after the test.
        public static GameObject Place(List<GameObject> spawned, string prefab, Vector3 at, long creator = 0L)
        {
            GameObject go = Spawn(prefab, at);
            go.GetComponent<Piece>().SetCreator(creator != 0L ? creator : Me.GetPlayerID());
            spawned.Add(go);
            return go;
        }

        // A wood chest built by the player on the ground at x, z, holding the stacks.
        public static Container Chest(List<GameObject> spawned, float x, float z, params (string, int)[] items)
        {
            Container chest = Place(spawned, "piece_chest_wood", new Vector3(x, 0f, z)).GetComponent<Container>();
            foreach ((string prefab, int amount) in items) chest.GetInventory().AddItem(Item(prefab, amount));
            return chest;
        }

        // A roof over x, z, for the stations that want one.
        public static void Roof(List<GameObject> spawned, float x, float z)
        {
            var roof = new GameObject("roof");
            roof.AddComponent<BoxCollider>().size = new Vector3(3f, 0.2f, 3f);
            roof.transform.position = new Vector3(x, 3f, z);
            spawned.Add(roof);
        }

        // Looks at the part (its collider's centre) for a frame; with use, presses E, holding the
        // alt key when asked. Returns what the HUD shows for what is looked at.
        public static string Look(Component part, bool use = false, bool alt = false)
        {
            Vector3 eye = Me.transform.position + Vector3.up * 1.6f;
            Me.transform.rotation = Quaternion.LookRotation(part.GetComponentInChildren<Collider>().bounds.center - eye);
            if (alt) Keys.Press(KeyCode.LeftShift);
            if (use) Keys.Tap(KeyCode.E);
            Engine.Frame();
            if (alt) Keys.Release(KeyCode.LeftShift);
            Engine.Frame();
            return Hud.instance.m_hoverName.text;
        }

        // A key tapped, and the frame that reads it.
        public static void Press(KeyCode key)
        {
            Keys.Tap(key);
            Engine.Frame();
        }

        public static void Click(Button button) => button.onClick.Invoke();

        public static void NoErrors() => Assert.True(Engine.Errors.Count == 0, string.Join("\n", Engine.Errors));

        // Removes the objects that are still there: networked ones through the scene, after this session
        // takes their ZDO back when asked (so that it goes too, whoever the test gave it to).
        public static void DestroyAll(IEnumerable<GameObject> objects, bool takeOver = false)
        {
            foreach (GameObject go in objects.Where(go => go != null))
                if (go.GetComponent<ZNetView>() == null) UnityEngine.Object.Destroy(go);
                else
                {
                    if (takeOver) go.GetComponent<ZNetView>().GetZDO()?.SetLocal();
                    ZNetScene.instance.Destroy(go);
                }
        }

        // After a test: what it placed is removed, its settings put back and the inventory emptied but
        // for the hammer.
        public static void CleanUp(List<GameObject> spawned, List<Action> undo, bool takeOver = false)
        {
            DestroyAll(spawned, takeOver);
            foreach (Action step in undo) step();
            Empty(Me.GetInventory());
            Engine.Frame();
        }

        // The player looks up for a frame, so that nothing is hovered while what the test placed is
        // removed, and then faces front again.
        public static void LookAway()
        {
            Me.transform.rotation = Quaternion.LookRotation(Vector3.up);
            Engine.Frame();
            Me.transform.rotation = Quaternion.identity;
        }

        // The player takes a killing blow; returns the dead one (the game spawns a new player later).
        public static Player Die()
        {
            Player dead = Me;
            var hit = new HitData();
            hit.m_damage.m_blunt = 1000f;
            dead.Damage(hit);
            Engine.Frame();
            return dead;
        }

        // The death pins off the map again, after a test in which the player died.
        public static void Unpin()
        {
            foreach (Minimap.PinData pin in Minimap.instance.m_pins.FindAll(p => p.m_type == Minimap.PinType.Death)) Minimap.instance.RemovePin(pin);
        }

        // The player back at the world's centre.
        public static void Home()
        {
            Me.transform.position = Vector3.zero;
            Engine.Frames(2);
        }
    }
}
