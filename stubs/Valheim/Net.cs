// A stand-in for the game's network objects with one peer and no network: the scene's prefabs, objects'
// ZDOs, their RPCs and the routed RPCs. A call to this peer runs at once; messages for other peers are kept.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The same number for the same text, on every machine and every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        // This hash is not the game's own, so a hash the game saved will not match one made here;
        // within the stub, the same text always gives the same number.
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new();
    public List<GameObject> m_nonNetViewPrefabs = new();
    private Dictionary<int, GameObject> m_namedPrefabs = new();
    private Dictionary<ZDO, ZNetView> m_instances = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
}

public class ZDO
{
    private readonly Dictionary<string, string> _strings = new();
    private readonly Dictionary<string, int> _ints = new();
    private int _prefab;
    private long _owner;

    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) => _prefab = prefab;
    public long GetOwner() => _owner;
    public void SetOwner(long uid) => _owner = uid;
    public string GetString(string name, string defaultValue = "") => _strings.TryGetValue(name, out string v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => _ints.TryGetValue(name, out int v) ? v : defaultValue;
    public void Set(string name, string value) => _strings[name] = value;
    public void Set(string name, int value) => _ints[name] = value;
    public void Set(string name, bool value) => _ints[name] = value ? 1 : 0;
    public bool GetBool(string name, bool defaultValue = false) => _ints.TryGetValue(name, out int v) ? v != 0 : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;

    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new();

    /// <summary>
    /// Every view here gets a new ZDO owned by this peer, where the game can hand a view one loaded
    /// from the world or owned by another peer.
    /// </summary>
    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = new ZDO();
        m_zdo.SetPrefab(Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetOwner(ZNet.GetUID());
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.GetUID();

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>To the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (targetID == ZNet.GetUID() || targetID == ZRoutedRpc.Everybody) Handle(ZNet.GetUID(), method, parameters);
        if (targetID != ZNet.GetUID()) ZRoutedRpc.instance?.Keep(targetID, method, parameters);
    }

    internal void Handle(long sender, string method, object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var f)) f(sender, parameters);
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly Dictionary<int, Action<long, object[]>> m_functions = new();

    /// <summary>What was sent to other peers: there is no network to carry it.</summary>
    public readonly List<(long target, string method, object[] parameters)> Sent = new();

    /// <summary>
    /// The server flag is ignored in this stub, while the game's routed RPC keeps it.
    /// </summary>
    public ZRoutedRpc(bool server) { instance = this; }

    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name.GetStableHashCode(), (s, a) => f(s, (T)a[0]));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == ZNet.GetUID() || targetPeerID == Everybody) Receive(ZNet.GetUID(), methodName, parameters);
        if (targetPeerID != ZNet.GetUID()) Keep(targetPeerID, methodName, parameters);
    }

    /// <summary>The stand-in's own: a message arriving at this peer from <paramref name="sender"/>.</summary>
    public void Receive(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) f(sender, parameters);
    }

    internal void Keep(long target, string method, object[] parameters) => Sent.Add((target, method, parameters));
}

public class ZNetPeer
{
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long _uid = 1;

    public bool m_isServer = true;
    private readonly List<ZNetPeer> m_peers = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Always 1 in this stub, while the game gives each session its own id.
    /// </summary>
    public static long GetUID() => _uid;

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;
}
