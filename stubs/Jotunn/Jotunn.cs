// Stand-in for Jotunn, the modding library: it registers pieces, items and skills on the stand-in
// game, syncs config, feeds localisation and builds UI as plain GameObjects.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforcement, VersionStrictness versionStrictness)
        {
            EnforceModOnClients = enforcement;
            EnforceSameVersion = versionStrictness;
        }
    }

    public static class AssetUtils
    {
        // Keeps the file's bytes and reads the size from a PNG or JPEG header; nothing is decoded.
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            return texture != null && texture.LoadImage(data);
        }
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string ArtisanTable = "piece_artisanstation";
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
        public int AmountPerLevel;
        public bool Recover;

        // The requirement of the game, or null when no item of that name is registered.
        public Piece.Requirement GetRequirement()
        {
            // Jotunn resolves the item name later through a placeholder, so an item registered
            // afterwards still counts; here an unknown name gives null and Resolve drops it.
            GameObject prefab = Managers.PrefabManager.Instance.GetPrefab(Item);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }

        internal static Piece.Requirement[] Resolve(RequirementConfig[] configs)
        {
            var list = new List<Piece.Requirement>();
            foreach (RequirementConfig config in configs ?? new RequirementConfig[0])
            {
                Piece.Requirement requirement = config?.GetRequirement();
                if (requirement != null) list.Add(requirement);
            }
            return list.ToArray();
        }
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
        public Sprite Icon;

        internal void Apply(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null) return;
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Icon != null) piece.m_icon = Icon;
            piece.m_resources = RequirementConfig.Resolve(Requirements);
            piece.m_craftingStation = Managers.PrefabManager.StationOf(CraftingStation);
        }
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public float Weight = -1f;
        public Sprite Icon;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        internal void Apply(GameObject prefab)
        {
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (Weight >= 0f) shared.m_weight = Weight;
            if (Icon != null) shared.m_icons = new[] { Icon };
        }
    }

    public class SkillConfig
    {
        public string Identifier;
        public string Name;
        public string Description;
        public float IncreaseStep = 1f;
        public Sprite Icon;

        public Skills.SkillType UID => (Skills.SkillType)Math.Abs(Identifier.GetStableHashCode());
    }
}

namespace Jotunn.Entities
{
    using Jotunn.Configs;
    using Jotunn.Managers;

    public class CustomRecipe
    {
        public Recipe Recipe;

        public CustomRecipe(Recipe recipe)
        {
            Recipe = recipe;
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab;
        public Piece Piece;
        public string PieceTable;
        public string Category;

        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (PiecePrefab == null) return;
            Piece = PiecePrefab.GetComponent<Piece>();
            PieceTable = config.PieceTable;
            Category = config.Category;
            config.Apply(PiecePrefab);
        }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab;
        public ItemDrop ItemDrop;
        public CustomRecipe Recipe;
        private readonly ItemConfig _config;

        public CustomItem(string name, string baseName, ItemConfig config)
        {
            _config = config;
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            config.Apply(ItemPrefab);
            if (config.Requirements == null || config.Requirements.Length == 0) return;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + name;
            recipe.m_item = ItemDrop;
            recipe.m_minStationLevel = config.MinStationLevel;
            Recipe = new CustomRecipe(recipe);
        }

        // The requirements and the station are resolved once the game's items are there.
        internal void Resolve()
        {
            if (Recipe == null) return;
            Recipe.Recipe.m_resources = RequirementConfig.Resolve(_config.Requirements);
            Recipe.Recipe.m_craftingStation = PrefabManager.StationOf(_config.CraftingStation);
        }
    }
}

namespace Jotunn.GUI
{
    // Lets a window be moved by dragging it: the drag moves the window by the pointer's delta.
    public class DragWindowCntrl : MonoBehaviour, UnityEngine.EventSystems.IDragHandler
    {
        public void OnDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            var rect = (RectTransform)transform;
            rect.anchoredPosition += eventData.delta;
        }
    }
}

namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Configs;
    using Jotunn.Entities;

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<string> UpdatedPluginGUIDs { get; set; } = new HashSet<string>();
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        // Raised by the start once the game's prefabs exist (ObjectDB and ZNetScene are awake).
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        // The prefabs added before the scene woke go into it first.
        public static void RaiseVanillaPrefabsAvailable()
        {
            foreach (GameObject prefab in Instance._prefabs.Values) ToScene(prefab);
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                // This scans every loaded object of the type on each call and returns the first
                // name match, where Jotunn keeps a lookup per type.
                foreach (T found in Resources.FindObjectsOfTypeAll<T>())
                    if (found.name == name) return found;
                return null;
            }
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out GameObject own) && own != null) return own;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        // A copy of the named prefab under the new name, kept below an inactive object so that
        // none of its components wake before the caller has changed it.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null) return null;
            if (_container == null)
            {
                _container = new GameObject("Prefabs");
                _container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_container);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, _container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            _prefabs[prefab.name] = prefab;
            ToScene(prefab);
        }

        private static void ToScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs.Contains(prefab)) return;
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        internal static CraftingStation StationOf(string name)
        {
            GameObject prefab = string.IsNullOrEmpty(name) ? null : Instance.GetPrefab(name);
            return prefab != null ? prefab.GetComponent<CraftingStation>() : null;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        // Puts the piece into its table (the hammer's) and registers its prefab.
        public bool AddPiece(CustomPiece piece)
        {
            // Here the piece goes into its table at once, and false comes back when the table is
            // not found yet; Jotunn queues the piece and adds it to its table once the game's
            // tables exist.
            if (piece?.PiecePrefab == null) return false;
            PrefabManager.Instance.AddPrefab(piece.PiecePrefab);
            GameObject tableObject = PrefabManager.Instance.GetPrefab(piece.PieceTable);
            PieceTable table = tableObject != null ? tableObject.GetComponent<PieceTable>() : null;
            if (table == null) return false;
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            return true;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        // Raised by the start after the items are in ObjectDB.
        public static event Action OnItemsRegistered;

        private readonly List<CustomItem> _items = new List<CustomItem>();

        // Puts the item and its recipe into ObjectDB and registers its prefab.
        public bool AddItem(CustomItem item)
        {
            if (item?.ItemPrefab == null) return false;
            _items.Add(item);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            Register(item);
            return true;
        }

        public static void RaiseItemsRegistered()
        {
            foreach (CustomItem item in Instance._items) Register(item);
            OnItemsRegistered?.Invoke();
        }

        private static void Register(CustomItem item)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            item.Resolve();
            if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            if (item.Recipe != null && !db.m_recipes.Contains(item.Recipe.Recipe)) db.m_recipes.Add(item.Recipe.Recipe);
        }
    }

    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();

        public readonly List<SkillConfig> Skills = new List<SkillConfig>();

        public Skills.SkillType AddSkill(SkillConfig config)
        {
            // Only the config is stored; Jotunn also registers the skill with the game's skills so
            // that it can be raised.
            Skills.Add(config);
            return config.UID;
        }
    }

    public class CustomLocalization
    {
        // Adds the texts to the game's localisation when it speaks that language.
        public void AddTranslation(ref string language, Dictionary<string, string> texts)
        {
            Localization game = Localization.instance;
            // Texts for a language other than the selected one are dropped here, while Jotunn
            // keeps them per language and uses them if the language is switched later.
            if (game == null || game.GetSelectedLanguage() != language) return;
            foreach (KeyValuePair<string, string> text in texts) game.AddWord(text.Key, text.Value);
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // Whether the local player is an admin of the server; the start's host is.
        public bool PlayerIsAdmin { get; set; } = true;

        // How often changed shared settings were sent to the server.
        public int Pushes { get; private set; }

        public static void RaiseConfigurationSynchronized(bool initial, params string[] guids)
        {
            OnConfigurationSynchronized?.Invoke(Instance, new ConfigurationSynchronizationEventArgs
            {
                InitialSynchronization = initial,
                UpdatedPluginGUIDs = new HashSet<string>(guids),
            });
        }

        // The server and this client are one process, so the server takes the changed values as
        // they are and sends them back to every client.
        private void SynchronizeChangedConfig()
        {
            Pushes++;
            var guids = new List<string>();
            foreach (BepInEx.PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values) guids.Add(info.Metadata.GUID);
            RaiseConfigurationSynchronized(false, guids.ToArray());
        }
    }
}
