using UnityEngine;

namespace TortaTra.Core
{
    /// <summary>
    /// Room for an item in inventories, and moving it into several of them in turn: the main
    /// inventory and the extra pages.
    /// </summary>
    internal static class InventoryTransfers
    {
        /// <summary>
        /// How many more of the item its stacks of the same kind can take, without a new cell.
        /// </summary>
        public static int StackSpace(Inventory inventory, ItemDrop.ItemData item)
        {
            if (inventory == null || item.m_shared.m_maxStackSize <= 1) return 0;
            int space = 0;
            foreach (ItemDrop.ItemData held in inventory.GetAllItems())
                if (held.IsSameType(item) && held.m_stack < held.m_shared.m_maxStackSize)
                    space += held.m_shared.m_maxStackSize - held.m_stack;
            return space;
        }

        /// <summary>How many of the item the inventory can take: its stacks, then its free cells.</summary>
        public static int Capacity(Inventory inventory, ItemDrop.ItemData item)
        {
            if (inventory == null) return 0;
            int free = inventory.GetWidth() * inventory.GetHeight() - inventory.NrOfItems();
            return StackSpace(inventory, item) + Mathf.Max(0, free) * Mathf.Max(1, item.m_shared.m_maxStackSize);
        }

        public static int Capacity(Inventory[] inventories, ItemDrop.ItemData item)
        {
            int room = 0;
            foreach (Inventory inventory in inventories) room += Capacity(inventory, item);
            return room;
        }

        /// <summary>
        /// Puts the item into the targets in turn, the main inventory (may be null) first or last.
        /// Returns whether all of it went in; the item's stack keeps what did not.
        /// </summary>
        public static bool Deposit(Inventory[] targets, Inventory main, ItemDrop.ItemData item, bool mainFirst = false)
        {
            if (mainFirst && Put(main, item)) return true;
            foreach (Inventory target in targets)
                if (Put(target, item)) return true;
            return !mainFirst && Put(main, item);
        }

        /// <summary>
        /// Moves the item out of <paramref name="from"/> into the pages and the main inventory, as
        /// far as there is room; the rest stays where it was.
        /// </summary>
        public static void Transfer(Inventory from, ItemDrop.ItemData item, Inventory[] pages, Inventory main, bool mainFirst)
        {
            // A copy travels, so the source loses exactly what found room.
            ItemDrop.ItemData copy = item.Clone();
            int stack = item.m_stack;
            int moved = Deposit(pages, main, copy, mainFirst) ? stack : stack - copy.m_stack;
            if (moved > 0) from.RemoveItem(item, moved);
        }

        // What fits of the item goes into one inventory: the item itself when all of it fits, a
        // part of it otherwise. True once nothing of it is left.
        private static bool Put(Inventory inventory, ItemDrop.ItemData item)
        {
            if (item.m_stack <= 0) return true;
            int step = Mathf.Min(item.m_stack, Capacity(inventory, item));
            if (step <= 0) return false;
            if (step == item.m_stack) return inventory.AddItem(item);
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = step;
            if (inventory.AddItem(part)) item.m_stack -= step;
            return false;
        }
    }
}
