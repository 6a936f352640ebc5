/*
 * Shows a chapter's stages as buttons on a pan-and-zoom map of Japan, lets the player pick one to
 * see its description and the enemies the current formation would meet, and starts a battle at the
 * chosen difficulty. OnOpened resolves the chapter, wires the battle, back and map-reset buttons,
 * builds the difficulty controls, restores the map view and then builds the stage buttons in
 * Refresh. OnClosing saves the view and unhooks the listeners OnOpened added. Pan position and
 * zoom are kept per chapter ID in a static dictionary and mirrored to PlayerPrefs, so a reopen or
 * a later session starts where the player left off. Select sets _selected, which StartBattleDirect
 * needs before it pushes the battle screen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;
using Game.Character;
using Game.App.Content;
using Game.App.Navigation;
using Game.App.Save;
using Game.App.UI;

namespace Game.App.Screens
{
    public sealed class JapanMapScreenController : UIScreenBase
    {
        [SerializeField] private DynamicButtonList _stageButtons;
        [SerializeField] private PanZoomMapController _panZoom;
        [SerializeField] private InfoPanelView _info;
        [SerializeField] private Text _enemyText;
        [SerializeField] private Button _battle;
        [SerializeField] private Button _back;
        /// <summary>
        /// Not assigned in the inspector; EnsureResetMapScaleButton makes it from a copy of _back.
        /// </summary>
        private Button _resetMapScaleButton;
        /// <summary>
        /// Static, so the sprite made from the loaded texture is created once and shared by every
        /// instance and every later open.
        /// </summary>
        private static Sprite _difficultyButtonSprite;
        /// <summary>
        /// A non-null first slot marks the difficulty buttons as already built, which stops
        /// BuildDifficultyButtons from running again.
        /// </summary>
        private readonly Button[] _difficultyButtons = new Button[3];
        /// <summary>
        /// Index i here pairs with index i of _difficultyButtons, and RefreshDifficultyButtons
        /// relies on that pairing; index 1 (Take) is placed directly above the battle button.
        /// </summary>
        private readonly BattleDifficulty[] _difficultyButtonDifficulties = new[] { BattleDifficulty.Matsu, BattleDifficulty.Take, BattleDifficulty.Ume };
        private Text _difficultyTitle;
        private Text _difficultyHint;

        [Header("Editor")]
        [Tooltip("ONにしてPlayすると、ボタンをドラッグして手調整できる。調整後はコンポーネント右上(⋮)メニューの Dump Stage Positions で座標を出力する。")]
        [SerializeField] private bool _editPlacement;

        [Header("Stage Button")]
        [Tooltip("都道府県ボタンの表示サイズ。マップ全体表示時はPanZoom側のScaleが適用される。")]
        [SerializeField] private Vector2 _stageButtonSize = new Vector2(220f, 84f);

        private ChapterDefinition _chapter;
        /// <summary>
        /// Null until Select accepts a playable stage; while it is null StartBattleDirect does
        /// nothing.
        /// </summary>
        private JapanStageDefinition _selected;
        /// <summary>
        /// Each chapter stores three floats under this prefix plus its key and ".Scale",
        /// ".PositionX" or ".PositionY".
        /// </summary>
        private const string MapViewPreferencePrefix = "Game.JapanMap.View.";
        /// <summary>
        /// Static, so views survive the screen being closed and reopened within one run; ordinal
        /// comparison matches chapter IDs exactly and case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, MapViewState> ViewStates = new Dictionary<string, MapViewState>(StringComparer.Ordinal);

        private struct MapViewState
        {
            public Vector2 AnchoredPosition;
            public float Scale;
        }

        /// <summary>
        /// The chapter must be set before RestoreMapView, whose key depends on it, and before
        /// Refresh. With no JapanMapPayload or a null Chapter it falls back to the catalog's first
        /// chapter.
        /// </summary>
        public override void OnOpened(object payload)
        {
            _chapter = (payload as JapanMapPayload)?.Chapter ?? Context.Config.ChapterCatalog.Chapters[0];
            _battle.onClick.AddListener(StartBattleDirect);
            // Difficulty buttons clone _battle; the build step clears the listeners the clones copy
            // from it.
            BuildDifficultyButtons();
            EnsureResetMapScaleButton();
            // EnsureResetMapScaleButton leaves the field null when _back is missing, hence the
            // null-conditional.
            _resetMapScaleButton?.onClick.AddListener(ResetMapScale);
            _back.onClick.AddListener(()=>Flow.Back());
            // The view is restored before the stage buttons are built.
            RestoreMapView();
            Refresh();
        }

        /// <summary>
        /// Saves first, while the pan-zoom still holds the current view. Only the listeners
        /// OnOpened added are removed from _battle and the reset button, so a reopen does not stack
        /// duplicates, while _back loses all of its listeners. Difficulty button listeners stay,
        /// since those buttons are built once and kept.
        /// </summary>
        public override void OnClosing()
        {
            SaveMapView();

            if (_battle != null)
            {
                _battle.onClick.RemoveListener(StartBattleDirect);
            }

            if (_back != null)
            {
                _back.onClick.RemoveAllListeners();
            }

            if (_resetMapScaleButton != null)
            {
                _resetMapScaleButton.onClick.RemoveListener(ResetMapScale);
            }
        }

        /// <summary>
        /// Runs once: a copy of _back placed under this screen gives the reset button the same
        /// look. Its listeners are cleared before OnOpened attaches ResetMapScale.
        /// </summary>
        private void EnsureResetMapScaleButton()
        {
            if (_resetMapScaleButton != null || _back == null)
            {
                return;
            }

            GameObject buttonObject = Instantiate(_back.gameObject, transform, false);
            buttonObject.name = "ResetMapScaleButton";
            buttonObject.SetActive(true);
            // Last sibling draws on top of the screen's other children.
            buttonObject.transform.SetAsLastSibling();
            _resetMapScaleButton = buttonObject.GetComponent<Button>();
            _resetMapScaleButton.onClick.RemoveAllListeners();

            RectTransform rect = buttonObject.GetComponent<RectTransform>();
            // Anchors and pivot at (0,1) pin the button to the top-left corner, so (30,-120) puts
            // its top-left 30 units right of and 120 below that corner.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(30f, -120f);
            rect.sizeDelta = new Vector2(280f, 74f);

            // Every Text in the copy, inactive ones included, gets the reset label, so no text
            // from _back is left showing.
            Text[] texts = buttonObject.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                texts[i].text = "拡大率を戻す";
                texts[i].fontSize = 26;
                texts[i].alignment = TextAnchor.MiddleCenter;
            }
        }

        /// <summary>
        /// Saves right after the reset so that RestoreMapView later finds the reset view and not
        /// the older stored one.
        /// </summary>
        private void ResetMapScale()
        {
            if (_panZoom == null)
            {
                return;
            }

            _panZoom.ResetView();
            SaveMapView();
        }

        /// <summary>
        /// Looks first in the in-memory ViewStates, then in PlayerPrefs, caching a hit in
        /// ViewStates, and resets the view when neither holds an entry for this chapter.
        /// </summary>
        private void RestoreMapView()
        {
            if (_panZoom == null)
            {
                return;
            }

            string stateKey = GetViewStateKey();
            if (ViewStates.TryGetValue(stateKey, out MapViewState state))
            {
                _panZoom.SetView(state.AnchoredPosition, state.Scale);
            }
            else if (TryLoadPersistentMapView(stateKey, out state))
            {
                ViewStates[stateKey] = state;
                _panZoom.SetView(state.AnchoredPosition, state.Scale);
            }
            else
            {
                _panZoom.ResetView();
            }
        }

        private void SaveMapView()
        {
            // When the pan-zoom is missing or TryGetView reports no view, nothing is written, so
            // stored states are never overwritten by a failed read.
            if (_panZoom == null || !_panZoom.TryGetView(out Vector2 position, out float scale))
            {
                return;
            }

            string stateKey = GetViewStateKey();
            MapViewState state = new MapViewState
            {
                AnchoredPosition = position,
                Scale = scale
            };
            ViewStates[stateKey] = state;
            SavePersistentMapView(stateKey, state);
        }

        /// <summary>
        /// The Scale key alone decides whether a stored view exists; a missing PositionX or
        /// PositionY reads as 0. Any NaN or infinite value rejects the whole entry, so
        /// RestoreMapView falls back to ResetView.
        /// </summary>
        private static bool TryLoadPersistentMapView(string key, out MapViewState state)
        {
            state = default;
            string prefix = MapViewPreferencePrefix + key + ".";
            if (!PlayerPrefs.HasKey(prefix + "Scale"))
            {
                return false;
            }

            float scale = PlayerPrefs.GetFloat(prefix + "Scale");
            float x = PlayerPrefs.GetFloat(prefix + "PositionX");
            float y = PlayerPrefs.GetFloat(prefix + "PositionY");
            if (float.IsNaN(scale) || float.IsInfinity(scale)
                || float.IsNaN(x) || float.IsInfinity(x)
                || float.IsNaN(y) || float.IsInfinity(y))
            {
                return false;
            }

            state = new MapViewState
            {
                AnchoredPosition = new Vector2(x, y),
                Scale = scale
            };
            return true;
        }

        private static void SavePersistentMapView(string key, MapViewState state)
        {
            string prefix = MapViewPreferencePrefix + key + ".";
            PlayerPrefs.SetFloat(prefix + "Scale", state.Scale);
            PlayerPrefs.SetFloat(prefix + "PositionX", state.AnchoredPosition.x);
            PlayerPrefs.SetFloat(prefix + "PositionY", state.AnchoredPosition.y);
            // Writes to disk now instead of leaving it to the end of the session.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Saving on pause as well as on quit keeps the view when the app is suspended and then
        /// ended.
        /// </summary>
        private void OnApplicationPause(bool isPaused)
        {
            if (isPaused)
            {
                SaveMapView();
            }
        }

        private void OnApplicationQuit()
        {
            SaveMapView();
        }

        private string GetViewStateKey()
        {
            // Chapters with a null, empty or blank ID all share the one fallback key.
            if (!string.IsNullOrWhiteSpace(_chapter?.ID))
            {
                return _chapter.ID;
            }
            return "__default_japan_map";
        }

        /// <summary>
        /// Clears the buttons, the info panel and the enemy text, then rebuilds a button for every
        /// stage of the chapter; the battle button stays hidden until Select picks a playable
        /// stage.
        /// </summary>
        private void Refresh()
        {
            _stageButtons.Clear();
            _info.Hide();
            _enemyText.text = "";
            _battle.gameObject.SetActive(false);
            for (int i = 0; i < _chapter.JapanStages.Count; i++)
            {
                // Declared inside the loop, so each button's click and drag closure captures its
                // own stage.
                JapanStageDefinition stage = _chapter.JapanStages[i];
                MapStageProgressSaveData progress = Context.Save.GetStageProgress(stage.StageID);
                bool locked = !DemoBuildRules.CanPlayStage(stage.StageID);
                JapanMapEntry mapEntry = Context.StaticData.GetJapanMapEntry(stage.StageID);
                // Cleared stages get a star, stages not yet unlocked in progress get a cross, and
                // unlocked uncleared stages get no mark; without a map entry the stage ID stands
                // in as the name.
                string prefix = progress.IsCleared ? "★ " : progress.IsUnlocked ? "" : "× ";
                string name = prefix + (mapEntry?.Name ?? stage.StageID);
                // The last argument is true for unlocked stages and also for stages the demo rules
                // block, so those can still be pressed and Select answers with the trial notice.
                var button = _stageButtons.AddAt(name, stage.MapPosition, () => Select(stage), progress.IsUnlocked || locked);
                button.RectTransform.sizeDelta = _stageButtonSize;
                // Scaled to 40% after sizing, so the default 220×84 draws at 88×33.6 before the
                // pan-zoom scale applies.
                button.RectTransform.localScale = Vector3.one * 0.4f;
                if (_editPlacement)
                {
                    // A dragged button's new place is kept on its stage for Dump Stage Positions.
                    button.gameObject.AddComponent<StagePlacementDragger>().Init(position => stage.MapPosition = position);
                }
            }
        }

        /// <summary>
        /// Logs every stage's map position as a line of RuntimeDefaultContentFactory's stage list.
        /// </summary>
        [ContextMenu("Dump Stage Positions")]
        private void DumpStagePositions()
        {
            var lines = new System.Text.StringBuilder();
            foreach (JapanStageDefinition stage in _chapter.JapanStages)
            {
                // Invariant formatting keeps "." as the decimal separator whatever the machine
                // locale, and 0.# rounds to at most one decimal, so 123.456 prints as 123.5 and 80
                // as 80.
                lines.AppendLine(FormattableString.Invariant($"Add(stages, \"{stage.StageID}\", {stage.MapPosition.x:0.#}f, {stage.MapPosition.y:0.#}f);"));
            }
            Debug.Log(lines.ToString());
        }
        /// <summary>
        /// A stage the demo rules block clears the selection and shows the trial notice with the
        /// battle button hidden. Otherwise the stage becomes _selected, the panel shows its name,
        /// description and cleared state, and the enemy list is built for the current formation.
        /// </summary>
        private void Select(JapanStageDefinition stage)
        {
            if (stage == null)
            {
                return;
            }
            if (!DemoBuildRules.CanPlayStage(stage.StageID))
            {
                _selected = null;
                _info.Show("【体験版はここまで！】", "体験版で遊べるのは関東地方のみです。", null, false);
                _enemyText.text = "";
                _battle.gameObject.SetActive(false);
                return;
            }
            _selected = stage;
            JapanMapEntry mapEntry = Context.StaticData.GetJapanMapEntry(stage.StageID);
            MapStageProgressSaveData progress = Context.Save.GetStageProgress(stage.StageID);
            // With no map entry the description part is null, which concatenation treats as empty,
            // so the text starts at the newline.
            _info.Show(mapEntry?.Name ?? stage.StageID, mapEntry?.Description + "\n" + (progress.IsCleared ? "攻略済み" : "未攻略"), null, false);

            string enemyText = "";
            int enemyCount = 0;
            // Each enemy entry can resolve differently, or to nothing, depending on which
            // characters are in the active formation.
            HashSet<string> formationCharacterIDs = GetActiveFormationCharacterIDs();
            for (int i = 0; i < stage.Enemies.Count; i++)
            {
                // Null entries and null results are skipped and not numbered: three entries whose
                // second resolves to null are listed as "1." and "2.".
                StageEnemyDefinition resolvedEnemy = stage.Enemies[i]?.ResolveForParty(formationCharacterIDs);
                if (resolvedEnemy == null)
                {
                    continue;
                }

                CharacterData characterData = Context.StaticData.Characters.GetData(resolvedEnemy.CharacterID);
                enemyCount++;
                enemyText += $"{enemyCount}. " + (characterData?.Name ?? resolvedEnemy.CharacterID) + "\n";
            }

            // With nothing resolved, the list becomes a note that this formation meets no enemies
            // and that another formation may bring special ones.
            if (enemyCount == 0)
            {
                enemyText = "現在の編成では出現する敵がいません。\n編成を変更すると特殊な敵が出現する場合があります。";
            }

            _enemyText.text = enemyText;
            _battle.gameObject.SetActive(true);
        }

        /// <summary>
        /// Returns the character IDs, not instance IDs, of filled slots whose owned character is
        /// found; repeats collapse into one entry, and with no active formation the set is empty.
        /// </summary>
        private HashSet<string> GetActiveFormationCharacterIDs()
        {
            HashSet<string> characterIDs = new HashSet<string>(StringComparer.Ordinal);
            BattleFormationSaveData activeFormation = Context.Save.GetActiveFormation();
            if (activeFormation == null)
            {
                return characterIDs;
            }

            activeFormation.NormalizeSlots(3);
            for (int slotIndex = 0; slotIndex < activeFormation.CharacterInstanceIDs.Count; slotIndex++)
            {
                string instanceID = activeFormation.CharacterInstanceIDs[slotIndex];
                if (string.IsNullOrWhiteSpace(instanceID))
                {
                    continue;
                }

                OwnedCharacterSaveData ownedCharacter = Context.Save.FindOwned(instanceID);
                if (ownedCharacter != null && !string.IsNullOrWhiteSpace(ownedCharacter.CharacterID))
                {
                    characterIDs.Add(ownedCharacter.CharacterID);
                }
            }

            return characterIDs;
        }

        /// <summary>
        /// Pushes the battle only when a playable stage is selected and at least one slot holds an
        /// instance ID that FindOwned resolves; otherwise the formation-required message is shown.
        /// The difficulty saved at this moment goes into the payload.
        /// </summary>
        private void StartBattleDirect()
        {
            if (_selected == null || !DemoBuildRules.CanPlayStage(_selected.StageID))
            {
                return;
            }

            BattleFormationSaveData activeFormation = Context.Save.GetActiveFormation();
            if (activeFormation == null)
            {
                ShowFormationRequiredMessage();
                return;
            }

            activeFormation.NormalizeSlots(3);
            bool hasAssignedDisplayedCharacter = false;
            for (int slotIndex = 0; slotIndex < activeFormation.CharacterInstanceIDs.Count; slotIndex++)
            {
                string instanceID = activeFormation.CharacterInstanceIDs[slotIndex];
                if (string.IsNullOrWhiteSpace(instanceID))
                {
                    continue;
                }

                OwnedCharacterSaveData ownedCharacter = Context.Save.FindOwned(instanceID);
                if (ownedCharacter != null)
                {
                    hasAssignedDisplayedCharacter = true;
                    // One owned character is enough, so the scan stops at the first.
                    break;
                }
            }

            if (!hasAssignedDisplayedCharacter)
            {
                ShowFormationRequiredMessage();
                return;
            }

            Flow.Push(GameScreenType.Battle, new BattleLaunchPayload(_chapter, _selected, activeFormation.ID, Context.Save.Current.BattleDifficulty));
        }

        /// <summary>
        /// Missing _battle or an already filled first slot stops the build. Each clone of _battle
        /// becomes one difficulty button, and the lambda captures the loop-local difficulty so each
        /// button selects its own.
        /// </summary>
        private void BuildDifficultyButtons()
        {
            if (_battle == null || _difficultyButtons[0] != null)
            {
                return;
            }

            RectTransform battleRect = _battle.GetComponent<RectTransform>();
            Transform parent = _battle.transform.parent;
            Sprite difficultySprite = LoadDifficultyButtonSprite();
            BuildDifficultyTitle(parent, battleRect);

            for (int i = 0; i < _difficultyButtonDifficulties.Length; i++)
            {
                BattleDifficulty difficulty = _difficultyButtonDifficulties[i];
                Button button = Instantiate(_battle, parent);
                button.name = $"Difficulty{difficulty}";
                button.gameObject.SetActive(true);
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => SelectDifficulty(difficulty));

                RectTransform rect = button.GetComponent<RectTransform>();
                rect.anchorMin = battleRect.anchorMin;
                rect.anchorMax = battleRect.anchorMax;
                rect.pivot = battleRect.pivot;
                rect.sizeDelta = new Vector2(112f, 40f);
                // (i - 1) * 120 places the three buttons at -120, 0 and +120 horizontally, all 120
                // above the battle button; at 112 wide that leaves 8 units between neighbours.
                rect.anchoredPosition = battleRect.anchoredPosition + new Vector2((i - 1) * 120f, 120f);

                Image image = button.targetGraphic as Image;
                // Without the sprite the clones keep _battle's own image.
                if (image != null && difficultySprite != null)
                {
                    image.sprite = difficultySprite;
                    image.type = Image.Type.Sliced;
                    image.preserveAspect = false;
                }

                Text label = button.GetComponentInChildren<Text>(true);
                if (label != null)
                {
                    // Stretches the label over the whole button with zero offsets so the text
                    // stays centred at the new size.
                    RectTransform labelRect = label.GetComponent<RectTransform>();
                    labelRect.anchorMin = Vector2.zero;
                    labelRect.anchorMax = Vector2.one;
                    labelRect.pivot = new Vector2(0.5f, 0.5f);
                    labelRect.offsetMin = Vector2.zero;
                    labelRect.offsetMax = Vector2.zero;
                    label.text = BattleDifficultySettings.GetDisplayName(difficulty);
                    label.fontSize = 24;
                    label.color = Color.white;
                    label.alignment = TextAnchor.MiddleCenter;
                    Outline outline = label.GetComponent<Outline>();
                    if (outline == null)
                    {
                        outline = label.gameObject.AddComponent<Outline>();
                    }
                    outline.effectColor = Color.black;
                    outline.effectDistance = new Vector2(1.5f, -1.5f);
                }

                _difficultyButtons[i] = button;
            }

            RefreshDifficultyButtons();
        }

        /// <summary>
        /// The title sits 170 above the battle button, over the difficulty row at 120, and the hint
        /// built with it goes below the row at 78. Both take their font from the battle button's
        /// label.
        /// </summary>
        private void BuildDifficultyTitle(Transform parent, RectTransform battleRect)
        {
            if (_difficultyTitle != null)
            {
                return;
            }

            Text sourceLabel = _battle.GetComponentInChildren<Text>(true);
            // Built from scratch rather than cloned, and raycastTarget is turned off below so the
            // text never catches clicks meant for the buttons.
            GameObject titleObject = new GameObject("DifficultyTitle", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text), typeof(Outline));
            titleObject.transform.SetParent(parent, false);
            RectTransform rect = titleObject.GetComponent<RectTransform>();
            rect.anchorMin = battleRect.anchorMin;
            rect.anchorMax = battleRect.anchorMax;
            rect.pivot = battleRect.pivot;
            rect.sizeDelta = new Vector2(360f, 40f);
            rect.anchoredPosition = battleRect.anchoredPosition + new Vector2(0f, 170f);
            _difficultyTitle = titleObject.GetComponent<Text>();
            _difficultyTitle.text = "難易度設定";
            _difficultyTitle.font = sourceLabel?.font;
            _difficultyTitle.fontSize = 26;
            _difficultyTitle.fontStyle = FontStyle.Bold;
            _difficultyTitle.color = Color.white;
            _difficultyTitle.alignment = TextAnchor.MiddleCenter;
            _difficultyTitle.raycastTarget = false;
            Outline outline = titleObject.GetComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            BuildDifficultyHint(parent, battleRect, sourceLabel);
        }

        private void BuildDifficultyHint(Transform parent, RectTransform battleRect, Text sourceLabel)
        {
            if (_difficultyHint != null)
            {
                return;
            }

            GameObject hintObject = new GameObject("DifficultyHint", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text), typeof(Outline));
            hintObject.transform.SetParent(parent, false);

            RectTransform rect = hintObject.GetComponent<RectTransform>();
            rect.anchorMin = battleRect.anchorMin;
            rect.anchorMax = battleRect.anchorMax;
            rect.pivot = battleRect.pivot;
            rect.sizeDelta = new Vector2(390f, 32f);
            rect.anchoredPosition = battleRect.anchoredPosition + new Vector2(0f, 78f);
            _difficultyHint = hintObject.GetComponent<Text>();
            // Tells the player the difficulty rises toward Matsu.
            _difficultyHint.text = "松に行くほど難しくなるぞ！";
            _difficultyHint.font = sourceLabel?.font;
            _difficultyHint.fontSize = 20;
            _difficultyHint.fontStyle = FontStyle.Bold;
            _difficultyHint.color = Color.white;
            _difficultyHint.alignment = TextAnchor.MiddleCenter;
            _difficultyHint.raycastTarget = false;

            Outline outline = hintObject.GetComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1.5f, -1.5f);
        }

        /// <summary>
        /// The first successful load is cached in the static field; a missing texture logs a
        /// warning and returns null, and a later call tries again. The border (left, bottom, right,
        /// top = 125, 70, 125, 70) keeps those edges fixed while a Sliced image stretches the
        /// middle.
        /// </summary>
        private static Sprite LoadDifficultyButtonSprite()
        {
            if (_difficultyButtonSprite != null)
            {
                return _difficultyButtonSprite;
            }

            Texture2D texture = Resources.Load<Texture2D>("GameApp/UI/Difficulty/difficulty_button_compact");
            if (texture == null)
            {
                Debug.LogWarning("難易度ボタン画像を読み込めません: GameApp/UI/Difficulty/difficulty_button_compact");
                return null;
            }

            _difficultyButtonSprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 10f, 0, SpriteMeshType.FullRect, new Vector4(125f, 70f, 125f, 70f));
            _difficultyButtonSprite.name = "DifficultyButtonFrame";
            return _difficultyButtonSprite;
        }

        /// <summary>
        /// Saves at once under a reason tag, then recolours; the choice is read by the next
        /// StartBattleDirect.
        /// </summary>
        private void SelectDifficulty(BattleDifficulty difficulty)
        {
            Context.Save.Current.BattleDifficulty = difficulty;
            Context.Save.Save("BattleDifficultyChanged");
            RefreshDifficultyButtons();
        }

        /// <summary>
        /// The selected difficulty's button is tinted white and the others a 62% grey; slots not
        /// yet built are skipped.
        /// </summary>
        private void RefreshDifficultyButtons()
        {
            BattleDifficulty selected = Context.Save.Current.BattleDifficulty;
            for (int i = 0; i < _difficultyButtons.Length; i++)
            {
                Button button = _difficultyButtons[i];
                if (button == null)
                {
                    continue;
                }
                Image image = button.targetGraphic as Image;
                if (image != null)
                {
                    image.color = _difficultyButtonDifficulties[i] == selected ? Color.white : new Color(0.62f, 0.62f, 0.62f, 1f);
                }
            }
        }


        /// <summary>
        /// _selected and the battle button are left as they are, so the player can fix the
        /// formation and press again.
        /// </summary>
        private void ShowFormationRequiredMessage()
        {
            _info.Show("出撃できません", "キャラクターが編成されていません。\nホームの「編成」から1体以上編成してください。", null, false);
            _enemyText.text = "編成を設定してからバトルを開始してください。";
        }
    }

}
