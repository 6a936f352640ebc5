/*
 * Shows a Transform by scaling it from zero to _visibleScale with an OutBack ease, then plays a
 * short punch-scale wobble. Hides it by scaling back to zero with InBack, then deactivates or
 * destroys the GameObject. Both animations are DOTween sequences kept in one field. Every entry
 * point kills the current sequence first, and OnDisable and OnDestroy kill it too. On show,
 * _duration is split between the scale-up and the punch by _punchDurationRatio; a hide uses the
 * whole duration.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace SimpleGameFramework
{
    /// <summary>
    /// 子要素のスケール変更による表示・非表示演出を行います。
    /// Popup系UIの表示演出専用です。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ScaleTransitionEffect : MonoBehaviour
    {
        [Header("Target")]
        [SerializeField, Tooltip("Scale を操作する Transform。未設定の場合は自身の Transform を使用")] private Transform _target;

        [Header("Scale")]
        [SerializeField, Tooltip("表示完了時の Scale。通常は (1, 1, 1)")] private Vector3 _visibleScale = Vector3.one;

        [Header("Timing")]
        [SerializeField, Min(0f), Tooltip("表示演出・非表示演出の時間")] private float _duration = 0.35f;
        /// <summary>
        /// Capped at 0.8 in the inspector, so at least 20% of the show is spent scaling up.
        /// </summary>
        [SerializeField, Range(0f, 0.8f), Tooltip("表示演出時間のうち、最後のぷるぷる演出に使用する割合")] private float _punchDurationRatio = 0.3f;

        /// <summary>
        /// DOPunchScale oscillates around the scale reached by the scale-up; the default z of zero
        /// leaves depth untouched.
        /// </summary>
        [Header("Punch Scale")]
        [SerializeField, Tooltip("表示完了直前の微弱なぷるぷる演出。2D向けの初期値")] private Vector3 _punchScale = new(0.04f, -0.03f, 0f);
        [SerializeField, Min(1), Tooltip("ぷるぷるする回数")] private int _punchVibrato = 5;
        [SerializeField, Range(0f, 1f), Tooltip("ぷるぷる演出の弾力。0で控えめ、1で強く反動する")] private float _punchElasticity = 0.6f;

        [Header("Options")]
        [SerializeField, Tooltip("Start 時に表示演出を自動実行")] private bool _playShowOnStart;
        [SerializeField, Tooltip("非表示演出の完了時に、非アクティブ化ではなく GameObject を削除")] private bool _destroyOnHideComplete;
        [SerializeField, Tooltip("Time.timeScale が 0 の場合でも演出を進行させる")] private bool _useUnscaledTime;

        [Header("Debug")]
        [Button(nameof(DebugPlayShow), "Play Show")]
        public bool DebugPlayShowButton;
        [Button(nameof(DebugPlayHide), "Play Hide")]
        public bool DebugPlayHideButton;
        [Button(nameof(DebugApplyVisibleScale), "Apply Visible Scale")]
        public bool DebugApplyVisibleScaleButton;
        [Button(nameof(DebugApplyHiddenScale), "Apply Hidden Scale")]
        public bool DebugApplyHiddenScaleButton;

        /// <summary>
        /// Holds the running show or hide sequence; null when idle.
        /// </summary>
        private Sequence _sequence;

        public bool IsPlaying => _sequence != null && _sequence.IsActive() && _sequence.IsPlaying();

        private void Reset()
        {
            _target = transform;
        }

        private void Awake()
        {
            InitializeTarget();
        }

        private void Start()
        {
            if (_playShowOnStart)
            {
                PlayShow();
            }
        }

        private void OnDisable()
        {
            KillCurrentTween();
        }

        private void OnDestroy()
        {
            KillCurrentTween();
        }

        public void PlayShow(Action onComplete = null)
        {
            InitializeTarget();
            KillCurrentTween();

            gameObject.SetActive(true);
            // Always starts from zero, so showing a popup that is already visible replays the
            // whole pop.
            _target.localScale = Vector3.zero;

            if (_duration <= 0f)
            {
                _target.localScale = _visibleScale;
                onComplete?.Invoke();
                return;
            }

            // Example: _duration 0.35 and ratio 0.3 give a 0.105 s punch after a 0.245 s scale-up.
            float punchDuration = _duration * _punchDurationRatio;
            float scaleDuration = _duration - punchDuration;

            var visualSequence = DOTween.Sequence().SetUpdate(_useUnscaledTime);

            // With a positive duration and a ratio below 1 this is positive; otherwise the visible
            // scale is set directly with no scale-up.
            if (scaleDuration > 0f)
            {
                visualSequence.Append(
                    _target.DOScale(_visibleScale, scaleDuration)
                        .SetEase(Ease.OutBack)
                );
            }
            else
            {
                _target.localScale = _visibleScale;
            }

            // The punch is skipped when it has no time or no amplitude.
            if (punchDuration > 0f && _punchScale != Vector3.zero)
            {
                visualSequence.Append(
                    _target.DOPunchScale(
                        _punchScale,
                        punchDuration,
                        _punchVibrato,
                        _punchElasticity)
                );
            }

            _sequence = visualSequence;

            visualSequence.OnComplete(() =>
            {
                _sequence = null;
                // Restores the exact visible scale at the end of the sequence.
                _target.localScale = _visibleScale;
                onComplete?.Invoke();
            });
        }

        public void PlayHide(Action onComplete = null)
        {
            InitializeTarget();
            KillCurrentTween();

            if (_duration <= 0f)
            {
                ApplyHideComplete(onComplete);
                return;
            }

            var hideSequence = DOTween.Sequence()
                .SetUpdate(_useUnscaledTime)
                .Append(
                    _target.DOScale(Vector3.zero, _duration)
                        .SetEase(Ease.InBack)
                );

            _sequence = hideSequence;

            hideSequence.OnComplete(() =>
            {
                // Cleared before ApplyHideComplete because deactivation calls OnDisable, which
                // would otherwise kill this already-completed sequence.
                _sequence = null;
                ApplyHideComplete(onComplete);
            });
        }

        public void ShowInstant()
        {
            InitializeTarget();
            KillCurrentTween();
            gameObject.SetActive(true);
            _target.localScale = _visibleScale;
        }

        public void HideInstant()
        {
            InitializeTarget();
            KillCurrentTween();
            ApplyHideComplete();
        }

        private void ApplyHideComplete(Action onComplete = null)
        {
            // Zero scale is applied on both the animated and the instant path; the callback runs
            // after deactivation, or after Destroy is requested.
            _target.localScale = Vector3.zero;

            if (_destroyOnHideComplete)
            {
                Destroy(gameObject);
            }
            else
            {
                gameObject.SetActive(false);
            }

            onComplete?.Invoke();
        }

        private void InitializeTarget()
        {
            if (_target == null)
            {
                _target = transform;
            }
        }

        /// <summary>
        /// Killing the sequence also kills its nested scale tweens, so an interrupted scale stays
        /// where it stopped until the next call sets it.
        /// </summary>
        private void KillCurrentTween()
        {
            if (_sequence == null)
            {
                return;
            }

            _sequence.Kill();
            _sequence = null;
        }

        /// <summary>
        /// The debug buttons act only in Play Mode.
        /// </summary>
        private void DebugPlayShow()
        {
            if (!Application.isPlaying)
            {
                Debug.LogWarning("Play Mode 中のみ実行できます。", this);
                return;
            }

            PlayShow();
        }

        private void DebugPlayHide()
        {
            if (!Application.isPlaying)
            {
                Debug.LogWarning("Play Mode 中のみ実行できます。", this);
                return;
            }

            PlayHide();
        }

        private void DebugApplyVisibleScale()
        {
            if (!Application.isPlaying)
            {
                Debug.LogWarning("Play Mode 中のみ実行できます。", this);
                return;
            }

            ShowInstant();
        }

        private void DebugApplyHiddenScale()
        {
            if (!Application.isPlaying)
            {
                Debug.LogWarning("Play Mode 中のみ実行できます。", this);
                return;
            }

            HideInstant();
        }
    }
}
