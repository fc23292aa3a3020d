/*
 * Decides which items a drawer may hold: items with a max stack above 1 whose type is not one of
 * the equipment types in Rejected. Lookups by name resolve the prefab through ObjectDB and
 * remember the verdict. The ItemData overload judges a stack's shared data directly, without
 * caching. Reset empties the remembered verdicts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TortaTra.Drawers
{
    /// <summary>
    /// Which items a drawer may be assigned to: stackable items that are not equipment.
    /// </summary>
    internal static class DrawerItems
    {
        /// <summary>
        /// Verdicts by prefab name; entries are only added while ObjectDB exists.
        /// </summary>
        private static readonly Dictionary<string, bool> Cache = new Dictionary<string, bool>(256);

        // Equipment types, kept out even when stackable.
        private static readonly HashSet<ItemDrop.ItemData.ItemType> Rejected =
            new HashSet<ItemDrop.ItemData.ItemType>
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
            ItemDrop.ItemData.ItemType.Bow,
            ItemDrop.ItemData.ItemType.Shield,
            ItemDrop.ItemData.ItemType.Tool,
            ItemDrop.ItemData.ItemType.Torch,
            ItemDrop.ItemData.ItemType.Attach_Atgeir,
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Hands,
            ItemDrop.ItemData.ItemType.Shoulder,
            ItemDrop.ItemData.ItemType.Utility,
            ItemDrop.ItemData.ItemType.Trinket,
            ItemDrop.ItemData.ItemType.Customization
        };

        public static void Reset() { Cache.Clear(); }

        /// <summary>Judged by prefab name, so nothing has to live in the held stack.</summary>
        public static bool CanStore(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return false;
            bool allowed;
            if (Cache.TryGetValue(prefabName, out allowed)) return allowed;
            bool result = Evaluate(prefabName);
            // Before ObjectDB exists, every verdict is false and is not cached, so a name checked
            // too early is evaluated again later.
            if (ObjectDB.instance != null) Cache[prefabName] = result;
            return result;
        }

        public static bool CanStore(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            return Allowed(item.m_shared);
        }

        private static bool Evaluate(string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // An unknown prefab, or one without an ItemDrop, is refused.
            return drop != null && Allowed(drop.m_itemData.m_shared);
        }

        private static bool Allowed(ItemDrop.ItemData.SharedData shared)
        {
            // A max stack of 1 or less means unstackable; e.g. an item with max stack 1 fails here
            // before its type is even checked.
            if (shared.m_maxStackSize <= 1) return false;
            return !Rejected.Contains(shared.m_itemType);
        }
    }
}
