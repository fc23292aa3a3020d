using System;
using System.Collections.Generic;
using TortaTra.Backpacks;
using UnityEngine;

namespace TortaTra.UI
{
    // The gear panel's slot layout: which kind of item each cell takes, and each slot's
    // number within its kind. Layouts of earlier versions are kept so that positions saved
    // under them can be carried over to the current one.
    internal static class EquipmentSlots
    {
        public enum Kind
        {
            None,
            Helmet,
            Chest,
            Legs,
            Cape,
            Trinket,
            Utility,
            Food,
            Ammo,
            Key,
            Quick,
            Totem,
            Backpack,
        }

        public const int Width = 8;
        public const int Height = 5;

        // The template, per cell. Letters: H helmet, C chest, L legs, P cape,
        // T trinket, U utility, F food, A ammo, K key, Q quick, O totem, B backpack, .
        // none.
        private static readonly Kind[,] Layout = Build(
            "H U U . . K F A",
            "P U U . . K F A",
            "C T . . . . F A",
            "L O . . . . . Q",
            "Q B Q Q Q Q Q Q");

        // Cells numbered after all others, so their numbers come last within their kind.
        private static readonly Vector2i[] LateQuick =
        {
            new Vector2i(0, 4),
            new Vector2i(7, 3),
        };

        private static bool IsLate(int x, int y)
        {
            foreach (var c in LateQuick)
                if (c.x == x && c.y == y) return true;
            return false;
        }

        // Compares the item's drop prefab with the totem prefab from the ObjectDB; while
        // there is no ObjectDB, the prefab's name decides.
        public static bool IsTotem(ItemDrop.ItemData item)
        {
            GameObject prefab = item?.m_dropPrefab;
            if (prefab is null) return false;
            ObjectDB db = ObjectDB.instance;
            if (db == null) return prefab.name == TotemPrefab;
            // The prefab is looked up again only when a different ObjectDB instance appears, for
            // example after a new world load, so the cached prefab never outlives its database.
            if (!ReferenceEquals(db, _totemFrom))
            {
                _totemFrom = db;
                _totem = db.GetItemPrefab(TotemPrefab); // the in-game answer beats a string
            }
            // If the ObjectDB has no totem prefab, no item counts as a totem.
            return !(_totem is null) && ReferenceEquals(prefab, _totem);
        }

        public const string TotemPrefab = "GoblinTotem";
        private static ObjectDB _totemFrom;
        private static GameObject _totem;

        public const int LayoutVersion = 4;

        // Layouts saved under earlier versions, by version number.
        private static readonly Dictionary<int, Kind[,]> Earlier = new Dictionary<int, Kind[,]>
        {
            {
                1, Build(
                "H C L P T . K K",
                "U U U U . F F F",
                "Q Q Q Q Q Q . .",
                "A A A . . . . .",
                ". . . . . . . ."
            )
            },
            {
                2, Build(
                "H U Q Q Q Q Q Q", 
                "C U . . . . . .",
                "L U F F F . K K",
                "P U . . . . . .",
                "T . A A A . . ."  
            )
            },
            {
                3, Build(
                "H U . . . A A A", 
                "P U . . . F F F",
                "C U . . . . K K",
                "L U . . . . . .", 
                "T . Q Q Q Q Q Q"  
            )
            }
        };

        // ----- the numbers and the positions, built once from the template ---------------

        private const int KindCount = (int)Kind.Backpack + 1;
        /// <summary>
        /// Indexed by Kind. The entry for None counts the empty cells as well, which Number(pos)
        /// returns outside the grid.
        /// </summary>
        private static readonly int[] Counts = new int[KindCount];
        private static readonly int[,] Numbers = new int[Width, Height];
        /// <summary>
        /// Numbers start at 1 and one kind could fill all 40 cells, so the second dimension is
        /// Width * Height + 1 and index 0 is never used.
        /// </summary>
        private static readonly Vector2i[,] Slots = new Vector2i[KindCount, Width * Height + 1];

        /// <summary>
        /// With the late cells skipped, the quick cells (2,4)..(7,4) become 1..6, then (0,4)
        /// becomes 7 and (7,3) becomes 8, so Count(Quick) is 8.
        /// </summary>
        static EquipmentSlots()
        {
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    if (!IsLate(x, y)) Number(x, y);
            // The late slots are numbered last.
            foreach (var c in LateQuick) Number(c.x, c.y);
        }

        private static void Number(int x, int y)
        {
            int kind = (int)Layout[x, y];
            // Pre-increment makes the first cell of a kind number 1, matching Slot's range
            // 1..Count(kind).
            int n = ++Counts[kind];
            Numbers[x, y] = n;
            Slots[kind, n] = new Vector2i(x, y);
        }

