// Stand-in for the game's networking: a dedicated server that clients reach over one TCP connection
// each on 127.0.0.1, a handshake, named packets both ways, reference positions and the player list.
// It is not the game's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class ZPackage {
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() {
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }
    public ZPackage(byte[] data) : this() {
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
    }

    public byte[] GetArray() { return stream.ToArray(); }

    public void Write(string value) { writer.Write(value); }
    public void Write(int value) { writer.Write(value); }
    public void Write(long value) { writer.Write(value); }
    public void Write(float value) { writer.Write(value); }
    public void Write(bool value) { writer.Write(value); }
    public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    public void Write(ZDOID value) { writer.Write(value.UserID); writer.Write(value.ID); }

    public string ReadString() { return reader.ReadString(); }
    public int ReadInt() { return reader.ReadInt32(); }
    public long ReadLong() { return reader.ReadInt64(); }
    public float ReadSingle() { return reader.ReadSingle(); }
    public bool ReadBool() { return reader.ReadBoolean(); }
    public Vector3 ReadVector3() { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
    public ZDOID ReadZDOID() { return new ZDOID(reader.ReadInt64(), reader.ReadUInt32()); }
}

/// <summary>
/// One connection. A reader thread queues what arrives, and Poll hands it to the registered
/// handlers on the main thread. A packet for a name nobody registered yet waits for its handler.
/// </summary>
public class ZRpc {
    private readonly TcpClient client;
    private readonly BinaryWriter writer;
    private readonly ConcurrentQueue<(string Name, byte[] Data)> inbox = new ConcurrentQueue<(string, byte[])>();
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> handlers = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private readonly List<(string Name, byte[] Data)> waiting = new List<(string, byte[])>();
    private volatile bool connected = true;

    internal ZRpc(TcpClient client) {
        this.client = client;
        client.NoDelay = true;
        writer = new BinaryWriter(client.GetStream());
        new Thread(Read) { IsBackground = true }.Start();
    }

    public bool IsConnected() { return connected; }

    /// <summary>
    /// Only T = ZPackage works in this stub: the wrapper casts the package to T, so any other T
    /// throws at dispatch, where the error is logged. The game's ZRpc instead reads arguments of
    /// several types from the package.
    /// </summary>
    public void Register<T>(string name, Action<ZRpc, T> handler) {
        handlers[name] = (rpc, package) => handler(rpc, (T)(object)package);
        foreach (var packet in waiting.Where(item => item.Name == name).ToArray()) {
            waiting.Remove(packet);
            Dispatch(packet);
        }
    }

    public void Invoke(string name, params object[] parameters) {
        // Only the first argument is sent, and it must be a ZPackage, unlike the game's ZRpc,
        // which serializes every argument of the types it supports.
        byte[] data = ((ZPackage)parameters[0]).GetArray();
        lock (writer) {
            try {
                writer.Write(name);
                writer.Write(data.Length);
                writer.Write(data);
                writer.Flush();
            } catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException) {
                connected = false;
            }
        }
    }

    internal void Poll() {
        while (inbox.TryDequeue(out var packet)) {
            if (handlers.ContainsKey(packet.Name)) Dispatch(packet);
            else waiting.Add(packet);
        }
    }

    internal void Close() {
        connected = false;
        client.Close();
    }

    private void Dispatch((string Name, byte[] Data) packet) {
        try { handlers[packet.Name](this, new ZPackage(packet.Data)); }
        catch (Exception ex) { Console.WriteLine("[Error: ZRpc] " + packet.Name + ": " + ex); }
    }

    private void Read() {
        try {
            var reader = new BinaryReader(client.GetStream());
            while (true) {
                string name = reader.ReadString();
                inbox.Enqueue((name, reader.ReadBytes(reader.ReadInt32())));
            }
        } catch (Exception) {
            connected = false;
        }
    }
}

public class ZNetPeer {
    public ZNetPeer(ZRpc rpc) { m_rpc = rpc; }

    public ZRpc m_rpc;
    public Vector3 m_refPos;
    public bool m_server;
    public string m_playerName = "";
    public ZDOID m_characterID;
    public bool m_publicRefPos;
    internal bool m_ready;

    public bool IsReady() { return m_ready && m_rpc.IsConnected(); }
}

public class World {
    public World(string name, long uid, string dbPath) {
        m_name = name;
        m_uid = uid;
        m_dbPath = dbPath;
    }

    public string m_name;
    public long m_uid;
    private readonly string m_dbPath;

    public string GetDBPath() { return m_dbPath; }
}

public class ZNet : MonoBehaviour {
    public class PlayerInfo {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
    }

    public static ZNet instance;
    public static bool m_loadError;

    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    private List<PlayerInfo> players = new List<PlayerInfo>();
    private readonly ConcurrentQueue<TcpClient> accepted = new ConcurrentQueue<TcpClient>();
    private TcpListener listener;
    private World world;
    private bool server, publicPosition;
    private Vector3 sentPosition;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() { return server; }
    /// <summary>
    /// In this stub every server counts as dedicated, whereas the game tells a dedicated server
    /// apart from a player who hosts one.
    /// </summary>
    public bool IsDedicated() { return server; }
    public World GetWorld() { return world; }
    public List<ZNetPeer> GetPeers() { return peers; }
    public List<PlayerInfo> GetPlayerList() { return players; }
    public bool IsReferencePositionPublic() { return publicPosition; }

