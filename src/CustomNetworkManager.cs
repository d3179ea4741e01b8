using Mirror;
using SwiftAuth.Schemas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using UnityEngine;
using static Chat;

/// <summary>
/// Only Ticks are sent, not Kind, so DateTimes read back have Kind Unspecified.
/// </summary>
public static class DateTimeReaderWriter
{
    public static void WriteDateTime(this NetworkWriter writer, DateTime dateTime) { writer.WriteInt64(dateTime.Ticks); }
    public static DateTime ReadDateTime(this NetworkReader reader) { return new DateTime(reader.ReadInt64()); }
}

public class CustomNetworkManager : NetworkManager
{
    DHAuth auth;

    /// <summary>
    /// These two maps are written together in OnServerAddPlayer and removed together in
    /// OnServerDisconnect. Keep them in step.
    /// </summary>
    public Dictionary<string, int> connectionNames = new Dictionary<string, int>();
    public Dictionary<int, string> connectionNamesReverse = new Dictionary<int, string>();

    private CommandParser cmdParser;

    public List<Behaviour> handlers;

    /// <summary>
    /// Runs on both Server and Client
    /// Networking is NOT initialized when this fires
    /// </summary>
    public override void OnValidate()
    {
        base.OnValidate();
    }

    /// <summary>
    /// Runs on both Server and Client
    /// </summary>
    public override void Awake()
    {
        base.Awake();

        // auth is null if the authenticator is not a DHAuth. OnServerDisconnect and OnStopClient
        // use it without a check.
        auth = authenticator as DHAuth;

        cmdParser = new CommandParser(this);
    }

    /// <summary>
    /// Runs on both Server and Client
    /// Networking is NOT initialized when this fires
    /// </summary>
    public override void Start()
    {
        base.Start();
    }

    /// <summary>
    /// Runs on both Server and Client
    /// </summary>
    public override void LateUpdate()
    {
        base.LateUpdate();
    }

    /// <summary>
    /// Runs on both Server and Client
    /// </summary>
    public override void OnDestroy()
    {
        base.OnDestroy();
    }

    /// <summary>
    /// Set the frame rate for a headless server.
    /// <para>Override if you wish to disable the frame rate configuration.</para>
    /// </summary>
    public override void ConfigureServerFrameRate()
    {
        base.ConfigureServerFrameRate();
    }

    /// <summary>
    /// Starts a host (server and local client).
    /// </summary>
    public override void StartHost()
    {
        base.StartHost();
    }

    /// <summary>
    /// Called when quitting the application by closing the window / pressing stop in the editor
    /// Networking is NOT initialized when this fires
    /// </summary>
    public override void OnApplicationQuit()
    {
        base.OnApplicationQuit();
    }

    private void ProcessInput(NetworkConnection c, ConsoleMessage m)
    {
        // Admin commands are taken only from the server's own machine.
        if (c.address != "localhost" && !(IPAddress.TryParse(c.address, out IPAddress ip) && IPAddress.IsLoopback(ip)))
            return;

        // Command replies are sent back over this same connection.
        cmdParser.ParseCommand(m.message, c);
    }

    /// <summary>
    /// Changes the scene on the server and all clients.
    /// </summary>
    /// <param name="newSceneName">The name of the new scene.</param>
    public override void ServerChangeScene(string newSceneName)
    {
        base.ServerChangeScene(newSceneName);
    }

    /// <summary>
    /// Called on server when a scene is completed loading, when the scene load was initiated by the server with ServerChangeScene().
    /// </summary>
    /// <param name="sceneName">The name of the new scene.</param>
    public override void OnServerSceneChanged(string sceneName)
    {
        // Handlers are told only when the online scene has loaded.
        if (sceneName == onlineScene)
        {
            // Every entry in handlers must implement IHandler, or the cast yields null and the
            // call throws.
            foreach (Behaviour m in handlers)
            {
                (m as IHandler).OnlineSceneLoadedServer();
            }


        }
    }

