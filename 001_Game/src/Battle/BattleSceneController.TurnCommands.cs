/*
 * Runs the turn-level steps of the battle scene: status ailments at the start of a turn, building
 * the acting unit's command, choosing and showing targets, and the opening presentation before the
 * first turn. Most methods are coroutines that return their result through a completed callback
 * rather than a value, so callers must capture it in a closure. CreateCommandTask either takes a
 * command from _commandProvider, checked and applied by ValidateAndConsumeSuppliedCommand, or
 * builds one locally from the dice total, the _specialSkillRequested flag and the target selection
 * tasks. Session lookups go through _session, and target markers go through
 * _targetSelectionManager when one is assigned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Game.App;
using Game.Battle.UI;
using Game.Battle.UI.BattleLogUI;
using Game.Battle.UI.TargetSelection;
using Game.Character;
using SimpleGameFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Game.Battle
{
    public partial class BattleSceneController : MonoBehaviour
    {
        /// <summary>
        /// Coroutine for the start of an actor's turn. The result holds the ailment states left
        /// after expiry and a flag that is true when the actor must skip its action (paralysis,
        /// sleep) or has died from poison.
        /// </summary>
        IEnumerator ProcessStatusAilmentsAtTurnStartTask(
            BattleUnit actor,
            Action<StatusAilmentTurnProcessResult> completed)
        {
            // Because this is an iterator, these argument checks throw on the first MoveNext, not
            // when the method is called.
            if (actor == null)
            {
                throw new ArgumentNullException(nameof(actor));
            }

            if (completed == null)
            {
                throw new ArgumentNullException(nameof(completed));
            }

            // Expired ailments are removed first, so the states read below only include ailments
            // still active this turn. Each recovered ailment gets its own log line.
            List<StatusAilment.StatusAilmentState> expiredStates = actor.StatusAilments.RemoveExpired();

            for (int i = 0; i < expiredStates.Count; i++)
            {
                AddBattleLog(
                    StatusAilment.StatusAilmentText.CreateRecoveredLog(
                        actor.Name,
                        expiredStates[i].Type),
                    BattleLogType.System);
            }

            // A single click wait covers all recovery logs, and it only happens when something
            // expired.
            if (expiredStates.Count > 0)
            {
                yield return WaitForWorldClickTask();
            }

            IReadOnlyList<StatusAilment.StatusAilmentState> turnStartStates =
                actor.StatusAilments.GetStates();

            bool shouldSkipAction = false;
            StatusAilment.StatusAilmentState poisonState =
                FindStatusAilmentState(
                    turnStartStates,
                    StatusAilment.StatusAilmentType.Poison);

            // Poison is checked first and SuperPoison only when there is no Poison state, so an
            // actor takes at most one poison tick per turn.
            poisonState ??= FindStatusAilmentState(
                turnStartStates,
                StatusAilment.StatusAilmentType.SuperPoison);

            if (poisonState != null)
            {
                yield return PlayStatusAilmentEffectTask(
                    actor,
                    poisonState.Type);
                // Alive states are captured before the damage so HandleNewDeaths can compare them
                // afterwards and find the units this tick killed.
                IReadOnlyDictionary<BattleUnit, bool> poisonAliveStates =
                    CaptureAliveStates();
                float poisonDamageRate = GetPoisonDamageRate(poisonState.Type);
                // Damage is HpMax times the rate, rounded, with a minimum of 1. For example, HpMax
                // 120 at a rate of 0.05 gives 6; HpMax 8 at the same rate gives RoundToInt(0.4) =
                // 0, which is raised to 1.
                int poisonDamage = Mathf.Max(
                    1,
                    Mathf.RoundToInt(
                        actor.SkillCharacter.Stats.HpMax * poisonDamageRate));
                // The logged number is the value returned by TakeDamage, not the requested
                // poisonDamage.
                int actualPoisonDamage =
                    actor.SkillCharacter.TakeDamage(poisonDamage);

                AddBattleLog(
                    $"{actor.Name} は {StatusAilment.StatusAilmentText.GetDisplayName(poisonState.Type)}で {actualPoisonDamage} ダメージ！",
                    BattleLogType.Damage);

                // Equipment and trait reactions plus UI refreshes run before the click wait, so
                // their banners appear together with the damage log.
                TryActivateLastTrumpEquipment(actor);
                ShowPendingTraitActivations();
                RefreshAccumulatedDiceTexts();
                _partyHpStatusColorUIController?.RefreshColor();

                yield return WaitForActivationBannersTask();
                yield return WaitForWorldClickTask();

                // The death is credited to the unit that applied the poison when its
                // SourceInstanceID still resolves in the session; otherwise the actor itself is
                // passed.
                BattleUnit poisonAttacker =
                    _session.FindUnit(poisonState.SourceInstanceID);
                HandleNewDeaths(poisonAttacker ?? actor, poisonAliveStates);
                // Trait activations that are still pending after death handling are shown here,
                // and their banners are awaited before continuing.
                ShowPendingTraitActivations();
                yield return WaitForActivationBannersTask();

                // A poison death ends the coroutine early with the skip flag set and every ailment
                // cleared, so paralysis, sleep and confusion are not processed.
                if (actor.IsDead)
                {
                    actor.StatusAilments.Clear();
                    completed(new StatusAilmentTurnProcessResult(
                        turnStartStates,
                        true));
                    yield break;
                }
            }

            // Paralysis and sleep each set the skip flag independently. When both are present,
            // both are logged and played, with two click waits.
            if (FindStatusAilmentState(
                    turnStartStates,
                    StatusAilment.StatusAilmentType.Paralysis)
                != null)
            {
                AddBattleLog(
                    actor.Name + " は麻痺して動けない！",
                    BattleLogType.System);

                yield return PlayStatusAilmentEffectTask(
                    actor,
                    StatusAilment.StatusAilmentType.Paralysis);

                shouldSkipAction = true;
                yield return WaitForWorldClickTask();
            }

            if (FindStatusAilmentState(
                    turnStartStates,
                    StatusAilment.StatusAilmentType.Sleep)
                != null)
            {
                AddBattleLog(
                    actor.Name + " は眠っている……。",
                    BattleLogType.System);

                yield return PlayStatusAilmentEffectTask(
                    actor,
                    StatusAilment.StatusAilmentType.Sleep);

                shouldSkipAction = true;
                yield return WaitForWorldClickTask();
            }

            // Confusion is only shown and logged here; it does not set the skip flag. Its effect
            // plays before its log line, the reverse of paralysis and sleep.
            if (FindStatusAilmentState(
                    turnStartStates,
                    StatusAilment.StatusAilmentType.Confusion)
                != null)
            {
                yield return PlayStatusAilmentEffectTask(
                    actor,
                    StatusAilment.StatusAilmentType.Confusion);

                AddBattleLog(
                    actor.Name + " は混乱している！",
                    BattleLogType.System);

                yield return WaitForWorldClickTask();
            }

            // The extra pause only happens on a skipped turn, and only when
            // _afterActionWaitSeconds is positive.
            if (shouldSkipAction && _afterActionWaitSeconds > 0f)
            {
                yield return new WaitForSeconds(_afterActionWaitSeconds);
            }

            completed(new StatusAilmentTurnProcessResult(
                turnStartStates,
                shouldSkipAction));
        }

        /// <summary>
        /// The base version raises StatusAilmentEffectRequested and finishes in the same step
        /// without waiting. Overrides may yield for as long as their animation needs.
        /// </summary>
        protected virtual IEnumerator PlayStatusAilmentEffectTask(
            BattleUnit target,
            StatusAilment.StatusAilmentType statusAilmentType)
        {
            StatusAilmentEffectRequested?.Invoke(target, statusAilmentType);
            yield break;
        }

        /// <summary>
        /// Maps Poison and SuperPoison to their rate constants. Any other type throws, so this must
        /// only be called with a state found by the poison lookups.
        /// </summary>
        static float GetPoisonDamageRate(StatusAilment.StatusAilmentType type)
        {
            switch (type)
            {
                case StatusAilment.StatusAilmentType.Poison:
                    return PoisonDamageRate;
                case StatusAilment.StatusAilmentType.SuperPoison:
                    return SuperPoisonDamageRate;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(type),
                        type,
                        "The specified status ailment is not poison.");
            }
        }

        /// <summary>
        /// Linear search that returns the first non-null state of the given type. It returns null
        /// for a null list or when there is no match.
        /// </summary>
        static StatusAilment.StatusAilmentState FindStatusAilmentState(
            IReadOnlyList<StatusAilment.StatusAilmentState> states,
            StatusAilment.StatusAilmentType type)
        {
            if (states == null)
            {
                return null;
            }

            for (int i = 0; i < states.Count; i++)
            {
                if (states[i] != null &&
                    states[i].Type == type)
                {
                    return states[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the actor's command for this turn. The request carries the turn count, the dice
        /// roll, both teams' accumulated dice and the special skill dice cost, and it is offered to
        /// _commandProvider before any local choice is made.
        /// </summary>
        IEnumerator CreateCommandTask(
            BattleUnit actor,
            BattleDiceRollResult diceRoll,
            Action<BattleCommand> completed)
        {
            var request = new BattleCommandRequest(
                _session.TurnCount,
                actor,
                diceRoll,
                _session.PlayerAccumulatedDice,
                _session.EnemyAccumulatedDice,
                GetSpecialSkillDiceCost(actor));

            // A supplied command is validated, which consumes special dice as a side effect, and
            // only its target markers are replayed. All local skill and target selection is
            // skipped.
            if (_commandProvider != null &&
                _commandProvider.TryGetCommand(request, out BattleCommand suppliedCommand))
            {
                BattleCommand validatedCommand =
                    ValidateAndConsumeSuppliedCommand(actor, diceRoll, suppliedCommand);
                Skill.SkillData providedSkill =
                    _skillDatabase.GetRequiredData(validatedCommand.SkillID);
                yield return PlaySuppliedCommandTargetPresentationTask(
                    actor,
                    providedSkill,
                    validatedCommand.SelectedTargetInstanceID,
                    validatedCommand.ForceAllEnemyTargets);
                completed(validatedCommand);
                yield break;
            }

            // This only runs when a provider exists but supplied nothing. An enemy with automatic
            // specials enabled that can afford its special sets the shared _specialSkillRequested
            // flag. This method never clears that flag.
            if (_commandProvider != null &&
                actor.Team == BattleTeam.Enemy &&
                _enemyUsesSpecialSkillAutomatically &&
                CanUseSpecialSkill(actor))
            {
                _specialSkillRequested = true;
            }

            // The special skill is used only when it was requested and its dice are actually
            // consumed. If consumption fails, the actor falls back to the normal skill for its
            // dice total.
            bool useSpecial = _specialSkillRequested &&
                              TryConsumeSpecialSkillDice(actor);

            Skill.SkillData skill = useSpecial
                ? GetSpecialSkill(actor)
                : GetNormalSkillForDiceTotal(actor, diceRoll.Total);
            // Only the normal skill can be swapped by TryReplaceMissWithShoukanSkill; a special
            // skill is never replaced.
            if (!useSpecial)
            {
                skill = TryReplaceMissWithShoukanSkill(actor, skill);
            }
            // The Mittsukubi result is stored in the command and decides the all-enemy
            // presentation. Dice texts are refreshed afterwards because a special may have changed
            // the counts.
            bool forceAllEnemyTargets =
                actor.SkillCharacter.TryActivateMittsukubi(skill);
            RefreshAccumulatedDiceTexts();

            Skill.SkillBattleCharacter selectedTarget = null;
            // Target branches are checked in priority order: forced all enemies, then the
            // confusion override, then single-target selection, then the automatic marker display.
            if (forceAllEnemyTargets)
            {
                yield return PlayAutomaticTargetPresentationTask(
                    actor.SkillCharacter,
                    skill,
                    true);
            }
            else if (UsesConfusionTargetOverride(actor.SkillCharacter, skill))
            {
                yield return SelectConfusionTargetTask(
                    skill,
                    target => selectedTarget = target);
            }
            else if (!forceAllEnemyTargets && RequiresSelectedSingleTarget(skill))
            {
                yield return SelectSingleTargetTask(
                    actor.SkillCharacter,
                    skill,
                    target => selectedTarget = target);
            }
            else
            {
                yield return PlayAutomaticTargetPresentationTask(
                    actor.SkillCharacter,
                    skill);
            }

            // When no selection branch ran, or it found no candidate, the target ID is stored as
            // an empty string.
            completed(new BattleCommand(
                _session.TurnCount,
                actor.InstanceID,
                skill.ID,
                useSpecial,
                selectedTarget?.InstanceID ?? "",
                diceRoll.Total,
                forceAllEnemyTargets));
        }

        /// <summary>
        /// Checks a supplied command against the local rules and throws InvalidOperationException
        /// on any mismatch. It also consumes special dice and registers Shoukan and Mittsukubi
        /// activations, so each command must go through it only once.
        /// </summary>
        BattleCommand ValidateAndConsumeSuppliedCommand(
            BattleUnit actor,
            BattleDiceRollResult diceRoll,
            BattleCommand command)
        {
            if (command == null)
            {
                throw new InvalidOperationException("Supplied BattleCommand is null.");
            }

            // Actor IDs are compared ordinally, so a difference in case alone counts as a
            // mismatch.
            if (!string.Equals(command.ActorInstanceID, actor.InstanceID, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Actor mismatch. Expected: " + actor.InstanceID +
                    ", Actual: " + command.ActorInstanceID);
            }

            Skill.SkillData skill = _skillDatabase.GetRequiredData(command.SkillID);

            // A special skill must be the actor's own special, and the dice for it are consumed
            // here. If there are not enough dice, the method throws.
            if (command.IsSpecialSkill)
            {
                Skill.SkillData expectedSpecialSkill = GetSpecialSkill(actor);

                if (!string.Equals(expectedSpecialSkill.ID, skill.ID, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Invalid special skill. Expected: " + expectedSpecialSkill.ID +
                        ", Actual: " + skill.ID);
                }

                if (!TryConsumeSpecialSkillDice(actor))
                {
                    throw new InvalidOperationException(
                        "Not enough accumulated dice for special skill. Team: " + actor.Team);
                }
            }
            else
            {
                Skill.SkillData expectedNormalSkill =
                    GetNormalSkillForDiceTotal(actor, diceRoll.Total);

                // A normal skill must match the slot for the dice total. Only when the IDs differ
                // is TryRegisterSuppliedShoukanSkill attempted, and it may accept the supplied
                // skill as a replacement.
                if (!string.Equals(expectedNormalSkill.ID, skill.ID, StringComparison.Ordinal) &&
                    !TryRegisterSuppliedShoukanSkill(actor, expectedNormalSkill, skill))
                {
                    throw new InvalidOperationException(
                        "Skill slot mismatch. DiceTotal: " + diceRoll.Total +
                        ", Expected: " + expectedNormalSkill.ID +
                        ", Actual: " + skill.ID);
                }
            }

            bool forceAllEnemyTargets = command.ForceAllEnemyTargets;
            // The force-all flag is accepted only if the actor can register a Mittsukubi
            // activation for this skill. When the flag is false, no registration is attempted.
            if (forceAllEnemyTargets &&
                !actor.SkillCharacter.TryRegisterMittsukubiActivationFromCommand(skill))
            {
                throw new InvalidOperationException(
                    "Invalid 3つ首 activation. SkillID: " + skill.ID);
            }

            // The supplied target ID is kept as is, except that it becomes empty when a selection
            // branch finds no candidates. For forced-all or automatically targeted skills, it
            // passes through unchecked.
            string selectedTargetInstanceID = command.SelectedTargetInstanceID;

            if (!forceAllEnemyTargets && UsesConfusionTargetOverride(actor.SkillCharacter, skill))
            {
                List<Skill.SkillBattleCharacter> confusionCandidates =
                    GetConfusionTargetCandidates(skill);
                ValidateSelectedTargetOrClear(
                    skill,
                    command.SelectedTargetInstanceID,
                    confusionCandidates,
                    ref selectedTargetInstanceID);
            }
            else if (!forceAllEnemyTargets && RequiresSelectedSingleTarget(skill))
            {
                List<Skill.SkillBattleCharacter> candidates =
                    GetTargetCandidates(actor.SkillCharacter, skill);
                ValidateSelectedTargetOrClear(
                    skill,
                    command.SelectedTargetInstanceID,
                    candidates,
                    ref selectedTargetInstanceID);
            }

            RefreshAccumulatedDiceTexts();

            return new BattleCommand(
                _session.TurnCount,
                actor.InstanceID,
                skill.ID,
                command.IsSpecialSkill,
                selectedTargetInstanceID,
                diceRoll.Total,
                forceAllEnemyTargets);
        }

        /// <summary>
        /// Picks a confusion target at random from GetConfusionTargetCandidates using
        /// _temporaryCommandRandom. The result is reported before the marker is shown, so the
        /// caller already has it even if the marker display is cut short.
        /// </summary>
        IEnumerator SelectConfusionTargetTask(
            Skill.SkillData skill,
            Action<Skill.SkillBattleCharacter> completed)
        {
            if (skill == null)
            {
                throw new ArgumentNullException(nameof(skill));
            }

            if (completed == null)
            {
                throw new ArgumentNullException(nameof(completed));
            }

            List<Skill.SkillBattleCharacter> candidates =
                GetConfusionTargetCandidates(skill);

            // With no candidates, the result is null and no marker is shown.
            if (candidates.Count <= 0)
            {
                completed(null);
                yield break;
            }

            int index = _temporaryCommandRandom.Range(0, candidates.Count);
            Skill.SkillBattleCharacter selectedTarget = candidates[index];
            completed(selectedTarget);

            // Without a target selection manager, the coroutine only waits one frame.
            if (_targetSelectionManager == null)
            {
                yield return null;
                yield break;
            }

            yield return _targetSelectionManager.ShowTargetsTask(
                new[] { selectedTarget },
                GetTargetMarkerRoot);
        }

        /// <summary>
        /// Clears the selected ID only when the candidate list is empty. Otherwise it leaves the ID
        /// unchanged and throws when the requested ID does not resolve to one of the candidates.
        /// </summary>
        void ValidateSelectedTargetOrClear(
            Skill.SkillData skill,
            string requestedTargetInstanceID,
            List<Skill.SkillBattleCharacter> candidates,
            ref string selectedTargetInstanceID)
        {
            if (candidates.Count <= 0)
            {
                selectedTargetInstanceID = "";
                return;
            }

            Skill.SkillBattleCharacter selected = FindSkillCharacter(requestedTargetInstanceID);
            if (selected == null || !candidates.Contains(selected))
            {
                throw new InvalidOperationException(
                    "Invalid selected target. SkillID: " + skill.ID +
                    ", TargetInstanceID: " + requestedTargetInstanceID);
            }
        }

        /// <summary>
        /// Resolves a single target in this order: no candidates or an unknown actor gives null; an
        /// auto-battling player unit gets a weighted pick; a player attacking with exactly one
        /// enemy candidate takes it; with no manager, a weighted pick is made; a player chooses
        /// interactively; an enemy gets a weighted pick with a marker.
        /// </summary>
        protected virtual IEnumerator SelectSingleTargetTask(
            Skill.SkillBattleCharacter actor,
            Skill.SkillData skill,
            Action<Skill.SkillBattleCharacter> completed)
        {
            List<Skill.SkillBattleCharacter> candidates =
                GetTargetCandidates(actor, skill);

            if (candidates.Count <= 0)
            {
                completed(null);
                yield break;
            }

            BattleUnit actingUnit = _session.FindUnit(actor.InstanceID);
            if (actingUnit == null)
            {
                completed(null);
                yield break;
            }

            if (_isAutoBattleActive &&
                actingUnit.Team == BattleTeam.Player)
            {
                completed(SelectAutomaticEquipmentWeightedTarget(candidates));
                yield break;
            }

            // The prompt is skipped only for enemy-targeting skills. A player skill aimed at
            // allies still prompts even when there is only one candidate.
            if (actingUnit.Team == BattleTeam.Player &&
                skill.TargetTeam == Skill.SkillTargetTeam.Enemy &&
                candidates.Count == 1)
            {
                completed(candidates[0]);
                yield break;
            }

            // With no manager, the weighted pick is reported first and the coroutine then waits
            // one frame.
            if (_targetSelectionManager == null)
            {
                completed(SelectAutomaticEquipmentWeightedTarget(candidates));
                yield return null;
                yield break;
            }

            if (actingUnit.Team == BattleTeam.Player)
            {
                AddBattleLog(
                    "対象を選択してください。",
                    BattleLogType.System);

                Skill.SkillBattleCharacter selectedTarget = null;
                // The result is whatever the manager's callback assigns, and it stays null if the
                // callback is never invoked.
                yield return _targetSelectionManager.SelectSingleTargetTask(
                    candidates,
                    GetTargetMarkerRoot,
                    target => selectedTarget = target);

                completed(selectedTarget);
                yield break;
            }

            // The enemy's pick is reported before its marker is shown.
            Skill.SkillBattleCharacter enemyTarget =
                SelectAutomaticEquipmentWeightedTarget(candidates);
            completed(enemyTarget);

            yield return _targetSelectionManager.ShowTargetsTask(
                new[] { enemyTarget },
                GetTargetMarkerRoot);
        }

        /// <summary>
        /// Shows markers for targets that are not chosen by the user. It does nothing when the
        /// manager, actor or skill is missing, or when the target list is empty.
        /// </summary>
        IEnumerator PlayAutomaticTargetPresentationTask(
            Skill.SkillBattleCharacter actor,
            Skill.SkillData skill,
            bool forceAllEnemyTargets = false)
        {
            if (_targetSelectionManager == null ||
                actor == null ||
                skill == null)
            {
                yield break;
            }

            List<Skill.SkillBattleCharacter> targets =
                GetAutomaticTargetPresentationTargets(actor, skill, forceAllEnemyTargets);

            if (targets.Count <= 0)
            {
                yield break;
            }

            yield return _targetSelectionManager.ShowTargetsTask(
                targets,
                GetTargetMarkerRoot);
        }

        /// <summary>
        /// Replays the markers for a supplied command. Confusion and single-target skills show the
        /// one stored target, or nothing if the ID does not resolve; every other case uses the
        /// automatic presentation.
        /// </summary>
        IEnumerator PlaySuppliedCommandTargetPresentationTask(
            BattleUnit actor,
            Skill.SkillData skill,
            string selectedTargetInstanceID,
            bool forceAllEnemyTargets)
        {
            if (_targetSelectionManager == null ||
                actor == null ||
                skill == null)
            {
                yield break;
            }

            if (!forceAllEnemyTargets &&
                (UsesConfusionTargetOverride(actor.SkillCharacter, skill) ||
                 RequiresSelectedSingleTarget(skill)))
            {
                Skill.SkillBattleCharacter selectedTarget =
                    FindSkillCharacter(selectedTargetInstanceID);

                if (selectedTarget == null)
                {
                    yield break;
                }

                yield return _targetSelectionManager.ShowTargetsTask(
                    new[] { selectedTarget },
                    GetTargetMarkerRoot);
                yield break;
            }

            yield return PlayAutomaticTargetPresentationTask(
                actor.SkillCharacter,
                skill,
                forceAllEnemyTargets);
        }

        /// <summary>
        /// Lists the units to mark, for display only. Forced all-enemy skills show the full
        /// candidate list. A Single skill shows only the actor, and only when it targets Self. All
        /// and Random skills show every candidate. None and unknown rules show nothing.
        /// </summary>
        List<Skill.SkillBattleCharacter> GetAutomaticTargetPresentationTargets(
            Skill.SkillBattleCharacter actor,
            Skill.SkillData skill,
            bool forceAllEnemyTargets)
        {
            var targets = new List<Skill.SkillBattleCharacter>();

            if (actor == null || skill == null)
            {
                return targets;
            }

            if (forceAllEnemyTargets)
            {
                return GetTargetCandidates(actor, skill);
            }

            switch (skill.TargetRule)
            {
                case Skill.SkillTargetRule.None:
                    return targets;

                case Skill.SkillTargetRule.Single:
                    if (skill.TargetTeam == Skill.SkillTargetTeam.Self)
                    {
                        targets.Add(actor);
                    }

                    return targets;

                case Skill.SkillTargetRule.All:
                case Skill.SkillTargetRule.Random:
                    return GetTargetCandidates(actor, skill);

                default:
                    return targets;
            }
        }

        /// <summary>
        /// Markers anchor to the character prefab's transform when one exists, otherwise to its
        /// placement's CharacterRoot. The result is null for a missing target, a missing session or
        /// a unit that is not found.
        /// </summary>
        Transform GetTargetMarkerRoot(Skill.SkillBattleCharacter target)
        {
            if (target == null || _session == null)
            {
                return null;
            }

            BattleUnit targetUnit = _session.FindUnit(target.InstanceID);
            if (targetUnit == null)
            {
                return null;
            }

            if (targetUnit.Character.Prefab != null)
            {
                return targetUnit.Character.Prefab.transform;
            }

            BattleCharacterPlacement placement = GetPlacement(targetUnit);
            return placement.CharacterRoot;
        }
        /// <summary>
        /// The base version does nothing.
        /// </summary>
        protected virtual IEnumerator HideScreenBeforeBattleTask() { yield break; }
        /// <summary>
        /// Reveals the battle UI after the camera transition in five groups: background, the two
        /// unit areas, the dice counters, the log, then the turn UI. Each group is followed by a
        /// 0.1 s wait, so the sequence takes 0.5 s after the camera finishes. Only the escape
        /// button is allowed to be missing.
        /// </summary>
        protected virtual IEnumerator FadeInTask()
        {
            yield return _cameraPoseTransition.PlayStartToEndRoutine();

            _backgroundFX.gameObject.SetActive(true);
            _backgroundFX.PlayShow(null);
            yield return new WaitForSeconds(0.1f);

            _partyAreaFX.gameObject.SetActive(true);
            _enemiesAreaFX.gameObject.SetActive(true);
            _partyAreaFX.PlayShow(null);
            _enemiesAreaFX.PlayShow(null);
            yield return new WaitForSeconds(0.1f);

            _partyDiceCountFX.gameObject.SetActive(true);
            _enemiesDiceCountFX.gameObject.SetActive(true);
            _partyDiceCountFX.PlayShow(null);
            _enemiesDiceCountFX.PlayShow(null);
            yield return new WaitForSeconds(0.1f);

            _logUIFX.gameObject.SetActive(true);
            _logUIFX.PlayShow(null);
            yield return new WaitForSeconds(0.1f);

            _turnUIFX.gameObject.SetActive(true);
            _escapeButtonFX?.gameObject.SetActive(true);
            _turnUIFX.PlayShow(null);
            _escapeButtonFX?.PlayShow(null);
            yield return new WaitForSeconds(0.1f);
        }
        /// <summary>
        /// Fades the chromatic effect to its end state, holds for 1 s, then fades it back to its
        /// start state.
        /// </summary>
        protected virtual IEnumerator PlayBattleOpeningTask()
        {
            yield return _chromaticEffectController.FadeToEndTask();
            yield return new WaitForSeconds(1f);
            yield return _chromaticEffectController.FadeToStartTask();
        }
        /// <summary>
        /// Runs before the first turn. Each living unit shows KaimakuZenryoku when any opponent is
        /// at full HP, and Siscon when a living teammate has CharacterID "Tenki2". A single unit
        /// can show both.
        /// </summary>
        IEnumerator ShowOpeningBuffTraitEffectsTask()
        {
            if (_session == null)
            {
                yield break;
            }

            // The prefab is loaded once for all units. If it is missing, each activation logs a
            // warning but still shows its banner and log line.
            GameObject buffEffectPrefab = Resources.Load<GameObject>("Battle/Effect/Power");

            for (int i = 0; i < _session.AllUnits.Count; i++)
            {
                BattleUnit unit = _session.AllUnits[i];
                if (unit == null || unit.IsDead)
                {
                    continue;
                }

                if (unit.SkillCharacter.TryGetActivatableTraitData(
                        CharacterTraitType.KaimakuZenryoku,
                        out CharacterTraitData kaimakuZenryokuTraitData) &&
                    HasFullHpOpponent(unit))
                {
                    ShowOpeningBuffTraitEffect(
                        unit,
                        kaimakuZenryokuTraitData,
                        buffEffectPrefab);
                }

                if (unit.SkillCharacter.TryGetActivatableTraitData(
                        CharacterTraitType.Siscon,
                        out CharacterTraitData sisconTraitData) &&
                    HasAliveSisconPartner(unit))
                {
                    ShowOpeningBuffTraitEffect(
                        unit,
                        sisconTraitData,
                        buffEffectPrefab);
                }
            }

            // 開幕の常時発動は、特性説明バナーが出た時点で演出完了にする。
            yield return WaitForActivationBannersTask();
        }

        /// <summary>
        /// Spawns the buff effect on the unit, shows the activation banner and adds a log line. A
        /// null unit or trait returns before any of these happen.
        /// </summary>
        void ShowOpeningBuffTraitEffect(
            BattleUnit unit,
            CharacterTraitData traitData,
            GameObject buffEffectPrefab)
        {
            if (unit == null || traitData == null)
            {
                return;
            }

            if (buffEffectPrefab != null)
            {
                SpawnSkillEffect(buffEffectPrefab, unit.SkillCharacter);
            }
            else
            {
                Debug.LogWarning(
                    "開幕バフ用のPowerエフェクトが見つかりません。Resources/Battle/Effect/Power.prefabを確認してください。",
                    this);
            }

            Game.App.Runtime.Battle.BattleTraitActivationBannerRuntime.Show(
                unit.Name + "のスキル",
                "「" + traitData.Name + "」が発動した！");

            AddBattleLog(
                unit.Name + " の特性「" + traitData.Name + "」が発動！",
                BattleLogType.System);
        }

        /// <summary>
        /// Returns true if any living unit on the opposing team is at full HP. Any team other than
        /// Player is treated as enemy, so it is checked against the player units.
        /// </summary>
        bool HasFullHpOpponent(BattleUnit source)
        {
            IReadOnlyList<BattleUnit> opponentUnits = source.Team == BattleTeam.Player
                ? _session.EnemyUnits
                : _session.PlayerUnits;

            for (int i = 0; i < opponentUnits.Count; i++)
            {
                BattleUnit unit = opponentUnits[i];
                if (unit != null && !unit.IsDead && unit.SkillCharacter.Stats.IsFullHp)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The source is excluded by reference, so a unit never counts as its own partner, even
        /// when its own CharacterID matches.
        /// </summary>
        bool HasAliveSisconPartner(BattleUnit source)
        {
            IReadOnlyList<BattleUnit> friendlyUnits = source.Team == BattleTeam.Player
                ? _session.PlayerUnits
                : _session.EnemyUnits;

            for (int i = 0; i < friendlyUnits.Count; i++)
            {
                BattleUnit unit = friendlyUnits[i];
                if (unit != null &&
                    !ReferenceEquals(unit, source) &&
                    !unit.IsDead &&
                    string.Equals(
                        unit.Character.CharacterID,
                        "Tenki2",
                        StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Writes the log line through the BattleLogUI singleton rather than through AddBattleLog,
        /// then plays the face cut-in.
        /// </summary>
        protected virtual IEnumerator PlaySpecialSkillTask(
            BattleUnit actor, Skill.SkillData skill)
        {
            BattleLogUI.Instance.AddLog(actor.Name + " は 超技を くりだした！", BattleLogType.SpecialSkill);
            yield return PlaySpecialSkillFaceCutInTask(actor);
        }
    }
}
