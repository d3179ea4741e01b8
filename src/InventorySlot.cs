using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// One slot of the inventory or (windowType Player, slotNumber the equipment index) of the player
/// window. Pointer events tell PlayerUI what is under the pointer and drive dragging.
/// </summary>
public class InventorySlot : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    public int slotNumber;
    public Item currentItem;
    [SerializeField] private DraggingItem.WindowType windowType;
    // The item's icon; the first Image in the slot when not set.
    [SerializeField] private Image itemImage;
    // Optional stack size text.
    [SerializeField] private TextMeshProUGUI amountText;
    private PlayerUI ui;

    private PlayerUI UI
    {
        get
        {
            if (ui == null)
                ui = GetComponentInParent<PlayerUI>();
            if (ui == null)
                ui = FindObjectOfType<PlayerUI>();
            return ui;
        }
    }

    public void UpdateDisplay(Item item)
    {
        currentItem = item;
        if (itemImage == null)
            itemImage = GetComponentInChildren<Image>(true);
        itemImage.sprite = item.isItem ? item.GetSprite() : null;
        itemImage.enabled = itemImage.sprite != null;
        if (amountText != null)
            amountText.SetText(item.isItem && item.amount > 1 ? item.amount.ToString() : "");
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        UI.overSlot = true;
        UI.slotOverIndex = slotNumber;
        UI.overType = windowType;
        UI.RedrawOverSlot();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        UI.overSlot = false;
        UI.HideItemDisplay(windowType);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (!currentItem.isItem)
            return;
        UI.currentDraggingItem = new DraggingItem { sprite = itemImage.sprite, slot = slotNumber, draggedFrom = windowType };
        UI.doingDrag = true;
        UI.ShowDragIcon();
    }

    // The up goes to the pressed slot; PlayerUI knows the slot under the pointer.
    public void OnPointerUp(PointerEventData eventData)
    {
        if (!UI.doingDrag)
            return;
        UI.AttemptDragAndDrop();
        UI.doingDrag = false;
        UI.currentDraggingItem = new DraggingItem();
        UI.HideDragIcon();
    }
}
