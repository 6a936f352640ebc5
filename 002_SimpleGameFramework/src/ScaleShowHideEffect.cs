/*
 * Pops a target Transform in by tweening its localScale from _hiddenScale to Vector3.one, and out
 * by tweening it back, then deactivates the GameObject. A _playId counter is bumped by every start
 * and by KillTween. Completion callbacks and the coroutine wrappers use it to notice that a newer
 * command has replaced their animation, and then stop. Start applies the inspector defaults only
 * if no public command has arrived yet, and show-on-start wins over hide-on-start.
 */
using System;
using System.Collections;
using DG.Tweening;
using UnityEngine;

namespace SimpleGameFramework
{
    /// <summary>
    /// 子要素のスケール変更で、ポップアップ表示演出および、非表示演出を行います
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ScaleShowHideEffect : MonoBehaviour
    {
        [Header("Target")]
        [SerializeField, Tooltip("スケールを変更する対象。未指定の場合は自身の Transform を使用する。")]
        private Transform _target;

        [Header("Scale")]
        [SerializeField, Tooltip("非表示状態のスケール。表示時はこの値から Vector3.one まで遷移する。")]
        private Vector3 _hiddenScale = Vector3.zero;

        [Header("Show")]
        [SerializeField, Min(0f)] private float _showDuration = 0.35f;
        [SerializeField] private Ease _showEase = Ease.OutBack;

        [Header("Hide")]
        [SerializeField, Min(0f)] private float _hideDuration = 0.2f;
        [SerializeField] private Ease _hideEase = Ease.InBack;

        [Header("Settings")]
        [SerializeField, Tooltip("開始時に指定スケールへ変更し、GameObject をオフにする。")]
        private bool _hideOnStart = true;

        [SerializeField, Tooltip("Time.timeScale が 0 の状態でも演出を進行させる。")]
        private bool _ignoreTimeScale;

        [SerializeField, Tooltip("開始時に表示演出を再生する。hideOnStart より優先される。")]
        private bool _showOnStart;

        [Header("Debug")]
        [SerializeField, Button(nameof(TestShow))]
        private bool _testShow;

        [SerializeField, Button(nameof(TestHide))]
        private bool _testHide;

        [SerializeField, Button(nameof(TestSetShownInstant))]
        private bool _testSetShownInstant;

        [SerializeField, Button(nameof(TestSetHiddenInstant))]
        private bool _testSetHiddenInstant;

        private Tween _tween;
        /// <summary>
        /// True only between starting a tween and its matching completion or a kill.
        /// </summary>
        private bool _isPlaying;
        /// <summary>
        /// Set by every public command so Start does not override a state that was requested
        /// earlier, such as Hide called right after instantiation.
        /// </summary>
        private bool _hasReceivedExplicitCommand;

        /// <summary>
        /// Example: from 4, Show's KillTween makes it 5 and Show takes 6; a Hide before completion
        /// moves it to 7, then 8, so Show's callback sees 6 != 8 and does nothing.
        /// </summary>
        private int _playId;

        public bool IsPlaying => _isPlaying;

        private void Reset()
        {
            _target = transform;
        }

        private void Start()
        {
            EnsureTarget();

            if (_hasReceivedExplicitCommand)
            {
                return;
            }

            if (_showOnStart)
            {
                Show();
                return;
            }

            if (_hideOnStart)
            {
                SetHiddenInstant();
            }
        }

        private void OnDisable()
        {
            KillTween();
        }

        private void OnDestroy()
        {
            KillTween();
        }

        /// <summary>
        /// スケールを _hiddenScale から Vector3.one まで振って表示します。
        /// </summary>
        public void Show(Action onComplete = null)
        {
            _hasReceivedExplicitCommand = true;
            EnsureTarget();
            gameObject.SetActive(true);

            KillTween();

            // A show always restarts from _hiddenScale, even if the target is already fully shown.
            _target.localScale = _hiddenScale;

            if (_showDuration <= 0f)
            {
                _target.localScale = Vector3.one;
                onComplete?.Invoke();
                return;
            }

            // Pre-increment after KillTween's own increment gives this tween an id no earlier
            // callback holds.
            int playId = ++_playId;
            _isPlaying = true;

            _tween = _target.DOScale(Vector3.one, _showDuration)
                .SetEase(_showEase)
                .SetUpdate(_ignoreTimeScale)
                .OnComplete(() =>
                {
                    // A stale callback from a replaced play leaves all state to the newer command.
                    if (playId != _playId)
                    {
                        return;
                    }

                    _target.localScale = Vector3.one;
                    _tween = null;
                    _isPlaying = false;
                    onComplete?.Invoke();
                });
        }

        /// <summary>
        /// スケールを Vector3.one から _hiddenScale まで振って隠します。
        /// </summary>
        public void Hide(Action onComplete = null)
        {
            _hasReceivedExplicitCommand = true;
            EnsureTarget();
            KillTween();

            // Zero duration hides at once; the callback still runs synchronously.
            if (_hideDuration <= 0f)
            {
                _target.localScale = _hiddenScale;
                gameObject.SetActive(false);
                onComplete?.Invoke();
                return;
            }

            int playId = ++_playId;
            _isPlaying = true;

            _tween = _target.DOScale(_hiddenScale, _hideDuration)
                .SetEase(_hideEase)
                .SetUpdate(_ignoreTimeScale)
                .OnComplete(() =>
                {
                    if (playId != _playId)
                    {
                        return;
                    }

                    _target.localScale = _hiddenScale;
                    _tween = null;
                    _isPlaying = false;
                    // Deactivation triggers OnDisable and KillTween, which only bumps _playId
                    // again because the tween and flag are already cleared.
                    gameObject.SetActive(false);
                    onComplete?.Invoke();
                });
        }

        /// <summary>
        /// yield で表示演出の完了を待つ場合に使えます。
        /// </summary>
        public IEnumerator ShowRoutine(Action onComplete = null)
        {
            Show(onComplete);

            // Reads the id Show assigned; if Show finished synchronously, _isPlaying is already
            // false and the routine ends at once.
            int playId = _playId;
            // Ends on completion or when another command changes _playId, so the caller is not
            // left waiting on a cancelled show.
            while (_isPlaying && playId == _playId)
            {
                yield return null;
            }
        }

        /// <summary>
        /// yield で非表示演出の完了を待つ場合に使えます。
        /// </summary>
        public IEnumerator HideRoutine(Action onComplete = null)
        {
            Hide(onComplete);

            // Same wait as ShowRoutine; if this coroutine runs on this same GameObject, the
            // deactivation at the end of the hide stops it.
            int playId = _playId;
            while (_isPlaying && playId == _playId)
            {
                yield return null;
            }
        }

        public void SetShownInstant()
        {
            _hasReceivedExplicitCommand = true;
            EnsureTarget();
            KillTween();
            gameObject.SetActive(true);
            _target.localScale = Vector3.one;
        }

        public void SetHiddenInstant()
        {
            _hasReceivedExplicitCommand = true;
            EnsureTarget();
            KillTween();
            _target.localScale = _hiddenScale;
            gameObject.SetActive(false);
        }

        private void KillTween()
        {
            // Increments even with no tween, which invalidates any pending callback or waiting
            // routine.
            _playId++;

            if (_tween != null && _tween.IsActive())
            {
                _tween.Kill();
            }

            _tween = null;
            _isPlaying = false;
        }

        private void EnsureTarget()
        {
            if (_target == null)
            {
                _target = transform;
            }
        }

        private void TestShow()
        {
            Show();
        }

        private void TestHide()
        {
            Hide();
        }

        private void TestSetShownInstant()
        {
            SetShownInstant();
        }

        private void TestSetHiddenInstant()
        {
            SetHiddenInstant();
        }
    }
}
