/*
 * Holds the per-battle state for the battle controller and defines BattleSession, the container
 * for the units of one fight. The controller half declares inspector settings and per-battle
 * collections, checks inspector references, tears a battle down, and provides small helpers for
 * text formatting and logging. BattleSession builds both teams from a start request and indexes
 * every unit by instance ID. It also tracks turn count, per-team accumulated dice and the
 * experience reward, and derives action order and battle outcome from unit state. DisposeSession
 * unhooks the controller from each character, disposes the session and drops the random sources
 * and services so the next battle starts clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Battle.Character;
using Game.Battle.Dice;
using Game.Battle.Skill;
using Game.Battle.Skill.Change;
using Game.Battle.StatusAilment;
using Game.Battle.UI.BattleLogUI;
using Game.Character;
using Game.Item;
using UnityEngine;

namespace Game.Battle
{
    /// <summary>
    /// キャラクター共通Prefabを配置して、戦闘画面の見てくれだけを満たす暫定制御。
    /// ターン進行、行動キャラ選択、対象選択、描画確定はこのコントローラーに残され、
    /// 技・装備・ステータス・ダイス判定のルールはServiceへ移譲される。
    /// </summary>
    public partial class BattleSceneController : MonoBehaviour
    {
        private BattleDifficulty _battleDifficulty = BattleDifficulty.Take;

        private readonly List<string> _droppedItemIDs = new List<string>();
        /// <summary>
        /// Compared with Ordinal, so IDs that differ only by letter case stay distinct entries.
        /// Emptied in DisposeSession together with the dropped item IDs and level-up results.
        /// </summary>
        private readonly HashSet<string> _handledDeathInstanceIDs = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _openingTurnConsumedActorIDs = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<GameObject> _spawnedDroppedItemViews = new List<GameObject>();
        /// <summary>
        /// Maps a character back to the unit that wraps it. DisposeSession empties it only after
        /// the session has been disposed.
        /// </summary>
        private readonly Dictionary<BattleCharacter, BattleUnit> _unitByCharacter
            = new Dictionary<BattleCharacter, BattleUnit>();
        private readonly List<CharacterLevelUpResult> _levelUpResults = new List<CharacterLevelUpResult>();

        private bool _rewardsEnabled = true;

        private readonly Dictionary<int, string> _turnSkillOverrides = new Dictionary<int, string>();
        private string _turnSkillOverrideActorInstanceID = "";

        private int _autoBattleButtonOperatedFrame = -1;

        static BattleSceneController()
        {
            // Built in the static constructor, so the set exists before any controller instance
            // runs. The comparer ignores case, so a lookup with "niigata" or "NIIGATA" matches
            // "Niigata".
            ChubuStageIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Niigata",
                "Toyama",
                "Ishikawa",
                "Fukui",
                "Yamanashi",
                "Nagano",
                "Gifu",
                "Shizuoka",
                "Aichi",
            };
        }

        /// <summary>
        /// Marked Serializable so Unity can edit each entry inside the placement arrays in the
        /// inspector. Each entry pairs a root for the character prefab with a root for its status
        /// UI.
        /// </summary>
        [Serializable]
        public sealed class BattleCharacterPlacement
        {
            [Tooltip("キャラクター共通Prefabの生成先。XY平面上で位置を調整する。")]
            [SerializeField] private Transform _characterRoot;
            [Tooltip("キャラクターステータスUIの生成先。")]
            [SerializeField] private Transform _statusUIRoot;

            public Transform CharacterRoot => _characterRoot;
            public Transform StatusUIRoot => _statusUIRoot;
        }

        /// <summary>
        /// Bundles the ailment states present at turn start with a flag telling whether the actor's
        /// action is skipped. The constructor rejects a null list, so readers can iterate
        /// TurnStartStates without a null check.
        /// </summary>
        private sealed class StatusAilmentTurnProcessResult
        {
            public IReadOnlyList<StatusAilmentState> TurnStartStates { get; }
            public bool ShouldSkipAction { get; }

            public StatusAilmentTurnProcessResult(
                IReadOnlyList<StatusAilmentState> turnStartStates,
                bool shouldSkipAction)
            {
                TurnStartStates = turnStartStates ?? throw new ArgumentNullException(nameof(turnStartStates));
                ShouldSkipAction = shouldSkipAction;
            }
        }

        [Header("Startup")]
        [Tooltip("シーン開始時にBattleStartRequestHolderからリクエストを受け取って開始する")]
        [SerializeField] private bool _autoStartFromPendingRequest = true;

        [Header("Character Placement")]
        [SerializeField] private BattleCharacterPlacement[] _playerPlacements = new BattleCharacterPlacement[3];
        [SerializeField] private BattleCharacterPlacement[] _enemyPlacements = new BattleCharacterPlacement[3];
        /// <summary>
        /// SafeFormat in this file accepts a blank or malformed format and returns the bare number
        /// in that case.
        /// </summary>
        [SerializeField] private string _turnCountFormat = "Turn {0:00}";
        [SerializeField] private string _playerAccumulatedDiceFormat = "{0}";
        [SerializeField] private string _enemyAccumulatedDiceFormat = "{0}";

        [Tooltip("プレイヤーターンで画面クリックによるダイス投擲を許可する。false時はRequestCurrentPlayerDiceRoll()をUI Button等から呼ぶ。")]
        [SerializeField] private bool _allowScreenClickToRoll = true;
        [Tooltip("ダイスの回転開始後、プレイヤーの通常投擲を受け付け始めるまでの秒数。連打による即時投擲を防ぐ。")]
        [SerializeField, Min(0f)] private float _playerDiceRollInputDelay = 0.5f;

        [Tooltip("BattleDiceManager未設定時にのみ使用する仮ダイスの面数")]
        [SerializeField, Min(2)] private int _diceSides = 6;
        [Tooltip("Character.bytesでキャラ別の必要出目が未設定の場合に使用する共通値")]
        [SerializeField, Min(1)] private int _specialSkillDiceCost = 12;
        [Tooltip("敵側は累積出目が足りれば自動的に必殺技を使う")]
        [SerializeField] private bool _enemyUsesSpecialSkillAutomatically = true;

        [Header("Special Skill Face Cut-In")]
        [Tooltip("必殺技発動時に、使用キャラのFace画像を画面上から下へ流す")]
        [SerializeField] private bool _playSpecialSkillFaceCutIn = true;
        [Tooltip("Faceカットインが画面を通過する時間（秒）")]
        [SerializeField, Min(0.1f)] private float _specialSkillFaceCutInDuration = 0.75f;
        [Tooltip("Faceが画面中央に到達した時に停止する時間（秒）")]
        [SerializeField, Min(0f)] private float _specialSkillFaceCenterPauseDuration = 0.30f;
        [Tooltip("Face画像の横幅。画面横幅に対する割合")]
        [SerializeField, Range(0.2f, 1f)] private float _specialSkillFaceWidthRate = 0.62f;
        [Tooltip("Face画像の後ろを流れる暗い帯の濃さ")]
        [SerializeField, Range(0f, 1f)] private float _specialSkillFaceBackgroundAlpha = 0.62f;
        [Tooltip("カットインCanvasの描画順")]
        [SerializeField] private int _specialSkillFaceCutInSortingOrder = 5000;

        [Header("Temporary Presentation")]
        [Tooltip("行動キャラを分かりやすくするための短い待機")]
        [SerializeField, Min(0f)] private float _beforeActionWaitSeconds = 0.12f;
        [SerializeField, Min(0f)] private float _afterActionWaitSeconds = 0.20f;
        [SerializeField, Min(0f)] private float _effectWaitSeconds = 0.18f;
        [Tooltip("仮エフェクトPrefabを自動削除するまでの秒数。Prefab側で削除する場合は0")]
        [SerializeField, Min(0f)] private float _temporaryEffectLifetime = 1.50f;

        [Header("Effect Resources")]
        [SerializeField] private string _effectResourcesRootPath = "Battle/Effect";
        [SerializeField] private Vector3 _effectLocalPosition = new Vector3(0f, 0f, -0.2f);

        [Header("Level Up")]
        [Tooltip("必要経験値と、1レベルごとの能力上昇範囲。")]
        [SerializeField] private CharacterLevelUpSettings _levelUpSettings = new CharacterLevelUpSettings();
        [SerializeField] private Vector3 _levelUpEffectLocalPosition = new Vector3(0f, 1.2f, -0.2f);
        [Tooltip("レベルアップ演出Prefabを自動削除するまでの秒数。Prefab側で削除する場合は0。")]
        [SerializeField, Min(0f)] private float _levelUpEffectLifetime = 1.50f;
        [Tooltip("レベルアップ結果ログを1行ずつ表示する間隔。")]
        [SerializeField, Min(0f)] private float _levelUpLogIntervalSeconds = 0.20f;

        [Header("Skill Change")]
        [Tooltip("レベルアップ後の技変化抽選。コスト差とダイス系技の重みを調整する。")]
        [SerializeField] private CharacterSkillChangeSettings _skillChangeSettings = new CharacterSkillChangeSettings();
        [Tooltip("技変化結果をログに表示した後、確認UIへ進むまでの秒数。")]
        [SerializeField, Min(0f)] private float _skillChangeResultWaitSeconds = 0.35f;

        [Header("Item Drop")]
        [Tooltip("ドロップ画像を表示する位置（倒れた敵の配置Rootからのローカル座標）。")]
        [SerializeField] private Vector3 _droppedItemLocalPosition = new Vector3(0f, 0f, -0.2f);
        [Tooltip("ドロップ画像のローカルスケール。")]
        [SerializeField] private Vector3 _droppedItemLocalScale = Vector3.one;
        [Tooltip("ドロップ画像 SpriteRenderer の描画順。")]
        [SerializeField] private int _droppedItemSortingOrder = 50;

        [Header("Fallback")]
        [Tooltip("所持技が空、または不正な時に使用する技ID")]
        [SerializeField] private string _fallbackSkillID = "ようすをみる";

        /// <summary>
        /// The UI managers, drop views, per-battle collections and input flags are reset even when
        /// no session exists. Only the steps that need a live session come after the null check.
        /// </summary>
        private void DisposeSession()
        {
            _battleDiceManager?.ClearDiceImmediate();
            _skillSlotDisplayManager?.ClearImmediate();
            _targetSelectionManager?.ClearImmediate();
            ClearSkillChangeConfirmUI();
            ClearSpawnedDroppedItemViews();
            _droppedItemIDs.Clear();
            _handledDeathInstanceIDs.Clear();
            _levelUpResults.Clear();
            _isWaitingForPlayerDiceRollInput = false;
            _playerDiceRollRequested = false;
            _canRequestSpecialSkillDuringDiceRotation = false;
            _escapeRequested = false;
            _escapeButtonUI?.Hide();

            // Without a session, the early return skips unhooking handlers, clearing the logs and
            // stopping the BGM.
            if (_session == null)
            {
                return;
            }

            for (int index = 0; index < _session.AllUnits.Count; index++)
            {
                // The handler is detached before _session.Dispose so the controller stops
                // receiving spawn requests from characters that are about to be disposed.
                _session.AllUnits[index].Character.PrefabSpawnRequested -= HandlePrefabSpawnRequested;
            }

            _partyHpStatusColorUIController?.Clear();

            BattleLogUI.Instance?.ClearAllLogs();
            SimpleGameFramework.GameSystem.Instance?.Sound?.StopBgm();

            // Disposing the session disposes every character and empties its lists. Clearing the
            // references below then forces the next battle to rebuild the database, random
            // sources, executor and services.
            _session.Dispose();
            _session = null;
            _request = null;
            _skillDatabase = null;
            _diceRandom = null;
            _temporaryCommandRandom = null;
            _skillRandom = null;
            _statusAilmentRandom = null;
            _traitRandom = null;
            _skillChangeRandom = null;
            _itemDropRandom = null;
            _kunoichiPowerEffectPrefab = null;
            _skillExecutor = null;
            _characterSkillSlotService = null;
            _characterSkillChangeSelector = null;
            _unitByCharacter.Clear();
        }

        /// <summary>
        /// Missing placements, the character prefab or the status UI prefab throw, because the
        /// battle cannot be drawn without them. The dice manager, skill slot manager, target
        /// selection manager and confirm UI prefab only log a warning, and the messages name the
        /// fallback used instead.
        /// </summary>
        private void ValidateInspectorReferences()
        {
            ValidatePlacementArray(_playerPlacements, nameof(_playerPlacements));
            ValidatePlacementArray(_enemyPlacements, nameof(_enemyPlacements));

            if (_battleCharacterPrefab == null)
            {
                throw new InvalidOperationException("BattleCharacterPrefab is not assigned.");
            }

            if (_characterStatusUIPrefab == null)
            {
                throw new InvalidOperationException("CharacterBattleStatusUI prefab is not assigned.");
            }

            if (_battleDiceManager == null)
            {
                Debug.LogWarning("BattleDiceManager is not assigned. Temporary random dice roll is used.", this);
            }

            if (_skillSlotDisplayManager == null)
            {
                Debug.LogWarning("BattleSkillSlotDisplayManager is not assigned. Skill slot UI presentation is skipped.", this);
            }

            if (_targetSelectionManager == null)
            {
                Debug.LogWarning("BattleTargetSelectionManager is not assigned. Manual target selection UI is skipped.", this);
            }

            if (_skillChangeConfirmUIPrefab == null)
            {
                Debug.LogWarning("BattleSkillChangeConfirmUI prefab is not assigned. Skill changes are accepted automatically.", this);
            }
        }

        private static void ValidatePlacementArray(
            BattleCharacterPlacement[] placements,
            string fieldName)
        {
            // A null array and an array of the wrong length both throw, so later code can index
            // every slot up to CharacterCountPerTeam without checks.
            if (placements == null || placements.Length != CharacterCountPerTeam)
            {
                throw new InvalidOperationException(
                    $"{fieldName} must contain exactly {CharacterCountPerTeam} elements.");
            }
        }

        /// <summary>
        /// Example: "Turn {0:00}" with 7 returns "Turn 07". "{1}" with 7 throws a FormatException,
        /// which is caught and returns "7". A null or whitespace format also returns "7".
        /// </summary>
        private static string SafeFormat(string format, int value)
        {
            if (string.IsNullOrWhiteSpace(format))
            {
                return value.ToString();
            }

            try
            {
                return string.Format(format, value);
            }
            catch (FormatException)
            {
                return value.ToString();
            }
        }

        /// <summary>
        /// Writes to the on-screen battle log when its singleton exists. Otherwise the text goes to
        /// the Unity console, and the log type is not used there.
        /// </summary>
        private static void AddBattleLog(
            string text,
            BattleLogType type = BattleLogType.System)
        {
            if (BattleLogUI.Instance != null)
            {
                BattleLogUI.Instance.AddLog(text, type);
                return;
            }

            Debug.Log(text);
        }
    }

    /// <summary>
    /// 1回の戦闘で使う3+3キャラの状態を保持する。
    /// </summary>
    public sealed class BattleSession : IDisposable
    {
        /// <summary>
        /// The constructor builds the players first, so _allUnits holds player units in slot order
        /// followed by enemy units in slot order. _allSkillCharacters is filled in the same order,
        /// one entry per unit.
        /// </summary>
        private readonly List<BattleUnit> _playerUnits = new List<BattleUnit>();
        private readonly List<BattleUnit> _enemyUnits = new List<BattleUnit>();
        private readonly List<BattleUnit> _allUnits = new List<BattleUnit>();
        private readonly List<SkillBattleCharacter> _allSkillCharacters = new List<SkillBattleCharacter>();
        /// <summary>
        /// The Ordinal dictionary is shared by both teams, so an instance ID may appear only once
        /// across the whole battle.
        /// </summary>
        private readonly Dictionary<string, BattleUnit> _unitByInstanceID
            = new Dictionary<string, BattleUnit>(StringComparer.Ordinal);

        public IReadOnlyList<BattleUnit> PlayerUnits => _playerUnits;
        public IReadOnlyList<BattleUnit> EnemyUnits => _enemyUnits;
        public IReadOnlyList<BattleUnit> AllUnits => _allUnits;
        public IReadOnlyList<SkillBattleCharacter> AllSkillCharacters => _allSkillCharacters;

        /// <summary>
        /// Starts at 0, and each BeginNextTurn adds one, so the first turn reads 1 after the first
        /// call.
        /// </summary>
        public int TurnCount { get; private set; }
        public int PlayerAccumulatedDice { get; private set; }
        public int EnemyAccumulatedDice { get; private set; }
        public int PlayerExperienceReward { get; private set; }

        /// <summary>
        /// A null request throws. Both teams are created first, and only then is each team's ally
        /// list configured, so allies never include the other side.
        /// </summary>
        public BattleSession(BattleStartRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            CreateTeam(
                request.PlayerCharacters,
                request.CharacterDatabase,
                request.TraitDatabase,
                request.ItemDatabase,
                BattleTeam.Player,
                _playerUnits);

            CreateTeam(
                request.EnemyCharacters,
                request.CharacterDatabase,
                request.TraitDatabase,
                request.ItemDatabase,
                BattleTeam.Enemy,
                _enemyUnits);

            ConfigureBattleAllies(_playerUnits);
            ConfigureBattleAllies(_enemyUnits);
        }

        public void BeginNextTurn()
        {
            TurnCount++;
        }

        /// <summary>
        /// Any team value other than Player reads the enemy total.
        /// </summary>
        public int GetAccumulatedDice(BattleTeam team)
        {
            return team == BattleTeam.Player
                ? PlayerAccumulatedDice
                : EnemyAccumulatedDice;
        }

        /// <summary>
        /// Negative values are clamped to zero, so adding never lowers a total. Passing -3 adds
        /// nothing.
        /// </summary>
        public void AddAccumulatedDice(BattleTeam team, int value)
        {
            value = Math.Max(0, value);

            if (team == BattleTeam.Player)
            {
                PlayerAccumulatedDice += value;
            }
            else
            {
                EnemyAccumulatedDice += value;
            }
        }

        /// <summary>
        /// A negative cost is treated as zero, so the check always passes for it.
        /// </summary>
        public bool CanConsumeAccumulatedDice(BattleTeam team, int value)
        {
            value = Math.Max(0, value);
            return GetAccumulatedDice(team) >= value;
        }

        /// <summary>
        /// Example: with 10 player dice, a cost of 12 returns false and leaves 10 untouched. With
        /// 15 dice, the same cost succeeds and leaves 3.
        /// </summary>
        public bool TryConsumeAccumulatedDice(BattleTeam team, int value)
        {
            value = Math.Max(0, value);

            if (!CanConsumeAccumulatedDice(team, value))
            {
                return false;
            }

            if (team == BattleTeam.Player)
            {
                PlayerAccumulatedDice -= value;
            }
            else
            {
                EnemyAccumulatedDice -= value;
            }

            return true;
        }

        /// <summary>
        /// Negative amounts are clamped to zero, so the reward only grows.
        /// </summary>
        public void AddPlayerExperienceReward(int value)
        {
            PlayerExperienceReward += Math.Max(0, value);
        }

        /// <summary>
        /// Returns a new list on every call and leaves out dead units. The speed used for sorting
        /// is computed against every skill character in the battle, so equipment effects that
        /// depend on the other characters are included.
        /// </summary>
        public List<BattleUnit> CreateActionOrder()
        {
            List<BattleUnit> alive = new List<BattleUnit>();

            // 生存者を装備補正込みの素早さ降順で並べる（同値はプレイヤー優先、スロット順）。
            for (int index = 0; index < _allUnits.Count; index++)
            {
                BattleUnit unit = _allUnits[index];
                if (!unit.IsDead)
                {
                    alive.Add(unit);
                }
            }

            // Team plus slot index is unique within a session, so the comparison never reports a
            // tie between two different units. The order is therefore repeatable even though
            // List.Sort is not stable.
            alive.Sort(CompareActionOrder);
            return alive;
        }

        /// <summary>
        /// The enemy side is checked first, so if both teams are wiped out at the same moment, the
        /// result is a player victory.
        /// </summary>
        public BattleOutcome GetOutcome()
        {
            if (IsTeamDefeated(BattleTeam.Enemy))
            {
                return BattleOutcome.PlayerVictory;
            }

            if (IsTeamDefeated(BattleTeam.Player))
            {
                return BattleOutcome.PlayerDefeat;
            }

            return BattleOutcome.None;
        }

        /// <summary>
        /// Any living member returns false at once. A team with no units also counts as defeated,
        /// because the loop never runs.
        /// </summary>
        public bool IsTeamDefeated(BattleTeam team)
        {
            IReadOnlyList<BattleUnit> units = team == BattleTeam.Player
                ? _playerUnits
                : _enemyUnits;

            for (int index = 0; index < units.Count; index++)
            {
                if (!units[index].IsDead)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A null or blank ID returns null. Otherwise the ID is trimmed before lookup, and an
        /// unknown ID yields null through TryGetValue.
        /// </summary>
        public BattleUnit FindUnit(string instanceID)
        {
            if (string.IsNullOrWhiteSpace(instanceID))
            {
                return null;
            }

            _unitByInstanceID.TryGetValue(instanceID.Trim(), out BattleUnit unit);
            return unit;
        }

        /// <summary>
        /// Disposes each character, then empties every list and the lookup. A second call finds the
        /// lists empty and does nothing.
        /// </summary>
        public void Dispose()
        {
            for (int index = 0; index < _allUnits.Count; index++)
            {
                _allUnits[index].Character.Dispose();
            }

            _playerUnits.Clear();
            _enemyUnits.Clear();
            _allUnits.Clear();
            _allSkillCharacters.Clear();
            _unitByInstanceID.Clear();
        }

        /// <summary>
        /// The slot index is the character's position in the save list, and every character is
        /// created to destroy its prefab on death. The duplicate check runs before the unit is
        /// added to any collection, so a duplicate ID is never stored.
        /// </summary>
        private void CreateTeam(
            IReadOnlyList<OwnedCharacterSaveData> saveCharacters,
            CharacterDataDatabase characterDatabase,
            CharacterTraitDataDatabase traitDatabase,
            ItemDataDatabase itemDatabase,
            BattleTeam team,
            List<BattleUnit> destination)
        {
            for (int slotIndex = 0; slotIndex < saveCharacters.Count; slotIndex++)
            {
                OwnedCharacterSaveData saveData = saveCharacters[slotIndex];
                CharacterData data = characterDatabase.GetRequiredData(saveData.CharacterID);

                BattleCharacter character = new BattleCharacter(
                    saveData,
                    data,
                    BattleCharacterDeathPrefabBehavior.Destroy);

                BattleUnit unit = new BattleUnit(
                    team,
                    slotIndex,
                    character,
                    traitDatabase,
                    itemDatabase);

                if (_unitByInstanceID.ContainsKey(unit.InstanceID))
                {
                    throw new InvalidOperationException(
                        $"Duplicate character InstanceID: {unit.InstanceID}");
                }

                destination.Add(unit);
                _allUnits.Add(unit);
                _allSkillCharacters.Add(unit.SkillCharacter);
                _unitByInstanceID.Add(unit.InstanceID, unit);
            }
        }

        /// <summary>
        /// Builds one list holding every member of the team and hands that same list to each
        /// member. Each character's allies therefore include the character itself.
        /// </summary>
        private static void ConfigureBattleAllies(IReadOnlyList<BattleUnit> units)
        {
            List<SkillBattleCharacter> allies = new List<SkillBattleCharacter>();

            for (int unitIndex = 0; unitIndex < units.Count; unitIndex++)
            {
                allies.Add(units[unitIndex].SkillCharacter);
            }

            for (int allyIndex = 0; allyIndex < allies.Count; allyIndex++)
            {
                allies[allyIndex].SetBattleAllies(allies);
            }
        }

        /// <summary>
        /// Sorts by speed from high to low: comparing b against a puts the faster unit first.
        /// Example: a with speed 12 and b with speed 9 gives 9.CompareTo(12), which is negative, so
        /// a acts first. Ties fall through to the team, then to the lower slot index.
        /// </summary>
        private int CompareActionOrder(BattleUnit a, BattleUnit b)
        {
            int aEquipmentAdjustedSpeed = a.SkillCharacter.GetEquipmentAdjustedSpeed(_allSkillCharacters);
            int bEquipmentAdjustedSpeed = b.SkillCharacter.GetEquipmentAdjustedSpeed(_allSkillCharacters);

            int speedCompare = bEquipmentAdjustedSpeed.CompareTo(aEquipmentAdjustedSpeed);
            if (speedCompare != 0)
            {
                return speedCompare;
            }

            int teamCompare = a.Team.CompareTo(b.Team);
            if (teamCompare != 0)
            {
                return teamCompare;
            }

            return a.SlotIndex.CompareTo(b.SlotIndex);
        }
    }
}
