// Stand-in for the game's networking: sessions (ZNet), peers, routed RPCs, binary packages, and the
// networked objects' data (ZDO, ZDOMan, ZNetView). Peers are not real connections: what a peer is
// sent is kept for the host to read, and the host can deliver a peer's call to this side's handlers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

public class ZPeerSocket : ISocket
{
    private readonly string m_hostName;
    public ZPeerSocket(string hostName) { m_hostName = hostName; }
    public string GetHostName() => m_hostName;
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ISocket m_socket;
    public bool m_server;

    private readonly List<(string method, object[] args)> m_received = new List<(string, object[])>();

    public ZNetPeer(long uid, string playerName, string hostName)
    {
        m_uid = uid;
        m_playerName = playerName ?? "";
        m_socket = new ZPeerSocket(hostName);
    }

    internal void Receive(string method, object[] args)
    {
        lock (m_received) m_received.Add((method, args));
    }

    /// <summary>Host: the routed calls sent to this peer, oldest first, as (method, arguments).</summary>
    public List<(string method, object[] args)> ReceivedCalls()
    {
        lock (m_received) return m_received.ToList();
    }

    /// <summary>Host: the arguments of each call of that method this peer was sent.</summary>
    public List<object[]> Received(string method) => ReceivedCalls().Where(r => r.method == method).Select(r => r.args).ToList();
}

public class ZNet : MonoBehaviour
{
    public enum SessionType { ListenServer, Dedicated, Client }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
    }

    public static ZNet instance;
    private static long s_nextUid = 1000;

    private bool m_isServer;
    private bool m_isDedicated;
    private long m_uid;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<string> m_adminList = new List<string>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetUID() => m_uid;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    /// <summary>The online players: the local player, then each peer's player.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (Player.m_localPlayer != null) list.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_host = "" });
        foreach (var peer in m_peers.Where(p => !string.IsNullOrEmpty(p.m_playerName)))
            list.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = peer.m_socket.GetHostName() });
        return list;
    }

    /// <summary>
    /// Host: ends any running session and starts a new one: its ZNet, ZDOMan and ZRoutedRpc, the server
    /// peer of a client, and the local player (none on a dedicated server).
    /// </summary>
    public static ZNet StartSession(SessionType type, string playerName = "Player")
    {
        EndSession();
        var znet = new GameObject("_NetworkRoot").AddComponent<ZNet>();
        znet.m_isServer = type != SessionType.Client;
        znet.m_isDedicated = type == SessionType.Dedicated;
        znet.m_uid = s_nextUid++;
        new ZDOMan(znet.m_uid);
        new ZRoutedRpc(znet.m_isServer).SetUID(znet.m_uid);
        if (type == SessionType.Client)
        {
            var server = new ZNetPeer(s_nextUid++, "", "server") { m_server = true };
            znet.m_peers.Add(server);
            ZRoutedRpc.instance.AddPeer(server);
        }
        if (type != SessionType.Dedicated) Player.SpawnLocal(playerName);
        return znet;
    }

    /// <summary>Host: unloads the world's networked objects and the session.</summary>
    public static void EndSession()
    {
        Player.m_localPlayer = null;
        foreach (var view in ZNetView.s_live.ToList()) Destroy(view.gameObject);
        if (instance != null) Destroy(instance.gameObject);
        instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    /// <summary>Host: a peer joins this server, and the routed RPC layer learns of it as the game does.</summary>
    public ZNetPeer Connect(string playerName, string hostName)
    {
        var peer = new ZNetPeer(s_nextUid++, playerName, hostName);
        m_peers.Add(peer);
        ZRoutedRpc.instance.AddPeer(peer);
        return peer;
    }

    /// <summary>Host: puts a host name on the server's admin list.</summary>
    public void AddAdmin(string hostName) => m_adminList.Add(hostName);
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly bool m_server;
    private long m_id;
    private long m_serverPeerID;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        if (peer.m_server) m_serverPeerID = peer.m_uid;
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);

    /// <summary>Host: the names of the handlers registered on this instance.</summary>
    public IReadOnlyCollection<string> RegisteredNames => m_functions.Keys;

    /// <summary>Calls the server: here on a server, through the server peer on a client.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(m_server ? m_id : m_serverPeerID, methodName, parameters);

    /// <summary>Runs the handler here for this instance's id or everybody, and sends it to the target peer (everybody: every peer).</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == m_id || targetPeerID == Everybody) Deliver(m_id, methodName, parameters);
        foreach (var peer in m_peers.ToList())
            if (targetPeerID == Everybody || peer.m_uid == targetPeerID)
                peer.Receive(methodName, Copy(parameters));
    }

    /// <summary>Host: a call from the sender reaches this side's handler; false when none is registered.</summary>
    public bool Deliver(long sender, string methodName, params object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName, out var handler)) return false;
        handler(sender, Copy(parameters));
        return true;
    }

    private static object[] Copy(object[] parameters) =>
        parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p).ToArray();
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int pos) => m_stream.Position = pos;

    public void Write(int data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public ZPackage ReadPackage()
    {
        int length = m_reader.ReadInt32();
        byte[] data = m_reader.ReadBytes(length);
        if (data.Length != length) throw new EndOfStreamException();
        return new ZPackage(data);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out var v) && v is string s ? s : defaultValue;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
}

public class ZDOMan
{
    public static ZDOMan instance;

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO> m_portals = new List<ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public long GetSessionID() => m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++) };
        zdo.SetPrefab(prefabHash);
        zdo.SetPosition(position);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        m_portals.Remove(zdo);
    }

    /// <summary>Marks the ZDO as one of an object with a TeleportWorld.</summary>
    public void AddPortal(ZDO zdo)
    {
        if (!m_portals.Contains(zdo)) m_portals.Add(zdo);
    }

    /// <summary>The ZDOs of objects with a TeleportWorld, grouped by prefab hash.</summary>
    public Dictionary<int, List<ZDO>> GetPortals() =>
        m_portals.GroupBy(z => z.GetPrefab()).ToDictionary(g => g.Key, g => g.ToList());
}

public class ZNetView : MonoBehaviour
{
    internal static readonly List<ZNetView> s_live = new List<ZNetView>();
    private ZDO m_zdo;

    /// <summary>An object created in a session gets its ZDO, owned by the instance that created it.</summary>
    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", "").GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        s_live.Add(this);
    }

    private void OnDestroy()
    {
        s_live.Remove(this);
        if (m_zdo != null) ZDOMan.instance?.DestroyZDO(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && ZDOMan.instance != null && m_zdo.GetOwner() == ZDOMan.instance.GetSessionID();
}

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 code units: the same text always gives the same hash.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}
