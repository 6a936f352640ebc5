/*
 * Links one character's battle data to an optional prefab and status UI, and turns HP changes into
 * Died and Revived events. The constructor subscribes to Stats.HpChanged. HandleHpChanged compares
 * the new state with _wasDead so each transition fires only once: on death it destroys the prefab
 * when the behavior is Destroy, and on revival it raises PrefabSpawnRequested. Attach replaces any
 * previous prefab or UI, Detach clears and returns it, and Destroy detaches and then destroys the
 * GameObject. Coroutines capture the prefab at their start and touch it later only if it is still
 * attached. After Dispose, the attach and stat methods throw ObjectDisposedException.
 */
using System;
using System.Collections;
using Game.Battle.UI;
using Game.Character;

namespace Game.Battle.Character
{
    public sealed class BattleCharacter : IDisposable
    {
        private BattleCharacterPrefab _prefab;
        private CharacterBattleStatusUI _statusUI;
        private BattleCharacterDeathPrefabBehavior _deathPrefabBehavior;
        /// <summary>
        /// Last observed death state. It is seeded from Stats, so a character created dead does not
        /// raise Died on a later HP change while it stays dead.
        /// </summary>
        private bool _wasDead;
        private bool _isDisposed;

        public event Action<BattleCharacter, CharacterHpChangeInfo> HpChanged;

        public event Action<BattleCharacter> Died;

        public event Action<BattleCharacter> Revived;

        public event Action<BattleCharacter> PrefabSpawnRequested;

        public event Action<BattleCharacter, BattleCharacterPrefab> PrefabAttached;

        public event Action<BattleCharacter, BattleCharacterPrefab> PrefabDetached;

        public event Action<BattleCharacter, CharacterBattleStatusUI> StatusUIAttached;

        public event Action<BattleCharacter, CharacterBattleStatusUI> StatusUIDetached;

        public CharacterBattleData Data { get; }

        public OwnedCharacterSaveData SaveData => Data.SaveData;

        public CharacterData CharacterData => Data.Data;

        public CharacterBattleStats Stats => Data.Stats;

        public string InstanceID => Data.InstanceID;

        public string CharacterID => Data.CharacterID;

        public string Name => Data.Name;

        public int Level => Data.Level;

        public ElementType Element => Data.Element;

        public int DiceCount => Data.DiceCount;

        public BattleCharacterPrefab Prefab => _prefab;

        public CharacterBattleStatusUI StatusUI => _statusUI;

        public bool IsDead => Stats.IsDead;

        public bool HasPrefab => _prefab != null;

        public bool HasStatusUI => _statusUI != null;

        public bool IsDisposed => _isDisposed;

        /// <summary>
        /// A change applies to later deaths and to the check in AttachPrefab; it does not affect a
        /// prefab that is already attached.
        /// </summary>
        public BattleCharacterDeathPrefabBehavior DeathPrefabBehavior
        {
            get => _deathPrefabBehavior;
            set => _deathPrefabBehavior = value;
        }

        public BattleCharacter(
            CharacterBattleData data,
            BattleCharacterDeathPrefabBehavior deathPrefabBehavior =
                BattleCharacterDeathPrefabBehavior.Destroy)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            _deathPrefabBehavior = deathPrefabBehavior;
            _wasDead = Stats.IsDead;

            // Removed again in Dispose, so a disposed character stops forwarding HP events.
            Stats.HpChanged += HandleHpChanged;
        }

        /// <summary>
        /// Builds the CharacterBattleData from save data and master data, then runs the main
        /// constructor.
        /// </summary>
        public BattleCharacter(
            OwnedCharacterSaveData saveData,
            CharacterData characterData,
            BattleCharacterDeathPrefabBehavior deathPrefabBehavior =
                BattleCharacterDeathPrefabBehavior.Destroy)
            : this(new CharacterBattleData(saveData, characterData), deathPrefabBehavior)
        {
        }

