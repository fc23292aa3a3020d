using System.Collections.Generic;
using System.Reflection.Emit;
using TortaTra.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TortaTra.UI;

// One bigger backpack.
//
// Nothing is written into m_totalWeight. The backpack's share is added on top of the main inventory's
// GetTotalWeight, and the places that ask for the weight are pointed at TotalWeight explicitly.
internal static partial class ExtraInventory
{
    private enum SlotKind { Quick, Food, Ammo }

    [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
    private static class LoadUtilitiesPatch
    {
        // Remembers the equipped utility items before the game re-equips them on load.
        private static void Prefix(Player __instance)
        {
            // Cleared first so items from an earlier load are not carried into this one.
            PendingUtilities.Clear();
            foreach (ItemDrop.ItemData item in __instance.GetInventory().GetAllItems())
            {
                // Only equipped utility items are kept; everything else is left for the game's own
                // re-equip.
                if (item.m_equipped && IsUtility(item))
                {
                    PendingUtilities.Add(item);
                }
            }
        }
    }

    // The weight display, the encumbrance check and auto pickup ask TotalWeight instead of GetTotalWeight.
    [HarmonyPatch]
    private static class WeightAskers
    {
        /// <summary>
        /// Harmony patches each of these three methods with the same transpiler.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(InventoryGui), "UpdateInventoryWeight");
            yield return AccessTools.Method(typeof(Player), "IsEncumbered");
            yield return AccessTools.Method(typeof(Player), "AutoPickup");
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            System.Reflection.MethodInfo asked = AccessTools.Method(typeof(Inventory), "GetTotalWeight");
            System.Reflection.MethodInfo ours = AccessTools.Method(typeof(ExtraInventory), "TotalWeight");
            foreach (CodeInstruction instruction in instructions)
            {
                // Both call forms are matched because the call site may use either a virtual or a
                // direct call.
                if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                    && Equals(instruction.operand, asked))
                {
                    // TotalWeight is a static member of this class, so the call becomes a plain
                    // Call with the same receiver left on the stack as its argument.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = ours;
                }
                yield return instruction;
            }
        }
    }

    // What the big box adds is put on the main inventory's own weight.
    [HarmonyPatch(typeof(Inventory), "GetTotalWeight")]
    private static class PageWeightPatch
    {
        private static void Postfix(Inventory __instance, ref float __result)
        {
            // Only the main inventory carries the backpack's weight; other inventories, such as
            // containers, keep their own value.
            if (!IsMain(__instance))
            {
                return;
            }
            float share = WeightShare;
            // A share of zero or less adds nothing, so the backpack can be made weightless.
            if (share > 0f)
            {
                // With a share of 0.5 and 40 counted weight, 20 is added to the main inventory's
                // total.
                __result += share * CountedWeight();
            }
        }
    }

    private struct Cell
    {
        public Vector2i Pos;
        public Spot     Spot;
        public Rect     Box;
    }

    private struct LabelWas
    {
        public TMP_FontAsset Font;
        public Material      Material;
        public Color         Colour;
    }

    private struct Spot
    {
        public int  Col;
        public int  Row;
        public bool InPicture;
        public bool PictureLeft;
        public int  PictureRow;
        public bool Known;
    }
}
