/*
 * Shakes a Transform's local position, local scale, anchored position or local z rotation by a
 * random offset whose size falls linearly to zero over the shake, using a DOTween float from 0 to
 * 1 as the clock. The chosen pattern scales the inspector strength and duration, and the caller's
 * multipliers scale them again. Rest values are taken at each start, and completing, stopping or
 * disabling puts them back, so a new shake never builds on the offset of the last one.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;

namespace SimpleGameFramework
{
    /// <summary>
    /// 対象の Transform を指定パターンの強さで揺らし、終了・停止時に元の値へ戻します。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TransformShakeEffectController : MonoBehaviour
    {
        [Header("Target")]
        [SerializeField, Tooltip("揺らす Transform。未設定の場合は自身の Transform を使用")] private Transform _target;
        /// <summary>
        /// AnchoredPosition casts the target to RectTransform, so a plain Transform throws
        /// InvalidCastException when a shake starts.
        /// </summary>
        [SerializeField, Tooltip("揺らす値。AnchoredPosition は RectTransform のみ")] private ShakeTargetType _targetType = ShakeTargetType.LocalPosition;

        [Header("Normal Pattern")]
        [SerializeField, Min(0f), Tooltip("Normal の揺れ幅。回転は度、AnchoredPosition はピクセル")] private float _strength = 0.1f;
        [SerializeField, Min(0f), Tooltip("Normal の揺れ時間")] private float _duration = 0.3f;
        [SerializeField, Tooltip("Time.timeScale が 0 の場合でも演出を進行させる")] private bool _useUnscaledTime;

        /// <summary>
        /// Non-null only while a shake runs; StopShake uses this to tell a running shake from idle.
        /// </summary>
        private Tween _tween;
        private Vector3 _restValue;
        private Quaternion _restRotation;

        /// <summary>
        /// Unity calls Reset when the component is added in the editor or reset from the inspector.
        /// </summary>
        private void Reset()
        {
            _target = transform;
        }

        /// <summary>
        /// Disabling in the middle of a shake puts the target back at rest.
        /// </summary>
        private void OnDisable()
        {
            StopShake();
        }

        /// <summary>
        /// Restarts the shake from the rest value; returns null when there is nothing to play.
        /// </summary>
        public Tween PlayShake(
            ShakePatternType patternType,
            float strengthMultiplier = 1f,
            float durationMultiplier = 1f)
        {
            // Stopping first means the rest value taken below is the true rest, not a value
            // already offset by the last shake.
            StopShake();

            // Falls back to this object's Transform at run time when none is set.
            if (_target == null)
            {
                _target = transform;
            }

            (float strengthScale, float durationScale) = GetPatternScale(patternType);
            // Strong with the defaults 0.1 and 0.3 and multipliers of 1 gives strength 0.16 and
            // duration 0.36 seconds.
            float strength = _strength * strengthScale * strengthMultiplier;
            float duration = _duration * durationScale * durationMultiplier;

            // A zero multiplier or inspector value plays nothing, and the target is already at
            // rest from the stop above.
            if (strength <= 0f || duration <= 0f)
            {
                return null;
            }

            _restValue = _targetType switch
            {
                ShakeTargetType.LocalScale => _target.localScale,
                ShakeTargetType.AnchoredPosition => ((RectTransform)_target).anchoredPosition,
                _ => _target.localPosition,
            };
            // Rotation is stored for every type; for LocalRotation the rest value above holds the
            // local position and is not applied.
            _restRotation = _target.localRotation;

            // The offset fades out linearly and is zero on the last step, so the target ends at rest.
            _tween = DOTween
                .To(() => 0f, progress => ApplyOffset(strength * (1f - progress)), 1f, duration)
                .SetEase(Ease.Linear)
                .SetUpdate(_useUnscaledTime)
                .OnComplete(() =>
                {
                    // Cleared before the final reset, so a later StopShake sees idle and does not
                    // reset again.
                    _tween = null;
                    ApplyOffset(0f);
                });

            return _tween;
        }

        /// <summary>
        /// yield で揺れの完了を待つ場合に使えます。
        /// </summary>
        public IEnumerator ShakeRoutine(
            ShakePatternType patternType,
            float strengthMultiplier = 1f,
            float durationMultiplier = 1f)
        {
            Tween tween = PlayShake(patternType, strengthMultiplier, durationMultiplier);

            // PlayShake gives null when there is nothing to play, so the routine then ends at
            // once.
            if (tween != null && tween.IsActive())
            {
                yield return tween.WaitForCompletion();
            }
        }

        /// <summary>
        /// Stops a running shake and puts the target back at its rest value; does nothing when idle.
        /// </summary>
        public void StopShake()
        {
            if (_tween == null)
            {
                return;
            }

            // Kill without completion does not run OnComplete, so the target is put back here
            // instead.
            _tween.Kill();
            _tween = null;
            ApplyOffset(0f);
        }

        private void ApplyOffset(float amplitude)
        {
            // Each call picks a new random direction, so the target jitters every step; amplitude
            // 0.1 puts x and y each in [-0.1, 0.1], and z is always 0.
            Vector3 offset = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), 0f) * amplitude;

            switch (_targetType)
            {
                case ShakeTargetType.LocalRotation:
                    // Rotation uses only the x offset, as degrees about the local z axis.
                    _target.localRotation = _restRotation * Quaternion.Euler(0f, 0f, offset.x);
                    break;
                case ShakeTargetType.LocalScale:
                    _target.localScale = _restValue + offset;
                    break;
                case ShakeTargetType.AnchoredPosition:
                    ((RectTransform)_target).anchoredPosition = _restValue + offset;
                    break;
                default:
                    _target.localPosition = _restValue + offset;
                    break;
            }
        }

        /// <summary>
        /// Normal and any pattern not listed keep (1, 1).
        /// </summary>
        private static (float strength, float duration) GetPatternScale(ShakePatternType patternType) => patternType switch
        {
            ShakePatternType.Weak => (0.5f, 0.8f),
            ShakePatternType.Strong => (1.6f, 1.2f),
            ShakePatternType.Critical => (2.5f, 1.5f),
            _ => (1f, 1f),
        };
    }
}
