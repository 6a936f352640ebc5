/*
 * A MonoBehaviour that drives one battle participant's visuals: sprite motions through the
 * animation player, a transform shake on damage, and an action outline drawn by a per-instance
 * material. Awake copies the renderer's material through CacheRuntimeMaterial and turns the
 * outline off. Initialize then checks every reference, stores the trimmed character ID, stops any
 * shake, hides the outline and starts idle. The motion and shake methods throw
 * InvalidOperationException when their reference is missing. The overloads without a frame
 * interval use 0.1 seconds, or 0.035 for the attack. OnDisable stops the shake and hides the
 * outline, and OnDestroy destroys the copied material.
 */
using System.Collections;
using DG.Tweening;
using SimpleGameFramework;
using UnityEngine;

namespace Game.Battle.Character
{
    /// <summary>
    /// Presentation root for one battle participant.
    /// </summary>
    [AddComponentMenu("Game/Battle/Character/Battle Character Prefab")]
    [DisallowMultipleComponent]
    public sealed class BattleCharacterPrefab : MonoBehaviour
    {
        /// <summary>
        /// Outline width written to the shader: 0 hides the outline and 2 shows it.
        /// </summary>
        private const float OutlineDisabledPixels = 0f;
        private const float OutlineEnabledPixels = 2f;
        /// <summary>
        /// Cached once so that SetFloat avoids a string lookup on every call.
        /// </summary>
        private static readonly int OutlinePixelsPropertyId =
            Shader.PropertyToID("_OutlinePixels");

        [Header("Required References")]
        [Tooltip("キャラクターIDからSpriteモーションを読み込み、再生するクラス。")]
        [SerializeField]
        private BattleCharacterSpriteAnimationPlayer _animationPlayer;

        [Header("Damage Shake")]
        [Tooltip("通常のダメージ演出で使用する揺れパターン。")]
        [SerializeField]
        private ShakePatternType _damageShakePatternType = ShakePatternType.Normal;

        [Tooltip("ダメージ時に使用する揺れエフェクト。")]
        [SerializeField]
        private TransformShakeEffectController _shakeEffectController;

        [Tooltip("Standard Cutout Pixel Art Outline を設定したSpriteRenderer。実行時にMaterialを複製し、アセット側のMaterialは変更しない。")]
        [SerializeField]
        private SpriteRenderer _spriteRenderer;

        /// <summary>
        /// Per-instance copy taken from SpriteRenderer.material; this component owns it and
        /// destroys it in OnDestroy or when setup fails.
        /// </summary>
        private Material _runtimeMaterial;
        /// <summary>
        /// Records the requested state even when the material could not be set up.
        /// </summary>
        private bool _isActionOutlineVisible;

        public string CharacterId { get; private set; } = "";

        /// <summary>
        /// Becomes true once Initialize has stored a non-blank ID.
        /// </summary>
        public bool IsInitialized => !string.IsNullOrWhiteSpace(CharacterId);

        public bool IsActionOutlineVisible => _isActionOutlineVisible;

        public BattleCharacterSpriteAnimationPlayer AnimationPlayer
            => _animationPlayer;

        public TransformShakeEffectController ShakeEffectController
            => _shakeEffectController;

        public SpriteRenderer SpriteRenderer => _spriteRenderer;

        /// <summary>
        /// Unity calls this in the editor when the component is added or reset; it fills the
        /// references from children, including inactive ones.
        /// </summary>
        private void Reset()
        {
            _animationPlayer = GetComponentInChildren<BattleCharacterSpriteAnimationPlayer>(true);
            _shakeEffectController = GetComponentInChildren<TransformShakeEffectController>(true);
            _spriteRenderer = GetComponentInChildren<SpriteRenderer>(true);
        }

        private void Awake()
        {
            // If material setup fails, Awake only logs errors; Initialize later throws for the
            // same problem.
            CacheRuntimeMaterial();
            SetActionOutline(false);
        }

        private void OnDisable()
        {
            if (_shakeEffectController != null)
            {
                _shakeEffectController.StopShake();
            }

            SetActionOutline(false);
        }

