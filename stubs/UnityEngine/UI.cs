// Stand-in for the Unity engine's UI parts and TextMesh Pro: state only, nothing drawn.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        event UnityAction e;
        public void AddListener(UnityAction call) => e += call;
        public void RemoveListener(UnityAction call) => e -= call;
        public void Invoke() => e?.Invoke();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        event UnityAction<T0> e;
        public void AddListener(UnityAction<T0> call) => e += call;
        public void RemoveListener(UnityAction<T0> call) => e -= call;
        public void Invoke(T0 arg0) => e?.Invoke(arg0);
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject;
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        void OnEnable() => current = this;
    }

    public class PointerEventData { public PointerEventData(EventSystem eventSystem) { } public Vector2 position; }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { public Color color = Color.white; }
    public class Image : Graphic { public Sprite sprite; public float fillAmount = 1; }
    public class Button : MonoBehaviour { public UnityEvent onClick = new(); }
    public class GridLayoutGroup : MonoBehaviour { }
}

namespace UnityEngine.U2D { public class PixelPerfectCamera : MonoBehaviour { public int refResolutionX = 320, refResolutionY = 180; } }

namespace UnityEngine.SceneManagement { public static class SceneManager { } }

namespace TMPro
{
    public class TMP_Text : Graphic { public string text = ""; public void SetText(string sourceText) => text = sourceText; }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { public int sortingOrder; }

    public class TMP_InputField : MonoBehaviour
    {
        public string text = "";
        public void SetTextWithoutNotify(string input) => text = input;
        public bool isFocused => EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject;
    }
}
