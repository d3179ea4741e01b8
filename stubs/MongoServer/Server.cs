// Stand-in for a MongoDB server: enough of the wire protocol for MongoDB.Driver 2.30, documents in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoServer;

public class Server
{
    readonly TcpListener listener;
    readonly List<TcpClient> clients = new();
    // Seed collections by name (data/NAME.json), copied into every database when it is first used.
    readonly Dictionary<string, List<BsonDocument>> seeds = new();
    readonly Dictionary<string, Dictionary<string, List<BsonDocument>>> dbs = new();
    int lastId;

    public int Port { get; }

    // Arguments: port (default 27017), data folder (default ./data).
    public static void Main(string[] args)
    {
        var s = Start(args.Length > 0 ? int.Parse(args[0]) : 27017, args.Length > 1 ? args[1] : "data");
        Console.WriteLine($"MongoServer listening on 127.0.0.1:{s.Port}, seeds: {string.Join(", ", s.seeds.Keys)}");
        Thread.Sleep(Timeout.Infinite);
    }

    // Port 0 takes a free port; Port then tells which.
    public static Server Start(int port, string dataDir) => new Server(port, dataDir);

    Server(int port, string dataDir)
    {
        if (Directory.Exists(dataDir))
            foreach (var f in Directory.GetFiles(dataDir, "*.json"))
                seeds[Path.GetFileNameWithoutExtension(f)] = BsonDocument.Parse("{d:" + File.ReadAllText(f) + "}")["d"]
                    .AsBsonArray.Select(v => WithId(v.AsBsonDocument, null)).ToList();
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Stop();
        lock (clients)
            clients.ForEach(c => c.Close());
    }

