/*
 * Positions a skill button near a world-space target and reports presses to the callback given to
 * Initialize. Presses arrive through Button.onClick and through Update polling of the mouse and
 * the first touch. Polling tests the button rectangle widened by 36 units on each side and 24
 * above and below, the same area the Image raycast padding from ExpandTouchArea gives.
 * HandleClicked accepts at most one press per frame, and a press that polling already handled
 * swallows the onClick that follows it.
 */
using System;
using SimpleGameFramework;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Game.Battle.UI
{
    /// <summary>
    /// ターゲット付近に表示する必殺技選択ボタンを制御する。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BattleSpecialSkillButtonUI : MonoBehaviour
    {
        [SerializeField]
        private GameObject? _root;

        [SerializeField]
        private Button? _button;

        [SerializeField]
        private Text? _labelText;

        /// <summary>
        /// Added to the target's canvas position; the default places the button 100 units below it.
        /// </summary>
        [SerializeField]
        private Vector2 _offset = new Vector2(0, -100);

        private Action? _clicked;
        private Canvas? _parentCanvas;
        private RectTransform? _rectTransform;
        /// <summary>
        /// Frame of the last accepted press; -1 before any press.
        /// </summary>
        private int _lastHandledFrame = -1;
        /// <summary>
        /// Set when polling accepted the current press, so that press's onClick is skipped; the
        /// next press or Hide clears it.
        /// </summary>
        private bool _pressHandledByPolling;

        private void Awake()
        {
            if (_root == null)
            {
                _root = gameObject;
            }

            if (_button != null)
            {
                _button.onClick.AddListener(HandleClicked);
            }

            if (_parentCanvas == null)
            {
                _parentCanvas = GetComponentInParent<Canvas>();
            }

            if (_rectTransform == null)
            {
                _rectTransform = GetComponent<RectTransform>();
            }

            ExpandTouchArea();
        }

        /// <summary>
        /// Polling only runs while the root is active and the button is interactable.
        /// </summary>
        private void Update()
        {
            if (_root == null || !_root.activeInHierarchy || _button == null || !_button.interactable || _rectTransform == null)
            {
                return;
            }

            bool wasPressed = Input.GetMouseButtonDown(0);
            Vector2 point = Input.mousePosition;
            // A touch that began this frame overrides the mouse position.
            if (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began)
            {
                wasPressed = true;
                point = Input.GetTouch(0).position;
            }

            if (wasPressed)
            {
                // Each new press clears the flag, so a flag left from a press whose onClick never
                // came can't swallow this one.
                _pressHandledByPolling = false;
            }

            // Together with HandleClicked's checks, this stops a press that both onClick and
            // this polling see from firing twice.
            if (!wasPressed || _lastHandledFrame == Time.frameCount)
            {
                return;
            }

            Camera? eventCamera = null;
            // Overlay canvases map screen points without a camera; other canvases use their world
            // camera.
            if (_parentCanvas != null && _parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                eventCamera = _parentCanvas.worldCamera;
            }

            if (IsInsideExpandedTouchArea(point, eventCamera))
            {
                HandleClicked();
                // Set after the callback, so the onClick for this same press is ignored once.
                _pressHandledByPolling = true;
            }
        }

        private void OnDestroy()
        {
            if (_button != null)
            {
                _button.onClick.RemoveListener(HandleClicked);
            }
        }

        /// <summary>
        /// Starts hidden until Show is called.
        /// </summary>
        public void Initialize(Action clicked)
        {
            _clicked = clicked;
            Hide();
        }

        /// <summary>
        /// Caches the canvas and RectTransform if they are missing, resets the scale, applies label
        /// and interactability, then positions the button.
        /// </summary>
        public void Show(Transform target, string label, bool interactable)
        {
            if (_parentCanvas == null)
            {
                _parentCanvas = GetComponentInParent<Canvas>();
            }

            if (_rectTransform == null)
            {
                _rectTransform = GetComponent<RectTransform>();
            }

            if (_rectTransform != null)
            {
                _rectTransform.localScale = Vector3.one;
            }

            if (_root != null)
            {
                _root.SetActive(true);
            }

            if (_labelText != null)
            {
                // A null label shows as empty text.
                _labelText.text = label ?? "";
            }

            if (_button != null)
            {
                _button.interactable = interactable;
            }

            ExpandTouchArea();
            // ターゲットのワールド位置をキャンバス上の位置に変換し、オフセットを加算
            _rectTransform!.anchoredPosition = SimpleGameFramework.Util.WorldToCanvasAnchoredPosition(target.position, _parentCanvas) + _offset;
        }

        public void SetInteractable(bool interactable)
        {
            if (_button != null)
            {
                _button.interactable = interactable;
            }
        }

        public void Hide()
        {
            // A hidden button gets no onClick for the press that polling already handled.
            _pressHandledByPolling = false;
            if (_root != null)
            {
                _root.SetActive(false);
            }
        }

        /// <summary>
        /// Example: polling accepts a press in frame N, setting the last frame to N and the flag to
        /// true. On release the button's onClick lands here, clears the flag and returns without
        /// invoking the callback.
        /// </summary>
        private void HandleClicked()
        {
            if (_pressHandledByPolling)
            {
                _pressHandledByPolling = false;
                return;
            }

            if (_lastHandledFrame == Time.frameCount)
            {
                return;
            }

            _lastHandledFrame = Time.frameCount;
            _clicked?.Invoke();
        }

        private void ExpandTouchArea()
        {
            if (_rectTransform == null)
            {
                return;
            }

            var targetImage = _button != null ? _button.targetGraphic as Image : null;
            if (targetImage != null)
            {
                targetImage.raycastTarget = true;
                // Negative raycastPadding grows the hit area: 36 units left and right, 24 top and
                // bottom.
                targetImage.raycastPadding = new Vector4(-36f, -24f, -36f, -24f);
            }
        }

        private bool IsInsideExpandedTouchArea(Vector2 screenPoint, Camera? eventCamera)
        {
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rectTransform!, screenPoint, eventCamera, out Vector2 localPoint))
            {
                return false;
            }

            // For a 200x80 button the accepted area becomes 272x128, the same as the padded
            // raycast area.
            Rect rect = _rectTransform!.rect;
            rect.xMin -= 36f;
            rect.xMax += 36f;
            rect.yMin -= 24f;
            rect.yMax += 24f;
            return rect.Contains(localPoint);
        }
    }
}
