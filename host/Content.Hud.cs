// The content the HUD jobs need: the game's main camera, which the compass reads its heading from.
using UnityEngine;

namespace TortaTra.Host
{
    public static partial class Content
    {
        static partial void MakeHud()
        {
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
        }
    }
}
