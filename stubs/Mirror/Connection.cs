// Stand-in for Mirror: connections over TCP (frames of length + bytes) or in-process.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Mirror;

public class NetworkConnection
{
    public int connectionId;
    public string address = "localhost";
    public bool isAuthenticated, isReady;
    public NetworkIdentity identity;
    public object authenticationData;
    internal Inbox inbox;
    internal NetworkConnection peer; // in a host: the other end
    internal bool closed, connected, addedPlayer;
    TcpClient tcp;
    Stream stream;
    readonly List<byte[]> pending = new(); // sent before connecting

    /// <summary>
    /// Mirror's Send also takes a channel id; this stub's Send has none, so every message goes over
    /// one stream, or straight into a host peer's inbox.
    /// </summary>
    public bool Send<T>(T msg) where T : MessageBase
    {
        if (closed) return false;
        var w = new NetworkWriter();
        w.WriteInt32(Handlers.Id(msg.GetType()));
        msg.Serialize(w);
        if (peer != null) peer.inbox.Enqueue((peer, 1, w.ToArray()));
        else lock (pending) if (stream == null) pending.Add(w.ToArray()); else Write(w.ToArray());
        return true;
    }

    void Write(byte[] d)
    {
        try { stream.Write(BitConverter.GetBytes(d.Length)); stream.Write(d); } catch { tcp.Close(); }
    }

    public virtual void Disconnect()
    {
        if (closed) return;
        closed = true;
        peer?.inbox.Enqueue((peer, 2, null));
        // Stops sending only, so what was sent still arrives; the read loop closes.
        lock (pending) try { if (stream != null) tcp.Client.Shutdown(SocketShutdown.Send); else tcp?.Close(); } catch { }
        inbox.Enqueue((this, 2, null));
    }

    void Start(TcpClient t)
    {
        t.NoDelay = true;
        t.SendTimeout = 5000;
        lock (pending) { stream = (tcp = t).GetStream(); pending.ForEach(Write); pending.Clear(); }
        inbox.Enqueue((this, 0, null));
        new Thread(() =>
        {
            try
            {
                for (byte[] h = new byte[4], d; ; inbox.Enqueue((this, 1, d)))
                {
                    stream.ReadExactly(h);
                    stream.ReadExactly(d = new byte[BitConverter.ToInt32(h)]);
                }
            }
            catch { }
            tcp.Close();
            inbox.Enqueue((this, 2, null));
        }) { IsBackground = true }.Start();
    }

    internal void ConnectLoop(int port)
    {
        for (; !closed; Thread.Sleep(300))
            try
            {
                lock (pending) tcp = new TcpClient();
                tcp.Connect(address, port);
                lock (pending) if (!closed) Start(tcp); else tcp.Close();
                return;
            }
            catch { tcp.Close(); }
    }

    internal static TcpListener Listen(int port, Inbox inbox)
    {
        var l = new TcpListener(IPAddress.Any, port);
        l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        l.Start();
        int ids = 0;
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var t = l.AcceptTcpClient();
                    try { new NetworkConnectionToClient { connectionId = ++ids, inbox = inbox, address = ((IPEndPoint)t.Client.RemoteEndPoint).Address.ToString() }.Start(t); }
                    catch { t.Close(); }
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
        return l;
    }
}

public class NetworkConnectionToClient : NetworkConnection { }
