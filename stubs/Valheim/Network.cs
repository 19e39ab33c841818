// Stand-in for the game's network: packages, RPCs (direct and routed), peers, ZDOs and the network scene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Provides a small in-process version of the game's networking: a stable string hash for keys,
/// byte packages, RPCs over a TCP socket, routed messages, ZDO records with their manager, and the
/// scene and view components tied to them. Its hash is FNV-1a, so the key hashes it produces do not
/// match the game's own values. Each ZRpc turns a name hash into a handler and reads the handler's
/// parameters from the package in the order they were written. ZNet accepts and opens connections,
/// trades peer info, and sends ZDO changes plus the net time or the player position every 0.2
/// seconds. Routed messages always pass through the server, which forwards them to the peers they
/// address. A view hands them on to the object's own handlers.
/// </summary>
public static class StringExtensionMethods
{
    // A hash that is the same in every process and every run (32-bit FNV-1a over the characters).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

// Well-known ZDO keys.
public static class ZDOVars
{
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

// A byte buffer that values are written to in order and read back in the same order.
public partial class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }

    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(ulong v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(byte v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
    public void Write(Vector2i v) { Write(v.x); Write(v.y); }
    public void Write(ZDOID id) { Write(id.UserID); Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(ReadInt(), ReadInt());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());

    // RPC parameters: written by their run-time type, read back by the handler's declared type. Other classes
    // travel through their own Serialize(ZPackage) and Deserialize(ZPackage) methods.
    internal void WriteParams(object[] parameters) { foreach (object o in parameters) WriteObject(o); }
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case ulong v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case byte v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case Vector2i v: Write(v); break;
            case ZDOID v: Write(v); break;
            case Enum v: Write(Convert.ToInt32(v)); break;
            case null: throw new ArgumentNullException(nameof(o), "An RPC parameter is null.");
            default:
                var m = o.GetType().GetMethod("Serialize", new[] { typeof(ZPackage) })
                    ?? throw new ArgumentException("Cannot send a " + o.GetType().Name + " as an RPC parameter.");
                m.Invoke(o, new object[] { this });
                break;
        }
    }
    internal T Read<T>() => (T)ReadObject(typeof(T));
    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(ulong)) return ReadULong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(Vector2i)) return ReadVector2i();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t.IsEnum) return Enum.ToObject(t, ReadInt());
        object o = Activator.CreateInstance(t);
        t.GetMethod("Deserialize", new[] { typeof(ZPackage) }).Invoke(o, new object[] { this });
        return o;
    }
}

// One end of a connection, as the transport gives it: whole packages in and out.
public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();                // the next package received, null when none waits
    string GetHostName();           // the player's id
    string GetEndPointString();
    void Close();
}

// Named calls over one connection: a package holds the name's hash and the parameters.
public partial class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket) { m_socket = socket; }
    public ISocket GetSocket() => m_socket;

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = (r, p) => f(r);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = (r, p) => f(r, p.Read<T>());
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (r, p) => f(r, p.Read<T>(), p.Read<U>());

    public void Invoke(string method, params object[] parameters)
    {
        if (!m_socket.IsConnected()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        pkg.WriteParams(parameters);
        m_socket.Send(pkg);
    }

    // Handles every package that has arrived (also those that came before the other side closed); false once closed.
    public bool Update()
    {
        ZPackage pkg;
        // There is no ping and no timeout here, so a connection that goes quiet stays open until
        // the socket reports that it is closed; the game's ZRpc pings and drops a connection that
        // stays silent too long.
        while ((pkg = m_socket.Recv()) != null)
        {
            pkg.SetPos(0);
            try { if (m_functions.TryGetValue(pkg.ReadInt(), out var f)) f(this, pkg); }
            catch (Exception e) { Debug.LogException(e); }
        }
        return m_socket.IsConnected();
    }
}

