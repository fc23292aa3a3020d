using System.Collections.Generic;
using BepInEx.Configuration;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Drawers;
using TortaTra.UI;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Log = TortaTra.Core.Log;

namespace TortaTra.Backpacks
{
    /// <summary>
    /// The upgradeable backpack. One item whose quality is its level; each level's cost is
    /// a config line of its own, applied to the recipe and to the upgrade amounts.
    /// </summary>
    internal static class BackpackItem
    {
        public const string PrefabName = "BV_Backpack";
        public const string ModelFile = "Backpack.fbx";

        private const string BaseName = "BeltStrength";
        public const int MaxLevel = 5;

        public const float Weight = 4f;

        // The item whose equip time the backpack takes over.
        private const string CapeName = "CapeDeerHide";

        private static GameObject _prefab;

        // Kept so the costs and the enabled switch can be applied to it later.
        private static Recipe _recipe;

        // The backpack prefab as found in the current ObjectDB, so Is does not look it up
        // on every call.
        private static ObjectDB _from;
        private static GameObject _found;

        internal static bool Upgrading { get { return _upgrading != null; } }

        // Every level's cost, parsed from its config line.
        private static readonly Dictionary<string, int>[] Costs = new Dictionary<string, int>[MaxLevel];

        // The item names of the recipe's resources, in the recipe's own order.
        private static string[] _costNames = new string[0];

        /// <summary>
        /// Starts at the full count, so the recipe is enabled before any cost line has been
        /// checked.
        /// </summary>
        private static int _validLevels = MaxLevel;

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            if (PrefabManager.Instance.GetPrefab(BaseName) == null)
            {
                Log.Warning("No " + BaseName + " to build the backpack from; backpacks are unavailable.");
                return;
            }

            ItemConfig config = new ItemConfig
            {
                Name = "$bv_backpack",
                Description = "$bv_backpack_desc",

                // Made and upgraded at the workbench.
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Weight = Weight,
                Icon = DrawerPiece.LoadIcon(ModelFile),
            };

            // A starting recipe; the costs per level are set from the config in ApplyCosts.
            config.Requirements = new[]
            {
                new RequirementConfig { Item = "LeatherScraps", Amount = 2, AmountPerLevel = 1 }
            };

            CustomItem item = new CustomItem(PrefabName, BaseName, config);
            _prefab = item.ItemPrefab;
            if (_prefab == null)
            {
                Log.Warning("Could not clone " + BaseName + " for the backpack.");
                return;
            }

            // The shared data is changed on the clone, so every backpack instance sees these
            // values.
            ItemDrop.ItemData.SharedData shared = _prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;

            // The quality is the level.
            shared.m_maxQuality = MaxLevel;

            // One per slot, because each backpack carries custom data of its own.
            shared.m_maxStackSize = 1;

            shared.m_weight = Weight;

            // Zero keeps the weight the same at every level.
            shared.m_scaleWeightByQuality = 0;

            shared.m_useDurability = false;
            shared.m_canBeReparied = false;
            shared.m_destroyBroken = false;

            shared.m_teleportable = true;

            // Nothing of the belt's effects, set or armour is kept.
            shared.m_setName = string.Empty;
            shared.m_setSize = 0;
            shared.m_movementModifier = 0;
            shared.m_armor = 0;
            shared.m_armorPerLevel = 0;
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            shared.m_value = 0;

            // The equip time is the deer hide cape's.
            GameObject cape = PrefabManager.Instance.GetPrefab(CapeName);
            ItemDrop capeDrop = cape != null ? cape.GetComponent<ItemDrop>() : null;
            // Without the cape prefab the backpack equips instantly rather than failing.
            shared.m_equipDuration = capeDrop != null ? capeDrop.m_itemData.m_shared.m_equipDuration : 0f;

            Dress(_prefab);

            ItemManager.Instance.AddItem(item);

            // The recipe exists once the item is added.
            _recipe = item.Recipe?.Recipe;
            if (_recipe != null)
            {
                ApplyEnabled();
                // Either switch can turn the recipe off, so both re-run the same check.
                Cfg.Backpack.SettingChanged += (sender, args) => ApplyEnabled();
                Cfg.ExtraInventory.SettingChanged += (sender, args) => ApplyEnabled();
            }

            // The costs are applied whenever a cost line changes and each time the items
            // are registered.
            foreach (ConfigEntry<string> cost in Cfg.BackpackCosts)
            {
                cost.SettingChanged += (sender, args) => ApplyCosts();
            }
            // Also run on registration, because item names can only be resolved once the ObjectDB
            // is filled.
            ItemManager.OnItemsRegistered += ApplyCosts;

            Log.Info("Backpack " + PrefabName + " registered.");
        }

