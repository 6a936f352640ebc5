/*
 * Lets a UI element be dragged inside its parent RectTransform while the grabbed point stays under
 * the pointer, then reports the final anchored position to a callback. Init must run first to
 * cache the transform, parent, canvas and callback. Without it the parent stays null and the drag
 * handlers do nothing.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Game.App.UI
{
    /// <summary>親の RectTransform 上でドラッグ可能な UI 要素。</summary>
    [DisallowMultipleComponent]
    public sealed class StagePlacementDragger : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private RectTransform  _rt;
        private RectTransform  _parent;
        private Canvas         _canvas;
        private Action<Vector2> _onPlaced;
        private Vector2        _grabOffset;

        public void Init(Action<Vector2> onPlaced)
        {
            _rt     = (RectTransform)transform;
            _parent = _rt.parent as RectTransform;
            _canvas = GetComponentInParent<Canvas>();
            _onPlaced = onPlaced;
        }

        private Camera EventCam
        {
            get
            {
                // Overlay canvases, and the case where no canvas is found, need a null camera for
                // the screen-to-local conversion. Other render modes use the canvas's world
                // camera.
                if (_canvas == null || _canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                    return null;
                return _canvas.worldCamera;
            }
        }

        public void OnBeginDrag(PointerEventData e)
        {
            // A parent that is not a RectTransform, or a missing Init call, leaves _parent null,
            // so the drag is ignored.
            if (_parent == null) return;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _parent, e.position, EventCam, out var local))
            {
                // For example, an element at (100,50) grabbed at local point (90,40) gives an
                // offset of (10,10), so the element does not jump to the pointer.
                _grabOffset = _rt.anchoredPosition - local;
            }
        }

        public void OnDrag(PointerEventData e)
        {
            if (_parent == null) return;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _parent, e.position, EventCam, out var local))
            {
                // If the conversion fails, the element stays where it was for this event.
                _rt.anchoredPosition = local + _grabOffset;
            }
        }

        public void OnEndDrag(PointerEventData e)
        {
            // Fires even when the element did not move.
            _onPlaced?.Invoke(_rt.anchoredPosition);
        }
    }
}
