// The content the crafting jobs need: a flint axe and flint arrows made at the workbench and a
// copper knife made at the forge, the tools worn down with use and repairable.
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

namespace TortaTra.Host
{
    public static partial class Content
    {
        static partial void MakeCrafting()
        {
            Tool("AxeFlint");
            Tool("KnifeCopper");
            Item("ArrowFlint", Type.Ammo, 100, 0.1f);
            Recipe("AxeFlint", "piece_workbench", 1, ("Wood", 4), ("Flint", 6));
            Recipe("ArrowFlint", "piece_workbench", 20, ("Wood", 8), ("Flint", 2));
            Recipe("KnifeCopper", "forge", 1, ("Copper", 2), ("Wood", 2));
        }

        private static void Tool(string name)
        {
            ItemDrop.ItemData.SharedData shared = Item(name, Type.OneHandedWeapon, 1, 1f);
            shared.m_useDurability = true;
            shared.m_maxDurability = 100f;
            Prefabs[name].GetComponent<ItemDrop>().m_itemData.m_durability = 100f;
        }

        private static void Recipe(string item, string station, int amount, params (string, int)[] resources)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item;
            recipe.m_item = Prefabs[item].GetComponent<ItemDrop>();
            recipe.m_amount = amount;
            recipe.m_craftingStation = Prefabs[station].GetComponent<CraftingStation>();
            recipe.m_resources = System.Array.ConvertAll(resources, r => new Piece.Requirement { m_resItem = Prefabs[r.Item1].GetComponent<ItemDrop>(), m_amount = r.Item2 });
            ObjectDB.instance.m_recipes.Add(recipe);
        }
    }
}