        private static void ApplyCosts()
        {
            // Before the ObjectDB exists no item can be resolved, so nothing is changed.
            if (_recipe == null || ObjectDB.instance == null) { return; }

            // Every item named by any level, in the order first named.
            List<string> names = new List<string>();
            for (int level = 1; level <= MaxLevel; level++)
            {
                // Passing null problems: an unreadable part is dropped here, and only CostProblems
                // reports it.
                Costs[level - 1] = Parse(Cfg.BackpackCosts[level - 1].Value, null);
                foreach (string prefab in Costs[level - 1].Keys)
                {
                    if (!names.Contains(prefab)) { names.Add(prefab); }
                }
            }

            // One requirement per known item, with level 1's amount; the amounts of the
            // other levels are given in UpgradeCost.
            List<Piece.Requirement> requirements = new List<Piece.Requirement>(names.Count);
            List<string> resolved = new List<string>(names.Count);
            foreach (string prefab in names)
            {
                ItemDrop drop = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
                // Unknown names get no requirement; _costNames below keeps only the resolved ones
                // so its indexes match.
                if (drop == null) { continue; }

                int amount;
                // An item level 1 does not name gets 0 here, and other levels' amounts come from
                // UpgradeCost.
                Costs[0].TryGetValue(prefab, out amount);
                requirements.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = amount,
                    m_amountPerLevel = 1,
                    m_recover = true,
                });
                resolved.Add(prefab);
            }

            // Both arrays are set together; UpgradeCost pairs them by index and bails out if their
            // lengths differ.
            _recipe.m_resources = requirements.ToArray();
            _costNames = resolved.ToArray();

            // The working levels, counted from the bottom: a level counts while its cost
            // names an item the game knows.
            int valid = 0;
            // Counting stops at the first bad level. If levels 1, 2 and 4 are fine but 3 is not,
            // valid is 2.
            while (valid < MaxLevel && Known(Costs[valid])) { valid++; }
            _validLevels = valid;

            ItemDrop.ItemData.SharedData shared =
                _prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // At least 1, so the item stays valid even when no level works; the recipe is disabled
            // then.
            shared.m_maxQuality = Mathf.Max(1, valid);

            ApplyEnabled();

            if (valid < MaxLevel)
            {
                Log.Warning("Backpack: level " + (valid + 1) + " has no cost the game knows (F11 → Backpack); " +
                    (valid == 0 ? "no backpack can be made." : "it cannot be upgraded past level " + valid + "."));
            }
        }

        private static bool Known(Dictionary<string, int> costs)
        {
            if (costs == null || ObjectDB.instance == null) { return false; }

            foreach (string prefab in costs.Keys)
            {
                // One known item is enough for the level to count.
                if (ObjectDB.instance.GetItemPrefab(prefab) != null) { return true; }
            }
            return false;
        }

        // The recipe is available only while backpacks are on and at least one level has a cost.
        private static void ApplyEnabled()
        {
            if (_recipe != null)
            {
                _recipe.m_enabled = ExtraInventory.BackpackOn && _validLevels > 0;
            }
        }

        // One line of names and counts - "IronScrap:8, Chitin: 8". Parts that cannot be
        // read, and names the game does not know, are added to problems.
        internal static Dictionary<string, int> Parse(string text, List<string> problems)
        {
            Dictionary<string, int> result = new Dictionary<string, int>();
            if (string.IsNullOrEmpty(text)) { return result; }

            foreach (string raw in text.Split(new[] { ',', ';' }))
            {
                string part = raw.Trim();
                if (part.Length == 0) { continue; }

                int sep = part.IndexOfAny(new[] { ':', '=' });
                string name = sep > 0 ? part.Substring(0, sep).Trim() : part;
                int amount = 0;
                // A part needs a name, a separator after at least one character, and a whole count
                // above 0. "Wood:0", ":5" and "Wood" are all rejected.
                if (!(sep > 0 && int.TryParse(part.Substring(sep + 1).Trim(), out amount) && amount > 0) || name.Length == 0)
                {
                    problems?.Add(part); // a count that is not a number
                    continue;
                }

                // Names are checked only once the ObjectDB exists.
                if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(name) == null)
                {
                    problems?.Add(name); // not an item the game knows
                    continue;
                }

                int existing;
                // A name given twice adds up: "Wood:2, Wood:3" costs 5 Wood.
                result[name] = result.TryGetValue(name, out existing) ? existing + amount : amount;
            }
            return result;
        }

        // Why a level's cost line cannot be used, one line - null when all is well.
        public static string CostProblems(int level)
        {
            // Null, meaning no complaint, when the level is out of range or names cannot be
            // checked yet.
            if (level < 1 || level > MaxLevel || ObjectDB.instance == null) { return null; }

            List<string> unknown = new List<string>();
            Dictionary<string, int> parsed = Parse(Cfg.BackpackCosts[level - 1].Value, unknown);
            if (unknown.Count > 0)
            {
                return Loc.T("why.badcost").Replace("{0}", string.Join(", ", unknown.ToArray()));
            }
            // A line that parses to nothing is reported as having no cost.
            return parsed.Count == 0 ? Loc.T("why.nocost") : null;
        }

        // Swap the belt's look on the ground for the backpack's model: the belt's renderers
        // and colliders are switched off, and the model gets a box collider of its own.
        private static void Dress(GameObject prefab)
        {
            Mesh mesh = BackpackModel.GroundMesh;
            if (mesh == null)
            {
                Log.Warning("No " + ModelFile + " next to the plugin; a dropped backpack looks like a belt.");
                return;
            }

            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh renderers are hidden; other renderers on the belt stay as they are.
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) { renderer.enabled = false; }
            }
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            GameObject go = new GameObject("BV_BackpackModel");
            go.transform.SetParent(prefab.transform, false);
            // Same layer as the prefab, so the new collider takes part in pickup and physics the
            // way the old one did.
            go.layer = prefab.layer;

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = BackpackModel.Materials;

            BoxCollider box = go.AddComponent<BoxCollider>();
            // The ground mesh stands on its bottom at the origin, so the box from its bounds sits
            // on the ground.
            box.center = mesh.bounds.center;
            box.size = mesh.bounds.size;
        }

        public static bool Is(ItemDrop.ItemData item)
        {
            GameObject drop = item?.m_dropPrefab;
            // ReferenceEquals is a plain null check that skips Unity's overloaded null.
            if (ReferenceEquals(drop, null)) { return false; }

            // Compared by object identity; by name only before the ObjectDB exists.
            ObjectDB objects = ObjectDB.instance;
            if (objects == null) { return drop.name == PrefabName; }

            // The cache is keyed on the ObjectDB instance, so a new ObjectDB after a world reload
            // is looked up again.
            if (!ReferenceEquals(objects, _from))
            {
                _from = objects;
                _found = objects.GetItemPrefab(PrefabName);
            }
            return _found != null && ReferenceEquals(drop, _found);
        }

        // The custom data of the backpack being upgraded, carried over to the upgraded item.
        private static Dictionary<string, string> _upgrading;

        [HarmonyLib.HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
        private static class UpgradeCost
        {
            // A requirement of the backpack's recipe costs what the config line of the
            // asked level says for its item.
            private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                Piece.Requirement[] costs = _recipe != null ? _recipe.m_resources : null;
                string[] names = _costNames;
                // Lengths that differ mean costs not yet applied or replaced elsewhere, so the
                // game's amount is left alone.
                if (costs == null || costs.Length != names.Length) { return; }

                for (int i = 0; i < costs.Length; i++)
                {
                    // Matched by identity, so only this recipe's requirement objects are changed,
                    // never other recipes using the same item.
                    if (!ReferenceEquals(costs[i], __instance)) { continue; }

                    // An item the level does not name costs nothing at that level.
                    Dictionary<string, int> level = Costs[Mathf.Clamp(qualityLevel, 1, MaxLevel) - 1];
                    __result = level != null && level.TryGetValue(names[i], out int need) ? need : 0;
                    return;
                }
            }
        }

        // Remembers the custom data of a backpack while it is being upgraded.
        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class UpgradeStart
        {
            private static readonly HarmonyLib.AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData>
                UpgradeItem = HarmonyLib.AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

            private static void Prefix(InventoryGui __instance)
            {
                ItemDrop.ItemData item = UpgradeItem(__instance);
                // Copied, so the data is kept even after the old item is removed for the upgrade.
                _upgrading = Is(item) ? new Dictionary<string, string>(item.m_customData) : null;
            }

            /// <summary>
            /// A finalizer runs even if DoCrafting throws, so _upgrading never stays set
            /// afterwards.
            /// </summary>
            private static void Finalizer()
            {
                _upgrading = null;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string),
            typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
        private static class UpgradeCarry
        {
            // null when the game refused the item, so there is nothing to carry over to.
            private static void Postfix(string name, ItemDrop.ItemData __result)
            {
                ItemDrop.ItemData upgraded = __result;
                // Only while an upgrade is underway, and only for the backpack, does data get
                // carried over.
                if (_upgrading == null || upgraded == null || name != PrefabName) { return; }

                foreach (KeyValuePair<string, string> carried in _upgrading)
                {
                    upgraded.m_customData[carried.Key] = carried.Value;
                }

                // The upgraded item is a new object, so the extra inventory is reloaded from its
                // carried data.
                ExtraInventory.ReloadBackpack(upgraded);
            }
        }
    }
}
