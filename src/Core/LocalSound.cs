using System.Collections.Generic;
using UnityEngine;

namespace TortaTra.Core
{
    // Sound without the network
    // --------------------------------------------------------------------------
    // Plays the sound prefabs of an effect list locally only, without creating
    // networked objects.
    internal static class LocalSound
    {
        // Adds every enabled prefab of the effect list that carries a sound.
        public static void Collect(EffectList effects, List<GameObject> into)
        {
            if (effects?.m_effectPrefabs == null) return;
            foreach (var data in effects.m_effectPrefabs)
            {
                var prefab = data?.m_prefab;
                if (prefab == null || !data.m_enabled) continue;
                // Sound components on inactive children count too; prefabs without any sound are
                // left out.
                if (prefab.GetComponentInChildren<ZSFX>(true) == null && prefab.GetComponentInChildren<AudioSource>(true) == null) continue;
                into.Add(prefab);
            }
        }

        // Instantiates each sound at the given position and removes it again
        // after a while.
        public static void Play(List<GameObject> sounds, Vector3 at)
        {
            foreach (var sound in sounds)
            {
                // Keeps the instance from registering a network view.
                ZNetView.m_forceDisableInit = true;
                GameObject instance;
                try { instance = Object.Instantiate(sound, at, Quaternion.identity); }
                finally { ZNetView.m_forceDisableInit = false; }
                // Destroyed after ten seconds, whether or not the sound has finished playing.
                Object.Destroy(instance, 10f);
            }
        }
    }
}