        public void AttachPrefab(BattleCharacterPrefab prefab)
        {
            ThrowIfDisposed();

            if (prefab == null)
            {
                throw new ArgumentNullException(nameof(prefab));
            }

            // Under Destroy, a dead character cannot hold a prefab because death would have
            // removed it; other behaviors allow attaching while dead.
            if (IsDead &&
                _deathPrefabBehavior == BattleCharacterDeathPrefabBehavior.Destroy)
            {
                throw new InvalidOperationException(
                    "Cannot attach a character prefab while the character is dead.");
            }

            // Re-attaching the same prefab does nothing, so Initialize and PrefabAttached do not
            // run twice.
            if (_prefab == prefab)
            {
                return;
            }

            // The old prefab is destroyed, not only detached, and its PrefabDetached event fires
            // before the new PrefabAttached.
            if (_prefab != null)
            {
                DestroyPrefab();
            }

            _prefab = prefab;
            _prefab.Initialize(CharacterID);
            PrefabAttached?.Invoke(this, _prefab);
        }

        /// <summary>
        /// Does not check for disposal and never destroys. The reference is cleared first, then the
        /// outline is hidden and the shake stopped so the returned prefab is left neutral.
        /// </summary>
        public BattleCharacterPrefab DetachPrefab()
        {
            BattleCharacterPrefab previousPrefab = _prefab;
            _prefab = null;

            if (previousPrefab != null)
            {
                previousPrefab.HideActionOutline();
                previousPrefab.StopDamageShake();
                PrefabDetached?.Invoke(this, previousPrefab);
            }

            return previousPrefab;
        }

        public void DestroyPrefab()
        {
            BattleCharacterPrefab previousPrefab = DetachPrefab();

            if (previousPrefab != null)
            {
                UnityEngine.Object.Destroy(previousPrefab.gameObject);
            }
        }

        /// <summary>
        /// Raises the request only for a live, undisposed character that has no prefab; spawning
        /// and attaching are left to subscribers.
        /// </summary>
        public void RequestPrefabSpawn()
        {
            if (_isDisposed || IsDead || _prefab != null)
            {
                return;
            }

            PrefabSpawnRequested?.Invoke(this);
        }

        public void AttachStatusUI(CharacterBattleStatusUI statusUI)
        {
            ThrowIfDisposed();

            if (statusUI == null)
            {
                throw new ArgumentNullException(nameof(statusUI));
            }

            if (_statusUI == statusUI)
            {
                return;
            }

            // Unlike prefab replacement, the previous UI is only detached and cleared here, not
            // destroyed.
            if (_statusUI != null)
            {
                DetachStatusUI();
            }

            _statusUI = statusUI;
            _statusUI.Initialize(this);
            StatusUIAttached?.Invoke(this, _statusUI);
        }

        public CharacterBattleStatusUI DetachStatusUI()
        {
            CharacterBattleStatusUI previousStatusUI = _statusUI;
            _statusUI = null;

            if (previousStatusUI != null)
            {
                previousStatusUI.Clear();
                StatusUIDetached?.Invoke(this, previousStatusUI);
            }

            return previousStatusUI;
        }

        public void DestroyStatusUI()
        {
            CharacterBattleStatusUI previousStatusUI = DetachStatusUI();

            if (previousStatusUI != null)
            {
                UnityEngine.Object.Destroy(previousStatusUI.gameObject);
            }
        }

        public void ResetBattleStats()
        {
            ThrowIfDisposed();
            Stats.Reset(SaveData.Stats);
        }

        public int TakeDamage(int value)
        {
            ThrowIfDisposed();
            return Stats.TakeDamage(value);
        }

        /// <summary>
        /// The prefab is captured before the damage is applied, because an HP change can destroy or
        /// replace it through HandleHpChanged.
        /// </summary>
        public IEnumerator TakeDamageTask(int value)
        {
            BattleCharacterPrefab damagedPrefab = _prefab;
            int actualDamage = TakeDamage(value);

            // Skips the animation when no damage landed, when the hit was lethal or when the
            // prefab changed. For example, an actual damage of 0 ends the task at once.
            if (actualDamage <= 0 ||
                IsDead ||
                damagedPrefab == null ||
                damagedPrefab != _prefab)
            {
                yield break;
            }

            yield return damagedPrefab.PlayDamageTask();

            // Idle resumes only if the same prefab is still attached and the character is still
            // alive, since either can change while the damage motion plays.
            if (damagedPrefab != null &&
                damagedPrefab == _prefab &&
                !IsDead)
            {
                damagedPrefab.PlayIdle();
            }
        }

