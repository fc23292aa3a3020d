using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TortaTra.Config;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Core
{
    /// <summary>
    /// Every <see cref="Container"/> currently loaded, registered as it wakes.
    ///
    /// Crafting, station refills, quick stack and the collector walk it for chests near a point,
    /// as DrawerIndex is walked for drawers.
    /// </summary>
    internal static class ContainerIndex
    {
        /// <summary>
        /// Containers that are destroyed leave null entries here; the collection pass removes
        /// them.
        /// </summary>
        private static readonly List<Container> Known = new List<Container>(256);

        private static readonly AccessTools.FieldRef<Container, ZNetView> GameView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly Func<Container, long, bool> MayOpen = AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));

        /// <summary>
        /// The network view of a container whose storage sits on another object (a root override),
        /// or null; set by a compat module that knows such an object.
        /// </summary>
        public static Func<Container, ZNetView> BuiltInView;

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class AwakePatch
        {
            private static void Postfix(Container __instance)
            {
                // Placement ghosts have no ZDO and are never storage.
                ZNetView view = ViewOf(__instance);
                if (view == null || view.GetZDO() == null || Known.Contains(__instance)) return;
                Known.Add(__instance);
            }
        }

        /// <summary>Forgets every container; a new world wakes its own.</summary>
        public static void Clear()
        {
            Known.Clear();
        }

        /// <summary>Takes a container out, for storage that is not a chest (a bee box).</summary>
        public static void Remove(Container container)
        {
            if (container != null) Known.Remove(container);
        }

        /// <summary>
        /// Fill <paramref name="results"/> with the containers within range that may be used.
        /// Carts are only listed with <paramref name="carts"/>.
        /// </summary>
        public static void CollectNearby(Vector3 center, float range, List<Container> results, bool carts)
        {
            results.Clear();
            float r2 = range * range;
            for (int i = Known.Count - 1; i >= 0; i--)
            {
                Container container = Known[i];
                if (container == null) { Known.RemoveAt(i); continue; }
                if ((container.transform.position - center).sqrMagnitude > r2) continue;
                if (!carts && container.m_wagon != null) continue;
                if (!Reachable(container)) continue;
                results.Add(container);
            }
        }

        /// <summary>
        /// Whether the container's stock may be used: any container when foreign private ones are
        /// allowed and no one is requesting, otherwise only one the player may open.
        /// </summary>
        private static bool Reachable(Container container)
        {
            if (SourceAccess.Requester == null && Cfg.UseForeignPrivateContainers != null &&
                Cfg.UseForeignPrivateContainers.Value) return true;
            return PlayerMayOpen(container);
        }

        /// <summary>
        /// Whether the player whose reach counts (see SourceAccess) may open the container: it is
        /// not another player's private chest, and a ward over it lets them in.
        /// </summary>
        public static bool PlayerMayOpen(Container container)
        {
            Player player = SourceAccess.Player;
            if (container == null || player == null) return false;
            if (!MayOpen(container, player.GetPlayerID())) return false;
            return !container.m_checkGuardStone || SourceAccess.Ward(container.transform.position);
        }

        /// <summary>
        /// Whether another player has the container open: its inventory is live, and only its
        /// owner, which the opener becomes, may write it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool InUse(Container container)
        {
            ZNetView view = ViewOf(container);
            if (view == null || !view.IsValid() || view.IsOwner()) return false;
            return view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        /// <summary>The container's network view: its own, else the one of the object it is built into.</summary>
        public static ZNetView ViewOf(Container container)
        {
            if (container == null) return null;
            ZNetView view = GameView(container);
            if (view == null && BuiltInView != null) view = BuiltInView(container);
            return view != null ? view : container.GetComponent<ZNetView>();
        }
    }
}
