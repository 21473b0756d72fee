// Stand-in for the survival game's network layer: networked objects (ZDOs), their views and the
// scene that owns them, peers, routed calls and packages. One process plays the local peer; a
// remote peer's messages are handed in and read out by the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // Hashes made here differ from the game's own stable hash, which uses another
            // algorithm, so they do not match names hashed by the game.
            uint hash = 2166136261;
            foreach (var c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public readonly record struct Vector2i(int x, int y);

/// <summary>How many zones around a zone count as near, how many more as far, and whether far ones are collected.</summary>
public readonly record struct SimulationDistance(int Near, int Far, bool CollectFar = true);

public readonly record struct ZDOID(long UserID, uint ID);

public static class ZDOVars
{
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}

public class ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
{
    private readonly Dictionary<(Type, int), object> m_values = new();
    public ZDOID m_uid = uid;
    public bool Persistent;
    private long m_owner = owner;
    private Vector3 m_position = position;

    private T Get<T>(int hash, T fallback) => m_values.TryGetValue((typeof(T), hash), out var v) ? (T)v : fallback;
    /// <summary>
    /// Setting a value only stores it here; the game's ZDO also advances its data revision so that
    /// the change reaches other peers.
    /// </summary>
    public void Set(int hash, long value) => m_values[(typeof(long), hash)] = value;
    public void Set(int hash, int value) => m_values[(typeof(int), hash)] = value;
    public void Set(int hash, float value) => m_values[(typeof(float), hash)] = value;
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public long GetLong(int hash, long fallback = 0L) => Get(hash, fallback);
    public long GetLong(string name, long fallback = 0L) => GetLong(name.GetStableHashCode(), fallback);
    public int GetInt(int hash, int fallback = 0) => Get(hash, fallback);
    public int GetInt(string name, int fallback = 0) => GetInt(name.GetStableHashCode(), fallback);
    public float GetFloat(int hash, float fallback = 0f) => Get(hash, fallback);
    public float GetFloat(string name, float fallback = 0f) => GetFloat(name.GetStableHashCode(), fallback);
    public bool GetBool(int hash, bool fallback = false) => GetInt(hash, fallback ? 1 : 0) != 0;
    public bool GetBool(string name, bool fallback = false) => GetBool(name.GetStableHashCode(), fallback);
    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
}

public class ZDOMan(long sessionId)
{
    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objects = new();
    private readonly long m_sessionID = sessionId;
    private uint m_nextId;

    public static long GetSessionID() => instance?.m_sessionID ?? 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, ++m_nextId), prefab, position, m_sessionID);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>Takes in a ZDO saved by an earlier world, keeping its id.</summary>
    public void AddZDO(ZDO zdo)
    {
        m_objects[zdo.m_uid] = zdo;
        if (zdo.m_uid.UserID == m_sessionID) m_nextId = Math.Max(m_nextId, zdo.m_uid.ID);
    }

    public ZDO GetZDO(ZDOID id) => m_objects.GetValueOrDefault(id);
    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo.m_uid);

    public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantObjects)
    {
        foreach (var zdo in m_objects.Values)
        {
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            var steps = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (steps <= area.Near) sectorObjects.Add(zdo);
            else if (area.CollectFar && steps <= area.Near + area.Far) distantObjects.Add(zdo);
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new(m_stream); m_reader = new(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
    public void Write(long value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(ZPackage package) { var data = package.GetArray(); m_writer.Write(data.Length); m_writer.Write(data); }
    public long ReadLong() => m_reader.ReadInt64();
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public ZDOID ReadZDOID() => new(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public ZPackage ReadPackage() => new(m_reader.ReadBytes(m_reader.ReadInt32()));
}

public class ZNetPeer(long uid, bool server = false)
{
    public long m_uid = uid;
    public bool m_server = server;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static readonly int PlayerPrefab = "Player".GetStableHashCode();
    public bool m_isServer = true;
    public double m_netTime;
    public readonly List<ZNetPeer> m_peers = new();

    private void Awake() => instance = this;
    public bool IsServer() => m_isServer;
    public double GetTimeSeconds() => m_netTime;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public long GetServerPeerID() => m_isServer ? ZDOMan.GetSessionID() : GetServerPeer()?.m_uid ?? 0L;

    /// <summary>The ZDOs of every player character in the world.</summary>
    public List<ZDO> GetAllCharacterZDOS() => ZDOMan.instance.m_objects.Values.Where(z => z.GetPrefab() == PlayerPrefab).ToList();

    /// <summary>
    /// Time only counts up locally here; in the game, clients take the network time from the
    /// server.
    /// </summary>
    private void Update() => m_netTime += Time.deltaTime;
}

/// <summary>
/// Routed calls. Arguments are written into a fresh package at every send; a call to this peer runs
/// its handler at once, a call to another peer waits in m_sent for the host to carry.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new();
    public readonly List<(long Target, string Method, ZPackage Data)> m_sent = new();

    public void Register<T>(string name, Action<long, T> handler) =>
        m_functions[name.GetStableHashCode()] = (sender, data) => handler(sender, (T)Read(data, typeof(T)));

    public void InvokeRoutedRPC(string method, params object[] args) => InvokeRoutedRPC(ZNet.instance.GetServerPeerID(), method, args);

    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        var data = Pack(args);
        if (target == ZDOMan.GetSessionID()) HandleRoutedRPC(target, method, data);
        else m_sent.Add((target, method, data));
    }

    /// <summary>Runs the handler for a call that arrived from a peer.</summary>
    public void HandleRoutedRPC(long sender, string method, ZPackage data)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var handler)) handler(sender, new ZPackage(data.GetArray()));
    }

    public static ZPackage Pack(params object[] args)
    {
        var data = new ZPackage();
        foreach (var arg in args)
            if (arg is ZPackage package) data.Write(package);
            else if (arg is ZDOID id) data.Write(id);
            else throw new ArgumentException($"No routed form for {arg?.GetType()}");
        return data;
    }

    private static object Read(ZPackage data, Type type) =>
        type == typeof(ZPackage) ? data.ReadPackage() : type == typeof(ZDOID) ? data.ReadZDOID() : throw new ArgumentException($"No routed form for {type}");
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while the scene recreates an object for a saved ZDO.</summary>
    internal static ZDO s_loading;
    public bool m_persistent;
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = s_loading ?? ZDOMan.instance.CreateNewZDO(transform.position, name.GetStableHashCode());
        if (s_loading == null) m_zdo.Persistent = m_persistent;
        ZNetScene.instance?.m_instances.Add(m_zdo, this);
    }

    /// <summary>
    /// The view copies its position into the ZDO here; in the game a separate ZSyncTransform
    /// component does that, not ZNetView.
    /// </summary>
    private void Update() { if (IsOwner()) m_zdo.SetPosition(transform.position); }
    private void OnDestroy() { if (m_zdo != null) ZNetScene.instance?.m_instances.Remove(m_zdo); }

    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new();

    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p.name.GetStableHashCode() == hash);
    public ZNetView FindInstance(ZDO zdo) => m_instances.GetValueOrDefault(zdo);

    /// <summary>Removes a networked object for good: its ZDO goes with it.</summary>
    public void Destroy(GameObject go)
    {
        var zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Creates the objects of ZDOs that a loaded world brought.</summary>
    internal void CreateObjects()
    {
        foreach (var zdo in ZDOMan.instance.m_objects.Values.ToList())
        {
            var prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.s_loading = zdo;
            try { UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), Quaternion.identity); }
            finally { ZNetView.s_loading = null; }
        }
    }
}
