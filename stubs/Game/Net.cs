// Stand-in for the game's world data objects (ZDO, ZDOID, ZDOMan, ZDOVars, connections) and its stable string hash (global namespace).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the world's networked objects for one session in memory. New ZDOs get this session's id as
/// owner and are stored in one map by ZDOID. Each ZDO keeps its typed values, keyed by the stable
/// string hash, in its own dictionary. Nothing here sends any data to other peers.
/// </summary>
public static class StringExtensionMethods
{
    // Deterministic across runs and processes, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDOExtraData
{
    public enum ConnectionType : byte { None = 0, Portal = 1, SyncTransform = 2, Spawned = 3 }
}

public class ZDOConnection
{
    public ZDOExtraData.ConnectionType m_type;
    public ZDOID m_target = ZDOID.None;

    public ZDOConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        m_type = type;
        m_target = target;
    }
}

// The value keys the plug-in reads and writes on ZDOs.
public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_drops = "drops".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_hairItem = "HairItem".GetStableHashCode();
    public static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_shoulderItemVariant = "ShoulderItemVariant".GetStableHashCode();
}

// One networked object's data: typed values by key hash, position, rotation, owner, prefab and connection.
public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public int m_prefab;
    public long m_owner;
    public uint DataRevision;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public ZDOConnection m_connection;
    // One store per value type, as a key may hold a string and a float at once.
    private readonly Dictionary<(int, Type), object> m_values = new Dictionary<(int, Type), object>();

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue((hash, typeof(T)), out object v) && v is T t ? t : defaultValue;

    private void Put<T>(int hash, T value)
    {
        if (m_values.TryGetValue((hash, typeof(T)), out object old) && Equals(old, value)) return;
        m_values[(hash, typeof(T))] = value;
        DataRevision++;
    }

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(int hash, ZDOID value) => Put(hash, value);

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { m_position = pos; DataRevision++; }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; DataRevision++; }
    public int GetPrefab() => m_prefab;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) { m_owner = uid; DataRevision++; }
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetLocal() => SetOwner(ZDOMan.GetSessionID());
    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public ZDOConnection GetConnection() => m_connection;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connection != null && m_connection.m_type == type ? m_connection.m_target : ZDOID.None;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        m_connection = type == ZDOExtraData.ConnectionType.None || target.IsNone() ? null : new ZDOConnection(type, target);
        DataRevision++;
    }

    public override string ToString() => "ZDO " + m_uid;
}

// Keeps every ZDO of the one session; this process is both server and client.
public class ZDOMan
{
    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly List<ZDOID> m_forceSent = new List<ZDOID>();
    public readonly List<ZDOID> m_destroyed = new List<ZDOID>();
    private uint m_nextUid = 1;

    public ZDOMan() { instance = this; }

    public static long GetSessionID() => ZNet.GetUID();

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(GetSessionID(), m_nextUid++);
        var zdo = new ZDO { m_uid = id, m_position = position, m_prefab = prefabHash, m_owner = GetSessionID() };
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        // In this stub a destroyed ZDO is only removed from the map and its id added to
        // m_destroyed, while the game's ZDOMan also passes the destruction on to the other peers.
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        m_destroyed.Add(zdo.m_uid);
    }

    // Nothing leaves the process; the request is recorded.
    public void ForceSendZDO(ZDOID id) => m_forceSent.Add(id);

    public List<ZDO> GetPortalList()
    {
        var list = new List<ZDO>();
        var hashes = Game.instance != null ? Game.instance.PortalPrefabHash : null;
        if (hashes == null) return list;
        foreach (var zdo in m_objectsByID.Values)
            if (hashes.Contains(zdo.m_prefab)) list.Add(zdo);
        return list;
    }
}
