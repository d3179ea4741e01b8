using UnityEngine;

/// <summary>
/// Sizes the inventory window to hold its rows of slots.
/// </summary>
public class InventoryScaling : MonoBehaviour
{
    public int columns = 5;
    public float slotHeight = 18;
    // Room for the title bar and the coins below the slots.
    public float extraHeight = 40;

    public void ResizeWindow(int slots)
    {
        RectTransform rect = GetComponent<RectTransform>();
        int rows = (slots + columns - 1) / columns;
        rect.sizeDelta = new Vector2(rect.sizeDelta.x, rows * slotHeight + extraHeight);
    }
}
