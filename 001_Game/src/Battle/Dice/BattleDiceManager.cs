/*
 * Runs a full dice roll as a Unity coroutine. It spawns random dice prefabs around a chosen center
 * and spins them in place, then either waits a fixed time or polls a caller's throw request. It
 * then throws the dice with physics impulses, waits until each reports stopped or a timeout forces
 * it, and packs the top faces into a DiceRollResult. _diceList holds the dice this manager owns:
 * GenerateDice, ClearDiceImmediate and DeleteDiceTask replace or empty it, and the other steps
 * read it. _isProcessing blocks a second RollDiceTask while one runs, and LastResult holds the
 * latest result until the dice are regenerated or cleared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace Game.Battle.Dice
{
    /// <summary>
    /// バトルで使用するサイコロ群を生成、投擲、停止待機、削除する管理コンポーネントです。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BattleDiceManager : MonoBehaviour
    {
        [Header("Prefab")]
        [Tooltip("ここからランダムに選択してサイコロを生成します。")]
        [SerializeField] private BattleDicePrefab[] _dicePrefabs = default!;
        [Tooltip("生成したサイコロをまとめる親 Transform。未設定の場合はこのオブジェクトを使用します。")]
        [SerializeField] private Transform _diceRoot = default!;

        [Header("Generate")]
        [Tooltip("生成位置を少しずつ散らす範囲。XY 平面配置の場合は Z を 0 にします。")]
        [SerializeField] private Vector3 _generateAreaSize = new Vector3(0.8f, 0.3f, 0f);
        [Tooltip("振る前のサイコロ生成位置。")]
        [SerializeField] private Transform[] _generateCenters = default!;
        /// <summary>
        /// Played when a spin starts with at least one die; nothing plays when it is unset.
        /// </summary>
        [SerializeField] private AudioClip _randomRotateClip = default!;

        [Header("Random Rotation")]
        [Tooltip("敵ターンなど、自動投擲時に空中回転を見せる時間。")]
        [SerializeField, Min(0f)] private float _randomRotateDuration = 0.8f;
        [Tooltip("各サイコロが1周する目安時間。")]
        [SerializeField, Min(0.01f)] private float _randomRotateLoopDuration = 0.22f;

        [Header("Throw")]
        [Tooltip("投げ込む中心位置。")]
        [SerializeField] private Transform _throwTarget = default!;
        [Tooltip("着地点を少しずつ散らす範囲。XY 平面配置の場合は Z を 0 にします。")]
        [SerializeField] private Vector3 _landingAreaSize = new Vector3(2.5f, 2.5f, 0f);
        /// <summary>
        /// Bounds, in either order, of the horizontal impulse given to each die; GetRandomRange
        /// picks a value between them.
        /// </summary>
        [SerializeField] private Vector2 _forwardForceRange = new Vector2(4.5f, 6.5f);
        /// <summary>
        /// Same kind of bounds for the impulse along the up direction, opposite to gravity.
        /// </summary>
        [SerializeField] private Vector2 _upwardForceRange = new Vector2(3.5f, 5.5f);
        /// <summary>
        /// Same kind of bounds for the magnitude of the angular impulse, whose axis is random.
        /// </summary>
        [SerializeField] private Vector2 _torqueRange = new Vector2(7f, 12f);

        [Header("Wait")]
        [Tooltip("何らかの理由で停止しない場合も、バトル進行が止まらないようにする上限時間。")]
        [SerializeField, Min(0.1f)] private float _maximumWaitForStopDuration = 10f;
        /// <summary>
        /// Extra delay after every die has stopped or been forced to stop, before the result is
        /// read.
        /// </summary>
        [SerializeField, Min(0f)] private float _waitAfterAllStopped = 0.15f;

        [Header("Delete")]
        [SerializeField, Min(0f)] private float _deleteDuration = 0.25f;
        [SerializeField] private Ease _deleteEase = Ease.InBack;

        /// <summary>
        /// Dice currently owned by this manager; entries can become Unity-null if destroyed
        /// elsewhere, and every loop over the list skips those.
        /// </summary>
        private readonly List<BattleDicePrefab> _diceList = new List<BattleDicePrefab>();
        /// <summary>
        /// True for the whole of one RollDiceTask, including its waits, and reset in its finally
        /// block even when a step throws.
        /// </summary>
        private bool _isProcessing;

        public IReadOnlyList<BattleDicePrefab> DiceList => _diceList;
        /// <summary>
        /// Set to null by GenerateDice, ClearDiceImmediate and DeleteDiceTask, and assigned again
        /// only when a roll completes.
        /// </summary>
        public DiceRollResult LastResult { get; private set; }
        public bool IsProcessing => _isProcessing;
        /// <summary>
        /// Raised with the result just before the onCompleted callback of the same roll.
        /// </summary>
        public event Action<DiceRollResult> Rolled;

        private void Reset()
        {
            // Editor default when the component is added or reset: the dice are parented to this
            // object.
            _diceRoot = transform;
        }

        private void OnDestroy()
        {
            StopRandomRotateSound();
            // Destroying the manager also destroys any dice it still holds.
            ClearDiceImmediate();
        }

        /// <summary>
        /// 生成、回転、投擲、停止待機、結果確定を連続実行するのだ。
        /// UI 側はこの Task の完了を待って、確定した合計値を表示すれば良いのだ。
        /// </summary>
        public IEnumerator RollDiceTask(int diceCount, int centerIndex = 0, Action<DiceRollResult> onCompleted = null)
        {
            // Passing null as the throw request makes the roll throw automatically after
            // _randomRotateDuration seconds instead of waiting for input.
            yield return RollDiceTask(diceCount, null, centerIndex, onCompleted);
        }

        /// <summary>
        /// サイコロを生成して回転させ、投擲入力を待ってから振って止め、現在の合計値を確定する。
        /// 使用個数は呼び出し側から指定できる。
        /// </summary>
        public IEnumerator RollDiceTask(int diceCount, Func<bool> isThrowRequested, int centerIndex = 0, Action<DiceRollResult> onCompleted = null)
        {
            // The guard and the flag run only once the coroutine first advances, not when the
            // method is called; a rejected call ends without invoking Rolled or onCompleted.
            if (_isProcessing)
            {
                Debug.LogWarning(name + ": サイコロ処理中のため、新しいロールを開始できません。", this);
                yield break;
            }

            _isProcessing = true;

            try
            {
                // Throws before the first yield if diceCount is negative or no prefabs are set;
                // the finally block then clears _isProcessing.
                GenerateDice(diceCount, centerIndex);
                StartRandomRotate();

                if (isThrowRequested == null)
                {
                    if (_randomRotateDuration > 0f)
                    {
                        yield return new WaitForSeconds(_randomRotateDuration);
                    }
                }
                else
                {
                    // 最初に 1 フレーム回して、直前に押された投擲入力を読まないようにする。
                    yield return null;

                    // Polled once per frame while the dice keep spinning.
                    while (!isThrowRequested())
                    {
                        yield return null;
                    }
                }

                StopRandomRotateSound();
                // Throw kills each die's spin tween and hands the die to physics, so the in-place
                // spin ends here.
                ThrowDice();
                yield return WaitForAllDiceStoppedTask();
                // Read only after the stop wait, so each die's top face reflects its resting pose.
                LastResult = CreateRollResult();
                Rolled?.Invoke(LastResult);
                onCompleted?.Invoke(LastResult);
            }
            finally
            {
                StopRandomRotateSound();
                _isProcessing = false;
            }
        }

        /// <summary>
        /// Replaces any existing dice with diceCount new ones at random offsets and rotations
        /// around the chosen center, prepares each as a kinematic body and clears LastResult. A
        /// count of 0 leaves no dice, which the later steps treat as an instant roll with Total 0.
        /// centerIndex must be a valid index whenever _generateCenters has entries.
        /// </summary>
        public void GenerateDice(int diceCount, int centerIndex)
        {
            // Validation comes before clearing, so a rejected call keeps the current dice.
            ValidateGenerateSettings(diceCount);

            ClearDiceImmediate();

            Transform root = _diceRoot != null ? _diceRoot : transform;
            Vector3 centerPosition = _generateCenters != null && _generateCenters.Length > 0 ? _generateCenters[centerIndex].position : transform.position;

            for (int i = 0; i < diceCount; i++)
            {
                int randomIndex = UnityEngine.Random.Range(0, _dicePrefabs.Length);
                BattleDicePrefab prefab = _dicePrefabs[randomIndex];

                if (prefab == null)
                {
                    throw new MissingReferenceException(name + ": Dice Prefabs に null が含まれています。");
                }

                Vector3 position = centerPosition + GetRandomAreaOffset(_generateAreaSize);
                Quaternion rotation = UnityEngine.Random.rotation;

                BattleDicePrefab instance = Instantiate(prefab, position, rotation, root);
                // Unit local scale makes each die's size follow the root's scale rather than the
                // prefab's own.
                instance.transform.localScale = Vector3.one;
                // Prepare disables gravity and makes the body kinematic, so the die hangs in place
                // until thrown.
                instance.Prepare();
                _diceList.Add(instance);
            }

            LastResult = null;
        }

        /// <summary>
        /// 投げる前のサイコロをその場で回転させるのだ。
        /// 物理挙動を走らせないため転がって移動せず、投擲直前にだけ速度と角速度を渡す設計を保てるのだ。
        /// </summary>
        public void StartRandomRotate()
        {
            if (_diceList.Count == 0)
            {
                return;
            }

            PlayRandomRotateSound();

            for (int i = 0; i < _diceList.Count; i++)
            {
                BattleDicePrefab instance = _diceList[i];

                if (instance != null)
                {
                    instance.StartRandomRotation(_randomRotateLoopDuration);
                }
            }
        }

        /// <summary>
        /// Standalone spin step: starts the spin and waits _randomRotateDuration without throwing;
        /// the dice keep spinning after it ends until they are thrown or their tweens are killed.
        /// </summary>
        public IEnumerator RandomRotateTask()
        {
            StartRandomRotate();

            if (_randomRotateDuration > 0f)
            {
                yield return new WaitForSeconds(_randomRotateDuration);
            }

            StopRandomRotateSound();
        }

        /// <summary>
        /// Throws toward _throwTarget; if the target is unset, an exception is raised before any
        /// die moves.
        /// </summary>
        public void ThrowDice()
        {
            if (_throwTarget == null)
            {
                throw new MissingReferenceException(name + ": Throw Target が設定されていません。");
            }

            ThrowDice(_throwTarget.position);
        }

        /// <summary>
        /// 地面平面上の着地点方向と重力の反対方向へ投げ、ランダム速度と角速度を与えるのだ。
        /// </summary>
        public void ThrowDice(Vector3 targetCenter)
        {
            // Read once per throw from current gravity, so every die shares the same up direction.
            Vector3 upDirection = BattleDicePhysicsUtility.GetUpDirection();

            for (int i = 0; i < _diceList.Count; i++)
            {
                BattleDicePrefab instance = _diceList[i];

                if (instance == null)
                {
                    continue;
                }

                // Each die gets its own random landing point inside _landingAreaSize around the
                // target.
                Vector3 toTarget = targetCenter + GetRandomAreaOffset(_landingAreaSize) - instance.transform.position;
                // Removing the up component keeps the push horizontal, so vertical speed comes
                // only from upwardForce.
                Vector3 forwardDirection = BattleDicePhysicsUtility.ProjectOnGroundPlane(toTarget);

                // A die within 0.01 units horizontally of its landing point (squared length
                // 0.0001) has no usable direction, so a random horizontal one is used instead.
                if (forwardDirection.sqrMagnitude <= 0.0001f)
                {
                    forwardDirection = BattleDicePhysicsUtility.ProjectOnGroundPlane(UnityEngine.Random.onUnitSphere);
                }

                if (forwardDirection.sqrMagnitude <= 0.0001f)
                {
                    // Last fallback: with default gravity the up direction is (0,1,0), and this
                    // gives (0,0,-1).
                    forwardDirection = Vector3.Cross(upDirection, Vector3.right);
                }

                forwardDirection.Normalize();

                float forwardForce = GetRandomRange(_forwardForceRange);
                float upwardForce = GetRandomRange(_upwardForceRange);

                // Example: a forwardForce of 5 and an upwardForce of 4 give an impulse of length
                // about 6.4 (the square root of 41), angled about 39 degrees above the ground.
                Vector3 force =
                    forwardDirection * forwardForce +
                    upDirection * upwardForce;
                // A random unit axis scaled by a magnitude from _torqueRange; the die applies both
                // vectors as impulses.
                Vector3 torque = UnityEngine.Random.onUnitSphere;
                float torqueMagnitude = GetRandomRange(_torqueRange);

                instance.Throw(force, torque * torqueMagnitude);
            }
        }

        /// <summary>
        /// Polls once per frame and sums Time.deltaTime. With the default 10 s limit, a die that
        /// never settles ends the wait after about 10 seconds of game time, and every die is forced
        /// to count as stopped at its current pose. With no dice, the loop ends at once and only
        /// _waitAfterAllStopped remains.
        /// </summary>
        public IEnumerator WaitForAllDiceStoppedTask()
        {
            float elapsedTime = 0f;

            while (!AreAllDiceStopped())
            {
                if (elapsedTime >= _maximumWaitForStopDuration)
                {
                    Debug.LogWarning(name + ": サイコロの停止待機が上限時間を超えたため、強制停止します。", this);
                    ForceStopAllDice();
                    break;
                }

                elapsedTime += Time.deltaTime;
                yield return null;
            }

            if (_waitAfterAllStopped > 0f)
            {
                yield return new WaitForSeconds(_waitAfterAllStopped);
            }
        }

        /// <summary>
        /// Reads the upward face of each live die in list order; destroyed dice are skipped, so
        /// Numbers can hold fewer entries than were generated.
        /// </summary>
        public DiceRollResult CreateRollResult()
        {
            List<int> numbers = new List<int>(_diceList.Count);

            for (int i = 0; i < _diceList.Count; i++)
            {
                BattleDicePrefab instance = _diceList[i];

                if (instance != null)
                {
                    numbers.Add(instance.GetTopNumber());
                }
            }

            return new DiceRollResult(numbers);
        }

        /// <summary>
        /// Shrinks all current dice to zero scale in parallel, then destroys them and invokes
        /// onCompleted. The list and LastResult are cleared before the animation, so the manager
        /// already reports no dice during it, and a GenerateDice called meanwhile leaves the
        /// shrinking dice alone.
        /// </summary>
        public IEnumerator DeleteDiceTask(Action onCompleted = null)
        {
            StopRandomRotateSound();
            List<BattleDicePrefab> deleteTargets = new List<BattleDicePrefab>(_diceList);
            _diceList.Clear();
            LastResult = null;

            if (deleteTargets.Count == 0)
            {
                onCompleted?.Invoke();
                yield break;
            }

            // Joined tweens all start together, so the sequence lasts about _deleteDuration.
            Sequence deleteSequence = DOTween.Sequence();

            for (int i = 0; i < deleteTargets.Count; i++)
            {
                BattleDicePrefab instance = deleteTargets[i];

                if (instance == null)
                {
                    continue;
                }

                // Ends the endless spin tween so the die stops rotating while it shrinks.
                instance.KillTweens();

                Tween tween = instance.transform
                    .DOScale(Vector3.zero, _deleteDuration)
                    .SetEase(_deleteEase);

                deleteSequence.Join(tween);
            }

            yield return deleteSequence.WaitForCompletion();

            for (int i = 0; i < deleteTargets.Count; i++)
            {
                BattleDicePrefab instance = deleteTargets[i];

                if (instance != null)
                {
                    // Entries destroyed by other code during the animation are skipped.
                    Destroy(instance.gameObject);
                }
            }

            onCompleted?.Invoke();
        }

        /// <summary>
        /// Destroys every held die at once, without animation, and empties the list; GenerateDice
        /// and OnDestroy rely on it.
        /// </summary>
        public void ClearDiceImmediate()
        {
            StopRandomRotateSound();
            for (int i = 0; i < _diceList.Count; i++)
            {
                BattleDicePrefab instance = _diceList[i];

                if (instance == null)
                {
                    continue;
                }

                instance.KillTweens();

                // In play mode Destroy is deferred to the end of the frame; outside play mode
                // DestroyImmediate is used, because Destroy cannot be called in the editor.
                if (Application.isPlaying)
                {
                    Destroy(instance.gameObject);
                }
                else
                {
                    DestroyImmediate(instance.gameObject);
                }
            }

            _diceList.Clear();
            LastResult = null;
        }

        /// <summary>
        /// An empty list and destroyed entries both count as stopped.
        /// </summary>
        public bool AreAllDiceStopped()
        {
            if (_diceList.Count == 0)
            {
                return true;
            }

            for (int i = 0; i < _diceList.Count; i++)
            {
                BattleDicePrefab instance = _diceList[i];

                if (instance != null && !instance.IsStopped)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Called only from the timeout path of WaitForAllDiceStoppedTask.
        /// </summary>
        private void ForceStopAllDice()
        {
            for (int i = 0; i < _diceList.Count; i++)
            {
                BattleDicePrefab instance = _diceList[i];

                if (instance != null)
                {
                    instance.ForceStop();
                }
            }
        }

        /// <summary>
        /// Routes the clip through the shared GameSystem sound service; nothing plays when no clip
        /// is set.
        /// </summary>
        private void PlayRandomRotateSound()
        {
            if (_randomRotateClip != null)
            {
                SimpleGameFramework.GameSystem.Instance.Sound.PlaySe(_randomRotateClip, 0.2f);
            }
        }

        private void StopRandomRotateSound()
        {
        }

        /// <summary>
        /// Uniform offset in a box centered on zero: with (0.8, 0.3, 0), X falls within ±0.4 and Y
        /// within ±0.15, and a zero Z size always yields 0.
        /// </summary>
        private static Vector3 GetRandomAreaOffset(Vector3 areaSize)
        {
            return new Vector3(
                UnityEngine.Random.Range(-areaSize.x * 0.5f, areaSize.x * 0.5f),
                UnityEngine.Random.Range(-areaSize.y * 0.5f, areaSize.y * 0.5f),
                UnityEngine.Random.Range(-areaSize.z * 0.5f, areaSize.z * 0.5f));
        }

        /// <summary>
        /// Ordering the two ends first lets either order work: (6.5, 4.5) and (4.5, 6.5) both pick
        /// between 4.5 and 6.5.
        /// </summary>
        private static float GetRandomRange(Vector2 range)
        {
            float minimum = Mathf.Min(range.x, range.y);
            float maximum = Mathf.Max(range.x, range.y);
            return UnityEngine.Random.Range(minimum, maximum);
        }

        /// <summary>
        /// Zero dice is allowed; only negative counts and a missing or empty prefab array are
        /// rejected.
        /// </summary>
        private void ValidateGenerateSettings(int diceCount)
        {
            if (diceCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(diceCount), "サイコロ個数は0以上で指定してください。");
            }

            if (_dicePrefabs == null || _dicePrefabs.Length == 0)
            {
                throw new MissingReferenceException(name + ": Dice Prefabs が設定されていません。");
            }
        }
    }
}
