using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Drops are rolled when the mob is set up and go to the player who dealt the most damage.
/// </summary>
public class MobDrops : MonoBehaviour
{
    private List<Item> drops = new List<Item>();

    public void GenerateDrops(MobInfo info)
    {
        drops.Clear();

        foreach (MobInfo.Drop drop in info.drops)
        {
            if (Random.value > drop.chance) continue;

            // The catalogue holds no coins: a coin drop is an item of type Coin whose amount is
            // copper.
            Item item = drop.type == Item.ItemType.Coin
                ? new Item { isItem = true, type = Item.ItemType.Coin, stackable = true }
                : ItemHandler.Instance.GetItem(drop.type, drop.baseItemID);

            if (!item.isItem) continue;

            item.amount = item.stackable ? drop.amount : 1;
            drops.Add(item);
        }
    }

    public void DropItems()
    {
        GameObject      attacker  = GetComponent<MobDamageHandler>().TopAttacker;
        PlayerInventory inventory = attacker != null ? attacker.GetComponent<PlayerInventory>() : null;

        if (inventory == null) return;

        foreach (Item item in drops)
        {
            inventory.AddItem(item);
        }

        drops.Clear();
    }
}
