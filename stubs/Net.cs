// Stand-in for the game's network layer (the game's server is not rebuilt): a byte package,
// routed RPCs that are delivered in this process or over a TCP connection on this machine, the
// peers a server knows with its admin list, and the world's object records (ZDOs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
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

    public byte[] GetArray() { return stream.ToArray(); }

    /// <summary>
    /// A null string is written as an empty one in this stub. The game's ZPackage passes it
    /// straight to BinaryWriter, which throws on null.
    /// </summary>
    public void Write(string value) { writer.Write(value ?? ""); }
    public void Write(int value) { writer.Write(value); }
    public void Write(long value) { writer.Write(value); }
    public void Write(float value) { writer.Write(value); }
    public void Write(double value) { writer.Write(value); }
    public void Write(bool value) { writer.Write(value); }
    public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    public void Write(ZPackage package) { byte[] data = package.GetArray(); writer.Write(data.Length); writer.Write(data); }

    public string ReadString() { return reader.ReadString(); }
    public int ReadInt() { return reader.ReadInt32(); }
    public long ReadLong() { return reader.ReadInt64(); }
    public float ReadSingle() { return reader.ReadSingle(); }
    public double ReadDouble() { return reader.ReadDouble(); }
    public bool ReadBool() { return reader.ReadBoolean(); }
    public Vector3 ReadVector3() { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
    public ZPackage ReadPackage() { return new ZPackage(reader.ReadBytes(reader.ReadInt32())); }

    internal void WriteObject(object value)
    {
        switch (value)
        {
            case string s: Write(s); break;
            case int i: Write(i); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case Vector3 v: Write(v); break;
            case ZPackage p: Write(p); break;
            default: throw new ArgumentException("Can't send a " + value.GetType().Name);
        }
    }

    internal object ReadObject(Type type)
    {
        if (type == typeof(string)) return ReadString();
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("Can't read a " + type.Name);
    }
}

public interface ISocket
{
    string GetHostName();
    void Send(ZPackage package);
    bool IsConnected();
}

// A TCP connection on this machine; frames are a length and the bytes of one package.
public class ZSocket : ISocket
{
    private readonly TcpClient client;
    private readonly NetworkStream stream;
    internal readonly ConcurrentQueue<ZPackage> received = new ConcurrentQueue<ZPackage>();
    internal string hostName = "";
    private volatile bool connected = true;

    public ZSocket(TcpClient client)
    {
        this.client = client;
        client.NoDelay = true;
        stream = client.GetStream();
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    public static ZSocket Connect(string host, int port) { return new ZSocket(new TcpClient(host, port)); }

    public string GetHostName() { return hostName; }
    public bool IsConnected() { return connected; }

    public void Send(ZPackage package)
    {
        byte[] data = package.GetArray();
        lock (stream)
        {
            try { stream.Write(BitConverter.GetBytes(data.Length), 0, 4); stream.Write(data, 0, data.Length); }
            catch (Exception) { connected = false; }
        }
    }

    private void ReadLoop()
    {
        try
        {
            var length = new byte[4];
            while (true)
            {
                ReadExactly(length);
                var data = new byte[BitConverter.ToInt32(length, 0)];
                ReadExactly(data);
                received.Enqueue(new ZPackage(data));
            }
        }
        catch (Exception) { connected = false; }
    }

    private void ReadExactly(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n <= 0) throw new IOException("closed");
            read += n;
        }
    }

    public void Close() { connected = false; client.Close(); }
}

public class ZRpc
{
    private readonly ISocket socket;
    public ZRpc(ISocket socket) { this.socket = socket; }
    public ISocket GetSocket() { return socket; }
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    public string m_playerName = "";
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public long m_worldUID;
    public double m_netTime;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    // Host names (the id a client gives when it connects) of the server's admins.
    public readonly HashSet<string> m_adminList = new HashSet<string>();
    private TcpListener listener;
    private readonly List<ZSocket> waiting = new List<ZSocket>();
    internal ZSocket server;
    public string m_serverHostName = "server";

    private void Awake() { instance = this; }

    public bool IsServer() { return m_isServer; }
    public long GetWorldUID() { return m_worldUID; }
    public double GetTimeSeconds() { return m_netTime; }
    public bool IsAdmin(string hostName) { return m_adminList.Contains(hostName); }
    public ZNetPeer GetPeer(long uid) { return m_peers.Find(p => p.m_uid == uid); }

