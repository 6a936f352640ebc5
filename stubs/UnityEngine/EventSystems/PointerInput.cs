// Stand-in extra (not Unity): delivers the host's pointer events to the object it names, the way
// Unity's ExecuteEvents sends them up the hierarchy to the first object with a handler.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public static class PointerInput
    {
        internal static int LastFrame = -1;

        /// <summary>Pointer click (Button.onClick when interactable, or the IPointerClickHandler components).</summary>
        public static void Click(GameObject target) => Send<IPointerClickHandler>(target, Data(target), (h, e) => h.OnPointerClick(e));

        public static void Down(GameObject target) => Send<IPointerDownHandler>(target, Data(target), (h, e) => h.OnPointerDown(e));

        public static void Up(GameObject target) => Send<IPointerUpHandler>(target, Data(target), (h, e) => h.OnPointerUp(e));

        /// <summary>Begin drag, one drag step by delta, end drag.</summary>
        public static void Drag(GameObject target, Vector2 delta)
        {
            // All three drag messages go out in one call, with no drag threshold and no
            // IInitializePotentialDragHandler message, which Unity's event system sends before a
            // drag begins.
            var e = Data(target);
            Send<IBeginDragHandler>(target, e, (h, d) => h.OnBeginDrag(d));
            e.delta = delta;
            e.position += delta;
            Send<IDragHandler>(target, e, (h, d) => h.OnDrag(d));
            Send<IEndDragHandler>(target, e, (h, d) => h.OnEndDrag(d));
        }

        /// <summary>Types into an InputField that can take input.</summary>
        public static void Type(GameObject target, string text)
        {
            var field = target.GetComponent<UI.InputField>();
            if (field == null || !field.IsActive() || !field.IsInteractable()) return;
            LastFrame = Time.frameCount;
            field.text = text;
        }

        public static void Scroll(GameObject target, Vector2 scrollDelta)
        {
            var e = Data(target);
            e.scrollDelta = scrollDelta;
            Send<IScrollHandler>(target, e, (h, d) => h.OnScroll(d));
        }

        /// <summary>
        /// The position is set to the target's transform position, whereas Unity's event system
        /// fills PointerEventData.position with the pointer's screen position.
        /// </summary>
        private static PointerEventData Data(GameObject target) => new PointerEventData { position = target.transform.position };

        private static void Send<T>(GameObject target, PointerEventData e, Action<T, PointerEventData> call) where T : class
        {
            if (target == null || !target.activeInHierarchy || Blocked(target.transform)) return;
            LastFrame = Time.frameCount;
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                var handlers = new List<T>();
                foreach (var c in t.GetComponents<T>())
                {
                    if (!(c is Behaviour b) || b.isActiveAndEnabled) handlers.Add(c);
                }
                if (handlers.Count == 0) continue;
                foreach (var h in handlers) call(h, e);
                return;
            }
        }

        private static bool Blocked(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !g.blocksRaycasts) return true;
                if (g != null && g.enabled && g.ignoreParentGroups) return false;
            }
            return false;
        }
    }
}