public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;           // this peer is the server (seen from a client)
    public string m_playerName;
    public Vector3 m_refPos;

    public ZNetPeer(ZRpc rpc, bool server) { m_rpc = rpc; m_socket = rpc.GetSocket(); m_server = server; }
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }

    // Set by the host before the component is added; Awake takes them over.
    public static bool s_startAsServer = true;
    public static bool s_startDedicated;
    public static string s_adminListPath;
    public static string s_playerId;        // a client's id, the server's GetHostName() of its socket
    // The modding library's handshake hooks in here: called for each new connection (both sides) before the game's own.
    public static event Action<ZNet, ZRpc> s_newConnection;

    public bool m_isServer = true;                  // a dedicated server or a local world; false on a client
    public bool m_isDedicated;
    public string m_adminListPath = "adminlist.txt"; // one player id a line
    private double m_netTime;
    private ConnectionStatus m_connectionStatus;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<ZRpc> m_pending = new List<ZRpc>();   // connections before their peer info
    private TcpListener m_listener;
    private float m_sendTimer;

    private void Awake()
    {
        instance = this;
        m_isServer = s_startAsServer;
        m_isDedicated = s_startDedicated;
        if (!string.IsNullOrEmpty(s_adminListPath)) m_adminListPath = s_adminListPath;
        if (ZDOMan.instance == null) new ZDOMan();
        if (ZRoutedRpc.instance == null) new ZRoutedRpc();
    }

    private void OnDestroy() { Shutdown(); if (instance == this) instance = null; }

    public void StartServer(int port)
    {
        m_isServer = true;
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        Debug.Log("Server listening on 127.0.0.1:" + port);
    }

    public void Connect(string host, int port)
    {
        m_isServer = false;
        m_connectionStatus = ConnectionStatus.Connecting;
        ISocket socket;
        try { socket = new ZTcpSocket(host, port, string.IsNullOrEmpty(s_playerId) ? Game.m_playerProfile?.GetName() : s_playerId); }
        catch (Exception e)
        {
            m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
            Debug.Log("Connection failed: " + m_connectionStatus + " (" + e.Message + ")");
            return;
        }
        OnNewConnection(socket);
    }

    // Closes every connection (logout, exit), after sending what changed.
    public void Shutdown()
    {
        bool leaving = m_connectionStatus == ConnectionStatus.Connected || m_connectionStatus == ConnectionStatus.Connecting;
        if (m_peers.Count > 0) ZDOMan.instance?.SendChanges();
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        foreach (ZRpc rpc in m_pending) rpc.GetSocket().Close();
        m_pending.Clear();
        m_listener?.Stop();
        m_listener = null;
        if (leaving) m_connectionStatus = ConnectionStatus.None;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        while (m_listener != null && m_listener.Pending()) OnNewConnection(new ZTcpSocket(m_listener.AcceptTcpClient()));
        foreach (ZRpc rpc in m_pending.ToArray()) if (!rpc.Update()) Drop(rpc);
        foreach (ZNetPeer peer in m_peers.ToArray()) if (!peer.m_rpc.Update()) Disconnect(peer);
        if ((m_sendTimer += Time.deltaTime) < 0.2f) return;
        m_sendTimer = 0f;
        ZDOMan.instance?.SendChanges();
        foreach (ZNetPeer peer in m_peers)
            if (IsServer()) peer.m_rpc.Invoke("NetTime", m_netTime);
            else if (Player.m_localPlayer) peer.m_rpc.Invoke("RefPos", Player.m_localPlayer.transform.position);
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public bool IsConnected() => IsServer() || m_connectionStatus == ConnectionStatus.Connected;
    public long GetUID() => ZDOMan.GetSessionID();
    public double GetTimeSeconds() => m_netTime;
    public ConnectionStatus GetConnectionStatus() => m_connectionStatus;
    public List<ZNetPeer> GetPeers() => m_peers;
    public List<ZNetPeer> GetConnectedPeers() => m_peers.Where(p => p.m_socket.IsConnected()).ToList();
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    public bool IsAdmin(string hostName) =>
        !string.IsNullOrEmpty(hostName) && File.Exists(m_adminListPath)
        && File.ReadAllLines(m_adminListPath).Any(l => l.Trim() == hostName);

    // A new connection: the client introduces itself (after the modding library's data), the server answers with its own
    // peer info, or turns it away with an "Error" and drops the connection.
    public void OnNewConnection(ISocket socket)
    {
        ZRpc rpc = new ZRpc(socket);
        rpc.Register<ZPackage>("PeerInfo", (r, pkg) =>
        {
            RPC_PeerInfo(r, pkg);
            if (IsServer() && !m_peers.Exists(p => p.m_rpc == r)) Drop(r);
        });
        rpc.Register<int>("Error", RPC_Error);
        m_pending.Add(rpc);
        s_newConnection?.Invoke(this, rpc);
        if (!IsServer()) rpc.Invoke("PeerInfo", MyPeerInfo());
    }

    private void Drop(ZRpc rpc)
    {
        if (m_pending.Remove(rpc)) Debug.Log("Connection from " + rpc.GetSocket().GetEndPointString() + " (" + rpc.GetSocket().GetHostName() + ") dropped");
        rpc.GetSocket().Close();
    }

    private ZPackage MyPeerInfo()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(IsServer() ? "" : Game.m_playerProfile?.GetName() ?? "");
        pkg.Write(Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero);
        pkg.Write(m_netTime);
        return pkg;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        // This stub does no version, password, ban or capacity check before it accepts a peer,
        // unlike the game, which turns such clients away with an "Error" carrying the matching
        // status.
        ZNetPeer peer = new ZNetPeer(rpc, !IsServer())
        {
            m_uid = pkg.ReadLong(), m_playerName = pkg.ReadString(), m_refPos = pkg.ReadVector3()
        };
        double time = pkg.ReadDouble();
        if (GetPeer(peer.m_uid) != null) return;
        m_pending.Remove(rpc);
        m_peers.Add(peer);
        ZRoutedRpc.instance.AddPeer(peer);
        rpc.Register<ZPackage>("ZDOData", (r, data) => ZDOMan.instance.RPC_ZDOData(peer, data));
        if (IsServer())
        {
            rpc.Register<Vector3>("RefPos", (r, pos) => peer.m_refPos = pos);
            rpc.Invoke("PeerInfo", MyPeerInfo());
        }
        else
        {
            rpc.Register<double>("NetTime", (r, t) => m_netTime = t);
            m_netTime = time;
            m_connectionStatus = ConnectionStatus.Connected;
        }
        ZDOMan.instance.SendAll(peer);
        Debug.Log("Peer " + peer.m_uid + " (" + rpc.GetSocket().GetHostName() + ") connected");
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        Debug.Log("Connection failed: " + m_connectionStatus);
        m_pending.Remove(rpc);
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer != null) Disconnect(peer);
        else rpc.GetSocket().Close();
        m_connectionStatus = (ConnectionStatus)error;
    }

    // The server hands what the peer owned to itself (its player leaves the world with it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.m_socket.Close();
        if (peer.m_server) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        else ZDOMan.instance?.ReleaseZDOs(peer.m_uid);
        Debug.Log("Peer " + peer.m_uid + " (" + peer.m_socket.GetHostName() + ") disconnected");
    }
}

