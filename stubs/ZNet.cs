// Stand-in for the game's network and world clock. One process runs one machine: a connection is a
// ZNetPeer on each side whose ZRpc calls, in process, the handlers that the other side registered.
// Each method that the plug-in patches keeps the parameter names that its patches bind, and is
// NoInlining so the JIT can't inline it past its patch.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

/// <summary>An in-process socket; its host name is the player id of the machine at the other end.</summary>
public class ZSocket : ISocket
{
    private readonly string m_hostName;

    public ZSocket(string hostName) { m_hostName = hostName; }

    public string GetHostName() => m_hostName;
}

public class ZRpc
{
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    private ZRpc m_other;

    /// <summary>Joins two ends: each Invoke on one calls the handler that the other registered.</summary>
    public static void Pair(ZRpc a, ZRpc b)
    {
        a.m_other = b;
        b.m_other = a;
    }

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = f;

    public void Register<T1, T2>(string name, Action<ZRpc, T1, T2> f) => m_functions[name] = f;

    /// <summary>A call with no handler at the other end, or on a closed connection, is dropped.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        ZRpc other = m_other;
        if (other == null || !other.m_functions.TryGetValue(method, out Delegate f)) return;
        try { f.DynamicInvoke(new object[] { other }.Concat(parameters).ToArray()); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    internal void Close()
    {
        if (m_other != null) m_other.m_other = null;
        m_other = null;
    }
}

public class ZNetPeer
{
    public readonly ZRpc m_rpc = new ZRpc();
    public readonly ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();

    public ZNetPeer(ISocket socket) { m_socket = socket; }

    /// <summary>True once the other machine's PeerInfo has arrived.</summary>
    public bool IsReady() => m_uid != 0;
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None = 0,
        Connecting = 1,
        Connected = 2,
        ErrorVersion = 3,
    }

    public static ZNet instance;

    private static bool m_isServer = true;
    private static long m_uid;
    private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<string> m_adminList = new List<string>();
    private double m_netTime;
    private float m_syncTimer;

    /// <summary>This machine's own data; a client sends it to the server about once a second.</summary>
    public Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();

    /// <summary>Called before the ZNet is created, as the game's menu does.</summary>
    public static void SetServer(bool server) => m_isServer = server;

    public static long GetUID() => m_uid;

    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;

    private void Awake()
    {
        instance = this;
        m_uid = new System.Random().NextInt64(1, long.MaxValue);
        ZRoutedRpc.instance = new ZRoutedRpc();
        if (m_isServer)
        {
            m_connectionStatus = ConnectionStatus.None;
            if (File.Exists("adminlist.txt"))
                m_adminList = File.ReadAllLines("adminlist.txt").Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        }
        else
        {
            m_connectionStatus = ConnectionStatus.Connecting;
        }
    }

    public bool IsServer() => m_isServer;

    public double GetTimeSeconds() => m_netTime;

    public List<ZNetPeer> GetConnectedPeers() => new List<ZNetPeer>(m_peers);

    /// <summary>Ready peers plus the host's own player.</summary>
    public int GetNrOfPlayers() => m_peers.Count(p => p.IsReady()) + (Player.m_localPlayer != null ? 1 : 0);

    private void Update()
    {
        if (IsServer())
        {
            UpdateNetTime(Time.deltaTime);
            return;
        }
        m_syncTimer += Time.deltaTime;
        if (m_syncTimer < 1f) return;
        m_syncTimer = 0f;
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            SendServerSyncPlayerData(peer);
            if (Player.m_localPlayer != null) peer.m_rpc.Invoke("RefPos", Player.m_localPlayer.transform.position);
        }
    }

    /// <summary>The world clock stands still on a server without players.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateNetTime(float dt)
    {
        if (GetNrOfPlayers() > 0) m_netTime += dt;
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer.IsReady()) peer.m_rpc.Invoke("NetTime", m_netTime);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendServerSyncPlayerData(ZNetPeer peer)
    {
        peer.m_rpc.Invoke("ServerSyncedPlayerData", new Dictionary<string, string>(m_serverSyncedPlayerData));
    }

    /// <summary>A socket to the other machine opened: the connection starts, and a client then sends its PeerInfo.</summary>
    public void Connect(ZNetPeer peer)
    {
        OnNewConnection(peer);
        if (!IsServer()) SendPeerInfo(peer.m_rpc);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<long, string>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register<ZRoutedRpc.RoutedRPCData>("RoutedRPC", ZRoutedRpc.instance.RPC_RoutedRPC);
        if (IsServer())
        {
            peer.m_rpc.Register<Dictionary<string, string>>("ServerSyncedPlayerData", (rpc, data) => GetPeer(rpc).m_serverSyncedPlayerData = data);
            peer.m_rpc.Register<Vector3>("RefPos", (rpc, pos) => GetPeer(rpc).m_refPos = pos);
        }
        else
        {
            peer.m_rpc.Register<double>("NetTime", (rpc, time) => m_netTime = time);
        }
    }

    private void SendPeerInfo(ZRpc rpc)
    {
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.gameObject.name : "";
        rpc.Invoke("PeerInfo", GetUID(), name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, long uid, string name)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = uid;
        peer.m_playerName = name;
        if (IsServer()) SendPeerInfo(rpc);
        else m_connectionStatus = ConnectionStatus.Connected;
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) Disconnect(peer);
    }

    private ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        peer.m_rpc.Close();
    }

    /// <summary>Ends every connection.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAll(bool suspending)
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
    }

    private bool ListContainsId(List<string> list, string id) => list.Contains(id);
}

public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_senderPeerID;
        public int m_methodHash;
    }

    public static ZRoutedRpc instance;

    /// <summary>A client sends the call to the server; the server takes its own calls as it takes a client's.</summary>
    public void InvokeRoutedRPC(string methodName)
    {
        RoutedRPCData data = new RoutedRPCData { m_senderPeerID = ZNet.GetUID(), m_methodHash = methodName.GetStableHashCode() };
        if (ZNet.instance.IsServer()) RPC_RoutedRPC(null, data);
        else foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers()) peer.m_rpc.Invoke("RoutedRPC", data);
    }

    internal void RPC_RoutedRPC(ZRpc rpc, RoutedRPCData data)
    {
        HandleRoutedRPC(data);
        if (ZNet.instance.IsServer()) RouteRPC(data);
    }

    /// <summary>Runs the call on this machine; the game's own routed methods aren't rebuilt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleRoutedRPC(RoutedRPCData data) { }

    /// <summary>Passes the call on to every other ready peer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RouteRPC(RoutedRPCData rpcData)
    {
        foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
        {
            if (peer.IsReady() && peer.m_uid != rpcData.m_senderPeerID) peer.m_rpc.Invoke("RoutedRPC", rpcData);
        }
    }
}
