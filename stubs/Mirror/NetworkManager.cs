// Stand-in for Mirror: NetworkManager and NetworkAuthenticator.
namespace Mirror;

public abstract class NetworkAuthenticator : MonoBehaviour
{
    public virtual void OnStartServer() { }
    public virtual void OnStartClient() { }
    public abstract void OnServerAuthenticate(NetworkConnection conn);
    public abstract void OnClientAuthenticate(NetworkConnection conn);
    protected void ServerAccept(NetworkConnection conn) => NetworkManager.singleton.OnServerAuthenticated(conn);
    protected void ClientAccept(NetworkConnection conn) => NetworkManager.singleton.OnClientAuthenticated(conn);
    protected void ServerReject(NetworkConnection conn) { conn.isAuthenticated = false; conn.Disconnect(); }
    protected void ClientReject(NetworkConnection conn) => ServerReject(conn);
}

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager singleton;
    public static string networkSceneName = "";
    public NetworkAuthenticator authenticator;
    public string onlineScene = "";
    public GameObject playerPrefab;
    public List<GameObject> spawnPrefabs = new();
    public string networkAddress = "localhost";
    public int port = 7777; // the transport's setting

    public virtual void Awake() { singleton = this; Rpc.Patch(); }
    public virtual void Start() { }
    public virtual void OnValidate() { }
    public virtual void ConfigureServerFrameRate() { }
    public virtual void OnDestroy() { }
    public virtual void OnApplicationQuit() => StopHost();
    // Handles the queued network events on the main thread.
    public virtual void LateUpdate() { NetworkServer.Update(); NetworkClient.Update(); }

    internal GameObject FindPrefab(string name) => spawnPrefabs.Append(playerPrefab).FirstOrDefault(p => p && p.name == name);

    public void StartServer()
    {
        if (NetworkServer.active) return;
        ConfigureServerFrameRate();
        try { NetworkServer.Listen(port); }
        catch (Exception e) { Debug.Log(e.Message); return; }
        authenticator?.OnStartServer();
        OnStartServer();
        if (!string.IsNullOrEmpty(onlineScene)) ServerChangeScene(onlineScene);
    }

    public virtual void StartHost()
    {
        StartServer();
        if (!NetworkServer.active || NetworkClient.active) return;
        NetworkClient.ConnectLocal();
        authenticator?.OnStartClient();
        OnStartHost();
        OnStartClient();
    }

    public void StartClient()
    {
        if (NetworkClient.active) return;
        NetworkClient.Connect(networkAddress, port);
        authenticator?.OnStartClient();
        OnStartClient();
    }

    public void StopHost() { OnStopHost(); StopClient(); StopServer(); }
    public void StopServer() { if (NetworkServer.active) { OnStopServer(); NetworkServer.Shutdown(); } }
    public void StopClient() { if (NetworkClient.active) { OnStopClient(); NetworkClient.Shutdown(); } }

    // Scenes are nominal; a client gets the scene when accepted.
    public virtual void ServerChangeScene(string newSceneName) => OnServerSceneChanged(networkSceneName = newSceneName);

    internal void OnServerAuthenticated(NetworkConnection conn)
    {
        conn.isAuthenticated = true;
        conn.Send(new SceneMessage { name = networkSceneName });
        OnServerConnect(conn);
    }

    internal void OnClientAuthenticated(NetworkConnection conn)
    {
        conn.isAuthenticated = true;
        OnClientConnect(conn);
    }

    public virtual void OnServerSceneChanged(string sceneName) { }
    public virtual void OnServerConnect(NetworkConnection conn) { }
    public virtual void OnServerReady(NetworkConnection conn) => NetworkServer.SetClientReady(conn);
    public virtual void OnServerError(NetworkConnection conn, int errorCode) { }
    public virtual void OnServerDisconnect(NetworkConnection conn) { if (conn.identity) NetworkServer.Destroy(conn.identity.gameObject); }
    /// <summary>
    /// The player appears where the prefab puts it, with no start positions. Mirror's default
    /// places it at a NetworkStartPosition when one exists.
    /// </summary>
    public virtual void OnServerAddPlayer(NetworkConnection conn) => NetworkServer.AddPlayerForConnection(conn, Instantiate(playerPrefab));
    /// <summary>
    /// Mirror's default readies the client and adds its player. Here it is empty, and both steps
    /// happen in OnClientSceneChanged once the SceneMessage arrives.
    /// </summary>
    public virtual void OnClientConnect(NetworkConnection conn) { }
    public virtual void OnClientDisconnect(NetworkConnection conn) => StopClient();
    public virtual void OnClientError(NetworkConnection conn, int errorCode) { }
    public virtual void OnClientNotReady(NetworkConnection conn) { }
    public virtual void OnClientChangeScene(string newSceneName, SceneOperation sceneOperation, bool customHandling) { }
    public virtual void OnClientSceneChanged(NetworkConnection conn)
    {
        ClientScene.Ready(conn);
        if (!ClientScene.localPlayer) ClientScene.AddPlayer(conn);
    }
    public virtual void OnStartHost() { }
    public virtual void OnStartServer() { }
    public virtual void OnStartClient() { }
    public virtual void OnStopServer() { }
    public virtual void OnStopClient() { }
    public virtual void OnStopHost() { }
}
