// The content the HUD jobs need: the game's main camera, which the compass reads its heading from,
// and the inventory's sound for switching between its groups.
using StandIn;
using UnityEngine;

namespace TortaTra.Host
{
    public static partial class Content
    {
        static partial void MakeHud()
        {
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            Engine.FrameStarted += GroupSound;
        }

        // The inventory is made with the GUI, after the world.
        private static void GroupSound()
        {
            if (InventoryGui.instance == null) return;
            InventoryGui.instance.m_groupSwitchEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefabs["sfx_gui_select"] } };
            Engine.FrameStarted -= GroupSound;
        }
    }
}
