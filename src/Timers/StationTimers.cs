using System;
using BepInEx.Configuration;
using TortaTra.Config;
using TortaTra.Core;
using HarmonyLib;

namespace TortaTra.Timers
{
    /// <summary>
    /// The time left at the game's stations, added to their hover texts: fermenters, cooking
    /// stations and ovens (cooking and burning), smelters, kilns, windmills and spinning wheels
    /// (the next product and the whole queue) and beehives. Each line follows
    /// Cfg.TimersEnabled and its own setting, and is worked out from the station's ZDO the way
    /// the station itself counts its progress.
    /// </summary>
    internal static class StationTimers
    {
        private const int SlotNotDone = 0, SlotDone = 1;

        private static readonly AccessTools.FieldRef<Fermenter, ZNetView> FermenterView = AccessTools.FieldRefAccess<Fermenter, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> CookerView = AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Smelter, ZNetView> SmelterView = AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Beehive, ZNetView> HiveView = AccessTools.FieldRefAccess<Beehive, ZNetView>("m_nview");

        private static bool On(ConfigEntry<bool> kind) => Plugin.Active && Cfg.TimersEnabled.Value && kind.Value && ZNet.instance != null;

        private static ZDO Zdo(ZNetView view) => view != null && view.IsValid() ? view.GetZDO() : null;

        private static string Line(string text) => "\n<color=#FFD479>" + text + "</color>";

        private static string ItemIn(ItemDrop item, double seconds) =>
            Line(string.Format(Loc.T("timer.itemin"), Localization.instance.Localize(item.m_itemData.m_shared.m_name)) + TimerMath.Format(seconds));

        private static string In(string key, double seconds) => Line(string.Format(Loc.T(key), TimerMath.Format(seconds)));

        /// <summary>Time until the mead is ready: the start time in the ZDO plus the duration.</summary>
        private static string Fermenting(Fermenter fermenter)
        {
            ZDO zdo = Zdo(FermenterView(fermenter));
            if (zdo == null || !On(Cfg.TimerFermenters)) return string.Empty;
            int content = zdo.GetInt(ZDOVars.s_content, 0);
            long start = zdo.GetLong(ZDOVars.s_startTime, 0L);
            if (content == 0 || start == 0L) return string.Empty;
            double left = fermenter.m_fermentationDuration - (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
            foreach (Fermenter.ItemConversion c in fermenter.m_conversion)
                if (left > 0d && c?.m_from != null && c.m_to != null && c.m_from.gameObject.name.GetStableHashCode() == content)
                    return ItemIn(c.m_to, left);
            return string.Empty;
        }

        /// <summary>
        /// One line per slot: the time until raw food is done, or until done food burns. A slot
        /// keeps its cook time as a float under the same "slot" key as its item, and the time
        /// counts on once the food is done: it burns at twice the cook time.
        /// </summary>
        private static string Cooking(CookingStation station)
        {
            bool cook = On(Cfg.TimerCooking), burn = On(Cfg.TimerBurnTime) && station.m_canOvercookItems && station.m_overCookedItem != null;
            ZDO zdo = Zdo(CookerView(station));
            if (zdo == null || !cook && !burn || station.m_slots == null) return string.Empty;
            string text = string.Empty;
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                string item = zdo.GetString("slot" + i, "");
                if (item == "") continue;
                int status = zdo.GetInt("slotstatus" + i, 0);
                float time = zdo.GetFloat("slot" + i, 0f);
                foreach (CookingStation.ItemConversion c in station.m_conversion)
                {
                    if (c?.m_from == null || c.m_to == null) continue;
                    if (status == SlotNotDone && c.m_from.gameObject.name == item)
                    {
                        if (cook) text += ItemIn(c.m_to, c.m_cookTime - time);
                        break;
                    }
                    if (status == SlotDone && c.m_to.gameObject.name == item)
                    {
                        if (burn) text += In("timer.burnsin", c.m_cookTime * 2f - time);
                        break;
                    }
                }
            }
            return text;
        }

        /// <summary>
        /// The next product: the seconds per product less the bake timer and the part of a second
        /// the accumulator holds; the queue estimate adds a full product for each further item.
        /// </summary>
        private static string Processing(Smelter smelter)
        {
            bool next = On(Cfg.TimerProcessing), queue = On(Cfg.TimerQueueTime);
            ZDO zdo = Zdo(SmelterView(smelter));
            if (zdo == null || !next && !queue) return string.Empty;
            int queued = zdo.GetInt(ZDOVars.s_queued, 0);
            if (queued <= 0) return string.Empty;
            double left = Math.Max(0d, smelter.m_secPerProduct - zdo.GetFloat("bakeTimer", 0f) - zdo.GetFloat("accTime", 0f));
            string ore = zdo.GetString("item0", ""), text = string.Empty;
            if (next)
                foreach (Smelter.ItemConversion c in smelter.m_conversion)
                    if (c?.m_from != null && c.m_to != null && c.m_from.gameObject.name == ore)
                    {
                        text = ItemIn(c.m_to, left);
                        break;
                    }
            if (queue && queued > 1) text += In("timer.queuedone", left + (queued - 1) * (double)smelter.m_secPerProduct);
            return text;
        }

        /// <summary>Time to the next unit of a beehive or nest that has room: its product counts up to the seconds per unit.</summary>
        private static string Hive(Beehive hive)
        {
            ZDO zdo = Zdo(HiveView(hive));
            if (zdo == null || !On(Cfg.TimerBeehives) || hive.m_honeyItem == null || zdo.GetInt(ZDOVars.s_level, 0) >= hive.m_maxHoney) return string.Empty;
            return ItemIn(hive.m_honeyItem, hive.m_secPerUnit - zdo.GetFloat("product", 0f));
        }

        // An empty hover text (for example, no access) stays empty.
        private static void Add(ref string result, string line)
        {
            if (!string.IsNullOrEmpty(result)) result += line;
        }

        [HarmonyPatch(typeof(Fermenter), "GetHoverText")]
        private static class FermenterHoverPatch
        {
            private static void Postfix(Fermenter __instance, ref string __result) => Add(ref __result, Fermenting(__instance));
        }

        [HarmonyPatch(typeof(CookingStation), "GetHoverText")]
        private static class CookerHoverPatch
        {
            // A station with an ADD FOOD switch shows its text through the switch, below.
            private static void Postfix(CookingStation __instance, ref string __result)
            {
                if (__instance.m_addFoodSwitch == null) Add(ref __result, Cooking(__instance));
            }
        }

        [HarmonyPatch(typeof(Switch), "GetHoverText")]
        private static class SwitchHoverPatch
        {
            private static void Postfix(Switch __instance, ref string __result)
            {
                // A switch with its own m_onHover, like a smelter's, has its text built elsewhere.
                if (__instance.m_onHover != null || !Plugin.Active || !Cfg.TimersEnabled.Value) return;
                CookingStation cooker = __instance.GetComponentInParent<CookingStation>();
                if (cooker != null && cooker.m_addFoodSwitch == __instance) Add(ref __result, Cooking(cooker));
            }
        }

        [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
        private static class OreHoverPatch
        {
            private static void Postfix(Smelter __instance, ref string __result) => Add(ref __result, Processing(__instance));
        }

        [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
        private static class FuelHoverPatch
        {
            private static void Postfix(Smelter __instance, ref string __result) => Add(ref __result, Processing(__instance));
        }

        [HarmonyPatch(typeof(Beehive), "GetHoverText")]
        private static class HiveHoverPatch
        {
            private static void Postfix(Beehive __instance, ref string __result) => Add(ref __result, Hive(__instance));
        }
    }
}
