/*
 * Drives one battle from start to finish inside the scene controller, as a chain of coroutines.
 * StartBattle launches RunBattleAndClearTask, which marks the battle as running and wraps
 * RunBattleTask with a cleanup block. RunBattleTask sets up the session and seeded random streams,
 * spawns characters and runs any early "Sekkachi" turns. It then loops rounds through MainLoopTask
 * and finishes with the escape, victory or defeat flow. Each actor's turn passes through
 * ExecuteActorTurnTask, which can repeat dice rolls and redirect the action to another unit. The
 * public Request methods only raise flags that these running coroutines poll, and they ignore
 * calls made outside the matching turn state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Game.App.Content;
using Game.Battle.Character;
using Game.Battle.Skill;
using Game.Battle.Skill.Change;
using Game.Battle.UI;
using Game.Battle.UI.BattleLogUI;
using Game.Battle.UI.SkillChange;
using Game.Character;
using Game.Item;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Battle
{
    public partial class BattleSceneController : MonoBehaviour
    {
        /// <summary>
        /// Rejects a second start while a battle is running. StartCoroutine runs
        /// RunBattleAndClearTask up to its first yield, so _isBattleRunning is already true when
        /// this returns.
        /// </summary>
        public void StartBattle(BattleStartRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            if (_isBattleRunning)
                throw new InvalidOperationException("Battle is already running.");

            _battleCoroutine = StartCoroutine(RunBattleAndClearTask(request));
        }

        /// <summary>
        /// Swaps the asset loader only between battles. A null loader throws here; when none was
        /// ever set, InitializeBattle creates a Resources-based one.
        /// </summary>
        public void SetAssetLoader(IBattleAssetLoader assetLoader)
        {
            if (_isBattleRunning)
                throw new InvalidOperationException("Asset loader cannot be changed while battle is running.");

            _assetLoader = assetLoader ?? throw new ArgumentNullException(nameof(assetLoader));
        }

        /// <summary>
        /// Accepts null. InitializeBattle then falls back to the request's ItemDatabase, and a
        /// database set here takes precedence over it.
        /// </summary>
        public void SetItemDataDatabase(ItemDataDatabase itemDataDatabase)
        {
            if (_isBattleRunning)
                throw new InvalidOperationException("Item data database cannot be changed while battle is running.");

            _itemDataDatabase = itemDataDatabase;
        }

        /// <summary>
        /// Can only be changed between battles, like the other setters. Null is stored as given.
        /// </summary>
        public void SetCommandProvider(IBattleCommandProvider commandProvider)
        {
            if (_isBattleRunning)
                throw new InvalidOperationException("Command provider cannot be changed while battle is running.");

            _commandProvider = commandProvider;
        }

        /// <summary>
        /// Has an effect only while a player unit acts, the special-skill window is open during
        /// dice rotation, and the actor can use its special skill. Otherwise the call is silently
        /// ignored.
        /// </summary>
        public void RequestCurrentActorSpecialSkill()
        {
            if (_currentActor == null || _currentActor.Team != BattleTeam.Player || !_canRequestSpecialSkillDuringDiceRotation || !CanUseSpecialSkill(_currentActor))
                return;

            // Closes the window first, so a second press in the same turn does nothing. The turn
            // loop reads _specialSkillRequested once the dice roll ends.
            _canRequestSpecialSkillDuringDiceRotation = false;
            _specialSkillRequested = true;
            _specialSkillButtonUI?.SetInteractable(false);
            _specialSkillButtonUI?.Hide();
            // Removes the spinning dice at once, because a special skill replaces the normal dice
            // result.
            _battleDiceManager?.ClearDiceImmediate();
        }

        /// <summary>
        /// Only raises a flag that the dice-roll coroutine polls.
        /// </summary>
        public void RequestCurrentPlayerDiceRoll()
        {
            // Presses before _playerDiceRollInputEnabledAt are dropped. The check uses unscaled
            // time, so changes to Time.timeScale don't move this gate.
            if (!_isWaitingForPlayerDiceRollInput || Time.unscaledTime < _playerDiceRollInputEnabledAt || _currentActor == null || _currentActor.Team != BattleTeam.Player)
                return;

            _playerDiceRollRequested = true;
        }

        /// <summary>
        /// Escape is accepted only while a player actor is waiting for dice-roll input.
        /// </summary>
        public void RequestEscapeFromBattle()
        {
            if (_currentActor == null || _currentActor.Team != BattleTeam.Player || !_isWaitingForPlayerDiceRollInput)
                return;

            _escapeRequested = true;
            // Raising the dice-roll flag too lets the pending roll end. ExecuteActorTurnTask then
            // checks _escapeRequested right after the roll and leaves the turn.
            _playerDiceRollRequested = true;
            // Level-ups, drops and dropped-item views gathered so far are thrown away, so an
            // escaped battle keeps none of them.
            ClearPendingEscapeRewards();
            _specialSkillButtonUI?.Hide();
            _escapeButtonUI?.Hide();
            _battleDiceManager?.ClearDiceImmediate();
        }

        /// <summary>
        /// Empties the reward lists and destroys the dropped-item objects that are tracked in
        /// _spawnedDroppedItemViews.
        /// </summary>
        private void ClearPendingEscapeRewards()
        {
            _levelUpResults.Clear();
            _droppedItemIDs.Clear();
            ClearSpawnedDroppedItemViews();
        }

        public void ClearBattle()
        {
            DisposeSession();
        }

        /// <summary>
        /// Wraps RunBattleTask so that the finally block resets every turn flag and hides or clears
        /// all battle UI. This happens whether the battle ends normally or with an exception.
        /// </summary>
        private IEnumerator RunBattleAndClearTask(BattleStartRequest request)
        {
            if (_isBattleRunning)
                throw new InvalidOperationException("Battle is already running.");

            _isBattleRunning = true;
            _lastPlayerInputTime = Time.unscaledTime;
            _isAutoBattleActive = false;
            // The auto-battle button is offered only for non-online battles, as decided by
            // IsOnlineBattleRequest.
            _isAutoBattleButtonAvailable = !IsOnlineBattleRequest(request);
            RefreshAutoBattleButton();
            _autoBattleButtonUI?.SetVisible(_isAutoBattleButtonAvailable);
            try
            {
                // Nested IEnumerator yield: Unity runs RunBattleTask to completion before this
                // coroutine continues.
                yield return RunBattleTask(request);
            }
            finally
            {
                // The reset covers the same flags the Request methods check, so input arriving
                // after the battle is ignored.
                _currentActor = null;
                _specialSkillRequested = false;
                _isWaitingForPlayerDiceRollInput = false;
                _playerDiceRollRequested = false;
                _canRequestSpecialSkillDuringDiceRotation = false;
                _escapeRequested = false;
                _specialSkillButtonUI?.Hide();
                _escapeButtonUI?.Hide();
                _autoBattleButtonUI?.SetVisible(false);
                _battleDiceManager?.ClearDiceImmediate();
                _skillSlotDisplayManager?.ClearImmediate();
                _targetSelectionManager?.ClearImmediate();
                ClearSkillChangeConfirmUI();
                _battleCoroutine = null;
                _isBattleRunning = false;
                _isAutoBattleButtonAvailable = false;
            }
        }

        /// <summary>
        /// True only for a StageID that starts with "online:" in any letter case. For example,
        /// "Online:arena" counts and "arena" does not.
        /// </summary>
        private static bool IsOnlineBattleRequest(BattleStartRequest request)
        {
            return request != null
                && !string.IsNullOrWhiteSpace(request.StageID)
                && request.StageID.StartsWith("online:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs setup in a fixed order. The screen is hidden before InitializeBattle, characters
        /// spawn before the opening and trait effects, and early Sekkachi turns run before the main
        /// loop.
        /// </summary>
        public IEnumerator RunBattleTask(BattleStartRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // Read once per battle. RollAndShowDropOnDeath and the reward steps below both check
            // it.
            _rewardsEnabled = request.RewardsEnabled;
            ValidateInspectorReferences();
            yield return HideScreenBeforeBattleTask();

            InitializeBattle(request);
            yield return FadeInTask();
            yield return SpawnBattleCharactersTask();
            PlayBattleBgm();
            yield return PlayBattleOpeningTask();
            yield return ShowOpeningBuffTraitEffectsTask();
            // An early turn can already end the battle or trigger an escape, so the main loop is
            // entered only when neither happened.
            yield return RunSekkachiOpeningTurnsTask();

            // Skipping the loop here still lets the outcome handling below run.
            if (!_escapeRequested && _session.GetOutcome() == BattleOutcome.None)
                yield return MainLoopTask();

            // Escape wins over any outcome the session reports. Escaping therefore leads to the
            // Escaped result even if the session state says otherwise.
            BattleOutcome outcome = _escapeRequested ? BattleOutcome.Escaped : _session.GetOutcome();
            if (outcome == BattleOutcome.Escaped)
            {
                StopBattleBgm();
                ClearPendingEscapeRewards();
                AddBattleLog("逃げ出した！", BattleLogType.System);
            }
            else if (outcome == BattleOutcome.PlayerVictory)
            {
                // After a victory, rewards run in this order: level-ups, then skill changes, then
                // recruitment. Recruitment happens only on victory.
                yield return VictoryTask();
                if (_rewardsEnabled)
                {
                    yield return LevelUpTask();
                    yield return SkillChangeTask();
                    yield return RecruitCharacterTask();
                }
            }
            else
            {
                // Any outcome other than Escaped or PlayerVictory goes here. Level-ups and skill
                // changes are still granted when rewards are enabled, but recruitment is not.
                yield return DefeatTask();
                if (_rewardsEnabled)
                {
                    yield return LevelUpTask();
                    yield return SkillChangeTask();
                }
            }

            // The result is built after all reward steps, so it reflects their outcome.
            // Subscribers to BattleFinished receive it only after EndBattleTask completes.
            BattleResult result = CreateBattleResult();
            yield return EndBattleTask(result);
            BattleFinished?.Invoke(result);
        }

        /// <summary>
        /// For each enemy in session order, rolls its per-difficulty recruit rate. Each enemy that
        /// passes then gets a confirmation dialog, one after another.
        /// </summary>
        private IEnumerator RecruitCharacterTask()
        {
            if (_session == null || _session.GetOutcome() != BattleOutcome.PlayerVictory)
                yield break;

            var dropCandidates = new List<BattleUnit>();
            for (int i = 0; i < _session.EnemyUnits.Count; i++)
            {
                var enemy = _session.EnemyUnits[i];
                int rate = enemy.Character.CharacterData.GetCharacterDropRate(_battleDifficulty);
                // When rate is 0 or below, the short-circuit skips the draw, so no value is taken
                // from _temporaryCommandRandom. Otherwise a draw below rate qualifies the enemy;
                // with rate 30, a draw of 12 qualifies and a draw of 45 does not.
                if (rate > 0 && _temporaryCommandRandom.Range(0, 100) < rate)
                {
                    dropCandidates.Add(enemy);
                }
            }

            for (int i = 0; i < dropCandidates.Count; i++)
            {
                var unit = dropCandidates[i];
                string characterName = unit.Name;
                bool accept = false;
                
                // Get icon
                var icon = ResourceSpriteProvider.CharacterFace(unit.Character.CharacterData.ID);

                // The lambda writes the local accept. If no confirm prefab is configured,
                // ShowConfirmTask answers true, so the character is recruited without asking.
                yield return ShowConfirmTask($"{characterName} が仲間になりたいようだ。\n仲間に迎える？", (result) => accept = result, "仲間にする", "見送る", icon);

                // Listeners are notified for both accepted and declined candidates, along with the
                // character data ID.
                RecruitCharacterFinished?.Invoke(accept, unit.Character.CharacterData.ID);
                AddBattleLog(accept ? $"{characterName} を仲間に迎えた！" : $"{characterName} を見送った。", accept ? BattleLogType.Heal : BattleLogType.System);
                
                yield return new WaitForSeconds(0.5f);
            }
        }

        public void SetBattleDifficulty(BattleDifficulty difficulty)
        {
            _battleDifficulty = difficulty;
        }

        /// <summary>
        /// Called for a single enemy at a time. It resolves that enemy's item drops, records each
        /// item ID for rewards, shows a dropped-item view and writes a log line.
        /// </summary>
        private void RollAndShowDropOnDeath(BattleUnit enemyUnit)
        {
            if (!_rewardsEnabled || enemyUnit == null)
            {
                return;
            }

            CharacterData characterData = enemyUnit.Character.CharacterData;
            if (!characterData.HasItemDrop)
            {
                return;
            }

            var dropInputs = new List<BattleItemDropInput>(1)
            {
                new BattleItemDropInput(enemyUnit.InstanceID, enemyUnit.Name, characterData.ItemDrops)
            };
            var resolver = new BattleItemDropResolver();
            // Passing _itemDropRandom.Range keeps drop rolls on their own seeded stream, separate
            // from dice and skill randomness.
            List<BattleItemDropResult> drops = resolver.Resolve(dropInputs, _itemDropRandom.Range);

            for (int i = 0; i < drops.Count; i++)
            {
                BattleItemDropResult drop = drops[i];
                // The ID is recorded even when the database has no entry for it, so the reward
                // list can hold IDs without item data.
                _droppedItemIDs.Add(drop.ItemID);
                string itemName = drop.ItemID;
                string imagePath = string.Empty;

                // The display name falls back to the raw item ID when the data is missing or its
                // name is blank. Without data, imagePath stays empty, so no view is spawned.
                if (_itemDataDatabase != null && _itemDataDatabase.TryGetData(drop.ItemID, out ItemData itemData))
                {
                    itemName = string.IsNullOrWhiteSpace(itemData.Name) ? drop.ItemID : itemData.Name;
                    imagePath = itemData.ImagePath;
                }
                else if (_itemDataDatabase != null)
                {
                    // The warning is logged only when a database exists. With no database at all,
                    // the fallback is silent.
                    Debug.LogWarning("Dropped item data was not found. ItemID: " + drop.ItemID, this);
                }

                // Uses the enemy's instance ID from the drop result, so the view appears over the
                // enemy that dropped the item.
                SpawnDroppedItemView(drop.EnemyInstanceID, imagePath);
                AddBattleLog($"{drop.EnemyName} は {itemName} を落とした！", BattleLogType.GetNew);
            }
        }

        /// <summary>
        /// Does nothing for a blank image path or an unknown instance ID.
        /// </summary>
        private void SpawnDroppedItemView(string enemyInstanceID, string imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return;
            }

            BattleUnit enemyUnit = _session.FindUnit(enemyInstanceID);
            if (enemyUnit == null)
            {
                return;
            }

            // Attaches the view to the character prefab when one exists, otherwise to the
            // placement root. Either way it follows that character's position.
            Transform parent = enemyUnit.Character.Prefab != null ? enemyUnit.Character.Prefab.transform : GetPlacement(enemyUnit).CharacterRoot;
            BattleDroppedItemView itemView = BattleDroppedItemView.Spawn(
                parent,
                imagePath,
                _droppedItemLocalPosition,
                _droppedItemLocalScale,
                _droppedItemSortingOrder,
                _droppedItemLifetime,
                0.15f);

            if (itemView != null)
            {
                // Tracked so that an escape or ClearPendingEscapeRewards can destroy it.
                _spawnedDroppedItemViews.Add(itemView.gameObject);
            }
        }

        /// <summary>
        /// Entries that Unity has already destroyed compare equal to null and are skipped. The list
        /// is emptied afterwards either way.
        /// </summary>
        private void ClearSpawnedDroppedItemViews()
        {
            for (int i = 0; i < _spawnedDroppedItemViews.Count; i++)
            {
                if (_spawnedDroppedItemViews[i] != null)
                {
                    Destroy(_spawnedDroppedItemViews[i]);
                }
            }

            _spawnedDroppedItemViews.Clear();
        }

        /// <summary>
        /// The default labels are the skill-change ones, and recruitment passes its own labels. The
        /// completed callback runs exactly once, after the dialog is gone, except when
        /// WaitForDecisionTask throws.
        /// </summary>
        private IEnumerator ShowConfirmTask(string message, Action<bool> completed, string confirmLabel = "この技に決める", string cancelLabel = "元の技に戻す", Sprite characterFace = null)
        {
            if (completed == null)
                throw new ArgumentNullException(nameof(completed));

            // With no prefab there is nothing to ask with, so the call counts as confirmed.
            if (_skillChangeConfirmUIPrefab == null)
            {
                completed(true);
                yield break;
            }

            // Removes any dialog left over from an earlier prompt, so at most one instance exists
            // at a time.
            ClearSkillChangeConfirmUI();
            Transform parent = _skillChangeConfirmUIRoot != null ? _skillChangeConfirmUIRoot : transform;
            _skillChangeConfirmUIInstance = Instantiate(_skillChangeConfirmUIPrefab, parent, false);
            
            bool result = false;
            try
            {
                yield return _skillChangeConfirmUIInstance.WaitForDecisionTask(message, confirmLabel, cancelLabel, characterFace, (value) => result = value);
            }
            finally
            {
                // The finally block destroys the dialog even when the wait throws.
                ClearSkillChangeConfirmUI();
            }

            completed(result);
        }

        /// <summary>
        /// Finds the stage-name label once by content, then writes the stage name into it with one
        /// character per line.
        /// </summary>
        private void ApplyStageName(BattleStartRequest request)
        {
            if (_stageNameText == null)
            {
                // Includes inactive children. Text is compared after removing CR, LF and spaces,
                // so line-broken layouts of the same literal still match.
                Text[] texts = GetComponentsInChildren<Text>(true);
                for (int i = 0; i < texts.Length; i++)
                {
                    string normalized = (texts[i].text ?? "")
                        .Replace("\r", "")
                        .Replace("\n", "")
                        .Replace(" ", "");
                    // Only the first match is cached in _stageNameText. Later battles reuse it
                    // without searching again.
                    if (string.Equals(normalized, "東京", StringComparison.Ordinal))
                    {
                        _stageNameText = texts[i];
                        break;
                    }
                }
            }

            if (_stageNameText == null || request == null)
            {
                return;
            }

            // Falls back from the display name to StageID, and then to a fixed literal when both
            // are blank.
            string stageName = string.IsNullOrWhiteSpace(request.StageDisplayName)
                ? request.StageID
                : request.StageDisplayName;
            if (string.IsNullOrWhiteSpace(stageName))
            {
                stageName = "対戦";
            }

            // Each character is separated by two line breaks. For example, "AB" becomes "A\n\nB"
            // for a vertical label.
            _stageNameText.text = string.Join("\n\n", Array.ConvertAll((stageName ?? "").ToCharArray(), character => character.ToString()));
        }

        /// <summary>
        /// Tears down any earlier session, then builds per-battle services, the seeded random
        /// streams, the session itself and the UI hooks for the new request.
        /// </summary>
        private void InitializeBattle(BattleStartRequest request)
        {
            // Must run first, because the fields set below would otherwise be overwritten or mixed
            // with the previous battle's state.
            DisposeSession();

            _request = request;
            _skillDatabase = request.SkillDatabase;
            // Only fills an empty field, so a database given to SetItemDataDatabase is kept.
            _itemDataDatabase ??= request.ItemDatabase;
            _escapeRequested = false;
            ApplyStageName(request);
            // Each subsystem gets its own SeededBattleRandom derived from the request seed with an
            // index from 0 to 6. Draws in one subsystem, such as item drops, therefore never shift
            // the sequence another subsystem sees.
            _diceRandom = new SeededBattleRandom(BattleRandomSeedUtility.CreateDerivedSeed(request.RandomSeed, 0));
            _temporaryCommandRandom = new SeededBattleRandom(BattleRandomSeedUtility.CreateDerivedSeed(request.RandomSeed, 1));
            _skillRandom = new SeededBattleRandom(BattleRandomSeedUtility.CreateDerivedSeed(request.RandomSeed, 2));
            _skillChangeRandom = new SeededBattleRandom(BattleRandomSeedUtility.CreateDerivedSeed(request.RandomSeed, 3));
            _itemDropRandom = new SeededBattleRandom(BattleRandomSeedUtility.CreateDerivedSeed(request.RandomSeed, 4));
            _statusAilmentRandom = new SeededBattleRandom(BattleRandomSeedUtility.CreateDerivedSeed(request.RandomSeed, 5));
            _traitRandom = new SeededBattleRandom(BattleRandomSeedUtility.CreateDerivedSeed(request.RandomSeed, 6));
            _characterSkillSlotService = new CharacterSkillSlotService(_skillDatabase);
            _characterSkillChangeSelector = new CharacterSkillChangeSelector(_skillDatabase, _characterSkillSlotService, _skillChangeRandom);

            // The lazily created loader stays in the field for later battles unless SetAssetLoader
            // replaces it.
            if (_assetLoader == null)
            {
                _assetLoader = new ResourcesBattleAssetLoader(_effectResourcesRootPath);
            }

            // Target selection uses the skill stream and status ailments use the ailment stream,
            // each wrapped in BattleSkillRandomAdapter.
            _skillExecutor = new SkillExecutor(new SkillTargetResolver(new BattleSkillRandomAdapter(_skillRandom)), new SkillEffectExecutorRegistry(true, new BattleSkillRandomAdapter(_statusAilmentRandom)));
            _session = new BattleSession(request);
            var traitRandom = new BattleSkillRandomAdapter(_traitRandom);
            _unitByCharacter.Clear();
            for (int i = 0; i < _session.AllUnits.Count; i++)
            {
                var unit = _session.AllUnits[i];
                unit.SkillCharacter.SetTraitRandom(traitRandom);
                _unitByCharacter.Add(unit.Character, unit);
                // Units ask this controller to spawn their prefabs through this event, and
                // _unitByCharacter maps each character back to its unit.
                unit.Character.PrefabSpawnRequested += HandlePrefabSpawnRequested;
            }

            _specialSkillButtonUI?.Initialize(RequestCurrentActorSpecialSkill);
            // Destroys any existing runtime escape canvas before the escape button is resolved, so
            // ResolveEscapeButtonUI does not find that canvas's button.
            GameObject runtimeEscapeCanvas = GameObject.Find("RuntimeBattleEscapeCanvas");
            if (runtimeEscapeCanvas != null)
            {
                Destroy(runtimeEscapeCanvas);
            }

            ResolveEscapeButtonUI();
            _autoBattleButtonUI?.ApplyButtonStyle(FindExistingEscapeButton());
            // When the button can't be resolved, an error is logged but setup continues, and
            // escape cannot be requested by button.
            if (_escapeButtonUI != null && _escapeButtonUI.IsConfigured)
            {
                _escapeButtonUI.Initialize(RequestEscapeFromBattle);
            }
            else
            {
                Debug.LogError("右下の逃走ボタンを取得できませんでした。", this);
            }
            RefreshTurnCountText();
            RefreshAccumulatedDiceTexts();

            // Passes only player units' data, in PlayerUnits order.
            if (_partyHpStatusColorUIController != null)
            {
                var partyDataList = new List<CharacterBattleData>();
                for (int i = 0; i < _session.PlayerUnits.Count; i++)
                {
                    partyDataList.Add(_session.PlayerUnits[i].Character.Data);
                }
                _partyHpStatusColorUIController.Initialize(partyDataList);
            }
        }

        /// <summary>
        /// Spawns units in AllUnits order. The 0.1 s pause between them staggers their appearance
        /// and their log lines.
        /// </summary>
        private IEnumerator SpawnBattleCharactersTask()
        {
            for (int i = 0; i < _session.AllUnits.Count; i++)
            {
                BattleUnit unit = _session.AllUnits[i];
                SpawnCharacterPrefab(unit);
                SpawnCharacterStatusUI(unit);

                if (unit.Team == BattleTeam.Enemy)
                {
                    BattleLogUI.Instance.AddLog($"{unit.Name} が あらわれた！", BattleLogType.System);
                }

                // Each enemy gets one appearance log line; player units spawn without one.
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// Before round one, gives each living unit that can activate the Sekkachi trait, or its
        /// clock effect, a bonus turn. These units are visited in action order.
        /// </summary>
        private IEnumerator RunSekkachiOpeningTurnsTask()
        {
            // Cleared even when the method exits early, so no IDs from an earlier battle can skip
            // turns.
            _openingTurnConsumedActorIDs.Clear();

            if (_session == null || _session.GetOutcome() != BattleOutcome.None)
                yield break;

            // The order is computed once, so a unit that dies during an earlier bonus turn is
            // caught by the IsDead check.
            List<BattleUnit> order = _session.CreateActionOrder();
            int index = 0;

            while (index < order.Count)
            {
                BattleUnit actor = order[index];
                if (actor != null && !actor.IsDead)
                {
                    bool activatedByTrait = actor.SkillCharacter.TryGetActivatableTraitData(
                        CharacterTraitType.Sekkachi,
                        out CharacterTraitData sekkachiTrait);
                    // The clock is tried only when the trait is not activatable, so at most one
                    // source triggers per unit.
                    bool activatedByClock = !activatedByTrait && actor.SkillCharacter.TryActivateSekkachiClock();

                    if (activatedByTrait || activatedByClock)
                    {
                        if (activatedByTrait)
                        {
                            actor.SkillCharacter.RegisterTraitActivation(sekkachiTrait, 0, actor.InstanceID);
                        }

                        ShowPendingTraitActivations();
                        yield return WaitForActivationBannersTask();

                        AddBattleLog($"{actor.Name} の行動順が前倒しされた！", BattleLogType.System);
                        // The ID is recorded before the turn, so MainLoopTask skips this unit's
                        // first normal slot.
                        _openingTurnConsumedActorIDs.Add(actor.InstanceID);
                        // isNormalTurn false keeps normal-turn-only effects (Kakusei, Kasoku,
                        // FiveChallenges) from firing. The dice total is still added to the team's
                        // accumulated dice.
                        yield return ExecuteActorTurnTask(actor, isNormalTurn: false, addsAccumulatedDice: true);

                        // An escape or a decided outcome stops the remaining bonus turns at once.
                        if (_escapeRequested || _session.GetOutcome() != BattleOutcome.None)
                            yield break;
                    }
                }

                index++;
            }
        }

        /// <summary>
        /// Runs rounds until an escape or an outcome. Each round advances the session turn and then
        /// walks a fresh action order.
        /// </summary>
        private IEnumerator MainLoopTask()
        {
            while (!_escapeRequested && _session.GetOutcome() == BattleOutcome.None)
            {
                _session.BeginNextTurn();
                RefreshTurnCountText();
                List<BattleUnit> actors = _session.CreateActionOrder();

                for (int i = 0; i < actors.Count; i++)
                {
                    BattleUnit actor = actors[i];
                    // Remove returns true only once per ID, so a unit that acted early skips
                    // exactly one slot and then acts normally.
                    if (_openingTurnConsumedActorIDs.Remove(actor.InstanceID))
                        continue;

                    if (actor.IsDead)
                        continue;

                    yield return ExecuteActorTurnTask(actor, isNormalTurn: true, addsAccumulatedDice: true);

                    // Breaks out of the round early; the while condition then ends the loop.
                    if (_escapeRequested || _session.GetOutcome() != BattleOutcome.None)
                        break;
                }
            }
        }

        /// <summary>
        /// Runs one unit's turn: trait and equipment triggers, status ailments, a possible actor
        /// redirect, then one or more dice-and-skill cycles. The finally block always restores turn
        /// state.
        /// </summary>
        private IEnumerator ExecuteActorTurnTask(BattleUnit actor, bool isNormalTurn, bool addsAccumulatedDice)
        {
            // Keeps the unit whose turn this is. actor may later point to a different unit chosen
            // by ResolveMendokusagariActor, and cleanup handles both.
            BattleUnit scheduledActor = actor;
            _currentActor = actor;
            StatusAilmentTurnProcessResult statusAilmentTurnResult = null;
            actor.Character.SetActionOutline(true);
            _escapeButtonUI?.Hide();

            try
            {
                if (_beforeActionWaitSeconds > 0f)
                {
                    yield return new WaitForSeconds(_beforeActionWaitSeconds);
                }

                if (_escapeRequested)
                    yield break;

                // Normal-turn-only triggers are skipped for opening Sekkachi turns.
                if (isNormalTurn)
                {
                    scheduledActor.SkillCharacter.RegisterNormalTurnAndTryActivateKakusei();
                    TryActivateKasoku(scheduledActor);
                    TryActivateFiveChallenges(scheduledActor);
                }

                // These triggers run on every turn, including bonus turns, for the scheduled unit.
                TryActivateTenNoMichibiki(scheduledActor);
                TryActivateKuishinbo(scheduledActor);
                TryActivateSaiseitai(scheduledActor);
                TryActivateSaiseikaku(scheduledActor);
                TryActivateShintaku(scheduledActor);
                TryActivateShukufukuNoTsubasa(scheduledActor);
                TryActivateKibunya(scheduledActor);
                // The snapshot is taken after the trait triggers and before equipment turn-start
                // effects. HandleNewDeaths then reports units killed by that equipment, with no
                // acting unit as the cause.
                IReadOnlyDictionary<BattleUnit, bool> wasAlive = CaptureAliveStates();
                TryActivateEquipmentTurnStart(scheduledActor);
                ShowPendingTraitActivations();
                // Pending activations are shown again after death handling, so activations raised
                // during it get a banner too.
                HandleNewDeaths(null, wasAlive);
                ShowPendingTraitActivations();
                yield return WaitForActivationBannersTask();

                // A scheduled unit that died, or a decided battle, ends the turn here. Status
                // ailments are not processed in that case.
                if (scheduledActor.IsDead || _session.GetOutcome() != BattleOutcome.None)
                    yield break;

                _partyHpStatusColorUIController?.RefreshColor();

                // Delivers its result through the callback. Once set, the finally block lets those
                // ailments consume a turn.
                yield return ProcessStatusAilmentsAtTurnStartTask(
                    actor,
                    result => statusAilmentTurnResult = result);

                // The action is skipped when the unit died from ailments or an ailment says it
                // cannot act. The ailment turn is still consumed.
                if (actor.IsDead || statusAilmentTurnResult.ShouldSkipAction || _session.GetOutcome() != BattleOutcome.None)
                    yield break;

                // When another unit is returned, that unit performs the action. Its outline and
                // _currentActor are switched, and the pre-action wait is repeated.
                BattleUnit mendokusagariActor = ResolveMendokusagariActor(scheduledActor);
                if (!ReferenceEquals(mendokusagariActor, scheduledActor))
                {
                    scheduledActor.Character.SetActionOutline(false);
                    actor = mendokusagariActor;
                    _currentActor = actor;
                    actor.Character.SetActionOutline(true);
                    ShowPendingTraitActivations();
                    yield return WaitForActivationBannersTask();
                    if (_beforeActionWaitSeconds > 0f)
                    {
                        yield return new WaitForSeconds(_beforeActionWaitSeconds);
                    }
                }
                // Per-turn skill overrides are reset for whichever unit actually acts.
                ResetTurnSkillOverrides(actor);
                TryActivateKakugo(actor);
                ShowPendingTraitActivations();
                yield return WaitForActivationBannersTask();

                // Holds only the total of the most recent normal roll. Special-skill cycles don't
                // change it, and it is added to accumulated dice once after all cycles.
                int? lastNormalDiceTotal = null;

                while (true)
                {
                    if (_escapeRequested)
                        yield break;

                    // Set fresh each cycle. When it is true, the enemy skips the dice and uses its
                    // special skill at once.
                    _specialSkillRequested = ShouldEnemyUseSpecialSkillImmediately(actor);
                    _specialSkillButtonUI?.Hide();
                    BattleDiceRollResult diceRoll = null;
                    if (_specialSkillRequested)
                    {
                        // A cancelled roll stands in for the dice result, so CreateCommandTask
                        // still receives a roll object.
                        diceRoll = CreateCancelledDiceRoll();
                    }
                    else
                    {
                        ShowSkillSlots(actor);
                        ShowSpecialSkillButtonDuringDiceRotation(actor);
                        yield return RollDiceTask(actor, result => diceRoll = result);
                    }
                    if (_escapeRequested)
                        yield break;
                    // From here on both paths must have produced a roll.
                    if (diceRoll == null) throw new InvalidOperationException("BattleDiceRollResult was not created.");

                    // Read after the roll, because the player may have set _specialSkillRequested
                    // during dice rotation.
                    bool usedSpecialSkill = _specialSkillRequested;
                    _specialSkillButtonUI?.Hide();
                    _canRequestSpecialSkillDuringDiceRotation = false;
                    if (usedSpecialSkill)
                    {
                        _battleDiceManager?.ClearDiceImmediate();
                        if (_skillSlotDisplayManager != null) yield return _skillSlotDisplayManager.CloseSlotsTask();
                    }
                    else
                    {
                        // For example, a normal roll of 4 followed by a special-skill reroll still
                        // adds 4 to the team's accumulated dice.
                        lastNormalDiceTotal = diceRoll.Total;
                        AddBattleLog(CreateDiceLog(actor, diceRoll), BattleLogType.System);
                        ShowActorDiceResult(actor, diceRoll.Total);
                        if (_skillSlotDisplayManager != null) yield return _skillSlotDisplayManager.PlaySelectedSlotTask(diceRoll.Total);
                        if (_battleDiceManager != null) yield return _battleDiceManager.DeleteDiceTask();
                        if (_skillSlotDisplayManager != null) yield return _skillSlotDisplayManager.CloseSlotsTask();
                    }

                    BattleCommand command = null;
                    // Command creation may raise trait activations, which are shown before
                    // CommandResolved fires.
                    yield return CreateCommandTask(actor, diceRoll, t => command = t);
                    if (command == null) throw new InvalidOperationException("BattleCommand was not created.");
                    ShowPendingTraitActivations();
                    yield return WaitForActivationBannersTask();
                    CommandResolved?.Invoke(command);

                    SkillData skill = _skillDatabase.GetRequiredData(command.SkillID);
                    SkillBattleCharacter selectedTarget = FindSkillCharacter(command.SelectedTargetInstanceID);
                    bool forceAllEnemyTargets = command.ForceAllEnemyTargets;
                    AddBattleLog($"{actor.Name} の {skill.SlotName}！", command.IsSpecialSkill ? BattleLogType.SpecialSkill : BattleLogType.Normal);

                    // When the skill needs a selected target and none exists, the turn ends after
                    // a log line. A total already rolled still counts toward accumulated dice.
                    if (!forceAllEnemyTargets && RequiresCommandSelectedTarget(actor.SkillCharacter, skill) && selectedTarget == null)
                    {
                        AddBattleLog($"{skill.SlotName} は 対象がいない……！", BattleLogType.System);
                        if (_afterActionWaitSeconds > 0f)
                        {
                            yield return new WaitForSeconds(_afterActionWaitSeconds);
                        }
                        // Leaves the cycle loop without executing the skill.
                        break;
                    }

                    if (command.IsSpecialSkill)
                    {
                        CharacterVoicePlayer.PlaySpecialOrAttack(actor.Character.CharacterID, 0.6f); 
                        yield return PlaySpecialSkillTask(actor, skill);
                    }
                    else
                    {
                        // No attack voice is played for the miss skill or the fallback skill.
                        if (!string.Equals(command.SkillID, MissSkillID, StringComparison.Ordinal) && !string.Equals(command.SkillID, _fallbackSkillID, StringComparison.Ordinal))
                        {
                            CharacterVoicePlayer.Play(actor.Character.CharacterID, ResourceVoiceProvider.VoiceKind.Attack, 0.6f);
                        }
                    }

                    yield return PlayActorActionAnimationTask(actor, skill);
                    // Presentation targets are computed for the effects only. The executor
                    // resolves its own targets from the context.
                    IReadOnlyList<SkillBattleCharacter> presentationTargets = GetPresentationTargets(actor.SkillCharacter, skill, selectedTarget, forceAllEnemyTargets); 
                    yield return PlaySkillEffectTask(skill, presentationTargets);
                    // Reassigns the turn-start snapshot so HandleNewDeaths attributes kills from
                    // this skill to the actor.
                    wasAlive = CaptureAliveStates();
                    SkillExecutionResult result = _skillExecutor.Execute(skill, CreateEquipmentAwareSkillContext(actor.SkillCharacter, skill, selectedTarget, UsesConfusionTargetOverride(actor.SkillCharacter, skill), forceAllEnemyTargets));

                    // With no presentation targets, the effect is played after execution, based on
                    // the result.
                    if (presentationTargets.Count <= 0)
                    {
                        yield return PlayPostExecutionEffectIfNeededTask(skill, result);
                    }

                    ShowSkillResultPointFXs(result, command.IsSpecialSkill);
                    ShowSkillResultLogs(result);
                    // Only normal skills register a turn override keyed by the dice total; special
                    // skills do not.
                    if (!command.IsSpecialSkill) RegisterTurnSkillOverride(actor, command.DiceTotal, skill);
                    TryActivateSkillUseTraits(actor, skill, result);
                    TryActivateMissKakushiEquipment(actor, skill);
                    TryActivatePostSkillEquipment(actor, skill);
                    ShowPendingTraitActivations();
                    HandleNewDeaths(actor, wasAlive);
                    ShowPendingTraitActivations();
                    yield return WaitForActivationBannersTask();
                    // Equipment follow-ups run after death handling, with the same target and
                    // force-all setting.
                    yield return ExecuteEquipmentFollowUpsTask(actor, skill, selectedTarget, forceAllEnemyTargets);
                    ShowPendingTraitActivations();
                    yield return WaitForActivationBannersTask();
                    RefreshAccumulatedDiceTexts();
                    _partyHpStatusColorUIController?.RefreshColor();

                    // A dice-modifying effect grants another cycle only if the actor is alive and
                    // the battle is undecided.
                    bool shouldRollAgain = HasModifyDiceEffect(result)
                        && !actor.IsDead
                        && _session.GetOutcome() == BattleOutcome.None;

                    if (_afterActionWaitSeconds > 0f)
                    {
                        yield return new WaitForSeconds(_afterActionWaitSeconds);
                    }

                    // The after-action wait runs before the loop exits, so every cycle ends with
                    // the same pause.
                    if (!shouldRollAgain)
                        break;

                    AddBattleLog($"{actor.Name} は もう一度ダイスを振る！", BattleLogType.System);
                    actor.Character.SetActionOutline(true);
                }

                // Skipped for pure special-skill turns and for turns that end through yield break,
                // such as an escape.
                if (addsAccumulatedDice && lastNormalDiceTotal.HasValue)
                {
                    _session.AddAccumulatedDice(actor.Team, lastNormalDiceTotal.Value);
                    RefreshAccumulatedDiceTexts();
                }
            }
            finally
            {
                // Null means ailments were never processed, for example after an early exit, so no
                // ailment turn is consumed.
                if (statusAilmentTurnResult != null)
                {
                    scheduledActor.StatusAilments.ConsumeTurn(statusAilmentTurnResult.TurnStartStates);
                }

                scheduledActor.SkillCharacter.Stats.ResetTurnAttackRate();
                scheduledActor.Character.SetActionOutline(false);
                // When the action was redirected, the other unit's attack rate and outline are
                // reset as well.
                if (!ReferenceEquals(actor, scheduledActor))
                {
                    actor.SkillCharacter.Stats.ResetTurnAttackRate();
                    actor.Character.SetActionOutline(false);
                }
                _specialSkillButtonUI?.Hide();
                _escapeButtonUI?.Hide();
                _battleDiceManager?.ClearDiceImmediate();
                _skillSlotDisplayManager?.ClearImmediate();
                _targetSelectionManager?.ClearImmediate();
                // The dice and special-skill flags are cleared, so requests left from this turn
                // cannot carry into the next actor's turn.
                _isWaitingForPlayerDiceRollInput = false;
                _playerDiceRollRequested = false;
                _canRequestSpecialSkillDuringDiceRotation = false;
                ClearTurnSkillOverrides();
                _currentActor = null;
                _specialSkillRequested = false;
            }
        }
    }
}
