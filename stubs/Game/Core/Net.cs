// Stand-in for the game's networking (ZNet, peers, RPCs, ZDOs, packages, the networked scene): the game
// can't be had here. Everything runs in this process: the local machine is the server unless a test sets
// m_isServer, an RPC reaches the handler registered under its name here, ZDOs keep their values per key
// and type in memory, and a package is a byte buffer that reads back what was written, in order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 characters: the same value for the same text on every run.
    public static int GetStableHashCode(this string str)
    {
        // These values differ from those of the game's GetStableHashCode, which uses another
        // formula. Hashes made here, including every ZDOVars key, must not be compared with hashes
        // the game computed or saved.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID => m_userID;
    public uint ID => m_id;
    public bool IsNone() => m_userID == 0L && m_id == 0u;
    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => m_userID.GetHashCode() ^ m_id.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => m_userID + ":" + m_id;
}

public partial class ZPackage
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

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }
    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());
}

// The handlers of one RPC table, called with the sender (or the connection) first and the sent values
// after. A package is copied for the receiver, as the wire would, so it reads from its start.
internal static class RpcTable
{
    internal static void Call(Dictionary<int, Delegate> table, string method, object first, object[] parameters)
    {
        if (!table.TryGetValue(method.GetStableHashCode(), out Delegate handler))
        {
            return;
        }
        object[] args = new object[(parameters?.Length ?? 0) + 1];
        args[0] = first;
        for (int i = 1; i < args.Length; i++)
        {
            object value = parameters[i - 1];
            args[i] = value is ZPackage package ? new ZPackage(package.GetArray()) : value;
        }
        handler.DynamicInvoke(args);
    }
}

// One connection's RPC end. In this process the other end is this same table, so an invoked method
// reaches the handler registered here under its name.
public partial class ZRpc
{
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Invoke(string method, params object[] parameters) => RpcTable.Call(m_functions, method, this, parameters);
}

public partial class ZNetPeer
{
    public ZRpc m_rpc = new ZRpc();
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID = ZDOID.None;

    public bool IsReady() => m_uid != 0L;
}

// A routed handler of four values.
public partial class RoutedMethod<T, U, V, B>
{
    public delegate void Method(long sender, T p0, U p1, V p2, B p3);
}

public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; private set; }
    public static long Everybody = 0L;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc() => instance = this;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, RoutedMethod<T, U, V, B>.Method f) => m_functions[name.GetStableHashCode()] = f;

    // Every machine sits in this process, so a call to everybody, to this session or to a connected
    // peer reaches the handler registered here, with this session as the sender; any other target is
    // gone and the call is dropped.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if (targetPeerID == Everybody || targetPeerID == self || ZNet.instance?.GetPeer(targetPeerID) != null)
        {
            RpcTable.Call(m_functions, methodName, self, parameters);
        }
    }

    internal static void Shutdown(ZRoutedRpc rpc)
    {
        if (instance == rpc)
        {
            instance = null;
        }
    }
}

public static partial class ZDOVars
{
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_emote = "emote".GetStableHashCode();
    public static readonly int s_emoteID = "emoteID".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inBed = "inBed".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
}

public partial class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private bool m_valid = true;
    private readonly Dictionary<(Type, int), object> m_values = new Dictionary<(Type, int), object>();

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid)
    {
        if (m_owner != uid)
        {
            SetOwnerInternal(uid);
        }
    }
    public void SetOwnerInternal(long uid) => m_owner = uid;

    // A ZDOID is kept as two values, the user and the id, each under its own key.
    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue((typeof(T), hash), out object value) ? (T)value : defaultValue;
    private void Put<T>(int hash, T value) => m_values[(typeof(T), hash)] = value;

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);
    public void Set(KeyValuePair<int, int> hashes, ZDOID id)
    {
        Set(hashes.Key, id.UserID);
        Set(hashes.Value, (long)id.ID);
    }

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetFloat(string name, out float value) => GetFloat(name.GetStableHashCode(), out value);
    public bool GetFloat(int hash, out float value)
    {
        bool found = m_values.TryGetValue((typeof(float), hash), out object stored);
        value = found ? (float)stored : 0f;
        return found;
    }
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));
    public ZDOID GetZDOID(KeyValuePair<int, int> hashes) => new ZDOID(GetLong(hashes.Key), (uint)GetLong(hashes.Value));
}

