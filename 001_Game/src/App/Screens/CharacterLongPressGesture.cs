/*
 * Detects a long press on a UI element. Pointer down records the unscaled time and arms the press,
 * and pointer up or exit disarms it. Update fires the callback once after 0.55 seconds of
 * continuous holding. ConsumeTriggered then reports whether that press was long.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Game.App.Screens
{
    [DisallowMultipleComponent]
    internal sealed class CharacterLongPressGesture : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        private System.Action _longPressed;
        private float _pressedAt;
        private bool _pressing;
        private bool _triggered;
        public void Setup(System.Action longPressed) { _longPressed = longPressed; }
        public void OnPointerDown(PointerEventData eventData) { _pressedAt = Time.unscaledTime; _pressing = true; _triggered = false; }
        public void OnPointerUp(PointerEventData eventData) { _pressing = false; }
        public void OnPointerExit(PointerEventData eventData) { _pressing = false; }
        private void Update() { if (!_pressing || _triggered || Time.unscaledTime - _pressedAt < 0.55f) return; _triggered = true; _pressing = false; _longPressed?.Invoke(); }
        /// <summary>
        /// Returns true once per fired long press and clears the flag, so a second call returns
        /// false until the next trigger.
        /// </summary>
        public bool ConsumeTriggered() { if (!_triggered) return false; _triggered = false; return true; }
        private void OnDisable() { _pressing = false; _triggered = false; }
    }
}
