// Stand-in for Unity's UI, its pointer events (for the host's drag) and its events.
namespace UnityEngine.UI {
	public class Text : Component { public string text = string.Empty; }
	public class Image : Component { public float fillAmount; }
	public class Slider : Component { public float value; }
}

namespace UnityEngine.EventSystems {
	public class PointerEventData { }
	public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
}

namespace UnityEngine.Events {
	// What a button calls when it is pressed.
	public delegate void UnityAction();
}
