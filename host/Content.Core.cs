// Content for the core jobs: a creature whose health bar the enemy HUD shows.
using UnityEngine;

namespace TortaTra.Host
{
    public static partial class Content
    {
        static partial void MakeCore()
        {
            GameObject neck = Prefab("Neck");
            neck.AddComponent<ZNetView>();
            Character body = neck.AddComponent<Character>();
            body.m_name = "$enemy_neck";
            body.m_health = 50f;
        }
    }
}
