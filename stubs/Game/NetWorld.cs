// Stand-in for the game's session and world state (Game, ZoneSystem, GlobalKeys, EnvMan, RandEventSystem, AudioMan, ZSFX), its Localization and Utils (global namespace).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

// The running game: the player's profile, world modifiers and the respawn cycle.
public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static bool m_noMap;
    public static float m_foodRate = 1f;
    public static float m_resourceRate = 1f;
    public GameObject m_playerPrefab;
    public PlayerProfile m_playerProfile;
    public List<int> PortalPrefabHash = new List<int>();
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    public float m_respawnLoadDuration = 8f;
    public float m_respawnWait;
    public bool m_respawnAfterDeath;
    public bool m_requestRespawn;
    public bool m_shuttingDown;
    public Vector3 m_spawnPoint;

    public void Awake()
    {
        instance = this;
        foreach (string name in new[] { "portal_wood", "portal_stone", "portal" }) PortalPrefabHash.Add(name.GetStableHashCode());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        if (!m_requestRespawn || !FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, Time.deltaTime)) return;
        m_requestRespawn = false;
        m_respawnAfterDeath = false;
        SpawnPlayer(point);
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // The player is made from its prefab and given the profile's saved data.
    public GameObject SpawnPlayer(Vector3 spawnPoint)
    {
        if (m_playerPrefab == null) return null;
        GameObject player = UnityEngine.Object.Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        m_playerProfile?.LoadPlayerData(player.GetComponent<Player>());
        return player;
    }

    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_respawnAfterDeath = afterDeath;
        Invoke("_RequestRespawn", delay);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _RequestRespawn()
    {
        // The dead player lies until the respawn is asked for: then it is saved and goes.
        if (Player.m_localPlayer != null)
        {
            m_playerProfile?.SavePlayerData(Player.m_localPlayer);
            ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
        }
        m_respawnWait = 0f;
        m_requestRespawn = true;
    }

    // The point is ready once the respawn wait has passed the load duration.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        m_respawnWait += dt;
        usedLogoutPoint = false;
        point = m_spawnPoint;
        return m_respawnWait > m_respawnLoadDuration && ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(point);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
    }

    public int ScaleDrops(ItemDrop.ItemData item, int amount) => amount <= 0 ? amount : Math.Max(1, (int)Math.Round(amount * m_resourceRate));

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float value);
        m_playerStats[stat] = value + amount;
    }
}

public enum GlobalKeys
{
    PlayerDamage, EnemyDamage, WorldLevel, EventRate, ResourceRate, StaminaRate, MoveStaminaRate, StaminaRegenRate, SkillGainRate,
    SkillReductionRate, EnemySpeedSize, EnemyLevelUpRate, PlayerEvents, Fire, DeathKeepEquip, DeathDeleteItems, DeathDeleteUnequipped,
    DeathSkillsReset, NoBuildCost, NoCraftCost, AllPiecesUnlocked, NoWorkbench, AllRecipesUnlocked, WorldLevelLockedTools, PassiveMobs,
    NoMap, NoPortals, NoBossPortals, DungeonBuild, TeleportAll, Preset, NonServerOption, defeated_bonemass, defeated_gdking,
    defeated_goblinking, defeated_dragon, defeated_eikthyr, defeated_queen, defeated_fader, KilledTroll, killed_surtling, KilledBat,
    activeBosses, Count
}

// The world's global keys (lower-case names, some with a value) and the ground.
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    public float m_groundHeight;

    public void Awake() { instance = this; }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeysValues.ContainsKey(key.ToString().ToLowerInvariant());

    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        if (!m_globalKeysValues.TryGetValue(key.ToString().ToLowerInvariant(), out string text)) return false;
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        return true;
    }

    public bool GetGlobalKey(string name) => m_globalKeysValues.ContainsKey(name.ToLowerInvariant().Split(' ')[0]);

    public void SetGlobalKey(GlobalKeys key, float value) =>
        SetGlobalKey(key.ToString() + " " + value.ToString(CultureInfo.InvariantCulture));

    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());

    // "name value": the name is kept in lower case with its value.
    public void SetGlobalKey(string name)
    {
        string[] parts = name.ToLowerInvariant().Split(new[] { ' ' }, 2);
        m_globalKeys.Add(parts[0]);
        m_globalKeysValues[parts[0]] = parts.Length > 1 ? parts[1] : "";
    }

    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());

    public void RemoveGlobalKey(string name)
    {
        string key = name.ToLowerInvariant().Split(' ')[0];
        m_globalKeys.Remove(key);
        m_globalKeysValues.Remove(key);
    }

    // A flat ground at m_groundHeight.
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = m_groundHeight;
        return true;
    }

    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}

