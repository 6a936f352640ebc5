/*
 * Shows an escape button that opens a yes/no confirmation and calls the caller's action only after
 * the player confirms. The confirmation dialog in use is built at runtime on its own overlay
 * canvas under the hierarchy's topmost transform. The open button is serialized, adopted with
 * AttachToExistingButton, or built by CreateRuntime on a canvas of its own. A press can arrive
 * three ways: Button.onClick, a pointer-click forwarder added to the open button, and Update
 * polling of the mouse against button rectangles. OpenConfirm, Cancel and Confirm switch which
 * objects are active, so the other routes find nothing left to hit. The setup steps can be
 * repeated without stacking listeners, because each listener is removed before it is added and the
 * overlay is built once.
 */
using System;
using SimpleGameFramework;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Game.Battle.UI
{
    /// <summary>
    /// 確認つき逃走UI。
    /// 素材未整備でも動くよう、未設定時は自前で最小UIを生成する。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BattleEscapeButtonUI : MonoBehaviour
    {
        /// <summary>
        /// Kept active by SetVisible even while hidden; AttachToExistingButton sets it to the open
        /// button's own object.
        /// </summary>
        [SerializeField]
        private GameObject? _root;

        [SerializeField]
        private Button? _openButton;

        /// <summary>
        /// A serialized value is only switched off: EnsureRuntimeConfirmOverlay replaces this and
        /// both dialog buttons with ones it builds.
        /// </summary>
        [SerializeField]
        private GameObject? _confirmRoot;

        [SerializeField]
        private Button? _escapeButton;

        [SerializeField]
        private Button? _cancelButton;

        [SerializeField]
        private AudioClip? _clickSe;

        /// <summary>
        /// Set by Initialize and run by Confirm after hiding; while null, confirming only hides the
        /// UI.
        /// </summary>
        private Action? _escaped;
        /// <summary>
        /// Lets UnbindListeners skip its work when BindListeners never had a full set of
        /// references.
        /// </summary>
        private bool _listenersBound;
        /// <summary>
        /// Built once by EnsureRuntimeConfirmOverlay under the topmost transform rather than under
        /// this object, so OnDestroy removes it explicitly.
        /// </summary>
        private GameObject? _runtimeConfirmCanvas;

        /// <summary>
        /// BindListeners hooks up nothing until all five references are set.
        /// </summary>
        public bool IsConfigured =>
            _root != null &&
            _openButton != null &&
            _confirmRoot != null &&
            _escapeButton != null &&
            _cancelButton != null;

        /// <summary>
        /// Uses activeInHierarchy, so a dialog under an inactive canvas counts as closed.
        /// </summary>
        public bool IsConfirmOpen => _confirmRoot != null && _confirmRoot.activeInHierarchy;

        /// <summary>
        /// When AddComponent puts this on an active object, this runs before the caller assigns any
        /// fields, so BindListeners finds nothing and the caller repeats the setup.
        /// </summary>
        private void Awake()
        {
            if (_clickSe == null)
            {
                // If the resource can't be loaded, the clip stays null and PlayClick is silent.
                _clickSe = Resources.Load<AudioClip>("GameApp/Placeholder/ui_click");
            }

            EnsureRuntimeConfirmOverlay();
            PrepareInputTargets();
            BindListeners();
            Hide();
        }

        /// <summary>
        /// Removes the listeners and the forwarder callback, then destroys the overlay canvas built
        /// by EnsureRuntimeConfirmOverlay.
        /// </summary>
        private void OnDestroy()
        {
            UnbindListeners();
            if (_runtimeConfirmCanvas != null)
            {
                // Destroy only takes effect at the end of the frame; deactivating first takes the
                // overlay out of rendering and raycasts at once.
                _runtimeConfirmCanvas.SetActive(false);
                Destroy(_runtimeConfirmCanvas);
                _runtimeConfirmCanvas = null;
            }
        }

        /// <summary>
        /// Stores the escape callback and reruns the repeatable setup, so it works whether or not
        /// Awake already bound the listeners; it ends hidden.
        /// </summary>
        public void Initialize(Action escaped)
        {
            _escaped = escaped;
            EnsureRuntimeConfirmOverlay();
            PrepareInputTargets();
            BindListeners();
            Hide();
        }

        /// <summary>
        /// Only the open button follows visible: the root is forced active and the dialog is always
        /// closed, so calling this with true also backs out of an open confirmation.
        /// </summary>
        public void SetVisible(bool visible)
        {
            EnsureRuntimeConfirmOverlay();
            if (_root != null && !_root.activeSelf)
            {
                _root.SetActive(true);
            }

            // PrepareInputTargets marks the open button interactable; the lines below then
            // override that with the requested visibility, which also clears any
            // SetInputSuppressed state.
            PrepareInputTargets();
            BindListeners();

            if (_openButton != null)
            {
                _openButton.gameObject.SetActive(visible);
                _openButton.interactable = visible;
                if (visible)
                {
                    // As the last sibling, the open button draws and takes raycasts above its
                    // earlier siblings.
                    _openButton.transform.SetAsLastSibling();
                }
            }

            if (_confirmRoot != null)
            {
                _confirmRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Leaves _root active; only the open button and the dialog are switched off.
        /// </summary>
        public void Hide() => SetVisible(false);

        /// <summary>
        /// While suppressed, the shown button can't be pressed.
        /// </summary>
        public void SetInputSuppressed(bool suppressed)
        {
            if (_openButton != null)
            {
                // A hidden button stays non-interactable even when unsuppressed; the next
                // SetVisible call recomputes the state from scratch.
                _openButton.interactable = !suppressed && _openButton.gameObject.activeSelf;
            }
        }

        private void OpenConfirm()
        {
            EnsureRuntimeConfirmOverlay();
            // This guard makes a second trigger in the same frame harmless, and a button that
            // can't be pressed opens nothing. Update polling, onClick and the pointer forwarder
            // can all fire for a single press.
            if (IsConfirmOpen || (_openButton != null && !_openButton.interactable))
            {
                return;
            }

            if (_runtimeConfirmCanvas != null)
            {
                _runtimeConfirmCanvas.SetActive(true);
                _runtimeConfirmCanvas.transform.SetAsLastSibling();
            }

            PlayClick();
            // With the open button inactive, its onClick and forwarder can't fire on the release
            // of the press that opened the dialog.
            if (_openButton != null) _openButton.gameObject.SetActive(false);
            if (_confirmRoot != null)
            {
                // Lifts the dialog above the open button's order 32760 again on every open.
                PrepareInputTarget(_confirmRoot, 32761);
                _confirmRoot.SetActive(true);
                _confirmRoot.transform.SetAsLastSibling();
                // Forces a canvas update now, so the dialog's rectangles are current within this
                // frame.
                Canvas.ForceUpdateCanvases();
            }
        }

        /// <summary>
        /// Restores the open button's object without touching its interactable flag.
        /// </summary>
        private void Cancel()
        {
            PlayClick();
            if (_confirmRoot != null) _confirmRoot.SetActive(false);
            if (_openButton != null) _openButton.gameObject.SetActive(true);
        }

        /// <summary>
        /// Hide runs before the callback, so the UI is already closed when the callback runs.
        /// </summary>
        private void Confirm()
        {
            PlayClick();
            Hide();
            _escaped?.Invoke();
        }

        private void BindListeners()
        {
            if (!IsConfigured)
            {
                return;
            }

            // Removing before adding keeps one listener per button, even though Awake, Initialize,
            // SetVisible and both factories all call this; the ! operators rely on the
            // IsConfigured check above.
            _openButton!.onClick.RemoveListener(OpenConfirm);
            _escapeButton!.onClick.RemoveListener(Confirm);
            _cancelButton!.onClick.RemoveListener(Cancel);
            _openButton!.onClick.AddListener(OpenConfirm);
            _escapeButton.onClick.AddListener(Confirm);
            _cancelButton.onClick.AddListener(Cancel);
            // The forwarder is a third route to OpenConfirm; OpenConfirm's guard keeps a doubled
            // press from acting twice.
            BindPointerForwarder(_openButton, OpenConfirm);
            _listenersBound = true;
        }

        private void UnbindListeners()
        {
            if (!_listenersBound)
            {
                return;
            }

            _openButton?.onClick.RemoveListener(OpenConfirm);
            _escapeButton?.onClick.RemoveListener(Confirm);
            _cancelButton?.onClick.RemoveListener(Cancel);
            // The forwarder component stays on the button with its callback cleared.
            ClearPointerForwarder(_openButton);
            _listenersBound = false;
        }

        /// <summary>
        /// Hit-tests button rectangles against the left mouse press directly, independent of
        /// EventSystem raycasting.
        /// </summary>
        private void Update()
        {
            if (!Input.GetMouseButtonDown(0))
            {
                return;
            }

            Vector2 point = Input.mousePosition;
            // While the dialog is open, a press outside both dialog buttons does nothing; the
            // backdrop doesn't close it.
            if (IsConfirmOpen)
            {
                if (ContainsScreenPoint(_escapeButton, point))
                {
                    Confirm();
                }
                else if (ContainsScreenPoint(_cancelButton, point))
                {
                    Cancel();
                }

                // Without this return, a Cancel press that lies inside the open button's area
                // would reopen the dialog at once, because Cancel has just made that button active
                // again.
                return;
            }

            if (_openButton != null &&
                _openButton.gameObject.activeInHierarchy &&
                _openButton.interactable &&
                ContainsScreenPoint(_openButton, point))
            {
                OpenConfirm();
            }
        }

        /// <summary>
        /// Returns at once after the first build, so each component gets exactly one overlay.
        /// </summary>
        private void EnsureRuntimeConfirmOverlay()
        {
            if (_runtimeConfirmCanvas != null)
            {
                return;
            }

            if (_confirmRoot != null)
            {
                // A dialog set before this point, whether serialized or from CreateRuntime, is
                // switched off and replaced by the overlay's own.
                _confirmRoot.SetActive(false);
            }

            Font font = FindExistingFont(transform);
            var canvasObject = new GameObject("RuntimeBattleEscapeConfirmCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Layer 5 is Unity's built-in UI layer.
            canvasObject.layer = 5;
            // Parented to the topmost transform of this hierarchy, which is this object itself
            // when it has no parent.
            canvasObject.transform.SetParent(transform.root, false);
            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            // 32767 is the highest sorting order a canvas accepts, so nothing sorts above the
            // dialog.
            canvas.sortingOrder = 32767;
            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales from a 540x960 portrait reference, weighting width and height equally.
            scaler.referenceResolution = new Vector2(540f, 960f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            _confirmRoot = CreateConfirmRoot(canvasObject.transform, font, out Button escapeButton, out Button cancelButton);
            _runtimeConfirmCanvas = canvasObject;
            _escapeButton = escapeButton;
            _cancelButton = cancelButton;
            canvasObject.SetActive(true);
            _confirmRoot.SetActive(false);
        }

        /// <summary>
        /// Gives the dialog order 32761, one above the open button's 32760.
        /// </summary>
        private void PrepareInputTargets()
        {
            if (_openButton != null)
            {
                PrepareInputTarget(_openButton.gameObject, 32760);
            }

            if (_confirmRoot != null)
            {
                PrepareInputTarget(_confirmRoot, 32761);
            }
        }

        /// <summary>
        /// Turns target into a nested canvas with its own sorting order and raycaster, and resets
        /// its CanvasGroup so it is visible and pressable; a null target is ignored.
        /// </summary>
        private static void PrepareInputTarget(GameObject target, int sortingOrder)
        {
            if (target == null)
            {
                return;
            }

            target.transform.SetAsLastSibling();
            var canvas = target.GetComponent<Canvas>();
            if (canvas == null)
            {
                canvas = target.AddComponent<Canvas>();
            }

            canvas.overrideSorting = true;
            canvas.sortingOrder = sortingOrder;

            if (target.GetComponent<GraphicRaycaster>() == null)
            {
                target.AddComponent<GraphicRaycaster>();
            }

            var canvasGroup = target.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = target.AddComponent<CanvasGroup>();
            }

            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            // Keeps an enclosing CanvasGroup's alpha, interactable or blocksRaycasts settings from
            // carrying over to this target.
            canvasGroup.ignoreParentGroups = true;

            var graphic = target.GetComponent<Graphic>();
            if (graphic != null)
            {
                graphic.raycastTarget = true;
            }

            var button = target.GetComponent<Button>();
            if (button != null)
            {
                // Overrides any earlier non-interactable state; SetVisible reapplies its own value
                // afterwards.
                button.interactable = true;
            }
        }

        /// <summary>
        /// Inactive or non-interactable buttons never count as hit, nor does a button without a
        /// RectTransform.
        /// </summary>
        private static bool ContainsScreenPoint(Button? button, Vector2 screenPoint)
        {
            if (button == null || !button.gameObject.activeInHierarchy || !button.interactable)
            {
                return false;
            }

            if (button.transform is not RectTransform rect)
            {
                return false;
            }

            Canvas? parentCanvas = button.GetComponentInParent<Canvas>();
            Canvas? rootCanvas = parentCanvas != null ? parentCanvas.rootCanvas : null;
            // Points on overlay canvases map without a camera; other canvases use the root
            // canvas's world camera, falling back to Camera.main when none is set.
            Camera? eventCamera = rootCanvas == null || rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : rootCanvas.worldCamera;
            if (eventCamera == null && rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                eventCamera = Camera.main;
            }

            return RectTransformUtility.RectangleContainsScreenPoint(rect, screenPoint, eventCamera);
        }

        /// <summary>
        /// Silent when there is no clip or no GameSystem instance.
        /// </summary>
        private void PlayClick()
        {
            if (_clickSe != null && GameSystem.Instance != null)
            {
                GameSystem.Instance.Sound.PlaySe(_clickSe);
            }
        }

        /// <summary>
        /// Adopts a button the scene already has. A new binder object under battleRoot, or under
        /// the button's root, holds the component; the button itself becomes _root, and the dialog
        /// comes from the overlay. Returns null for a null button.
        /// </summary>
        public static BattleEscapeButtonUI? AttachToExistingButton(Transform? battleRoot, Button openButton)
        {
            if (openButton == null)
            {
                return null;
            }

            Transform parent = battleRoot != null ? battleRoot : openButton.transform.root;
            var owner = new GameObject("RuntimeBattleEscapeBinder", typeof(RectTransform))
            {
                layer = openButton.gameObject.layer
            };
            owner.transform.SetParent(parent, false);

            // On an active hierarchy, AddComponent runs Awake here, before the fields below are
            // set, so the setup calls are repeated once they are.
            var ui = owner.AddComponent<BattleEscapeButtonUI>();
            ui._root = openButton.gameObject;
            ui._openButton = openButton;
            ui.EnsureRuntimeConfirmOverlay();
            ui.PrepareInputTargets();
            ui.BindListeners();
            ui.Hide();
            return ui;
        }

        /// <summary>
        /// Reuses a forwarder already on the button, so repeated binds replace its callback instead
        /// of stacking components.
        /// </summary>
        private static void BindPointerForwarder(Button? button, Action clicked)
        {
            if (button == null)
            {
                return;
            }

            var forwarder = button.GetComponent<BattleEscapePointerClickForwarder>();
            if (forwarder == null)
            {
                forwarder = button.gameObject.AddComponent<BattleEscapePointerClickForwarder>();
            }

            forwarder.Initialize(clicked);
        }

        private static void ClearPointerForwarder(Button? button)
        {
            if (button == null)
            {
                return;
            }

            button.GetComponent<BattleEscapePointerClickForwarder>()?.Initialize(null);
        }

        /// <summary>
        /// Builds a complete escape UI on a new overlay canvas at sorting order 1000, under
        /// battleRoot or at the scene's top level when battleRoot is null.
        /// </summary>
        public static BattleEscapeButtonUI CreateRuntime(Transform? battleRoot)
        {
            Font? font = FindExistingFont(battleRoot);
            var canvasObject = new GameObject("RuntimeBattleEscapeCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster))
            {
                layer = 5
            };
            // Built inactive, so Awake waits until Configure has set every reference.
            canvasObject.SetActive(false);
            if (battleRoot != null)
            {
                canvasObject.transform.SetParent(battleRoot, false);
            }

            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = 1000;

            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(540f, 960f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            var ui = canvasObject.AddComponent<BattleEscapeButtonUI>();
            // Open button anchored at the bottom centre, 110 units up, 240x80.
            Button button = CreateButton("EscapeButton", canvasObject.transform, "逃げる", font, new Vector2(0.5f, 0f), new Vector2(0f, 110f), new Vector2(240f, 80f), new Color(0.12f, 0.18f, 0.32f, 0.96f));
            GameObject confirm = CreateConfirmRoot(canvasObject.transform, font, out Button escapeButton, out Button cancelButton);
            ui.Configure(canvasObject, button, confirm, escapeButton, cancelButton);
            // Activation runs Awake, whose EnsureRuntimeConfirmOverlay switches off the dialog
            // made above and rebinds to the overlay dialog's buttons.
            canvasObject.SetActive(true);
            ui.Hide();
            return ui;
        }

        private void Configure(GameObject root, Button openButton, GameObject confirmRoot, Button escapeButton, Button cancelButton)
        {
            _root = root;
            _openButton = openButton;
            _confirmRoot = confirmRoot;
            _escapeButton = escapeButton;
            _cancelButton = cancelButton;
            PrepareInputTargets();
            BindListeners();
        }

        /// <summary>
        /// Builds a full-screen dimmed backdrop that takes raycasts, so presses can't reach UI
        /// behind it. It holds a centred 470x270 panel with the message and two buttons, and is
        /// returned inactive.
        /// </summary>
        private static GameObject CreateConfirmRoot(Transform parent, Font? font, out Button escapeButton, out Button cancelButton)
        {
            var confirm = new GameObject("EscapeConfirm", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
            {
                layer = 5
            };
            confirm.transform.SetParent(parent, false);
            var rect = confirm.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            var backdrop = confirm.GetComponent<Image>();
            backdrop.color = new Color(0f, 0f, 0f, 0.65f);
            backdrop.raycastTarget = true;

            var dialog = new GameObject("Dialog", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
            {
                layer = 5
            };
            dialog.transform.SetParent(confirm.transform, false);
            var dialogRect = dialog.GetComponent<RectTransform>();
            dialogRect.anchorMin = new Vector2(0.5f, 0.5f);
            dialogRect.anchorMax = new Vector2(0.5f, 0.5f);
            dialogRect.anchoredPosition = Vector2.zero;
            dialogRect.sizeDelta = new Vector2(470f, 270f);
            var dialogImage = dialog.GetComponent<Image>();
            dialogImage.color = new Color(0.08f, 0.10f, 0.16f, 0.98f);

            CreateText("Message", dialog.transform, "逃げますか？", font, 38, new Vector2(0.5f, 0.5f), new Vector2(0f, 70f), new Vector2(420f, 80f));
            // Confirm sits on the left at x -120 and cancel on the right at +120, both 65 units
            // below the panel centre.
            escapeButton = CreateButton("ConfirmEscape", dialog.transform, "逃げる", font, new Vector2(0.5f, 0.5f), new Vector2(-120f, -65f), new Vector2(200f, 75f), new Color(0.55f, 0.12f, 0.12f, 1f));
            cancelButton = CreateButton("CancelEscape", dialog.transform, "やめる", font, new Vector2(0.5f, 0.5f), new Vector2(120f, -65f), new Vector2(200f, 75f), new Color(0.18f, 0.24f, 0.36f, 1f));
            confirm.SetActive(false);
            return confirm;
        }

        /// <summary>
        /// Anchor and pivot share one point, so anchoredPosition offsets the button's centre from
        /// that anchor; the label takes the button's full size.
        /// </summary>
        private static Button CreateButton(string name, Transform parent, string label, Font? font, Vector2 anchor, Vector2 anchoredPosition, Vector2 size, Color color)
        {
            var buttonObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button))
            {
                layer = 5
            };
            buttonObject.transform.SetParent(parent, false);
            var rect = buttonObject.GetComponent<RectTransform>();
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;

            var image = buttonObject.GetComponent<Image>();
            image.color = color;
            var button = buttonObject.GetComponent<Button>();
            button.targetGraphic = image;

            CreateText("Label", buttonObject.transform, label, font, 34, new Vector2(0.5f, 0.5f), Vector2.zero, size);
            return button;
        }

        private static Text CreateText(string name, Transform parent, string value, Font? font, int fontSize, Vector2 anchor, Vector2 anchoredPosition, Vector2 size)
        {
            var textObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text))
            {
                layer = 5
            };
            textObject.transform.SetParent(parent, false);
            var rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;

            var text = textObject.GetComponent<Text>();
            text.text = value;
            text.font = font;
            text.fontSize = fontSize;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            // Labels take no raycasts, so a press on a button's text still lands on the button
            // image.
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }

        /// <summary>
        /// Reuses the font of the first Text under battleRoot, inactive ones included. Without one
        /// it falls back to Unity's built-in fonts, and the result can still be null.
        /// </summary>
        private static Font? FindExistingFont(Transform? battleRoot)
        {
            if (battleRoot != null)
            {
                Text[] texts = battleRoot.GetComponentsInChildren<Text>(true);
                for (int i = 0; i < texts.Length; i++)
                {
                    if (texts[i] != null && texts[i].font != null)
                    {
                        return texts[i].font;
                    }
                }
            }

            Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (font == null)
            {
                font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }

            return font;
        }
    }

    /// <summary>
    /// Passes left-button pointer clicks to the callback from Initialize; once
    /// ClearPointerForwarder passes null, clicks do nothing.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BattleEscapePointerClickForwarder : MonoBehaviour, IPointerClickHandler
    {
        private Action? _clicked;

        public void Initialize(Action? clicked)
        {
            _clicked = clicked;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!isActiveAndEnabled || eventData == null || eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            _clicked?.Invoke();
            // Marks the event as used after the callback has run.
            eventData.Use();
        }
    }
}
