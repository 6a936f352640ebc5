/*
 * Fades a UI Image's alpha between two Inspector values with a DOTween tween, keeping at most one
 * tween alive at a time. Every fade method funnels into FadeTo. FadeTo kills the running tween,
 * clamps the target to 0..1, and then either snaps immediately or starts a tween whose completion
 * clears the handle before invoking the caller's callback. SetAlpha and KillFade share the same
 * handle, so calling either mid-fade cancels the fade and its earlier callback never fires.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace SimpleGameFramework
{
    /// <summary>
    /// UIImageのアルファ値をDOTweenでフェードする。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UIImageAlphaFadeController : MonoBehaviour
    {
        [Header("Target")]
        [SerializeField]
        private Image _targetImage;

        [Header("Alpha")]
        [SerializeField]
        [Range(0.0f, 1.0f)]
        private float _startAlpha;

        [SerializeField]
        [Range(0.0f, 1.0f)]
        private float _endAlpha = 1.0f;

        [Header("Timing")]
        [SerializeField]
        [Min(0.0f)]
        private float _fadeDuration = 0.5f;

        [SerializeField]
        private Ease _ease = Ease.Linear;

        [Header("Initialize")]
        [Tooltip("Awake時にUIImageのアルファ値をStart Alphaへ設定する。")]
        [SerializeField]
        private bool _setStartAlphaOnAwake = true;

        [Header("Option")]
        [Tooltip("Time.timeScaleが0でもフェードを進行させる。")]
        [SerializeField]
        private bool _ignoreTimeScale = true;

        /// <summary>
        /// This holds the running fade, or null when idle. It is cleared both on completion and on
        /// kill, so IsPlaying and KillFade see the same state.
        /// </summary>
        private Tween _fadeTween;

        public float CurrentAlpha =>
            _targetImage == null ? 0.0f : _targetImage.color.a;

        /// <summary>
        /// IsActive is checked first so that a tween DOTween has already killed does not count as
        /// playing.
        /// </summary>
        public bool IsPlaying =>
            _fadeTween != null && _fadeTween.IsActive() && _fadeTween.IsPlaying();

        private void Reset()
        {
            _targetImage = GetComponent<Image>();
        }

        private void Awake()
        {
            // Falls back to an Image on the same GameObject when none was assigned in the
            // Inspector.
            if (_targetImage == null)
            {
                _targetImage = GetComponent<Image>();
            }

            // Snapping here gives every later fade a known starting alpha instead of whatever the
            // Image was authored with.
            if (_setStartAlphaOnAwake)
            {
                SetAlpha(_startAlpha);
            }
        }

        private void OnDestroy()
        {
            // Kills the tween so its setter stops writing to the image once this component is
            // destroyed.
            KillFade();
        }

        public void FadeIn()
        {
            FadeIn(null);
        }

        public void FadeIn(Action onComplete)
        {
            FadeTo(_endAlpha, onComplete);
        }

        public void FadeOut()
        {
            FadeOut(null);
        }

        /// <summary>
        /// FadeOut and FadeToStart both target _startAlpha, while FadeIn and FadeToEnd both target
        /// _endAlpha.
        /// </summary>
        public void FadeOut(Action onComplete)
        {
            FadeTo(_startAlpha, onComplete);
        }

        public void FadeToStart()
        {
            FadeToStart(null);
        }

        public void FadeToStart(Action onComplete)
        {
            FadeTo(_startAlpha, onComplete);
        }

        public void FadeToEnd()
        {
            FadeToEnd(null);
        }

        public void FadeToEnd(Action onComplete)
        {
            FadeTo(_endAlpha, onComplete);
        }

        public void FadeTo(float targetAlpha)
        {
            FadeTo(targetAlpha, null);
        }

        public void FadeTo(float targetAlpha, Action onComplete)
        {
            if (!TryGetTargetImage(out Image image))
            {
                return;
            }

            // Killing first makes a new fade replace the old one. The old fade's callback is
            // dropped, not invoked.
            KillFade();

            targetAlpha = Mathf.Clamp01(targetAlpha);

            // A zero duration, or an alpha already within float tolerance of the target, completes
            // synchronously. For example, at alpha 1.0, FadeTo(1.5) clamps to 1.0 and the callback
            // runs at once.
            if (_fadeDuration <= 0.0f ||
                Mathf.Approximately(image.color.a, targetAlpha))
            {
                SetAlphaInternal(image, targetAlpha);
                onComplete?.Invoke();
                return;
            }

            // The getter reads the live alpha, so a fade started mid-way from 0.4 runs from 0.4,
            // not from _startAlpha. SetUpdate(true) makes the tween advance even while
            // Time.timeScale is 0.
            _fadeTween = DOTween.To(
                    () => image.color.a,
                    alpha =>
                    {
                        Color color = image.color;
                        color.a = alpha;
                        image.color = color;
                    },
                    targetAlpha,
                    _fadeDuration
                )
                .SetTarget(image)
                .SetEase(_ease)
                .SetUpdate(_ignoreTimeScale)
                .OnComplete(() =>
                {
                    // The handle is cleared before the callback runs. If it were cleared
                    // afterwards, a fade started inside the callback would have its new handle
                    // wiped to null.
                    _fadeTween = null;
                    onComplete?.Invoke();
                });
        }

        public void SetAlpha(float alpha)
        {
            if (!TryGetTargetImage(out Image image))
            {
                return;
            }

            KillFade();
            SetAlphaInternal(image, Mathf.Clamp01(alpha));
        }

        public void KillFade()
        {
            if (_fadeTween == null)
            {
                return;
            }

            _fadeTween.Kill();
            _fadeTween = null;
        }

        private bool TryGetTargetImage(out Image image)
        {
            // When no Image is set, this logs an error and returns false, turning every fade call
            // into a no-op.
            image = _targetImage;

            if (image != null)
            {
                return true;
            }

            Debug.LogError(
                "UIImageAlphaFadeController: _targetImage が設定されていません。", this
            );

            return false;
        }

        private static void SetAlphaInternal(Image image, float alpha)
        {
            // Color is a struct returned by a property, so it must be copied, edited and assigned
            // back. Setting image.color.a directly does not compile.
            Color color = image.color;
            color.a = alpha;
            image.color = color;
        }
    }
}
