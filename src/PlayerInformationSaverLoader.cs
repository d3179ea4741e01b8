/*
 * Moves a character between its "characters" document and the player's components. LoadInformation
 * fills in the name, stats, coins, slots and position, and keeps the document. SaveInformation
 * copies the same values back into that kept document and replaces the stored one with it, so it
 * needs LoadInformation to run first.
 */
using MongoDB.Driver;
using SwiftAuth.Schemas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class PlayerInformationSaverLoader : MonoBehaviour
{
    // The loaded "characters" document; SaveInformation writes the player back into it.
    private CharacterInformation info;

    public void LoadInformation(CharacterInformation info)
    {
        this.info = info;
        PlayerInventory inventory = GetComponent<PlayerInventory>();
        GetComponent<PlayerName>().playerName = info.characterName;
        CopyStats(info, GetComponent<PlayerStats>());
        inventory.coins = info.coins;
        LoadSlots(info.inventory, inventory.items);
        LoadSlots(info.equipment, inventory.equipment);
        // Only x and y are loaded, and the player's current z is kept.
        transform.position = new Vector3(info.posX, info.posY, transform.position.z);
    }

    public void SaveInformation()
    {
        PlayerInventory inventory = GetComponent<PlayerInventory>();
        info.characterName = GetComponent<PlayerName>().playerName;
        // Same helper with the arguments swapped, so it copies from the stats into the document.
        CopyStats(GetComponent<PlayerStats>(), info);
        info.coins = inventory.coins;
        info.inventory = SaveSlots(inventory.items);
        info.equipment = SaveSlots(inventory.equipment);
        info.posX = transform.position.x;
        info.posY = transform.position.y;

        try
        {
            // Matches on both characterID and identifier. ReplaceOne without upsert changes
            // nothing when no document matches.
            MongoDBConnector.Instance.Db.GetCollection<CharacterInformation>("characters")
                .ReplaceOne(x => x.characterID == info.characterID && x.identifier == info.identifier, info);
        }
        catch (Exception e)
        {
            // Logged, so the save loop goes on.
            Debug.Log(e.ToString());
        }
    }

    // Copies PlayerStats' fields to or from the document's fields of the same names.
    private static void CopyStats(object from, object to)
    {
        // Only fields declared by PlayerStats itself are copied, not inherited NetworkBehaviour
        // fields. Each one needs a field of the same name on both objects: GetField gives null for
        // a missing name, and the copy then stops with an exception.
        foreach (FieldInfo field in typeof(PlayerStats).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            to.GetType().GetField(field.Name).SetValue(to, from.GetType().GetField(field.Name).GetValue(from));
    }

    private static void LoadSlots(List<SavedItemSlot> saved, Item[] slots)
    {
        // A saved list longer than the slots is cut short. A shorter list leaves the remaining
        // slots as they were.
        for (int i = 0; i < saved.Count && i < slots.Length; i++)
        {
            // An empty slot is saved as type None, for which GetItem gives the empty item.
            Item item = ItemHandler.Instance.GetItem((Item.ItemType)saved[i].type, saved[i].baseItemID);
            // Empty items keep their default amount.
            if (item.isItem)
                item.amount = saved[i].amount;
            slots[i] = item;
        }
    }

    /// <summary>
    /// Writes one entry per slot, for example 20 for the inventory. An empty slot gets type 0 but
    /// keeps whatever baseItemID and amount it held.
    /// </summary>
    private static List<SavedItemSlot> SaveSlots(Item[] slots) =>
        slots.Select(i => new SavedItemSlot { type = i.isItem ? (int)i.type : 0, baseItemID = i.baseItemID, amount = i.amount }).ToList();
}
