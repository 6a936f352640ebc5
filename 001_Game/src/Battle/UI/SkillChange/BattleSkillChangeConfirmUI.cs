/*
 * Shows a modal choice between keeping a new skill and going back to the old one, and hands the
 * answer to a callback when a coroutine finishes. WaitForDecisionTask sets the message, shows the
 * root, then polls once per frame until a button handler fills _decision; it reads the result,
 * hides the panel and only then runs the callback. The two longer overloads build on it: one first
 * stores custom button labels, the other also shows a character face and hides it again
 * afterwards. Awake wires the buttons, forces a fixed layout in code and hides the panel, so the
 * panel starts hidden.
 */
using System;
using System.Collections;
using SimpleGameFramework;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Battle.UI.SkillChange
{
    /// <summary>
    /// 技の入れ替え確定画面。
    /// Scene上に配置したUI部品を参照し、選択結果をCoroutine終了まで待つ形にする。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BattleSkillChangeConfirmUI : MonoBehaviour
    {
        [Header("Root")]
        [SerializeField] private GameObject _root;

        [Header("Text")]
        [SerializeField] private Text _messageText;
        [SerializeField] private Text _confirmButtonText;
        [SerializeField] private Text _cancelButtonText;

        [Header("Button")]
        [SerializeField] private Button _confirmButton;
        [SerializeField] private Button _cancelButton;

        [Header("Label")]
        [SerializeField] private string _confirmLabel = "この技に決める";
        [SerializeField] private string _cancelLabel = "元の技に戻す";

        [Header("Sound")]
        [SerializeField] private AudioClip _clickSe;

        /// <summary>
        /// SetCharacterFace creates this on first use and reuses it afterwards.
        /// </summary>
        private Image _characterFaceImage;

        /// <summary>
        /// Null while waiting, true for confirm, false for cancel. It stays set after a decision
        /// until the next WaitForDecisionTask clears it, so clicks in between are ignored.
        /// </summary>
        private bool? _decision;

        private void Awake()
        {
            if (_root == null)
            {
                // Defaulting to this object means Hide deactivates the component's own GameObject.
                _root = gameObject;
            }

            _confirmButton?.onClick.AddListener(HandleConfirmed);
            _cancelButton?.onClick.AddListener(HandleCancelled);

            // Hide runs last, so the panel starts hidden with labels and layout already in place.
            RefreshLabels();
            ConfigureDetailedMessageLayout();
            Hide();
        }

        private void ConfigureDetailedMessageLayout()
        {
            var root = transform as RectTransform;
            if (root != null)
            {
                // These values are set in code and override whatever the scene gives these
                // RectTransforms.
                root.sizeDelta = new Vector2(700f, 700f);
            }

            if (_messageText == null)
            {
                return;
            }

            // The message's parent is treated as its backing panel, centered and sized 650 by 660.
            var messageBack = _messageText.transform.parent as RectTransform;
            if (messageBack != null)
            {
                messageBack.anchorMin = new Vector2(0.5f, 0.5f);
                messageBack.anchorMax = new Vector2(0.5f, 0.5f);
                messageBack.pivot = new Vector2(0.5f, 0.5f);
                messageBack.anchoredPosition = Vector2.zero;
                messageBack.sizeDelta = new Vector2(650f, 660f);
            }

            var messageRect = _messageText.rectTransform;
            messageRect.anchorMin = new Vector2(0.5f, 1f);
            messageRect.anchorMax = new Vector2(0.5f, 1f);
            messageRect.pivot = new Vector2(0.5f, 1f);
            // With the top-center anchor, the text hangs 24 below the panel top.
            messageRect.anchoredPosition = new Vector2(0f, -24f);
            messageRect.sizeDelta = new Vector2(760f, 540f);

            _messageText.fontSize = 20;
            _messageText.lineSpacing = 1.18f;
            _messageText.alignment = TextAnchor.UpperCenter;
            _messageText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _messageText.verticalOverflow = VerticalWrapMode.Overflow;

            // Buttons anchor to the bottom center, with centers 50 above the bottom edge. At x
            // ±150 and width 240, confirm spans x -270 to -30 and cancel spans 30 to 270, leaving
            // a gap of 60.
            SetButtonPosition(_confirmButton, new Vector2(-150f, 50f));
            SetButtonPosition(_cancelButton, new Vector2(150f, 50f));
        }

        private static void SetButtonPosition(Button button, Vector2 position)
        {
            if (button == null)
            {
                return;
            }

            var rect = button.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(240f, 70f);
        }

        private void OnDestroy()
        {
            // Removes the same handlers Awake added.
            _confirmButton?.onClick.RemoveListener(HandleConfirmed);
            _cancelButton?.onClick.RemoveListener(HandleCancelled);
        }

        /// <summary>
        /// 入れ替え確定画面を表示し、確定/キャンセルのどちらかが押されるまで待つ。
        /// このCoroutine 終了時点で completed に結果を返す。
        /// </summary>
        public IEnumerator WaitForDecisionTask(string message, Action<bool> completed)
        {
            // Because this is an iterator, the exception is thrown on the first MoveNext, when the
            // coroutine starts running, not when the method is called.
            if (completed == null)
            {
                throw new ArgumentNullException(nameof(completed));
            }

            // Cleared before the panel is shown, so a decision from an earlier round cannot end
            // this wait at once.
            _decision = null;

            if (_messageText != null)
            {
                _messageText.text = message ?? string.Empty;
            }

            RefreshLabels();

            if (_root != null)
            {
                _root.SetActive(true);
            }

            // Only a button handler ends this loop, so the coroutine waits as long as no button is
            // pressed.
            while (_decision == null)
            {
                yield return null;
            }

            // The value is copied before Hide, and the callback runs with the panel already
            // hidden.
            var result = _decision.Value;
            Hide();
            completed(result);
        }

        public void Hide()
        {
            if (_root != null)
            {
                _root.SetActive(false);
            }
        }

        private void HandleConfirmed()
        {
            // The first press wins. A second press before the next round neither changes the
            // result nor plays another sound.
            if (_decision != null)
            {
                return;
            }

            PlayClickSe();
            _decision = true;
        }

        private void HandleCancelled()
        {
            if (_decision != null)
            {
                return;
            }

            PlayClickSe();
            _decision = false;
        }

        private void RefreshLabels()
        {
            if (_confirmButtonText != null)
            {
                _confirmButtonText.text = _confirmLabel;
            }

            if (_cancelButtonText != null)
            {
                _cancelButtonText.text = _cancelLabel;
            }
        }

        private void PlayClickSe()
        {
            // No sound plays without a clip or when GameSystem.Instance is null. Otherwise the
            // click plays at volume 0.2.
            if (_clickSe == null || GameSystem.Instance == null)
            {
                return;
            }

            GameSystem.Instance.Sound.PlaySe(_clickSe, 0.2f);
        }

        public IEnumerator WaitForDecisionTask(
            string message,
            string confirmLabel,
            string cancelLabel,
            Action<bool> completed)
        {
            // These overwrite the serialized labels. RefreshLabels inside the main overload then
            // puts them on the buttons.
            _confirmLabel = confirmLabel;
            _cancelLabel = cancelLabel;
            // Yielding the inner enumerator makes Unity run it as a nested coroutine, so this one
            // ends only after the decision.
            yield return WaitForDecisionTask(message, completed);
        }

        public IEnumerator WaitForDecisionTask(
            string message,
            string confirmLabel,
            string cancelLabel,
            Sprite characterFace,
            Action<bool> completed)
        {
            SetCharacterFace(characterFace);
            // The finally block runs when the wait completes or its enumerator is disposed. By
            // then the callback has already run, with the face still showing.
            try
            {
                yield return WaitForDecisionTask(message, confirmLabel, cancelLabel, completed);
            }
            finally
            {
                SetCharacterFace(null);
            }
        }

        private void SetCharacterFace(Sprite sprite)
        {
            // A null sprite only hides an existing face object and never creates one.
            if (sprite == null)
            {
                if (_characterFaceImage != null)
                {
                    _characterFaceImage.gameObject.SetActive(false);
                }

                return;
            }

            if (_characterFaceImage == null)
            {
                var faceObject = new GameObject(
                    "CharacterFace",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(Image));

                // The face goes under the message's parent when there is one, and otherwise under
                // this component.
                var parent = _messageText != null && _messageText.transform.parent != null
                    ? _messageText.transform.parent
                    : transform;
                faceObject.transform.SetParent(parent, false);

                _characterFaceImage = faceObject.GetComponent<Image>();
                _characterFaceImage.preserveAspect = true;
                _characterFaceImage.raycastTarget = false;

                var faceRect = _characterFaceImage.rectTransform;
                faceRect.anchorMin = new Vector2(0.5f, 0.5f);
                faceRect.anchorMax = new Vector2(0.5f, 0.5f);
                faceRect.pivot = new Vector2(0.5f, 0.5f);
                // The face is centered 245 above the parent's center and sized 150 by 150.
                faceRect.anchoredPosition = new Vector2(0f, 245f);
                faceRect.sizeDelta = new Vector2(150f, 150f);
            }

            _characterFaceImage.sprite = sprite;
            _characterFaceImage.gameObject.SetActive(true);

            if (_messageText != null)
            {
                var messageRect = _messageText.rectTransform;
                // With the top-center anchor set in ConfigureDetailedMessageLayout, this moves the
                // text from 24 to 180 below the panel top and narrows it to 600 by 350, leaving
                // room for the face.
                messageRect.anchoredPosition = new Vector2(0f, -180f);
                messageRect.sizeDelta = new Vector2(600f, 350f);
            }
        }
    }
}
