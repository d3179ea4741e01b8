/*
 * Turns space-separated admin command text into server actions. ParseCommand lowercases the first
 * word, looks it up in a table of handlers and passes each one the word array and the requesting
 * connection. Most handlers reply to the requester with a DebugMessage, using color 10 on success
 * and 12 on error, and "say" also broadcasts through the scene's Chat. Players can be named either
 * by connection id or by character name through the manager's connectionNames map. Unknown
 * commands are ignored without any reply.
 */
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

class CommandParser 
{
    struct CommandDefinition
    {
        public string description;
        public Action<string[], NetworkConnection> action;
    }

    /// <summary>
    /// Keys must stay lowercase, because ParseCommand lowercases the first word before the lookup.
    /// </summary>
    readonly Dictionary<string, CommandDefinition> commandDelegates;
    Chat chat;
    CustomNetworkManager manager;

    public CommandParser(CustomNetworkManager manager)
    {
        this.manager = manager;

        commandDelegates = new Dictionary<string, CommandDefinition>()
        {
            { "help", new CommandDefinition{ description = "help: Prints a list of possible commands/specific command. Useage (help [command])", action = Help } },
            { "say", new CommandDefinition{ description = "say: Sends a message to all clients. Useage (say <msg>)", action = Say } },
            { "playing", new CommandDefinition{ description = "playing: Prints all logged in users with their connection id. Useage (playing)", action = Playing } },
            { "additem", new CommandDefinition{ description = "additem: Adds an item to a players inventory. Useage (additem <playername|playerid> <itemtype> <itemid> [amount])", action = AddItem } },
            { "restart", new CommandDefinition{ description = "restart: Restarts the game server safely", action = Restart } },
            { "tp", new CommandDefinition{ description = "tp: Teleports a player to a specific x and y position. Useage (tp <playername|playerid> <x> <y>", action = Teleport } },
        };

        // This can be null if no Chat exists yet; ParseCommand searches again before each command.
        chat = UnityEngine.Object.FindObjectOfType<Chat>();
    }

    public void ParseCommand(string command, NetworkConnection requester)
    {
        if (chat == null) chat = UnityEngine.Object.FindObjectOfType<Chat>();

        // Splitting on single spaces keeps empty entries, so "tp  bob 1 2" with two spaces gives
        // an empty second word. An empty command yields one empty word, which matches no command.
        string[] segments = command.Split(' ');
        if (segments.Length == 0) return;

        segments[0] = segments[0].ToLower();

        string commandName = segments[0];

        if (commandDelegates.ContainsKey(commandName))
        {
            commandDelegates[commandName].action(segments, requester);
            return;
        }
    }

    // Can search for a networkconnection by name or id
    private NetworkConnection GetConnection(string name)
    {
        // Text made only of digits is treated as a connection id, so a character name made only of
        // digits can't be found by name. Digit strings too large for int make int.Parse throw, and
        // AddItem's catch reports that as a syntax error.
        if (Regex.IsMatch(name, @"^[0-9]+$"))
        {
            if (NetworkServer.connections.TryGetValue(int.Parse(name), out NetworkConnectionToClient val))
            {
                return val;
            }
            else
            {
                return null;
            }
        }
        else
        {
            // The name lookup uses the dictionary's default comparison, which is case-sensitive.
            if(manager.connectionNames.TryGetValue(name, out int id))
            {
                return NetworkServer.connections[id];
            }
            else
            {
                return null;
            }
        }
    }

    private void Teleport(string[] segments, NetworkConnection requester)
    {
        // Needs the command, player, x and y; extra words are ignored, and any failed lookup or
        // parse does nothing and sends no reply.
        if (segments.Length < 4) return;
        NetworkConnection val = GetConnection(segments[1]);
        if (val != null && val.isAuthenticated && val.identity != null && int.TryParse(segments[2], out int x) && int.TryParse(segments[3], out int y))
        {
            // Only whole-number coordinates parse, and the Vector2 sets z to 0.
            val.identity.transform.position = new Vector2(x, y);
        }
    }

