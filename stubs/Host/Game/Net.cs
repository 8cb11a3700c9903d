// Stand-in for the game's networking (ZNet, ZDO, ZDOMan, ZNetView, ZRoutedRpc, ZNetScene) inside one
// process: every object's data lives in a ZDO, and RPCs are delivered by calling the registered
// handlers directly. No sockets, no other machines.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static readonly ZDOID None = new ZDOID(0, 0);
    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>One object's shared data: values by hashed key, its owner and its position.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private long _owner;
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

    public long GetOwner() => _owner;
    public void SetOwner(long owner) { _owner = owner; }
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 p) { _position = p; }
    public void SetRotation(Quaternion r) { _rotation = r; }

    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, bool value) { _values[hash] = value; }
    public void Set(int hash, long value) { _values[hash] = value; }
    public void Set(int hash, float value) { _values[hash] = value; }
    public void Set(int hash, int value, bool okForNotOwner = false) { _values[hash] = value; }

    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => _values.TryGetValue(hash, out object v) && v is bool b ? b : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => _values.TryGetValue(hash, out object v) && v is int i ? i : defaultValue;
    public long GetLong(int hash, long defaultValue = 0) => _values.TryGetValue(hash, out object v) && v is long l ? l : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => _values.TryGetValue(hash, out object v) && v is float f ? f : defaultValue;
}

public static class ZDOVars
{
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
}

public static class StringHashes
{
    /// <summary>A hash that stays the same between runs (string.GetHashCode does not).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public class ZDOMan
{
    public static ZDOMan instance { get; internal set; }
    private readonly Dictionary<ZDOID, ZDO> _zdos = new Dictionary<ZDOID, ZDO>();
    private uint _next;

    public static long GetSessionID() => ZNet.instance != null ? ZNet.instance.SessionId : 0;

    public ZDO GetZDO(ZDOID id) => _zdos.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>A new object's ZDO, owned by the given session (this one by default).</summary>
    public ZDO CreateNewZDO(Vector3 position, long owner = 0)
    {
        long user = owner != 0 ? owner : GetSessionID();
        var zdo = new ZDO { m_uid = new ZDOID(user, ++_next) };
        zdo.SetOwner(user);
        zdo.SetPosition(position);
        _zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    internal void DestroyZDO(ZDO zdo) { if (zdo != null) _zdos.Remove(zdo.m_uid); }
    internal IEnumerable<ZDO> All => _zdos.Values;
}

public class ZNet
{
    public static ZNet instance { get; internal set; }
    internal long SessionId { get; } = 1;

    /// <summary>The ZDOs of every character in the world: players and creatures.</summary>
    public List<ZDO> GetAllCharacterZDOS()
    {
        return ZNetScene.instance == null ? new List<ZDO>()
            : ZNetScene.instance.Instances.Where(v => v != null && v.GetComponent<Character>() != null).Select(v => v.GetZDO()).ToList();
    }
}

/// <summary>An object's network identity: its ZDO and its per-object RPCs.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    /// <summary>Set while an object is made for a ZDO that exists already (another client's).</summary>
    internal static ZDO m_initZDO;
    private ZDO _zdo;
    private Dictionary<string, Delegate> _rpcs;

    protected virtual void Awake()
    {
        _rpcs = new Dictionary<string, Delegate>();
        if (ZDOMan.instance == null) return;
        _zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position);
        m_initZDO = null;
        ZNetScene.instance?.Add(this);
    }

    private void LateUpdate()
    {
        if (IsValid() && IsOwner()) _zdo.SetPosition(transform.position);
    }

    public bool IsValid() => _zdo != null;
    public ZDO GetZDO() => _zdo;
    public bool IsOwner() => _zdo != null && _zdo.GetOwner() == ZDOMan.GetSessionID();

    public void Register(string name, Action<long> handler) { _rpcs[name] = handler; }
    public void Register<T>(string name, Action<long, T> handler) { _rpcs[name] = handler; }
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> handler) { _rpcs[name] = handler; }

    /// <summary>Sends to the owner; every copy of the object is this one here, so its handler runs.</summary>
    public void InvokeRPC(string method, params object[] parameters) { InvokeRPC(Everybody, method, parameters); }

    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (_rpcs == null || !_rpcs.TryGetValue(method, out Delegate handler)) return;
        handler.DynamicInvoke(new object[] { ZDOMan.GetSessionID() }.Concat(parameters).ToArray());
    }

    public void Destroy() { ZNetScene.instance?.Destroy(gameObject); }

    private void OnDestroy()
    {
        ZNetScene.instance?.Remove(this);
        ZDOMan.instance?.DestroyZDO(_zdo);
    }
}

/// <summary>Routed RPCs: a call reaches every handler of that name, here and on each peer.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance { get; internal set; }

    /// <summary>The other clients' RPC tables, in this same process.</summary>
    public static readonly List<ZRoutedRpc> Peers = new List<ZRoutedRpc>();

    public ZRoutedRpc(long sessionId) { SessionId = sessionId; }

    public long SessionId { get; }
    private readonly Dictionary<string, Delegate> _handlers = new Dictionary<string, Delegate>();

    public void Register<T>(string name, Action<long, T> handler) { _handlers[name] = handler; }
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> handler) { _handlers[name] = handler; }

    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
    {
        foreach (ZRoutedRpc rpc in new[] { this }.Concat(Peers))
        {
            if (target != Everybody && target != rpc.SessionId) continue;
            if (rpc._handlers.TryGetValue(method, out Delegate handler))
                handler.DynamicInvoke(new object[] { SessionId }.Concat(parameters).ToArray());
        }
    }
}

/// <summary>The prefabs by name and the live networked objects by ZDO id.</summary>
public class ZNetScene
{
    public static ZNetScene instance { get; internal set; }
    private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
    internal readonly List<ZNetView> Instances = new List<ZNetView>();

    internal void AddPrefab(GameObject prefab) { _prefabs[prefab.name] = prefab; }
    internal void Add(ZNetView view) { Instances.Add(view); }
    internal void Remove(ZNetView view) { Instances.Remove(view); }

    public GameObject GetPrefab(string name) => _prefabs.TryGetValue(name, out GameObject p) ? p : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = Instances.FirstOrDefault(v => v != null && v.IsValid() && v.GetZDO().m_uid == id);
        return view != null ? view.gameObject : null;
    }

    public void Destroy(GameObject go) { UnityEngine.Object.Destroy(go); }

    /// <summary>Makes the local copy of an object that another client created.</summary>
    internal GameObject CreateObject(GameObject prefab, ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
    }
}