        private void OnDestroy()
        {
            if (_runtimeMaterial == null)
            {
                return;
            }

            // A material obtained through SpriteRenderer.material is a separate copy that has to
            // be destroyed explicitly.
            Destroy(_runtimeMaterial);
            _runtimeMaterial = null;
        }

        public void Initialize(string characterId)
        {
            if (string.IsNullOrWhiteSpace(characterId))
            {
                throw new System.ArgumentException(
                    "Character ID must not be empty.",
                    nameof(characterId));
            }

            EnsureRequiredReferences();

            // Stored trimmed, so "  a  " becomes "a" both here and in the animation player.
            CharacterId = characterId.Trim();

            _shakeEffectController.StopShake();
            SetActionOutline(false);
            _animationPlayer.Initialize(CharacterId);
            _animationPlayer.PlayIdle(0.1f);
        }

        public void PlayIdle()
        {
            EnsureAnimationPlayer();
            _animationPlayer.PlayIdle(0.1f);
        }

        public void PlayIdle(float frameInterval)
        {
            EnsureAnimationPlayer();
            _animationPlayer.PlayIdle(frameInterval);
        }

        public IEnumerator PlayAttackTask()
        {
            EnsureAnimationPlayer();
            yield return _animationPlayer.PlayAttackTask(0.035f);
        }

        public IEnumerator PlayAttackTask(float frameInterval)
        {
            EnsureAnimationPlayer();
            yield return _animationPlayer.PlayAttackTask(frameInterval);
        }

        public IEnumerator PlayDamageTask()
        {
            EnsureAnimationPlayer();

            // The shake starts before the motion so the two run together. The task then waits for
            // the tween, so it lasts about as long as the longer of the two.
            Tween shakeTween = PlayDamageShake();
            yield return _animationPlayer.PlayDamageTask(0.1f);
            yield return WaitForTweenCompletion(shakeTween);
        }

        public IEnumerator PlayDamageTask(float frameInterval)
        {
            EnsureAnimationPlayer();

            Tween shakeTween = PlayDamageShake();
            yield return _animationPlayer.PlayDamageTask(frameInterval);
            yield return WaitForTweenCompletion(shakeTween);
        }

        /// <summary>
        /// Plays the damage motion alone, without starting a shake.
        /// </summary>
        public IEnumerator PlayDamageMotionTask()
        {
            EnsureAnimationPlayer();
            yield return _animationPlayer.PlayDamageTask(0.1f);
        }

        public IEnumerator PlayDamageMotionTask(float frameInterval)
        {
            EnsureAnimationPlayer();
            yield return _animationPlayer.PlayDamageTask(frameInterval);
        }

        public IEnumerator PlayDeadTask()
        {
            EnsureAnimationPlayer();
            yield return _animationPlayer.PlayDeadTask(0.1f);
        }

        public IEnumerator PlayDeadTask(float frameInterval)
        {
            EnsureAnimationPlayer();
            yield return _animationPlayer.PlayDeadTask(frameInterval);
        }

        public IEnumerator PlayEscapeTask()
        {
            EnsureAnimationPlayer();
            yield return _animationPlayer.PlayEscapeTask(0.1f);
        }

        public IEnumerator PlayEscapeTask(float frameInterval)
        {
            EnsureAnimationPlayer();
            yield return _animationPlayer.PlayEscapeTask(frameInterval);
        }

        public Tween PlayDamageShake(
            float strengthMultiplier = 1f,
            float durationMultiplier = 1f)
        {
            return PlayDamageShake(
                _damageShakePatternType,
                strengthMultiplier,
                durationMultiplier);
        }

        public Tween PlayDamageShake(
            ShakePatternType patternType,
            float strengthMultiplier = 1f,
            float durationMultiplier = 1f)
        {
            EnsureShakeEffectController();

            return _shakeEffectController.PlayShake(
                patternType,
                strengthMultiplier,
                durationMultiplier);
        }

