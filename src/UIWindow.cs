using UnityEngine;
using UnityEngine.EventSystems;

public class UIWindow : MonoBehaviour, IPointerDownHandler
{
    // the window type for this window
    private DraggingItem.WindowType windowType;

    // whether the window should show upon activation

    public bool showWindow;

    // draggable component
    private DraggableUI draggable;

    // whether it has draggable
    private bool hasDrag;

    // called on start
    private void Start()
    {
        hasDrag = TryGetComponent<DraggableUI>(out draggable);
        // showWindow starts out matching whether the object is active.
        showWindow = gameObject.activeSelf;
    }

    // set the status of the window in the player as well
    public void ShowWindow()
    {
        showWindow = true;
        gameObject.SetActive(true);
    }

    public void HideWindow()
    {
        showWindow = false;
        gameObject.SetActive(false);
        if (hasDrag)
        {
            // Cleared so the over-button flag doesn't stay set while the window is hidden.
            draggable.overButtonInWindow = false;
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Needs a PlayerUI on a parent; it is looked up on every press.
        GetComponentInParent<PlayerUI>().BringToFront(this);
    }
}
