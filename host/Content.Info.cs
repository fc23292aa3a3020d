// The content the info jobs need: the game's English skill names, two swords to compare, a deer to
// strike and the goblin totem that buys a rise at the grave.
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

namespace TortaTra.Host
{
    public static partial class Content
    {
        static partial void MakeInfo()
        {
            foreach (Skills.SkillType skill in System.Enum.GetValues(typeof(Skills.SkillType)))
                Localization.instance.AddWord("skill_" + skill.ToString().ToLowerInvariant(), skill.ToString());

            Sword("SwordBronze", 35f, 2f);
            Sword("SwordIron", 55f, 1.5f);
            Item("GoblinTotem", Type.Material, 20, 0.5f);

            GameObject deer = Prefab("Deer");
            deer.AddComponent<ZNetView>();
            deer.AddComponent<CapsuleCollider>();
            Character body = deer.AddComponent<Character>();
            body.m_name = "$enemy_deer";
            body.m_health = 1000f;
        }

        private static void Sword(string name, float slash, float weight)
        {
            ItemDrop.ItemData.SharedData shared = Prefabs.TryGetValue(name, out GameObject go)
                ? go.GetComponent<ItemDrop>().m_itemData.m_shared : Item(name, Type.OneHandedWeapon, 1, weight);
            shared.m_weight = weight;
            shared.m_damages.m_slash = slash;
            shared.m_skillType = Skills.SkillType.Swords;
            shared.m_attack = new Attack { m_attackStamina = 10f };
        }
    }
}
