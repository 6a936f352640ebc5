/*
 * Runs one unit's dice phase in battle and works out which skill the roll selects. RollDiceTask
 * moves the dice roller into an overlay on the dice screen and waits for player input or a fixed
 * enemy delay. It then rolls one value per die, plays the animation, returns the roller to its
 * default parent and passes the result to a callback. Dice totals map to slots of the unit's
 * SkillIDs, with per-turn overrides in _turnSkillOverrides keyed to the one actor InstanceID set
 * by ResetTurnSkillOverrides. Special skills are paid from the team's accumulated dice, and
 * helpers run after execution to spawn point FX, write battle log lines and trigger character
 * traits from the effect results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Game.Battle.Skill;
using DG.Tweening;
using Game.Character;
using Game.Battle.UI;
using BattleLogUI = Game.Battle.UI.BattleLogUI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Game.Battle
{
    public partial class BattleSceneController
    {
        [Header("Dice Display")]
        [SerializeField] private BattleSpineDiceRoller _spineDiceRoller;
        /// <summary>
        /// Home parent of the roller between rolls; both the cancelled and the normal exit of
        /// RollDiceTask reparent the roller here, and ActivateDiceScreen reads a
        /// BattleDiceSpineDisplay from it.
        /// </summary>
        [SerializeField] private Transform _spineDiceRollerDefaultParent;
        /// <summary>
        /// Container the roller is moved into for one roll; it is shown before the input wait and
        /// hidden again before the completion callback.
        /// </summary>
        [SerializeField] private GameObject _diceOverlayRoot;
        [Tooltip("ダイス演出を重ねる画面。未設定時はオーバーレイを移動しない。")]
        [SerializeField] private RectTransform _diceScreen;
        [SerializeField] private BattleFieldHighlightController _fieldHighlightController;
        /// <summary>
        /// Unscaled seconds an enemy roll waits before the dice animate, taking the place of the
        /// player's input wait.
        /// </summary>
        [SerializeField, Min(0f)] private float _enemyDiceRollDisplayDuration = 0.6f;
        /// <summary>
        /// Length passed to the roller's animation for a real roll; a cancelled roll uses a fixed
        /// 1.0 instead.
        /// </summary>
        [SerializeField, Min(0f)] private float _diceRotationDuration = 0.8f;
        /// <summary>
        /// Unscaled seconds waited after the overlay is hidden and before a normal roll's callback;
        /// the escape path skips this wait.
        /// </summary>
        [SerializeField, Min(0f)] private float _diceResultConfirmDelay = 0.3f;

        private RectTransform GetSpineRootDiceScreenParent() => _diceScreen;

        /// <summary>
        /// Shows the dice screen and the background of the roller's own display.
        /// </summary>
        private void ActivateDiceScreen()
        {
            // Without a dice screen only the local background below is enabled.
            if (_diceScreen != null)
            {
                _diceScreen.gameObject.SetActive(true);
            }

            // Enables the background of the default parent's display; RollDiceTask later turns off
            // the background of whichever display the roller started under.
            _spineDiceRollerDefaultParent.GetComponent<BattleDiceSpineDisplay>()?.SetLocalBackgroundEnabled(true);
        }

        private void ShowEscapeButton()
        {
            _escapeButtonUI?.SetVisible(true);
        }

        /// <summary>
        /// The player's roll, escape and auto battle take input only in this state.
        /// </summary>
        private void BeginStandbyState()
        {
            _isWaitingForPlayerDiceRollInput = true;
        }

        /// <summary>
        /// Calls completed once on each path: with an empty roll if the player escaped, otherwise
        /// with the random roll after the animation and the confirm delay. actor and completed are
        /// dereferenced without checks, so both must be non-null.
        /// </summary>
        private IEnumerator RollDiceTask(
            BattleUnit actor,
            Action<BattleDiceRollResult> completed)
        {
            RectTransform diceScreenRect = GetSpineRootDiceScreenParent();
            // Captured before any reparenting so that, at the end, the background of the display
            // the roller started under can be disabled.
            BattleDiceSpineDisplay previousSpineDisplay = _spineDiceRoller.transform.parent?.GetComponent<BattleDiceSpineDisplay>();
            if (diceScreenRect != null)
            {
                // worldPositionStays is false, so the overlay keeps its local layout relative to
                // the dice screen.
                _diceOverlayRoot.transform.SetParent(diceScreenRect, false);
                // Resets local rotation so the overlay follows the rotation of the dice screen;
                // scale is reset to avoid inheriting it.
                _diceOverlayRoot.transform.localRotation = Quaternion.identity;
                _diceOverlayRoot.transform.localScale = Vector3.one;
            }

            // The roller goes under the overlay whether or not it was moved, so hiding the overlay
            // later hides the roller too.
            _spineDiceRoller.transform.SetParent(_diceOverlayRoot.transform, false);

            _diceOverlayRoot.SetActive(true);
            ActivateDiceScreen();

            // Slots are shown with their reference group during the input wait; the group is
            // turned off again just before the dice animate.
            ShowSkillSlots(actor);
            if (_skillSlotDisplayManager != null)
            {
                _skillSlotDisplayManager.SetSkillReferenceGroupActive(true);
            }

            if (actor.Team == BattleTeam.Player)
            {
                ShowEscapeButton();
                BeginStandbyState();
                // Clears a roll request left from an earlier turn so it cannot end this wait at
                // once.
                _playerDiceRollRequested = false;
                // Example: with a 0.5 s delay started at unscaled time 10.0, roll input counts
                // only from 10.5; unscaled time keeps this gate moving while timeScale is 0.
                _playerDiceRollInputEnabledAt = Time.unscaledTime +
                    _playerDiceRollInputDelay;
                // Special skill requests are possible only while the button exists; the flag is
                // cleared again as soon as the wait ends.
                _canRequestSpecialSkillDuringDiceRotation =
                    _specialSkillButtonUI != null;
                _escapeButtonUI?.SetInputSuppressed(false);
                ShowSpecialSkillButtonDuringDiceRotation(actor);
                // Ends on a roll input, an escape request or a special skill request; a special
                // request does not branch here, so the dice still roll below.
                yield return WaitForPlayerDiceRollInputTask();
                _canRequestSpecialSkillDuringDiceRotation = false;
                _specialSkillButtonUI?.Hide();
                // Escape input is suppressed again once the wait is over, so it cannot be pressed
                // during the animation.
                _escapeButtonUI?.SetInputSuppressed(true);
            }
            else
            {
                // Enemies skip input entirely and only wait a fixed unscaled time.
                yield return new WaitForSecondsRealtime(
                    _enemyDiceRollDisplayDuration);
            }

            // Only a player escape cancels; _escapeRequested is not checked for enemy rolls.
            if (_escapeRequested && actor.Team == BattleTeam.Player)
            {
                BattleDiceRollResult cancelledRoll =
                    CreateCancelledDiceRoll();

                // The cancelled roll carries no dice values and animates with a fixed 1.0 duration
                // instead of _diceRotationDuration.
                yield return _spineDiceRoller.PlayRandomFormDiceAnimationTurnTask(
                    cancelledRoll,
                    1.0f);

                _diceOverlayRoot.SetActive(false);
                _spineDiceRoller.transform.SetParent(_spineDiceRollerDefaultParent, false);

                if (previousSpineDisplay != null)
                {
                    previousSpineDisplay.SetLocalBackgroundEnabled(false);
                }

                // This path registers no field highlight and waits no confirm delay.
                completed(cancelledRoll);
                yield break;
            }

            // Example: DiceCount 0 rolls 1 die, and a DiceCount above MaxBattleDiceCount rolls
            // exactly MaxBattleDiceCount dice.
            BattleDiceRollResult rollResult = CreateTemporaryDiceRoll(
                Mathf.Clamp(actor.Character.DiceCount, 1, MaxBattleDiceCount));

            if (actor.Team == BattleTeam.Player)
            {
                // Only player rolls feed the field highlight, with the number of dice rolled.
                _fieldHighlightController.RegisterDiceRoll(
                    rollResult.Count);
            }

            // As earlier, a missing _skillSlotDisplayManager is tolerated.
            if (_skillSlotDisplayManager != null)
            {
                _skillSlotDisplayManager.SetSkillReferenceGroupActive(false);
            }
            yield return _spineDiceRoller.PlayRandomFormDiceAnimationTurnTask(
                rollResult,
                _diceRotationDuration);

            // Teardown mirrors the escape path: hide the overlay, return the roller home, then
            // disable the starting display's background.
            _diceOverlayRoot.SetActive(false);
            _spineDiceRoller.transform.SetParent(_spineDiceRollerDefaultParent, false);

            if (previousSpineDisplay != null)
            {
                previousSpineDisplay.SetLocalBackgroundEnabled(false);
            }

            yield return new WaitForSecondsRealtime(
                _diceResultConfirmDelay);

            completed(rollResult);
        }

        /// <summary>
        /// Polls once per frame with no timeout, so the coroutine keeps waiting until an input or a
        /// request arrives.
        /// </summary>
        private IEnumerator WaitForPlayerDiceRollInputTask()
        {
            while (true)
            {
                if (IsPlayerDiceRollOrSpecialSkillInputPressed())
                {
                    yield break;
                }

                yield return null;
            }
        }

        private bool IsPlayerDiceRollOrSpecialSkillInputPressed()
        {
            // Escape and special skill requests end the wait even inside the input delay or while
            // the escape confirm dialog is open, because they are checked before the roll input
            // gates.
            if (_escapeRequested || _specialSkillRequested)
            {
                return true;
            }

            if (!IsPlayerDiceRollInputPressed())
            {
                return false;
            }

            // A real roll input closes the special skill window here; the request paths above
            // return without touching it.
            _canRequestSpecialSkillDuringDiceRotation = false;
            _specialSkillButtonUI?.Hide();
            return true;
        }

        /// <summary>
        /// Gates run in order: an open escape confirm dialog blocks everything, then the time gate,
        /// then an explicit roll request, then a screen click. An override replaces the whole
        /// chain.
        /// </summary>
        protected virtual bool IsPlayerDiceRollInputPressed()
        {
            if (_escapeButtonUI != null &&
                _escapeButtonUI.IsConfirmOpen)
            {
                return false;
            }

            if (Time.unscaledTime < _playerDiceRollInputEnabledAt)
            {
                return false;
            }

            if (_playerDiceRollRequested)
            {
                return true;
            }

            // A left click counts only when screen click rolling is enabled and the pointer is not
            // over UI, so pressing a UI button does not also roll.
            return _allowScreenClickToRoll &&
                Input.GetMouseButtonDown(0) &&
                !IsPointerOverUI();
        }

        private static bool IsPointerOverUI()
        {
            // With no EventSystem the pointer counts as off UI, so screen clicks still roll.
            return EventSystem.current != null &&
                EventSystem.current.IsPointerOverGameObject();
        }

        private static BattleDiceRollResult CreateCancelledDiceRoll()
        {
            // Zero dice values mark the roll as cancelled.
            return new BattleDiceRollResult(Array.Empty<int>());
        }

        private BattleDiceRollResult CreateTemporaryDiceRoll(int diceCount)
        {
            // One value per die, drawn from _diceRandom in order.
            var results = new List<int>(diceCount);

            for (int index = 0; index < diceCount; index++)
            {
                // The side count is floored at 2, so a _diceSides of 0 or 1 still passes bounds 1
                // and 3.
                results.Add(_diceRandom.Range(
                    1,
                    Mathf.Max(2, _diceSides) + 1));
            }

            return new BattleDiceRollResult(results);
        }

        private void ShowSkillSlots(BattleUnit actor)
        {
            if (_skillSlotDisplayManager == null || actor == null)
            {
                return;
            }

            List<SkillData> currentSkills =
                CreateOwnedSkillList(actor);

            // Uses the same 1 to MaxBattleDiceCount clamp as the dice count in RollDiceTask, so
            // the unlocked slot count equals the number of dice rolled.
            int unlockCount =
                Mathf.Clamp(
                    actor.Character.DiceCount,
                    1,
                    MaxBattleDiceCount);

            _skillSlotDisplayManager.ShowSkills(
                currentSkills,
                unlockCount);
        }

        /// <summary>
        /// Returns one entry per SkillIDs slot so indices match dice totals. Turn overrides take
        /// priority, and blank or unknown IDs stay as null placeholders rather than being removed.
        /// The skills are the unit's battle skills unless <paramref name="skillIDs"/> names others.
        /// </summary>
        private List<SkillData> CreateOwnedSkillList(BattleUnit actor, IReadOnlyList<string> skillIDs = null)
        {
            var result = new List<SkillData>();

            if (actor == null)
            {
                return result;
            }

            skillIDs ??=
                actor.Character.Data.SkillIDs;

            for (
                int skillIndex = 0;
                skillIndex < skillIDs.Count;
                skillIndex++)
            {
                // The override is checked before the slot's own ID, so it fills the slot even when
                // that ID is blank.
                if (TryGetTurnSkillOverride(
                        actor,
                        skillIndex,
                        out SkillData overrideSkill))
                {
                    result.Add(overrideSkill);
                    continue;
                }

                string skillID = skillIDs[skillIndex];

                // Example: SkillIDs "A", " ", "B" with no overrides give A, null, B, so B still
                // sits at index 2, which is dice total 3.
                if (string.IsNullOrWhiteSpace(skillID) ||
                    !_skillDatabase.TryGetData(
                        skillID.Trim(),
                        out SkillData skill))
                {
                    result.Add(null);
                    continue;
                }

                result.Add(skill);
            }

            return result;
        }

        /// <summary>
        /// Only a living actor whose used skill is exactly the Miss skill, by ordinal comparison,
        /// tries the equipment; whether it fires is decided by TryActivateMissKakushi.
        /// </summary>
        private void TryActivateMissKakushiEquipment(
            BattleUnit actor,
            SkillData usedSkill)
        {
            if (actor == null ||
                actor.IsDead ||
                usedSkill == null ||
                !string.Equals(
                    usedSkill.ID,
                    MissSkillID,
                    StringComparison.Ordinal))
            {
                return;
            }

            actor.SkillCharacter
                .TryActivateMissKakushi();
        }

        /// <summary>
        /// Returns rolledSkill unchanged unless it is the Miss skill, the actor has an activatable
        /// Shoukan trait and at least one Damage-category skill resolves from its SkillIDs.
        /// </summary>
        private SkillData TryReplaceMissWithShoukanSkill(
            BattleUnit actor,
            SkillData rolledSkill)
        {
            if (actor == null ||
                rolledSkill == null ||
                !string.Equals(
                    rolledSkill.ID,
                    MissSkillID,
                    StringComparison.Ordinal) ||
                !actor.SkillCharacter
                    .TryGetActivatableTraitData(
                        Game.Character.CharacterTraitType.Shoukan,
                        out Game.Character.CharacterTraitData traitData))
            {
                return rolledSkill;
            }

            List<SkillData> attackSkills =
                GetEquippedAttackSkills(actor);

            if (attackSkills.Count <= 0)
            {
                return rolledSkill;
            }

            // Without _traitRandom the first attack skill in SkillIDs order is always picked.
            int selectedIndex = _traitRandom == null
                ? 0
                : _traitRandom.Range(0, attackSkills.Count);

            SkillData selectedAttackSkill =
                attackSkills[selectedIndex];

            // The activation is recorded with value 0 and the chosen skill's ID.
            actor.SkillCharacter
                .RegisterTraitActivation(
                    traitData,
                    0,
                    selectedAttackSkill.ID);

            return selectedAttackSkill;
        }

        /// <summary>
        /// Caller-chosen counterpart of TryReplaceMissWithShoukanSkill: the supplied skill must be
        /// Damage category and listed in the actor's SkillIDs. It only registers the activation and
        /// returns whether it did.
        /// </summary>
        private bool TryRegisterSuppliedShoukanSkill(
            BattleUnit actor,
            SkillData rolledSkill,
            SkillData suppliedSkill)
        {
            if (actor == null ||
                rolledSkill == null ||
                suppliedSkill == null ||
                !string.Equals(
                    rolledSkill.ID,
                    MissSkillID,
                    StringComparison.Ordinal) ||
                suppliedSkill.SkillCategory !=
                    SkillCategory.Damage ||
                !IsEquippedSkill(actor, suppliedSkill.ID) ||
                !actor.SkillCharacter
                    .TryGetActivatableTraitData(
                        Game.Character.CharacterTraitType.Shoukan,
                        out Game.Character.CharacterTraitData traitData))
            {
                return false;
            }

            actor.SkillCharacter.RegisterTraitActivation(
                traitData,
                0,
                suppliedSkill.ID);
            return true;
        }

        /// <summary>
        /// Keeps SkillIDs order and duplicates, so a skill listed in two slots appears twice in the
        /// list used for the Shoukan pick; blank and unknown IDs are skipped.
        /// </summary>
        private List<SkillData> GetEquippedAttackSkills(
            BattleUnit actor)
        {
            var skills = new List<SkillData>();

            if (actor == null)
            {
                return skills;
            }

            IReadOnlyList<string> skillIDs =
                actor.Character.Data.SkillIDs;

            for (
                int index = 0;
                index < skillIDs.Count;
                index++)
            {
                string skillID = skillIDs[index];

                if (string.IsNullOrWhiteSpace(skillID) ||
                    !_skillDatabase.TryGetData(
                        skillID.Trim(),
                        out SkillData skill))
                {
                    continue;
                }

                if (skill.SkillCategory ==
                    SkillCategory.Damage)
                {
                    skills.Add(skill);
                }
            }

            return skills;
        }

        /// <summary>
        /// Both sides are trimmed and compared ordinally; a null entry trims to null and never
        /// matches, because skillID has already been checked as non-blank.
        /// </summary>
        private bool IsEquippedSkill(
            BattleUnit actor,
            string skillID)
        {
            if (actor == null ||
                string.IsNullOrWhiteSpace(skillID))
            {
                return false;
            }

            IReadOnlyList<string> skillIDs =
                actor.Character.Data.SkillIDs;

            for (
                int index = 0;
                index < skillIDs.Count;
                index++)
            {
                if (string.Equals(
                        skillIDs[index]?.Trim(),
                        skillID.Trim(),
                        StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Starts a turn for actor: overrides from any earlier turn are dropped, and only this
        /// actor's InstanceID can register or read new ones.
        /// </summary>
        private void ResetTurnSkillOverrides(BattleUnit actor)
        {
            _turnSkillOverrides.Clear();
            // A null actor leaves the key empty.
            _turnSkillOverrideActorInstanceID = actor?.InstanceID ?? "";
        }

        /// <summary>
        /// Drops all overrides and the actor key.
        /// </summary>
        private void ClearTurnSkillOverrides()
        {
            _turnSkillOverrides.Clear();
            _turnSkillOverrideActorInstanceID = "";
        }

        /// <summary>
        /// Records a replacement for the slot of the dice total that produced usedSkill, lasting
        /// until the next reset or clear. Example: DicePlusOne used on total 3 makes slot 2 resolve
        /// to the Attack skill, DiceMinusThree makes it the Miss skill, and any other skill records
        /// nothing.
        /// </summary>
        private void RegisterTurnSkillOverride(
            BattleUnit actor,
            int diceTotal,
            SkillData usedSkill)
        {
            // Ignored for any actor other than the one passed to ResetTurnSkillOverrides, and for
            // a non-positive total.
            if (actor == null ||
                usedSkill == null ||
                diceTotal <= 0 ||
                !string.Equals(
                    _turnSkillOverrideActorInstanceID,
                    actor.InstanceID,
                    StringComparison.Ordinal))
            {
                return;
            }

            string replacementSkillID = null;

            if (string.Equals(
                    usedSkill.ID,
                    DicePlusOneSkillID,
                    StringComparison.Ordinal))
            {
                replacementSkillID = AttackSkillID;
            }
            else if (string.Equals(
                    usedSkill.ID,
                    DiceMinusThreeSkillID,
                    StringComparison.Ordinal))
            {
                replacementSkillID = MissSkillID;
            }

            if (string.IsNullOrEmpty(replacementSkillID))
            {
                return;
            }

            int slotIndex = diceTotal - 1;

            if (slotIndex < 0)
            {
                return;
            }

            // Indexer assignment, so a later registration for the same slot replaces the earlier
            // one.
            _turnSkillOverrides[slotIndex] = replacementSkillID;
        }

        /// <summary>
        /// Returns false for another actor, a negative or unset slot, or an ID the database does
        /// not have; unlike SkillIDs entries, the stored ID is looked up without trimming.
        /// </summary>
        private bool TryGetTurnSkillOverride(
            BattleUnit actor,
            int slotIndex,
            out SkillData skill)
        {
            skill = null;

            if (actor == null ||
                slotIndex < 0 ||
                !string.Equals(
                    _turnSkillOverrideActorInstanceID,
                    actor.InstanceID,
                    StringComparison.Ordinal) ||
                !_turnSkillOverrides.TryGetValue(
                    slotIndex,
                    out string skillID) ||
                string.IsNullOrWhiteSpace(skillID))
            {
                return false;
            }

            return _skillDatabase.TryGetData(skillID, out skill);
        }

        /// <summary>
        /// Resolves a dice total to a skill: turn override first, then SkillIDs[total - 1], then
        /// _fallbackSkillID. Example: total 7 with six SkillIDs falls through to the fallback, as
        /// does a blank or unknown ID in range.
        /// </summary>
        private SkillData GetNormalSkillForDiceTotal(
            BattleUnit actor,
            int diceTotal)
        {
            if (actor == null)
            {
                // Throws instead of returning an empty result, unlike the other skill helpers
                // here.
                throw new ArgumentNullException(nameof(actor));
            }

            int slotIndex = diceTotal - 1;

            if (TryGetTurnSkillOverride(
                    actor,
                    slotIndex,
                    out SkillData overrideSkill))
            {
                return overrideSkill;
            }
            IReadOnlyList<string> skillIDs =
                actor.Character.Data.SkillIDs;

            if (slotIndex >= 0 &&
                slotIndex < skillIDs.Count)
            {
                string skillID = skillIDs[slotIndex];

                if (!string.IsNullOrWhiteSpace(skillID) &&
                    _skillDatabase.TryGetData(
                        skillID.Trim(),
                        out SkillData selectedSkill))
                {
                    return selectedSkill;
                }
            }

            return _skillDatabase.GetRequiredData(
                _fallbackSkillID);
        }

        /// <summary>
        /// Unlike CanUseSpecialSkill this throws on a blank ID and does not check for a null actor.
        /// </summary>
        private SkillData GetSpecialSkill(BattleUnit actor)
        {
            string specialSkillID =
                actor.Character.CharacterData.SpecialSkillID;

            if (string.IsNullOrWhiteSpace(specialSkillID))
            {
                throw new InvalidOperationException(
                    "SpecialSkillID is empty. " +
                    $"CharacterID: {actor.Character.CharacterID}");
            }

            return _skillDatabase.GetRequiredData(
                specialSkillID);
        }

        /// <summary>
        /// Uses the character's own cost when positive, otherwise the scene-wide cost floored at 1;
        /// the actor's reduction is then subtracted and the result floored at 1. Example: cost 5
        /// with reduction 2 gives 3, and with reduction 7 gives 1. A null actor gets the floored
        /// scene cost without reduction.
        /// </summary>
        private int GetSpecialSkillDiceCost(BattleUnit actor)
        {
            if (actor != null)
            {
                int characterCost =
                    actor.Character.CharacterData.SpecialSkillDiceCost;

                if (characterCost > 0)
                {
                    return Mathf.Max(
                        1,
                        characterCost -
                            actor.SkillCharacter
                                .GetSpecialSkillCostReduction());
                }
            }

            int fallbackCost = Mathf.Max(
                1,
                _specialSkillDiceCost);

            if (actor != null)
            {
                return Mathf.Max(
                    1,
                    fallbackCost -
                        actor.SkillCharacter
                            .GetSpecialSkillCostReduction());
            }

            return fallbackCost;
        }

        private bool CanUseSpecialSkill(BattleUnit actor)
        {
            if (actor == null || actor.IsDead)
            {
                return false;
            }

            string specialSkillID =
                actor.Character.CharacterData.SpecialSkillID;

            if (string.IsNullOrWhiteSpace(specialSkillID) ||
                !_skillDatabase.TryGetData(
                    specialSkillID,
                    out _))
            {
                return false;
            }

            // Dice come from the team's shared pool, so affordability is checked per team rather
            // than per unit.
            return _session.CanConsumeAccumulatedDice(
                actor.Team,
                GetSpecialSkillDiceCost(actor));
        }

        private bool TryConsumeSpecialSkillDice(BattleUnit actor)
        {
            // Runs the full check again before consuming, so a failed check consumes nothing.
            if (!CanUseSpecialSkill(actor))
            {
                return false;
            }

            return _session.TryConsumeAccumulatedDice(
                actor.Team,
                GetSpecialSkillDiceCost(actor));
        }

        private bool ShouldEnemyUseSpecialSkillImmediately(
            BattleUnit actor)
        {
            // Applies only when no command provider is set, to enemy units, with the automatic
            // setting on and the skill usable.
            return _commandProvider == null &&
                actor != null &&
                actor.Team == BattleTeam.Enemy &&
                _enemyUsesSpecialSkillAutomatically &&
                CanUseSpecialSkill(actor);
        }

        private void ShowSpecialSkillButtonDuringDiceRotation(
            BattleUnit actor)
        {
            // Enemies and a null actor get the button hidden rather than shown as unusable.
            if (actor == null ||
                actor.Team != BattleTeam.Player)
            {
                _specialSkillButtonUI?.Hide();
                return;
            }

            ShowSpecialSkillButton(
                actor,
                CanUseSpecialSkill(actor));
        }

        private void ShowSpecialSkillButton(
            BattleUnit actor,
            bool canUse)
        {
            if (_specialSkillButtonUI == null)
            {
                return;
            }

            // The label is the special skill's ID, or fixed text when the ID is blank, followed by
            // two spaces and the dice cost.
            string specialSkillID = actor.Character.CharacterData.SpecialSkillID;
            int diceCost = GetSpecialSkillDiceCost(actor);
            string label = string.IsNullOrWhiteSpace(specialSkillID)
                ? $"必殺技  {diceCost}"
                : $"{specialSkillID}  {diceCost}";

            // canUse is passed through, so an unaffordable skill still shows its button.
            _specialSkillButtonUI.Show(actor.Character.Prefab.transform, label, canUse);
        }

        /// <summary>
        /// Snapshot of each unit's alive state at call time; Dictionary.Add throws if AllUnits
        /// lists the same unit twice.
        /// </summary>
        private Dictionary<BattleUnit, bool> CaptureAliveStates()
        {
            var states = new Dictionary<BattleUnit, bool>();

            for (
                int unitIndex = 0;
                unitIndex < _session.AllUnits.Count;
                unitIndex++)
            {
                BattleUnit unit = _session.AllUnits[unitIndex];
                states.Add(unit, !unit.IsDead);
            }

            return states;
        }

        private void ShowSkillResultPointFXs(
            SkillExecutionResult result,
            bool isSpecialSkill)
        {
            if (result == null ||
                Game.CardGame.FX.PointFX.PointFXManager.Instance == null)
            {
                return;
            }

            for (
                int index = 0;
                index < result.EffectResults.Count;
                index++)
            {
                SkillEffectResult effectResult = result.EffectResults[index];

                // Only successful effects with a positive value and a target get a number.
                if (!effectResult.IsSuccess ||
                    effectResult.Value <= 0 ||
                    effectResult.Target == null)
                {
                    continue;
                }

                switch (effectResult.EffectType)
                {
                    // Damage uses the Critical style for special skills and Normal otherwise; Heal
                    // and Revive share the Heal style, and other effect types show nothing.
                    case SkillEffectType.Damage:
                        SpawnPointFX(
                            effectResult.Target,
                            isSpecialSkill
                                ? Game.CardGame.FX.PointFX.PointType.Critical
                                : Game.CardGame.FX.PointFX.PointType.Normal,
                            effectResult.Value);
                        break;

                    case SkillEffectType.Heal:
                    case SkillEffectType.Revive:
                        SpawnPointFX(
                            effectResult.Target,
                            Game.CardGame.FX.PointFX.PointType.Heal,
                            effectResult.Value);
                        break;
                }
            }
        }

        private void SpawnPointFX(
            SkillBattleCharacter target,
            Game.CardGame.FX.PointFX.PointType pointType,
            int value)
        {
            if (target == null ||
                Game.CardGame.FX.PointFX.PointFXManager.Instance == null)
            {
                return;
            }

            // Resolved through the session by InstanceID; a character with no unit is skipped.
            BattleUnit unit = _session.FindUnit(target.InstanceID);

            if (unit == null)
            {
                return;
            }

            // Falls back to the placement's CharacterRoot when the unit has no prefab.
            Vector3 spawnPosition = unit.Character.Prefab != null
                ? unit.Character.Prefab.transform.position
                : GetPlacement(unit).CharacterRoot.position;

            Game.CardGame.FX.PointFX.PointFXManager.Instance.Spawn(
                pointType,
                value,
                spawnPosition);
        }

        /// <summary>
        /// True as soon as one successful ModifyDice effect is found; null or empty results give
        /// false.
        /// </summary>
        private static bool HasModifyDiceEffect(SkillExecutionResult result)
        {
            if (result == null)
            {
                return false;
            }

            for (
                int effectIndex = 0;
                effectIndex < result.EffectResults.Count;
                effectIndex++)
            {
                SkillEffectResult effectResult =
                    result.EffectResults[effectIndex];

                if (effectResult.EffectType ==
                        SkillEffectType.ModifyDice &&
                    effectResult.IsSuccess)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes one log line per effect in result order; unlike the point FX, IsSuccess is
        /// checked only for status ailments, and a null target gives an empty name.
        /// </summary>
        private void ShowSkillResultLogs(
            SkillExecutionResult result)
        {
            for (
                int index = 0;
                index < result.EffectResults.Count;
                index++)
            {
                SkillEffectResult effectResult =
                    result.EffectResults[index];

                string targetName = effectResult.Target?.Name ?? "";

                switch (effectResult.EffectType)
                {
                    case SkillEffectType.None:
                        break;

                    case SkillEffectType.Damage:
                        AddBattleLog(
                            $"{targetName} に {effectResult.Value} ダメージ！",
                            BattleLogUI.BattleLogType.Damage);
                        break;

                    case SkillEffectType.Heal:
                        AddBattleLog(
                            $"{targetName} のHPが {effectResult.Value} 回復！",
                            BattleLogUI.BattleLogType.Heal);
                        break;

                    case SkillEffectType.Revive:
                        AddBattleLog(
                            $"{targetName} は復活した！",
                            BattleLogUI.BattleLogType.Heal);
                        break;

                    case SkillEffectType.ModifyDice:
                        AddBattleLog(
                            $"{targetName} のダイス数が変化した。",
                            BattleLogUI.BattleLogType.System);
                        break;

                    case SkillEffectType.Charge:
                        AddBattleLog(
                            $"{targetName} は力をためた。",
                            BattleLogUI.BattleLogType.System);
                        break;

                    case SkillEffectType.StatusAilment:
                        if (effectResult.IsSuccess)
                        {
                            // Ailment result types other than Applied and RecoveredByDamage log
                            // nothing.
                            switch (effectResult.AilmentResultType)
                            {
                                case StatusAilmentResultType.Applied:
                                    AddBattleLog(
                                        Game.Battle.StatusAilment
                                            .StatusAilmentText.CreateAppliedLog(
                                                targetName,
                                                effectResult.AilmentType),
                                        BattleLogUI.BattleLogType.System);
                                    break;

                                case StatusAilmentResultType.RecoveredByDamage:
                                    AddBattleLog(
                                        $"{targetName} は攻撃を受けて目を覚ました！",
                                        BattleLogUI.BattleLogType.System);
                                    break;
                            }
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Runs the trait checks in a fixed order after a skill resolves; each check tests its own
        /// trigger, and the two chain traits draw from _diceRandom.
        /// </summary>
        private void TryActivateSkillUseTraits(
            BattleUnit actor,
            SkillData skill,
            SkillExecutionResult result)
        {
            if (actor == null ||
                skill == null ||
                result == null ||
                _session == null)
            {
                return;
            }

            TryActivateChainSkill(
                actor,
                skill,
                CharacterTraitType.ChainFire);
            TryActivateChainSkill(
                actor,
                skill,
                CharacterTraitType.ChainAqua);
            TryActivateKunoichiDamashii(actor, result);
            TryActivateKyuketsu(actor, result);
            TryActivateTousouHonnou(actor, result);
            TryActivateYatsugashiraRengeki(actor, result);
            TryActivateSeikouNoHane(actor, result);
        }

        /// <summary>
        /// Only the actor's own damage to the other team counts. The first such target is the one
        /// passed on. Update runs on every skill, including with false
        /// and "" when nothing hit.
        /// </summary>
        private void TryActivateYatsugashiraRengeki(
            BattleUnit actor,
            SkillExecutionResult result)
        {
            bool damagedOpponent = false;
            string firstTargetInstanceID = "";
            for (
                int effectIndex = 0;
                effectIndex < result.EffectResults.Count;
                effectIndex++)
            {
                SkillEffectResult effect =
                    result.EffectResults[effectIndex];

                // ReferenceEquals ties the damage to this actor's own SkillCharacter instance, so
                // damage another user dealt in the same result does not count.
                if (effect.EffectType == SkillEffectType.Damage &&
                    ReferenceEquals(effect.User, actor.SkillCharacter) &&
                    effect.Target != null &&
                    effect.Target.Team != actor.SkillCharacter.Team)
                {
                    damagedOpponent = true;
                    if (string.IsNullOrEmpty(firstTargetInstanceID))
                    {
                        firstTargetInstanceID = effect.Target.InstanceID;
                    }
                }
            }

            actor.SkillCharacter.UpdateYatsugashiraRengeki(
                damagedOpponent,
                firstTargetInstanceID);
        }

        private void TryActivateKyuketsu(
            BattleUnit actor,
            SkillExecutionResult result)
        {
            if (actor == null || actor.IsDead || result == null)
            {
                return;
            }

            // Summed in long and clamped to int.MaxValue before the call, so many large hits
            // cannot wrap to a negative total.
            long totalDamage = 0;

            for (
                int effectIndex = 0;
                effectIndex < result.EffectResults.Count;
                effectIndex++)
            {
                SkillEffectResult effect =
                    result.EffectResults[effectIndex];

                // Uses AppliedValue, not Value, and skips non-positive hits. Example: hits
                // applying 40, 0 and 25 to opponents pass 65; a total of 0 is still passed on.
                if (effect.EffectType != SkillEffectType.Damage ||
                    !ReferenceEquals(effect.User, actor.SkillCharacter) ||
                    effect.Target == null ||
                    effect.Target.Team == actor.SkillCharacter.Team ||
                    effect.AppliedValue <= 0)
                {
                    continue;
                }

                totalDamage += effect.AppliedValue;
            }

            int clampedDamage =
                totalDamage > int.MaxValue
                    ? int.MaxValue
                    : (int)totalDamage;

            actor.SkillCharacter.TryActivateKyuketsu(clampedDamage);
        }

        private void TryActivateTousouHonnou(
            BattleUnit actor,
            SkillExecutionResult result)
        {
            if (actor == null || actor.IsDead || result == null)
            {
                return;
            }

            for (
                int effectIndex = 0;
                effectIndex < result.EffectResults.Count;
                effectIndex++)
            {
                // Any Damage effect counts, whoever dealt or took it and whether or not it
                // succeeded; the trait is tried at most once per call.
                if (result.EffectResults[effectIndex].EffectType ==
                    SkillEffectType.Damage)
                {
                    actor.SkillCharacter
                        .TryActivateTousouHonnou();
                    return;
                }
            }
        }

        private void TryActivateKunoichiDamashii(
            BattleUnit attacker,
            SkillExecutionResult result)
        {
            // As in TousouHonnou, any Damage effect in the result triggers this, regardless of
            // success, user or target.
            bool anyDamageDealt = false;

            for (
                int effectIndex = 0;
                effectIndex < result.EffectResults.Count;
                effectIndex++)
            {
                if (result.EffectResults[effectIndex].EffectType !=
                    SkillEffectType.Damage)
                {
                    continue;
                }

                anyDamageDealt = true;
                break;
            }

            if (!anyDamageDealt)
            {
                return;
            }

            // Allies are the whole unit list of the attacker's team.
            IReadOnlyList<BattleUnit> allies =
                attacker.Team == BattleTeam.Player
                    ? _session.PlayerUnits
                    : _session.EnemyUnits;

            for (
                int allyIndex = 0;
                allyIndex < allies.Count;
                allyIndex++)
            {
                BattleUnit ally = allies[allyIndex];

                if (ally == null ||
                    ally.IsDead ||
                    !ally.SkillCharacter
                        .TryGetActivatableTraitData(
                            Game.Character.CharacterTraitType.KunoichiDamashii,
                            out Game.Character.CharacterTraitData traitData) ||
                    traitData.AllyAttackBonusPercent <= 0 ||
                    traitData.AllyAttackMaxBonusPercent <= 0)
                {
                    continue;
                }

                // The bonus is added through Stats with the trait's cap; a result of 0 or less
                // means nothing was added, and no activation is recorded.
                int appliedPercent =
                    ally.SkillCharacter.Stats
                        .AddBattleAttackBonusPercent(
                            traitData.AllyAttackBonusPercent,
                            traitData.AllyAttackMaxBonusPercent);

                if (appliedPercent <= 0)
                {
                    continue;
                }

                // Records the ally's running total bonus percent after the increase, not the
                // amount just added, together with the attacker's InstanceID.
                ally.SkillCharacter.RegisterTraitActivation(
                    traitData,
                    ally.SkillCharacter.Stats.BattleAttackBonusPercent,
                    attacker.InstanceID);
            }
        }

        /// <summary>
        /// Fires when the used skill's SlotName contains the trait's trigger text, ignoring case,
        /// and gives extra dice to one random living ally below MaxBattleDiceCount.
        /// </summary>
        private void TryActivateChainSkill(
            BattleUnit actor,
            SkillData skill,
            CharacterTraitType traitType)
        {
            // Also returns when AllyDiceBonus is not positive or either text is blank.
            if (!actor.SkillCharacter.TryGetActivatableTraitData(
                    traitType,
                    out CharacterTraitData traitData) ||
                traitData.AllyDiceBonus <= 0 ||
                string.IsNullOrWhiteSpace(
                    traitData.TriggerSkillNameContains) ||
                string.IsNullOrWhiteSpace(skill.SlotName) ||
                skill.SlotName.IndexOf(
                    traitData.TriggerSkillNameContains,
                    StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            IReadOnlyList<BattleUnit> allies = actor.Team == BattleTeam.Player
                ? _session.PlayerUnits
                : _session.EnemyUnits;
            var candidates = new List<BattleUnit>();

            for (int index = 0; index < allies.Count; index++)
            {
                BattleUnit ally = allies[index];
                // Allies already at MaxBattleDiceCount are excluded before drawing.
                if (ally != null &&
                    !ally.IsDead &&
                    ally.SkillCharacter.Stats.DiceCount < MaxBattleDiceCount)
                {
                    candidates.Add(ally);
                }
            }

            // Draws without replacement until one ally actually gains dice, then stops, so at most
            // one ally benefits per call; without _diceRandom candidates are tried in list order.
            while (candidates.Count > 0)
            {
                int randomIndex = _diceRandom == null
                    ? 0
                    : _diceRandom.Range(0, candidates.Count);
                BattleUnit selected = candidates[randomIndex];
                candidates.RemoveAt(randomIndex);

                int previousDiceCount =
                    selected.SkillCharacter.Stats.DiceCount;
                int remainingCapacity = Mathf.Max(
                    0,
                    MaxBattleDiceCount - previousDiceCount);
                // Example: with MaxBattleDiceCount 6, an AllyDiceBonus of 2 on an ally at 5 dice
                // adds 1.
                int appliedBonus =
                    Mathf.Min(traitData.AllyDiceBonus, remainingCapacity);
                if (appliedBonus <= 0)
                {
                    continue;
                }

                selected.SkillCharacter.Stats.AddDiceModifier(appliedBonus);
                // The gain is measured from DiceCount after the modifier rather than assumed, and
                // that measured gain is what gets recorded.
                int diceGain =
                    selected.SkillCharacter.Stats.DiceCount -
                    previousDiceCount;
                if (diceGain <= 0)
                {
                    continue;
                }

                actor.SkillCharacter.RegisterTraitActivation(
                    traitData,
                    diceGain,
                    selected.InstanceID);
                break;
            }
        }
    }
}