    // A server listens on this machine; a client connects and says who it is.
    public int Listen(int port)
    {
        // This stub binds to the loopback address only, so only clients on this machine can
        // connect. The game's server also takes clients from other machines.
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Connect(string host, int port, string hostName, string playerName)
    {
        m_isServer = false;
        server = ZSocket.Connect(host, port);
        server.hostName = m_serverHostName;
        var hello = new ZPackage();
        hello.Write(hostName);
        hello.Write(playerName);
        hello.Write(ZRoutedRpc.instance.m_id);
        server.Send(hello);
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        while (listener != null && listener.Pending()) waiting.Add(new ZSocket(listener.AcceptTcpClient()));
        foreach (ZSocket socket in waiting.ToArray())
        {
            if (!socket.received.TryDequeue(out ZPackage hello)) continue;
            waiting.Remove(socket);
            socket.hostName = hello.ReadString();
            var peer = new ZNetPeer { m_playerName = hello.ReadString(), m_uid = hello.ReadLong(), m_rpc = new ZRpc(socket) };
            m_peers.Add(peer);
            var welcome = new ZPackage();
            welcome.Write(ZRoutedRpc.instance.m_id);
            welcome.Write(m_worldUID);
            welcome.Write(WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0);
            welcome.Write(m_netTime);
            socket.Send(welcome);
            Debug.Log("Peer " + peer.m_playerName + " (" + socket.hostName + ") connected");
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            var socket = (ZSocket)peer.m_rpc.GetSocket();
            while (socket.received.TryDequeue(out ZPackage message)) ZRoutedRpc.instance.Receive(message);
            if (!socket.IsConnected() && socket.received.IsEmpty) m_peers.Remove(peer);
        }
        if (server != null)
            while (server.received.TryDequeue(out ZPackage message))
            {
                if (ZRoutedRpc.instance.m_serverId == 0)
                {
                    ZRoutedRpc.instance.m_serverId = message.ReadLong();
                    m_worldUID = message.ReadLong();
                    int seed = message.ReadInt();
                    m_netTime = message.ReadDouble();
                    m_peers.Add(new ZNetPeer { m_uid = ZRoutedRpc.instance.m_serverId, m_rpc = new ZRpc(server), m_playerName = "server" });
                    Connected?.Invoke(seed);
                }
                else ZRoutedRpc.instance.Receive(message);
            }
    }

    // Raised on a client once the server has answered, with the world's seed.
    public event Action<int> Connected;

    public void Shutdown()
    {
        if (listener != null) listener.Stop();
        if (server != null) server.Close();
        foreach (ZNetPeer peer in m_peers) ((ZSocket)peer.m_rpc.GetSocket()).Close();
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    public readonly long m_id;
    internal long m_serverId;
    private readonly bool server;
    private readonly Dictionary<string, Action<long, ZPackage>> handlers = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server, long id)
    {
        this.server = server;
        m_id = id;
        if (server) m_serverId = id;
        instance = this;
    }

    public void Register(string name, Action<long> handler) { handlers[name] = (sender, args) => handler(sender); }
    public void Register<T>(string name, Action<long, T> handler) { handlers[name] = (sender, args) => handler(sender, (T)args.ReadObject(typeof(T))); }

    private long GetServerPeerID() { return m_serverId; }

    public void InvokeRoutedRPC(string methodName, params object[] parameters) { InvokeRoutedRPC(Everybody, methodName, parameters); }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (object p in parameters) args.WriteObject(p);
        var message = new ZPackage();
        message.Write(m_id);
        message.Write(targetPeerID);
        message.Write(methodName);
        message.Write(args);
        Route(m_id, targetPeerID, methodName, message.GetArray(), args);
    }

    internal void Receive(ZPackage message)
    {
        long sender = message.ReadLong(), target = message.ReadLong();
        string method = message.ReadString();
        ZPackage args = message.ReadPackage();
        Route(sender, target, method, message.GetArray(), args);
    }

    // Handled here when meant for this peer or everybody; sent on toward the target otherwise.
    private void Route(long sender, long target, string method, byte[] message, ZPackage args)
    {
        if (target != m_id)
        {
            if (server)
            {
                foreach (ZNetPeer peer in ZNet.instance.m_peers)
                    if (peer.m_uid != sender && (target == Everybody || peer.m_uid == target)) peer.m_rpc.GetSocket().Send(new ZPackage(message));
            }
            else if (sender == m_id && ZNet.instance.server != null) ZNet.instance.server.Send(new ZPackage(message));
        }
        if (target == m_id || target == Everybody)
        {
            Action<long, ZPackage> handler;
            if (handlers.TryGetValue(method, out handler)) handler(sender, new ZPackage(args.GetArray()));
        }
    }
}

public class ZDO
{
    internal long m_id;
    internal int m_prefab;
    internal Vector3 m_position;
    internal long m_owner;
    internal bool m_valid = true;

    public int GetPrefab() { return m_prefab; }
    public Vector3 GetPosition() { return m_position; }
    public bool IsValid() { return m_valid; }
    public long GetOwner() { return m_owner; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }
    public void SetOwner(long uid) { m_owner = uid; }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<long, ZDO> m_objectsByID = new Dictionary<long, ZDO>();
    private readonly long sessionId;
    private long nextId = 1;

    public ZDOMan(long sessionId) { this.sessionId = sessionId; instance = this; }

    public static long GetSessionID() { return instance != null ? instance.sessionId : 0; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_id = nextId++, m_prefab = prefabHash, m_position = position, m_owner = sessionId };
        m_objectsByID[zdo.m_id] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner()) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_id);
        ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null) UnityEngine.Object.Destroy(view.gameObject);
    }

    public IEnumerable<ZDO> All() { return new List<ZDO>(m_objectsByID.Values); }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    internal ZDO zdo;

    public bool IsValid() { return zdo != null && zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && zdo.IsOwner(); }
    public ZDO GetZDO() { return zdo; }
    public void SetZDO(ZDO record) { zdo = record; }
}

// The game's prefabs by name and hash, and the objects standing for the world's records.
public class ZNetScene
{
    public static ZNetScene instance;
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly List<ZNetView> instances = new List<ZNetView>();

    public ZNetScene() { instance = this; }

    public void AddPrefab(GameObject prefab) { m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { GameObject prefab; return m_namedPrefabs.TryGetValue(hash, out prefab) ? prefab : null; }

    // Makes the object for a prefab at a spot, with its record.
    public GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = GetPrefab(prefabName);
        GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
        go.name = prefab.name;
        go.SetActive(true);
        ZNetView view = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
        view.zdo = ZDOMan.instance.CreateNewZDO(position, prefabName.GetStableHashCode());
        instances.Add(view);
        return go;
    }

    public GameObject Restore(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.m_prefab);
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.m_position, Quaternion.identity);
        go.name = prefab.name;
        go.SetActive(true);
        ZNetView view = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
        view.zdo = zdo;
        instances.Add(view);
        return go;
    }

    internal ZNetView FindInstance(ZDO zdo) { return instances.Find(v => v != null && v.zdo == zdo); }
}
