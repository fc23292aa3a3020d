using System;
using System.Collections.Generic;
using UnityEngine;

namespace TortaTra.Core
{
    /// <summary>
    /// Prefab names and the shared names items carry in inventories ("Wood" and "$item_wood"),
    /// both ways, read from ObjectDB and kept until it changes.
    /// </summary>
    internal static class ItemNames
    {
        private static readonly Dictionary<string, string> SharedByPrefab = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, List<string>> PrefabsByShared = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private static readonly List<string> None = new List<string>();

        /// <summary>Drops what was read; called when ObjectDB or the world changes.</summary>
        public static void Invalidate()
        {
            SharedByPrefab.Clear();
            PrefabsByShared.Clear();
        }

        /// <summary>The shared name of the item prefab, or null when ObjectDB does not know it.</summary>
        public static string SharedFor(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            if (SharedByPrefab.TryGetValue(prefab, out string shared)) return shared;
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            shared = drop != null && drop.m_itemData?.m_shared != null ? drop.m_itemData.m_shared.m_name : null;
            // A miss is only kept once ObjectDB is up, so an early call does not stick.
            if (shared != null || ObjectDB.instance != null) SharedByPrefab[prefab] = shared;
            return shared;
        }

        /// <summary>
        /// Every item prefab with this shared name; empty when there is none. The list is shared:
        /// callers read it and do not change it.
        /// </summary>
        public static List<string> PrefabsForShared(string sharedName)
        {
            if (string.IsNullOrEmpty(sharedName) || ObjectDB.instance == null) return None;
            if (PrefabsByShared.Count == 0)
            {
                // One walk over ObjectDB fills every shared name at once.
                foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (drop == null || drop.m_itemData?.m_shared == null) continue;
                    string shared = drop.m_itemData.m_shared.m_name;
                    if (!PrefabsByShared.TryGetValue(shared, out List<string> prefabs))
                        PrefabsByShared[shared] = prefabs = new List<string>(1);
                    prefabs.Add(Prefab.NameOf(go));
                }
            }
            return PrefabsByShared.TryGetValue(sharedName, out List<string> found) ? found : None;
        }
    }
}
