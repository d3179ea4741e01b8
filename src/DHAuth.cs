using Mirror;
using MongoDB.Driver;
using SwiftAuth.Schemas;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Events;

// ECDH per connection, opened by the server; credentials then travel AES-GCM encrypted.
public class DHAuth : NetworkAuthenticator
{
    public bool HasDH { get; set; }

    // Set by LoginScreen.Host: the client then logs in by itself after the handshake.
    public string username, password;

    public UnityEvent<NetworkConnection> OnAccountCreatedSucessfully = new UnityEvent<NetworkConnection>();
    public UnityEvent<string> OnAccountCreationFailed = new UnityEvent<string>();
    public UnityEvent<string> OnLoginFailed = new UnityEvent<string>();

    // By connectionId: key pairs until the client answers, then derived keys.
    private Dictionary<int, ECDiffieHellman> keyPairs = new Dictionary<int, ECDiffieHellman>();
    private Dictionary<int, byte[]> keys = new Dictionary<int, byte[]>();

    private byte[] clientKey;
    private bool registering;

    public override void OnStartServer()
    {
        NetworkServer.RegisterHandler<DHKeyMessage>(OnServerKeyMessage, false);
        NetworkServer.RegisterHandler<AuthRequestMessage>(OnAuthRequestMessage, false);
    }

    public override void OnServerAuthenticate(NetworkConnection conn)
    {
        ECDiffieHellman keyPair = keyPairs[conn.connectionId] = ECDiffieHellman.Create();
        conn.Send(new DHKeyMessage { publicKey = keyPair.PublicKey.ExportSubjectPublicKeyInfo() });
    }

    private void OnServerKeyMessage(NetworkConnection conn, DHKeyMessage msg)
    {
        if (keyPairs.Remove(conn.connectionId, out ECDiffieHellman keyPair))
            keys[conn.connectionId] = DeriveKey(keyPair, msg.publicKey);
    }

    private void OnAuthRequestMessage(NetworkConnection conn, AuthRequestMessage msg)
    {
        string reason = "Authentication failed";
        try
        {
            string[] credentials = Decrypt(keys[conn.connectionId], msg.credentials).Split('\0');
            string user = credentials[0], pass = credentials[1];
            AccountInformation account = MongoDBConnector.Instance.FindDocument<AccountInformation>("accounts", x => x.username == user);
            if (msg.register && account != null)
                reason = "Account already exists";
            else if (msg.register)
            {
                account = new AccountInformation { username = user, salt = RandomNumberGenerator.GetBytes(16), identifier = Guid.NewGuid().ToString("N") };
                account.hash = Hash(pass, account.salt);
                IMongoDatabase db = MongoDBConnector.Instance.Db;
                db.GetCollection<AccountInformation>("accounts").InsertOne(account);
                db.GetCollection<CharacterInformation>("characters").InsertOne(
                    new CharacterInformation { characterID = account.characterID, identifier = account.identifier, characterName = user });
                reason = "";
            }
            else if (account == null)
                reason = "Account does not exist";
            else if (!CryptographicOperations.FixedTimeEquals(Hash(pass, account.salt), account.hash))
                reason = "Wrong password";
            else
            {
                conn.authenticationData = new AuthInfo { characterID = account.characterID, playerIdentifer = account.identifier };
                reason = "";
            }
        }
        catch (Exception e)
        {
            Debug.Log(e);
        }

        conn.Send(new AuthResponseMessage { reason = reason });
        // A registering client disconnects by itself.
        if (msg.register)
            return;
        if (reason == "")
            ServerAccept(conn);
        else
            ServerReject(conn);
    }

    public void OnClientDisconnect(NetworkConnection conn)
    {
        keyPairs.Remove(conn.connectionId);
        keys.Remove(conn.connectionId);
    }