    void Accept()
    {
        try
        {
            while (true)
            {
                var c = listener.AcceptTcpClient();
                lock (clients)
                    clients.Add(c);
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }
        catch (Exception) { } // stopped
    }

    void Serve(TcpClient c)
    {
        try
        {
            var s = c.GetStream();
            var head = new byte[16];
            while (true)
            {
                s.ReadExactly(head);
                int reqId = BitConverter.ToInt32(head, 4), op = BitConverter.ToInt32(head, 12), p = 4;
                var b = new byte[BitConverter.ToInt32(head, 0) - 16];
                s.ReadExactly(b);
                BsonDocument cmd = null;
                uint flags = 0;
                if (op == 2004)
                {
                    // OP_QUERY (the legacy handshake): flags, collection name, skip, return count, query
                    while (b[p++] != 0) { }
                    p += 8;
                    cmd = Doc(b, ref p);
                    if (cmd.GetElement(0).Name == "$query")
                        cmd = cmd[0].AsBsonDocument;
                }
                else if (op == 2013)
                {
                    // OP_MSG: a kind-0 body, and kind-1 document sequences that become its array fields
                    flags = BitConverter.ToUInt32(b, 0);
                    var seqs = new BsonDocument();
                    while (p < b.Length - ((flags & 1) != 0 ? 4 : 0))
                    {
                        if (b[p++] == 0)
                        {
                            cmd = Doc(b, ref p);
                            continue;
                        }
                        int stop = p + BitConverter.ToInt32(b, p), q = p += 4;
                        while (b[p] != 0)
                            p++;
                        var a = new BsonArray();
                        seqs[Encoding.UTF8.GetString(b, q, p++ - q)] = a;
                        while (p < stop)
                            a.Add(Doc(b, ref p));
                    }
                    cmd.Merge(seqs, true);
                }
                else
                    throw new NotSupportedException("opcode " + op);
                var r = Run(cmd).ToBson();
                if ((flags & 2) != 0)
                    continue; // moreToCome: no answer wanted
                // OP_REPLY body: flags, cursor id, starting from, number returned (1); OP_MSG: flags, kind 0
                var body = new byte[op == 2004 ? 20 : 5];
                if (op == 2004)
                    body[16] = 1;
                int[] h = { 16 + body.Length + r.Length, Interlocked.Increment(ref lastId), reqId, op == 2004 ? 1 : 2013 };
                s.Write(h.SelectMany(BitConverter.GetBytes).Concat(body).Concat(r).ToArray());
            }
        }
        catch (Exception) { } // closed
        finally
        {
            lock (clients)
                clients.Remove(c);
            c.Close();
        }
    }

    static BsonDocument Doc(byte[] b, ref int p)
    {
        int n = BitConverter.ToInt32(b, p);
        p += n;
        return BsonSerializer.Deserialize<BsonDocument>(b[(p - n)..p]);
    }

    static BsonDocument Ok(BsonDocument d) => d.Add("ok", 1.0);

    BsonDocument Run(BsonDocument cmd)
    {
        string name = cmd.GetElement(0).Name, db = cmd.GetValue("$db", "admin").AsString;
        try
        {
            lock (dbs)
                switch (name.ToLowerInvariant())
                {
                    case "hello":
                    case "ismaster":
                        // no logicalSessionTimeoutMinutes: no sessions; no topologyVersion: polled monitoring
                        return Ok(new BsonDocument
                        {
                            { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                            { "maxBsonObjectSize", 16777216 }, { "maxMessageSizeBytes", 48000000 },
                            { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
                            { "minWireVersion", 0 }, { "maxWireVersion", 17 }, { "readOnly", false }
                        });
                    case "buildinfo":
                        return Ok(new BsonDocument { { "version", "6.0.0" }, { "versionArray", new BsonArray { 6, 0, 0, 0 } } });
                    case "ping":
                    case "getparameter":
                    case "endsessions":
                    case "killcursors":
                        return Ok(new BsonDocument());
                    case "dropdatabase":
                        dbs.Remove(db);
                        return Ok(new BsonDocument());
                    case "find":
                        return Find(db, cmd[0].AsString, cmd);
                    case "insert":
                        return Insert(Coll(db, cmd[0].AsString), cmd);
                    case "update":
                        return Update(Coll(db, cmd[0].AsString), cmd);
                    default:
                        throw new NotSupportedException("no such command: " + name);
                }
        }
        catch (Exception e)
        {
            return new BsonDocument { { "ok", 0.0 }, { "errmsg", e.Message }, { "code", e is NotSupportedException ? 59 : 2 } };
        }
    }

    List<BsonDocument> Coll(string db, string name)
    {
        if (!dbs.TryGetValue(db, out var cs))
            dbs[db] = cs = seeds.ToDictionary(k => k.Key, k => k.Value.Select(d => (BsonDocument)d.DeepClone()).ToList());
        return cs.TryGetValue(name, out var c) ? c : cs[name] = new();
    }

    BsonDocument Find(string db, string coll, BsonDocument cmd)
    {
        if (cmd.Contains("sort"))
            throw new NotSupportedException("sort is not supported");
        // Only filter, skip and limit are read, so a projection is ignored and whole documents
        // come back. MongoDB would return only the projected fields.
        var f = cmd.GetValue("filter", new BsonDocument()).AsBsonDocument;
        int limit = Math.Abs(cmd.GetValue("limit", 0).ToInt32());
        var r = Coll(db, coll).Where(d => Match(d, f)).Skip(cmd.GetValue("skip", 0).ToInt32()).Take(limit > 0 ? limit : int.MaxValue);
        // Every match goes back in firstBatch with cursor id 0, so the driver never sends getMore.
        // A MongoDB server caps the first batch (101 documents by default) and keeps a cursor open
        // for the rest.
        return Ok(new BsonDocument("cursor", new BsonDocument
        {
            { "firstBatch", new BsonArray(r.Select(d => d.DeepClone())) }, { "id", 0L }, { "ns", db + "." + coll }
        }));
    }

    static BsonDocument Insert(List<BsonDocument> col, BsonDocument cmd)
    {
        var docs = cmd["documents"].AsBsonArray.Select(v => WithId(v.AsBsonDocument, null)).ToList();
        // Documents whose _id is already in the collection are added again. MongoDB rejects them
        // with a duplicate key error, code 11000.
        col.AddRange(docs);
        return Ok(new BsonDocument("n", docs.Count));
    }

    // Replacement updates only (as ReplaceOne sends them), with upsert.
    static BsonDocument Update(List<BsonDocument> col, BsonDocument cmd)
    {
        int n = 0, modified = 0, i = 0;
        var ups = new BsonArray();
        foreach (BsonDocument u in cmd["updates"].AsBsonArray)
        {
            var q = u["q"].AsBsonDocument;
            var rep = u["u"].AsBsonDocument;
            if (rep.Names.Any(k => k.StartsWith("$")))
                throw new NotSupportedException("update operators are not supported, only replacement documents");
            var hits = Enumerable.Range(0, col.Count).Where(k => Match(col[k], q)).Take(u.GetValue("multi", false).ToBoolean() ? int.MaxValue : 1).ToList();
            foreach (var k in hits)
            {
                var nd = (BsonDocument)rep.DeepClone();
                nd.Remove("_id");
                nd.InsertAt(0, new BsonElement("_id", col[k]["_id"]));
                modified += nd.ToBson().SequenceEqual(col[k].ToBson()) ? 0 : 1;
                col[k] = nd;
            }
            n += hits.Count;
            if (hits.Count == 0 && u.GetValue("upsert", false).ToBoolean())
            {
                var id = q.GetValue("_id", null);
                col.Add(WithId((BsonDocument)rep.DeepClone(), id is BsonDocument ? null : id));
                ups.Add(new BsonDocument { { "index", i }, { "_id", col[^1]["_id"] } });
                n++;
            }
            i++;
        }
        var res = Ok(new BsonDocument { { "n", n }, { "nModified", modified } });
        if (ups.Count > 0)
            res["upserted"] = ups;
        return res;
    }

    static BsonDocument WithId(BsonDocument d, BsonValue id)
    {
        if (!d.Contains("_id"))
            d.InsertAt(0, new BsonElement("_id", id ?? ObjectId.GenerateNewId()));
        return d;
    }

    // Equality filters: {field: value}, {field: {$eq: value}}, {$and: [...]}; dotted paths.
    static bool Match(BsonDocument d, BsonDocument f) => f.All(e =>
        e.Name == "$and" ? e.Value.AsBsonArray.All(x => Match(d, x.AsBsonDocument))
        : e.Name.StartsWith("$") ? throw new NotSupportedException("filter " + e.Name + " is not supported")
        : e.Value is BsonDocument o && o.Names.Any(k => k.StartsWith("$"))
            ? o.All(x => x.Name == "$eq" ? Eq(Get(d, e.Name), x.Value) : throw new NotSupportedException("filter " + x.Name + " is not supported"))
        : Eq(Get(d, e.Name), e.Value));

    /// <summary>
    /// Only documents are walked, so a path through an array field finds nothing and counts as
    /// missing. MongoDB applies the rest of the path to each array element.
    /// </summary>
    static BsonValue Get(BsonValue v, string path)
    {
        foreach (var k in path.Split('.'))
            v = v is BsonDocument d && d.TryGetValue(k, out var x) ? x : null;
        return v;
    }

    // A missing field equals null; an array field equals a value it holds.
    static bool Eq(BsonValue a, BsonValue v) =>
        a == null ? v.IsBsonNull : a is BsonArray arr && v is not BsonArray ? arr.Any(x => Same(x, v)) : Same(a, v);

    // Numbers compare by value across int32/int64/double.
    static bool Same(BsonValue a, BsonValue b) => a.IsNumeric && b.IsNumeric ? a.CompareTo(b) == 0 : a.Equals(b);
}
