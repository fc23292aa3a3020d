/*
 * Harmony patches that let the local player's inventory draw on stored items while a craft or
 * build is checked or paid. Prefix and finalizer pairs on HaveRequirements, ConsumeResources and
 * SetupRequirement enter CraftingScope only when the matching setting is on, and pass through
 * __state whether they entered, so each finalizer leaves once, even if the original throws. Inside
 * the scope, the CountItems postfix adds stored units to counts, and the RemoveItem prefix
 * withdraws the shortfall from storage before the game takes the rest from the carried inventory.
 * During requirement setup, a last-priority count is remembered and shown as "held/cost".
 */
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using MC = TortaTra.Config.Cfg;

namespace TortaTra.Crafting
{
    // While the scope is active, the player's inventory lends in stored items:
    // counts gain the stored units and payment draws them.
    [HarmonyPatch]
    internal static class CraftingPatches
    {
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems), typeof(string), typeof(int), typeof(bool))]
        [HarmonyPostfix]
        private static void CountItems_AddExternal(Inventory __instance, string name, int quality,
            bool matchWorldLevel, ref int __result)
        {
            // While CraftingScope is suppressed, Active is false, so this returns early and the
            // recount in RemoveItem_PayFromExternal sees carried items only.
            if (!Plugin.Active || !CraftingScope.Active || !CraftingScope.IsLocalPlayerInventory(__instance))
                return;
            // IsLocalPlayerInventory returned true, which it only does with a non-null local
            // player, so this dereference is covered.
            var position = Player.m_localPlayer.transform.position;
            var sw = Core.Perf.Start();
            // __result already holds the carried count; the batch or nearby shared count is added
            // on top of it.
            __result += BatchMaterials.Active
                ? BatchMaterials.CountHeld(name, quality, matchWorldLevel)   // batch: don't count yourself twice
                : Core.ItemSources.CountShared(position, position, name, quality, matchWorldLevel);
            Core.Perf.Stop(sw);
            Core.Perf.NoteCount();
        }

        // Whatever the carried inventory cannot supply is withdrawn from storage
        // first. The suppressed recount sees carried items only.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(string), typeof(int), typeof(int), typeof(bool))]
        [HarmonyPrefix]
        private static void RemoveItem_PayFromExternal(Inventory __instance,
            string name, ref int amount, int itemQuality, bool worldLevelBased)
        {
            if (!Plugin.Active || !CraftingScope.Active || amount <= 0 ||
                !CraftingScope.IsLocalPlayerInventory(__instance))
                return;
            if (Player.m_localPlayer.NoCostCheat())
                return;  // nothing is removed for those players: withdrawing would take for free
            using var perf = Core.Perf.Measure();
            Core.Perf.NotePay();
            // The finally block ends the suppression even if CountItems throws; a leftover
            // suppression would keep CraftingScope.Active false for every later check.
            CraftingScope.SuppressBegin();
            int carried;
            try
            {
                carried = __instance.CountItems(name, itemQuality, worldLevelBased);
            }
            finally
            {
                CraftingScope.SuppressEnd();
            }
            // Example: amount 10, carried 4 gives need 6; if all 6 are taken, amount becomes 4 and
            // the original removes just the 4 carried.
            int need = amount - carried;   // under the scope this equals the shortfall
            if (need <= 0)
                return;
            int taken = BatchMaterials.Active
                ? BatchMaterials.Spend(name, need, itemQuality, worldLevelBased)   // folded-in stock first
                : Core.ItemSources.TakeShared(Player.m_localPlayer.transform.position,
                    name, need, itemQuality, worldLevelBased, null);
            // A partial withdrawal still lowers amount by what was taken, so the original is left
            // to remove the rest from the carried inventory.
            if (taken < need)
                Core.Log.Warning($"Only {taken} of {need} {name} could be pulled from storage while paying.");
            amount -= taken;
            // The clamp keeps the amount handed to the original at zero or above.
            if (amount < 0)
                amount = 0;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
            typeof(Recipe), typeof(bool), typeof(int), typeof(int))]
        [HarmonyPrefix]
        private static void HaveRequirementsRecipe_Pre(out bool __state)
        {
            // __state is true only if the scope was entered, so the finalizer leaves only in that
            // case.
            __state = EnterIf(MC.CraftFromContainers.Value);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
            typeof(Recipe), typeof(bool), typeof(int), typeof(int))]
        [HarmonyFinalizer]  // leave even when the original throws
        private static void HaveRequirementsRecipe_Post(bool __state)
        {
            LeaveIf(__state);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
            typeof(Piece), typeof(Player.RequirementMode))]
        [HarmonyPrefix]
        private static void HaveRequirementsPiece_Pre(out bool __state)
        {
            __state = EnterIf(MC.BuildFromContainers.Value);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
            typeof(Piece), typeof(Player.RequirementMode))]
        [HarmonyFinalizer]
        private static void HaveRequirementsPiece_Post(bool __state)
        {
            LeaveIf(__state);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        [HarmonyPrefix]
        private static void ConsumeResources_Pre(out bool __state)
        {
            // This payment covers both crafting and building, so either setting opens the scope.
            __state = EnterIf(MC.CraftFromContainers.Value || MC.BuildFromContainers.Value);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        [HarmonyFinalizer]
        private static void ConsumeResources_Post(bool __state)
        {
            LeaveIf(__state);
        }

        // Requirement elements count stored items too while they are set up.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        [HarmonyPrefix]
        private static void SetupRequirement_Pre(bool craft, out bool __state)
        {
            __state = EnterIf(craft ? MC.CraftFromContainers.Value : MC.BuildFromContainers.Value);
            // _held resets to -1 so a count remembered for an earlier element is never shown for
            // this one.
            _requirement = true;
            _held = -1;
        }

        // Shows the remembered count in front of the amount.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        [HarmonyPostfix]
        private static void SetupRequirement_Held(bool __result, Transform elementRoot)
        {
            // The held count is written only when the original returned true and a count was taken
            // during this setup.
            if (Plugin.Active && __result && _held >= 0)
                ShowHeld(elementRoot, _held);
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        [HarmonyFinalizer]
        private static void SetupRequirement_Post(bool __state)
        {
            // _requirement is cleared before leaving, so counts made after setup no longer
            // overwrite _held.
            _requirement = false;  // reset even when the original throws
            LeaveIf(__state);
        }

        private static bool _requirement;
        private static int _held = -1;

        // Remembers the count of the local inventory taken while a requirement
        // element is set up; runs last so the stored units are included.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems), typeof(string), typeof(int), typeof(bool))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void CountItems_Remember(Inventory __instance, int __result)
        {
            // When several counts run during one setup, the last one wins.
            if (_requirement && CraftingScope.IsLocalPlayerInventory(__instance))
                _held = __result;
        }

        // The longer text stays on one line.
        private static void ShowHeld(Transform elementRoot, int held)
        {
            var text = elementRoot != null
                ? elementRoot.Find("res_amount")?.GetComponent<TMP_Text>()
                : null;
            // Only a plain integer amount is rewritten. Text already reading "held/cost" fails to
            // parse, so it is not rewritten a second time.
            if (text == null || !int.TryParse(text.text, out int cost))
                return;
            // Example: held 12 and cost "5" show as "12/5".
            text.text = held + "/" + cost;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
        }

        private static bool EnterIf(bool enabled)
        {
            // Nothing is entered when the plugin is inactive or the setting is off, so Enter and
            // Leave stay paired through the returned flag.
            if (!Plugin.Active || !enabled) return false;
            CraftingScope.Enter();
            return true;
        }

        private static void LeaveIf(bool entered)
        {
            // Leave never lowers the depth below zero.
            if (entered) CraftingScope.Leave();
        }
    }
}
