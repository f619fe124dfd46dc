// Stand-in for the game's own network and world-data classes (Valheim's assembly is not available here): ZNet, ZNetPeer, ISocket, ZRpc, ZPackage, ZDOID, ZDO, ZDOVars, ZDOMan, ZNetScene, ZNetView.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process and run (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str ?? string.Empty) { hash ^= c; hash *= 16777619u; }
            return (int)hash;
        }
    }
}

/// <summary>Measures the time between two calls from the host-driven Time.unscaledTime.</summary>
internal struct GameFrameClock
{
    private float m_last; private bool m_started;
    public float Tick()
    {
        float now = Time.unscaledTime;
        float dt = m_started ? Mathf.Max(0f, now - m_last) : 0f;
        m_last = now; m_started = true;
        return dt;
    }
}

/// <summary>A binary package: writes append at the position, reads advance it, SetPos rewinds.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        if (data != null) m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? string.Empty);
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(byte[] array) { array = array ?? Array.Empty<byte>(); m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage package) => Write(package == null ? Array.Empty<byte>() : package.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() { float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(); return new Vector3(x, y, z); }
    public ZDOID ReadZDOID() { long user = m_reader.ReadInt64(); uint id = m_reader.ReadUInt32(); return new ZDOID(user, id); }
    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        if (length < 0 || length > m_stream.Length - m_stream.Position) throw new EndOfStreamException("Byte array length out of range");
        return m_reader.ReadBytes(length);
    }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    /// <summary>The package's length in bytes.</summary>
    public int Size() => (int)m_stream.Length;
    public void SetPos(int pos) => m_stream.Position = pos;
    public byte[] GetArray() => m_stream.ToArray();
    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }
}

/// <summary>A connection end: a transport that carries whole packages to the other end.</summary>
public interface ISocket
{
    bool IsConnected();
    /// <summary>The remote end's identity (what the admin and ban lists hold).</summary>
    string GetHostName();
    void Send(ZPackage pkg);
    /// <summary>The next package that arrived, or null.</summary>
    ZPackage Recv();
    void Close();
}

/// <summary>Stand-in only: an in-process pair of connected socket ends (thread-safe queues).</summary>
public sealed class ZLinkedSocket : ISocket
{
    private sealed class Link { public volatile bool Open = true; }
    private readonly Link m_link;
    private readonly string m_remoteHostName;
    private readonly ConcurrentQueue<byte[]> m_inbox = new ConcurrentQueue<byte[]>();
    private ZLinkedSocket m_other;

    private ZLinkedSocket(Link link, string remoteHostName) { m_link = link; m_remoteHostName = remoteHostName ?? string.Empty; }

    /// <summary>Two connected ends; a.GetHostName() is hostNameOfB and b.GetHostName() is hostNameOfA.</summary>
    public static void CreatePair(string hostNameOfA, string hostNameOfB, out ZLinkedSocket a, out ZLinkedSocket b)
    {
        var link = new Link();
        a = new ZLinkedSocket(link, hostNameOfB);
        b = new ZLinkedSocket(link, hostNameOfA);
        a.m_other = b; b.m_other = a;
    }

    public bool IsConnected() => m_link.Open;
    public string GetHostName() => m_remoteHostName;
    public void Send(ZPackage pkg) { if (m_link.Open && pkg != null) m_other.m_inbox.Enqueue(pkg.GetArray()); }
    public ZPackage Recv() => m_inbox.TryDequeue(out byte[] data) ? new ZPackage(data) : null;
    public void Close() => m_link.Open = false;
}

/// <summary>
/// Stand-in only: a TCP connection end on 127.0.0.1. Each package goes as one frame (int length,
/// then the bytes). Each end first sends its own name as a frame, which the other end's
/// GetHostName() then returns (the identity the admin and ban lists hold). A reader thread queues
/// arrived frames; Recv() is polled on the main thread.
/// </summary>
public sealed class ZTcpSocket : ISocket
{
    private readonly System.Net.Sockets.TcpClient m_client;
    private readonly System.Net.Sockets.NetworkStream m_stream;
    private readonly ConcurrentQueue<byte[]> m_inbox = new ConcurrentQueue<byte[]>();
    private readonly object m_sendLock = new object();
    private volatile bool m_open = true;
    private volatile string m_remoteHostName;

