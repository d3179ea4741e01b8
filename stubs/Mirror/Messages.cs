// Stand-in for Mirror: attributes, writer/reader, messages and their handlers.
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using UnityEngine;
using System.IO;

namespace Mirror;

public class SyncVarAttribute : Attribute { public string hook; }
public class CommandAttribute : Attribute { }
public class ClientRpcAttribute : Attribute { }
public class TargetRpcAttribute : Attribute { }
public enum SceneOperation { Normal, LoadAdditive, UnloadAdditive }

public class NetworkWriter
{
    readonly BinaryWriter w = new(new MemoryStream());
    public byte[] ToArray() => ((MemoryStream)w.BaseStream).ToArray();
    public void WriteBoolean(bool v) => w.Write(v);
    public void WriteInt16(short v) => w.Write(v);
    public void WriteInt32(int v) => w.Write(v);
    public void WriteInt64(long v) => w.Write(v);
    public void WriteSingle(float v) => w.Write(v);
    public void WritePackedInt32(int v) => w.Write7BitEncodedInt(v);
    public void WriteString(string v) { w.Write(v != null); if (v != null) w.Write(v); }
    public void WriteBytesAndSize(byte[] v) { WritePackedInt32(v?.Length ?? -1); if (v != null) w.Write(v); }
    public void WriteVector2(Vector2 v) { w.Write(v.x); w.Write(v.y); }
    public void WriteGuid(Guid v) => w.Write(v.ToByteArray());
}

public class NetworkReader
{
    readonly BinaryReader r;
    public NetworkReader(byte[] data) => r = new(new MemoryStream(data));
    public bool ReadBoolean() => r.ReadBoolean();
    public short ReadInt16() => r.ReadInt16();
    public int ReadInt32() => r.ReadInt32();
    public long ReadInt64() => r.ReadInt64();
    public float ReadSingle() => r.ReadSingle();
    public int ReadPackedInt32() => r.Read7BitEncodedInt();
    public string ReadString() => r.ReadBoolean() ? r.ReadString() : null;
    public byte[] ReadBytesAndSize() { int n = ReadPackedInt32(); return n < 0 ? null : r.ReadBytes(n); }
    public Vector2 ReadVector2() => new(r.ReadSingle(), r.ReadSingle());
    public Guid ReadGuid() => new(r.ReadBytes(16));
}

public abstract class MessageBase
{
    /// <summary>
    /// Here a message type that does not override these sends and reads no fields, whereas Mirror
    /// generates serialization of its public fields.
    /// </summary>
    public virtual void Serialize(NetworkWriter writer) { }
    public virtual void Deserialize(NetworkReader reader) { }
}

// The stand-in's own messages: one layout, the type says what it means.
class Msg : MessageBase
{
    public uint netId;
    public int comp, index;
    public byte[] payload;
    public string name;
    public bool owner;
    public Vector3 pos;
    public override void Serialize(NetworkWriter w) => Sync.Put(w, typeof(Msg), this);
    public override void Deserialize(NetworkReader r) => Sync.Fill(r, typeof(Msg), this);
}
class SceneMessage : Msg { }
class ReadyMessage : Msg { }
class AddPlayerMessage : Msg { }
class SpawnMessage : Msg { }
class DestroyMessage : Msg { }
class VarMessage : Msg { }
class RpcMessage : Msg { }

// Events for a side's main thread: kind 0 connected, 1 data, 2 disconnected.
class Inbox : System.Collections.Concurrent.ConcurrentQueue<(NetworkConnection c, int kind, byte[] data)> { }

class Handlers : Dictionary<int, (Func<MessageBase> make, Action<NetworkConnection, MessageBase> run, bool auth)>
{
    // FNV-1a of the type's full name: the same in every process
    internal static int Id(Type t) => (int)t.FullName.Aggregate(2166136261, (h, c) => (h ^ c) * 16777619);

    internal void Add<T>(Action<NetworkConnection, T> a, bool auth = false) where T : MessageBase, new() => this[Id(typeof(T))] = (() => new T(), (c, m) => a(c, (T)m), auth);

    internal void Pump(Inbox q, Func<NetworkConnection, bool> known, Action<NetworkConnection> open, Action<NetworkConnection> close)
    {
        for (int n = q?.Count ?? 0; n > 0 && q.TryDequeue(out var e); n--)
        {
            var c = e.c;
            if (e.kind == 0) open(c);
            else if (!known(c)) continue;
            else if (e.kind == 2) { c.Disconnect(); close(c); }
            else if (!c.closed)
            {
                var r = new NetworkReader(e.data);
                // Here a message that needs authentication, arriving from a connection not yet
                // authenticated, is dropped and the connection stays open. Mirror logs a warning
                // and disconnects it.
                if (!TryGetValue(r.ReadInt32(), out var h) || h.auth && !c.isAuthenticated) continue;
                try { var m = h.make(); m.Deserialize(r); h.run(c, m); }
                catch (Exception x) { Debug.Log(x); }
            }
        }
    }
}
