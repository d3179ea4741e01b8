/*
 * Holds the item catalogue, keyed by item type and then by base item id, and keeps it in step with
 * the MongoDB "items" collection. InitializeItems loads every stored item, then upserts every item
 * held in memory back to the database, so items added through AddMobDrop or AddWeapon are saved on
 * the next load. SetupServer sets the static Instance and loads the catalogue, while SetupClient
 * only sets Instance. GetItem returns the stored Item for a known id and a new empty Item
 * otherwise.
 */
using MongoDB.Driver;
using MongoDB.Bson;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System;

public class ItemHandler : MonoBehaviour, IHandler
{
    private static ItemHandler m_instance;
    public static ItemHandler Instance
    {
        get
        {
            return m_instance;
        }
    }

    /// <summary>
    /// Coin and None never get an inner dictionary, so indexing them throws; GetItem checks for
    /// them before indexing.
    /// </summary>
    private Dictionary<Item.ItemType, Dictionary<int, Item>> items = new Dictionary<Item.ItemType, Dictionary<int, Item>>();

    public int ItemCount(Item.ItemType type)
    {
        // Throws for a type that has no dictionary, such as Coin, or for any type before
        // InitializeItems has run.
        return items[type].Count;
    }

    public void InitializeItems()
    {
        foreach (Item.ItemType type in Enum.GetValues(typeof(Item.ItemType)).Cast<Item.ItemType>())
        {
            if (type == Item.ItemType.Coin || type == Item.ItemType.None)
                continue;

            // Existing inner dictionaries are kept, so calling this again keeps items already
            // added in memory.
            if (!items.ContainsKey(type))
                items[type] = new Dictionary<int, Item>();
        }

        // Load from DB
        IMongoCollection<SavedBaseItem> col = MongoDBConnector.Instance.Db.GetCollection<SavedBaseItem>("items");

        using (var cursor = col.Find(new BsonDocument()).ToCursor())
        {
            while(cursor.MoveNext())
            {
                foreach (SavedBaseItem item in cursor.Current)
                {
                    // Stored items overwrite in-memory ones with the same type and id; a stored
                    // item typed Coin or None throws here.
                    items[item.type][item.baseItemID] = DatabaseHelper.GetGameItem(item);
                }
            }
        }

        // Add the newly added items to database
        foreach (KeyValuePair<Item.ItemType, Dictionary<int, Item>> pair in items)
        {
            foreach (KeyValuePair<int, Item> pair2 in pair.Value)
            {
                AddItemToDatabase(pair2.Value);
            }
        }
    }

    public Dictionary<int, Item> GetItemDictionaryOfType(Item.ItemType t)
    {
        // The whole catalogue is reloaded and rewritten on each call.
        InitializeItems();
        return items[t];
    }

    internal List<Item> GetAllItemsOfType(Item.ItemType t)
    {
        List<Item> retVal = new List<Item>();

        foreach(KeyValuePair<int, Item> pair in GetItemDictionaryOfType(t))
        {
            retVal.Add(pair.Value);
        }

        return retVal;
    }

    public bool AddItemToDatabase(Item m)
    {
        SavedBaseItem i = DatabaseHelper.GetBaseItem(m);
        IMongoCollection<SavedBaseItem> col = MongoDBConnector.Instance.Db.GetCollection<SavedBaseItem>("items");

        // Matching on id and type together, with upsert on, keeps one document per pair and
        // inserts it when absent.
        var filter = Builders<SavedBaseItem>.Filter.Eq("baseItemID", m.baseItemID) & Builders<SavedBaseItem>.Filter.Eq("type", (short)m.type);
        var options = new ReplaceOptions { IsUpsert = true };
        try
        {
            // Failures are logged and returned as false rather than thrown.
            col.ReplaceOne(filter, i, options);
            return true;
        }
        catch(Exception e)
        {
            Debug.Log(e.ToString());
            return false;
        }
    }

    // Creation functions for easier code writing
    public bool AddMobDrop(int itemID, int spriteID, bool stackable, int rarity, string desc, string name, int maxStack = 64)
    {
        // A duplicate id keeps the existing entry and returns false, whereas AddWeapon always
        // overwrites.
        if(!items[Item.ItemType.MobDrop].ContainsKey(itemID))
        {
            items[Item.ItemType.MobDrop][itemID] = new Item(itemID, spriteID, stackable, rarity, desc, name, maxStack);
            return true;
        }

        return false;
    }

    public bool AddWeapon(Item.ItemType type, int itemID, int spriteID, int rarity, string desc, string name, ItemRequirements reqs, ItemStats stats)
    {
        items[type][itemID] = new Item(type, itemID, spriteID, rarity, desc, name, reqs, stats);

        return true;
    }

    public Item GetItem(Item.ItemType type, int itemID)
    {
        // These types have no dictionary, so an empty Item is returned instead of indexing.
        if (type == Item.ItemType.Coin || type == Item.ItemType.None)
            return new Item();

        if (items[type].TryGetValue(itemID, out Item val))
        {
            return val;
        }

        return new Item();
    }

    public void SetupClient()
    {
        m_instance = this;
    }

    public void SetupServer()
    {
        m_instance = this;

        InitializeItems();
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
