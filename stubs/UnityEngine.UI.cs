// Stand-in for Unity's UI (UnityEngine.UI), its pointer events (UnityEngine.EventSystems) and its
// events (UnityEngine.Events): the fields the scripts set, and the handlers the host calls for a drag.
namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = string.Empty;
    }

    public class Image : Component
    {
        public float fillAmount;
    }

    public class Slider : Component
    {
        public float value;
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }

    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }
}

namespace UnityEngine.Events
{
    /// <summary>
    /// What a button calls when it is pressed.
    /// </summary>
    public delegate void UnityAction();
}
