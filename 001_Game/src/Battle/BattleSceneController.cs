/*
 * Runs a dice-based battle scene as a Unity component. It holds the inspector references for
 * characters, UI, FX, sound and dice, plus the session, the random sources and the input flags
 * that the battle coroutines and Update share. This part resolves character traits and equipment
 * effects around each actor's turn and skill use, adds accumulated dice to the actor's team
 * through the session, and then refreshes the dice texts. It also adjusts enemy save data before a
 * battle: enemies are raised to five levels below the party's average level, and their HP and
 * attack are multiplied by the difficulty. Update tracks player input every frame, starts auto
 * battle after 60 idle seconds while a dice roll is awaited, and cancels it on input. Start takes
 * a pending start request and runs the battle only when auto-start is enabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Game.Battle.Character;
using Game.Battle.Dice;
using Game.Battle.Skill;
using Game.Battle.StatusAilment;
using Game.Battle.UI;
using BattleLogUI = Game.Battle.UI.BattleLogUI;
using Game.Battle.UI.SkillChange;
using Game.Battle.UI.SkillSlot;
using Game.CardGame.FX;
using PointFX = Game.CardGame.FX.PointFX;
using Game.Character;
using Game.Item;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Game.Battle
{
    [DisallowMultipleComponent]
    public partial class BattleSceneController : MonoBehaviour
    {
        [Header("Character Prefab")]
        [SerializeField]
        private BattleCharacterPrefab _battleCharacterPrefab;

        [SerializeField]
        private CharacterBattleStatusUI _characterStatusUIPrefab;

        [Header("Text Reference")]
        [SerializeField]
        private Text _turnCountText;

        [SerializeField]
        private Text _stageNameText;

        [SerializeField]
        private Text _playerAccumulatedDiceText;

        [SerializeField]
        private Text _enemyAccumulatedDiceText;

        [Header("UI Reference")]
        [SerializeField]
        private PartyHpStatusColorUIController _partyHpStatusColorUIController;

        [SerializeField]
        private BattleSpecialSkillButtonUI _specialSkillButtonUI;

        [Tooltip("味方のダイス待機中に表示する逃走確認UI。未設定でもバトルは進行する。")]
        [SerializeField]
        private BattleEscapeButtonUI _escapeButtonUI;

        [Tooltip("オートボタンの背景画像")]
        [SerializeField]
        private Sprite _autoBattleButtonSprite;

        [Tooltip("ダイスロール中に所持技スロットを表示する。未設定時は表示を省略する。")]
        [SerializeField]
        private BattleSkillSlotDisplayManager _skillSlotDisplayManager;

        [Tooltip("技の対象候補または確定対象の上へ、ターゲット演出Prefabを表示する。")]
        [SerializeField]
        private UI.TargetSelection.BattleTargetSelectionManager _targetSelectionManager;

        [Header("FX Reference")]
        [SerializeField]
        private SimpleGameFramework.CameraPoseTransition _cameraPoseTransition;

        [SerializeField]
        private SimpleGameFramework.ChromaticAberrationEffectController _chromaticEffectController;

        [SerializeField]
        private SimpleGameFramework.ScaleTransitionEffect _backgroundFX;

        [SerializeField]
        private SimpleGameFramework.ScaleTransitionEffect _logUIFX;

        [SerializeField]
        private SimpleGameFramework.ScaleTransitionEffect _partyAreaFX;

        [SerializeField]
        private SimpleGameFramework.ScaleTransitionEffect _enemiesAreaFX;

        [SerializeField]
        private SimpleGameFramework.ScaleTransitionEffect _turnUIFX;

        [SerializeField]
        private SimpleGameFramework.ScaleTransitionEffect _escapeButtonFX;

        [SerializeField]
        private SimpleGameFramework.ScaleTransitionEffect _partyDiceCountFX;

        [SerializeField]
        private SimpleGameFramework.ScaleTransitionEffect _enemiesDiceCountFX;

        [Header("Sound")]
        [SerializeField]
        private AudioClip _battleBgm;

        [SerializeField]
        private AudioClip _victoryJingle;

        [SerializeField]
        private AudioClip _defeatJingle;

        /// <summary>
        /// Only the path is fixed here; the Chubu path is built from this folder constant, so
        /// changing the folder also moves that clip's path.
        /// </summary>
        private const string AlternateBattleBgmResourceFolder = "Audio/Bgm";
        private const string ChubuBattleBgmResourcePath = AlternateBattleBgmResourceFolder + "/ChubuBattleBgm";

        /// <summary>
        /// Stage IDs are matched with ordinal comparison, so an ID must equal an entry exactly,
        /// character for character.
        /// </summary>
        private static readonly HashSet<string> ChubuStageIDs = new HashSet<string>(StringComparer.Ordinal)
        {
            "01-07",
            "01-10"
        };

        private const string HomeBgmResourcePath = "GameApp/Placeholder/home_bgm_placeholder";
        /// <summary>
        /// Each cached clip has a bool beside it that records whether a lookup was already made. A
        /// null clip therefore does not by itself show whether the search has run.
        /// </summary>
        private AudioClip _alternateBattleBgm;
        private bool _alternateBattleBgmSearched;
        private AudioClip _chubuBattleBgm;
        private bool _chubuBattleBgmSearched;

        [Header("Dice")]
        [Tooltip("物理サイコロの生成・回転・投擲・停止待機を管理する。未設定時は仮乱数へフォールバックする。")]
        [SerializeField]
        private BattleDiceManager _battleDiceManager;

        [Tooltip("現在はfalse推奨。モーション素材が揃った後に有効化する")]
        [SerializeField]
        private bool _playTemporaryAttackAnimation;

        [Tooltip("レベルアップしたキャラの上へ生成する演出Prefab。")]
        [SerializeField]
        private GameObject _levelUpEffectPrefab;

        [SerializeField]
        private AudioClip _levelUpSe;

        [Tooltip("技変化候補を確定するか、元の技へ戻すか選択するUIプレハブ。")]
        [SerializeField]
        private BattleSkillChangeConfirmUI _skillChangeConfirmUIPrefab;

        [Tooltip("技変化確認UIの生成先。未設定時はBattleSceneControllerの子へ生成する。")]
        [SerializeField]
        private Transform _skillChangeConfirmUIRoot;

        [Tooltip("ドロップ画像を自動削除するまでの秒数。0の場合はバトル終了時まで表示し続ける。")]
        [SerializeField]
        [Min(0f)]
        private float _droppedItemLifetime = 0f;

        /// <summary>
        /// Most of these constants are compared or multiplied directly. The skill IDs are checked
        /// with ordinal string equality, as for MissSkillID in TryActivatePostSkillEquipment, and
        /// the poison rates are fractions: 0.05f is five percent.
        /// </summary>
        private const int CharacterCountPerTeam = 3;
        private const int MaxBattleDiceCount = 4;
        private const string MissSkillID = "ミス";
        private const string AttackSkillID = "こうげき";
        private const string DicePlusOneSkillID = "ダイス+1";
        private const string DiceMinusThreeSkillID = "ダイス-3";
        private const float PoisonDamageRate = 0.05f;
        private const float SuperPoisonDamageRate = 0.10f;

        /// <summary>
        /// Random draws are split by purpose. In this part, trait trigger rolls come from
        /// _traitRandom and weighted equipment targeting comes from _temporaryCommandRandom.
        /// </summary>
        private BattleStartRequest _request;
        private BattleSession _session;
        private SkillDataDatabase _skillDatabase;
        private IBattleRandom _diceRandom;
        private IBattleRandom _temporaryCommandRandom;
        private IBattleRandom _skillRandom;
        private IBattleRandom _statusAilmentRandom;
        private IBattleRandom _traitRandom;
        private IBattleRandom _skillChangeRandom;
        private IBattleRandom _itemDropRandom;
        private IBattleAssetLoader _assetLoader;
        private IBattleCommandProvider _commandProvider;
        private UnityEngine.GameObject _kunoichiPowerEffectPrefab;
        private ItemDataDatabase _itemDataDatabase;
        private SkillExecutor _skillExecutor;
        private CharacterSkillSlotService _characterSkillSlotService;
        private Skill.Change.CharacterSkillChangeSelector _characterSkillChangeSelector;
        private BattleSkillChangeConfirmUI _skillChangeConfirmUIInstance;
        private Coroutine _battleCoroutine;
        private bool _isBattleRunning;
        private BattleUnit _currentActor;

        /// <summary>
        /// These flags are shared between Update, the auto-battle toggle and the battle coroutines.
        /// Update and the toggle set _playerDiceRollRequested while
        /// _isWaitingForPlayerDiceRollInput is true, and the coroutine side reads and clears it.
        /// </summary>
        private bool _specialSkillRequested;
        private bool _isWaitingForPlayerDiceRollInput;
        private bool _playerDiceRollRequested;
        private bool _canRequestSpecialSkillDuringDiceRotation;
        private bool _escapeRequested;

        /// <summary>
        /// The idle limit is compared against Time.unscaledTime, so slowing or pausing the time
        /// scale does not stretch or freeze it.
        /// </summary>
        private const float _autoBattleIdleSeconds = 60f;
        private float _lastPlayerInputTime;
        private float _playerDiceRollInputEnabledAt;
        private bool _isAutoBattleActive;
        private bool _isAutoBattleButtonAvailable;
        private BattleAutoButtonUI _autoBattleButtonUI;

        /// <summary>
        /// Heals the living ally (the actor included) who is missing HP and has the lowest HP rate.
        /// If no ally is missing HP, the team gets one accumulated die instead. The trait's value
        /// is registered either as the HP actually healed or as 1 for the die.
        /// </summary>
        private void TryActivateShukufukuNoTsubasa(BattleUnit actor)
        {
            if (actor == null || actor.IsDead || _session == null ||
                !actor.SkillCharacter.TryGetActivatableTraitData(
                    CharacterTraitType.ShukufukuNoTsubasa,
                    out CharacterTraitData traitData) ||
                traitData.AllyHealHpPercent <= 0)
            {
                return;
            }

            // The actor's own team is chosen, so an enemy with this trait heals enemies.
            IReadOnlyList<BattleUnit> alliedTeam = actor.Team == BattleTeam.Player
                ? _session.PlayerUnits
                : _session.EnemyUnits;
            BattleUnit target = null;
            for (int i = 0; i < alliedTeam.Count; i++)
            {
                BattleUnit candidate = alliedTeam[i];
                if (candidate == null || candidate.IsDead || candidate.SkillCharacter.Stats.IsFullHp)
                {
                    continue;
                }

                // Lowest HpRate wins. When two rates are approximately equal, the one with less
                // absolute HP wins; if that ties as well, the earlier unit in team order is kept.
                if (target == null ||
                    candidate.SkillCharacter.Stats.HpRate < target.SkillCharacter.Stats.HpRate ||
                    (Mathf.Approximately(candidate.SkillCharacter.Stats.HpRate,
                        target.SkillCharacter.Stats.HpRate) &&
                     candidate.SkillCharacter.Stats.Hp < target.SkillCharacter.Stats.Hp))
                {
                    target = candidate;
                }
            }

            if (target != null)
            {
                // Heal is the ceiling of the percentage of max HP, with a floor of 1. For example,
                // HpMax 250 at 10 percent heals 25, and HpMax 5 at 10 percent gives ceil(0.5) = 1.
                int healAmount = Mathf.Max(
                    1,
                    Mathf.CeilToInt(target.SkillCharacter.Stats.HpMax *
                                    traitData.AllyHealHpPercent / 100f));
                int appliedHeal = target.SkillCharacter.Stats.Heal(healAmount);
                // When a target was found but nothing was healed, the method stops here. It
                // neither registers the trait nor falls back to the dice award.
                if (appliedHeal <= 0)
                {
                    return;
                }

                actor.SkillCharacter.RegisterTraitActivation(
                    traitData,
                    appliedHeal,
                    target.InstanceID);
                return;
            }

            // Reached only when every living ally is at full HP or no ally is alive.
            _session.AddAccumulatedDice(actor.Team, 1);
            RefreshAccumulatedDiceTexts();
            actor.SkillCharacter.RegisterTraitActivation(traitData, 1);
        }

        /// <summary>
        /// Rolls the trigger chance and then gives a capped speed bonus to each living ally on the
        /// actor's team. The activation is registered only if at least one ally actually gained a
        /// bonus.
        /// </summary>
        private void TryActivateTenNoMichibiki(BattleUnit actor)
        {
            if (actor == null || actor.IsDead || _session == null ||
                !actor.SkillCharacter.TryGetActivatableTraitData(
                    CharacterTraitType.TenNoMichibiki,
                    out CharacterTraitData traitData) ||
                traitData.TriggerChancePercent <= 0 ||
                traitData.AllyAttackBonusPercent <= 0 ||
                traitData.AllyAttackMaxBonusPercent <= 0)
            {
                return;
            }

            // With no trait random source the roll is 0. Because TriggerChancePercent was already
            // checked to be positive, the trait then always triggers. With a chance of 30, a roll
            // of 29 triggers and a roll of 30 does not.
            int roll = _traitRandom?.Range(0, 100) ?? 0;
            if (roll >= traitData.TriggerChancePercent)
            {
                return;
            }

            IReadOnlyList<BattleUnit> alliedTeam = actor.Team == BattleTeam.Player
                ? _session.PlayerUnits
                : _session.EnemyUnits;
            int bonusCount = 0;
            for (int i = 0; i < alliedTeam.Count; i++)
            {
                BattleUnit ally = alliedTeam[i];
                if (ally == null || ally.IsDead)
                {
                    continue;
                }

                // 条件を何度満たしていても、1回の発動では最大強化値を超えて加算しません。
                if (ally.SkillCharacter.ApplyTenNoMichibikiSpeedBonus(
                    traitData.AllyAttackBonusPercent,
                    traitData.AllyAttackMaxBonusPercent) > 0)
                {
                    bonusCount++;
                }
            }

            // If every ally was already at the maximum bonus, nothing is registered.
            if (bonusCount <= 0)
            {
                return;
            }

            actor.SkillCharacter.RegisterTraitActivation(
                traitData,
                traitData.AllyAttackBonusPercent,
                actor.InstanceID);
        }

        /// <summary>
        /// Gives an attack buff to each same-team, living ally that the actor's own skill actually
        /// healed in this result. Each successful buff registers an activation with the buff shown
        /// as a percentage.
        /// </summary>
        private void TryActivateSeikouNoHane(
            BattleUnit actor,
            SkillExecutionResult result)
        {
            if (actor == null || actor.IsDead || result == null ||
                !actor.SkillCharacter.TryGetActivatableTraitData(
                    CharacterTraitType.SeikouNoHane,
                    out CharacterTraitData traitData) ||
                traitData.AttackMultiplier <= 1f)
            {
                return;
            }

            // 同じ味方を複数回回復対象にしても、1回の発動中は1回しか強化しません。
            var buffedAllyInstanceIds = new HashSet<string>(StringComparer.Ordinal);
            // Only heal effects count. They must have this actor as user, a living target on the
            // same team, and a positive applied amount. Add is the last check, so an InstanceID is
            // marked only after every other condition has passed. A later heal on the same target
            // is then skipped even if the first buff attempt returned false.
            for (int i = 0; i < result.EffectResults.Count; i++)
            {
                SkillEffectResult effectResult = result.EffectResults[i];
                if (effectResult == null ||
                    effectResult.EffectType != SkillEffectType.Heal ||
                    !ReferenceEquals(effectResult.User, actor.SkillCharacter) ||
                    effectResult.Target == null || effectResult.Target.IsDead ||
                    effectResult.Target.Team != actor.SkillCharacter.Team ||
                    effectResult.AppliedValue <= 0 ||
                    !buffedAllyInstanceIds.Add(effectResult.Target.InstanceID))
                {
                    continue;
                }

                if (effectResult.Target.ApplySeikouNoHaneAttackBuff(
                    traitData.AttackMultiplier))
                {
                    // The registered value is the multiplier above 1 as a percent. For example,
                    // 1.25 gives round(0.25 × 100) = 25.
                    actor.SkillCharacter.RegisterTraitActivation(
                        traitData,
                        Mathf.RoundToInt((traitData.AttackMultiplier - 1f) * 100f),
                        effectResult.Target.InstanceID);
                }
            }
        }

        /// <summary>
        /// Sets the enemy target level from the player party's average level and raises each enemy
        /// save entry in place. Enemies already at or above the target are left unchanged.
        /// </summary>
        public void ApplyEnemyLevelsFromPlayerAverage(BattleStartRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            int playerLevelTotal = 0;
            int playerCharacterCount = 0;

            // Player entries without stats are skipped. A level below 1 counts as 1, so bad data
            // cannot pull the average down past 1 per character.
            for (int i = 0; i < request.PlayerCharacters.Count; i++)
            {
                OwnedCharacterSaveData playerCharacterData = request.PlayerCharacters[i];
                if (playerCharacterData?.Stats == null)
                {
                    continue;
                }

                playerLevelTotal += Mathf.Max(1, playerCharacterData.Stats.Level);
                playerCharacterCount++;
            }

            // Integer floor of the mean; an empty party counts as level 1. For example, levels 12,
            // 15 and 20 sum to 47, and 47 / 3 = 15.67, which floors to 15. The target is then 15 -
            // 5 = 10, clamped to the allowed level range.
            int averagePlayerLevel = playerCharacterCount > 0
                ? Mathf.FloorToInt((float)playerLevelTotal / playerCharacterCount)
                : 1;

            int targetEnemyLevel = Mathf.Clamp(averagePlayerLevel - 5, CharacterStatsConstants.LevelMin, CharacterStatsConstants.LevelMax);
            // A default settings object is used when no level-up settings are assigned.
            CharacterLevelUpSettings settings = _levelUpSettings ?? new CharacterLevelUpSettings();

            for (int i = 0; i < request.EnemyCharacters.Count; i++)
            {
                OwnedCharacterSaveData enemyCharacterData = request.EnemyCharacters[i];
                // Enemies without stats or with a blank character ID are skipped before the
                // database lookup.
                if (enemyCharacterData?.Stats == null ||
                    string.IsNullOrWhiteSpace(enemyCharacterData.CharacterID))
                {
                    continue;
                }

                CharacterData enemyCharacter =
                    request.CharacterDatabase.GetRequiredData(enemyCharacterData.CharacterID);

                RaiseEnemyToLevel(
                    enemyCharacterData,
                    enemyCharacter,
                    targetEnemyLevel,
                    settings);
            }

            Debug.Log(
                $"[EnemyLevelScaling] " +
                $"味方平均Lv{averagePlayerLevel} " +
                $"（{playerCharacterCount}体）→ 敵Lv{targetEnemyLevel}");
        }

        /// <summary>
        /// Multiplies each enemy's max HP, physical attack and magic attack by the difficulty
        /// factors, rounding each to an int. Speed and the four reel slot capacities are passed
        /// back unchanged. The request is changed in place, so calling this twice compounds the
        /// multipliers. For example, HpMax 120 at ×1.5 becomes 180.
        /// </summary>
        public void ApplyEnemyDifficultyScaling(
            BattleStartRequest request,
            BattleDifficulty difficulty)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            float hpMultiplier = BattleDifficultySettings.GetEnemyHpMultiplier(difficulty);
            float attackMultiplier = BattleDifficultySettings.GetEnemyAttackMultiplier(difficulty);
            for (int i = 0; i < request.EnemyCharacters.Count; i++)
            {
                CharacterSaveStats stats = request.EnemyCharacters[i]?.Stats;
                if (stats == null)
                {
                    continue;
                }

                stats.SetStats(
                    Mathf.RoundToInt(stats.HpMax * hpMultiplier),
                    Mathf.RoundToInt(stats.PhysicalAttack * attackMultiplier),
                    Mathf.RoundToInt(stats.MagicAttack * attackMultiplier),
                    stats.Speed,
                    stats.Reel1SlotCapacity,
                    stats.Reel2SlotCapacity,
                    stats.Reel3SlotCapacity,
                    stats.Reel4SlotCapacity);
            }

            Debug.Log(
                $"[BattleDifficulty] {BattleDifficultySettings.GetDisplayName(difficulty)} " +
                $"HP x{hpMultiplier:0.##}, Attack x{attackMultiplier:0.##}");
        }

        /// <summary>
        /// Adds experience one level at a time until the save data reaches the clamped target
        /// level. The level-up calculator therefore applies each level's growth in turn.
        /// </summary>
        private static void RaiseEnemyToLevel(
            OwnedCharacterSaveData enemy,
            CharacterData characterData,
            int targetLevel,
            CharacterLevelUpSettings settings)
        {
            CharacterSaveStats stats = enemy?.Stats;
            if (stats == null || characterData == null || settings == null)
            {
                return;
            }

            targetLevel = Mathf.Clamp(targetLevel, CharacterStatsConstants.LevelMin, CharacterStatsConstants.LevelMax);

            while (stats.Level < targetLevel)
            {
                int previousLevel = stats.Level;
                int nextLevel = previousLevel + 1;
                // Only the shortfall to the next level's total experience is added. The result is
                // floored at 0, so existing experience above that total adds nothing.
                int requiredTotalExp =
                    settings.GetRequiredTotalExpForLevel(nextLevel);
                int expToAdd = Mathf.Max(
                    0,
                    requiredTotalExp - stats.Exp);

                CharacterLevelUpCalculator.AddExperience(
                    enemy,
                    characterData,
                    expToAdd,
                    settings);

                // If adding experience did not raise the level, the loop would never end. It logs
                // a warning and stops instead.
                if (stats.Level <= previousLevel)
                {
                    Debug.LogWarning(
                        $"[EnemyLevelScaling] " +
                        $"{characterData.ID}をLv{nextLevel}へ" +
                        $"成長させられなかったため処理を中断しました。");
                    return;
                }
            }
        }

        /// <summary>
        /// Builds a skill context for the user's team. Besides the current accumulated dice value,
        /// it passes a getter and an adder that act on the session, so skill execution can read and
        /// change team dice live. _session and user must not be null, because both are
        /// dereferenced.
        /// </summary>
        private SkillExecutionContext CreateEquipmentAwareSkillContext(
            SkillBattleCharacter user,
            SkillData skill,
            SkillBattleCharacter selectedTarget,
            bool useSelectedTargetOverride,
            bool forceAllEnemyTargets,
            float damageMultiplier = 1f,
            bool damageOnly = false,
            bool ignoreConsumableAttackRates = false)
        {
            var team = (BattleTeam)user.Team;
            return new SkillExecutionContext(
                user,
                skill,
                _session.AllSkillCharacters,
                selectedTarget,
                null,
                null,
                useSelectedTargetOverride,
                forceAllEnemyTargets,
                _session.GetAccumulatedDice(team),
                damageMultiplier,
                damageOnly,
                ignoreConsumableAttackRates,
                skillTeam => _session.GetAccumulatedDice((BattleTeam)skillTeam),
                (skillTeam, value) => _session.AddAccumulatedDice((BattleTeam)skillTeam, value));
        }

        /// <summary>
        /// Turn-start equipment steps, in order: the rampage dice award, the cursed bandage, then
        /// the last-trump check. The dice texts are refreshed once at the end, so they reflect
        /// every change.
        /// </summary>
        private void TryActivateEquipmentTurnStart(BattleUnit actor)
        {
            if (actor == null || actor.IsDead || _session == null)
            {
                return;
            }

            if (actor.SkillCharacter.TryActivateRampageDice(
                out int rampageAward,
                out _))
            {
                _session.AddAccumulatedDice(actor.Team, rampageAward);
            }

            actor.SkillCharacter.TryActivateCursedBandage();
            TryActivateLastTrumpEquipment(actor);
            RefreshAccumulatedDiceTexts();
        }

        /// <summary>
        /// After a skill: a skill whose ID equals the miss ID is recorded for the dud bomb, then
        /// the cracked grimoire and last-trump checks run, and the dice texts are refreshed.
        /// </summary>
        private void TryActivatePostSkillEquipment(BattleUnit actor, SkillData skill)
        {
            if (actor == null || skill == null || _session == null)
            {
                return;
            }

            if (string.Equals(skill.ID, MissSkillID, StringComparison.Ordinal))
            {
                actor.SkillCharacter.RegisterDudBombMiss();
            }

            actor.SkillCharacter.TryActivateCrackedGrimoire(skill);
            TryActivateLastTrumpEquipment(actor);
            RefreshAccumulatedDiceTexts();
        }

        private void TryActivateLastTrumpEquipment(BattleUnit unit)
        {
            if (unit == null || unit.IsDead || _session == null)
            {
                return;
            }

            // A non-positive value means the item did not activate.
            int diceValue = unit.SkillCharacter.TryActivateLastTrump();
            if (diceValue <= 0)
            {
                return;
            }

            // Raises the team's accumulated dice to at least diceValue and never lowers it. With 2
            // dice and a value of 5, 3 are added. With 7 dice, 0 are added.
            int current = _session.GetAccumulatedDice(unit.Team);
            _session.AddAccumulatedDice(unit.Team, Mathf.Max(0, diceValue - current));
        }

        /// <summary>
        /// Picks a random candidate, where a candidate with a provocation mask is entered four
        /// times. For example, with two candidates and one masked, the list holds five entries and
        /// the masked one fills four of them. Null entries are kept with a weight of 1, so a null
        /// can be returned.
        /// </summary>
        private SkillBattleCharacter SelectAutomaticEquipmentWeightedTarget(
            List<SkillBattleCharacter> candidates)
        {
            if (candidates == null || candidates.Count <= 0)
            {
                return null;
            }

            var weightedCandidates = new List<SkillBattleCharacter>(candidates.Count * 2);
            for (int i = 0; i < candidates.Count; i++)
            {
                SkillBattleCharacter candidate = candidates[i];
                weightedCandidates.Add(candidate);
                if (candidate != null && candidate.HasProvocationMask())
                {
                    weightedCandidates.Add(candidate);
                    weightedCandidates.Add(candidate);
                    weightedCandidates.Add(candidate);
                }
            }

            return weightedCandidates[_temporaryCommandRandom.Range(0, weightedCandidates.Count)];
        }

        /// <summary>
        /// Gives every living ally of a defeated unit, other than the unit itself, a chance to
        /// award dice from a rescue whistle. Any award is added to that ally's team.
        /// </summary>
        private void TryActivateRescueWhistles(BattleUnit defeatedUnit)
        {
            if (defeatedUnit == null || _session == null)
            {
                return;
            }

            IReadOnlyList<BattleUnit> allyTeam = defeatedUnit.Team == BattleTeam.Player
                ? _session.PlayerUnits
                : _session.EnemyUnits;
            for (int i = 0; i < allyTeam.Count; i++)
            {
                BattleUnit ally = allyTeam[i];
                if (ally == null || ally.IsDead || ReferenceEquals(ally, defeatedUnit))
                {
                    continue;
                }

                ally.SkillCharacter.TryActivateRescueWhistle(
                    defeatedUnit.SkillCharacter,
                    out int award);
                if (award > 0)
                {
                    _session.AddAccumulatedDice(ally.Team, award);
                }
            }

            RefreshAccumulatedDiceTexts();
        }

        /// <summary>
        /// Runs the equipment follow-ups after a damage skill. First comes the echo bell, at 0.3×
        /// damage on the lowest-HP living enemy. Then comes the mimic mirror, at 0.5× damage, which
        /// repeats the skill on the original or a reselected target. Non-damage skills get no
        /// follow-ups.
        /// </summary>
        private IEnumerator ExecuteEquipmentFollowUpsTask(
            BattleUnit actor,
            SkillData skill,
            SkillBattleCharacter selectedTarget,
            bool forceAllEnemyTargets)
        {
            if (actor == null || actor.IsDead || skill == null ||
                !skill.HasEffect(SkillEffectType.Damage) || _session == null)
            {
                yield break;
            }

            if (actor.SkillCharacter.CanActivateEchoBell(skill, forceAllEnemyTargets) &&
                _session.GetOutcome() == BattleOutcome.None)
            {
                // The echo hit always uses the target override, so it strikes only this enemy
                // whatever the skill's normal targeting is.
                SkillBattleCharacter echoTarget = FindLowestHpLivingEnemy(actor.SkillCharacter);
                if (echoTarget != null)
                {
                    actor.SkillCharacter.RegisterEchoBellActivation(echoTarget);
                    ShowPendingTraitActivations();
                    yield return WaitForActivationBannersTask();
                    yield return ExecuteEquipmentDamageFollowUpTask(
                        actor,
                        skill,
                        echoTarget,
                        true,
                        false,
                        0.3f);
                }
            }

            // The echo hit may have ended the battle or left the actor dead, so both are checked
            // again before the mirror.
            if (actor.IsDead || _session.GetOutcome() != BattleOutcome.None)
            {
                yield break;
            }

            if (!actor.SkillCharacter.TryActivateMimicMirror(skill))
            {
                yield break;
            }

            ShowPendingTraitActivations();
            yield return WaitForActivationBannersTask();

            SkillBattleCharacter mirrorTarget = selectedTarget;
            // When the confusion override applies, the mirror hit uses the selected target as a
            // forced single target, the same way the original skill did.
            bool mirrorUsesConfusionTarget = UsesConfusionTargetOverride(
                actor.SkillCharacter,
                skill);
            // A single-target skill whose chosen target is missing or dead gets a new target from
            // the current candidates. If none remains, the mirror ends without a hit.
            if (RequiresSelectedSingleTarget(skill) &&
                (mirrorTarget == null || mirrorTarget.IsDead))
            {
                List<SkillBattleCharacter> candidates = GetTargetCandidates(
                    actor.SkillCharacter,
                    skill);
                mirrorTarget = SelectAutomaticEquipmentWeightedTarget(candidates);
            }

            if (RequiresSelectedSingleTarget(skill) && mirrorTarget == null)
            {
                yield break;
            }

            yield return ExecuteEquipmentDamageFollowUpTask(
                actor,
                skill,
                mirrorTarget,
                mirrorUsesConfusionTarget,
                forceAllEnemyTargets,
                0.5f);
        }

        /// <summary>
        /// Plays the skill effect on the presentation targets, then executes the skill as damage
        /// only, ignoring consumable attack rates and scaled by damageMultiplier. After that it
        /// shows points, logs and trait banners, and handles any units that died.
        /// </summary>
        private IEnumerator ExecuteEquipmentDamageFollowUpTask(
            BattleUnit actor,
            SkillData skill,
            SkillBattleCharacter selectedTarget,
            bool useSelectedTargetOverride,
            bool forceAllEnemyTargets,
            float damageMultiplier)
        {
            if (actor == null || actor.IsDead || skill == null || _session == null ||
                _session.GetOutcome() != BattleOutcome.None)
            {
                yield break;
            }

            // With an override and a target, only that target is shown; otherwise the presentation
            // targets follow the skill's normal targeting.
            List<SkillBattleCharacter> presentationTargets = useSelectedTargetOverride &&
                                                             selectedTarget != null
                ? new List<SkillBattleCharacter> { selectedTarget }
                : GetPresentationTargets(
                    actor.SkillCharacter,
                    skill,
                    selectedTarget,
                    forceAllEnemyTargets);

            if (presentationTargets.Count > 0)
            {
                yield return PlaySkillEffectTask(skill, presentationTargets);
            }

            // Alive states are captured before execution so that HandleNewDeaths can compare
            // against them and find only the units killed by this hit.
            IReadOnlyDictionary<BattleUnit, bool> aliveStatesBeforeDamage = CaptureAliveStates();
            SkillExecutionResult damageResult;
            try
            {
                damageResult = _skillExecutor.Execute(
                    skill,
                    CreateEquipmentAwareSkillContext(
                        actor.SkillCharacter,
                        skill,
                        selectedTarget,
                        useSelectedTargetOverride,
                        forceAllEnemyTargets,
                        damageMultiplier,
                        true,
                        true));
            }
            catch (InvalidOperationException)
            {
                yield break;
            }

            ShowSkillResultPointFXs(damageResult, false);
            ShowSkillResultLogs(damageResult);
            // Pending activations are shown both before and after death handling. Activations
            // queued by deaths, such as a rescue whistle, are therefore shown as well.
            ShowPendingTraitActivations();
            HandleNewDeaths(actor, aliveStatesBeforeDamage);
            ShowPendingTraitActivations();
            yield return WaitForActivationBannersTask();
            RefreshAccumulatedDiceTexts();
            _partyHpStatusColorUIController?.RefreshColor();

            if (_afterActionWaitSeconds > 0f)
            {
                yield return new WaitForSeconds(_afterActionWaitSeconds);
            }
        }

        /// <summary>
        /// Returns the living character with the lowest absolute HP on any other team, or null if
        /// there is none. Because of the strict comparison, a tie keeps the one that comes first in
        /// AllSkillCharacters.
        /// </summary>
        private SkillBattleCharacter FindLowestHpLivingEnemy(SkillBattleCharacter actor)
        {
            if (actor == null || _session == null)
            {
                return null;
            }

            SkillBattleCharacter target = null;
            for (int i = 0; i < _session.AllSkillCharacters.Count; i++)
            {
                SkillBattleCharacter candidate = _session.AllSkillCharacters[i];
                if (candidate == null || candidate.IsDead || candidate.Team == actor.Team)
                {
                    continue;
                }

                if (target == null || candidate.Stats.Hp < target.Stats.Hp)
                {
                    target = candidate;
                }
            }

            return target;
        }

        /// <summary>
        /// At the actor's turn start, tries to acquire the five-challenges effect and then its
        /// heal. A log line, a heal point FX and a color refresh follow only when HP was actually
        /// healed.
        /// </summary>
        private void TryActivateFiveChallenges(BattleUnit actor)
        {
            if (actor == null || actor.IsDead)
            {
                return;
            }

            actor.SkillCharacter.TryAcquireFiveChallenges();

            int healed = actor.SkillCharacter.TryHealFiveChallengesTurnStart();
            if (healed <= 0)
            {
                return;
            }

            AddBattleLog(
                $"{actor.Name} は蓬莱の玉の枝でHPを{healed}回復した！",
                BattleLogUI.BattleLogType.Heal);

            SpawnPointFX(
                actor.SkillCharacter,
                PointFX.PointType.Heal,
                healed);

            _partyHpStatusColorUIController?.RefreshColor();
        }

        public event Action<BattleCommand> CommandResolved;
        public event Action<BattleResult> BattleFinished;
        public event Action<bool, string> RecruitCharacterFinished;
        public event Action<BattleUnit, StatusAilmentType> StatusAilmentEffectRequested;

        public BattleSession Session => _session;
        public bool IsBattleRunning => _isBattleRunning;
        public bool IsWaitingForPlayerDiceRollInput => _isWaitingForPlayerDiceRollInput;

        /// <summary>
        /// Every FX root starts inactive. Only _escapeButtonFX is null-checked here, so the other
        /// FX fields must be assigned. The auto battle button is created at runtime under this
        /// transform, wired to the toggle, and hidden until a battle runs.
        /// </summary>
        private void Awake()
        {
            _backgroundFX.gameObject.SetActive(false);
            _logUIFX.gameObject.SetActive(false);
            _partyAreaFX.gameObject.SetActive(false);
            _enemiesAreaFX.gameObject.SetActive(false);
            _turnUIFX.gameObject.SetActive(false);
            _escapeButtonFX?.gameObject.SetActive(false);
            _partyDiceCountFX.gameObject.SetActive(false);
            _enemiesDiceCountFX.gameObject.SetActive(false);
            _autoBattleButtonUI = BattleAutoButtonUI.CreateRuntime(
                transform,
                ToggleAutoBattleFromButton,
                _autoBattleButtonSprite);
            _autoBattleButtonUI?.SetVisible(false);
        }

        /// <summary>
        /// Outside a battle, Update keeps the idle timer current, turns auto battle off and hides
        /// the button. During a battle it resets the timer on input and cancels auto battle. After
        /// 60 idle seconds while a dice roll is awaited it turns auto on, and while auto is on it
        /// requests the roll on every waiting frame.
        /// </summary>
        private void Update()
        {
            if (!_isBattleRunning)
            {
                _lastPlayerInputTime = Time.unscaledTime;
                _isAutoBattleActive = false;
                _autoBattleButtonUI?.SetVisible(false);
                return;
            }

            _autoBattleButtonUI?.SetVisible(_isAutoBattleButtonAvailable);

            // The idle timer advances only while the dice roll is being awaited, so time spent in
            // animations never counts toward auto start.
            if (!_isAutoBattleActive && !_isWaitingForPlayerDiceRollInput)
            {
                _lastPlayerInputTime = Time.unscaledTime;
            }

            // Input.anyKeyDown is also true for mouse clicks, so left-click is excluded there and
            // judged by the pointer check instead. Clicks and first-touch taps on the auto button
            // do not count as input.
            bool playerInputDetected =
                (Input.GetMouseButtonDown(0) &&
                 !(_autoBattleButtonUI?.IsPointerOverButton() ?? false)) ||
                (Input.anyKeyDown && !Input.GetMouseButtonDown(0)) ||
                (Input.touchCount > 0 &&
                 Input.GetTouch(0).phase == TouchPhase.Began &&
                 !(_autoBattleButtonUI?.IsPointerOverButton(Input.GetTouch(0).position) ?? false));

            // The button's own click sets this frame number, so the toggle is not undone by Update
            // in the same frame.
            if (playerInputDetected && Time.frameCount != _autoBattleButtonOperatedFrame)
            {
                _lastPlayerInputTime = Time.unscaledTime;

                if (_isAutoBattleActive)
                {
                    _isAutoBattleActive = false;
                    AddBattleLog("オートを解除しました。", BattleLogUI.BattleLogType.System);
                    RefreshAutoBattleButton();
                }
            }

            if (!_isAutoBattleActive &&
                _isWaitingForPlayerDiceRollInput &&
                Time.unscaledTime - _lastPlayerInputTime >= _autoBattleIdleSeconds)
            {
                _isAutoBattleActive = true;
                AddBattleLog(
                    "一定時間操作がなかったため、オートを開始します。",
                    BattleLogUI.BattleLogType.System);
                RefreshAutoBattleButton();
            }

            // Auto battle keeps setting the request each frame, so every awaited roll is taken
            // without player input.
            if (_isAutoBattleActive && _isWaitingForPlayerDiceRollInput)
            {
                _playerDiceRollRequested = true;
            }
        }

        /// <summary>
        /// Flips auto battle from the button when the button is available during a battle. The
        /// frame and time are recorded so that Update neither treats this click as cancelling input
        /// nor starts the idle timer again.
        /// </summary>
        private void ToggleAutoBattleFromButton()
        {
            if (!_isBattleRunning || !_isAutoBattleButtonAvailable)
            {
                return;
            }

            _autoBattleButtonOperatedFrame = Time.frameCount;
            _lastPlayerInputTime = Time.unscaledTime;
            _isAutoBattleActive = !_isAutoBattleActive;
            AddBattleLog(
                _isAutoBattleActive ? "オートを開始しました。" : "オートを解除しました。",
                BattleLogUI.BattleLogType.System);
            RefreshAutoBattleButton();

            // Turning auto on while a roll is awaited takes the roll at once instead of waiting
            // for the next Update.
            if (_isAutoBattleActive && _isWaitingForPlayerDiceRollInput)
            {
                _playerDiceRollRequested = true;
            }
        }

        private void RefreshAutoBattleButton()
        {
            _autoBattleButtonUI?.SetAutoActive(_isAutoBattleActive);
        }

        /// <summary>
        /// Runs as a coroutine. It runs a battle only when auto-start is enabled and a pending
        /// request can be taken from the holder; otherwise the scene waits for another caller.
        /// </summary>
        private IEnumerator Start()
        {
            if (!_autoStartFromPendingRequest)
            {
                yield break;
            }

            if (!BattleStartRequestHolder.TryTake(out BattleStartRequest request))
            {
                yield break;
            }

            yield return RunBattleAndClearTask(request);
        }

        /// <summary>
        /// The runtime auto button is destroyed with this component before the session is disposed.
        /// </summary>
        private void OnDestroy()
        {
            if (_autoBattleButtonUI != null)
            {
                Destroy(_autoBattleButtonUI.gameObject);
                _autoBattleButtonUI = null;
            }

            DisposeSession();
        }

        /// <summary>
        /// Only the button is hidden here. When the component is enabled again during a running
        /// battle, Update sets its visibility back on the next frame.
        /// </summary>
        private void OnDisable()
        {
            _autoBattleButtonUI?.SetVisible(false);
        }
    }
}
