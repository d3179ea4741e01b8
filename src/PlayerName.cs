/*
 * Syncs the player's display name from the server to the clients.
 */
using Mirror;

public class PlayerName : NetworkBehaviour
{
    [SyncVar] public string playerName;
}
