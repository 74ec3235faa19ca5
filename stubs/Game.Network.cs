// Stand-in for the game's network layer (global namespace, as the plug-in uses it): ZDOs and their
// typed values, the ZDO manager, network views, routed RPCs and the scene that keeps one instance
// per ZDO. Plain and single peer: this machine is the server and the only client, so every RPC is
// delivered here at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public static class Utils
{
    /// <summary>The prefab's name: an instance's name less its "(Clone)" suffix.</summary>
    public static string GetPrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf('(');
        return (i >= 0 ? n.Substring(0, i) : n).Trim();
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
}

public class ZDO
{
    public ZDOID m_uid;
    int m_prefab;
    long m_owner;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    T Get<T>(int hash, T def) => ZDOExtraData.Map<T>(m_uid).TryGetValue(hash, out var v) ? v : def;
    void Put<T>(int hash, T value) => ZDOExtraData.Map<T>(m_uid)[hash] = value;
    void Drop<T>(int hash) => ZDOExtraData.Map<T>(m_uid).Remove(hash);

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);

    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);

    public void RemoveFloat(int hash) => Drop<float>(hash);
    public void RemoveVec3(int hash) => Drop<Vector3>(hash);
    public void RemoveQuaternion(int hash) => Drop<Quaternion>(hash);
    public void RemoveInt(int hash) => Drop<int>(hash);
    public void RemoveLong(int hash) => Drop<long>(hash);
    public void RemoveString(int hash) => Drop<string>(hash);
    public void RemoveByteArray(int hash) => Drop<byte[]>(hash);
}

/// <summary>The ZDOs' values, one map per value type and ZDO. Bools are kept as ints.</summary>
public static class ZDOExtraData
{
    static readonly Dictionary<(Type, ZDOID), object> s_maps = new Dictionary<(Type, ZDOID), object>();

    internal static Dictionary<int, T> Map<T>(ZDOID id)
    {
        if (!s_maps.TryGetValue((typeof(T), id), out var m)) s_maps[(typeof(T), id)] = m = new Dictionary<int, T>();
        return (Dictionary<int, T>)m;
    }

    static List<KeyValuePair<int, T>> List<T>(ZDOID id) =>
        s_maps.TryGetValue((typeof(T), id), out var m) && ((Dictionary<int, T>)m).Count > 0 ? ((Dictionary<int, T>)m).ToList() : null;

    public static void GetData(ZDOID id,
        out List<KeyValuePair<int, float>> floats, out List<KeyValuePair<int, Vector3>> vec3s,
        out List<KeyValuePair<int, Quaternion>> quats, out List<KeyValuePair<int, int>> ints,
        out List<KeyValuePair<int, long>> longs, out List<KeyValuePair<int, string>> strings,
        out List<KeyValuePair<int, byte[]>> byteArrays, out List<KeyValuePair<int, ZDOID>> connections)
    {
        floats = List<float>(id); vec3s = List<Vector3>(id); quats = List<Quaternion>(id); ints = List<int>(id);
        longs = List<long>(id); strings = List<string>(id); byteArrays = List<byte[]>(id); connections = List<ZDOID>(id);
    }

    internal static void Release(ZDOID id)
    {
        foreach (var key in s_maps.Keys.Where(k => k.Item2 == id).ToList()) s_maps.Remove(key);
    }
}

public class ZDOMan
{
    static readonly long s_sessionID = 1 + (long)(new System.Random().NextDouble() * 1e15);
    internal static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    static uint s_nextUid;

    public static long GetSessionID() => s_sessionID;

    internal ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, ++s_nextUid) };
        zdo.SetPrefab(prefab);
        zdo.SetOwner(s_sessionID);
        zdo.SetPosition(position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    internal ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var z) ? z : null;
    internal IEnumerable<ZDO> All => m_objectsByID.Values.ToList();

    internal void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        ZDOExtraData.Release(zdo.m_uid);
    }
}

