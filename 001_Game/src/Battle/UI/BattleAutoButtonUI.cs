/*
 * Builds an overlay canvas in code that holds one button with a stretched text label, used to
 * switch auto battle on and off. CreateRuntime is the only method that fills the private button,
 * image and label fields, and every other method reads them, so a button must be made through
 * CreateRuntime. The component sits on the canvas object, so SetVisible shows or hides the whole
 * canvas. ApplyButtonStyle can later copy the size, sprite and font of another button. The pointer
 * checks tell callers whether a screen point falls on the button.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Battle.UI
{
    /// <summary>
    /// オートバトルの切り替えボタン。素材が無くても動くよう、実行時に最小UIを生成する。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BattleAutoButtonUI : MonoBehaviour
    {
        private const string AutoOffLabel = "オート";
        private const string AutoOnLabel = "オート中";

        private Button _button;
        private Image _image;
        private Text _label;

        public static BattleAutoButtonUI CreateRuntime(Transform battleRoot, Action clicked, Sprite sprite)
        {
            // Layer 5 is Unity's built-in UI layer, and each object made here is put on it.
            var canvasObject = new GameObject("RuntimeBattleAutoCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster))
            {
                layer = 5
            };
            canvasObject.transform.SetParent(battleRoot, false);
            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overriding sorting with order 1000 draws this canvas above overlay canvases that
            // have lower sort orders.
            canvas.overrideSorting = true;
            canvas.sortingOrder = 1000;
            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // The scaler works from a 540×960 portrait reference and weighs matching by width and
            // by height equally when the screen shape differs.
            scaler.referenceResolution = new Vector2(540f, 960f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            var buttonObject = new GameObject("AutoButton", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button))
            {
                layer = 5
            };
            buttonObject.transform.SetParent(canvasObject.transform, false);
            var rect = buttonObject.GetComponent<RectTransform>();
            // The button is anchored to the bottom-right corner. Its 140×70 rectangle is centred
            // 80 units left of that corner and 200 units above it, in reference-resolution units.
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.anchoredPosition = new Vector2(-80f, 200f);
            rect.sizeDelta = new Vector2(140f, 70f);

            var labelObject = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text))
            {
                layer = 5
            };
            labelObject.transform.SetParent(buttonObject.transform, false);
            var labelRect = labelObject.GetComponent<RectTransform>();
            // These settings stretch the label to fill the button exactly.
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;

            var ui = canvasObject.AddComponent<BattleAutoButtonUI>();
            ui._button = buttonObject.GetComponent<Button>();
            ui._image = buttonObject.GetComponent<Image>();
            // A null sprite leaves a plain rectangle, and ApplyButtonStyle fills it in that case.
            ui._image.sprite = sprite;
            ui._button.targetGraphic = ui._image;
            ui._label = labelObject.GetComponent<Text>();
            ui._label.alignment = TextAnchor.MiddleCenter;
            // Labels don't catch raycasts, so the button's Image gets the click.
            ui._label.raycastTarget = false;
            // The click invokes clicked through ?., so a null callback is allowed and a click then
            // does nothing.
            ui._button.onClick.AddListener(() => clicked?.Invoke());
            // The button starts with the off label.
            ui.SetAutoActive(false);
            return ui;
        }

        public void SetVisible(bool visible)
        {
            // SetActive is skipped when the state already matches.
            if (gameObject.activeSelf != visible)
            {
                gameObject.SetActive(visible);
            }
        }

        public void SetAutoActive(bool active)
        {
            _label.text = active ? AutoOnLabel : AutoOffLabel;
        }

        public bool IsPointerOverButton() => IsPointerOverButton(Input.mousePosition);

        /// <summary>
        /// A null camera is passed because the canvas is a screen-space overlay. The check returns
        /// false while the button or any of its parents is inactive.
        /// </summary>
        public bool IsPointerOverButton(Vector2 screenPoint)
        {
            return _button.gameObject.activeInHierarchy &&
                RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_button.transform, screenPoint, null);
        }

        /// <summary>
        /// Takes the size, image and label font of the given button, so the auto button matches
        /// the escape button. A sprite given at creation is kept.
        /// </summary>
        public void ApplyButtonStyle(Button source)
        {
            if (source == null)
            {
                return;
            }

            ((RectTransform)_button.transform).sizeDelta = ((RectTransform)source.transform).sizeDelta;
            Image sourceImage = source.GetComponent<Image>();
            // The sprite and colour are copied only when no sprite was given at creation, while
            // the size is always copied.
            if (sourceImage != null && _image.sprite == null)
            {
                _image.sprite = sourceImage.sprite;
                _image.color = sourceImage.color;
            }

            // Inactive children are searched too, so a label that is hidden at the time still
            // supplies its font, size and colour.
            Text sourceLabel = source.GetComponentInChildren<Text>(true);
            if (sourceLabel != null)
            {
                _label.font = sourceLabel.font;
                _label.fontSize = sourceLabel.fontSize;
                _label.color = sourceLabel.color;
            }
        }
    }
}