public partial class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetOwnerInternal(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null && m_objectsByID.Remove(zdo.m_uid))
        {
            zdo.Invalidate();
        }
    }

    // All the world's ZDOs are in memory here, so one call collects them all and is done.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objectsByID.Values.Where(zdo => zdo.GetPrefab() == hash));
        index = m_objectsByID.Count;
        return true;
    }

    // No other machine holds a copy in this process, so there is nobody to send to.
    public void ForceSendZDO(ZDOID id) { }

    // Applies ZDO data from a peer: a count, then for each its id, prefab, owner and position.
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        // The game's ZDO packet carries more for each ZDO, such as revisions and the stored
        // values. Only these four fields are read here, so an existing ZDO keeps whatever values
        // it already held.
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDOID id = pkg.ReadZDOID();
            int prefab = pkg.ReadInt();
            long owner = pkg.ReadLong();
            Vector3 position = pkg.ReadVector3();
            if (!m_objectsByID.TryGetValue(id, out ZDO zdo))
            {
                zdo = m_objectsByID[id] = new ZDO(id, position);
            }
            zdo.SetPrefab(prefab);
            if (zdo.GetOwner() != owner)
            {
                zdo.SetOwnerInternal(owner);
            }
            zdo.SetPosition(position);
        }
    }

    internal static void Shutdown(ZDOMan man)
    {
        if (instance == man)
        {
            instance = null;
        }
    }
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    // This machine is the server unless a test says otherwise.
    public bool m_isServer = true;
    public bool m_dedicated;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private long m_worldUID;
    private double m_netTime;
    private bool m_haveStopped;

    private void Awake()
    {
        instance = this;
        // No socket is opened and no world is loaded. The session and world ids are random
        // numbers, new on every run.
        long session = NewUID();
        m_zdoMan = new ZDOMan(session);
        m_routedRpc = new ZRoutedRpc();
        m_worldUID = NewUID();
    }

    private static long NewUID() => new System.Random().NextInt64(1L, long.MaxValue);

    /// <summary>
    /// Network time only adds up each frame's duration. Nothing here ever overwrites it from a
    /// server, as the game does for a client.
    /// </summary>
    private void Update() => m_netTime += Time.deltaTime;

    private void OnDestroy()
    {
        Shutdown();
        ZDOMan.Shutdown(m_zdoMan);
        ZRoutedRpc.Shutdown(m_routedRpc);
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Shutdown()
    {
        m_haveStopped = true;
        m_peers.Clear();
    }

    public bool HaveStopped => m_haveStopped;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public long GetWorldUID() => m_worldUID;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    // A new peer joins the list of connections.
    private void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(peer => peer.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(peer => peer.m_server);
    public int GetNrOfPlayers() => m_peers.Count(peer => peer.IsReady()) + (m_dedicated ? 0 : 1);

    public ZDOID LocalPlayerCharacterID
    {
        get
        {
            ZNetView view = Player.m_localPlayer ? Player.m_localPlayer.GetComponent<ZNetView>() : null;
            return view && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;
        }
    }

    // The characters of everyone in the world: the local player's and each peer's.
    public List<ZDO> GetAllCharacterZDOS()
    {
        List<ZDO> result = new List<ZDO>();
        ZDO local = m_zdoMan.GetZDO(LocalPlayerCharacterID);
        if (local != null)
        {
            result.Add(local);
        }
        foreach (ZNetPeer peer in m_peers)
        {
            ZDO zdo = m_zdoMan.GetZDO(peer.m_characterID);
            if (zdo != null)
            {
                result.Add(zdo);
            }
        }
        return result;
    }
}

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    // A networked object gets its own ZDO when it appears, owned by this session. While drawing a copy
    // that must not join the network (m_forceDisableInit), the view removes itself instead.
    private void Awake()
    {
        if (m_forceDisableInit)
        {
            UnityEngine.Object.Destroy(this);
            return;
        }
        m_zdo = ZDOMan.instance?.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        if (m_zdo != null)
        {
            ZNetScene.instance?.AddInstance(m_zdo, this);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null)
        {
            ZNetScene.instance?.RemoveInstance(m_zdo);
        }
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    // The object's every copy is this one, in this process: the handler registered here runs, with
    // this session as the sender.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid())
        {
            RpcTable.Call(m_functions, method, ZDOMan.GetSessionID(), parameters);
        }
    }

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : 0L, method, parameters);

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // The objects this session owns keep their ZDO where they stand.
    private void LateUpdate()
    {
        // Only positions are kept in step here. The game's scene also creates and removes objects
        // as their ZDOs come into and leave range.
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (pair.Value && pair.Key.IsOwner())
            {
                pair.Key.SetPosition(pair.Value.transform.position);
            }
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view ? view.gameObject : null;
    }

    // Takes the object out of the world: its ZDO goes with it.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            // The ZDO is destroyed whoever owns it. The game destroys it only when this session is
            // the owner.
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}
