/*
 * Drives one die through its roll. Prepare makes the rigidbody kinematic and gravity-free, and
 * StartRandomRotation spins it with an endless tween. Throw kills the tween and gives the die
 * physics with linear and angular impulses; FixedUpdate then watches its speed until it has stayed
 * slow long enough to count as stopped. GetTopNumber reads the face whose normal points most
 * nearly against gravity, and ForceStop skips the wait. Ground contacts with enough speed play a
 * throttled, randomly chosen hit sound.
 */
using DG.Tweening;
using UnityEngine;

namespace Game.Battle.Dice
{
    [DisallowMultipleComponent]
    public sealed class BattleDicePrefab : MonoBehaviour
    {
        [Header("Physics")]
        [SerializeField] private Rigidbody _rigidbody = default!;
        [Tooltip("サイコロの各面。子オブジェクトに DiceFace を付けて登録してください。")]
        [SerializeField] private DiceFace[] _faces = default!;

        [Header("Stop Detection")]
        [Tooltip("この速度以下の状態が一定時間続くと停止扱いにします。")]
        [SerializeField, Min(0f)] private float _stoppedVelocity = 0.05f;
        [Tooltip("この角速度以下の状態が一定時間続くと停止扱いにします。")]
        [SerializeField, Min(0f)] private float _stoppedAngularVelocity = 0.15f;
        [Tooltip("停止判定に必要な静止継続時間。")]
        [SerializeField, Min(0f)] private float _requiredStoppedDuration = 0.35f;
        [Tooltip("投げた直後は停止判定を行わない時間。")]
        [SerializeField, Min(0f)] private float _minimumRollingDuration = 0.35f;

        /// <summary>
        /// One clip is chosen at random for each accepted ground hit; a null or empty array
        /// disables hit sounds.
        /// </summary>
        [SerializeField] private AudioClip[] _groundHitClips;
        [Tooltip("接触音を鳴らす対象レイヤー。地面レイヤーのみを指定する想定です。")]
        [SerializeField] private LayerMask _groundLayerMask = ~0;
        [Tooltip("弱い接触では効果音を鳴らしません。")]
        [SerializeField, Min(0f)] private float _minimumHitSpeed = 0.8f;
        [Tooltip("細かい連続衝突で音が鳴りすぎないようにする間隔。")]
        [SerializeField, Min(0f)] private float _groundHitSoundInterval = 0.08f;

        /// <summary>
        /// The spin loop from StartRandomRotation; null whenever no spin is active.
        /// </summary>
        private Tween _randomRotateTween;
        /// <summary>
        /// Time.time at the last Throw, used for the grace period before stop detection starts.
        /// </summary>
        private float _throwStartTime;
        /// <summary>
        /// Fixed-step time the die has stayed slow without a break; any fast step resets it to 0.
        /// </summary>
        private float _stoppedElapsedTime;
        /// <summary>
        /// Starts at negative infinity so the first qualifying hit always plays.
        /// </summary>
        private float _lastGroundHitSoundTime = float.NegativeInfinity;
        private bool _isThrown;
        private bool _isStopped;

        public bool IsThrown => _isThrown;
        public bool IsStopped => _isStopped;

        private void Reset()
        {
            // Editor defaults: the rigidbody on this object and every DiceFace beneath it,
            // including inactive ones.
            _rigidbody = GetComponent<Rigidbody>();
            _faces = GetComponentsInChildren<DiceFace>(true);
        }

        private void OnValidate()
        {
            // Fills only missing references and keeps anything assigned by hand.
            if (_rigidbody == null)
            {
                _rigidbody = GetComponent<Rigidbody>();
            }

            if (_faces == null || _faces.Length == 0)
            {
                _faces = GetComponentsInChildren<DiceFace>(true);
            }
        }

        private void FixedUpdate()
        {
            // Stop detection runs on the physics step, so its timer advances by
            // Time.fixedDeltaTime.
            UpdateStoppedState();
        }

