using TortaTra.Config;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Info
{
    /// <summary>
    /// Holds the speed last recorded for one target; any other target reads as 1.
    /// </summary>
    internal sealed class TempoScale
    {
        /// <summary>Records the speed for a target.</summary>
        public void GameSet(object target, float speed)
        {
            // Only one target is held; recording a new one forgets the speed of the one before.
            _target = target;
            _game = speed;
        }

        /// <summary>The recorded speed for this target, or 1 when it is not the recorded one.</summary>
        public float Game(object target)
        {
            // Matched by reference, not by value.
            return target == _target ? _game : 1f;
        }

        private object _target;
        private float _game = 1f;
    }
}
