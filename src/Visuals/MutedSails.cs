/*
 * Makes ship sails see-through according to the SailOpacity setting by swapping each sail
 * renderer's shared materials for transparent copies on a particle shader. A ship is queued in
 * Pending when it is enabled or when the setting changes. Its next UpdateSailSize postfix applies
 * or undoes the swap. A SailState component on the ship keeps its renderers and original materials
 * for restoring at full opacity. Copies are cached per original material and shared across ships,
 * and a setting change rewrites their alpha from the stored base colours.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using TortaTra.Config;
using TortaTra.Core;

namespace TortaTra.Visuals
{
    internal static class MutedSails
    {
        private const string ShaderName = "Custom/LitParticles";

        /// <summary>
        /// Set once any sail has been swapped; from then on every enabled ship is queued, even at
        /// full opacity.
        /// </summary>
        private static bool _everTransparent;
        private static readonly HashSet<Ship> Pending = new HashSet<Ship>();
        /// <summary>
        /// Maps each original material to its transparent copy. BaseColors keeps each copy's
        /// unscaled colour so alpha is recomputed rather than compounded: base alpha 1 at 50% gives
        /// 0.5, and moving to 80% gives 0.8, not 0.4.
        /// </summary>
        private static readonly Dictionary<Material, Material> Transparent = new Dictionary<Material, Material>();
        private static readonly Dictionary<Material, Color> BaseColors = new Dictionary<Material, Color>();
        private static Shader _shader;
        /// <summary>
        /// Remembers a failed lookup so the warning is logged once and the search is not repeated.
        /// </summary>
        private static bool _shaderMissing;

        /// <summary>
        /// The setting is a percentage; 40 gives 0.4, values outside 0 to 100 are clamped, and a
        /// missing entry means fully opaque.
        /// </summary>
        private static float Opacity =>
            Cfg.SailOpacity == null ? 1f : Mathf.Clamp01(Cfg.SailOpacity.Value / 100f);

        /// <summary>
        /// Subscribes directly to Cfg.SailOpacity, so that entry must exist first. On a change,
        /// cached copies get their new alpha at once and each live ship is queued to re-check its
        /// swap at its next sail update.
        /// </summary>
        internal static void Init()
        {
            Cfg.SailOpacity.SettingChanged += (_, __) =>
            {
                UpdateAlpha();
                foreach (var entry in Ship.Instances)
                    if (entry is Ship ship && ship)
                        Pending.Add(ship);
            };
        }

        /// <summary>The sail renderers are found once, when the state is first added
        /// to a ship, and the original materials are kept to be put back.</summary>
        private sealed class SailState : MonoBehaviour
        {
            public bool Swapped;
            public SkinnedMeshRenderer[] Renderers;
            public Material[][] Originals;
        }

        [HarmonyPatch(typeof(Ship), "OnEnable")]
        private static class ShipEnablePatch
        {
            private static void Postfix(Ship __instance)
            {
                if (!_everTransparent && Opacity >= 1f)
                    return;

                Pending.Add(__instance);
            }
        }

        [HarmonyPatch(typeof(Ship), "OnDisable")]
        private static class ShipDisablePatch
        {
            private static void Postfix(Ship __instance) => Pending.Remove(__instance);
        }

        [HarmonyPatch(typeof(Ship), "UpdateSailSize")]
        private static class SailSizePatch
        {
            private static void Postfix(Ship __instance)
            {
                // Remove both tests and clears membership, so each queuing leads to one Apply.
                if (Pending.Count == 0 || !Pending.Remove(__instance))
                    return;

                Apply(__instance, __instance.GetComponent<SailState>());
            }
        }

        /// <summary>
        /// Placement ghosts are left untouched. The direction comes from comparing Opacity &lt; 1
        /// with state.Swapped, so a second Apply at the same setting does nothing.
        /// </summary>
        private static void Apply(Ship ship, SailState state)
        {
            if (Player.IsPlacementGhost(ship.gameObject))
                return;

            if (state == null)
            {
                state = ship.gameObject.AddComponent<SailState>();
                // Renderers are gathered only here, when SailState is first added, and reused for
                // every later swap.
                state.Renderers = SailRenderers(ship);
            }

            bool wanted = Opacity < 1f;
            if (wanted == state.Swapped)
                return;

            if (wanted)
            {
                // Without the shader the ship stays unswapped, so a later Apply tries again.
                if (!EnsureShader())
                    return;

                state.Originals = new Material[state.Renderers.Length][];
                for (int r = 0; r < state.Renderers.Length; r++)
                {
                    SkinnedMeshRenderer renderer = state.Renderers[r];
                    if (renderer == null)
                        continue;

                    Material[] materials = renderer.sharedMaterials;
                    // The renderer's own array is kept in Originals so switching back restores
                    // exactly these materials.
                    state.Originals[r] = materials;

                    Material[] transparent = new Material[materials.Length];
                    for (int i = 0; i < materials.Length; i++)
                        transparent[i] = TransparentCopy(materials[i]);
                    renderer.sharedMaterials = transparent;
                }

                _everTransparent = true;
            }
            else
            {
                for (int r = 0; r < state.Renderers.Length; r++)
                {
                    SkinnedMeshRenderer renderer = state.Renderers[r];
                    if (renderer != null && state.Originals != null && state.Originals[r] != null)
                        renderer.sharedMaterials = state.Originals[r];
                }

                state.Originals = null;
            }

            state.Swapped = wanted;
            if (ship.m_sailCloth)
                ship.m_sailCloth.SetParameterChange();
        }

        /// <summary>
        /// Renderers under the cloth come first, then any under the sail object not already listed,
        /// so a renderer found under both is swapped once.
        /// </summary>
        private static SkinnedMeshRenderer[] SailRenderers(Ship ship)
        {
            var renderers = new List<SkinnedMeshRenderer>();
            if (ship.m_sailCloth)
                renderers.AddRange(ship.m_sailCloth.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            if (ship.m_sailObject)
                foreach (SkinnedMeshRenderer renderer in ship.m_sailObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (!renderers.Contains(renderer))
                        renderers.Add(renderer);
            return renderers.ToArray();
        }

        private static bool EnsureShader()
        {
            if (_shader)
                return true;
            if (_shaderMissing)
                return false;

            // Looks in the Jotunn prefab cache first and falls back to Shader.Find.
            _shader = PrefabManager.Cache.GetPrefab<Shader>(ShaderName) ?? Shader.Find(ShaderName);
            if (_shader)
                return true;

            _shaderMissing = true;
            Log.Warning("The game has no shader " + ShaderName + "; sails stay as they are.");
            return false;
        }

        private static Material TransparentCopy(Material original)
        {
            if (original == null)
                return null;

            // A cached copy is reused only while it still exists; a destroyed one is rebuilt and
            // replaces the entry.
            if (Transparent.TryGetValue(original, out Material existing) && existing)
                return existing;

            // Only the main texture, with its scale and offset, and the colour are carried over
            // from the original.
            var material = new Material(_shader) { name = original.name + " (TortaTra transparent)" };

            if (original.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", original.GetTexture("_MainTex"));
                material.SetTextureScale("_MainTex", original.GetTextureScale("_MainTex"));
                material.SetTextureOffset("_MainTex", original.GetTextureOffset("_MainTex"));
            }

            // Originals without _Color start from white, so only the opacity changes their look.
            Color baseColor = original.HasProperty("_Color") ? original.GetColor("_Color") : Color.white;
            BaseColors[material] = baseColor;
            material.color = WithAlpha(baseColor);

            Transparent[original] = material;
            return material;
        }

        private static Color WithAlpha(Color baseColor)
        {
            baseColor.a *= Opacity;
            return baseColor;
        }

        private static void UpdateAlpha()
        {
            foreach (Material material in Transparent.Values)
                if (material && BaseColors.TryGetValue(material, out Color baseColor))
                    material.color = WithAlpha(baseColor);
        }
    }
}
