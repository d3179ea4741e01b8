using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The dragged item's icon, following the cursor.
/// </summary>
public class ItemDragDisplay : MonoBehaviour
{
    // The icon; this object's Image when not set.
    [SerializeField] private Image image;

    public void SetSprite(Sprite sprite)
    {
        if (image == null)
            image = GetComponent<Image>();
        image.sprite = sprite;
        image.enabled = sprite != null;
    }

    public void UpdatePosition(Vector2 position)
    {
        GetComponent<RectTransform>().anchoredPosition = position;
    }
}
