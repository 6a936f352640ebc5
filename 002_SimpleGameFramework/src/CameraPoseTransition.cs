/*
 * Moves a Transform between two serialized poses, either at once or as a DOTween sequence that
 * eases position and rotation together over a set number of seconds. Each transition first stops
 * the running one, so _currentTween only ever tracks the latest sequence. That sequence's kill
 * callback clears the field only while it still points at itself. Poses are read in local or world
 * space depending on _useLocalCoordinates, and are applied to _target or, when it is unset, to
 * this component's own Transform. The coroutine variants wait until the sequence finishes or is
 * killed, and the bool fields carrying ButtonAttribute name the Debug methods with their labels.
 */
using System;
using System.Collections;
using DG.Tweening;
using UnityEngine;

namespace SimpleGameFramework
{
    /// <summary>
    /// オブジェクトの座標と回転角度を、指定秒数かけてクォータニオン補間で遷移させる。
    /// </summary>
    public sealed class CameraPoseTransition : MonoBehaviour
    {
        /// <summary>
        /// Rotation is stored as Euler angles for the Inspector and is only turned into a
        /// quaternion when read, so transitions interpolate with quaternions rather than per axis.
        /// </summary>
        [Serializable]
        public sealed class Pose
        {
            [SerializeField]
            private Vector3 _position;

            [SerializeField]
            private Vector3 _eulerAngles;

            public Vector3 Position => _position;

            /// <summary>
            /// Built anew on every read; for example, stored angles (0, 90, 0) give a 90-degree
            /// turn around the Y axis.
            /// </summary>
            public Quaternion Rotation => Quaternion.Euler(_eulerAngles);
        }

        /// <summary>
        /// Resolved through GetTarget, so a null or destroyed reference falls back to this
        /// component's Transform. Reset assigns it when the component is reset in the editor.
        /// </summary>
        [Header("Target")]
        [Tooltip("未設定の場合は、このコンポーネントを付けたTransformを使用します。")]
        [SerializeField]
        private Transform _target;

        /// <summary>
        /// Read by both Play and ApplyPose, so instant moves and animated transitions always use
        /// the same space.
        /// </summary>
        [Tooltip("親Transformを基準に座標を指定する場合に有効化します。")]
        [SerializeField]
        private bool _useLocalCoordinates;

        [Header("Pose")]
        [SerializeField]
        private Pose _startPose = new();

        [SerializeField]
        private Pose _endPose = new();

        /// <summary>
        /// A value of zero makes Play set the pose at once and return no tween, so the coroutine
        /// variants end immediately.
        /// </summary>
        [Header("Transition")]
        [Min(0f)]
        [SerializeField]
        private float _duration = 1f;

        [SerializeField]
        private Ease _ease = Ease.InOutSine;

        /// <summary>
        /// Passed as the independent-update flag of SetUpdate on the whole sequence.
        /// </summary>
        [Tooltip("Time.timeScaleが0でも演出を進行させる場合に有効化します。")]
        [SerializeField]
        private bool _ignoreTimeScale;

        [Tooltip("ゲーム開始時にStart位置へ移動します。")]
        [SerializeField]
        private bool _applyStartPoseOnAwake = true;

        /// <summary>
        /// Set only in Play. It is cleared by StopTransition, or by the sequence's kill callback
        /// while it is still the current one.
        /// </summary>
        private Tween _currentTween;

        /// <summary>
        /// False when there is no tween, when it has been killed, or when it is paused.
        /// </summary>
        public bool IsPlaying =>
            _currentTween != null &&
            _currentTween.IsActive() &&
            _currentTween.IsPlaying();
        
        /// <summary>
        /// These bools hold no state that the code below reads. Only their attributes matter,
        /// pairing a private Debug method with a label.
        /// </summary>
        [Button(nameof(DebugPlayStartToEnd), "Start → End")]
        public bool DebugPlayStartToEndButton;
                
        [Button(nameof(DebugPlayEndToStart), "End → Start")]
        public bool DebugPlayEndToStartButton;
                
        [Button(
            nameof(DebugApplyStartPoseInstant),
            "Startへ即時移動")]
        public bool DebugApplyStartPoseInstantButton;
                
        [Button(
            nameof(DebugApplyEndPoseInstant),
            "Endへ即時移動")]
        public bool DebugApplyEndPoseInstantButton;

        private void Reset()
        {
            _target = transform;
        }

        private void Awake()
        {
            // Runs before any transition can start, so the StopTransition inside
            // ApplyStartPoseInstant finds nothing to stop.
            if (_applyStartPoseOnAwake)
            {
                ApplyStartPoseInstant();
            }
        }

        private void OnDisable()
        {
            // Kills without completing, so a disabled object stays at whatever in-between pose it
            // had reached.
            StopTransition();
        }

