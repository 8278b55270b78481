// Stand-in for Valheim (assembly_valheim): the network, its packages and the world file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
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

    /// <summary>
    /// In this stub saves sit below the system temp folder rather than in Valheim's own user save
    /// folder.
    /// </summary>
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
    /// <summary>The connection to this peer.</summary>
    public ZSocket m_socket;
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
        CustomRPC.Transport = (rpc, target, package) => instance?.SendRpc(rpc.Name, target, package.GetArray());
        return zn;
    }

    // ----- The connections: frames of (kind, payload) over each peer's socket -----

    private enum Msg : byte { Join = 1, Welcome, World, Pos, Rpc, Key }

    private TcpListener listener;
    private Vector3 sentPos;

    /// <summary>Server: accepts clients on 127.0.0.1 at the port.</summary>
    public void Listen(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Log($"Listening on 127.0.0.1:{port}.");
    }

    /// <summary>Client: joins the server as the player and takes its synced settings; its clock and keys follow each frame.</summary>
    public void Connect(string host, int port, long playerId, string playerName)
    {
        var server = new ZNetPeer { m_socket = ZSocket.Connect(host, port) };
        server.m_socket.Send(Pack(Msg.Join, w => { w.Write(uid); w.Write(playerId); w.Write(playerName ?? ""); }));
        if (!server.m_socket.TryReceive(out byte[] welcome, 10000)) throw new IOException($"{host}:{port} did not answer.");
        Handle(server, welcome);
        m_peers.Add(server);
        Log($"Connected to {host}:{port} as peer {uid}.");
        SynchronizationManager.RaiseConfigurationSynchronized(true);
    }

    /// <summary>Each frame: takes new connections and every peer's frames; a server sends its clock and keys, a client its player's position.</summary>
    public void UpdateNet()
    {
        while (listener != null && listener.Pending()) m_peers.Add(new ZNetPeer { m_socket = new ZSocket(listener.AcceptTcpClient()) });
        foreach (var peer in m_peers.ToList())
        {
            while (peer.m_socket.TryReceive(out byte[] frame))
            {
                try { Handle(peer, frame); }
                catch (Exception e) when (e is IOException || e is ArgumentException) { Log($"Undecodable frame from peer {peer.m_uid}: {e.Message}"); }
            }
            if (peer.m_socket.IsConnected) continue;
            m_peers.Remove(peer);
            peer.m_socket.Close();
            Log(peer.m_server ? "The server closed the connection." : $"{peer.m_playerName} (peer {peer.m_uid}) left.");
        }
        if (isServer)
        {
            foreach (var peer in m_peers.Where(p => p.m_uid != 0))
                peer.m_socket.Send(Pack(Msg.World, w => { w.Write(netTime); WriteList(w, ZoneSystem.instance?.GetGlobalKeys() ?? new List<string>()); }));
        }
        else if (Player.m_localPlayer != null && GetServerPeer() is ZNetPeer server && !Player.m_localPlayer.transform.position.Equals(sentPos))
        {
            sentPos = Player.m_localPlayer.transform.position;
            server.m_socket.Send(Pack(Msg.Pos, w => { w.Write(sentPos.x); w.Write(sentPos.y); w.Write(sentPos.z); }));
        }
    }

    /// <summary>Client: a global key set here is set by the server, whose keys come back to every client.</summary>
    internal void SendGlobalKey(string name) => GetServerPeer()?.m_socket.Send(Pack(Msg.Key, w => w.Write(name)));

    public void Shutdown()
    {
        listener?.Stop();
        listener = null;
        foreach (var peer in m_peers) peer.m_socket?.Close();
        m_peers.Clear();
    }

    /// <summary>A routed RPC: a client sends everything to the server, which handles what is addressed to it and passes the rest on.</summary>
    private void SendRpc(string name, long target, byte[] data) =>
        (isServer ? GetPeer(target) : GetServerPeer())?.m_socket?.Send(RpcFrame(name, uid, target, data));

    private void Handle(ZNetPeer peer, byte[] frame)
    {
        var r = new BinaryReader(new MemoryStream(frame));
        switch ((Msg)r.ReadByte())
        {
            case Msg.Join when isServer:
                peer.m_uid = r.ReadInt64();
                peer.m_playerID = r.ReadInt64();
                peer.m_playerName = r.ReadString();
                var values = SynchronizationManager.GetAdminOnlyValues();
                peer.m_socket.Send(Pack(Msg.Welcome, w => { w.Write(uid); w.Write(values.Count); foreach (var v in values) WriteList(w, v); }));
                Log($"{peer.m_playerName} (id {peer.m_playerID}) joined as peer {peer.m_uid}.");
                break;
            case Msg.Welcome:
                peer.m_uid = r.ReadInt64();
                peer.m_server = true;
                SynchronizationManager.ApplyAdminOnlyValues(Enumerable.Range(0, r.ReadInt32()).Select(_ => ReadList(r)).ToList());
                break;
            case Msg.World:
                netTime = r.ReadDouble();
                ZoneSystem.instance?.ResetGlobalKeys(ReadList(r));
                break;
            case Msg.Pos when isServer:
                peer.m_refPos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                break;
            case Msg.Key when isServer:
                ZoneSystem.instance?.SetGlobalKey(r.ReadString());
                break;
            case Msg.Rpc:
                string name = r.ReadString();
                long sender = r.ReadInt64(), target = r.ReadInt64();
                byte[] data = r.ReadBytes(r.ReadInt32());
                if (isServer && peer.m_uid == 0) break;
                if (isServer) sender = peer.m_uid;
                if (isServer && target != uid) GetPeer(target)?.m_socket.Send(RpcFrame(name, sender, target, data));
                else if (NetworkManager.Instance.Rpcs.TryGetValue(name, out var rpc))
                {
                    if (isServer) rpc.ReceiveAsServer(sender, new ZPackage(data));
                    else rpc.ReceiveAsClient(sender, new ZPackage(data));
                }
                break;
        }
    }

    private static byte[] RpcFrame(string name, long sender, long target, byte[] data) =>
        Pack(Msg.Rpc, w => { w.Write(name); w.Write(sender); w.Write(target); w.Write(data.Length); w.Write(data); });

    private static byte[] Pack(Msg kind, Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write((byte)kind);
        write(w);
        w.Flush();
        return stream.ToArray();
    }

    private static void WriteList(BinaryWriter w, IList<string> items)
    {
        w.Write(items.Count);
        foreach (string item in items) w.Write(item);
    }

    private static string[] ReadList(BinaryReader r) => Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadString()).ToArray();

    private static void Log(string text) => new BepInEx.Logging.ManualLogSource("ZNet").LogInfo(text);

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
            // Field values are copied as they stand, so the copy shares reference fields such as a
            // List with its prefab. Unity's Instantiate gives each copy its own serialized lists
            // and arrays.
            for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, f.GetValue(c));
        }
        foreach (var child in source.transform.Children) Clone(child.gameObject, go.transform, offset);
        return go;
    }
}
