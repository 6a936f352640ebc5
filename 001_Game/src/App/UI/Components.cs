/*
 * Reusable uGUI components. They cover a list that spawns and tracks buttons from a prefab, an
 * info panel with an optional preview image, a drag, wheel and pinch controller for a map
 * RectTransform, and a fitter that pins a RectTransform to the device safe area. Each works on
 * references set in the Inspector and skips its work when they are missing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Game.App.UI
{
    [DisallowMultipleComponent]
    public sealed class DynamicButtonList : MonoBehaviour
    {
        [SerializeField] private TextButtonView _buttonPrefab;
        [SerializeField] private RectTransform _content;
        /// <summary>
        /// Holds only the buttons created by Add, so Clear destroys those and leaves any other
        /// children of _content alone.
        /// </summary>
        private readonly List<TextButtonView> _instances = new List<TextButtonView>();
        public RectTransform Content { get { return _content; } }

        public void Clear()
        {
            for (int i = 0; i < _instances.Count; i++) if (_instances[i] != null) Destroy(_instances[i].gameObject);
            _instances.Clear();
        }

        public TextButtonView Add(string label, Action clicked, bool interactable = true)
        {
            var view = Instantiate(_buttonPrefab, _content);
            // Activated explicitly so the new button shows even if the prefab object is inactive.
            view.gameObject.SetActive(true);
            view.Setup(label, clicked, interactable);
            _instances.Add(view);
            return view;
        }

        public TextButtonView AddAt(string label, Vector2 anchoredPosition, Action clicked, bool interactable = true)
        {
            var view = Add(label, clicked, interactable);
            // The position is applied after Add, replacing the anchoredPosition the instance was
            // created with.
            view.RectTransform.anchoredPosition = anchoredPosition;
            return view;
        }

        /// <summary>
        /// Destroys the tracked buttons along with the list.
        /// </summary>
        private void OnDestroy() { Clear(); }
    }

    [DisallowMultipleComponent]
    public sealed class InfoPanelView : MonoBehaviour
    {
        [SerializeField] private GameObject _root;
        [SerializeField] private Text _title;
        [SerializeField] private Text _body;
        [SerializeField] private Image _preview;
        public GameObject Root { get { return _root; } }
        public Text TitleText { get { return _title; } }
        public Text BodyText { get { return _body; } }
        public Image PreviewImage { get { return _preview; } }
        public void Show(string title, string body, Sprite sprite = null, bool dark = false)
        {
            if (_root != null) _root.SetActive(true);
            if (_title != null) _title.text = title ?? "";
            if (_body != null) _body.text = body ?? "";
            // The preview hides when no sprite is given; dark tints it to 30% grey, otherwise the
            // tint is reset to white.
            if (_preview != null) { _preview.sprite = sprite; _preview.enabled = sprite != null; _preview.color = dark ? new Color(.3f, .3f, .3f, 1f) : Color.white; }
        }
        public void Hide() { if (_root != null) _root.SetActive(false); }
    }

    [DisallowMultipleComponent]
    public sealed class PanZoomMapController : MonoBehaviour, IDragHandler, IScrollHandler
    {
        [SerializeField] private RectTransform _content;
        [SerializeField, Min(0.05f)] private float _initialScale = 0.38f;
        [SerializeField, Min(0.05f)] private float _minScale = 0.28f;
        [SerializeField, Min(0.05f)] private float _maxScale = 2.4f;
        [SerializeField, Min(0.001f)] private float _wheelSpeed = 0.12f;
        /// <summary>
        /// Distance between the two touches last frame; 0 means no pinch is in progress.
        /// </summary>
        private float _lastPinchDistance;

        public void ResetView()
        {
            SetView(Vector2.zero, _initialScale);
        }

        /// <summary>
        /// 拡大率だけを初期値へ戻し、現在の地図位置は維持します。
        /// </summary>
        public void ResetScale()
        {
            if (_content == null) return;
            SetView(_content.anchoredPosition, _initialScale);
        }

        public bool TryGetView(out Vector2 anchoredPosition, out float scale)
        {
            anchoredPosition = Vector2.zero;
            scale = _initialScale;
            if (_content == null) return false;
            anchoredPosition = _content.anchoredPosition;
            // Scale is read from x only, since every scale this class writes is uniform in x and
            // y.
            scale = _content.localScale.x;
            return true;
        }

        public void SetView(Vector2 anchoredPosition, float scale)
        {
            if (_content == null) return;
            // Scale is clamped to the min and max, but the position is applied as given.
            float clampedScale = Mathf.Clamp(scale, _minScale, _maxScale);
            _content.anchoredPosition = anchoredPosition;
            _content.localScale = new Vector3(clampedScale, clampedScale, 1f);
        }

        /// <summary>
        /// Moves the content by the pointer's movement in this event, so the map follows the drag.
        /// </summary>
        public void OnDrag(PointerEventData eventData) { if (_content != null) _content.anchoredPosition += eventData.delta; }
        /// <summary>
        /// One wheel step with scrollDelta.y of 1 adds 0.12 to the scale at the default speed.
        /// </summary>
        public void OnScroll(PointerEventData eventData) { ApplyZoom(eventData.scrollDelta.y * _wheelSpeed); }

        private void Update()
        {
            // Any touch count other than two ends the pinch, so the next pinch starts fresh
            // instead of jumping by the gap since the last one.
            if (Input.touchCount != 2) { _lastPinchDistance = 0f; return; }
            float distance = Vector2.Distance(Input.GetTouch(0).position, Input.GetTouch(1).position);
            // The first pinch frame only records the distance; after that, fingers moving 50
            // pixels further apart in a frame add 0.1 to the scale.
            if (_lastPinchDistance > 0f) ApplyZoom((distance - _lastPinchDistance) / 500f);
            _lastPinchDistance = distance;
        }

        private void ApplyZoom(float delta)
        {
            if (_content == null) return;
            // The step is added, not multiplied, so it changes size by the same amount at any
            // zoom, within the clamp range.
            float scale = Mathf.Clamp(_content.localScale.x + delta, _minScale, _maxScale);
            _content.localScale = new Vector3(scale, scale, 1f);
        }
    }

    [DisallowMultipleComponent]
    public sealed class SafeAreaFitter : MonoBehaviour
    {
        private RectTransform _rect;
        private Rect _last;
        private void Awake() { _rect = transform as RectTransform; Apply(); }
        /// <summary>
        /// Re-applies only when the safe area rectangle differs from the one last applied.
        /// </summary>
        private void Update() { if (_last != Screen.safeArea) Apply(); }
        private void Apply()
        {
            if (_rect == null) return; _last = Screen.safeArea;
            Vector2 min = _last.position; Vector2 max = _last.position + _last.size;
            // Converts pixels to 0..1 anchors; for example, a safe area from y 100 to 2300 on a
            // screen 2400 pixels tall gives anchor y from about 0.042 to 0.958.
            min.x /= Screen.width; min.y /= Screen.height; max.x /= Screen.width; max.y /= Screen.height;
            // Zero offsets make the rect match its anchors exactly, so it covers just the safe
            // area.
            _rect.anchorMin = min; _rect.anchorMax = max; _rect.offsetMin = Vector2.zero; _rect.offsetMax = Vector2.zero;
        }
    }
}
