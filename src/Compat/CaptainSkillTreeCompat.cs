using System;
using System.Reflection;
using TortaTra.Core;
using TortaTra.UI;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Compat
{
    /// <summary>
    /// Captain's Skill Tree looks for crafted upgrades and worn gear in the player's own grid.
    /// This mod points those lookups at its equipment pages too; the bonus and the message keep
    /// CST's own code. Everything is found by name, so nothing loads when CST is not installed.
    /// </summary>
    internal static class CaptainSkillTreeCompat
    {
        private static Inventory _page;  // the one holder the message is about
        private static Vector2i _spot;   // where it sits there

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class RegisterPatch
        {
            private static void Postfix() => Register();
        }

        private static bool _tried;

        private static void Register()
        {
            if (_tried) {
                return;
            }
            _tried = true;
            HookWornChecks();
            Type worker = AccessTools.TypeByName("CaptainSkillTree.SkillTree.ProducerCrafting+Producer_InventoryGui_DoCrafting_Patch");
            MethodInfo prefix = AccessTools.Method(worker, "Prefix");
            MethodInfo find = AccessTools.Method(worker, "FindLastCraftedItem");
            if (prefix == null || find == null) {
                return;
            }
            try {
                Harmony harmony = new Harmony("zenderen.valheim.tortatra.captainskilltree");
                harmony.Patch(prefix, postfix: new HarmonyMethod(typeof(CaptainSkillTreeCompat), nameof(NoteUpgrade)));
                harmony.Patch(find, prefix: new HarmonyMethod(typeof(CaptainSkillTreeCompat), nameof(UpgradedOnPage)));
                Log.Info("CaptainSkillTree found: its crafting bonus reaches gear upgraded on the equipment page and the other pages.");
            } catch (Exception e) {
                Log.Warning("CaptainSkillTree's crafting bonus could not be extended: " + e.Message);
            }
        }

        /// <summary>
        /// CST's checks for worn gear; while one runs, the player's reads also see the
        /// equipment page.
        /// </summary>
        private static readonly string[][] WornChecks = {
            new[] { "CaptainSkillTree.SkillTree.SkillTreeManager", "IsItemEquipped" },
            new[] { "CaptainSkillTree.SkillTree.SkillTreeManager", "ConsumeEquippedItem" },
            new[] { "CaptainSkillTree.SkillTree.ItemManager", "IsItemEquipped" },
            new[] { "CaptainSkillTree.SkillTree.ItemManager", "FindEquippedItem" },
            new[] { "CaptainSkillTree.SkillTree.ItemManager", "CountUnequippedItems" },
        };

        private static void HookWornChecks()
        {
            Harmony harmony = new Harmony("zenderen.valheim.tortatra.captainskilltree.worn");
            int hooked = 0;
            foreach (string[] check in WornChecks) {
                Type type = AccessTools.TypeByName(check[0]);
                if (type == null) {
                    continue; // an older CST does not have it
                }
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type)) {
                    if (method.Name != check[1] || method.IsAbstract) {
                        continue;
                    }
                    try {
                        harmony.Patch(method,
                            prefix: new HarmonyMethod(typeof(CaptainSkillTreeCompat), nameof(ReadAllBefore)),
                            finalizer: new HarmonyMethod(typeof(CaptainSkillTreeCompat), nameof(ReadAllAfter)));
                        hooked++;
                    } catch (Exception e) {
                        Log.Warning("CaptainSkillTree's " + check[1] + " could not be extended: " + e.Message);
                    }
                }
            }
            if (hooked > 0) {
                Log.Info("CaptainSkillTree found: its skills that ask for worn gear see the equipment page (" + hooked + " checks).");
            }
        }

        private static void ReadAllBefore(out bool __state)
        {
            __state = Plugin.Active;
            if (__state) {
                ExtraInventory.BeginPlayerRead();
            }
        }

        private static void ReadAllAfter(bool __state)
        {
            if (__state) {
                ExtraInventory.EndPlayerRead();
            }
        }

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> UpgradeItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

        /// <summary>
        /// Runs after CST's own prefix: remembers where the upgraded item sits when it is on one
        /// of this mod's pages, for the lookup that follows.
        /// </summary>
        private static void NoteUpgrade(InventoryGui __0, Player player)
        {
            _page = null;
            if (!Plugin.Active || __0 == null || player == null) {
                return;
            }
            ItemDrop.ItemData upgraded = UpgradeItem(__0);
            Inventory holder = ExtraInventory.Holding(player, upgraded);
            if (holder == null || holder == player.GetInventory()) {
                return;
            }
            _page = holder;
            _spot = upgraded.m_gridPos;
        }

        /// <summary>The lookup answers on the page the clone went to; with none, CST looks as it always did.</summary>
        private static bool UpgradedOnPage(ref bool isUpgrade, ref ItemDrop.ItemData __result)
        {
            if (_page == null) {
                return true;
            }
            Inventory page = _page;
            _page = null;
            __result = page.GetItemAt(_spot.x, _spot.y);
            isUpgrade = __result != null;
            return false;
        }
    }
}