    private void Restart(string[] segments, NetworkConnection requester)
    {
        // Ignores its arguments and the requester, and quits the application.
        Application.Quit();
    }

    private void Say(string[] segments, NetworkConnection requester)
    {
        DebugMessage dm = new DebugMessage();

        string message = "";

        if (segments.Length > 1)
        {
            // Rejoins everything after "say" with single spaces, so empty words from doubled
            // spaces come back as double spaces.
            message = string.Join(" ", segments.Skip(1));
            dm.message = "[Server]: " + message;
            dm.color = 13;
        }
        else
        {
            dm.message = "Not enough arguments";
            dm.color = 12;
        }

        if (message != "")
        {
            // On a dedicated server Chat.SendMessage broadcasts this as "SYSTEM" with id 0.
            chat.SendMessage(message);
        }

        // The requester gets back the "[Server]: " echo with color 13, or the argument error with
        // color 12.
        requester.Send(dm);
    }

    private void Help(string[] segments, NetworkConnection requester)
    {
        string text = "";
        // Plain "help" joins every description with newlines and trims the final one. An unknown
        // command name leaves the text empty, and the empty reply is still sent.
        if (segments.Length == 1)
        {
            foreach (KeyValuePair<string, CommandDefinition> kvp in commandDelegates)
            {
                text += kvp.Value.description + "\n";
            }
            if (text.Length > 0) text = text.Substring(0, text.Length - 1);
        }
        else if (commandDelegates.TryGetValue(segments[1].ToLower(), out CommandDefinition definition))
        {
            text = definition.description;
        }

        DebugMessage message = new DebugMessage
        {
            message = text,
            color = 10
        };
        requester.Send(message);
    }

    private void Playing(string[] segments, NetworkConnection requester)
    {
        DebugMessage dm = new DebugMessage();

        string msg = "";

        foreach (KeyValuePair<int, NetworkConnectionToClient> kvp in NetworkServer.connections)
        {
            // Only connections that have authenticated and own a spawned player are listed, one
            // "id: name" line each.
            if (kvp.Value.isAuthenticated && kvp.Value.identity != null)
            {
                string name = kvp.Value.identity.GetComponent<PlayerName>().playerName;

                msg += string.Format("{0}: {1}\n", kvp.Key, name);
            }
        }

        if (msg.Length > 0) msg = msg.Substring(0, msg.Length - 1);

        dm.message = msg;
        dm.color = 10;

        requester.Send(dm);
    }

    private void AddItem(string[] segments, NetworkConnection requester)
    {
        DebugMessage dm = new DebugMessage();
        // Requires five words: command, player, item type number, item id and amount.
        if (segments.Length < 5)
        {
            dm.color = 12;
            dm.message = "Invalid argument count";
            requester.Send(dm);
            return;
        }

        try
        {
            NetworkConnection connection = GetConnection(segments[1]);

            int itemID = int.Parse(segments[3]);

            // The type is given as its integer enum value. A number with no dictionary makes
            // GetItem throw, which is reported as a syntax error.
            Item.ItemType t = (Item.ItemType)int.Parse(segments[2]);

            int amount = int.Parse(segments[4]);

            // For Coin, None or an unknown id, GetItem returns a new empty Item.
            Item item = ItemHandler.Instance.GetItem(t, itemID);
            // Non-stackable items ignore the requested amount and always get 1.
            if (item.stackable)
            {
                item.amount = amount;
            }
            else
            {
                item.amount = 1;
            }

            if (connection != null)
            {
                connection.identity.GetComponent<PlayerInventory>().AddItem(item);
                dm.color = 10;
                dm.message = $"Added {item.name}x{item.amount} to player: {segments[1]}";
            }
            else
            {
                dm.color = 12;
                dm.message = "Player does not exist";
            }
        }
        catch
        {
            dm.color = 12;
            dm.message = "Syntax error";
        }

        requester.Send(dm);
    }
}
