public interface IHandler
{
    void SetupServer();
    void SetupClient();
    void StartServer();
    void StartClient();
    void OnlineSceneLoadedServer();
    void OnlineSceneLoadedClient();
}