        public IEnumerator PlayDamageShakeTask(
            float strengthMultiplier = 1f,
            float durationMultiplier = 1f)
        {
            yield return PlayDamageShakeTask(
                _damageShakePatternType,
                strengthMultiplier,
                durationMultiplier);
        }

        public IEnumerator PlayDamageShakeTask(
            ShakePatternType patternType,
            float strengthMultiplier = 1f,
            float durationMultiplier = 1f)
        {
            EnsureShakeEffectController();

            // Unlike PlayDamageShake, which returns a tween, this waits for the controller's shake
            // routine to finish.
            yield return _shakeEffectController.ShakeRoutine(
                patternType,
                strengthMultiplier,
                durationMultiplier);
        }

        public void StopDamageShake()
        {
            EnsureShakeEffectController();
            _shakeEffectController.StopShake();
        }

        public void SetActionOutline(bool isVisible)
        {
            _isActionOutlineVisible = isVisible;

            // Creates the material on first use. If setup fails, it returns quietly after
            // CacheRuntimeMaterial has logged the error.
            if (!CacheRuntimeMaterial())
            {
                return;
            }

            _runtimeMaterial.SetFloat(
                OutlinePixelsPropertyId,
                isVisible ? OutlineEnabledPixels : OutlineDisabledPixels);
        }

        public void ShowActionOutline()
        {
            SetActionOutline(true);
        }

        public void HideActionOutline()
        {
            SetActionOutline(false);
        }

        private IEnumerator WaitForTweenCompletion(Tween tween)
        {
            // A null or inactive tween ends the wait at once.
            if (tween == null || !tween.IsActive())
            {
                yield break;
            }

            yield return tween.WaitForCompletion();
        }

        private bool CacheRuntimeMaterial()
        {
            if (_runtimeMaterial != null)
            {
                return true;
            }

            if (_spriteRenderer == null)
            {
                Debug.LogError(
                    $"{nameof(BattleCharacterPrefab)}: " +
                    $"{nameof(_spriteRenderer)} is not assigned.",
                    this);

                return false;
            }

            // Checked before reading .material, so a missing material is logged without a copy
            // being made.
            if (_spriteRenderer.sharedMaterial == null)
            {
                Debug.LogError(
                    $"{nameof(BattleCharacterPrefab)}: " +
                    "SpriteRenderer material is not assigned.",
                    this);

                return false;
            }

            // Reading material for the first time makes the renderer use a copy, so the outline
            // change affects only this instance and leaves the asset unchanged.
            _runtimeMaterial = _spriteRenderer.material;

            // On the wrong shader, the copy is destroyed and the field cleared, so every later
            // call retries and logs the error again.
            if (!_runtimeMaterial.HasProperty(OutlinePixelsPropertyId))
            {
                Debug.LogError(
                    $"{nameof(BattleCharacterPrefab)}: " +
                    "The assigned material does not have _OutlinePixels. " +
                    "Use Custom/Standard Cutout Pixel Art Outline.",
                    this);

                Destroy(_runtimeMaterial);
                _runtimeMaterial = null;
                return false;
            }

            return true;
        }

        private void EnsureRequiredReferences()
        {
            EnsureAnimationPlayer();
            EnsureShakeEffectController();

            // Initialize treats a bad material setup as fatal, whereas Awake and SetActionOutline
            // only log it.
            if (!CacheRuntimeMaterial())
            {
                throw new System.InvalidOperationException(
                    $"{nameof(BattleCharacterPrefab)} material setup is invalid.");
            }
        }

        private void EnsureAnimationPlayer()
        {
            if (_animationPlayer != null)
            {
                return;
            }

            throw new System.InvalidOperationException(
                $"{nameof(BattleCharacterPrefab)}: " +
                $"{nameof(_animationPlayer)} is not assigned.");
        }

        private void EnsureShakeEffectController()
        {
            if (_shakeEffectController != null)
            {
                return;
            }

            throw new System.InvalidOperationException(
                $"{nameof(BattleCharacterPrefab)}: " +
                $"{nameof(_shakeEffectController)} is not assigned.");
        }
    }
}
