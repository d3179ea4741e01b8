using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Moves its window with the pointer while pressed, unless the press is on one of its buttons.
/// </summary>
public class DraggableUI : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    public bool overButtonInWindow;
    private bool dragging;
    private Vector2 lastPointer;
    private PlayerUI ui;

    // The HUD's cursor position is in canvas units; the mouse is the fallback outside a HUD.
    private Vector2 Pointer => ui != null ? ui.cursorPosition : (Vector2)Input.mousePosition;

    public void OnPointerDown(PointerEventData eventData)
    {
        if (overButtonInWindow)
            return;
        ui = GetComponentInParent<PlayerUI>();
        lastPointer = Pointer;
        dragging = true;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        Move();
        dragging = false;
    }

    private void Update()
    {
        Move();
    }

    private void Move()
    {
        if (!dragging)
            return;
        GetComponent<RectTransform>().anchoredPosition += Pointer - lastPointer;
        lastPointer = Pointer;
    }
}
