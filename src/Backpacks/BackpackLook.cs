using TortaTra.Config;
using TortaTra.UI;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace TortaTra.Backpacks
{
    /// <summary>
    /// Draws the backpack on the back of players. The level shown is read from the
    /// player's ZDO, or, without one, from the local inventory; the model is rebuilt when
    /// the level or the body model changes.
    /// </summary>
    internal static class BackpackLook
    {
        /// <summary>
        /// A stable hash, so every client reads and writes the same key.
        /// </summary>
        public static readonly int ZdoKey = StringExtensionMethods.GetStableHashCode("TortaTra_backpack");

        private sealed class Worn
        {
            public int Level;
            public int Model;
            public GameObject Instance;
        }

        private static readonly System.Collections.Generic.Dictionary<VisEquipment, Worn> Shown =
            new System.Collections.Generic.Dictionary<VisEquipment, Worn>();

        private static readonly System.Collections.Generic.List<VisEquipment> Gone =
            new System.Collections.Generic.List<VisEquipment>();

        private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> View =
            AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<VisEquipment, bool> IsPlayer =
            AccessTools.FieldRefAccess<VisEquipment, bool>("m_isPlayer");

        // The body model the backpack was built for.
        private static readonly AccessTools.FieldRef<VisEquipment, int> ModelIndex =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_modelIndex");

        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static class UpdatePatch
        {
            private static void Postfix(VisEquipment __instance)
            {
                // Players only, and never on an armor stand.
                if (!IsPlayer(__instance) || __instance.m_isArmorStand) { return; }

                // The level the network carries, so every client draws the same; without
                // a ZDO, the level of the local inventory.
                ZNetView nview = View(__instance);
                ZDO zdo = nview != null ? nview.GetZDO() : null;
                // Zero means nothing shown: the setting is off, or the ZDO has no value.
                int level = !Cfg.BackpackOnBack.Value ? 0 :
                    zdo != null ? zdo.GetInt(ZdoKey, 0) :
                    ExtraInventory.ShownBackpackLevel(__instance == CharacterView.Copy ? Player.m_localPlayer : __instance.GetComponent<Player>());

                int model = ModelIndex(__instance);
                Shown.TryGetValue(__instance, out Worn shown);
                // Nothing is rebuilt when the level is unchanged and, if one is shown, its
                // instance still exists on the same body model.
                if (level == (shown != null ? shown.Level : 0) &&
                    (level == 0 || (shown.Instance != null && shown.Model == model))) { return; }

                // The level or the body changed: the old model goes, and a new one is
                // built if there is a level to show.
                if (shown?.Instance != null) { Object.Destroy(shown.Instance); }
                // Level 0 drops the entry, so the table holds only players who show a backpack.
                if (level <= 0) { Shown.Remove(__instance); return; }

                if (shown == null)
                {
                    // Pruning runs only when an entry is added, since that is the only time the
                    // table grows.
                    Forget();
                    shown = new Worn();
                    Shown[__instance] = shown;
                }
                shown.Level = level;
                shown.Model = model;
                shown.Instance = Attach(__instance);
            }
        }

        private static GameObject Attach(VisEquipment equipment)
        {
            return Backpacks.BackpackSkin.Wear(equipment);
        }

        // The shown backpacks whose players are gone - drop their entries so the table
        // does not grow.
        private static void Forget()
        {
            foreach (System.Collections.Generic.KeyValuePair<VisEquipment, Worn> shown in Shown)
            {
                // A destroyed VisEquipment compares equal to null under Unity's overload, though
                // it is still a key in the table.
                if (shown.Key == null) { Gone.Add(shown.Key); }
            }
            // Removed in a second pass, because a dictionary cannot be changed while it is
            // enumerated.
            foreach (VisEquipment gone in Gone)
            {
                Shown.Remove(gone);
            }
            Gone.Clear();
        }
    }
}
