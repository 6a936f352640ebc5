/*
 * Runs the end-of-battle flow and some skill presentation helpers for the battle controller.
 * VictoryTask and DefeatTask play a jingle and log the outcome. LevelUpTask grants experience and
 * fills _levelUpResults. SkillChangeTask reads that list, so LevelUpTask must run first. For each
 * qualifying unit it rolls dice to pick a skill slot, previews a replacement and asks for
 * confirmation before saving. EndBattleTask waits for a click and hides the battle UI in stages;
 * other coroutines spawn skill effects and the special-skill face cut-in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Game.App.Content;
using Game.Battle.Skill;
using Game.Battle.Dice;
using Game.Battle.UI;
using BattleLogUI = Game.Battle.UI.BattleLogUI;
using Game.Battle.Skill.Change;
using Game.Character;
using SimpleGameFramework;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Battle
{
    /// <summary>
    /// 技データベース、技スロット情報、技実行処理と連携し、
    /// バトル進行・技表示・複数対象・AIに対応した技実行を行うコントローラー。
    /// </summary>
    public partial class BattleSceneController : MonoBehaviour
    {
        /// <summary>
        /// 必殺技のCutIn時に、顔バレ帯を画面上から中央へ移動して表示し、
        /// 下方向へ抜けた後に破棄する。
        /// 顔バレ帯はキャラクター別の顔Spriteがある場合だけ表示する。
        /// </summary>
        private IEnumerator PlaySpecialSkillFaceCutInTask(BattleUnit actor)
        {
            // With the feature off or no character to show, the coroutine ends at once without
            // creating any UI, so callers can always yield it.
            if (!_playSpecialSkillFaceCutIn || actor == null || actor.Character == null)
            {
                yield break;
            }

            string characterId = actor.Character.CharacterID;
            // When no face sprite exists, a warning gives the Resources path the lookup expects
            // and nothing is shown.
            Sprite faceSprite = ResourceSpriteProvider.CharacterFace(characterId);
            if (faceSprite == null)
            {
                Debug.LogWarning("Special skill Face sprite was not found. CharacterID: " + characterId + ", Expected Resources path: Characters/" + characterId + "/Face", this);
                yield break;
            }

            // Each call builds its own overlay canvas under this controller. The CanvasGroup fades
            // the whole cut-in at once, and the canvas is destroyed when the animation ends.
            GameObject canvasObject = new GameObject("SpecialSkillFaceCutIn", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup));
            canvasObject.transform.SetParent(transform, false);

            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // overrideSorting with the configured order lets the band draw above overlay canvases
            // that use a lower sorting order.
            canvas.overrideSorting = true;
            canvas.sortingOrder = _specialSkillFaceCutInSortingOrder;

            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Sizes are worked out in a 1080x1920 portrait reference space, and a match value of
            // 0.5 weights width and height equally when scaling to the real screen.
            scaler.referenceResolution = new Vector2(1080f, 1920f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            CanvasGroup canvasGroup = canvasObject.GetComponent<CanvasGroup>();
            // The cut-in neither takes input nor blocks raycasts, so clicks pass through it. It
            // starts fully transparent so the first frame does not pop in.
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.alpha = 0f;

            GameObject bandObject = new GameObject("FaceBand", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            bandObject.transform.SetParent(canvasObject.transform, false);
            RectTransform bandRect = bandObject.GetComponent<RectTransform>();
            // The band stretches across the full width at the vertical middle. A sizeDelta.x of 0
            // later keeps it exactly screen-wide, and anchoredPosition.y moves it relative to the
            // center.
            bandRect.anchorMin = new Vector2(0f, 0.5f);
            bandRect.anchorMax = new Vector2(1f, 0.5f);
            bandRect.pivot = new Vector2(0.5f, 0.5f);
            Image bandImage = bandObject.GetComponent<Image>();
            bandImage.color = new Color(0f, 0f, 0f, _specialSkillFaceBackgroundAlpha);
            bandImage.raycastTarget = false;

            GameObject faceObject = new GameObject("Face", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Shadow));
            faceObject.transform.SetParent(bandObject.transform, false);
            RectTransform faceRect = faceObject.GetComponent<RectTransform>();
            // The face is anchored to the band's center, so it travels with the band.
            faceRect.anchorMin = new Vector2(0.5f, 0.5f);
            faceRect.anchorMax = new Vector2(0.5f, 0.5f);
            faceRect.pivot = new Vector2(0.5f, 0.5f);
            faceRect.anchoredPosition = Vector2.zero;
            Image faceImage = faceObject.GetComponent<Image>();
            faceImage.sprite = faceSprite;
            faceImage.preserveAspect = true;
            faceImage.raycastTarget = false;
            Shadow faceShadow = faceObject.GetComponent<Shadow>();
            faceShadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            faceShadow.effectDistance = new Vector2(8f, -8f);
            faceShadow.useGraphicAlpha = true;

            // UIのサイズ変更を反映してRectTransform.rectを利用する。
            Canvas.ForceUpdateCanvases();

            // If layout has still produced no size, the reference resolution is used so positions
            // and sizes are never zero.
            Vector2 referenceSize = canvasObject.GetComponent<RectTransform>().rect.size;
            if (referenceSize.x <= 0f || referenceSize.y <= 0f)
            {
                referenceSize = scaler.referenceResolution;
            }

            // Face size is the smaller of the width share and 42% of the height, with a floor of
            // 160. For example, 1080x1920 with a width rate of 0.5 gives min(540, 806.4) = 540,
            // and a band height of 604.8.
            float faceSize = Mathf.Min(referenceSize.x * _specialSkillFaceWidthRate, referenceSize.y * 0.42f);
            faceSize = Mathf.Max(160f, faceSize);
            float bandHeight = faceSize * 1.12f;

            faceRect.sizeDelta = new Vector2(faceSize, faceSize);
            bandRect.sizeDelta = new Vector2(0f, bandHeight);

            // Start and end lie beyond the top and bottom edges by 0.55 of the band height, a bit
            // more than half of it, so the band is fully off screen. With the numbers above, the
            // start y is 960 + 332.64 = 1292.64.
            Vector2 startPosition = new Vector2(0f, referenceSize.y * 0.5f + bandHeight * 0.55f);
            Vector2 centerPosition = Vector2.zero;
            Vector2 endPosition = new Vector2(0f, -referenceSize.y * 0.5f - bandHeight * 0.55f);
            bandRect.anchoredPosition = startPosition;

            // 二つの移動を合わせて指定秒数とするため、各移動の時間は半分にする。
            float movementDuration = Mathf.Max(0.1f, _specialSkillFaceCutInDuration);
            // movementDuration is at least 0.1, so this half is at least 0.05 and the division
            // below never divides by zero.
            float halfMovementDuration = movementDuration * 0.5f;
            float elapsed = 0f;

            while (elapsed < halfMovementDuration)
            {
                elapsed += GetSpecialSkillCutInDeltaTime();
                float t = Mathf.Clamp01(elapsed / halfMovementDuration);
                // Smoothstep (3t² − 2t³) eases the start and end of the move; t = 0.5 gives 0.5,
                // and t = 0.25 gives 0.15625.
                float easedT = t * t * (3f - 2f * t);

                bandRect.anchoredPosition = Vector2.LerpUnclamped(startPosition, centerPosition, easedT);
                // Alpha reaches 1 at t = 0.24, so the fade-in covers the first 24% of the entering
                // move.
                canvasGroup.alpha = Mathf.Clamp01(t / 0.24f);
                yield return null;
            }

            // The exact center position and full opacity are set after the loop, so the pause
            // always starts from them.
            bandRect.anchoredPosition = centerPosition;
            canvasGroup.alpha = 1f;

            // A negative pause is treated as zero. The pause also uses unscaled, capped frame
            // time.
            float centerPauseDuration = Mathf.Max(0f, _specialSkillFaceCenterPauseDuration);
            if (centerPauseDuration > 0f)
            {
                elapsed = 0f;
                while (elapsed < centerPauseDuration)
                {
                    elapsed += GetSpecialSkillCutInDeltaTime();
                    yield return null;
                }
            }

            // elapsed is reset so the exit move gets its own full half duration.
            elapsed = 0f;
            while (elapsed < halfMovementDuration)
            {
                elapsed += GetSpecialSkillCutInDeltaTime();
                float t = Mathf.Clamp01(elapsed / halfMovementDuration);
                float easedT = t * t * (3f - 2f * t);

                bandRect.anchoredPosition = Vector2.LerpUnclamped(centerPosition, endPosition, easedT);
                // The fade-out mirrors the fade-in: alpha stays 1 until t = 0.76 and reaches 0 at
                // t = 1.
                canvasGroup.alpha = Mathf.Clamp01((1f - t) / 0.24f);
                yield return null;
            }

            // Destroying the canvas object also removes the band and face objects created under
            // it.
            Destroy(canvasObject);
        }

        /// <summary>
        /// Time.timeScaleに影響されない必殺CutIn用のフレーム時間を返す。
        /// 極端なフレーム時間は1/30秒までに制限し、演出速度の急な変化を防ぐ。
        /// </summary>
        private static float GetSpecialSkillCutInDeltaTime()
        {
            // Unscaled time keeps the cut-in at normal speed whatever Time.timeScale is. The cap
            // means a 0.2 s frame hitch advances the animation by only 1/30 s, and a negative
            // delta counts as 0.
            return Mathf.Min(Mathf.Max(0f, Time.unscaledDeltaTime), 1f / 30f);
        }
        /// <summary>
        /// スキル実行前に、Characterの基本ModelでAttackアニメーションを一時的に再生する。
        /// </summary>
        protected virtual IEnumerator PlayActorActionAnimationTask(BattleUnit actor, SkillData skill)
        {
            // Without the flag or a character model, no attack animation plays and skill execution
            // goes on at once.
            if (!_playTemporaryAttackAnimation || actor.Character.Prefab == null)
            {
                yield break;
            }

            yield return actor.Character.PlayAttackTask();
        }

        protected virtual IEnumerator VictoryTask()
        {
            // Battle BGM stops first, and the jingle plays through the BGM player rather than as a
            // sound effect.
            StopBattleBgm();
            if (_victoryJingle != null && GameSystem.Instance != null)
            {
                GameSystem.Instance.Sound.PlayBgm(_victoryJingle);
            }
            AddBattleLog("勝利！");
            yield break;
        }
        protected virtual IEnumerator DefeatTask()
        {
            StopBattleBgm();
            if (_defeatJingle != null && GameSystem.Instance != null)
            {
                GameSystem.Instance.Sound.PlayBgm(_defeatJingle);
            }
            AddBattleLog("敗北……");
            yield break;
        }
        protected virtual IEnumerator LevelUpTask()
        {
            if (_session == null)
            {
                yield break;
            }

            // Experience is adjusted by difficulty once, and the same amount goes to every player
            // unit.
            int acquiredExperience = GetDifficultyAdjustedExperience(_session.PlayerExperienceReward);
            AddBattleLog(string.Format("経験値を {0} 獲得した！", acquiredExperience));
            yield return WaitForLevelUpLogIntervalTask();

            // Results from any earlier battle are cleared here. SkillChangeTask later reads this
            // list, so it sees only this call's results.
            _levelUpResults.Clear();

            // Default settings are used when none are assigned.
            CharacterLevelUpSettings settings = _levelUpSettings ?? new CharacterLevelUpSettings();

            for (int i = 0; i < _session.PlayerUnits.Count; i++)
            {
                BattleUnit unit = _session.PlayerUnits[i];
                // Growth is calculated from the unit's own character data, not from a temporarily
                // copied one. The result is written into the unit's save data.
                CharacterLevelUpResult result = CharacterLevelUpCalculator.AddExperience(unit.Character.SaveData, GetOwnCharacterData(unit), acquiredExperience, settings);
                _levelUpResults.Add(result);
            }

            // First pass: level-up effects spawn for all levelled units together, before any log
            // lines. If no unit levelled, the task ends here without the sound effect or growth
            // logs.
            bool playedLevelUpEffect = false;
            for (int i = 0; i < _levelUpResults.Count; i++)
            {
                if (!_levelUpResults[i].HasLevelUp)
                {
                    continue;
                }

                playedLevelUpEffect = true;
                // The unit is looked up by instance ID; SpawnLevelUpEffect ignores a null unit.
                BattleUnit unit = _session.FindUnit(_levelUpResults[i].InstanceID);
                SpawnLevelUpEffect(unit);
            }

            if (!playedLevelUpEffect)
            {
                yield break;
            }

            // The level-up sound plays once, however many units levelled.
            PlayLevelUpSe();

            for (int i = 0; i < _levelUpResults.Count; i++)
            {
                CharacterLevelUpResult result = _levelUpResults[i];
                if (!result.HasLevelUp)
                {
                    continue;
                }

                // Each levelled unit gets its level log, then per-stat growth logs, and each line
                // is followed by the log interval wait.
                AddBattleLog(string.Format("{0} のレベルが {1} 上がった！", result.CharacterName, result.LevelIncrease));
                yield return WaitForLevelUpLogIntervalTask();
                yield return ShowStatGrowthLogsTask(result.TotalGrowth);
            }
        }
        private IEnumerator ShowStatGrowthLogsTask(CharacterStatGrowth growth)
        {
            // Stats are logged in this fixed order; stats that did not grow are skipped inside
            // ShowStatGrowthLogTask.
            yield return ShowStatGrowthLogTask("HP", growth.HpMax);
            yield return ShowStatGrowthLogTask("物理攻撃", growth.PhysicalAttack);
            yield return ShowStatGrowthLogTask("魔法攻撃", growth.MagicAttack);
            yield return ShowStatGrowthLogTask("早さ", growth.Speed);
            yield return ShowStatGrowthLogTask("スロット容量", growth.SlotCapacity);
        }

        private IEnumerator ShowStatGrowthLogTask(string statusName, int value)
        {
            // A stat growth of zero or less produces neither a log line nor a wait.
            if (value <= 0)
            {
                yield break;
            }

            AddBattleLog(string.Format("{0} が {1} 上がった！", statusName, value));
            yield return WaitForLevelUpLogIntervalTask();
        }

        private IEnumerator WaitForLevelUpLogIntervalTask()
        {
            // An interval of zero or less means no wait at all. WaitForSeconds runs on scaled
            // time.
            if (_levelUpLogIntervalSeconds <= 0f)
            {
                yield break;
            }

            yield return new WaitForSeconds(_levelUpLogIntervalSeconds);
        }

        private void SpawnLevelUpEffect(BattleUnit unit)
        {
            if (_levelUpEffectPrefab == null || unit == null)
            {
                return;
            }

            // The effect is parented to the character model when there is one, otherwise to the
            // placement's character root, so it follows the unit. The configured offset is applied
            // in that parent's local space.
            Transform parent = unit.Character.Prefab != null
                ? unit.Character.Prefab.transform
                : GetPlacement(unit).CharacterRoot;

            GameObject effect = Instantiate(_levelUpEffectPrefab, parent);
            effect.transform.localPosition = _levelUpEffectLocalPosition;

            // A lifetime of zero or less leaves the effect in the scene.
            if (_levelUpEffectLifetime > 0f)
            {
                Destroy(effect, _levelUpEffectLifetime);
            }
        }

        private void PlayLevelUpSe()
        {
            if (_levelUpSe == null || GameSystem.Instance == null)
            {
                return;
            }

            GameSystem.Instance.Sound.PlaySe(_levelUpSe);
        }
        protected virtual IEnumerator SkillChangeTask()
        {
            // There is nothing to do unless LevelUpTask ran and produced results.
            if (_session == null || _levelUpResults.Count <= 0)
            {
                yield break;
            }

            if (_skillSlotDisplayManager == null)
            {
                Debug.LogWarning("BattleSkillSlotDisplayManager is not assigned. Skill change presentation is skipped.", this);
                yield break;
            }
            CharacterSkillChangeSettings settings = _skillChangeSettings ?? new CharacterSkillChangeSettings();

            for (int i = 0, l = _levelUpResults.Count; i < l; i++)
            {
                CharacterLevelUpResult levelUpResult = _levelUpResults[i];
                // Null results are skipped. Units that did not level are skipped unless their new
                // level is at or above LevelMax, so max-level units still get a skill change.
                if(levelUpResult == null || (!levelUpResult.HasLevelUp && levelUpResult.NewLevel < CharacterStatsConstants.LevelMax)) continue;

                BattleUnit unit = _session.FindUnit(levelUpResult.InstanceID);
                if (unit == null)
                {
                    continue;
                }
                // レベルが上がっていたら上がった数だけ抽選する。レベル30に達していれば一回。
                int skillChangeCount = levelUpResult.HasLevelUp ? levelUpResult.LevelIncrease : 1;
                // Each change is numbered for the log; a LevelIncrease of 2 gives two draws
                // labelled (1/2) and (2/2).
                for (int changeIndex = 0; changeIndex < skillChangeCount; changeIndex++)
                {
                    yield return PlaySingleSkillChangeTask(unit, changeIndex + 1, skillChangeCount, settings);
                }
            }
        }

        private IEnumerator PlaySingleSkillChangeTask(BattleUnit unit, int currentChangeNumber, int totalChangeCount, CharacterSkillChangeSettings settings)
        {
            if (unit == null || unit.Character == null)
            {
                yield break;
            }

            OwnedCharacterSaveData saveData = unit.Character.SaveData;
            // The dice count comes from the number of skill slots in the save; see
            // GetSkillChangeDiceCount.
            int diceCount = GetSkillChangeDiceCount(saveData);
            if (diceCount <= 0)
            {
                AddBattleLog(unit.Name + " は技スロットを持っていない……。");
                yield break;
            }
            AddBattleLog(string.Format("{0} の技が変化！ ({1}/{2})", unit.Name, currentChangeNumber, totalChangeCount), BattleLogUI.BattleLogType.GetNew);
            // The player clicks to acknowledge the announcement before the slots are shown.
            yield return WaitForWorldClickTask();

            ShowSkillSlotsForSkillChange(unit, diceCount);

            BattleDiceRollResult diceRoll = null;
            // The roll is returned through the callback; a null afterwards means the dice task
            // broke its contract, and that is treated as an error.
            yield return RollSkillChangeDiceTask(diceCount, r => diceRoll = r);

            if (diceRoll == null)
            {
                throw new InvalidOperationException("Skill change dice roll result was not created.");
            }

            AddBattleLog(CreateDiceLog(unit, diceRoll));
            ShowActorDiceResult(unit, diceRoll.Total);

            // The dice total is used as a 1-based slot number to highlight the chosen slot.
            yield return _skillSlotDisplayManager.PlaySelectedSlotTask(diceRoll.Total, true);

            // 置換抽選に進む前に、直前までプレイヤーが見ていたダイス演出をまとめて消す。
            if (_battleDiceManager != null)
            {
                yield return _battleDiceManager.DeleteDiceTask();
            }

            // This converts the 1-based total to a 0-based slot index; for example, a total of 7
            // selects index 6.
            int slotIndex = diceRoll.Total - 1;

            // This is only a preview; the save is not changed until TryApplySkillChange runs after
            // confirmation. An error message is only logged, and the flow goes on by IsChanged.
            CharacterSkillChangeResult changeResult = _characterSkillChangeSelector.PreviewSkillChange(saveData, GetOwnCharacterData(unit), slotIndex, settings, _battleDifficulty);
            if (!string.IsNullOrEmpty(changeResult.ErrorMessage))
            {
                Debug.Log(changeResult.ErrorMessage);
            }

            if (changeResult.IsChanged)
            {
                // The new skill is shown in the slot before the player decides, so the slot
                // display must be restored if the change is not kept.
                yield return _skillSlotDisplayManager.PlaySkillChangedTask(slotIndex + 1, changeResult.NewSkill);
                AddBattleLog(changeResult.OldSkillName + " が " + changeResult.NewSkillName + " に変化しようとしている！");

                if (_skillChangeResultWaitSeconds > 0f)
                {
                    yield return new WaitForSeconds(_skillChangeResultWaitSeconds);
                }

                bool isConfirmed = false;
                // The player's choice is returned through the callback.
                yield return ShowSkillChangeConfirmTask(unit, changeResult, saveData, result => isConfirmed = result);

                if (isConfirmed)
                {
                    string errorMessage;
                    if (_characterSkillChangeSelector.TryApplySkillChange(saveData, GetOwnCharacterData(unit), changeResult, out errorMessage))
                    {
                        AddBattleLog(changeResult.NewSkillName + " に変更した！", BattleLogUI.BattleLogType.GetNew);
                    }
                    else
                    {
                        Debug.LogWarning(errorMessage, this);
                        // 万が一保存更新に失敗した場合も、表示を戻して状態を一致させる。
                        yield return _skillSlotDisplayManager.PlaySkillChangedTask(slotIndex + 1, changeResult.OldSkill);
                        AddBattleLog("技の変更に失敗したため、元の技へ戻した……。");
                    }
                }
                else
                {
                    // 決定画面で元の技へ戻す操作がされたため、スロット上の表示を戻してから元の技名を知らせる。
                    yield return _skillSlotDisplayManager.PlaySkillChangedTask(slotIndex + 1, changeResult.OldSkill);
                    AddBattleLog(changeResult.OldSkillName + " のままにした。");
                }
            }
            else
            {
                // When nothing changed, the failure is logged and, after the optional wait, a
                // click is required before closing.
                AddBattleLog(CreateSkillChangeFailureLog(changeResult));

                if (_skillChangeResultWaitSeconds > 0f)
                {
                    yield return new WaitForSeconds(_skillChangeResultWaitSeconds);
                }
                AddBattleLog("クリックして次へ進んでください。");
                yield return WaitForWorldClickTask();
            }

            // 最後にスロット表示を閉じる。
            yield return _skillSlotDisplayManager.CloseSlotsTask();
        }
    

        private IEnumerator ShowSkillChangeConfirmTask(BattleUnit unit, CharacterSkillChangeResult changeResult, OwnedCharacterSaveData saveData, Action<bool> completed)
        {
            if (completed == null)
            {
                // A missing callback throws before any UI is created.
                throw new ArgumentNullException(nameof(completed));
            }

            // Results with no change report false without showing any UI.
            if (changeResult == null || !changeResult.IsChanged)
            {
                completed(false);
                yield break;
            }

            if (_skillChangeConfirmUIPrefab == null)
            {
                // Without a prefab the change is reported as confirmed, so the caller applies it
                // to the save.
                Debug.LogWarning("BattleSkillChangeConfirmUI prefab is not assigned. The previewed skill change is accepted automatically.", this);
                completed(true);
                yield break;
            }

            // Any leftover instance is removed first, so at most one confirm UI exists.
            ClearSkillChangeConfirmUI();

            Transform parent = _skillChangeConfirmUIRoot != null
                ? _skillChangeConfirmUIRoot
                : transform;

            _skillChangeConfirmUIInstance =
                Instantiate(_skillChangeConfirmUIPrefab, parent, false);

            bool isConfirmed = false;

            string message =
                CreateSkillChangeConfirmMessage(changeResult, saveData);

            // The face comes from the save's own character ID.
            Sprite faceSprite = unit == null || unit.Character == null
                ?null : ResourceSpriteProvider.CharacterFace(unit.Character.SaveData.CharacterID);

            // The finally block destroys the UI when the decision ends, and also if an exception
            // escapes the wait or the iterator is disposed while suspended there.
            try
            {
                yield return _skillChangeConfirmUIInstance
                    .WaitForDecisionTask(message,"この技に決める","元の技に戻す",faceSprite,result =>isConfirmed = result);
            }
            finally
            {
                ClearSkillChangeConfirmUI();
            }

            // The result is reported only after the UI has been cleared.
            completed(isConfirmed);
        }
        private string CreateSkillChangeConfirmMessage(
            CharacterSkillChangeResult changeResult,
            OwnedCharacterSaveData saveData)
        {
            // The message lists the old skill with its cost and details, an arrow, the new skill,
            // then a summary of the affected reel.
            System.Text.StringBuilder builder =new();
            builder.AppendLine(
                changeResult.OldSkillName +
                " " +
                $"(コスト {changeResult.OldSkill?.Cost ?? 0})");
            AppendSkillChangeDetails(builder,changeResult.OldSkill);
            builder.AppendLine("　　↓");
            builder.AppendLine(
                changeResult.NewSkillName +
                " " +
                $"(コスト {changeResult.NewSkill?.Cost ?? 0})");
                AppendSkillChangeDetails(builder,changeResult.NewSkill);

            // Without save data, the reel summary cannot be built, and the message ends with the
            // question only.
            if (saveData == null)
            {
                builder.Append("この技に変更しますか？");
                return builder.ToString();
            }

            // The reel runs from reelIndex × SlotsPerReel up to the next reel's first slot, cut
            // short at SkillCount when the last reel is only partly filled.
            int reelIndex =
                CharacterSkillSlotService.GetReelIndexForSlot(
                    changeResult.SlotIndex
                );

            int firstSlotIndex =
                reelIndex * CharacterSkillSlotService.SlotsPerReel;

            int endSlotIndex =
                Math.Min(
                    firstSlotIndex + CharacterSkillSlotService.SlotsPerReel,
                    saveData.SkillCount
                );

            int totalCost = 0;

            builder.AppendLine();
            builder.AppendLine($"【{reelIndex + 1}リールの技】");

            for (
                int slotIndex = firstSlotIndex;
                slotIndex < endSlotIndex;
                slotIndex++
            )
            {
                // The changed slot uses the new skill, so the total shows the reel's cost after
                // the change; other slots come from the database by saved ID.
                SkillData skill =
                    slotIndex == changeResult.SlotIndex
                        ? changeResult.NewSkill
                        : _skillDatabase.GetData(
                            saveData.GetSkillID(slotIndex)
                        );

                // Empty or unknown slots count as cost 0 and are labelled as empty slots.
                int skillCost = skill?.Cost ?? 0;
                totalCost += skillCost;

                // An arrow marks the slot being changed; other slots get a bullet.
                builder.Append(
                    slotIndex == changeResult.SlotIndex
                        ? "▶ "
                        : "・ "
                );

                builder.Append(skill?.SlotName ?? "空のスロット");
                builder.AppendLine($"　コスト {skillCost}");
            }

            // The total is shown against the reel capacity; this method only displays both and
            // does not compare them.
            builder.Append($"合計コスト {totalCost} / ");
            builder.Append($"容量 {saveData.Stats.GetReelCapacity(reelIndex)}");

            return builder.ToString();
        }
        private static void AppendSkillChangeDetails(
            System.Text.StringBuilder builder,
            SkillData skill)
        {
            // Null input adds nothing.
            if (builder == null || skill == null)
            {
                return;
            }

            // The description is added only when it is not blank, and it is trimmed.
            if (!string.IsNullOrWhiteSpace(skill.Description))
            {
                builder.Append("効果：");
                builder.AppendLine(skill.Description.Trim());
            }

            if (skill.Effects == null)
            {
                return;
            }

            for (int index = 0; index < skill.Effects.Count; index++)
            {
                // Damage lines show magic or physical and the multiplier with up to two decimals;
                // 1.5 gives "×1.5" and 2 gives "×2".
                if (skill.Effects[index] is DamageSkillEffectData damageEffect)
                {
                    string attackTypeName =
                        damageEffect.AttackType == AttackType.Magic
                            ? "魔法"
                            : "物理";

                    builder.Append(
                        "威力："
                        + attackTypeName
                        + " "
                        + "×"
                        + damageEffect.Multiplier.ToString("0.##")
                    );

                    // The hit count is added only above 1, giving for example "威力：物理 ×1.5 × 3回".
                    if (skill.ExecutionCount > 1)
                    {
                        builder.Append($" × {skill.ExecutionCount}回");
                    }

                    builder.AppendLine();
                    continue;
                }

                // Heal lines show the multiplier with no hit count; other effect types add
                // nothing.
                if (
                    skill.Effects[index]
                    is HealSkillEffectData healEffect)
                {
                    builder.AppendLine(
                        "回復力："
                        + "×"
                        + healEffect.Multiplier.ToString("0.##")
                    );
                }
            }
        }
        private void ClearSkillChangeConfirmUI()
        {
            // Clearing the field makes repeated calls harmless no-ops.
            if (_skillChangeConfirmUIInstance == null)
            {
                return;
            }

            Destroy(_skillChangeConfirmUIInstance.gameObject);
            _skillChangeConfirmUIInstance = null;
        }
        private IEnumerator RollSkillChangeDiceTask(int diceCount, Action<BattleDiceRollResult> completed)
        {
            if (completed == null)
            {
                throw new ArgumentNullException(nameof(completed));
            }

            // ダイス振り操作は、通常の技コマンド前のダイス表示と同じ下段の一行欄に出す。
            AddBattleLog("クリックしてダイスを振ってください。");

            // Without a dice manager, the player clicks and a temporary roll is used instead of
            // physical dice.
            if (_battleDiceManager == null)
            {
                yield return WaitForWorldClickTask();
                completed(CreateTemporaryDiceRoll(diceCount));
                yield break;
            }

            DiceRollResult physicalResult = null;
            // The roll finishes on the input predicate, and the result is returned through the
            // callback.
            yield return _battleDiceManager.RollDiceTask(diceCount, IsSkillChangeDiceRollInputPressed, 0, result => physicalResult = result);

            if (physicalResult == null)
            {
                throw new InvalidOperationException("Physical skill change dice roll did not create a result.");
            }

            // The physical dice numbers are wrapped in the battle roll result used for the slot
            // choice.
            completed(new BattleDiceRollResult(physicalResult.Numbers));
        }

        private bool IsSkillChangeDiceRollInputPressed()
        {
            // During auto battle every check counts as pressed; otherwise only a left click not
            // over UI counts.
            return _isAutoBattleActive || (Input.GetMouseButtonDown(0) && !IsPointerOverUI());
        }

        private IEnumerator WaitForWorldClickTask()
        {
            // マウスの押下を見る前に1フレーム待つ。
            // 技データを表示した直後と、このクリック待ちが同じフレームに走ると、
            // 1クリックで技データ表示と技変更演出の両方が始まることがある。
            yield return null;

            while (true)
            {
                // 自動進行中はクリック判定をスキップして、同じSkillChangeTask()を自動入力だけで最後まで通す。
                if (_isAutoBattleActive)
                {
                    // In auto battle each click wait becomes one real-time second, unaffected by
                    // timeScale.
                    yield return new WaitForSecondsRealtime(1f);
                    yield break;
                }

                // Only a left click that is not over UI ends the wait.
                if (Input.GetMouseButtonDown(0) && !IsPointerOverUI())
                {
                    yield break;
                }
                yield return null;
            }
        }

        private void ShowSkillSlotsForSkillChange(BattleUnit unit, int diceCount)
        {
            if (_skillSlotDisplayManager == null || unit == null)
            {
                return;
            }

            // The owned skills are built from the save's skill IDs, and the dice count is passed
            // along for display.
            _skillSlotDisplayManager.ShowSkills(CreateOwnedSkillList(unit, unit.Character.SaveData.SkillIDs), diceCount);
        }

        /// <summary>
        /// The unit's own data, from its save: after 8本足の大変化, unit.Character.CharacterData is
        /// the copied character's until the battle ends.
        /// </summary>
        private CharacterData GetOwnCharacterData(BattleUnit unit) =>
            _request.CharacterDatabase.GetRequiredData(unit.Character.SaveData.CharacterID);

        private static int GetSkillChangeDiceCount(OwnedCharacterSaveData saveData)
        {
            if (saveData == null || saveData.SkillCount <= 0)
            {
                return 0;
            }

            // One die per six slots, rounded up and clamped to 1–4: 6 slots give 1 die, 7 give 2,
            // 13 give 3, and 30 would give 5 but is limited to 4.
            return Mathf.Clamp(Mathf.CeilToInt(saveData.SkillCount / 6f), 1, 4);
        }

        private static string CreateSkillChangeFailureLog(CharacterSkillChangeResult result)
        {
            if (result == null)
            {
                return "技は変化しなかった……。";
            }

            // A blank old skill name is shown as an empty slot.
            string oldSkillName = string.IsNullOrWhiteSpace(result.OldSkillName) ? "空のスロット" : result.OldSkillName;
            return oldSkillName + " は変化しなかった……。";
        }
        protected virtual IEnumerator EndBattleTask(BattleResult result)
        {
            // One frame is skipped so a click from the same frame is not reused. The wait then
            // needs a real left click anywhere: there is no UI check and no auto-battle bypass.
            yield return null;
            while (!Input.GetMouseButtonDown(0))
            {
                yield return null;
            }
            // The battle is cleared and home BGM starts before the UI hides in 0.1 s steps. The
            // camera returns to its start pose last, and the coroutine ends only when that
            // finishes.
            ClearBattle();
            PlayHomeBgm();
            _turnUIFX.PlayHide();
            _escapeButtonFX?.PlayHide();
            yield return new WaitForSeconds(0.1f);
            _logUIFX.PlayHide();
            yield return new WaitForSeconds(0.1f);
            _partyDiceCountFX.PlayHide();
            _enemiesDiceCountFX.PlayHide();
            yield return new WaitForSeconds(0.1f);
            _partyAreaFX.PlayHide();
            _enemiesAreaFX.PlayHide();
            yield return new WaitForSeconds(0.1f);
            _backgroundFX.PlayHide();
            yield return new WaitForSeconds(0.1f);
            yield return _cameraPoseTransition.PlayEndToStartRoutine();
        }
        private IEnumerator PlaySkillEffectTask(SkillData skill, IReadOnlyList<SkillBattleCharacter> targets)
        {
            // Nothing plays without targets or an effect prefab ID.
            if (targets == null || targets.Count <= 0 || string.IsNullOrWhiteSpace(skill.EffectPrefabID))
            {
                yield break;
            }

            GameObject effectPrefab = null;
            // The prefab loads through a callback; null afterwards means it could not be found.
            yield return _assetLoader.LoadEffectPrefabTask(skill.EffectPrefabID,loaded => effectPrefab = loaded);
            if (effectPrefab == null)
            {
                LogMissingEffectPrefab(skill.EffectPrefabID);
                yield break;
            }

            // At least one round runs. Each round spawns the effect on every target and then
            // waits; for example, 3 executions on 2 targets give 6 effects and 3 waits.
            int hitCount = Mathf.Max(1, skill.ExecutionCount);
            for (int hit = 0; hit < hitCount; hit++)
            {
                for (int index = 0; index < targets.Count; index++)
                {
                    SpawnSkillEffect(effectPrefab, targets[index]);
                }

                if (_effectWaitSeconds > 0f)
                {
                    yield return new WaitForSeconds(_effectWaitSeconds);
                }
            }
        }
        private IEnumerator PlayPostExecutionEffectIfNeededTask(SkillData skill,SkillExecutionResult result)
        {
            if (string.IsNullOrWhiteSpace(skill.EffectPrefabID))
            {
                yield break;
            }

            GameObject effectPrefab = null;
            yield return _assetLoader.LoadEffectPrefabTask(skill.EffectPrefabID,loaded => effectPrefab = loaded);

            if (effectPrefab == null)
            {
                LogMissingEffectPrefab(skill.EffectPrefabID);
                yield break;
            }

            // 同じ対象へ複数の効果結果が返っても、その後処理エフェクトは一度だけ表示する。
            HashSet<SkillBattleCharacter> spawnedTargets = new HashSet<SkillBattleCharacter>();

            for (int index = 0; index < result.EffectResults.Count; index++)
            {
                SkillBattleCharacter target = result.EffectResults[index].Target;
                // HashSet.Add returns false for a target already handled; null targets are
                // skipped.
                if (target != null && spawnedTargets.Add(target))
                {
                    SpawnSkillEffect(effectPrefab, target);
                }
            }

            // One wait follows all the spawns rather than one per target.
            if (_effectWaitSeconds > 0f)
            {
                yield return new WaitForSeconds(_effectWaitSeconds);
            }
        }
        /// <summary>
        /// くノ一魂発動時、対象ユニットへPowerエフェクトを出す。
        /// Prefabが未設定の場合はResourcesから読み込む。
        /// </summary>
        private void SpawnKunoichiPowerEffect(BattleUnit unit)
        {
            // The effect needs the unit's skill character as its spawn target.
            if (unit == null || unit.SkillCharacter == null)
            {
                return;
            }

            if (_kunoichiPowerEffectPrefab == null)
            {
                // The loaded prefab is cached in the field for later calls. If the load fails, it
                // is tried again on the next call.
                _kunoichiPowerEffectPrefab = Resources.Load<GameObject>("Battle/Effect/Power");
            }

            if (_kunoichiPowerEffectPrefab == null)
            {
                Debug.LogWarning("くノ一魂用のPowerエフェクトが見つかりません。Resources/Battle/Effect/Power.prefabを確認してください。", this);
                return;
            }

            SpawnSkillEffect(_kunoichiPowerEffectPrefab, unit.SkillCharacter);
        }
    }
}
