// Stand-in for the game's network session (ZNet, peers, ZNetView, ZRoutedRpc, ZPackage, ZNetScene): one process is server and client, RPCs are delivered at once (global namespace).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Runs the session in one process that is both the server and the only client. ZNet creates the
/// ZDOMan and ZRoutedRpc on Awake. ZNetView gives each spawned or loaded object a ZDO and registers
/// it with ZNetScene. RPCs pass through RpcHandlers, which runs the handler at once with this
/// session's id as sender and hands each ZPackage argument over as a fresh copy.
/// </summary>
public interface ISocket
{
    string GetHostName();
    bool IsConnected();
}

public class World
{
    public string m_name = "World";
    public long m_uid = 1337L;
}

public class ZNetPeer
{
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_server;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L && m_socket != null && m_socket.IsConnected();
}

// The session: this process is the server and its own client; there are no remote peers.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static long m_sessionID = 4200001L;
    public static bool m_isServer = true;
    public World m_world = new World();
    public double m_netTime = 2040.0;
    public Vector3 m_referencePosition;
    public ZDOID m_characterID = ZDOID.None;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<string> m_adminList = new List<string>();
    public ZDOMan m_zdoMan;
    public ZRoutedRpc m_routedRpc;

    private void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan();
        m_routedRpc = new ZRoutedRpc(m_isServer);
    }

    private void Update() { m_netTime += Time.deltaTime; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
    }

    public static long GetUID() => m_sessionID;
    public bool IsServer() => m_isServer;
    /// <summary>
    /// Always false in this stub, whereas the game reports whether the process runs as a dedicated
    /// server.
    /// </summary>
    public bool IsDedicated() => false;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => IsServer() ? null : m_peers.Find(p => p.m_server);
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
}

// RPC handlers by method name; calls are made with the caller's session id as sender.
public class RpcHandlers
{
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = f;
    public void Remove(string name) => m_functions.Remove(name.GetStableHashCode());
    public bool Has(string name) => m_functions.ContainsKey(name.GetStableHashCode());

    public bool Invoke(long sender, string name, object[] parameters)
    {
        if (!m_functions.TryGetValue(name.GetStableHashCode(), out Delegate f)) return false;
        var types = f.GetType().GetMethod("Invoke").GetParameters();
        var args = new object[types.Length];
        args[0] = sender;
        for (int i = 1; i < args.Length; i++)
        {
            object a = parameters != null && i - 1 < parameters.Length ? parameters[i - 1] : null;
            Type t = types[i].ParameterType;
            // A package arrives as a fresh copy read from its start, as it would over the wire.
            if (a is ZPackage pkg) a = new ZPackage(pkg.GetArray());
            else if (a != null && !t.IsInstanceOfType(a)) a = t.IsEnum ? Enum.ToObject(t, a) : Convert.ChangeType(a, t);
            args[i] = a;
        }
        try { f.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
        return true;
    }
}

// Routed RPCs: every target is this process (the server and the only client).
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public readonly bool m_server;
    public readonly RpcHandlers m_functions = new RpcHandlers();
    public readonly List<string> m_sent = new List<string>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions.Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions.Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions.Add(name, f);
    public void Unregister(string name) => m_functions.Remove(name);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    /// <summary>
    /// In this stub a call aimed at any peer id other than Everybody or this session runs no
    /// handler and only leaves its name in m_sent, while the game would send it to that peer.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        m_sent.Add(methodName);
        if (targetPeerID == Everybody || targetPeerID == ZNet.GetUID())
            m_functions.Invoke(ZNet.GetUID(), methodName, parameters);
    }
}

// The link between a scene object and its ZDO, with the object's own RPCs.
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public static ZDO m_initZDO;
    public bool m_persistent;
    public bool m_distant;
    public ZDO m_zdo;
    public RpcHandlers m_functions = new RpcHandlers();

    private void Awake()
    {
        // A copy made by Instantiate starts with no ZDO and no handlers of its own yet.
        m_zdo = null;
        m_functions = new RpcHandlers();
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        // An object loaded from the world takes the ZDO it was made for (ZNetScene.CreateObject).
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        m_initZDO = null;
        m_zdo.Persistent = m_persistent;
        m_zdo.Distant = m_distant;
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public string GetPrefabName() => Utils.GetPrefabName(gameObject.name);
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions.Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions.Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions.Add(name, f);
    public void Unregister(string name) => m_functions.Remove(name);

    // Every receiver is in this process: the handler registered here runs at once.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        if (targetID == Everybody || targetID == ZNet.GetUID()) m_functions.Invoke(ZNet.GetUID(), method, parameters);
    }

    /// <summary>
    /// The game sends this form of the call to the ZDO's owner, but here the local handler runs no
    /// matter who owns the ZDO.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) m_functions.Invoke(ZNet.GetUID(), method, parameters);
    }
}

// A byte buffer written and read in one stream, as the game sends data over the wire.
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public ZPackage(string base64String) : this(string.IsNullOrEmpty(base64String) ? Array.Empty<byte>() : Convert.FromBase64String(base64String)) { }

    public void Clear() { m_writer.Flush(); m_stream.SetLength(0); m_stream.Position = 0; }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());

    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(byte data) => m_writer.Write(data);
    public void Write(sbyte data) => m_writer.Write(data);
    public void Write(char data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }

    // A count below 128 takes one byte; larger ones two, with the high bit set in the first.
    public void WriteNumItems(int numItems)
    {
        if (numItems < 128) m_writer.Write((byte)numItems);
        else
        {
            m_writer.Write((byte)(0x80 | (numItems & 0x7F)));
            m_writer.Write((byte)(numItems >> 7));
        }
    }

    public int ReadNumItems()
    {
        int first = m_reader.ReadByte();
        return (first & 0x80) == 0 ? first : (first & 0x7F) | (m_reader.ReadByte() << 7);
    }

    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public byte[] ReadByteArray(int num)
    {
        var bytes = m_reader.ReadBytes(num);
        if (bytes.Length != num) throw new EndOfStreamException();
        return bytes;
    }
    public byte ReadByte() => m_reader.ReadByte();
    public sbyte ReadSByte() => m_reader.ReadSByte();
    public char ReadChar() => m_reader.ReadChar();
    public bool ReadBool() => m_reader.ReadBoolean();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}

// The scene's prefab registry (by name and stable hash) and the live objects of the ZDOs.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        // Prefabs added to the lists after Awake are found by name and remembered.
        foreach (GameObject p in m_prefabs)
            if (p != null && p.name.GetStableHashCode() == hash) return m_namedPrefabs[hash] = p;
        return null;
    }

    /// <summary>
    /// Always true in this stub, while the game reports whether the area around the point has
    /// loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;
    public void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    // Loads a stored object, as when the player comes back to its area: its prefab, taking the ZDO.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        try { return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
    }

    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;

    // Removes the object and, when this session owns it, its ZDO from the world.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}