    public ZTcpSocket(System.Net.Sockets.TcpClient client, string localName)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        SendFrame(Encoding.UTF8.GetBytes(localName ?? string.Empty));
        new System.Threading.Thread(ReadLoop) { IsBackground = true, Name = "ZTcpSocket" }.Start();
    }

    /// <summary>Connects to 127.0.0.1:port.</summary>
    public static ZTcpSocket Connect(int port, string localName) =>
        new ZTcpSocket(new System.Net.Sockets.TcpClient("127.0.0.1", port), localName);

    /// <summary>True once the other end's name has arrived.</summary>
    public bool HasHostName => m_remoteHostName != null;
    /// <summary>Connected while open or while arrived frames wait to be received.</summary>
    public bool IsConnected() => m_open || !m_inbox.IsEmpty;
    public string GetHostName() => m_remoteHostName ?? string.Empty;
    public void Send(ZPackage pkg) { if (m_open && pkg != null) SendFrame(pkg.GetArray()); }
    public ZPackage Recv() => m_inbox.TryDequeue(out byte[] data) ? new ZPackage(data) : null;

    public void Close()
    {
        if (!m_open) return;
        m_open = false;
        try { m_client.Client.Shutdown(System.Net.Sockets.SocketShutdown.Send); } catch (Exception) { }
        try { m_client.Close(); } catch (Exception) { }
    }

    private void SendFrame(byte[] data)
    {
        try
        {
            lock (m_sendLock)
            {
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
            }
        }
        catch (Exception) { m_open = false; }
    }

    private void ReadLoop()
    {
        try
        {
            var header = new byte[4];
            while (m_open)
            {
                m_stream.ReadExactly(header, 0, 4);
                int length = BitConverter.ToInt32(header, 0);
                if (length < 0 || length > 1 << 20) break;
                var data = new byte[length];
                m_stream.ReadExactly(data, 0, length);
                if (m_remoteHostName == null) m_remoteHostName = Encoding.UTF8.GetString(data);
                else m_inbox.Enqueue(data);
            }
        }
        catch (Exception) { }
        m_open = false;
        try { m_client.Close(); } catch (Exception) { }
    }
}

