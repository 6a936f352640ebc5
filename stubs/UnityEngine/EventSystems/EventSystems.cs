// Stand-in for Unity's EventSystems (not Unity): event data, handler interfaces and the EventSystem; nothing is raycast.
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        /// <summary>
        /// Does nothing here; Unity's Use marks the event data as used.
        /// </summary>
        public void Use() { }
    }

    public class PointerEventData : BaseEventData
    {
        /// <summary>
        /// Only Left exists; Unity's InputButton also has Right and Middle.
        /// </summary>
        public enum InputButton { Left }

        public InputButton button;
        public Vector2 position, delta, scrollDelta;
    }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }

    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }

    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }

    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }

    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }

    public interface IDragHandler { void OnDrag(PointerEventData eventData); }

    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }

    public interface IScrollHandler { void OnScroll(PointerEventData eventData); }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        /// <summary>True in the frame the host delivered a pointer event to a UI object.</summary>
        public bool IsPointerOverGameObject() => PointerInput.LastFrame == Time.frameCount;

        private void OnEnable() => current = this;

        private void OnDisable()
        {
            if (current == this) current = null;
        }
    }

    public class StandaloneInputModule : UIBehaviour { }
}
