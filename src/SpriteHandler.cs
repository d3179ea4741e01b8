using System.Linq;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sprites are loaded only on the client side. SetupServer sets the instance without loading any,
/// so sprite lookups on a server-only instance find no entries.
/// </summary>
public class SpriteHandler : MonoBehaviour, IHandler
{
    // loaded for clients/hosts
    private Dictionary<Item.ItemType, Sprite[]> loadedSprites = new Dictionary<Item.ItemType, Sprite[]>();

    // instance that is only active clientside
    private static SpriteHandler m_instance;

    // instance getter
    public static SpriteHandler Instance => m_instance;

    // gets the sprite count of a type of item
    public int SpriteCount(Item.ItemType type)
    {
        // Throws KeyNotFoundException for an item type that has no loaded entry.
        return loadedSprites[type].Length;
    }

    // initializes all the sprites
    public void InitializeSprites()
    {
        // for each item type
        foreach (Item.ItemType t in System.Enum.GetValues(typeof(Item.ItemType)).Cast<Item.ItemType>())
        {
            // load sprites
            switch (t)
            {
                // Item types without a case here get no entry, so later lookups for them fail.
                case Item.ItemType.Coin:
                    loadedSprites[t] = Resources.LoadAll<Sprite>("Sprites/Coin/coins");
                    break;
                case Item.ItemType.MobDrop:
                    loadedSprites[t] = Resources.LoadAll<Sprite>("Sprites/MobDrops/mob_drops");
                    break;
                case Item.ItemType.Equip:
                    loadedSprites[t] = Resources.LoadAll<Sprite>("Sprites/Weapon/weapons");
                    break;
            }
        }
    }

    // getters
    public Sprite[] GetAllSprites(Item.ItemType t) => loadedSprites[t];
    public Sprite GetSprite(Item item) 
    {
        try
        {
            // An unknown type or an out-of-range spriteID falls into the catch, which logs both
            // values and returns null. Callers must handle null.
            return loadedSprites[item.type][item.spriteID];
        }
        catch
        {
            Debug.Log(item.type);
            Debug.Log(item.spriteID);
            return null;
        }
    }

    // handler interface methods
    public void SetupClient()
    {
        m_instance = this;
        InitializeSprites();
    }

    public void SetupServer()
    {
        m_instance = this;
    }

    public void StartServer() { }
    public void StartClient() { }
    public void OnlineSceneLoadedServer() { }
    public void OnlineSceneLoadedClient() { }
}

// extension methods
public static class SpriteExtensions
{
    // gets the sprite for a particular item
    public static Sprite GetSprite(this Item i)
    {
        // Relies on SetupClient or SetupServer having run first; before that Instance is null.
        return SpriteHandler.Instance.GetSprite(i);
    }
}
