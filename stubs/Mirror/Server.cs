// Stand-in for Mirror: NetworkServer, NetworkClient and ClientScene.
using System.Net.Sockets;
using static Mirror.NetworkIdentity;
using Object = UnityEngine.Object;

namespace Mirror;

public static class NetworkServer
{
    public static bool active;
    public static Dictionary<int, NetworkConnectionToClient> connections = new();
    public static NetworkConnectionToClient localConnection;
    internal static Dictionary<int, NetworkConnection> ready = new();
    internal static Inbox inbox;
    static readonly Handlers handlers = new();
    static TcpListener listener;
    static uint lastId;

    static NetworkServer()
    {
        handlers.Add<ReadyMessage>((c, m) => NetworkManager.singleton.OnServerReady(c), true);
        handlers.Add<AddPlayerMessage>((c, m) => { if (!c.addedPlayer && !c.identity) NetworkManager.singleton.OnServerAddPlayer(c); c.addedPlayer = true; }, true);
        handlers.Add<RpcMessage>((c, m) => { if (spawned.TryGetValue(m.netId, out var id) && id.connectionToClient == c) Rpc.Receive(id, m, c); }, true);
    }

    public static void RegisterHandler<T>(Action<NetworkConnection, T> handler, bool requireAuthentication = true) where T : MessageBase, new()
        => handlers.Add(handler, requireAuthentication);
    public static void SendToAll<T>(T msg) where T : MessageBase { foreach (var c in connections.Values) c.Send(msg); }

    internal static void Listen(int port) { listener = NetworkConnection.Listen(port, inbox = new()); active = true; }

    internal static void Shutdown()
    {
        active = false;
        listener.Stop();
        foreach (var c in connections.Values) c.Disconnect();
        foreach (var id in spawned.Values) Object.Destroy(id.gameObject);
        connections.Clear(); ready.Clear(); spawned.Clear();
        localConnection = null;
        inbox = null;
    }

    internal static void Update()
    {
        var m = NetworkManager.singleton;
        handlers.Pump(inbox, c => connections.GetValueOrDefault(c.connectionId) == c, c =>
        {
            connections[c.connectionId] = (NetworkConnectionToClient)c;
            if (m.authenticator) m.authenticator.OnServerAuthenticate(c); else m.OnServerAuthenticated(c);
        }, c =>
        {
            connections.Remove(c.connectionId);
            ready.Remove(c.connectionId);
            if (c == localConnection) localConnection = null;
            m.OnServerDisconnect(c);
        });
        // SyncVar changes go out on every server update, found by comparing serialized bytes.
        // Mirror sends changed SyncVars once per syncInterval, 0.1 seconds by default.
        foreach (var id in spawned.Values) if (id.isServer) id.SendChanges();
    }

    // Adds a NetworkIdentity if the object has none.
    public static void Spawn(GameObject obj, NetworkConnection ownerConnection = null)
    {
        var id = Of(obj);
        // Without an active server the call returns silently, while Mirror logs an error.
        if (!active || id.netId != 0) return;
        spawned[id.netId = ++lastId] = id;
        id.isServer = true;
        id.connectionToClient = ownerConnection as NetworkConnectionToClient;
        foreach (var b in id.Setup()) b.OnStartServer();
        id.TakeSnapshot();
        foreach (var c in ready.Values) id.SendSpawn(c);
    }

    public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player)
    {
        conn.identity = Of(player);
        if (!conn.isReady) SetClientReady(conn);
        Spawn(player, conn);
        // This always reports success and replaces any player the connection had. Mirror returns
        // false when the connection already has a player.
        return true;
    }

    public static void SetClientReady(NetworkConnection conn)
    {
        ready[conn.connectionId] = conn;
        conn.isReady = true;
        foreach (var id in spawned.Values) id.SendSpawn(conn);
    }

    public static void Destroy(GameObject obj)
    {
        Unspawn(obj.GetComponent<NetworkIdentity>());
        Object.Destroy(obj);
    }

    internal static void Unspawn(NetworkIdentity id)
    {
        if (id is not null && spawned.Remove(id.netId)) foreach (var c in ready.Values) c.Send(new DestroyMessage { netId = id.netId });
    }
}

