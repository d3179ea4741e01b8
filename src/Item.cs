/*
 * Defines the item value held in inventory and equipment slots, its requirement and stat classes,
 * the BSON catalogue entry, and the conversions between them. Item is a struct, so each slot holds
 * its own copy, and a changed amount must be written back into the array. Its default value is the
 * empty slot. DatabaseHelper turns a catalogue entry into a one-unit Item, and an Item back into
 * an entry without isItem or amount.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

/// <summary>
/// An item in a slot. new Item() is the empty slot (isItem false).
/// </summary>
[System.Serializable]
public struct Item
{
    /// <summary>
    /// The numeric values matter: saved slots store the type as an int, and 0 (None) marks an empty
    /// slot.
    /// </summary>
    public enum ItemType { None = 0, Coin = 1, MobDrop = 2, Equip = 3 }

    public bool isItem;
    public ItemType type;
    public int baseItemID;
    public int spriteID;
    public bool stackable;
    public int amount;
    public int maxStack;
    public int rarity;
    public string desc;
    public string name;
    // The equipment index it goes to: head, neck, offhand, body, weapon, feet, legs.
    public int equipSlot;
    public ItemRequirements requirements;
    public ItemStats stats;

    public Item(int itemID, int spriteID, bool stackable, int rarity, string desc, string name, int maxStack)
    {
        // equipSlot, requirements and stats keep their defaults (0, null, null) for items made
        // this way.
        isItem = true;
        type = ItemType.MobDrop;
        baseItemID = itemID;
        this.spriteID = spriteID;
        this.stackable = stackable;
        amount = 1;
        // A non-stackable item is capped at one. For example, stackable false with maxStack 99
        // gives maxStack 1.
        this.maxStack = stackable ? maxStack : 1;
        this.rarity = rarity;
        this.desc = desc;
        this.name = name;
    }

    // Equipment made this way goes to the weapon slot (index 4).
    public Item(ItemType type, int itemID, int spriteID, int rarity, string desc, string name, ItemRequirements reqs, ItemStats stats)
    {
        isItem = true;
        this.type = type;
        baseItemID = itemID;
        this.spriteID = spriteID;
        amount = 1;
        maxStack = 1;
        this.rarity = rarity;
        this.desc = desc;
        this.name = name;
        // This is set whatever type is passed. stackable stays false, so these items never stack.
        equipSlot = 4;
        requirements = reqs;
        this.stats = stats;
    }
}

[System.Serializable]
public class ItemRequirements
{
    public int level;
    public int strength;
    public int dexterity;
    public int intelligence;
}

[System.Serializable]
public class ItemStats
{
    public int attack;
    public int defense;
    public int hp;
    public int mp;
}

/// <summary>
/// A catalogue entry of the "items" collection.
/// </summary>
[BsonIgnoreExtraElements]
public class SavedBaseItem
{
    [BsonId]
    [BsonIgnoreIfDefault]
    public ObjectId _id;
    public Item.ItemType type;
    public int baseItemID;
    public int spriteID;
    public bool stackable;
    /// <summary>
    /// A catalogue document without maxStack keeps this 1, because the driver only sets fields that
    /// are present.
    /// </summary>
    public int maxStack = 1;
    public int rarity;
    public string desc;
    public string name;
    public int equipSlot;
    public ItemRequirements requirements;
    public ItemStats stats;
}

public static class DatabaseHelper
{
    /// <summary>
    /// Always gives amount 1, so callers set the real amount afterwards. requirements and stats are
    /// classes, so the Item shares the entry's objects rather than holding copies.
    /// </summary>
    public static Item GetGameItem(SavedBaseItem s)
    {
        return new Item
        {
            isItem = true, type = s.type, baseItemID = s.baseItemID, spriteID = s.spriteID, stackable = s.stackable,
            amount = 1, maxStack = s.maxStack, rarity = s.rarity, desc = s.desc, name = s.name, equipSlot = s.equipSlot,
            requirements = s.requirements, stats = s.stats
        };
    }

    /// <summary>
    /// isItem and amount are dropped. _id stays default, so BsonIgnoreIfDefault leaves it out when
    /// the entry is written.
    /// </summary>
    public static SavedBaseItem GetBaseItem(Item i)
    {
        return new SavedBaseItem
        {
            type = i.type, baseItemID = i.baseItemID, spriteID = i.spriteID, stackable = i.stackable, maxStack = i.maxStack,
            rarity = i.rarity, desc = i.desc, name = i.name, equipSlot = i.equipSlot, requirements = i.requirements, stats = i.stats
        };
    }
}