        private void OnDestroy()
        {
            KillTweens();
        }

        /// <summary>
        /// Returns the die to its pre-throw state: flags and timers cleared, any spin stopped,
        /// gravity off and the body kinematic.
        /// </summary>
        public void Prepare()
        {
            ValidateSettings();

            KillTweens();

            _isThrown = false;
            _isStopped = false;
            _stoppedElapsedTime = 0f;

            _rigidbody.useGravity = false;

            if (!_rigidbody.isKinematic)
            {
                _rigidbody.linearVelocity = Vector3.zero;
                _rigidbody.angularVelocity = Vector3.zero;
                _rigidbody.Sleep();
            }

            // コードから回転だけを加えるには、物理挙動を切って Transform を扱う必要があるのだ。
            _rigidbody.isKinematic = true;
        }

        /// <summary>
        /// Spins the die endlessly until KillTweens or Throw stops it; a loopDuration at or below
        /// zero is replaced by 0.25 seconds.
        /// </summary>
        public void StartRandomRotation(float loopDuration)
        {
            if (loopDuration <= 0f)
            {
                loopDuration = 0.25f;
            }

            KillTweens();

            Vector3 randomAxis = UnityEngine.Random.onUnitSphere;

            if (randomAxis.sqrMagnitude <= 0.0001f)
            {
                randomAxis = Vector3.one.normalized;
            }

            // Each loop adds randomAxis * 360 to the Euler angles, relative to the current pose.
            // LoopType.Incremental keeps adding rather than snapping back, so the spin is
            // continuous. For an axis of (0.6, 0.8, 0), each loop adds (216, 288, 0) degrees.
            _randomRotateTween = transform
                .DORotate(randomAxis * 360f, loopDuration, RotateMode.FastBeyond360)
                .SetRelative(true)
                .SetEase(Ease.Linear)
                .SetLoops(-1, LoopType.Incremental);
        }

        /// <summary>
        /// Hands the die to physics: the spin stops, the body becomes dynamic with gravity, old
        /// velocities are zeroed, and force and torque are applied as impulses. A body of mass 1
        /// that receives a force of (5, 4, 0) starts at velocity (5, 4, 0).
        /// </summary>
        public void Throw(Vector3 force, Vector3 torque)
        {
            ValidateSettings();

            KillTweens();

            _isThrown = true;
            _isStopped = false;
            _throwStartTime = Time.time;
            _stoppedElapsedTime = 0f;

            _rigidbody.isKinematic = false;
            _rigidbody.useGravity = true;
            _rigidbody.linearVelocity = Vector3.zero;
            _rigidbody.angularVelocity = Vector3.zero;

            _rigidbody.WakeUp();
            _rigidbody.AddForce(force, ForceMode.Impulse);
            _rigidbody.AddTorque(torque, ForceMode.Impulse);
        }

        /// <summary>
        /// Returns the Number of the face whose world normal has the largest dot product with the
        /// up direction; on a tie, the earlier face in _faces wins. If every entry is null, it logs
        /// an error and returns 0, which then adds 0 to the roll total.
        /// </summary>
        public int GetTopNumber()
        {
            ValidateSettings();

            DiceFace topFace = null;
            float maxDot = float.NegativeInfinity;

            for (int i = 0; i < _faces.Length; i++)
            {
                DiceFace face = _faces[i];

                if (face == null)
                {
                    continue;
                }

                float dot = Vector3.Dot(face.WorldNormal, BattleDicePhysicsUtility.GetUpDirection());

                if (dot > maxDot)
                {
                    maxDot = dot;
                    topFace = face;
                }
            }

            if (topFace == null)
            {
                Debug.LogError(name + ": 有効な DiceFace がありません。", this);
                return 0;
            }

            return topFace.Number;
        }

