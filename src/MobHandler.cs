/*
 * Holds the mob catalogue from the "mobs" collection and the animator for each sprite id.
 * SetupServer loads every document into a dictionary keyed by mobID, and spawners look their mob
 * up there. SetupClient only sets the instance, so on a client the dictionary stays empty.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using UnityEngine;

/// <summary>
/// A "mobs" document: what a spawner's mobID spawns.
/// </summary>
[BsonIgnoreExtraElements]
public class MobInfo
{
    public class Drop
    {
        public Item.ItemType type;
        public int           baseItemID;
        public int           amount;
        // 0 to 1
        public double        chance;
    }

    public int        mobID;
    public int        spriteID;
    public int        hp;
    public int        xp;
    public List<Drop> drops = new List<Drop>();
}

public class MobHandler : MonoBehaviour, IHandler
{
    private static MobHandler m_instance;

    public static MobHandler Instance => m_instance;

    // Indexed by a mob's spriteID.
    [SerializeField] private RuntimeAnimatorController[] mobAnimators;

    private Dictionary<int, MobInfo> mobs = new Dictionary<int, MobInfo>();

    /// <summary>
    /// An unknown mobID throws KeyNotFoundException, which includes every id on a client.
    /// </summary>
    public MobInfo GetMobInfo(int mobID) => mobs[mobID];

    public RuntimeAnimatorController GetAnimatorFromSpriteID(int id)
    {
        // A missing array or an out-of-range id gives null instead of throwing.
        return mobAnimators != null && id >= 0 && id < mobAnimators.Length ? mobAnimators[id] : null;
    }

    public void SetupServer()
    {
        m_instance = this;

        // The empty BsonDocument filter matches every document in the collection.
        foreach (MobInfo info in MongoDBConnector.Instance.Db.GetCollection<MobInfo>("mobs").Find(new BsonDocument()).ToList())
        {
            // If two documents share a mobID, the one read later replaces the earlier one.
            mobs[info.mobID] = info;
        }
    }

    public void SetupClient()
    {
        m_instance = this;
    }

    public void StartServer() { }
    public void StartClient() { }
    public void OnlineSceneLoadedServer() { }
    public void OnlineSceneLoadedClient() { }
}