        public int Heal(int value)
        {
            ThrowIfDisposed();
            return Stats.Heal(value);
        }

        public void FullHeal()
        {
            ThrowIfDisposed();
            Stats.FullHeal();
        }

        public int Revive(int hp)
        {
            ThrowIfDisposed();
            return Stats.Revive(hp);
        }

        public int ReviveByRate(float hpRate)
        {
            ThrowIfDisposed();
            return Stats.ReviveByRate(hpRate);
        }

        public void PlayIdle()
        {
            if (_prefab == null || IsDead)
            {
                return;
            }

            _prefab.PlayIdle();
        }

        public IEnumerator PlayAttackTask()
        {
            BattleCharacterPrefab actingPrefab = _prefab;

            if (actingPrefab == null)
            {
                yield break;
            }

            if (IsDead)
            {
                yield break;
            }

            actingPrefab.ShowActionOutline();

            // The finally block also runs if the attack task throws or the enumerator is disposed
            // mid-wait, so the outline never stays visible.
            try
            {
                yield return actingPrefab.PlayAttackTask();
            }
            finally
            {
                // Unity's overloaded null check makes a destroyed prefab compare equal to null
                // here, so it is skipped.
                if (actingPrefab != null)
                {
                    actingPrefab.HideActionOutline();
                }

                if (actingPrefab != null &&
                    actingPrefab == _prefab &&
                    !IsDead)
                {
                    actingPrefab.PlayIdle();
                }
            }
        }

        /// <summary>
        /// Unlike the attack task, this plays even when the character is dead and does not return
        /// to idle afterwards.
        /// </summary>
        public IEnumerator PlayDeadTask()
        {
            BattleCharacterPrefab deadPrefab = _prefab;

            if (deadPrefab == null)
            {
                yield break;
            }

            deadPrefab.HideActionOutline();
            yield return deadPrefab.PlayDeadTask();
        }

        public IEnumerator PlayEscapeTask()
        {
            BattleCharacterPrefab escapingPrefab = _prefab;

            if (escapingPrefab == null)
            {
                yield break;
            }

            yield return escapingPrefab.PlayEscapeTask();
        }

        public void SetActionOutline(bool isVisible)
        {
            if (_prefab == null)
            {
                return;
            }

            _prefab.SetActionOutline(isVisible);
        }

        /// <summary>
        /// Safe to call more than once because the flag is set first. The HP handler is
        /// unsubscribed before the prefab and UI are destroyed.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            Stats.HpChanged -= HandleHpChanged;
            DestroyPrefab();
            DestroyStatusUI();
        }

        /// <summary>
        /// HpChanged is forwarded before the death and revival checks, so listeners see every
        /// change, including the lethal one.
        /// </summary>
        private void HandleHpChanged(CharacterHpChangeInfo changeInfo)
        {
            HpChanged?.Invoke(this, changeInfo);

            bool isDeadNow = Stats.IsDead;

            // For example, when HP goes from 5 to 0, _wasDead is false and isDeadNow is true, so
            // Died fires once and the prefab is destroyed under Destroy. Later changes while the
            // character is dead fire only HpChanged.
            if (!_wasDead && isDeadNow)
            {
                _wasDead = true;
                Died?.Invoke(this);

                if (_deathPrefabBehavior ==
                    BattleCharacterDeathPrefabBehavior.Destroy)
                {
                    DestroyPrefab();
                }

                return;
            }

            // On revival, a character with no prefab asks for a new one, and a kept prefab goes
            // back to idle.
            if (_wasDead && !isDeadNow)
            {
                _wasDead = false;
                Revived?.Invoke(this);

                if (_prefab == null)
                {
                    RequestPrefabSpawn();
                }
                else
                {
                    _prefab.PlayIdle();
                }
            }
        }

        private void ThrowIfDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(BattleCharacter));
            }
        }
    }
}