        /// <summary>
        /// Ends the roll at once: the spin stops, velocities are zeroed and the body sleeps, and
        /// the die is marked thrown and stopped, so the stop check no longer runs.
        /// </summary>
        public void ForceStop()
        {
            ValidateSettings();

            KillTweens();

            _rigidbody.linearVelocity = Vector3.zero;
            _rigidbody.angularVelocity = Vector3.zero;
            _rigidbody.Sleep();

            _isThrown = true;
            _isStopped = true;
            _stoppedElapsedTime = _requiredStoppedDuration;
        }

        public void KillTweens()
        {
            if (_randomRotateTween == null)
            {
                return;
            }

            // Kill(false) stops the tween without completing it, leaving the die at its current
            // rotation.
            _randomRotateTween.Kill(false);
            _randomRotateTween = null;
        }

        /// <summary>
        /// The die counts as stopped only after the grace period, and then only after
        /// _requiredStoppedDuration of consecutive physics steps in which the body sleeps or both
        /// speeds are under their thresholds. With a 0.02 s fixed step and the default 0.35 s, 18
        /// slow steps in a row are needed, and one fast step restarts the count.
        /// </summary>
        private void UpdateStoppedState()
        {
            if (!_isThrown || _isStopped || _rigidbody == null)
            {
                return;
            }

            if (Time.time - _throwStartTime < _minimumRollingDuration)
            {
                return;
            }

            bool isSleeping = _rigidbody.IsSleeping();

            bool isSlowLinearVelocity =
                _rigidbody.linearVelocity.sqrMagnitude <= _stoppedVelocity * _stoppedVelocity;

            bool isSlowAngularVelocity =
                _rigidbody.angularVelocity.sqrMagnitude <= _stoppedAngularVelocity * _stoppedAngularVelocity;

            if (isSleeping || (isSlowLinearVelocity && isSlowAngularVelocity))
            {
                _stoppedElapsedTime += Time.fixedDeltaTime;
            }
            else
            {
                _stoppedElapsedTime = 0f;
            }

            if (_stoppedElapsedTime < _requiredStoppedDuration)
            {
                return;
            }

            // Clears the remaining slow drift and sleeps the body, so the die rests in the pose
            // that GetTopNumber reads.
            _rigidbody.linearVelocity = Vector3.zero;
            _rigidbody.angularVelocity = Vector3.zero;
            _rigidbody.Sleep();

            _isStopped = true;
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (_groundHitClips == null || _groundHitClips.Length == 0)
            {
                return;
            }

            // Tests the other object's layer bit against the mask; the default ~0 accepts every
            // layer.
            if ((_groundLayerMask.value & (1 << collision.gameObject.layer)) == 0)
            {
                return;
            }

            // A relative speed under the threshold, or a hit within the interval after the last
            // sound, plays nothing.
            if (collision.relativeVelocity.magnitude < _minimumHitSpeed)
            {
                return;
            }

            if (Time.time - _lastGroundHitSoundTime < _groundHitSoundInterval)
            {
                return;
            }

            _lastGroundHitSoundTime = Time.time;

            int soundIndex = UnityEngine.Random.Range(0, _groundHitClips.Length);
            AudioClip clip = _groundHitClips[soundIndex];

            if (clip != null)
            {
                SimpleGameFramework.GameSystem.Instance.Sound.PlaySe(clip, 0.2f);
            }
        }

        /// <summary>
        /// Fills missing references the same way OnValidate does, then throws if the rigidbody is
        /// still missing or the face array is still empty; Prepare, Throw, GetTopNumber and
        /// ForceStop call it first.
        /// </summary>
        private void ValidateSettings()
        {
            if (_rigidbody == null)
            {
                _rigidbody = GetComponent<Rigidbody>();
            }

            if (_faces == null || _faces.Length == 0)
            {
                _faces = GetComponentsInChildren<DiceFace>(true);
            }

            if (_rigidbody == null)
            {
                throw new MissingComponentException(name + ": Rigidbody が設定されていません。");
            }

            if (_faces == null || _faces.Length == 0)
            {
                throw new MissingComponentException(name + ": DiceFace が1つも設定されていません。");
            }
        }
    }
}
