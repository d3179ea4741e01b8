/*
 * Acts as the local player's link to the scene's PlayerUI. It attaches that UI on start and passes
 * inventory, coin and equipment redraws through to it. It also holds public input-state flags that
 * the UI writes.
 */
using Mirror;
using System.Collections.Generic;
using UnityEngine;

public class PlayerUIHandler : NetworkBehaviour
{

    #region References
    /// <summary>
    /// Assigned only for the local player, so the forwarding methods below need OnStartLocalPlayer
    /// to have run.
    /// </summary>
    PlayerUI ui;
    #endregion

    #region Conditional Behaviour
    public bool holdingDownAttack;
    public bool editingText;
    public bool draggingItem;
    public bool overUI;

    public bool setup;
    #endregion

    #region Setup
    public override void OnStartLocalPlayer()
    {
        ui = FindObjectOfType<PlayerUI>();
        ui.Setup(gameObject);
        // setup becomes true only after ui.Setup has returned.
        setup = true;
    }
    #endregion

    #region Get From PlayerUI


    public void RedrawOver()
    {
        ui.RedrawOverSlot();
    }

    public void RedrawCoins(int coins)
    {
        ui.RedrawCoins(coins);
    }

    public void RedrawInventory(int slots, List<KeyValuePair<int, Item>> inv)
    {
        ui.RedrawInventory(slots, inv);
    }

    internal void RedrawSlot(int index, Item newItem)
    {
        ui.RedrawSlot(index, newItem);
    }

    internal void RedrawEquipped(int index, Item newItem) 
    {
        ui.RedrawEquipped(index, newItem);
    }

    internal void RedrawAllEquipped(List<KeyValuePair<int, Item>> equips)
    {
        ui.RedrawAllEquipped(equips);
    }
    #endregion
}
