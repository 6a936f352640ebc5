/*
 * Shows an integer in a UI Text and can animate it toward a new value with a coroutine, formatting
 * each displayed step through a composite format string. SetValue cancels any running count and
 * stores the target and callback. It then either finishes at once or starts CountRoutine, which
 * eases from the starting value to the target along an AnimationCurve. CompleteAnimation is the
 * single finishing path: it snaps to the target, clears the coroutine handle and fires the
 * callback once. Disabling the component cancels the count without calling back, leaving the last
 * displayed step as the current value.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace SimpleGameFramework
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Text))]
    public sealed class UITextNumberCounter : MonoBehaviour
    {
        [Header("Reference")]
        [SerializeField]
        private Text _uiText;

        [Header("Format")]
        [Tooltip("{0} の箇所が数値に置き換わります。リッチテキストタグも使用できます。")]
        [SerializeField]
        private string _format = "{0}";

        [Tooltip("リッチテキストタグを有効にする")]
        [SerializeField]
        private bool _enableRichText = true;

        [Header("Initial Value")]
        [SerializeField]
        private int _initialValue;

        [Header("Animation")]
        [Tooltip("目標値へ到達するまでの時間")]
        [SerializeField]
        [Min(0.0f)]
        private float _duration = 0.5f;

        [Tooltip("数値変化の速度カーブ")]
        [SerializeField]
        private AnimationCurve _animationCurve =
            AnimationCurve.EaseInOut(0.0f, 0.0f, 1.0f, 1.0f);

        [Tooltip("ポーズ中も数値更新を進める")]
        [SerializeField]
        private bool _useUnscaledTime = true;

        [Header("Debug")]
        [SerializeField]
        private int _testTargetValue = 999;

        [Button("TestSetValue", "指定値へ更新")]
        public bool TestSetValueButton;

        private Coroutine _countRoutine;
        /// <summary>
        /// Holds the callback for the current SetValue. It is cleared before being invoked and
        /// whenever a count is cancelled, so it runs at most once.
        /// </summary>
        private Action _onComplete;
        private int _currentValue;
        private int _targetValue;
        /// <summary>
        /// Limits the bad-format error to one log per component, since RefreshText runs every frame
        /// during a count.
        /// </summary>
        private bool _hasLoggedInvalidFormat;

        public int CurrentValue =>
            _currentValue;

        public int TargetValue =>
            _targetValue;

        public bool IsAnimating =>
            _countRoutine != null;

        private void Reset()
        {
            _uiText = GetComponent<Text>();
        }

        private void Awake()
        {
            if (_uiText == null)
            {
                _uiText = GetComponent<Text>();
            }

            // Shows the initial value without animation before any SetValue call.
            SetValueInstant(_initialValue);
        }

        private void OnDisable()
        {
            CancelAnimation();
        }

        /// <summary>
        /// 目標値へ徐々に切り替える。
        /// </summary>
        public void SetValue(
            int targetValue,
            Action onComplete = null)
        {
            // Cancelling drops the previous call's callback, so an interrupted count never reports
            // completion.
            CancelAnimation();

            _targetValue = targetValue;
            _onComplete = onComplete;

            // Coroutines cannot run on an inactive object. In that case, as with an unchanged
            // value or zero duration, the display snaps to the target and the callback still
            // fires.
            if (_currentValue == _targetValue ||
                _duration <= 0.0f ||
                !isActiveAndEnabled)
            {
                CompleteAnimation();
                return;
            }

            _countRoutine = StartCoroutine(CountRoutine());
        }

        /// <summary>
        /// アニメーションせず即座に値を設定する。
        /// </summary>
        public void SetValueInstant(int value)
        {
            CancelAnimation();

            _currentValue = value;
            _targetValue = value;
            RefreshText();
        }

        /// <summary>
        /// 実行中のアニメーションを停止する。
        /// </summary>
        public void StopAnimation(bool complete = false)
        {
            // With complete set to true, the display snaps to the target and calls back. Otherwise
            // the partial value stays shown and the callback is discarded.
            if (_countRoutine == null)
            {
                return;
            }

            StopCoroutine(_countRoutine);
            _countRoutine = null;

            if (!complete)
            {
                _onComplete = null;
                return;
            }

            CompleteAnimation();
        }

        private IEnumerator CountRoutine()
        {
            // Captured once, so every step interpolates from the value shown when the count began
            // rather than from the previous step.
            int startValue = _currentValue;
            float elapsedTime = 0.0f;

            while (elapsedTime < _duration)
            {
                // Unscaled time keeps the count running while Time.timeScale is 0.
                elapsedTime +=
                    _useUnscaledTime ?
                    Time.unscaledDeltaTime :
                    Time.deltaTime;

                float normalized =
                    Mathf.Clamp01(elapsedTime / _duration);

                // Clamping the curve output keeps an overshooting curve from displaying values
                // beyond the target.
                float curveValue =
                    Mathf.Clamp01(_animationCurve.Evaluate(normalized));

                // Example: start 100, target 200 and curve 0.5 give 100 + 100 * 0.5 = 150. The
                // double arithmetic keeps the difference from overflowing int, for example from
                // -2,000,000,000 to 2,000,000,000.
                _currentValue =
                    (int)Math.Round(
                        startValue +
                        ((double)_targetValue - startValue) * curveValue
                    );

                RefreshText();
                yield return null;
            }

            // The loop ends once elapsed time reaches the duration. This call guarantees the final
            // display equals the target exactly.
            CompleteAnimation();
        }

        private void CompleteAnimation()
        {
            _currentValue = _targetValue;
            // Clearing the handle here makes IsAnimating false before the callback runs.
            _countRoutine = null;

            RefreshText();

            // The callback is copied and cleared before it is invoked. This lets the callback
            // start another SetValue without that new callback being wiped afterwards.
            Action callback = _onComplete;
            _onComplete = null;

            callback?.Invoke();
        }

        private void CancelAnimation()
        {
            if (_countRoutine != null)
            {
                StopCoroutine(_countRoutine);
                _countRoutine = null;
            }

            _onComplete = null;
        }

        private void RefreshText()
        {
            if (_uiText == null)
            {
                return;
            }

            // Reapplied on every refresh so the rich-text setting always matches the Inspector
            // value.
            _uiText.supportRichText = _enableRichText;
            _uiText.text = GetFormattedText(_currentValue);
        }

        private string GetFormattedText(int value)
        {
            // An empty format shows the plain number.
            if (string.IsNullOrEmpty(_format))
            {
                return value.ToString();
            }

            try
            {
                // For example, "{0} pts" with 150 gives "150 pts". A format such as "{1}" throws
                // FormatException because only one argument is supplied, so the plain number is
                // shown instead.
                return string.Format(_format, value);
            }
            catch (FormatException exception)
            {
                if (!_hasLoggedInvalidFormat)
                {
                    Debug.LogError(
                        "UITextNumberCounter: 書式が不正です。" +
                        $"_format = \"{_format}\"\n" +
                        exception.Message,
                        this
                    );

                    _hasLoggedInvalidFormat = true;
                }

                return value.ToString();
            }
        }

        private void TestSetValue()
        {
            SetValue(_testTargetValue);
        }
    }
}
