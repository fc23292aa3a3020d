// The content the pieces' jobs need: a tameable animal that eats berries and carrots (its foods are
// what the feeding trough takes) and the swarm a disturbed bee box lets out.
using UnityEngine;

namespace TortaTra.Host
{
    public static partial class Content
    {
        static partial void MakePieces()
        {
            GameObject boar = Prefab("Boar");
            boar.AddComponent<ZNetView>();
            boar.AddComponent<CapsuleCollider>();
            boar.AddComponent<ZSyncAnimation>();
            boar.AddComponent<Humanoid>().m_name = "$enemy_boar";
            MonsterAI ai = boar.AddComponent<MonsterAI>();
            ai.m_consumeSearchRange = 10f;
            ai.m_consumeItems.Add(Prefabs["Raspberry"].GetComponent<ItemDrop>());
            ai.m_consumeItems.Add(Prefabs["Carrot"].GetComponent<ItemDrop>());
            boar.AddComponent<Tameable>();

            Prefab("bee_aoe").AddComponent<ZNetView>();
        }
    }
}