/// <summary>
/// Named remote calls over an ISocket. Invoke frames the name and the arguments into one package
/// and sends it; the other end's Update() hands each arrived frame to its handler registered under
/// that name, with the receiving end's ZRpc and the argument (a ZPackage comes at position 0).
/// </summary>
public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    /// <summary>Two connected in-process ends (ZLinkedSocket): a.GetSocket().GetHostName() is hostNameOfB and vice versa.</summary>
    public static void CreateLinkedPair(string hostNameOfA, string hostNameOfB, out ZRpc a, out ZRpc b)
    {
        ZLinkedSocket.CreatePair(hostNameOfA, hostNameOfB, out ZLinkedSocket sa, out ZLinkedSocket sb);
        a = new ZRpc(sa); b = new ZRpc(sb);
    }

    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        m_functions[name] = (rpc, frame) => f(rpc, (T)ReadArg(frame, typeof(T)));
    }

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        var frame = new ZPackage();
        frame.Write(method ?? string.Empty);
        if (parameters != null) foreach (object p in parameters) WriteArg(frame, p);
        m_socket.Send(frame);
    }

    /// <summary>Delivers every frame that has arrived; returns how many.</summary>
    public int Update()
    {
        int handled = 0;
        ZPackage frame;
        while (m_socket != null && (frame = m_socket.Recv()) != null)
        {
            handled++;
            string name = null;
            try
            {
                frame.SetPos(0);
                name = frame.ReadString();
                if (m_functions.TryGetValue(name, out Action<ZRpc, ZPackage> f)) f(this, frame);
            }
            catch (Exception ex) { System.Console.WriteLine("ZRpc: error in handler " + name + ": " + ex); }
        }
        return handled;
    }

    private static void WriteArg(ZPackage frame, object p)
    {
        switch (p)
        {
            case ZPackage v: frame.Write(v); break;
            case int v: frame.Write(v); break;
            case uint v: frame.Write(v); break;
            case long v: frame.Write(v); break;
            case float v: frame.Write(v); break;
            case double v: frame.Write(v); break;
            case bool v: frame.Write(v); break;
            case byte v: frame.Write(v); break;
            case string v: frame.Write(v); break;
            case Vector3 v: frame.Write(v); break;
            case ZDOID v: frame.Write(v); break;
            case byte[] v: frame.Write(v); break;
            default: throw new ArgumentException("ZRpc cannot send a " + (p == null ? "null" : p.GetType().Name));
        }
    }

    private static object ReadArg(ZPackage frame, Type type)
    {
        if (type == typeof(ZPackage)) return frame.ReadPackage();
        if (type == typeof(int)) return frame.ReadInt();
        if (type == typeof(uint)) return frame.ReadUInt();
        if (type == typeof(long)) return frame.ReadLong();
        if (type == typeof(float)) return frame.ReadSingle();
        if (type == typeof(double)) return frame.ReadDouble();
        if (type == typeof(bool)) return frame.ReadBool();
        if (type == typeof(byte)) return frame.ReadByte();
        if (type == typeof(string)) return frame.ReadString();
        if (type == typeof(Vector3)) return frame.ReadVector3();
        if (type == typeof(ZDOID)) return frame.ReadZDOID();
        if (type == typeof(byte[])) return frame.ReadByteArray();
        throw new ArgumentException("ZRpc cannot receive a " + type.Name);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = string.Empty;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    /// <summary>True on a client for its connection to the server.</summary>
    public bool m_server;

    public ZNetPeer(ZRpc rpc, bool server) { m_rpc = rpc; m_socket = rpc?.GetSocket(); m_server = server; }

    /// <summary>Ready once the handshake has told this side the other's uid.</summary>
    public bool IsReady() => m_uid != 0L;
    public Vector3 GetRefPos() => m_refPos;
}

