// The content the world and visual jobs need: items that fall with a body and Wood's floating
// settings, a creature with loot and a body, a world chest with its loot table, a once-only spawner,
// the mist and a ship with a sail.
using UnityEngine;

namespace TortaTra.Host
{
    public static partial class Content
    {
        /// <summary>
        /// MakeWorld calls this after MakeStorage, MakeStations, MakeCrafting and MakePieces, so
        /// the loop below covers the items those made. Items that later jobs register, such as
        /// MakeInfo's GoblinTotem, get no Rigidbody from it.
        /// </summary>
        static partial void MakeWorldJobs()
        {
            // Prefabs that already have a Rigidbody are skipped, so no item gets a second one.
            foreach (GameObject item in Prefabs.Values)
                if (item.GetComponent<ItemDrop>() != null && item.GetComponent<Rigidbody>() == null) item.AddComponent<Rigidbody>();
            // Only Wood floats. MakeWorld registers Wood before any job runs.
            Floating floating = Prefabs["Wood"].AddComponent<Floating>();
            floating.m_waterLevelOffset = 0.4f;
            floating.m_force = 0.8f;
            floating.m_damping = 0.1f;

            // The ragdoll prefab is made before the creature so the creature's death effect can
            // point at it.
            GameObject body = Prefab("Greydwarf_ragdoll");
            body.AddComponent<ZNetView>();
            body.AddComponent<Ragdoll>();
            GameObject creature = Prefab("Greydwarf");
            creature.AddComponent<ZNetView>();
            creature.AddComponent<CapsuleCollider>();
            Character character = creature.AddComponent<Character>();
            character.m_name = "$enemy_greydwarf";
            character.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = body } };
            // The minimum and maximum are equal, so each death drops exactly 2 Resin.
            creature.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefabs["Resin"], m_amountMin = 2, m_amountMax = 2 });
            GameObject spawner = Prefab("Spawner_Greydwarf");
            spawner.AddComponent<ZNetView>();
            CreatureSpawner creatureSpawner = spawner.AddComponent<CreatureSpawner>();
            creatureSpawner.m_creaturePrefab = creature;
            // A respawn time of 0 minutes.
            creatureSpawner.m_respawnTimeMinuts = 0f;

            GameObject chest = Prefab("TreasureChest_meadows");
            chest.AddComponent<ZNetView>();
            Container container = chest.AddComponent<Container>();
            container.m_name = "$piece_chest_treasure";
            // Minimum and maximum are both 3, so the chest always starts with three Flint.
            container.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = Prefabs["Flint"], m_stackMin = 3, m_stackMax = 3 });

            GameObject mist = Prefab("Mistlands_Mist");
            // The shader is found by name at run time; the colour is white at 0.8 alpha.
            mist.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Mist")) { color = new Color(1f, 1f, 1f, 0.8f) };
            mist.AddComponent<ParticleMist>();

            GameObject ship = Prefab("Karve");
            ship.AddComponent<ZNetView>();
            GameObject sail = new GameObject("sail");
            sail.transform.SetParent(ship.transform, false);
            sail.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Creature")) { name = "sail_mat", color = Color.white };
            Ship boat = ship.AddComponent<Ship>();
            boat.m_sailObject = sail;
            // Cloth goes on the sail object, which already carries the SkinnedMeshRenderer that
            // Unity's Cloth works on.
            boat.m_sailCloth = sail.AddComponent<Cloth>();
        }
    }
}
