using TMPro;
using UnityEngine;

/// <summary>
/// The window describing the item under the pointer. PlayerUI shows it while showWindow is set and
/// hides it 0.5 s after timeAtHide.
/// </summary>
public class ItemWindow : MonoBehaviour
{
    public bool showWindow;
    public float timeAtHide;

    [SerializeField] private TextMeshProUGUI itemName;
    [SerializeField] private TextMeshProUGUI itemDesc;
    [SerializeField] private TextScaling textScaling;
    private bool resize;

    private void Awake()
    {
        if (textScaling == null)
            textScaling = GetComponentInChildren<TextScaling>(true);
    }

    public void ShowWindow()
    {
        if (!gameObject.activeSelf)
            gameObject.SetActive(true);
    }

    public void HideWindow()
    {
        if (gameObject.activeSelf)
            gameObject.SetActive(false);
    }

    public void ShowItem(Item item)
    {
        itemName.SetText(item.name);
        itemDesc.SetText(item.desc);
        resize = true;
    }

    // Resized once the window runs, as TextScaling only knows its RectTransform after its Start.
    private void LateUpdate()
    {
        if (resize)
            textScaling.ResizeWindow();
        resize = false;
    }
}