/// <summary>
/// The network: server or client, the peers, the admin and ban lists and the shared clock. A client
/// sends its PeerInfo on connect; the server answers with its own (world and time) unless the
/// client's host name is banned. The server sends the time every second, a client its position.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private bool m_isServer;
    private string m_worldName = string.Empty;
    private long m_worldUID;
    private double m_netTime;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<string> m_adminList = new List<string>();
    private readonly List<string> m_bannedList = new List<string>();
    private GameFrameClock m_clock;
    private float m_syncTimer;
    /// <summary>Why the connection to the server ended ("Kicked", "Banned", "Connection lost"), empty while connected.</summary>
    public string m_disconnectReason = string.Empty;

    private void Awake()
    {
        instance = this;
        new ZDOMan(); // each session starts with its own objects
        m_clock.Tick();
    }

    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) peer.m_socket?.Close();
        m_peers.Clear();
        if (instance == this) instance = null;
    }

    /// <summary>Host: make this the (listening) server of a world, or a client (server=false).</summary>
    public void SetServer(bool server, string worldName = "World", long worldUID = 0L)
    {
        m_isServer = server;
        m_worldName = worldName ?? string.Empty;
        m_worldUID = worldUID != 0L ? worldUID : (worldName ?? string.Empty).GetStableHashCode() & 0x7fffffffL;
    }

    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public long GetWorldUID() => m_worldUID;
    public double GetTimeSeconds() => m_netTime;

    public void SetNetTime(double time)
    {
        m_netTime = time;
        if (m_isServer) foreach (ZNetPeer peer in m_peers) if (peer.IsReady()) SendNetTime(peer);
    }

    public void AddAdmin(string hostName) { if (!string.IsNullOrEmpty(hostName) && !m_adminList.Contains(hostName)) m_adminList.Add(hostName); }
    public bool IsAdmin(string hostName) => hostName != null && m_adminList.Contains(hostName);
    public List<string> Banned => m_bannedList;
    public bool IsBanned(string hostName) => hostName != null && m_bannedList.Contains(hostName);

    /// <summary>Disconnects every peer whose host name or player name is user.</summary>
    public void Kick(string user)
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (peer.m_socket?.GetHostName() == user || peer.m_playerName == user) InternalKick(peer, 1);
    }

    /// <summary>Bans the host name (a player name is turned into its peer's host name) and kicks it.</summary>
    public void Ban(string user)
    {
        if (string.IsNullOrEmpty(user)) return;
        ZNetPeer peer = m_peers.Find(p => p.m_playerName == user);
        string host = peer?.m_socket != null ? peer.m_socket.GetHostName() : user;
        if (!m_bannedList.Contains(host)) m_bannedList.Add(host);
        foreach (ZNetPeer p in m_peers.ToArray()) if (p.m_socket?.GetHostName() == host) InternalKick(p, 2);
    }

    public void Unban(string user) => m_bannedList.Remove(user);

    /// <summary>Host: adds a connection (this side's end); the handshake makes it ready.</summary>
    public ZNetPeer AddPeer(ZRpc rpc)
    {
        var peer = new ZNetPeer(rpc, !m_isServer);
        OnNewConnection(peer);
        return peer;
    }

    /// <summary>Host: adds a connection whose other side is already known (no handshake needed).</summary>
    public ZNetPeer AddPeer(ZRpc rpc, long uid, string playerName, ZDOID characterID, Vector3 refPos)
    {
        var peer = new ZNetPeer(rpc, !m_isServer) { m_uid = uid, m_playerName = playerName ?? string.Empty, m_characterID = characterID, m_refPos = refPos };
        OnNewConnection(peer);
        if (m_isServer && IsBanned(peer.m_socket?.GetHostName())) InternalKick(peer, 2);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        if (!m_peers.Contains(peer)) m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<ZPackage>("NetTime", RPC_NetTime);
        peer.m_rpc.Register<ZPackage>("RefPos", RPC_RefPos);
        peer.m_rpc.Register<ZPackage>("Error", RPC_Error);
        if (!m_isServer) { m_disconnectReason = string.Empty; SendPeerInfo(peer); }
    }

    private void SendPeerInfo(ZNetPeer peer)
    {
        Player player = Player.m_localPlayer;
        var pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(player != null ? player.GetPlayerName() : string.Empty);
        pkg.Write(LocalCharacterID());
        pkg.Write(player != null ? player.transform.position : Vector3.zero);
        if (m_isServer) { pkg.Write(m_worldUID); pkg.Write(m_worldName); pkg.Write(m_netTime); }
        peer.m_rpc.Invoke("PeerInfo", pkg);
    }

    private static ZDOID LocalCharacterID()
    {
        ZNetView view = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<ZNetView>() : null;
        return view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        long uid = pkg.ReadLong(); string name = pkg.ReadString(); ZDOID character = pkg.ReadZDOID(); Vector3 position = pkg.ReadVector3();
        if (uid == 0L) return;
        if (m_isServer && IsBanned(peer.m_socket?.GetHostName())) { InternalKick(peer, 2); return; }
        peer.m_playerName = name; peer.m_characterID = character; peer.m_refPos = position;
        if (m_isServer)
        {
            peer.m_uid = uid;
            SendPeerInfo(peer);
        }
        else
        {
            m_worldUID = pkg.ReadLong(); m_worldName = pkg.ReadString(); m_netTime = pkg.ReadDouble();
            peer.m_uid = uid;
        }
    }

    private void SendNetTime(ZNetPeer peer) { var pkg = new ZPackage(); pkg.Write(m_netTime); peer.m_rpc.Invoke("NetTime", pkg); }

    private void RPC_NetTime(ZRpc rpc, ZPackage pkg)
    {
        if (!m_isServer && GetServerPeer()?.m_rpc == rpc) m_netTime = pkg.ReadDouble();
    }

    private void RPC_RefPos(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (!m_isServer || peer == null) return;
        peer.m_refPos = pkg.ReadVector3();
        peer.m_characterID = pkg.ReadZDOID();
    }

    private void RPC_Error(ZRpc rpc, ZPackage pkg)
    {
        if (m_isServer || GetServerPeer()?.m_rpc != rpc) return;
        m_disconnectReason = pkg.ReadInt() == 2 ? "Banned" : "Kicked";
    }

    private void InternalKick(ZNetPeer peer, int code)
    {
        var pkg = new ZPackage(); pkg.Write(code);
        peer.m_rpc.Invoke("Error", pkg);
        Disconnect(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        peer.m_socket?.Close();
    }

    private void Update()
    {
        float dt = m_clock.Tick();
        m_netTime += dt;
        foreach (ZNetPeer peer in m_peers.ToArray()) peer.m_rpc?.Update();
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer.m_socket == null || peer.m_socket.IsConnected()) continue;
            m_peers.Remove(peer);
            if (peer.m_server && m_disconnectReason.Length == 0) m_disconnectReason = "Connection lost";
        }
        m_syncTimer += dt;
        if (m_syncTimer < 1f) return;
        m_syncTimer = 0f;
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady()) continue;
            if (m_isServer) SendNetTime(peer);
            else if (peer.m_server && Player.m_localPlayer != null)
            {
                var pkg = new ZPackage(); pkg.Write(Player.m_localPlayer.transform.position); pkg.Write(LocalCharacterID());
                peer.m_rpc.Invoke("RefPos", pkg);
            }
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ((int)ID * 397);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>One networked object's saved data: prefab, position, owner and values by key hash.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private long m_owner;
    internal bool m_valid = true;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_strings[hash] = value ?? string.Empty;
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}

