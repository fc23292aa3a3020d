using System.Collections.Generic;
using UnityEngine;

namespace TortaTra.Storage
{
    // Chest categories - every item falls into one category, and every category
    // into one group; both ids are link tokens of the chest rules. A group
    // without parts is its own single category.
    //
    // The category follows the item's type; materials are split by whether
    // they may pass a portal (ores and metal bars may not).
    internal static class ChestCategories
    {
        internal sealed class Group
        {
            public string Id;
            public string[] Parts;
        }

        // the rules window lists the groups in this order
        public static readonly Group[] Groups =
        {
            new Group { Id = "weapons", Parts = new[] { "melee", "bows", "ammo", "shields" } },
            new Group { Id = "armour", Parts = new[] { "helmets", "chests", "legs", "capes", "trinkets" } },
            new Group { Id = "tools", Parts = new string[0] },
            new Group { Id = "food", Parts = new[] { "meals", "meads" } },
            new Group { Id = "materials", Parts = new[] { "ores", "resources" } },
            new Group { Id = "trophies", Parts = new string[0] },
            new Group { Id = "misc", Parts = new string[0] },
        };

        private static readonly Dictionary<string, string> ByPrefab = new Dictionary<string, string>();

        // what CountOf reports, worked out once per ObjectDB
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        private static ObjectDB _counted;

        // The prefab the item drops as; "" when it has none.
        public static string PrefabOf(ItemDrop.ItemData item)
        {
            return Core.Prefab.NameOf(item);
        }

        // The item's category; the prefab (from PrefabOf) keys the answer.
        public static string Of(ItemDrop.ItemData item, string prefab)
        {
            if (prefab.Length != 0 && ByPrefab.TryGetValue(prefab, out string known)) return known;
            string category = Sort(item);
            if (prefab.Length != 0) ByPrefab[prefab] = category;
            return category;
        }

        private static string Sort(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return "misc";
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                    return "melee";
                case ItemDrop.ItemData.ItemType.Bow: return "bows";
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return "ammo";
                case ItemDrop.ItemData.ItemType.Shield: return "shields";
                case ItemDrop.ItemData.ItemType.Helmet: return "helmets";
                case ItemDrop.ItemData.ItemType.Chest: return "chests";
                case ItemDrop.ItemData.ItemType.Legs: return "legs";
                case ItemDrop.ItemData.ItemType.Shoulder: return "capes";
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return "trinkets";
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch:
                    return "tools";
                // food fills a slot for a while; anything else eaten or drunk is a mead
                case ItemDrop.ItemData.ItemType.Consumable:
                    return item.m_shared.m_foodBurnTime > 0f ? "meals" : "meads";
                case ItemDrop.ItemData.ItemType.Trophy: return "trophies";
                case ItemDrop.ItemData.ItemType.Misc:
                case ItemDrop.ItemData.ItemType.Customization:
                    return "misc";
                // what is left is material
                default: return item.m_shared.m_teleportable ? "resources" : "ores";
            }
        }

        // The group a category belongs to; an unknown id is its own group.
        public static string GroupOf(string category)
        {
            foreach (Group group in Groups)
            {
                if (group.Id == category) return category;
                foreach (string part in group.Parts)
                    if (part == category) return group.Id;
            }
            return category;
        }

        // The shown name of a group or category.
        public static string NameOf(string id)
        {
            return Core.Loc.T("chestcat." + id);
        }

        // How many kinds of item the game knows in a group or category, and the icon of one.
        public static int CountOf(string id, out Sprite icon)
        {
            if (_counted != ObjectDB.instance) Count();
            Icons.TryGetValue(id, out icon);
            return Counts.TryGetValue(id, out int count) ? count : 0;
        }

        private static void Count()
        {
            _counted = ObjectDB.instance;
            Counts.Clear();
            Icons.Clear();
            if (_counted == null) return;
            foreach (GameObject prefab in _counted.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData?.m_shared == null) continue;
                string category = Of(drop.m_itemData, Core.Prefab.NameOf(prefab));
                // each item counts for its category and, once more, for its group
                Tally(category, drop.m_itemData);
                if (GroupOf(category) != category) Tally(GroupOf(category), drop.m_itemData);
            }
        }

        private static void Tally(string id, ItemDrop.ItemData item)
        {
            Counts.TryGetValue(id, out int count);
            Counts[id] = count + 1;
            if (!Icons.ContainsKey(id)) Icons[id] = item.GetIcon();
        }
    }
}
