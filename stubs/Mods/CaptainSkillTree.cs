// Stand-in for Captain's Skill Tree (another mod): its check whether the player wears an item, which reads the
// player's own inventory.
namespace CaptainSkillTree.SkillTree
{
    public static class SkillTreeManager
    {
        public static bool IsItemEquipped(Player player, string itemName) =>
            player.GetInventory().GetAllItems().Exists(item => item.m_equipped && item.m_shared.m_name == itemName);
    }
}