        // Where a remembered layout's cell sits today: the same kind, the same count of
        // that kind before it, re-read in today's scan order. Unknown version or cell
        // means: not a saved slot at all — the position comes back unchanged. A cell
        // that kept its kind but lost its seat stays where it was.
        public static Vector2i FromLayout(int version, Vector2i pos)
        {
            // A position saved under the current layout needs no mapping and comes back as given.
            if (version == LayoutVersion) return pos;
            if (!Earlier.TryGetValue(version, out var layout)
                || pos.x < 0 || pos.y < 0 || pos.x >= Width || pos.y >= Height) return pos;
            var kind = layout[pos.x, pos.y];
            if (kind == Kind.None) return pos;
            // Old layouts are counted in plain row order, while Slot answers in today's order with
            // the late quick cells last. For example, the third food cell of version 3, (7,1),
            // becomes today's third food cell, (6,2).
            int number = 0;
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    if (layout[x, y] != kind) continue;
                    number++;
                    if (x == pos.x && y == pos.y)
                    {
                        // Slot gives {-1, -1} when today has fewer cells of this kind than the old
                        // layout had, so the position is kept.
                        var now = Slot(kind, number);
                        return now.x < 0 ? pos : now;
                    }
                }
            }
            return pos;
        }

        private static Kind[,] Build(params string[] rows)
        {
            var layout = new Kind[Width, Height];
            for (int y = 0; y < Height; y++)
            {
                // Each row must hold exactly Width letters separated by single spaces. Any other
                // token, including ".", becomes None.
                var letters = rows[y].Split(' ');
                for (int x = 0; x < Width; x++)
                {
                    switch (letters[x])
                    {
                        case "H": layout[x, y] = Kind.Helmet; break;
                        case "C": layout[x, y] = Kind.Chest; break;
                        case "L": layout[x, y] = Kind.Legs; break;
                        case "P": layout[x, y] = Kind.Cape; break;
                        case "T": layout[x, y] = Kind.Trinket; break;
                        case "U": layout[x, y] = Kind.Utility; break;
                        case "F": layout[x, y] = Kind.Food; break;
                        case "A": layout[x, y] = Kind.Ammo; break;
                        case "K": layout[x, y] = Kind.Key; break;
                        case "Q": layout[x, y] = Kind.Quick; break;
                        case "O": layout[x, y] = Kind.Totem; break;
                        case "B": layout[x, y] = Kind.Backpack; break;
                        default: layout[x, y] = Kind.None; break;
                    }
                }
            }
            return layout;
        }

        public static Kind At(int x, int y)
        {
            // Out-of-grid positions read as None, so callers need no bounds check of their own.
            if (x < 0 || y < 0 || x >= Width || y >= Height) return Kind.None;
            return Layout[x, y];
        }

        public static Kind At(Vector2i pos) { return At(pos.x, pos.y); }

        // How many slots of this kind the template has.
        public static int Count(Kind kind)
        {
            int k = (int)kind;
            return k >= 0 && k < Counts.Length ? Counts[k] : 0;
        }

        // The slot's number — its kind's 1..Count(kind). Outside the grid the count of
        // empty cells is returned.
        public static int Number(Vector2i pos)
        {
            return pos.x >= 0 && pos.y >= 0 && pos.x < Width && pos.y < Height
                ? Numbers[pos.x, pos.y] : Counts[(int)Kind.None];
        }

        // Back through the same pair. {-1, -1} for a kind this shape has no such number in.
        public static Vector2i Slot(Kind kind, int number)
        {
            int k = (int)kind;
            // Numbers of 0 or below, numbers above the count, and kinds outside the enum all map
            // to {-1, -1}. Callers test x < 0.
            if (k < 0 || k >= Counts.Length || number <= 0 || number > Counts[k])
                return new Vector2i(-1, -1);
            return Slots[k, number];
        }

        // Whether the backpack slot is open, asked on every check. Unset means open.
        public static Func<bool> BackpackSlotOpen;

        private static bool Closed(Kind kind)
        {
            // The delegate is called on each check, so a change is seen at once without rebuilding
            // anything. While it is null, the backpack cell counts as open.
            return kind == Kind.Backpack && BackpackSlotOpen != null && !BackpackSlotOpen();
        }

        // What a quick slot takes: equipable items, consumables, trophies, misc items and
        // non-equipable ammo.
        public static bool QuickTakes(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            if (item.IsEquipable()) return true;
            var t = item.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Consumable
                || t == ItemDrop.ItemData.ItemType.Trophy
                || t == ItemDrop.ItemData.ItemType.Misc
                || t == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
        }

        // May this item sit in that cell: its kind fits, the slot is open, and a quick
        // slot also takes it.
        public static bool Takes(Vector2i pos, ItemDrop.ItemData item)
        {
            var kind = At(pos);
            return Fits(kind, item) && !Closed(kind) && (kind != Kind.Quick || QuickTakes(item));
        }

        // The first free cell whose kind fits the item (quick slots left out); else the
        // first fitting cell held by another item; {-1, -1} when no cell fits.
        public static Vector2i Home(Inventory slots, ItemDrop.ItemData item)
        {
            var fallback = new Vector2i(-1, -1);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    var kind = Layout[x, y];
                    // Quick cells take almost anything, so they are never a home here. Add reaches
                    // them only in its last pass.
                    if (kind == Kind.None || kind == Kind.Quick) continue;
                    if (!Fits(kind, item) || Closed(kind)) continue;
                    var held = slots.GetItemAt(x, y);
                    if (held == null) return new Vector2i(x, y);
                    else if (held != item && fallback.x < 0) fallback = new Vector2i(x, y);
                }
            return fallback;
        }

        // Kind plus item: is this item FOR that slot. The item's type decides.
        public static bool Fits(Vector2i pos, ItemDrop.ItemData item)
        {
            return Fits(At(pos), item);
        }

        public static bool Fits(Kind kind, ItemDrop.ItemData item)
        {
            var shared = item?.m_shared;
            if (shared == null) return false;
            switch (kind)
            {
                case Kind.Helmet: return shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet;
                case Kind.Chest: return shared.m_itemType == ItemDrop.ItemData.ItemType.Chest;
                case Kind.Legs: return shared.m_itemType == ItemDrop.ItemData.ItemType.Legs;
                case Kind.Cape: return shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder;
                case Kind.Trinket:
                    return shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket;
                case Kind.Utility: return shared.m_itemType == ItemDrop.ItemData.ItemType.Utility;
                case Kind.Food:
                    return shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                        && (shared.m_food > 0 || shared.m_foodStamina > 0 || shared.m_foodEitr > 0);
                case Kind.Ammo: return shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
                case Kind.Key:
                    // Totems and backpacks are also Misc, and they are kept out so that they go
                    // only to their own cells.
                    return (shared.m_questItem || shared.m_itemType == ItemDrop.ItemData.ItemType.Misc)
                        && !IsTotem(item) && !Backpacks.BackpackItem.Is(item);
                case Kind.Totem: return IsTotem(item);
                case Kind.Backpack: return BackpackItem.Is(item);
                // Quick cells fit everything here, and the real limit is QuickTakes, applied
                // through Takes. Callers of Fits alone therefore see every item as fitting a quick
                // cell.
                case Kind.Quick: return true; // Takes applies QuickTakes
            }
            return false;
        }

        // Whether a drop onto that cell is allowed. Onto the slots the item must be taken
        // by the cell, and an occupied totem slot takes no other item. When the drop would
        // swap with an occupant it cannot stack onto, and the item comes from the slots,
        // the occupant must in turn be taken by the item's own cell.
        public static bool MayDrop(Inventory target, bool targetIsSlots,
                                   bool fromIsSlots, ItemDrop.ItemData item,
                                   int amount, Vector2i pos)
        {
            if (targetIsSlots && !Takes(pos, item)) return false;
            // This holds even when the totem items could stack or swap.
            if (targetIsSlots && At(pos) == Kind.Totem)
            {
                // Re-dropping the totem onto its own cell is still allowed.
                var held = target?.GetItemAt(pos.x, pos.y);
                if (held != null && held != item) return false;
            }
            var occupant = target?.GetItemAt(pos.x, pos.y);
            // A swap happens only when another item is there, the whole stack is moving, and the
            // two cannot merge. They merge when they share a name, have a matching quality (or
            // quality does not count), and can stack beyond 1.
            bool overflow = occupant != null && occupant != item && item.m_stack == amount
                && !(occupant.m_shared.m_name == item.m_shared.m_name
                && (item.m_shared.m_maxQuality <= 1 || occupant.m_quality == item.m_quality)
                && occupant.m_shared.m_maxStackSize != 1);
            // When the moved item leaves a slot cell, the occupant ends up in that cell, so that
            // cell must take it too. Drops that merge, or that come from outside the slots, skip
            // this check.
            return !(overflow && fromIsSlots) || Takes(item.m_gridPos, occupant);
        }

        // Places a new item: first onto stacks of the same item with room left, then into
        // free cells that take it (quick slots left out), then into free quick slots in
        // their number order. placeAt does the placing and lowers the item's stack.
        // Returns whether the whole stack was placed.
        public static bool Add(Inventory slots, ItemDrop.ItemData item,
                               Action<int, int> placeAt)
        {
            // The first pass tops up existing stacks anywhere, quick cells included, before any
            // new cell is used. Each pass stops as soon as placeAt has used up the stack.
            for (int y = 0; y < Height && item.m_stack > 0; y++)
                for (int x = 0; x < Width && item.m_stack > 0; x++)
                {
                    var o = slots.GetItemAt(x, y);
                    if (o != null && o.IsSameType(item) && o.m_stack < o.m_shared.m_maxStackSize)
                        placeAt(x, y);
                }
            for (int y = 0; y < Height && item.m_stack > 0; y++)
                for (int x = 0; x < Width && item.m_stack > 0; x++)
                {
                    if (At(x, y) != Kind.Quick && slots.GetItemAt(x, y) == null
                        && Takes(new Vector2i(x, y), item))
                        placeAt(x, y);
                }
            // Walking by number rather than by scan order fills (0,4) and (7,3) last, since they
            // are numbered 7 and 8.
            for (int i = 1; i <= Count(Kind.Quick) && item.m_stack > 0; i++)
            {
                var c = Slot(Kind.Quick, i);
                if (slots.GetItemAt(c.x, c.y) == null && Takes(c, item))
                    placeAt(c.x, c.y);
            }
            // A partly placed stack returns false, and its remainder stays on the item.
            return item.m_stack == 0;
        }
    }
}
