// Stand-in for Mirror: values by reflection; Command, ClientRpc, TargetRpc routed by Harmony prefixes.
using System.Collections;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using static System.Reflection.BindingFlags;

namespace Mirror;

record SyncVarInfo(FieldInfo f, MethodInfo hook);

static class Sync
{
    internal const BindingFlags All = Public | NonPublic | Instance | DeclaredOnly;
    static readonly Dictionary<Type, SyncVarInfo[]> vars = new();
    static readonly Dictionary<Type, MethodInfo[]> rpcs = new();

    static IEnumerable<Type> Chain(Type t) => t == typeof(NetworkBehaviour) ? [] : Chain(t.BaseType).Append(t);

    internal static bool IsRpc(MethodInfo m) => m.GetCustomAttributes().Any(a => a is CommandAttribute or ClientRpcAttribute or TargetRpcAttribute);

    internal static SyncVarInfo[] Vars(Type t)
    {
        if (!vars.TryGetValue(t, out var v))
            vars[t] = v = Chain(t).SelectMany(x => x.GetFields(All)).Where(f => f.IsDefined(typeof(SyncVarAttribute)))
                .Select(f => new SyncVarInfo(f, f.GetCustomAttribute<SyncVarAttribute>().hook is { } h ? t.GetMethod(h, All ^ DeclaredOnly) : null)).ToArray();
        return v;
    }

    internal static MethodInfo[] Rpcs(Type t)
    {
        if (!rpcs.TryGetValue(t, out var m)) rpcs[t] = m = Chain(t).SelectMany(x => x.GetMethods(All)).Where(IsRpc).ToArray();
        return m;
    }

    static bool Text(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(Guid);
    static Type Item(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
    static FieldInfo[] Fields(Type t) => t.GetFields(Public | Instance);

    // Primitives, enums, strings and Guid as text; other types by public fields.
    internal static void Write(NetworkWriter w, Type t, object v)
    {
        // A GameObject, NetworkIdentity or NetworkBehaviour value is written by its public fields
        // like any other class. Mirror writes its netId and finds the spawned object on the
        // receiving side.
        if (t == typeof(byte[])) w.WriteBytesAndSize((byte[])v);
        else if (Text(t)) w.WriteString(v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture));
        else
        {
            if (!t.IsValueType) w.WriteBoolean(v != null);
            if (v is IList l)
            {
                w.WriteInt32(l.Count);
                foreach (var e in l) Write(w, Item(t), e);
            }
            else if (v != null) Put(w, t, v);
        }
    }

    internal static void Put(NetworkWriter w, Type t, object v)
    {
        foreach (var f in Fields(t)) Write(w, f.FieldType, f.GetValue(v));
    }

    internal static object Read(NetworkReader r, Type t)
    {
        if (t == typeof(byte[])) return r.ReadBytesAndSize();
        if (Text(t))
        {
            string s = r.ReadString();
            return s == null || t == typeof(string) ? s : t.IsEnum ? Enum.Parse(t, s) : t == typeof(Guid) ? Guid.Parse(s) : Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
        if (!t.IsValueType && !r.ReadBoolean()) return null;
        if (t.IsArray)
        {
            var a = Array.CreateInstance(Item(t), r.ReadInt32());
            for (int i = 0; i < a.Length; i++) a.SetValue(Read(r, Item(t)), i);
            return a;
        }
        object o = Activator.CreateInstance(t, true);
        if (o is IList l) for (int n = r.ReadInt32(); n > 0; n--) l.Add(Read(r, Item(t)));
        else Fill(r, t, o);
        return o;
    }

    internal static void Fill(NetworkReader r, Type t, object o)
    {
        foreach (var f in Fields(t)) f.SetValue(o, Read(r, f.FieldType));
    }
}

static class Rpc
{
    [ThreadStatic] static bool pass;
    static readonly HashSet<Assembly> done = new();
    static readonly Harmony harmony = new("mirror.standin");

    /// <summary>
    /// Command, ClientRpc and TargetRpc calls are rerouted only after this runs from
    /// NetworkManager.Awake, and only in assemblies loaded by then that reference one named Mirror.
    /// Mirror reroutes them in every networked type from the first call.
    /// </summary>
    internal static void Patch()
    {
        var prefix = new HarmonyMethod(typeof(Rpc).GetMethod(nameof(Prefix), Static | NonPublic));
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            if (!a.IsDynamic && done.Add(a) && a.GetReferencedAssemblies().Any(n => n.Name == "Mirror"))
                foreach (var t in a.GetTypes().Where(t => t.IsSubclassOf(typeof(NetworkBehaviour))))
                    foreach (var m in t.GetMethods(Sync.All).Where(Sync.IsRpc)) harmony.Patch(m, prefix);
    }

    // true runs the method here: a Command on the server, an Rpc on a host's client.
    static bool Prefix(NetworkBehaviour __instance, object[] __args, MethodBase __originalMethod)
    {
        if (pass) return !(pass = false);
        var b = __instance;
        var m = (MethodInfo)__originalMethod;
        if (m.IsDefined(typeof(CommandAttribute)))
        {
            if (!b.isServer && b.isClient) Send(NetworkClient.connection, b, m, __args);
            return b.isServer;
        }
        if (!b.isServer) return false;
        if (!m.IsDefined(typeof(TargetRpcAttribute))) ToClients(b, m, __args);
        else
        {
            var target = m.GetParameters().FirstOrDefault() is { } p && IsConn(p.ParameterType) ? (NetworkConnection)__args[0] : b.connectionToClient;
            if (target != NetworkServer.localConnection) { Send(target, b, m, __args); return false; }
        }
        return b.isClient;
    }

    static bool IsConn(Type t) => typeof(NetworkConnection).IsAssignableFrom(t);

    static void ToClients(NetworkBehaviour b, MethodInfo m, object[] args)
    {
        foreach (var c in NetworkServer.ready.Values) if (c != NetworkServer.localConnection) Send(c, b, m, args);
    }

    static void Send(NetworkConnection c, NetworkBehaviour b, MethodInfo m, object[] args)
    {
        var w = new NetworkWriter();
        var ps = m.GetParameters();
        for (int i = 0; i < ps.Length; i++) if (!IsConn(ps[i].ParameterType)) Sync.Write(w, ps[i].ParameterType, args[i]);
        var id = b.netIdentity;
        c?.Send(new RpcMessage { netId = id.netId, comp = Array.IndexOf(id.behaviours, b), index = Array.IndexOf(Sync.Rpcs(b.GetType()), m), payload = w.ToArray() });
    }

    internal static void Receive(NetworkIdentity id, RpcMessage msg, NetworkConnection c)
    {
        var b = id.behaviours[msg.comp];
        var m = Sync.Rpcs(b.GetType())[msg.index];
        var r = new NetworkReader(msg.payload);
        var args = m.GetParameters().Select(p => IsConn(p.ParameterType) ? c : Sync.Read(r, p.ParameterType)).ToArray();
        pass = true;
        try { m.Invoke(b, args); } finally { pass = false; }
    }
}