public class ZNet
{
    static readonly DateTime Epoch = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    public static ZNet instance;
    /// <summary>The world's clock: it follows the game's time.</summary>
    public DateTime GetTime() => Epoch.AddSeconds(Time.time);
}

public class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() { m_stream = new MemoryStream(); m_writer = new BinaryWriter(m_stream); }
    public ZPackage(byte[] data) { m_stream = new MemoryStream(data); m_reader = new BinaryReader(m_stream); }

    public void Write(int v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }

    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public long ReadLong() => m_reader.ReadInt64();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}

/// <summary>RPC handlers by name; a call reaches this peer's handler at once.</summary>
public class RpcTable
{
    readonly Dictionary<string, Delegate> m_handlers = new Dictionary<string, Delegate>();
    internal void Add(string name, Delegate d) => m_handlers[name] = d;
    internal void Call(string name, object[] args)
    {
        if (!m_handlers.TryGetValue(name, out var d)) return;
        var all = new object[args.Length + 1];
        all[0] = ZDOMan.GetSessionID();
        Array.Copy(args, 0, all, 1, args.Length);
        try { d.DynamicInvoke(all); }
        catch (System.Reflection.TargetInvocationException e) { GameHost.Print("Error", "RPC " + name + " failed: " + e.InnerException); }
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    readonly RpcTable m_table = new RpcTable();

    public void Register<T>(string name, Action<long, T> f) => m_table.Add(name, f);
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_table.Add(name, f);
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => m_table.Add(name, f);

    /// <summary>Target 0 is everybody; here everybody, and every owner, is this peer.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == 0L || targetPeerID == ZDOMan.GetSessionID()) m_table.Call(methodName, parameters);
    }
}

public class ZNetView : MonoBehaviour
{
    [NonSerialized] ZDO m_zdo;
    [NonSerialized] readonly RpcTable m_table = new RpcTable();

    void Awake()
    {
        if (ZNetScene.instance == null) return;
        m_zdo = ZNetScene.instance.TakeInitZDO()
            ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZDOMan.GetSessionID();
    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;

    public void Register<T>(string name, Action<long, T> f) => m_table.Add(name, f);
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_table.Add(name, f);
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => m_table.Add(name, f);

    /// <summary>Goes to the ZDO's owner, which is this peer.</summary>
    public void InvokeRPC(string method, params object[] args)
    {
        if (IsValid()) m_table.Call(method, args);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    [NonSerialized] readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    [NonSerialized] readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    [NonSerialized] ZDO m_initZDO;

    void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var nv) && nv ? nv.gameObject : null;
    }

    /// <summary>Removes the object and its ZDO, so the world does not bring it back.</summary>
    public void Destroy(GameObject go)
    {
        var nv = go.GetComponent<ZNetView>();
        var zdo = nv != null ? nv.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
            nv.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }

    internal ZDO TakeInitZDO() { var z = m_initZDO; m_initZDO = null; return z; }
    internal void AddInstance(ZDO zdo, ZNetView nv) => m_instances[zdo] = nv;
    internal void RemoveInstance(ZDO zdo, ZNetView nv)
    {
        if (m_instances.TryGetValue(zdo, out var cur) && ReferenceEquals(cur, nv)) m_instances.Remove(zdo);
    }
    internal IEnumerable<ZNetView> Instances => m_instances.Values.Where(v => v).ToList();

    /// <summary>Each frame: the owner's instances write their pose into their ZDOs, and every ZDO
    /// without an instance gets one, from its prefab at its position.</summary>
    void Update()
    {
        foreach (var kv in m_instances.ToList())
            if (kv.Value && kv.Value.IsOwner())
            {
                kv.Key.SetPosition(kv.Value.transform.position);
                kv.Key.SetRotation(kv.Value.transform.rotation);
            }
        foreach (var zdo in ZDOMan.instance.All)
        {
            if (m_instances.ContainsKey(zdo)) continue;
            var prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            m_initZDO = zdo;
            Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            m_initZDO = null;
        }
    }
}