// Messages addressed to a peer (or Everybody) and optionally to a ZDO's view; they go through the server.
public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public ZRoutedRpc() { instance = this; }

    public void AddPeer(ZNetPeer peer) => peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, msg) => Route(msg, false));

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, p.Read<T>());
    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (s, p) => f(s, p.Read<T>(), p.Read<U>());
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name.GetStableHashCode()] = (s, p) => f(s, p.Read<T>(), p.Read<U>(), p.Read<V>());

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        ZPackage args = new ZPackage();
        args.WriteParams(parameters);
        ZPackage msg = new ZPackage();
        msg.Write(ZDOMan.GetSessionID());
        msg.Write(targetPeerID);
        msg.Write(targetZDO);
        msg.Write(methodName.GetStableHashCode());
        msg.Write(args);
        Route(msg, true);
    }

    private long GetServerPeerID()
    {
        if (ZNet.instance && ZNet.instance.IsServer()) return ZDOMan.GetSessionID();
        ZNetPeer server = ZNet.instance ? ZNet.instance.GetPeers().Find(p => p.m_server) : null;
        return server?.m_uid ?? 0L;
    }

    // The server forwards to the addressed peers (never back to the sender); a client hands what it sends
    // to the server. Whoever is addressed runs the handler.
    private void Route(ZPackage msg, bool local)
    {
        msg.SetPos(0);
        long sender = msg.ReadLong(), target = msg.ReadLong();
        ZDOID zdo = msg.ReadZDOID();
        int method = msg.ReadInt();
        ZPackage args = msg.ReadPackage();
        long me = ZDOMan.GetSessionID();
        if (target != me && ZNet.instance)
        {
            bool server = ZNet.instance.IsServer();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray())
                if (server ? peer.m_uid != sender && (target == Everybody || target == peer.m_uid) : local && peer.m_server)
                    peer.m_rpc.Invoke("RoutedRPC", msg);
        }
        if (target != me && target != Everybody) return;
        if (zdo.IsNone())
        {
            if (m_functions.TryGetValue(method, out var f)) f(sender, args);
        }
        else
        {
            ZDO z = ZDOMan.instance?.GetZDO(zdo);
            ZNetView view = z != null && ZNetScene.instance ? ZNetScene.instance.GetInstance(z) : null;
            if (view) view.HandleRoutedRPC(sender, method, args);
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() * 397 ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

// A world object's network record: prefab, place, owner and values stored by key hash.
public partial class ZDO
{
    public ZDOID m_uid;
    internal bool m_destroyed;
    internal uint m_dataRevision;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public bool IsValid() => !m_destroyed && !m_uid.IsNone();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; m_dataRevision++; }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { if (pos != m_position) { m_position = pos; m_dataRevision++; } }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { if (rot != m_rotation) { m_rotation = rot; m_dataRevision++; } }
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; m_ownerRevision++; m_dataRevision++; } }

    private void Put(int hash, object value) { m_values[hash] = value; m_dataRevision++; }
    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(hash, value ?? "");
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, ZDOID value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    private static readonly long s_sessionID = new System.Random().NextInt64(1L, long.MaxValue);
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();                  // for the transport to send
    private uint m_nextUid = 1;

    public ZDOMan() { instance = this; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefab);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        m_touched.Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    // Only the owner destroys a ZDO; others would have theirs overwritten by the owner's copy.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.m_destroyed = true;
        m_destroySendList.Add(zdo.m_uid);
        m_deadIDs.Add(zdo.m_uid);
        m_touched.Add(zdo);
    }

    // Sent at once, so that it arrives before anything sent after it (a client sends it to the server).
    public void ForceSendZDO(long peerID, ZDOID id)
    {
        ZDO zdo = GetZDO(id);
        ZNetPeer peer = !ZNet.instance ? null : ZNet.instance.IsServer() ? ZNet.instance.GetPeer(peerID) : ZNet.instance.GetPeers().Find(p => p.m_server);
        if (zdo != null && peer != null) peer.m_rpc.Invoke("ZDOData", Pack(new[] { zdo }, new ZDOID[0]));
    }

    // Goes through the ZDOs a slice at a time from index; true once every ZDO has been looked at.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        List<ZDO> all = m_objectsByID.Values.ToList();
        int end = Math.Min(all.Count, index + 400);
        for (; index < end; index++) if (all[index].GetPrefab() == hash) zdos.Add(all[index]);
        return index >= all.Count;
    }
}

