// Stand-in for Valheim (assembly_valheim): the network, its packages and the world file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public void Write(int data) => writer.Write(data);
    public void Write(string data) => writer.Write(data);
    public int ReadInt() => reader.ReadInt32();
    public string ReadString() => reader.ReadString();
    public byte[] GetArray() => stream.ToArray();
}

public class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud, Legacy, Unknown }
}

public class World
{
    /// <summary>The host's data folder; worlds keep their files below it.</summary>
    public static string DataFolder = Path.Combine(Path.GetTempPath(), "valheim-standin");

    public string m_name;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World(string name) { m_name = name; }

    public string GetSaveDirectory(FileHelpers.FileSource source) =>
        Path.Combine(DataFolder, "worlds_" + source.ToString().ToLowerInvariant());
}

public class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public string m_playerName;
    public Vector3 m_refPos;
    public bool m_server;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static Action WorldSaveStarted;

    private World world;
    private long worldUid;
    private bool isServer, isDedicated;
    private long uid;
    private double netTime;

    /// <summary>Connected peers (on a client: the server).</summary>
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    /// <summary>Host: starts a world session; the world's save directory is created as the game does.</summary>
    public static ZNet Start(World world, long worldUid, bool isServer, bool isDedicated, long uid)
    {
        var zn = new GameObject("_NetScene").AddComponent<ZNet>();
        zn.world = world;
        zn.worldUid = worldUid;
        zn.isServer = isServer;
        zn.isDedicated = isDedicated;
        zn.uid = uid;
        new ZDOMan(uid);
        if (world != null) Directory.CreateDirectory(world.GetSaveDirectory(world.m_fileSource));
        instance = zn;
        return zn;
    }

    /// <summary>Host: the game saves the world.</summary>
    public void Save() => WorldSaveStarted?.Invoke();

    /// <summary>The world clock, in game seconds.</summary>
    public double GetTimeSeconds() => netTime;
    public void SetNetTime(double seconds) => netTime = seconds;

    public bool IsServer() => isServer;
    public bool IsDedicated() => isDedicated;
    public long GetUID() => uid;
    public World GetWorld() => world;
    public string GetWorldName() => world?.m_name;
    public long GetWorldUID() => worldUid;
    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetServerPeer() => isServer ? null : m_peers.Find(p => p.m_server);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
}

public struct ZDOID
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    internal long m_owner;
    internal ZNetView m_view;
}

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }

    private readonly long sessionID;
    private uint nextID;
    private readonly Dictionary<ZDOID, ZDO> zdos = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        this.sessionID = sessionID;
        instance = this;
    }

    internal ZDO CreateNewZDO(ZNetView view)
    {
        var zdo = new ZDO { m_uid = new ZDOID(sessionID, ++nextID), m_owner = sessionID, m_view = view };
        zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    internal bool IsOwner(ZDO zdo) => zdo.m_owner == sessionID;

    /// <summary>The live object's ZDO; null once its object is destroyed.</summary>
    public ZDO GetZDO(ZDOID id)
    {
        if (!zdos.TryGetValue(id, out var zdo)) return null;
        if (zdo.m_view != null) return zdo;
        zdos.Remove(id);
        return null;
    }
}

/// <summary>An object's link to its ZDO, made when the object wakes in a running world.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = ZDOMan.instance?.CreateNewZDO(this);

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
    public bool IsOwner() => IsValid() && ZDOMan.instance.IsOwner(m_zdo);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);

    /// <summary>A copy of the prefab (its components' fields and children) at the position, woken up.</summary>
    public static GameObject Instantiate(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        var go = Clone(prefab, null, position - prefab.transform.position);
        go.transform.rotation = rotation;
        SendAwake(go);
        return go;
    }

    /// <summary>Sends Unity's Awake to every component of the object and its children.</summary>
    public static void SendAwake(GameObject go)
    {
        foreach (var c in go.GetComponentsInChildren<Component>(true))
            c.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(c, null);
    }

    private static GameObject Clone(GameObject source, Transform parent, Vector3 offset)
    {
        var go = new GameObject(parent == null ? source.name + "(Clone)" : source.name);
        go.transform.position = source.transform.position + offset;
        go.transform.rotation = source.transform.rotation;
        if (parent != null)
        {
            go.transform.SetParent(parent);
            go.SetActive(source.activeSelf);
        }
        foreach (var c in source.Components.Where(c => !(c is Transform)))
        {
            var copy = go.AddComponent(c.GetType());
            for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, f.GetValue(c));
        }
        foreach (var child in source.transform.Children) Clone(child.gameObject, go.transform, offset);
        return go;
    }
}
