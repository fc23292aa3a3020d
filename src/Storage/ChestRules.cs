using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Storage
{
    // Chest rules - a chest declares which kinds of loot it wants: the unit
    // links ("*" everything, a category or a whole group), extra items added
    // by prefab and items taken back out by prefab. Off when ChestCategories
    // is off.
    //
    // One zdo value per key, written by the owner of the chest's view.
    internal static class ChestRules
    {
        // the range a chest priority may take; lower ranks first
        public const int MinPriority = 1;
        public const int MaxPriority = 9;
        public const int DefaultPriority = 5;

        // priority of a chest without rules; ranks below every ruled chest
        private const int Unruled = 10;
        // level of an unruled chest that already holds the item
        public const int LevelHolds = 1;

        private const int LevelAll = 2;
        private const int LevelGroup = 3;
        private const int LevelCategory = 4;
        private const int LevelItem = 5;

        private const string RulesRpc = "TortaTra_ChestRules";
        private const string NameRpc = "TortaTra_ChestName";

        // rule strings v1: "1|priority|links|include|exclude", the lists comma
        // separated - link tokens are "*", a group- or category-name, the
        // include and exclude tokens are prefab names
        private static readonly int RulesKey = StringExtensionMethods.GetStableHashCode("TortaTra_chest_rules");
        private static readonly int NameKey = StringExtensionMethods.GetStableHashCode("TortaTra_chest_name");
        private static readonly AccessTools.FieldRef<Container, ZNetView> GameView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<InventoryGui, Container> OpenContainer = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        private static readonly Rules None = new Rules();
        private static readonly Dictionary<string, Rules> Parsed = new Dictionary<string, Rules>(StringComparer.Ordinal);
        private static Container _hovered;
        private static bool _hoveredRuleable;

        // The longest chest name kept.
        public const int NameLength = 40;

        public static bool On
        {
            get { return Plugin.Active && Config.Cfg.ChestCategories != null && Config.Cfg.ChestCategories.Value; }
        }

        // The chest's ZNetView, falling back to the container index.
        public static ZNetView ViewOf(Container chest)
        {
            if (chest == null) return null;
            ZNetView view = GameView(chest);
            return view != null ? view : Core.ContainerIndex.ViewOf(chest);
        }

        private static ZDO ZdoOf(Container chest)
        {
            ZNetView view = ViewOf(chest);
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        // -- Ranking --------------------------------------

        public struct Rank
        {
            public int Priority;
            public int Level;
            public bool Holds; // the chest already carries that item
        }

        public sealed class Rules
        {
            public int Priority = DefaultPriority;
            public readonly HashSet<string> Links = new HashSet<string>(StringComparer.Ordinal);
            public readonly HashSet<string> Include = new HashSet<string>(StringComparer.Ordinal);
            public readonly HashSet<string> Exclude = new HashSet<string>(StringComparer.Ordinal);

            public bool Empty => Links.Count == 0 && Include.Count == 0 && Exclude.Count == 0;

            // A work copy for the rule editor; the live one only changes on save.
            public Rules Copy()
            {
                var rules = new Rules { Priority = Priority };
                rules.Links.UnionWith(Links);
                rules.Include.UnionWith(Include);
                rules.Exclude.UnionWith(Exclude);
                return rules;
            }
        }

        /// <summary>
        /// Returns either the shared None or a cached instance that every chest with the same
        /// string also gets, so callers must not change it; edit a Copy instead.
        /// </summary>
        public static Rules Of(Container chest)
        {
            ZDO zdo = ZdoOf(chest);
            var raw = zdo != null ? zdo.GetString(RulesKey, "") : "";
            return raw.Length == 0 ? None : Parse(raw);
        }

        private static Rules Parse(string raw)
        {
            if (Parsed.TryGetValue(raw, out Rules cached)) return cached;

            cached = new Rules();
            var part = raw.Split('|');
            // A string of another version, or with fewer than five fields, parses to empty rules,
            // and the chest then counts as unruled.
            if (part.Length >= 5 && part[0] == "1")
            {
                // The priority is clamped into MinPriority..MaxPriority, so "0" reads as 1 and
                // "12" as 9. A priority that doesn't parse keeps DefaultPriority.
                if (int.TryParse(part[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int priority))
                    cached.Priority = Math.Max(MinPriority, Math.Min(MaxPriority, priority));
                Fill(cached.Links, part[2]);
                Fill(cached.Include, part[3]);
                Fill(cached.Exclude, part[4]);
            }
            // The whole cache is dropped once it passes 256 entries; instances handed out earlier
            // stay usable by whoever holds them.
            if (Parsed.Count > 256) Parsed.Clear(); // editing chests would grow it
            Parsed[raw] = cached;
            return cached;
        }

        private static void Fill(HashSet<string> set, string list)
        {
            foreach (var token in list.Split(','))
                if (token.Length != 0) set.Add(token);
        }

        private static string Serialize(Rules rules)
        {
            // Empty rules store "", which Of reads back as None, so a priority set without any
            // list is not kept.
            if (rules == null || rules.Empty) return "";

            var sb = new StringBuilder("1|");
            sb.Append(rules.Priority.ToString(CultureInfo.InvariantCulture)).Append('|');
            // Tokens are joined unescaped, so a name holding ',' or '|' would split differently
            // when parsed back.
            sb.Append(string.Join(",", rules.Links)).Append('|');
            sb.Append(string.Join(",", rules.Include)).Append('|');
            sb.Append(string.Join(",", rules.Exclude));
            return sb.ToString();
        }

        public static string NameOf(Container chest)
        {
            if (!On) return "";
            ZDO zdo = ZdoOf(chest);
            return zdo != null ? zdo.GetString(NameKey, "") : "";
        }

        public static void Save(Container chest, Rules rules)
        {
            Send(chest, RulesRpc, Serialize(rules));
        }

        public static void SaveName(Container chest, string name)
        {
            Send(chest, NameRpc, NormalizeName(name));
        }

        // One line, trimmed and cut to NameLength.
        private static string NormalizeName(string name)
        {
            name = (name ?? "").Replace("\n", " ").Replace("\r", " ").Trim();
            if (name.Length > NameLength) name = name.Substring(0, NameLength);
            return name;
        }

        // The owner flips the key; everyone else asks the owner over RPC.
        private static void Send(Container chest, string rpc, string value)
        {
            ZNetView view = ViewOf(chest);
            if (view == null || !view.IsValid()) return;
            // Every client, the owner included, goes through the rpc; only the owner's handler
            // writes the key.
            view.InvokeRPC(rpc, value ?? "");
        }

        private static void Write(ZNetView view, int key, string value)
        {
            // Calls reaching a non-owner are dropped, which keeps one writer per zdo.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            view.GetZDO().Set(key, value ?? "");
        }

        // -- Matching -------------------------------------

        // Whether the chest may keep the item, and how strongly.
        public static bool Suits(Container chest, Inventory inventory, ItemDrop.ItemData item, out Rank rank)
        {
            rank = default(Rank);
            if (chest == null || inventory == null || item?.m_shared == null) return false;

            // Holding is judged by the shared item name, while the rules match by prefab name.
            bool holds = inventory.ContainsItemByName(item.m_shared.m_name);
            // With ChestCategories off, every chest behaves as unruled and only takes items it
            // already holds.
            Rules rules = On ? Of(chest) : None;
            if (rules.Empty)
            {
                // unruled - the chest only takes what it already holds
                if (!holds) return false;
                rank = new Rank { Priority = Unruled, Level = LevelHolds, Holds = true };
                return true;
            }

            int level = LevelOf(rules, item);
            if (level == 0) return false;

            rank = new Rank { Priority = rules.Priority, Level = level, Holds = holds };
            return true;
        }

        // How far the item qualifies; 0 is a miss.
        public static int LevelOf(Rules rules, ItemDrop.ItemData item)
        {
            string prefab = ChestCategories.PrefabOf(item);
            // Exclude wins over Include, and both are skipped when the item has no prefab name. An
            // Include hit counts even when there are no links.
            if (prefab.Length != 0 && rules.Exclude.Contains(prefab)) return 0;
            if (prefab.Length != 0 && rules.Include.Contains(prefab)) return LevelItem;
            if (rules.Links.Count == 0) return 0;

            string category = ChestCategories.Of(item, prefab);
            if (rules.Links.Contains(category)) return LevelCategory;
            if (rules.Links.Contains(ChestCategories.GroupOf(category))) return LevelGroup;
            // Levels run from the item named outright (5) over its category (4) and group (3) down
            // to "*" (2).
            return rules.Links.Contains("*") ? LevelAll : 0;
        }

        /// <summary>
        /// e.g. priority 3 with only "*" (level 2) beats priority 5 naming the item (level 5). At
        /// equal priority the item match wins, and an unruled chest (priority 10) comes after every
        /// ruled one.
        /// </summary>
        public static bool Better(Rank a, Rank b)
        {
            // the priority hangs above the precision of the match, and a chest
            // already carrying the item outranks an equal one that doesn't
            if (a.Priority != b.Priority) return a.Priority < b.Priority;
            if (a.Level != b.Level) return a.Level > b.Level;
            return a.Holds && !b.Holds;
        }

        public static int Compare(Rank a, Rank b)
        {
            // Negative when a ranks first, so it sorts best-first. Ranks equal in all three fields
            // compare as 0.
            return Better(a, b) ? -1 : Better(b, a) ? 1 : 0;
        }

        // -- Chest wiring ------------------------------------

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class AwakePatch
        {
            private static void Postfix(Container __instance)
            {
                ZNetView view = GameView(__instance);
                // Views without a zdo get no handlers.
                if (view == null || view.GetZDO() == null) return;

                // Registering twice would stack two handlers on each rpc.
                view.Unregister(RulesRpc);
                view.Unregister(NameRpc);
                view.Register<string>(RulesRpc, (_, value) => Write(view, RulesKey, value));
                // The name is normalized again on the owner, since the value comes from whichever
                // client sent it.
                view.Register<string>(NameRpc, (_, value) => Write(view, NameKey, NormalizeName(value)));
            }
        }

        [HarmonyPatch(typeof(Container), "GetHoverText")]
        private static class HoverPatch
        {
            private static void Postfix(Container __instance, ref string __result)
            {
                if (!On) return;

                string named = NameOf(__instance);
                if (named.Length != 0) __result = "<color=orange>" + named + "</color>\n" + __result;

                // the ruleable test is cached per hovered chest
                if (__instance != _hovered)
                {
                    _hovered = __instance;
                    // Ruleable is only rerun when a different chest is hovered.
                    _hoveredRuleable = ChestRulesWindow.Ruleable(__instance);
                }
                // no hint line under a guardstone without access
                if (_hoveredRuleable && (!__instance.m_checkGuardStone
                        || PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)))
                    __result = __result + ChestRulesWindow.Hint();
            }
        }

        // The open container's title shows the chest name.
        [HarmonyPatch(typeof(Inventory), "GetName")]
        private static class TitlePatch
        {
            private static void Postfix(Inventory __instance, ref string __result)
            {
                if (!On) return;

                InventoryGui gui = InventoryGui.instance;
                Container chest = gui != null ? OpenContainer(gui) : null;
                // GetName runs for every inventory, the player's too, so only the open chest's own
                // inventory gets the custom title.
                if (chest == null || chest.GetInventory() != __instance) return;

                string custom = NameOf(chest);
                if (custom.Length != 0) __result = custom;
            }
        }
    }
}
