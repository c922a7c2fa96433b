/*
 * Stand-in for the game's network layer with one peer in one process: the net itself, the shared
 * object data (ZDO), the network views and their RPCs, the routed RPCs, the packages they carry,
 * the network scene with its prefabs, the synced transform, the key input and the stable hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same on every machine and run.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < text.Length; i += 2)
            {
                a = ((a << 5) + a) ^ text[i];
                if (i + 1 < text.Length) b = ((b << 5) + b) ^ text[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    /// <summary>This peer's id; the server's is ServerPeer, a client's another.</summary>
    public long m_uid;
    public const long ServerPeer = 1;
    public double m_netTime;

    void Awake()
    {
        instance = this;
        m_uid = m_isServer ? ServerPeer : 2;
    }

    void Update() => m_netTime += Time.deltaTime;
    void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() => m_isServer;
    public double GetTimeSeconds() => m_netTime;
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
}

public class ZDO
{
    static uint next;
    public ZDOID m_uid = new() { UserID = ZNet.instance != null ? ZNet.instance.m_uid : 0, ID = ++next };
    public long m_owner;
    readonly Dictionary<(Type, string), object> values = new();

    T Get<T>(string key, T fallback) => values.TryGetValue((typeof(T), key), out object v) ? (T)v : fallback;
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public void Set(string name, int value) => values[(typeof(int), name)] = value;
    public void Set(string name, float value) => values[(typeof(float), name)] = value;
    public void Set(string name, bool value) => values[(typeof(bool), name)] = value;
    public void Set(string name, long value) => values[(typeof(long), name)] = value;
}

/// <summary>Writes and reads values in order.</summary>
public class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public byte[] GetArray() => stream.ToArray();
    public void Write(int value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(double value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public int ReadInt() => reader.ReadInt32();
    public float ReadSingle() => reader.ReadSingle();
    public double ReadDouble() => reader.ReadDouble();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();

    /// <summary>What a receiver gets: the written bytes, read from the start.</summary>
    internal static object[] Carried(object[] args) =>
        args.Select(a => a is ZPackage p ? new ZPackage(p.GetArray()) : a).ToArray();
}

public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0;
    public bool m_persistent;
    [NonSerialized] ZDO m_zdo;
    [NonSerialized] readonly Dictionary<string, Action<long, object[]>> m_functions = new();

    void Awake()
    {
        if (ZNetScene.instance == null || ZNet.instance == null) return;
        m_zdo = new ZDO { m_owner = ZNet.instance.m_uid };
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => this != null && m_zdo != null;
    public bool IsOwner() => IsValid() && ZNet.instance != null && m_zdo.m_owner == ZNet.instance.m_uid;
    public void ClaimOwnership() { if (IsValid() && ZNet.instance != null) m_zdo.m_owner = ZNet.instance.m_uid; }

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, (T)a[0]);

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    /// <summary>Every peer is in this process, so a call reaches this object's handler whatever its target.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (IsValid() && m_functions.TryGetValue(method, out Action<long, object[]> f))
            f(ZNet.instance.m_uid, ZPackage.Carried(parameters));
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0;
    public readonly Dictionary<int, Action<long, object[]>> m_functions = new();
    /// <summary>Every routed call made, as (target, method), for a host to look at.</summary>
    public readonly List<(long target, string method)> m_sent = new();

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1]);

    public long GetServerPeerID() => ZNet.ServerPeer;

    public void InvokeRoutedRPC(string method, params object[] parameters) => InvokeRoutedRPC(Everybody, method, parameters);

    /// <summary>One process holds every peer: the call reaches the handlers here, sent by this peer.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters)
    {
        m_sent.Add((targetPeerID, method));
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Action<long, object[]> f))
            f(ZNet.instance != null ? ZNet.instance.m_uid : 0, ZPackage.Carried(parameters));
    }

    /// <summary>Delivers a call as another peer's would arrive.</summary>
    public void Receive(long sender, string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Action<long, object[]> f)) f(sender, ZPackage.Carried(parameters));
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Where(p => p != null)) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject p) ? p : null;
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition, m_syncRotation, m_syncBodyVelocity;
}

public static class ZInput
{
    /// <summary>The keys the host pressed for this frame.</summary>
    public static readonly HashSet<KeyCode> pressed = new();
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => pressed.Contains(key);
}