// Day and night from the session's time, and the weather's cold.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public Light m_dirLight;
    public bool m_cold;
    public bool m_freezing;

    public void Awake() { instance = this; }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private double Seconds => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    public float GetDayFraction() => (float)(Seconds % m_dayLengthSec / m_dayLengthSec);
    public int GetDay() => GetDay(Seconds);
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public static bool IsCold() => instance != null && (instance.m_cold || instance.m_freezing);
    public static bool IsFreezing() => instance != null && instance.m_freezing;
}

public class RandomEvent
{
    public string m_name = "";
    public bool m_active;
    public float m_time;
    public float m_duration = 60f;
    public Vector3 m_pos;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public RandomEvent m_forcedEvent;

    public void Awake() { instance = this; }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public RandomEvent GetBossEvent() => m_forcedEvent;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixerGroup m_guiMixer;

    public void Awake() { instance = this; }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

// A sound effect component: whether it played.
public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public int m_played;

    public void Play() => m_played++;
}

// Remembered answers of Localization.Localize, until evicted.
public class LRUCache<T>
{
    private readonly Dictionary<string, T> m_items = new Dictionary<string, T>();
    private readonly int m_capacity;

    public LRUCache(int capacity) { m_capacity = capacity; }
    public bool TryGetValue(string key, out T value) => m_items.TryGetValue(key, out value);

    public void Put(string key, T value)
    {
        // When the cache is full it drops every entry at once, not only the least recently used
        // one.
        if (m_items.Count >= m_capacity) m_items.Clear();
        m_items[key] = value;
    }

    public void EvictAll() => m_items.Clear();
}

// The game's texts: "$token"s in a text are replaced from the table of the selected language.
public class Localization
{
    private static Localization m_instance;
    private static readonly Regex m_wordRegex = new Regex(@"\$\w+(\.\w+)*");
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public LRUCache<string> m_cache = new LRUCache<string>(500);
    public string m_language = "English";

    public static Localization instance => m_instance ??= new Localization();

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        m_language = language;
        m_cache.EvictAll();
    }

    public void AddWord(string key, string text)
    {
        m_translations[key.TrimStart('$')] = text;
        m_cache.EvictAll();
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        if (m_cache.TryGetValue(text, out string done)) return done;
        string result = m_wordRegex.Replace(text, m => Translate(m.Value.Substring(1)));
        m_cache.Put(text, result);
        return result;
    }

    // A word with no text is shown in brackets, as the game shows a missing key.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Translate(string word) => m_translations.TryGetValue(word, out string text) ? text : "[" + word + "]";
}

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    // "Wood(Clone)" and "Wood (1)" both give "Wood".
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    // The camera tagged MainCamera, as Unity's Camera.main finds it.
    public static Camera GetMainCamera()
    {
        GameObject go = GameObject.FindWithTag("MainCamera");
        return go != null ? go.GetComponent<Camera>() : null;
    }

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        var pending = new List<Transform> { aParent };
        while (pending.Count > 0)
        {
            int at = searchType == IterativeSearchType.DepthFirst ? pending.Count - 1 : 0;
            Transform t = pending[at];
            pending.RemoveAt(at);
            if (t != aParent && t.name == aName) return t;
            var children = new List<Transform>();
            for (int i = 0; i < t.childCount; i++) children.Add(t.GetChild(i));
            if (searchType == IterativeSearchType.DepthFirst) children.Reverse();
            pending.AddRange(children);
        }
        return null;
    }
}

namespace Splatform
{
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        public bool IsValid => !string.IsNullOrEmpty(m_userID);
        public bool Equals(PlatformUserID other) => m_platform == other.m_platform && m_userID == other.m_userID;
        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
        public override int GetHashCode() => (m_platform ?? "").GetHashCode() ^ (m_userID ?? "").GetHashCode();
        public override string ToString() => m_platform + "_" + m_userID;
    }
}
