/*
 * Computes the weight of the extra pages and of the main inventory, and holds the reflection
 * handles and scratch lists used elsewhere in the panel. RawWeight rebuilds a stack's weight from
 * shared item data. CountedWeight sums the pages that count and caches the result until
 * Inventory.Changed marks it dirty or the on flags, page count or page array change. TotalWeight
 * reads an inventory's stored weight and, for the main inventory, adds the configured share of the
 * counted weight plus the carried backpacks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using TortaTra.Backpacks;
using TortaTra.Config;
using TortaTra.Core;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        private static readonly List<Inventory> Targets = new List<Inventory>(4);

        private static readonly List<ItemDrop.ItemData> SwitchScratch = new List<ItemDrop.ItemData>(64);
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

        private static readonly Inventory[] OnlyBackpack = new Inventory[1];

        private static readonly List<ItemDrop.ItemData> Extras = new List<ItemDrop.ItemData>();

        private static readonly List<ItemDrop.ItemData> PendingUtilities = new List<ItemDrop.ItemData>();

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        private static readonly AccessTools.FieldRef<Humanoid, HashSet<StatusEffect>> EquipmentEffects =
            AccessTools.FieldRefAccess<Humanoid, HashSet<StatusEffect>>("m_equipmentStatusEffects");
        private static readonly AccessTools.FieldRef<Character, SEMan> Effects =
            AccessTools.FieldRefAccess<Character, SEMan>("m_seman");
        private static readonly Action<Humanoid> SetupEquipment = AccessTools.MethodDelegate<Action<Humanoid>>(
            AccessTools.Method(typeof(Humanoid), "SetupEquipment", Type.EmptyTypes));
        private static readonly Action<Humanoid, ItemDrop.ItemData> TriggerEquipEffect =
            AccessTools.MethodDelegate<Action<Humanoid, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Humanoid), "TriggerEquipEffect", new[] { typeof(ItemDrop.ItemData) }));
        private static readonly Action<Humanoid, ItemDrop.ItemData, float> DrainDurability =
            AccessTools.MethodDelegate<Action<Humanoid, ItemDrop.ItemData, float>>(
                AccessTools.Method(typeof(Humanoid), "DrainEquipedItemDurability",
                    new[] { typeof(ItemDrop.ItemData), typeof(float) }));
        private static readonly Func<Humanoid, ItemDrop.ItemData, bool> HasSetEffect =
            AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData, bool>>(
                AccessTools.Method(typeof(Humanoid), "HaveSetEffect", new[] { typeof(ItemDrop.ItemData) }));
        private static readonly AccessTools.FieldRef<Player, float[]> ModifierValues =
            AccessTools.FieldRefAccess<Player, float[]>("m_equipmentModifierValues");
        private static readonly FieldInfo ModifierFields =
            AccessTools.Field(typeof(Player), "s_equipmentModifierSourceFields");

        private static readonly HashSet<int> KeepEffects = new HashSet<int>();

        /// <summary>The counted pages' weight is recomputed only when something has changed them.</summary>
        private static bool _countedDirty = true;
        private static int _countedFlags = -1;

        private static readonly AccessTools.FieldRef<Inventory, float> OwnWeight =
            AccessTools.FieldRefAccess<Inventory, float>("m_totalWeight");

        /// <summary>The configured share of the pages' weight, from 0 to 1.</summary>
        private static float WeightShare
        {
            get
            {
                // Out-of-range settings are clamped: 150 gives 1 and -20 gives 0. A missing
                // setting means the pages add no weight.
                if (Cfg.ExtraInventoryWeight != null)
                    return Mathf.Clamp(Cfg.ExtraInventoryWeight.Value, 0, 100) / 100f;
                return 0f;
            }
        }

        /// <summary>A stack's weight, scaled by quality like Valheim's own.</summary>
        private static float RawWeight(ItemDrop.ItemData item, int stack)
        {
            if (item?.m_shared == null) return 0f;
            // For example, weight 2, stack 3, quality 3 and scale 0.5 give 6 + 6*2*0.5 = 12.
            // Quality 1 or a scale of 0 leaves the plain product.
            float weight = item.m_shared.m_weight * stack;
            if (item.m_shared.m_scaleWeightByQuality != 0f && item.m_quality != 1)
                weight += weight * (item.m_quality - 1) * item.m_shared.m_scaleWeightByQuality;
            return weight;
        }

        private static float PagesWeight(IEnumerable<Inventory> pages)
        {
            float total = 0f;
            foreach (Inventory page in pages)
            {
                // Null pages are skipped. Unlike CountedWeight, this sums every page it is given,
                // with no Counts check and no cache.
                if (page == null) continue;
                List<ItemDrop.ItemData> items = Items.Invoke(page);
                for (int i = 0; i < items.Count; i++)
                    total += RawWeight(items[i], items[i].m_stack);
            }
            return total;
        }

        /// <summary>The weight of the pages that count, cached until a page or the settings change.</summary>
        private static float CountedWeight()
        {
            // Packs the state the cache depends on: bit 0 is pages on, bit 1 is equipment on, and
            // the page count starts at bit 2. For example, pages on, equipment off and 3 pages
            // give 1 | 12 = 13.
            int flags = (PagesOn ? 1 : 0) | (EquipmentOn ? 2 : 0) | PageCount << 2;
            // The array reference is compared as well, so swapping in a new pages array forces a
            // recount even when the flags match.
            if (!_countedDirty && flags == _countedFlags && _pages == _countedPages) return _countedWeight;
            _countedDirty = false;
            _countedFlags = flags;
            _countedPages = _pages;
            float total = 0f;
            for (int page = 0; page < _pages.Length; page++)
            {
                // Pages that Counts rejects, and missing pages, add nothing.
                if (!Counts(page) || _pages[page] == null) continue;
                List<ItemDrop.ItemData> items = Items.Invoke(_pages[page]);
                for (int i = 0; i < items.Count; i++)
                    total += RawWeight(items[i], items[i].m_stack);
            }
            _countedWeight = total;
            return total;
        }

        /// <summary>An inventory's weight; the main one adds the pages' share and the carried backpacks.</summary>
        internal static float TotalWeight(Inventory inventory)
        {
            // Reads the stored field rather than GetTotalWeight, because the BackpackWeightPatch
            // postfix would already have added the carried backpacks and this method adds them
            // again.
            float total = OwnWeight.Invoke(inventory);
            if (!IsMain(inventory)) return total;
            float share = WeightShare;
            // For example, a share of 0.25 on 40 counted adds 10. A zero share skips the count and
            // leaves its cache untouched.
            if (share > 0f) total += share * CountedWeight();
            return total + CarriedBackpackWeight();
        }
    }
}