    /// <summary>
    /// Called on the server when a new client connects.
    /// <para>Unity calls this on the Server when a Client connects to the Server. Use an override to tell the NetworkManager what to do when a client connects to the server.</para>
    /// </summary>
    /// <param name="conn">Connection from client.</param>
    public override void OnServerConnect(NetworkConnection conn)
    {
        // The colour is set before each log line and reset after, so other console output is not
        // tinted.
        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine("OnServerConnect: {0} from {1}", conn.connectionId, conn.address);
        Console.ResetColor();
        base.OnServerConnect(conn);
    }

    /// <summary>
    /// Called on the server when a client is ready.
    /// <para>The default implementation of this function calls NetworkServer.SetClientReady() to continue the network setup process.</para>
    /// </summary>
    /// <param name="conn">Connection from client.</param>
    public override void OnServerReady(NetworkConnection conn)
    {
        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine("OnServerReady: {0}", conn.connectionId);
        Console.ResetColor();
        base.OnServerReady(conn);
    }

    /// <summary>
    /// Called on the server when a network error occurs for a client connection.
    /// </summary>
    /// <param name="conn">Connection from the client.</param>
    public override void OnServerError(NetworkConnection conn, int errorCode)
    {
        Console.ForegroundColor = ConsoleColor.DarkCyan;
        Console.WriteLine("OnServerError: {0} {1}", conn.connectionId, errorCode);
        Console.ResetColor();
        base.OnServerError(conn, errorCode);
    }

    /// <summary>
    /// Called on the server when a client disconnects.
    /// <para>This is called on the Server when a Client disconnects from the Server. Use an override to decide what should happen when a disconnection is detected.</para>
    /// </summary>
    /// <param name="conn">Connection from client.</param>
    public override void OnServerDisconnect(NetworkConnection conn)
    {
        // The authenticator is notified first, before the name maps are cleared and the base class
        // handles the disconnect.
        auth.OnClientDisconnect(conn);
        Console.ForegroundColor = ConsoleColor.DarkRed;
        Console.WriteLine("OnServerDisconnect: ID {0} from {1}", conn.connectionId, conn.address);
        Console.ResetColor();

        // Only connections that went through OnServerAddPlayer have name entries.
        if (connectionNamesReverse.ContainsKey(conn.connectionId))
        {
            string name = connectionNamesReverse[conn.connectionId];
            connectionNames.Remove(name);
            connectionNamesReverse.Remove(conn.connectionId);
        }

        base.OnServerDisconnect(conn);
    }

    /// <summary>
    /// Called on the server when a client adds a new player with NetworkClient.AddPlayer.
    /// <para>The default implementation for this function creates a new player object from the playerPrefab.</para>
    /// </summary>
    /// <param name="conn">Connection from client.</param>
    public override void OnServerAddPlayer(NetworkConnection conn)
    {
        // authenticationData must be an AuthInfo set during authentication, or this cast throws.
        AuthInfo authInfo = (AuthInfo)conn.authenticationData;


        GameObject player = Instantiate(playerPrefab);
        PlayerInformationSaverLoader playerSaver = player.GetComponent<PlayerInformationSaverLoader>();

        // The character must match both the character id and the player identifier from
        // authentication.
        CharacterInformation pInfo = MongoDBConnector.Instance.FindDocument<CharacterInformation>("characters",
            x => x.characterID == authInfo.characterID && x.identifier == authInfo.playerIdentifer);

        // Indexer assignment: a name that is already present is re-pointed to this connection
        // instead of throwing.
        connectionNames[pInfo.characterName] = conn.connectionId;
        connectionNamesReverse[conn.connectionId] = pInfo.characterName;

        // Saved data is applied before the object is handed to Mirror for this connection.
        playerSaver.LoadInformation(pInfo);

        NetworkServer.AddPlayerForConnection(conn, player);

        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine("OnServerAddPlayer ID: {0:0000}", conn.connectionId);
        Console.ResetColor();
    }


