using Mirror;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The server holds the inventory; the owner's HUD gets every change through TargetRpcs.
/// </summary>
public class PlayerInventory : NetworkBehaviour
{
    #region Data
    public int slots = 20;
    // Copper total.
    public int coins;
    public Item[] items = new Item[20];
    // Head, neck, offhand, body, weapon, feet, legs (PlayerUI's order).
    public Item[] equipment = new Item[7];

    private PlayerUIHandler uiHandler;
    // Single slot redraws wait for the whole inventory to be drawn once.
    private bool drawn;
    #endregion

    #region Setup
    private void Awake()
    {
        uiHandler = GetComponent<PlayerUIHandler>();
        if (items.Length != slots)
            System.Array.Resize(ref items, slots);
    }

    public override void OnStartLocalPlayer()
    {
        StartCoroutine(RequestInventory());
    }

    private IEnumerator RequestInventory()
    {
        // The HUD is bound by PlayerUIHandler.OnStartLocalPlayer, which may run after this one.
        while (!uiHandler.setup)
            yield return null;
        CmdRequestInventory();
    }
    #endregion

    #region Server
    /// <summary>
    /// Returns false when nothing fit. Stackable items fill matching stacks first, then free slots.
    /// </summary>
    public bool AddItem(Item item)
    {
        if (item.type == Item.ItemType.Coin)
        {
            coins += item.amount;
            if (Online)
                TargetRedrawCoins(connectionToClient, coins);
            return true;
        }
        if (!item.isItem || item.amount <= 0)
            return false;

        int start = item.amount;
        int cap = item.stackable ? Mathf.Max(1, item.maxStack) : 1;
        // The first pass tops up matching stacks, the second takes free slots.
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < items.Length && item.amount > 0; i++)
            {
                Item s = items[i];
                bool same = item.stackable && s.isItem && s.type == item.type && s.baseItemID == item.baseItemID;
                if (pass == 0 ? !same : s.isItem)
                    continue;
                if (!s.isItem)
                {
                    s = item;
                    s.amount = 0;
                }
                int add = Mathf.Min(cap - s.amount, item.amount);
                if (add <= 0)
                    continue;
                s.amount += add;
                item.amount -= add;
                items[i] = s;
                SendSlot(DraggingItem.WindowType.Inventory, i);
            }
        }
        return item.amount < start;
    }

    [Command]
    public void CmdRequestInventory()
    {
        TargetRedrawAll(connectionToClient, items, equipment, coins);
    }

    /// <summary>
    /// An Equip item in the inventory goes to its equipment slot (what was there comes back to its
    /// place); an equipped item goes to the first free inventory slot.
    /// </summary>
    [Command]
    public void CmdEquipDeEquipItem(int slot, DraggingItem.WindowType type)
    {
        if (type == DraggingItem.WindowType.Inventory && slot >= 0 && slot < items.Length && items[slot].type == Item.ItemType.Equip)
        {
            Swap(slot, items[slot].equipSlot, type, DraggingItem.WindowType.Player);
        }
        else if (type == DraggingItem.WindowType.Player)
        {
            Swap(slot, System.Array.FindIndex(items, i => !i.isItem), type, DraggingItem.WindowType.Inventory);
        }
    }

    [Command]
    public void CmdSwapInventorySlot(int fromSlot, int toSlot, DraggingItem.WindowType fromType, DraggingItem.WindowType toType)
    {
        Swap(fromSlot, toSlot, fromType, toType);
    }

    /// <summary>
    /// Swaps two slots when a is an item and each equipment slot ends up empty or holding an Equip
    /// item of its own index.
    /// </summary>
    private void Swap(int a, int b, DraggingItem.WindowType ta, DraggingItem.WindowType tb)
    {
        Item[] x = Slots(ta);
        Item[] y = Slots(tb);
        if (a < 0 || b < 0 || a >= x.Length || b >= y.Length || (x == y && a == b) || !x[a].isItem)
            return;
        if (!Fits(x[a], tb, b) || !Fits(y[b], ta, a))
            return;

        Item t = x[a];
        x[a] = y[b];
        y[b] = t;
        SendSlot(ta, a);
        SendSlot(tb, b);
    }

    private Item[] Slots(DraggingItem.WindowType t)
    {
        return t == DraggingItem.WindowType.Player ? equipment : items;
    }

    private bool Fits(Item item, DraggingItem.WindowType t, int index)
    {
        return t == DraggingItem.WindowType.Inventory || !item.isItem || (item.type == Item.ItemType.Equip && item.equipSlot == index);
    }

    private bool Online => isServer && connectionToClient != null;

    private void SendSlot(DraggingItem.WindowType t, int index)
    {
        if (Online)
            TargetRedrawSlot(connectionToClient, t, index, Slots(t)[index]);
    }
    #endregion

    #region Client
    [TargetRpc]
    public void TargetRedrawAll(NetworkConnection target, Item[] inv, Item[] equip, int coinTotal)
    {
        List<KeyValuePair<int, Item>> invList = new List<KeyValuePair<int, Item>>();
        List<KeyValuePair<int, Item>> equipList = new List<KeyValuePair<int, Item>>();
        for (int i = 0; i < inv.Length; i++)
            invList.Add(new KeyValuePair<int, Item>(i, inv[i]));
        for (int i = 0; i < equip.Length; i++)
            equipList.Add(new KeyValuePair<int, Item>(i, equip[i]));

        uiHandler.RedrawInventory(inv.Length, invList);
        uiHandler.RedrawAllEquipped(equipList);
        uiHandler.RedrawCoins(coinTotal);
        drawn = true;
    }

    [TargetRpc]
    public void TargetRedrawSlot(NetworkConnection target, DraggingItem.WindowType type, int index, Item item)
    {
        if (!drawn)
            return;
        if (type == DraggingItem.WindowType.Player)
            uiHandler.RedrawEquipped(index, item);
        else
            uiHandler.RedrawSlot(index, item);
        uiHandler.RedrawOver();
    }

    [TargetRpc]
    public void TargetRedrawCoins(NetworkConnection target, int coinTotal)
    {
        if (drawn)
            uiHandler.RedrawCoins(coinTotal);
    }
    #endregion
}