        public void PlayStartToEnd()
        {
            Play(_endPose);
        }

        public void PlayEndToStart()
        {
            Play(_startPose);
        }

        /// <summary>
        /// 演出終了まで待機する場合に使用できます。
        /// </summary>
        public IEnumerator PlayStartToEndRoutine()
        {
            // Yielding the nested enumerator makes the caller's coroutine wait for PlayRoutine to
            // finish.
            yield return PlayRoutine(_endPose);
        }

        /// <summary>
        /// 演出終了まで待機する場合に使用できます。
        /// </summary>
        public IEnumerator PlayEndToStartRoutine()
        {
            yield return PlayRoutine(_startPose);
        }

        public void StopTransition()
        {
            if (_currentTween == null)
            {
                return;
            }

            // The field is cleared before Kill, so the kill callback sees a different current
            // tween and leaves the field alone.
            var tween = _currentTween;
            _currentTween = null;

            // A tween that is already killed is not killed a second time.
            if (tween.IsActive())
            {
                // complete: false leaves the target where it is instead of snapping it to the end
                // pose.
                tween.Kill(complete: false);
            }
        }

        public void ApplyStartPoseInstant()
        {
            StopTransition();
            ApplyPose(_startPose);
        }

        public void ApplyEndPoseInstant()
        {
            StopTransition();
            ApplyPose(_endPose);
        }

        private IEnumerator PlayRoutine(Pose pose)
        {
            // WaitForCompletion also ends if the tween is killed, for example by another Play call
            // or by OnDisable. Callers should keep that in mind when waiting on this routine.
            var tween = Play(pose);

            // Null means either no pose was set, or the duration was zero and the pose was already
            // applied.
            if (tween == null)
            {
                yield break;
            }

            yield return tween.WaitForCompletion();
        }

        private Tween Play(Pose pose)
        {
            // Stopping first keeps two sequences from driving the same Transform at once.
            StopTransition();

            if (pose == null)
            {
                Debug.LogError("Poseが設定されていません。", this);
                return null;
            }

            if (_duration <= 0f)
            {
                ApplyPose(pose);
                return null;
            }

            var target = GetTarget();

            // Join adds each tween at the sequence's start, so position and rotation run in
            // parallel and the sequence lasts _duration seconds in total.
            var sequence = DOTween.Sequence();

            if (_useLocalCoordinates)
            {
                sequence.Join(target
                    .DOLocalMove(pose.Position, _duration)
                    .SetEase(_ease));
                sequence.Join(target
                    .DOLocalRotateQuaternion(pose.Rotation, _duration)
                    .SetEase(_ease));
            }
            else
            {
                sequence.Join(target
                    .DOMove(pose.Position, _duration)
                    .SetEase(_ease));
                sequence.Join(target
                    .DORotateQuaternion(pose.Rotation, _duration)
                    .SetEase(_ease));
            }

            // Update settings are placed on the sequence, which governs the tweens nested in it.
            sequence.SetUpdate(UpdateType.Normal, _ignoreTimeScale);
            _currentTween = sequence;

            // The identity check keeps a late kill of an older sequence from clearing the
            // reference to a newer one.
            sequence.OnKill(() =>
            {
                if (_currentTween == sequence)
                {
                    _currentTween = null;
                }
            });

            return sequence;
        }

        private void ApplyPose(Pose pose)
        {
            if (pose == null)
            {
                Debug.LogError("Poseが設定されていません。", this);
                return;
            }

            var target = GetTarget();

            if (_useLocalCoordinates)
            {
                target.localPosition = pose.Position;
                target.localRotation = pose.Rotation;
            }
            else
            {
                target.position = pose.Position;
                target.rotation = pose.Rotation;
            }
        }

        private Transform GetTarget()
        {
            // Unity's overloaded comparison also treats a destroyed Transform as null here.
            return _target != null ? _target : transform;
        }
        
        private void DebugPlayStartToEnd()
        {
            // The animated transitions refuse to run outside Play Mode, while the instant-move
            // buttons below set the Transform directly at any time.
            if (!Application.isPlaying)
            {
                Debug.LogWarning(
                    "遷移ボタンはランタイム中に使用してください。",
                    this
                );
                return;
            }
        
            PlayStartToEnd();
        }
        
        private void DebugPlayEndToStart()
        {
            if (!Application.isPlaying)
            {
                Debug.LogWarning(
                    "遷移ボタンはランタイム中に使用してください。",
                    this
                );
                return;
            }
        
            PlayEndToStart();
        }
        
        private void DebugApplyStartPoseInstant()
        {
            ApplyStartPoseInstant();
        }
        
        private void DebugApplyEndPoseInstant()
        {
            ApplyEndPoseInstant();
        }
    }
}
