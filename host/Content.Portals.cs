// The content the portal and marker jobs need: the wooden portal's door (a trigger the player walks
// into), the cartography table with its writing sound, the player's body (a capsule on a rigidbody,
// which triggers see) and creatures that are kept with the world, as the game's are.
using StandIn;
using UnityEngine;

namespace TortaTra.Host
{
    public static partial class Content
    {
        static partial void MakePortals()
        {
            Localization.instance.AddWord("piece_portal", "Portal");
            GameObject portal = Prefabs["portal_wood"];
            portal.GetComponent<ZNetView>().m_persistent = true;
            var door = new GameObject("TELEPORT");
            door.transform.SetParent(portal.transform, false);
            door.transform.localPosition = new Vector3(0f, 1f, 0f);
            BoxCollider area = door.AddComponent<BoxCollider>();
            area.isTrigger = true;
            area.size = new Vector3(2f, 2f, 0.5f);
            door.AddComponent<TeleportWorldTrigger>();

            GameObject write = Prefab("sfx_MapTable_Write");
            write.AddComponent<ZSFX>();
            Piece("piece_cartographytable", "$piece_cartographytable").AddComponent<MapTable>()
                .m_writeEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = write } };

            // Ores and metals stay behind at a portal, as the game's do.
            foreach (string ore in new[] { "CopperOre", "TinOre", "IronOre", "Copper", "Tin", "Iron", "Bronze" })
                Prefabs[ore].GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = false;
            if (Prefabs.TryGetValue("Boar", out GameObject boar)) boar.GetComponent<ZNetView>().m_persistent = true;
            Engine.FrameStarted += PlayerBody;
        }

        private static void PlayerBody()
        {
            if (Player.m_localPlayer == null) return;
            Engine.FrameStarted -= PlayerBody;
            foreach (GameObject body in new[] { Prefabs["Player"], Player.m_localPlayer.gameObject })
            {
                body.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
                body.AddComponent<Rigidbody>();
            }
        }
    }
}
