/*
 * Fades the mist by scaling the alpha of its renderer material. Apply runs when a ParticleMist
 * wakes and whenever MistOpacity changes. It caches the mist, its material and that material's
 * alpha as first read, so repeated calls scale from the unfaded value.
 */
using TortaTra.Config;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Visuals
{
    /// <summary>
    /// Fades the particle mist's material to the configured opacity in percent; at 100 the
    /// mist keeps its original alpha.
    /// </summary>
    internal static class MutedMist
    {
        private static ParticleMist _mist;
        private static Material _material;
        private static float _originalAlpha;

        /// <summary>
        /// A setting of 40 gives 0.4; values above 100 clamp to 1 and negatives to 0.
        /// </summary>
        private static float Opacity =>
            Cfg.MistOpacity == null ? 1f : Mathf.Clamp01(Cfg.MistOpacity.Value / 100f);

        internal static void Init()
        {
            Cfg.MistOpacity.SettingChanged += (sender, args) => Apply();
        }

        private static void Apply()
        {
            ParticleMist particleMist = ParticleMist.instance;
            if (particleMist == null) return;
            // A different mist instance drops the old cache, so a previous material and alpha are
            // never reused.
            if (particleMist != _mist)
            {
                _mist = null;
                _material = null;
                // A new mist at full opacity stays uncached and untouched. A cached mist returning
                // to 100 goes below and gets its original alpha back.
                if (Opacity >= 1f) return;
                ParticleSystemRenderer renderer = particleMist.GetComponent<ParticleSystemRenderer>();
                if (renderer == null) return;
                _mist = particleMist;
                // Renderer.material returns this renderer's own material instance, so the shared
                // asset is not altered.
                _material = renderer.material;
                _originalAlpha = _material.color.a;
            }
            if (_material == null) return;
            Color color = _material.color;
            color.a = _originalAlpha * Opacity;
            _material.color = color;
        }

        [HarmonyPatch(typeof(ParticleMist), "Awake")]
        private static class MistAwakePatch
        {
            private static void Postfix() { Apply(); }
        }
    }
}