    /// <summary>
    /// Called on the client when connected to a server.
    /// <para>The default implementation of this function sets the client as ready and adds a player. Override the function to dictate what happens when the client connects.</para>
    /// </summary>
    /// <param name="conn">Connection to the server.</param>
    public override void OnClientConnect(NetworkConnection conn)
    {
        base.OnClientConnect(conn);
    }

    /// <summary>
    /// Called on clients when disconnected from a server.
    /// <para>This is called on the client when it disconnects from the server. Override this function to decide what happens when the client disconnects.</para>
    /// </summary>
    /// <param name="conn">Connection to the server.</param>
    public override void OnClientDisconnect(NetworkConnection conn)
    {
        base.OnClientDisconnect(conn);
    }

    public override void OnClientError(NetworkConnection conn, int errorCode)
    {
    }

    public override void OnClientNotReady(NetworkConnection conn)
    {
    }


    // Client Scene Management
    /// <summary>
    /// Called on clients when a scene change is started
    /// </summary>
    /// <param name="newSceneName">Name of the scene that's about to be loaded</param>
    /// <param name="sceneOperation">Scene operation that's about to happen</param>
    /// <param name="customHandling">true to indicate that scene loading will be handled through overrides</param>
    public override void OnClientChangeScene(string newSceneName, SceneOperation sceneOperation, bool customHandling)
    {

    }

    /// <summary>
    /// Called on clients when a scene has completed loaded, when the scene load was initiated by the server.
    /// <para>Scene changes can cause player objects to be destroyed. The default implementation of OnClientSceneChanged in the NetworkManager is to add a player object for the connection if no player object exists.</para>
    /// </summary>
    /// <param name="conn">Connection to the server.</param>
    public override void OnClientSceneChanged(NetworkConnection conn)
    {
        // Marks the client ready only if it is not ready already, then runs the base handling.
        if (!ClientScene.ready)
        {
            ClientScene.Ready(conn);
        }
        base.OnClientSceneChanged(conn);

        foreach (Behaviour m in handlers)
        {
            (m as IHandler).OnlineSceneLoadedClient();
        }
    }
    // Start & Stop
    /// <summary>
    /// Called when a host is started.
    /// <para>NetworkClient and NetworkServer are both initialized and ready to use when this function is called.</para>
    /// </summary>
    public override void OnStartHost()

    {

        // A host sets up both sides of every handler before any StartServer or StartClient runs.
        foreach (Behaviour m in handlers)
        {
            print("Starting handlers");
            (m as IHandler).SetupClient();
            (m as IHandler).SetupServer();

        }

        foreach (Behaviour m in handlers)
        {
            (m as IHandler).StartServer();
            (m as IHandler).StartClient();
        }


    }

    /// <summary>
    /// Called when a server is started - including when a host is started.
    /// <para>NetworkServer is active and ready when this function is called.</para>
    /// </summary>
    public override void OnStartServer()
    {
        // Every handler is set up before any of them is started.
        foreach (Behaviour m in handlers)
        {

            (m as IHandler).SetupServer();

        }

        foreach (Behaviour m in handlers)
        {

            (m as IHandler).StartServer();

        }



        // The false flag lets this message be accepted before authentication. ProcessInput filters
        // it by address.
        NetworkServer.RegisterHandler<ConsoleMessage>(ProcessInput, false);

    }

    /// <summary>
    /// This is called when a client is started.
    /// </summary>
    public override void OnStartClient()
    {
        foreach (Behaviour m in handlers)
        {
            (m as IHandler).SetupClient();

        }

        foreach (Behaviour m in handlers)
        {
            (m as IHandler).StartClient();

        }

        base.OnStartClient();
    }

    /// <summary>
    /// called when a server is stopped (including when a host is stopped)
    /// </summary>
    public override void OnStopServer()
    {
    }

    /// <summary>
    /// This is called when a client is stopped.
    /// </summary>
    public override void OnStopClient()
    {
        // Clears the auth HasDH flag whenever the client stops.
        auth.HasDH = false;
    }

    /// <summary>
    /// called when a host is stopped
    /// </summary>
    public override void OnStopHost()
    {

    }
}
