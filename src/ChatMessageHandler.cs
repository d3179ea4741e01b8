using TMPro;
using UnityEngine;

/// <summary>
/// One line of the chat panel.
/// </summary>
public class ChatMessageHandler : MonoBehaviour
{
    // The line's text; the first TextMeshProUGUI in the line when not set.
    [SerializeField] private TextMeshProUGUI text;

    public void SetMessage(Chat.ChatMessage message)
    {
        if (text == null)
            text = GetComponentInChildren<TextMeshProUGUI>(true);
        text.SetText(message.senderName + ": " + message.message);
    }
}
