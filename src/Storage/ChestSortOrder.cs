/*
 * Reorders all items of an inventory by a caller-supplied name and rewrites each item's grid
 * position row by row from the top-left cell. Sort returns false before changing anything when the
 * grid has no cells, holds more items than cells, or contains a null, shapeless, empty or repeated
 * item.
 */
using System;
using System.Collections.Generic;

namespace TortaTra.Storage
{
    internal static class ChestSortOrder
    {
        internal static bool Sort(Inventory inventory, Func<ItemDrop.ItemData, string> name)
        {
            int width = inventory.GetWidth();
            int height = inventory.GetHeight();
            List<ItemDrop.ItemData> all = inventory.GetAllItems();
            // The cast to long keeps width * height from overflowing int on very large grids.
            if (width <= 0 || height <= 0 || all.Count > (long)width * height)
            {
                return false;
            }

            List<Entry> rows = new List<Entry>(all.Count);
            HashSet<ItemDrop.ItemData> seen = new HashSet<ItemDrop.ItemData>();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData item = all[i];
                if (item == null || item.m_shared == null || item.m_stack <= 0 || !seen.Add(item))
                {
                    return false;
                }
                // Order keeps the original list index as the last tie-breaker, so the sort result
                // stays the same from run to run.
                rows.Add(new Entry { Item = item, Name = name(item) ?? string.Empty, Order = i });
            }

            rows.Sort(delegate (Entry a, Entry b)
            {
                int d = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
                // Equal names put higher quality first, then larger stacks, then the earlier row
                // and column.
                if (d == 0) { d = b.Item.m_quality.CompareTo(a.Item.m_quality); }
                if (d == 0) { d = b.Item.m_stack.CompareTo(a.Item.m_stack); }
                if (d == 0) { d = a.Item.m_gridPos.y.CompareTo(b.Item.m_gridPos.y); }
                if (d == 0) { d = a.Item.m_gridPos.x.CompareTo(b.Item.m_gridPos.x); }
                return d == 0 ? a.Order.CompareTo(b.Order) : d;
            });
            for (int i = 0; i < rows.Count; i++)
            {
                ItemDrop.ItemData item = rows[i].Item;
                // Example: with width 8, sorted index 10 lands at x 2, y 1.
                item.m_gridPos = new Vector2i(i % width, i / width);
                // The list from GetAllItems is rewritten in sorted order so it matches the new
                // positions.
                all[i] = item;
            }
            return true;
        }

        private sealed class Entry
        {
            internal ItemDrop.ItemData Item;
            internal string Name;
            internal int Order;
        }
    }
}