    /// <summary>
    /// The world's objects are the host's to create, through ZDOMan, once this returns.
    /// </summary>
    public void StartServer(World world, int port) {
        server = true;
        this.world = world;
        new ZDOMan(world.m_uid);
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() => {
            try { while (true) accepted.Enqueue(listener.AcceptTcpClient()); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
        Console.WriteLine("[Info: ZNet] Dedicated server for world " + world.m_name + " listening on port " + port);
    }

    /// <summary>
    /// Connects, retrying for up to ten seconds while the server starts, and sends the handshake.
    /// The peer is ready once the server answers with its world.
    /// </summary>
    public void Connect(string playerName, int port) {
        new ZDOMan((long)(uint)Guid.NewGuid().GetHashCode() + 1);
        TcpClient client = null;
        for (int attempt = 0; client == null; attempt++) {
            try {
                client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
            } catch (SocketException) when (attempt < 100) {
                client = null;
                Thread.Sleep(100);
            }
        }
        var peer = new ZNetPeer(new ZRpc(client)) { m_server = true };
        Register(peer);
        peer.m_rpc.Register<ZPackage>("ServerHandshake", (rpc, package) => {
            world = new World(package.ReadString(), package.ReadLong(), null);
            Game.m_worldLevel = package.ReadInt();
            peer.m_ready = true;
            Console.WriteLine("[Info: ZNet] Connected to world " + world.m_name);
        });
        peer.m_rpc.Register<ZPackage>("PlayerList", (rpc, package) => {
            var list = new List<PlayerInfo>();
            for (int count = package.ReadInt(); count > 0; count--)
                list.Add(new PlayerInfo { m_name = package.ReadString(), m_characterID = package.ReadZDOID(), m_publicPosition = package.ReadBool() });
            players = list;
        });
        peers.Add(peer);
        Send(peer, "PeerInfo", package => {
            package.Write(playerName);
            package.Write(publicPosition);
        });
    }

    public void SetCharacterID(ZDOID id) { SendToServer("CharacterID", package => package.Write(id)); }

    public void SetPublicReferencePosition(bool value) {
        publicPosition = value;
        SendToServer("PublicPosition", package => package.Write(value));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() {
        listener?.Stop();
        foreach (var peer in peers) peer.m_rpc.Close();
        peers.Clear();
        Console.WriteLine("[Info: ZNet] Shut down");
    }

    internal void SendToServer(string name, Action<ZPackage> body) {
        var server = peers.FirstOrDefault(peer => peer.m_server);
        if (server != null) Send(server, name, body);
    }

    internal void SendToClients(string name, Action<ZPackage> body) {
        foreach (var peer in peers) if (peer.IsReady()) Send(peer, name, body);
    }

    internal static void Send(ZNetPeer peer, string name, Action<ZPackage> body) {
        var package = new ZPackage();
        body(package);
        peer.m_rpc.Invoke(name, package);
    }

    private void Register(ZNetPeer peer) {
        peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, package) => ZDOMan.instance.Receive(peer, package));
        peer.m_rpc.Register<ZPackage>("DestroyZDO", (rpc, package) => ZDOMan.instance.HandleDestroyedZDO(package.ReadZDOID()));
        if (!server) return;
        peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, package) => {
            peer.m_playerName = package.ReadString();
            peer.m_publicRefPos = package.ReadBool();
            peer.m_ready = true;
            Send(peer, "ServerHandshake", reply => {
                reply.Write(world.m_name);
                reply.Write(world.m_uid);
                reply.Write(Game.m_worldLevel);
            });
            ZDOMan.instance.SendAll(peer);
            Console.WriteLine("[Info: ZNet] " + peer.m_playerName + " joined");
            SendPlayerList();
        });
        peer.m_rpc.Register<ZPackage>("RefPos", (rpc, package) => peer.m_refPos = package.ReadVector3());
        peer.m_rpc.Register<ZPackage>("CharacterID", (rpc, package) => {
            peer.m_characterID = package.ReadZDOID();
            SendPlayerList();
        });
        peer.m_rpc.Register<ZPackage>("PublicPosition", (rpc, package) => {
            peer.m_publicRefPos = package.ReadBool();
            SendPlayerList();
        });
    }

    private void SendPlayerList() {
        players = peers.Where(peer => peer.IsReady()).Select(peer => new PlayerInfo {
            m_name = peer.m_playerName, m_characterID = peer.m_characterID, m_publicPosition = peer.m_publicRefPos
        }).ToList();
        SendToClients("PlayerList", package => {
            package.Write(players.Count);
            foreach (var player in players) {
                package.Write(player.m_name);
                package.Write(player.m_characterID);
                package.Write(player.m_publicPosition);
            }
        });
    }

    private void Update() {
        while (accepted.TryDequeue(out var client)) {
            var peer = new ZNetPeer(new ZRpc(client));
            Register(peer);
            peers.Add(peer);
        }
        foreach (var peer in peers.ToArray()) {
            peer.m_rpc.Poll();
            if (peer.m_rpc.IsConnected()) continue;
            peers.Remove(peer);
            Console.WriteLine("[Info: ZNet] " + (peer.m_server ? "Lost the server" : peer.m_playerName + " left"));
            if (server) SendPlayerList();
        }
        var player = Player.m_localPlayer;
        if (!server && player && player.transform.position != sentPosition) {
            sentPosition = player.transform.position;
            SendToServer("RefPos", package => package.Write(sentPosition));
        }
        ZDOMan.instance?.SendChanges();
    }
}
