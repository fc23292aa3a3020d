// Stand-in for Epic Loot (another mod): its API with the inventory providers and the magic item check, and the
// enchanting table's sacrifice list, which holds the player's items and every provider's.
using System;
using System.Collections.Generic;

namespace EpicLoot
{
    public static class API
    {
        public sealed class Provider
        {
            public Func<List<ItemDrop.ItemData>> GetItems;
            public Func<string, int> GetItemCount;
            public Func<string, int, int> TakeItems;
            public Func<ItemDrop.ItemData, int, int> TakeItem;
        }

        public static readonly Dictionary<string, Provider> Providers = new Dictionary<string, Provider>();

        public static bool RegisterInventoryProvider(string id, Func<List<ItemDrop.ItemData>> getItems, Func<string, int> getItemCount,
            Func<string, int, int> takeItems, Func<ItemDrop.ItemData, int, int> takeItem)
        {
            if (Providers.ContainsKey(id)) return false;
            Providers[id] = new Provider { GetItems = getItems, GetItemCount = getItemCount, TakeItems = takeItems, TakeItem = takeItem };
            return true;
        }

        // An item is magic when it carries Epic Loot's data.
        public static bool IsMagicItem(ItemDrop.ItemData item) => item != null && item.m_customData.ContainsKey("EpicLoot.MagicItem");
    }
}

namespace EpicLoot.CraftingV2
{
    public class EnchantingUIController
    {
        public static List<ItemDrop.ItemData> GetSacrificeItems()
        {
            var items = new List<ItemDrop.ItemData>(Player.m_localPlayer.GetInventory().GetAllItems());
            foreach (API.Provider provider in API.Providers.Values) items.AddRange(provider.GetItems());
            return items;
        }
    }
}
