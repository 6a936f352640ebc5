/*
 * Slides a RectTransform up from an offset position to its recorded anchoredPosition with a
 * bouncing ease to show it, and slides it back down to the offset to hide it. The resting position
 * is captured once, lazily, by Awake or whichever entry point runs first. Every show and hide is
 * measured from it, so moving the target later changes nothing unless
 * CaptureCurrentPositionAsOriginal is called. Each entry point first kills the running tween. A
 * show can start from Start, from re-enabling after Start, or from PlayShow, which activates the
 * object itself and blocks the OnEnable path so the show does not run twice.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace SimpleGameFramework
{
    /// <summary>
    /// モーダル等の本体演出を行います。
    /// 下からバウンドしながらスクロールして表示し、
    /// 非表示時は下へ消える `RectTransform` の演出です。
    /// 本体モーダルは個別実装せず、この演出コンポーネントを使用して演出します。
    /// <code>
    ///     [SerializeField] private RectTransformScrollBounceEffect _effect;
    /// 
    ///     _effect.PlayShow(() => Debug.Log("Shown"));
    ///     _effect.PlayHide(() => Debug.Log("Hidden"));
    /// </code>
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public sealed class RectTransformScrollBounceEffect : MonoBehaviour
    {
        [Header("Target")]
        [SerializeField, Tooltip("移動させる RectTransform。未設定の場合は自身の RectTransform を使用")] private RectTransform _target;

        [Header("Movement")]
        [SerializeField, Tooltip("非表示位置。元の anchoredPosition に加算される")] private Vector2 _offset = new(0f, -300f);
        /// <summary>
        /// Zero skips tweening: the end state is applied synchronously and the callback still runs.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("表示・非表示演出の時間")] private float _duration = 0.45f;
        [SerializeField, Tooltip("表示時のEase。OutBackにすると最後に軽くバウンドする")] private Ease _showEase = Ease.OutBack;
        [SerializeField, Tooltip("非表示時のEase")] private Ease _hideEase = Ease.InBack;

        [Header("Options")]
        [SerializeField, Tooltip("Start 時に表示演出を自動実行")] private bool _playShowOnStart = true;
        [SerializeField, Tooltip("一度表示された後、SetActive(true) で再表示された場合にも演出を自動実行")] private bool _playShowOnEnable = true;
        [SerializeField, Tooltip("非表示演出の完了時に、非アクティブ化ではなく GameObject を削除")] private bool _destroyOnHideComplete;
        [SerializeField, Tooltip("Time.timeScale が 0 の場合でも演出を進行させる")] private bool _useUnscaledTime = true;

        [Header("Debug")]
        [Button(nameof(DebugPlayShow), "Play Show")]
        public bool DebugPlayShowButton;
        [Button(nameof(DebugPlayHide), "Play Hide")]
        public bool DebugPlayHideButton;
        [Button(nameof(DebugApplyOriginalPosition), "Apply Original Position")]
        public bool DebugApplyOriginalPositionButton;
        [Button(nameof(DebugApplyOffsetPosition), "Apply Offset Position")]
        public bool DebugApplyOffsetPositionButton;

        /// <summary>
        /// The single live tween; it is cleared both on completion and by KillCurrentTween, so
        /// KillCurrentTween only ever kills a tween still in flight.
        /// </summary>
        private Tween _tween;
        private Vector2 _originalAnchoredPosition;
        /// <summary>
        /// Guards the one-time capture of _originalAnchoredPosition; once true, only
        /// CaptureCurrentPositionAsOriginal replaces the stored value.
        /// </summary>
        private bool _hasOriginalPosition;
        private bool _hasStarted;
        /// <summary>
        /// True only around PlayShow's and ShowInstant's own SetActive(true), so OnEnable skips its
        /// automatic show and the caller's request is the only one that runs.
        /// </summary>
        private bool _isActivatingByPlayShow;
        /// <summary>
        /// Lets Start skip its automatic show when a show already ran since the last enable, for
        /// example PlayShow called before the first frame; reset in OnDisable.
        /// </summary>
        private bool _hasPlayedShowSinceEnable;

        public bool IsPlaying => _tween != null && _tween.IsActive() && _tween.IsPlaying();
        /// <summary>
        /// Reading this property captures the current anchoredPosition as the original if nothing
        /// was captured yet, so even a read can fix the resting position.
        /// </summary>
        public Vector2 OriginalAnchoredPosition
        {
            get
            {
                InitializeTargetAndOriginalPosition();
                return _originalAnchoredPosition;
            }
        }
        public Vector2 OffsetAnchoredPosition => OriginalAnchoredPosition + _offset;

        private void Reset()
        {
            _target = GetComponent<RectTransform>();
        }

        private void Awake()
        {
            InitializeTargetAndOriginalPosition();
        }

        private void OnEnable()
        {
            // Before Start, the automatic show belongs to Start, because OnEnable runs before
            // Start on first activation and would otherwise play twice.
            if (!_hasStarted || !_playShowOnEnable || _isActivatingByPlayShow)
            {
                return;
            }

            PlayShowInternal();
        }

        private void Start()
        {
            _hasStarted = true;

            if (_playShowOnStart && !_hasPlayedShowSinceEnable)
            {
                PlayShow();
            }
        }

        private void OnDisable()
        {
            KillCurrentTween();
            // Cleared so the next enable is treated as a fresh appearance.
            _hasPlayedShowSinceEnable = false;
        }

        private void OnDestroy()
        {
            KillCurrentTween();
        }

        public void PlayShow(Action onComplete = null)
        {
            InitializeTargetAndOriginalPosition();
            KillCurrentTween();

            // Activation raises OnEnable synchronously, which is why the guard flag is set just
            // around this call.
            if (!gameObject.activeSelf)
            {
                _isActivatingByPlayShow = true;
                gameObject.SetActive(true);
                _isActivatingByPlayShow = false;
            }

            PlayShowInternal(onComplete);
        }

        public void PlayHide(Action onComplete = null)
        {
            InitializeTargetAndOriginalPosition();
            KillCurrentTween();

            // An inactive object finishes the hide immediately instead of tweening, so the
            // callback still runs.
            if (_duration <= 0f || !gameObject.activeInHierarchy)
            {
                ApplyHideComplete(onComplete);
                return;
            }

            // Tweens from the current position, not from the original, so a hide that interrupts a
            // show continues from wherever the panel is.
            _tween = DOTween
                .To(() => _target.anchoredPosition, value => _target.anchoredPosition = value, OffsetAnchoredPosition, _duration)
                .SetEase(_hideEase)
                .SetUpdate(_useUnscaledTime)
                .OnComplete(() =>
                {
                    // Cleared before ApplyHideComplete, whose SetActive(false) triggers OnDisable
                    // and KillCurrentTween on this already-finished tween.
                    _tween = null;
                    ApplyHideComplete(onComplete);
                });
        }

        public void ShowInstant()
        {
            InitializeTargetAndOriginalPosition();
            KillCurrentTween();
            
            if (!gameObject.activeSelf)
            {
                _isActivatingByPlayShow = true;
                gameObject.SetActive(true);
                _isActivatingByPlayShow = false;
            }
            
            _target.anchoredPosition = OriginalAnchoredPosition;
            _hasPlayedShowSinceEnable = true;
        }

        public void HideInstant()
        {
            InitializeTargetAndOriginalPosition();
            KillCurrentTween();
            ApplyHideComplete();
        }

        /// <summary>
        /// After moving the target in layout, call this so the new position becomes the shown
        /// position and the base for the offset.
        /// </summary>
        public void CaptureCurrentPositionAsOriginal()
        {
            InitializeTarget();
            KillCurrentTween();
            _originalAnchoredPosition = _target.anchoredPosition;
            _hasOriginalPosition = true;
        }

        private void PlayShowInternal(Action onComplete = null)
        {
            InitializeTargetAndOriginalPosition();
            KillCurrentTween();
            _hasPlayedShowSinceEnable = true;
            // A show always restarts from the hidden position, even if the panel was already shown
            // or half hidden.
            _target.anchoredPosition = OffsetAnchoredPosition;

            if (_duration <= 0f)
            {
                _target.anchoredPosition = OriginalAnchoredPosition;
                onComplete?.Invoke();
                return;
            }

            _tween = DOTween
                .To(() => _target.anchoredPosition, value => _target.anchoredPosition = value, OriginalAnchoredPosition, _duration)
                .SetEase(_showEase)
                .SetUpdate(_useUnscaledTime)
                .OnComplete(() =>
                {
                    _tween = null;
                    // Snaps exactly to the original position once the ease ends.
                    _target.anchoredPosition = OriginalAnchoredPosition;
                    onComplete?.Invoke();
                });
        }

        private void ApplyHideComplete(Action onComplete = null)
        {
            // Both the tweened and the instant hide end here; the callback runs after
            // deactivation, or after Destroy is requested, which Unity carries out at the end of
            // the frame.
            _target.anchoredPosition = OffsetAnchoredPosition;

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
                _target = GetComponent<RectTransform>();
            }
        }

        private void InitializeTargetAndOriginalPosition()
        {
            InitializeTarget();

            if (_hasOriginalPosition)
            {
                return;
            }

            _originalAnchoredPosition = _target.anchoredPosition;
            _hasOriginalPosition = true;
        }

        private void KillCurrentTween()
        {
            if (_tween == null)
            {
                return;
            }

            _tween.Kill();
            _tween = null;
        }

        /// <summary>
        /// The debug buttons act only in Play Mode and go through the public methods.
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

        private void DebugApplyOriginalPosition()
        {
            if (!Application.isPlaying)
            {
                Debug.LogWarning("Play Mode 中のみ実行できます。", this);
                return;
            }

            ShowInstant();
        }

        /// <summary>
        /// Moves to the hidden position without changing active state or invoking any callback.
        /// </summary>
        private void DebugApplyOffsetPosition()
        {
            if (!Application.isPlaying)
            {
                Debug.LogWarning("Play Mode 中のみ実行できます。", this);
                return;
            }

            InitializeTargetAndOriginalPosition();
            KillCurrentTween();
            _target.anchoredPosition = OffsetAnchoredPosition;
        }
    }
}