    public override void OnStartClient()
    {
        NetworkClient.RegisterHandler<DHKeyMessage>(OnClientKeyMessage, false);
        NetworkClient.RegisterHandler<AuthResponseMessage>(OnAuthResponseMessage, false);
    }

    public override void OnClientAuthenticate(NetworkConnection conn)
    {
    }

    private void OnClientKeyMessage(NetworkConnection conn, DHKeyMessage msg)
    {
        using ECDiffieHellman keyPair = ECDiffieHellman.Create();
        clientKey = DeriveKey(keyPair, msg.publicKey);
        conn.Send(new DHKeyMessage { publicKey = keyPair.PublicKey.ExportSubjectPublicKeyInfo() });
        HasDH = true;
        if (!string.IsNullOrEmpty(username))
            Authenticate(username, password);
    }

    public void Authenticate(string user, string pass) => SendCredentials(user, pass, false);

    public void Register(string user, string pass) => SendCredentials(user, pass, true);

    private void SendCredentials(string user, string pass, bool register)
    {
        registering = register;
        NetworkClient.Send(new AuthRequestMessage { register = register, credentials = Encrypt(clientKey, user + "\0" + pass) });
    }

    // An empty reason means success.
    private void OnAuthResponseMessage(NetworkConnection conn, AuthResponseMessage msg)
    {
        if (msg.reason != "")
            (registering ? OnAccountCreationFailed : OnLoginFailed).Invoke(msg.reason);
        else if (registering)
            OnAccountCreatedSucessfully.Invoke(conn);
        else
            ClientAccept(conn);
    }

    private static byte[] DeriveKey(ECDiffieHellman keyPair, byte[] otherPublicKey)
    {
        using ECDiffieHellman other = ECDiffieHellman.Create();
        other.ImportSubjectPublicKeyInfo(otherPublicKey, out _);
        return keyPair.DeriveKeyFromHash(other.PublicKey, HashAlgorithmName.SHA256);
    }

    // Layout: nonce (12 bytes), tag (16 bytes), ciphertext.
    private static byte[] Encrypt(byte[] key, string text)
    {
        byte[] plain = Encoding.UTF8.GetBytes(text);
        byte[] data = new byte[28 + plain.Length];
        RandomNumberGenerator.Fill(data.AsSpan(0, 12));
        using AesGcm aes = new AesGcm(key, 16);
        aes.Encrypt(data.AsSpan(0, 12), plain, data.AsSpan(28), data.AsSpan(12, 16));
        return data;
    }

    private static string Decrypt(byte[] key, byte[] data)
    {
        byte[] plain = new byte[data.Length - 28];
        using AesGcm aes = new AesGcm(key, 16);
        aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] Hash(string pass, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(pass, salt, 100000, HashAlgorithmName.SHA256, 32);
}

public class DHKeyMessage : MessageBase
{
    public byte[] publicKey;

    public override void Serialize(NetworkWriter writer)
    {
        base.Serialize(writer);
        writer.WriteBytesAndSize(publicKey);
    }

    public override void Deserialize(NetworkReader reader)
    {
        base.Deserialize(reader);
        publicKey = reader.ReadBytesAndSize();
    }
}

public class AuthRequestMessage : MessageBase
{
    public bool register;
    public byte[] credentials;

    public override void Serialize(NetworkWriter writer)
    {
        base.Serialize(writer);
        writer.WriteBoolean(register);
        writer.WriteBytesAndSize(credentials);
    }

    public override void Deserialize(NetworkReader reader)
    {
        base.Deserialize(reader);
        register = reader.ReadBoolean();
        credentials = reader.ReadBytesAndSize();
    }
}

public class AuthResponseMessage : MessageBase
{
    public string reason;

    public override void Serialize(NetworkWriter writer)
    {
        base.Serialize(writer);
        writer.WriteString(reason);
    }

    public override void Deserialize(NetworkReader reader)
    {
        base.Deserialize(reader);
        reason = reader.ReadString();
    }
}