// The network prefabs by name hash, and the live instance of each ZDO.
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = zdo != null ? GetInstance(zdo) : null;
        return view ? view.gameObject : null;
    }

    internal ZNetView GetInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    // Destroys the object and, when this process owns it, its ZDO for everybody.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo != null)
        {
            RemoveInstance(zdo);
            view.ResetZDO();
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

// The network side of one object: its ZDO and the RPCs sent to it.
public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public bool m_persistent = true;
    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    internal static ZDO s_initZDO;       // the ZDO a new instance made by ZNetScene takes over

    private void Awake()
    {
        if (s_initZDO != null) { m_zdo = s_initZDO; s_initZDO = null; if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this); return; }
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy() { if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo); }

    public ZDO GetZDO() => m_zdo;
    internal void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, p.Read<T>());
    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (s, p) => f(s, p.Read<T>(), p.Read<U>());
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name.GetStableHashCode()] = (s, p) => f(s, p.Read<T>(), p.Read<U>(), p.Read<V>());

    // Without a target the call goes to the ZDO's owner.
    public void InvokeRPC(string method, params object[] parameters) { if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters); }
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, int method, ZPackage args)
    {
        if (m_functions.TryGetValue(method, out var f)) f(sender, args);
    }
}

// Keeps an object and its ZDO in step: the owner writes its place, the others follow it.
public partial class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>();
    private void LateUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        // Copies the ZDO's place straight onto the transform each frame, unlike the game's
        // ZSyncTransform, which smooths toward the synced position and also syncs things such as
        // velocity.
        if (zdo.IsOwner()) { zdo.SetPosition(transform.position); zdo.SetRotation(transform.rotation); }
        else { transform.position = zdo.GetPosition(); transform.rotation = zdo.GetRotation(); }
    }
}

// The lobby service's join codes.
public partial class ZPlayFabMatchmaking
{
    public class JoinCodeResult { public string JoinCode; }
    private string m_joinCode;
    private int m_joinCodeRequests;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCheckJoinCodeSuccess(JoinCodeResult result)
    {
        if (string.IsNullOrEmpty(result?.JoinCode)) throw new InvalidOperationException("JoinCode does not exist");
        m_joinCode = result.JoinCode;
    }

    private void RegenerateLobbyJoinCode() { m_joinCode = null; m_joinCodeRequests++; }
}
