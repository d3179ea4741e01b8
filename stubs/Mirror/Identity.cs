// Stand-in for Mirror: networked objects, their SyncVars and components.
namespace Mirror;

public class NetworkIdentity : MonoBehaviour
{
    public uint netId { get; internal set; }
    public bool isServer { get; internal set; }
    public bool isClient { get; internal set; }
    public bool isLocalPlayer { get; internal set; }
    public NetworkConnectionToClient connectionToClient { get; internal set; }
    public Dictionary<int, NetworkConnection> observers => isServer ? NetworkServer.ready : null;
    // In a host the server's object is the client's object.
    internal static Dictionary<uint, NetworkIdentity> spawned = new();
    internal NetworkBehaviour[] behaviours;
    string assetName;
    byte[][][] sent; // each SyncVar's value last sent

    internal static NetworkIdentity Of(GameObject go) => go.GetComponent<NetworkIdentity>() ?? go.AddComponent<NetworkIdentity>();

    internal NetworkBehaviour[] Setup()
    {
        assetName = name.Replace("(Clone)", "").Trim();
        return behaviours = GetComponentsInChildren<NetworkBehaviour>(true);
    }

    static byte[] Bytes(SyncVarInfo v, NetworkBehaviour b)
    {
        var w = new NetworkWriter();
        Sync.Write(w, v.f.FieldType, v.f.GetValue(b));
        return w.ToArray();
    }

    internal void TakeSnapshot() => sent = behaviours.Select(b => Sync.Vars(b.GetType()).Select(v => Bytes(v, b)).ToArray()).ToArray();

    internal void SendSpawn(NetworkConnection c)
        => c.Send(new SpawnMessage { netId = netId, name = assetName, owner = connectionToClient == c, pos = transform.position, payload = sent.SelectMany(b => b.SelectMany(f => f)).ToArray() });

    internal void SendChanges()
    {
        for (int i = 0; i < behaviours.Length; i++)
        {
            var vars = Sync.Vars(behaviours[i].GetType());
            for (int j = 0; j < vars.Length; j++)
            {
                byte[] now = Bytes(vars[j], behaviours[i]);
                if (now.AsSpan().SequenceEqual(sent[i][j])) continue;
                sent[i][j] = now;
                foreach (var c in NetworkServer.ready.Values)
                    if (c != NetworkServer.localConnection) c.Send(new VarMessage { netId = netId, comp = i, index = j, payload = now });
            }
        }
    }

    internal void ReadAll(NetworkReader r)
    {
        foreach (var b in behaviours) foreach (var v in Sync.Vars(b.GetType())) v.f.SetValue(b, Sync.Read(r, v.f.FieldType));
    }

    internal void ApplyVar(VarMessage m)
    {
        var b = behaviours[m.comp];
        var v = Sync.Vars(b.GetType())[m.index];
        object old = v.f.GetValue(b), now = Sync.Read(new(m.payload), v.f.FieldType);
        v.f.SetValue(b, now);
        v.hook?.Invoke(b, [old, now]);
    }

    void OnDestroy()
    {
        if (isServer) NetworkServer.Unspawn(this);
        else spawned.Remove(netId);
    }
}

public class NetworkBehaviour : MonoBehaviour
{
    NetworkIdentity id;
    public NetworkIdentity netIdentity => id ??= GetComponentInParent<NetworkIdentity>();
    public bool isServer => netIdentity?.isServer == true;
    public bool isClient => netIdentity?.isClient == true;
    public bool isLocalPlayer => netIdentity?.isLocalPlayer == true;
    public uint netId => netIdentity?.netId ?? 0;
    public NetworkConnectionToClient connectionToClient => netIdentity?.connectionToClient;
    public virtual void OnStartServer() { }
    public virtual void OnStartClient() { }
    public virtual void OnStartLocalPlayer() { }
}

public class NetworkTransform : NetworkBehaviour
{
    /// <summary>
    /// Only position is synced here. The server copies it each LateUpdate, and the hook moves
    /// clients there in one jump. Mirror's NetworkTransform also syncs rotation and scale and
    /// interpolates between states.
    /// </summary>
    [SyncVar(hook = nameof(Moved))] Vector3 position;
    void LateUpdate() { if (isServer) position = transform.position; }
    void Moved(Vector3 old, Vector3 now) => transform.position = now;
}

public class NetworkAnimator : NetworkBehaviour
{
    public Animator animator;
    void Awake() { if (!animator) animator = GetComponentInChildren<Animator>(true); }
    /// <summary>
    /// This only fires the local Animator and sends nothing, unlike Mirror's NetworkAnimator, which
    /// passes triggers to the other side.
    /// </summary>
    public void SetTrigger(string triggerName) => animator?.SetTrigger(triggerName);
}
