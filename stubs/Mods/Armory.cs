// Stand-in for Armory (another mod): its plug-in, and its forge "Armory_TW", whose storage sits on a child
// with the forge's own network view as its root override, registered through Jotunn from its Awake.
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace Armory
{
    [BepInPlugin("Therzie.Armory", "Armory", "1.0.0")]
    public class ArmoryPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var prefabs = new GameObject("_ArmoryPrefabs");
            prefabs.SetActive(false);
            var forge = new GameObject("Armory_TW");
            forge.transform.SetParent(prefabs.transform, false);
            ZNetView view = forge.AddComponent<ZNetView>();
            forge.AddComponent<Piece>().m_name = "$armory_forge";
            var storage = new GameObject("storage");
            storage.transform.SetParent(forge.transform, false);
            Container chest = storage.AddComponent<Container>();
            chest.m_name = "$armory_forge";
            chest.m_width = 4;
            chest.m_rootObjectOverride = view;
            PrefabManager.Instance.AddPrefab(forge);
        }
    }
}
