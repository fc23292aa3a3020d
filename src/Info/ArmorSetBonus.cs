/*
 * Raises a player's maximum health, stamina and eitr by a fixed amount for each worn helmet, chest
 * and legs piece that belongs to one of the listed armor sets, and shows those amounts in the item
 * tooltip. A static constructor turns the set table into a map keyed by piece name that also holds
 * each piece's set size and set index. An item is found by its drop prefab through a cache, or by
 * its shared name through a map that is rebuilt whenever the item database instance changes. Of
 * adds the quality steps; the GetTotalFoodValue postfix adds the three worn pieces, and the
 * tooltip postfix adds the piece's bonus and the whole set's bonus. Both patches do nothing unless
 * the mod and the set bonus setting are on.
 */
using System.Collections.Generic;
using TortaTra.Config;
using TortaTra.Core;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Info
{
    internal static class ArmorSetBonus
    {
        // What a worn piece adds to maximum health, stamina and eitr. Each quality level
        // above 1 adds 1 to every non-zero value. Parts is the size of the piece's set,
        // Set its index.
        private struct Bonus
        {
            public int Health;
            public int Stamina;
            public int Eitr;
            public int Parts;
            public int Set;

            /// <summary>
            /// Parts and Set default to 0 and -1, so the table entries and the values Of returns
            /// belong to no set; only the static constructor fills them in.
            /// </summary>
            public Bonus(int health, int stamina, int eitr, int parts = 0, int set = -1)
            {
                Health = health;
                Stamina = stamina;
                Eitr = eitr;
                Parts = parts;
                Set = set;
            }
        }

        // The prefab names of the sets, with the bonus of each worn piece.
        private static readonly Dictionary<string[], Bonus> Sets = new Dictionary<string[], Bonus>
        {
            { new[] { "ArmorRagsChest", "ArmorRagsLegs" }, new Bonus(1, 1, 0, 0) },
            { new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs" }, new Bonus(2, 2, 0, 0) },
            { new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs" }, new Bonus(3, 4, 0, 0) },
            { new[] { "HelmetBerserkerHood", "ArmorBerserkerChest", "ArmorBerserkerLegs" }, new Bonus(4, 4, 0, 0) },
            { new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs" }, new Bonus(5, 2, 0, 0) },
            { new[] { "HelmetRoot", "ArmorRootChest", "ArmorRootLegs" }, new Bonus(6, 5, 0, 0) },
            { new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs" }, new Bonus(8, 3, 0, 0) },
            { new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs" }, new Bonus(8, 8, 0, 0) },
            { new[] { "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs" }, new Bonus(9, 6, 0, 0) },
            { new[] { "HelmetLox", "ArmorLoxChest", "ArmorLoxLegs" }, new Bonus(11, 9, 0, 0) },
            { new[] { "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves" }, new Bonus(12, 6, 0, 0) },
            { new[] { "HelmetMage", "ArmorMageChest", "ArmorMageLegs" }, new Bonus(10, 8, 8, 0) },
            { new[] { "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs" }, new Bonus(14, 8, 0, 0) },
            { new[] { "HelmetMage_Ashlands", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands" }, new Bonus(12, 10, 12, 0) },
            { new[] { "HelmetBerserkerUndead", "ArmorBerserkerUndeadChest", "ArmorBerserkerUndeadLegs" }, new Bonus(14, 12, 0, 0) },
            { new[] { "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs" }, new Bonus(15, 13, 0, 0) },
            { new[] { "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs" }, new Bonus(17, 9, 0, 0) },
            { new[] { "HelmetDNMage", "ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs" }, new Bonus(14, 12, 16, 0) },
            { new[] { "HelmetDNMediumHood", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs" }, new Bonus(17, 15, 0, 0) },
            { new[] { "HelmetDNHeavy", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs" }, new Bonus(20, 11, 0, 0) }
        };

        // By piece prefab name, with the size and index of its set.
        private static readonly Dictionary<string, Bonus> Pieces = new Dictionary<string, Bonus>();

        static ArmorSetBonus()
        {
            // The index counts entries in the dictionary's enumeration order, so it only tells
            // sets apart and does not name one.
            int set = 0;
            foreach (KeyValuePair<string[], Bonus> pair in Sets)
            {
                foreach (string name in pair.Key)
                {
                    // Indexer assignment means a name listed in two sets keeps the last one
                    // enumerated instead of throwing; Parts is the array length, so the two rag
                    // pieces get 2 and the others 3.
                    Pieces[name] = new Bonus(pair.Value.Health, pair.Value.Stamina, pair.Value.Eitr,
                        pair.Key.Length, set);
                }
                set++;
            }
        }

        // By the item's shared name, for items without a drop prefab. Built once per
        // item database.
        private static Dictionary<string, Bonus> _bySharedName;
        private static ObjectDB _bySharedNameDb;

        private static Dictionary<string, Bonus> BySharedName()
        {
            ObjectDB db = ObjectDB.instance;
            // The map is reused only while ObjectDB.instance is the same object; while it is null,
            // the empty map built for null is returned until a database appears.
            if (_bySharedName != null && _bySharedNameDb == db)
            {
                return _bySharedName;
            }

            var map = new Dictionary<string, Bonus>();
            if (db != null)
            {
                foreach (KeyValuePair<string, Bonus> pair in Pieces)
                {
                    // Pieces that are missing from the database, or whose item has no shared name,
                    // are left out of the map.
                    string name = db.GetItemPrefab(pair.Key)
                        ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                    if (!string.IsNullOrEmpty(name))
                    {
                        map[name] = pair.Value;
                    }
                }
            }
            _bySharedName = map;
            _bySharedNameDb = db;
            return map;
        }

        /// <summary>
        /// A setting that is still null counts as off.
        /// </summary>
        private static bool On => Cfg.ModEnabled != null && Cfg.ModEnabled.Value
            && Cfg.ArmorSetBonus != null && Cfg.ArmorSetBonus.Value;

        /// <summary>
        /// The armor slots are read by field name through Harmony references, so Humanoid needs no
        /// public accessor for them.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HelmetItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ChestItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LegItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");

        private static Bonus Of(ItemDrop.ItemData item, int quality)
        {
            return Of(item, quality, out _, out _);
        }

        /// <summary>
        /// Example: an iron chest at quality 3 gives 2 steps, so health 8+2=10, stamina 3+2=5, and
        /// eitr stays 0 because its base is 0; parts comes out as 3. A null item, a missing shared
        /// data or an unknown piece gives all zeros with parts 0 and set -1.
        /// </summary>
        private static Bonus Of(ItemDrop.ItemData item, int quality, out int parts, out int set)
        {
            parts = 0;
            set = -1;
            if (item?.m_shared == null)
            {
                return default;
            }

            Bonus piece;
            // The drop prefab is used whenever the item has one; the shared name is only the
            // fallback.
            bool known = item.m_dropPrefab != null
                ? OfPrefab(item.m_dropPrefab, out piece)
                : BySharedName().TryGetValue(item.m_shared.m_name, out piece);
            if (!known)
            {
                return default;
            }

            parts = piece.Parts;
            set = piece.Set;
            int steps = Mathf.Max(0, quality - 1);
            return new Bonus(
                piece.Health > 0 ? piece.Health + steps : 0,
                piece.Stamina > 0 ? piece.Stamina + steps : 0,
                piece.Eitr > 0 ? piece.Eitr + steps : 0);
        }

        // Lookup cache by prefab, also for prefabs that are no set piece; cleared when it
        // grows past 1024 entries.
        private static readonly Dictionary<GameObject, Bonus?> ByPrefab = new Dictionary<GameObject, Bonus?>();

        private static bool OfPrefab(GameObject prefab, out Bonus bonus)
        {
            // Misses are cached as null too, so a prefab that is not a set piece skips the name
            // lookup next time.
            if (!ByPrefab.TryGetValue(prefab, out Bonus? cached))
            {
                cached = Pieces.TryGetValue(prefab.name, out Bonus found) ? found : (Bonus?)null;
                // The whole cache is dropped before the insert, which bounds its size; afterwards
                // it holds only the new entry.
                if (ByPrefab.Count > 1024)
                {
                    ByPrefab.Clear();
                }
                ByPrefab[prefab] = cached;
            }
            // A non-piece yields an all-zero Bonus and false.
            bonus = cached.GetValueOrDefault();
            return cached.HasValue;
        }

        private static Bonus Worn(ItemDrop.ItemData item)
        {
            // The piece's own quality is used, so an empty slot or an unknown piece adds nothing.
            return item != null ? Of(item, item.m_quality) : default;
        }

        // Adds the bonus of the worn helmet, chest and legs to the maximums.
        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        private static class Maximums
        {
            /// <summary>
            /// The bonus is added to the totals on every call and is computed from the slots worn
            /// at that moment, so nothing piles up between calls.
            /// </summary>
            private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                if (!On)
                {
                    return;
                }

                Add(Worn(HelmetItem((Humanoid)__instance)), ref hp, ref stamina, ref eitr);
                Add(Worn(ChestItem((Humanoid)__instance)), ref hp, ref stamina, ref eitr);
                Add(Worn(LegItem((Humanoid)__instance)), ref hp, ref stamina, ref eitr);
            }

            private static void Add(Bonus bonus, ref float hp, ref float stamina, ref float eitr)
            {
                hp += bonus.Health;
                stamina += bonus.Stamina;
                eitr += bonus.Eitr;
            }
        }

        // The piece's bonus and its set's bonus in the tooltip of the item.
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[]
        {
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)
        })]
        private static class Tooltip
        {
            // The bonus is computed at the tooltip's qualityLevel, not at the item's own quality,
            // so it matches the level being shown.
            private static void Postfix(ItemDrop.ItemData item, int qualityLevel, bool appending, ref string __result)
            {
                if (appending || !On)
                {
                    return;
                }

                Bonus bonus = Of(item, qualityLevel, out int parts, out int set);
                // An all-zero bonus means the item is not a set piece, and the tooltip stays
                // untouched.
                if (bonus.Health <= 0 && bonus.Stamina <= 0 && bonus.Eitr <= 0)
                {
                    return;
                }

                // The piece's bonus goes under the armor line, or at the end without one.
                string lines = Lines(bonus, 1);
                // armorEnd is the newline that ends the armor line, so the insert goes right after
                // that line; an armor line at the very end of the text falls back to appending.
                int armor = __result.IndexOf("\n$item_armor:", System.StringComparison.Ordinal);
                int armorEnd = armor < 0 ? -1 : __result.IndexOf('\n', armor + 1);
                __result = armor < 0
                    ? __result + lines
                    : armorEnd < 0 ? __result + lines : __result.Insert(armorEnd, lines);

                // How many pieces of this set are worn, and the bonus of the whole set
                __result += "\n\n$item_seteffect (<color=orange>" + parts + "</color> $item_parts):"
                    + "<color=orange>TortaTra</color>\n"
                    + Core.Loc.T("armorbonus.worn") + ": <color=orange>"
                    + WornOf(set) + "/" + parts + "</color>"
                    + Lines(bonus, parts);
            }

            // Example: wearing an iron helmet and chest, the tooltip of iron legs shows 2/3. With
            // set -1 the method returns 0 at once, because SetOf also returns -1 for empty slots
            // and they would otherwise match.
            private static int WornOf(int set)
            {
                Player player = Player.m_localPlayer;
                if (player == null || set < 0)
                {
                    return 0;
                }

                return (SetOf(HelmetItem((Humanoid)player)) == set ? 1 : 0)
                    + (SetOf(ChestItem((Humanoid)player)) == set ? 1 : 0)
                    + (SetOf(LegItem((Humanoid)player)) == set ? 1 : 0);
            }

            private static int SetOf(ItemDrop.ItemData item)
            {
                if (item == null)
                {
                    return -1;
                }
                // Only the set index is needed here, so the bonus values are discarded.
                Of(item, item.m_quality, out _, out int set);
                return set;
            }

            private static string Lines(Bonus bonus, int times)
            {
                // With times = parts, the set line assumes every piece is at this piece's quality;
                // an iron piece at quality 3 shows a set bonus of health 30 and stamina 15.
                return Line("$item_food_health", bonus.Health * times)
                    + Line("$item_food_stamina", bonus.Stamina * times)
                    + Line("$item_food_eitr", bonus.Eitr * times);
            }

            private static string Line(string word, int value)
            {
                // A zero value produces no line, so sets without eitr show no eitr line.
                return value <= 0 ? "" : "\n" + word + ": <color=orange>" + value + "</color>";
            }
        }
    }
}
