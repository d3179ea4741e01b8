/*
 * Relays chat text through the server. A client sends a ChatMessage, the server stamps it with the
 * sender's connection id and player name and broadcasts it to all clients, and each client logs it
 * newest-first and raises OnMessageReceived. SetupServer and SetupClient register the handlers for
 * each side, so they must run before any message flows.
 */
using Mirror;
using System.Collections.Generic;
using UnityEngine;

public class Chat : MonoBehaviour, IHandler 
{
    /// <summary>
    /// Sender id to display name, with id 0 preset to "Server"; the client handler only adds
    /// missing ids, so the first name seen for an id is kept.
    /// </summary>
    public Dictionary<int, string> nameTranslationTable = new Dictionary<int, string>() { { 0, "Server" } };

    /// <summary>
    /// Newest message sits at index 0; the list is trimmed to maxMessagesLogged entries.
    /// </summary>
    public List<ChatMessage> messages = new List<ChatMessage>();
    int maxMessagesLogged = 100;

    public delegate void OnMessageReceivedEvent(ChatMessage m);
    public event OnMessageReceivedEvent OnMessageReceived;

    public void SetupServer() 
    {
        NetworkServer.RegisterHandler<ChatMessage>(OnChatMessageServer);
    }

    public void SetupClient() {
        NetworkClient.RegisterHandler<ChatMessage>(OnChatMessageClient);
    }

    [System.Serializable]
    public class ChatMessage : MessageBase 
    {
        public string message;
        public int senderID;
        public string senderName;

        public override void Serialize(NetworkWriter writer)
        {
            base.Serialize(writer);
            writer.WriteString(message);
            writer.WritePackedInt32(senderID);
            writer.WriteString(senderName);
        }

        public override void Deserialize(NetworkReader reader)
        {
            base.Deserialize(reader);
            message = reader.ReadString();
            senderID = reader.ReadPackedInt32();
            senderName = reader.ReadString();
        }
    }

    void OnChatMessageClient(NetworkConnection conn, ChatMessage message) 
    {
        if (!nameTranslationTable.ContainsKey(message.senderID))
        {
            nameTranslationTable.Add(message.senderID, message.senderName);
        }

        // Inserting at the front and removing index 100 once the count reaches 101 keeps only the
        // 100 newest messages.
        messages.Insert(0, message);

        if(messages.Count > maxMessagesLogged)
        {
            messages.RemoveAt(maxMessagesLogged);
        }

        OnMessageReceived?.Invoke(message);
    }

    // Executed on the server when it receives a chat message
    void OnChatMessageServer(NetworkConnection conn, ChatMessage message) 
    {
        // Name and id are overwritten from the sending connection, so whatever the client put in
        // those fields is discarded.
        message.senderName = conn.identity.GetComponent<PlayerName>().playerName;
        message.senderID = conn.connectionId;

        NetworkServer.SendToAll(message);
    }

    // Executes on the local client as part of the Client -> Server -> Client model
    public void SendMessage(string message) 
    {
        // Empty text is dropped before anything is sent or logged.
        if (message.Length == 0) return;

        ChatMessage cm = new ChatMessage { message = message };

        // Send the chat message

        if (NetworkServer.active) 
        {
            // A server with no local client has no player, so the message is tagged id 0 "SYSTEM"
            // and logged here directly, since no client handler runs on this instance.
            if (!NetworkClient.active)
            {
                cm.senderID = 0;
                cm.senderName = "SYSTEM";
                messages.Insert(0, cm);
                if (messages.Count > maxMessagesLogged)
                    messages.RemoveAt(maxMessagesLogged);
            }
            else
            {
                // In host mode the sender fields come from the local connection's player, because
                // this path skips OnChatMessageServer.
                cm.senderID = NetworkServer.localConnection.connectionId;
                cm.senderName = NetworkServer.localConnection.identity.GetComponent<PlayerName>().playerName;
            }

            NetworkServer.SendToAll(cm);
        }
        else 
        {
            // A pure client leaves the sender fields empty; the server fills them in
            // OnChatMessageServer before broadcasting.
            NetworkClient.Send(cm);
        }
    }

    public void StartServer() 
    {
        
    }

    public void StartClient() 
    {
        
    }

    public void OnlineSceneLoadedServer()
    {

    }

    public void OnlineSceneLoadedClient()
    {

    }
}