/// <summary>The registry of this process's world objects (created by ZNet's Awake if missing).</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID = new System.Random().Next(1, int.MaxValue);
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;

    public ZDOMan() { instance = this; }

    /// <summary>This process's id (ZNet.GetUID(), the owner of what it creates).</summary>
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Only the owner destroys; the instance of the object goes with it.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.m_valid = false;
        ZNetScene.OnZDODestroyed(zdo);
    }
}

/// <summary>The networked prefabs (by stable name hash) and the live instance of each ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private static readonly Dictionary<ZDO, ZNetView> s_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => name == null ? null : GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null && GetPrefabHash(prefab) == hash) return prefab;
        return null;
    }

    public int GetPrefabHash(GameObject go) => go == null ? 0 : GetPrefabName(go).GetStableHashCode();

    /// <summary>The object's name without the "(Clone)" that instantiation appends.</summary>
    public static string GetPrefabName(GameObject go)
    {
        string name = go == null ? string.Empty : go.name ?? string.Empty;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance?.GetZDO(id));

    public GameObject FindInstance(ZDO zdo)
    {
        return zdo != null && s_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    /// <summary>Destroys a networked object and its ZDO (owner only), or just the object.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            s_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    internal static void AddInstance(ZDO zdo, ZNetView view) => s_instances[zdo] = view;
    internal static void RemoveInstance(ZDO zdo, ZNetView view) { if (s_instances.TryGetValue(zdo, out ZNetView v) && ReferenceEquals(v, view)) s_instances.Remove(zdo); }

    internal static void OnZDODestroyed(ZDO zdo)
    {
        if (!s_instances.TryGetValue(zdo, out ZNetView view)) return;
        s_instances.Remove(zdo);
        if (view == null) return;
        view.ResetZDO();
        UnityEngine.Object.Destroy(view.gameObject);
    }
}

/// <summary>Makes its GameObject networked: Awake creates and registers the ZDO (this process owns it).</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = null; // a clone starts with the source's reference
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.GetPrefabName(gameObject).GetStableHashCode());
        ZNetScene.AddInstance(m_zdo, this);
    }

    private void LateUpdate()
    {
        if (m_zdo == null || !m_zdo.IsOwner()) return;
        m_zdo.SetPosition(transform.position);
    }

    private void OnDestroy() { if (m_zdo != null) ZNetScene.RemoveInstance(m_zdo, this); }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public string GetPrefabName() => ZNetScene.GetPrefabName(gameObject);
    internal void ResetZDO() => m_zdo = null;
}
