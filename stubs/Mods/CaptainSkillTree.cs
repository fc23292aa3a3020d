// Stand-in for Captain's Skill Tree (another mod): its check whether the player wears an item, and its crafting
// prefix with the lookup of the item just upgraded, which read the player's own inventory.
namespace CaptainSkillTree.SkillTree
{
    public static class SkillTreeManager
    {
        public static bool IsItemEquipped(Player player, string itemName) =>
            player.GetInventory().GetAllItems().Exists(item => item.m_equipped && item.m_shared.m_name == itemName);
    }

    public static class ProducerCrafting
    {
        // Its Harmony prefix on the game's crafting, and what it looks up once the item is made.
        public static class Producer_InventoryGui_DoCrafting_Patch
        {
            private static ItemDrop.ItemData _upgrading;

            public static void Prefix(InventoryGui __instance, Player player) => _upgrading = __instance.m_craftUpgradeItem;

            // The upgraded item is made anew in the same cell of the player's grid.
            public static ItemDrop.ItemData FindLastCraftedItem(Player player, ref bool isUpgrade)
            {
                ItemDrop.ItemData made = _upgrading != null ? player.GetInventory().GetItemAt(_upgrading.m_gridPos.x, _upgrading.m_gridPos.y) : null;
                isUpgrade = made != null;
                return made;
            }
        }
    }
}
