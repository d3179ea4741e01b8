using UnityEngine;

/// <summary>
/// The item the pointer is dragging: its icon and the slot and window it came from.
/// </summary>
public struct DraggingItem
{
    public enum WindowType { Inventory, Player }

    public Sprite sprite;
    public int slot;
    public WindowType draggedFrom;
}