public static class NetworkClient
{
    public static bool active;
    public static NetworkConnection connection;
    public static bool isConnected => connection?.connected == true;
    static readonly Handlers handlers = new();
    static Inbox inbox;

    static NetworkClient()
    {
        handlers.Add<SceneMessage>((c, m) => { NetworkManager.singleton.OnClientChangeScene(m.name, SceneOperation.Normal, false); NetworkManager.singleton.OnClientSceneChanged(c); });
        handlers.Add<SpawnMessage>(ClientScene.OnSpawn);
        handlers.Add<DestroyMessage>((c, m) => { if (spawned.Remove(m.netId, out var id)) Object.Destroy(id.gameObject); });
        handlers.Add<VarMessage>((c, m) => spawned.GetValueOrDefault(m.netId)?.ApplyVar(m));
        handlers.Add<RpcMessage>((c, m) => { if (spawned.TryGetValue(m.netId, out var id)) Rpc.Receive(id, m, c); });
    }

    public static void RegisterHandler<T>(Action<NetworkConnection, T> handler, bool requireAuthentication = true) where T : MessageBase, new()
        => handlers.Add(handler, requireAuthentication);
    public static bool Send<T>(T msg) where T : MessageBase => connection?.Send(msg) == true;
    public static void Disconnect() => connection?.Disconnect();

    // Tries until connected or stopped.
    internal static void Connect(string address, int port)
    {
        var c = Start(new NetworkConnection { address = address });
        new System.Threading.Thread(() => c.ConnectLoop(port)) { IsBackground = true }.Start();
    }

    // The host's client: in-process, still serializing.
    internal static void ConnectLocal()
    {
        var s = NetworkServer.localConnection = new() { inbox = NetworkServer.inbox };
        s.peer = Start(new NetworkConnection { peer = s });
        s.inbox.Enqueue((s, 0, null));
        inbox.Enqueue((s.peer, 0, null));
    }

    static NetworkConnection Start(NetworkConnection c)
    {
        active = true;
        c.inbox = inbox = new();
        return connection = c;
    }

    internal static void Shutdown()
    {
        var c = connection;
        active = false;
        connection = null;
        c?.Disconnect();
        ClientScene.Cleanup();
    }

    internal static void Update()
    {
        var m = NetworkManager.singleton;
        handlers.Pump(inbox, c => c == connection, c =>
        {
            if (c != connection) return;
            c.connected = true;
            if (m.authenticator) m.authenticator.OnClientAuthenticate(c); else m.OnClientAuthenticated(c);
        }, c =>
        {
            connection = null;
            ClientScene.Cleanup();
            m.OnClientDisconnect(c);
        });
    }
}

public static class ClientScene
{
    public static bool ready;
    public static NetworkIdentity localPlayer;
    static bool addedPlayer;

    public static bool Ready(NetworkConnection conn) => !ready && (ready = conn.isReady = conn.Send(new ReadyMessage()));
    public static bool AddPlayer(NetworkConnection conn) => !addedPlayer && (addedPlayer = conn.Send(new AddPlayerMessage()));

    internal static void OnSpawn(NetworkConnection conn, SpawnMessage m)
    {
        spawned.TryGetValue(m.netId, out var id);
        if (conn.peer == null && id is null)
        {
            // The prefab is found by the object's name without "(Clone)", among spawnPrefabs and
            // playerPrefab. Mirror finds a registered prefab by its assetId.
            spawned[m.netId] = id = Of(Object.Instantiate(NetworkManager.singleton.FindPrefab(m.name), m.pos, Quaternion.identity));
            id.netId = m.netId;
            id.Setup();
            id.ReadAll(new(m.payload));
        }
        else if (id is null || id.isClient) return;
        id.isClient = true;
        id.isLocalPlayer = m.owner;
        foreach (var b in id.behaviours) b.OnStartClient();
        if (!m.owner) return;
        localPlayer = conn.identity = id;
        foreach (var b in id.behaviours) b.OnStartLocalPlayer();
    }

    internal static void Cleanup()
    {
        foreach (var id in spawned.Values.Where(i => i.isClient).ToList())
        {
            id.isClient = id.isLocalPlayer = false;
            if (!id.isServer && spawned.Remove(id.netId)) Object.Destroy(id.gameObject);
        }
        ready = addedPlayer = false;
        localPlayer = null;
    }
}
