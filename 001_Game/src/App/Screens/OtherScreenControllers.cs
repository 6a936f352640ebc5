/*
 * Two Unity screen controllers. The owned-character screen lists the save's owned characters in
 * pages and sorts them by one of four modes, cycled by a button built at runtime. Selecting a
 * character opens a detail panel, and the player can release (delete) it through a confirm overlay
 * that is also built in code. OnOpened wires the buttons and detail-panel events, can jump to the
 * page holding a requested instance, and then calls Refresh, which rebuilds the list from save and
 * static data after every change. The release checks run when the button is pressed and again on
 * confirm; the character is then blanked out of all formations, removed and saved. The
 * route-select screen adds one button per chapter, and each button pushes the Japan map screen
 * with that chapter.
 */
#nullable enable

using System;
using System.Collections.Generic;
using Game.App.Content;
using Game.App.Navigation;
using Game.App.Save;
using Game.App.UI;
using Game.Character;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Game.App.Screens
{
    /// <summary>
    /// Carries the instance ID to preselect when the screen opens; null becomes an empty string,
    /// which OnOpened treats as no request because it tests with IsNullOrWhiteSpace.
    /// </summary>
    public sealed class OwnedCharacterSelectionPayload
    {
        public string InstanceID { get; }
        public OwnedCharacterSelectionPayload(string instanceID) { InstanceID = instanceID ?? ""; }
    }

    /// <summary>
    /// The screen has no fixed item set: each Refresh clears the list and rebuilds the current page
    /// from the save.
    /// </summary>
    public sealed class OwnedCharacterScreenController : UIScreenBase
    {
        [SerializeField] private DynamicButtonList _list = null!;
        [SerializeField] private Button _previous = null!;
        [SerializeField] private Button _next = null!;
        [SerializeField] private Button _back = null!;
        [SerializeField] private Text _page = null!;
        [SerializeField] private CharacterDetailPanel _detail = null!;
        /// <summary>
        /// Items per page and also the divisor that maps a list index to its page in OnOpened, e.g.
        /// index 17 with 8 per page gives page 17 / 8 = 2 (zero-based).
        /// </summary>
        [SerializeField] private int _perPage = 8;
        /// <summary>
        /// Zero-based page; Previous and Next change it without bounds, and Refresh passes it
        /// through PageUtility.WrapPage before using it.
        /// </summary>
        private int _currentPage;
        /// <summary>
        /// Holds the save object itself, so HandleFavoriteChanged compares by reference; Refresh
        /// clears it once FindOwned no longer finds its instance ID.
        /// </summary>
        private OwnedCharacterSaveData? _selected;
        /// <summary>
        /// Starts at Formation, the enum's zero value, and OnOpened does not reset it, so the last
        /// mode carries over between openings of the same instance.
        /// </summary>
        private CharacterSortMode _sortMode;
        /// <summary>
        /// These runtime-built controls stay null until EnsureSortUI or EnsureReleaseUI runs; those
        /// methods use the null test to build them only once.
        /// </summary>
        private Button? _sortButton;
        private Button? _releaseButton;
        private GameObject? _releaseConfirmOverlay;
        private Text? _releaseConfirmMessage;
        private Button? _releaseConfirmYes;
        private Button? _releaseConfirmNo;

        /// <summary>
        /// Member order is the cycle order, because CycleSortMode adds one modulo 4; adding a mode
        /// means changing that 4 as well.
        /// </summary>
        private enum CharacterSortMode
        {
            Formation = 0,
            Level,
            Species,
            Acquired
        }

        public override void OnOpened(object payload)
        {
            EnsureReleaseUI();
            EnsureSortUI();
            if (_detail != null)
            {
                // Removing before adding keeps exactly one subscription when the screen is opened
                // more than once.
                _detail.EvolutionCompleted -= HandleEvolutionCompleted;
                _detail.EvolutionCompleted += HandleEvolutionCompleted;
                _detail.FavoriteChanged -= HandleFavoriteChanged;
                _detail.FavoriteChanged += HandleFavoriteChanged;
            }
            // The serialized buttons outlive each opening, so old lambdas are dropped before new
            // ones are added.
            _back.onClick.RemoveAllListeners();
            _previous.onClick.RemoveAllListeners();
            _next.onClick.RemoveAllListeners();
            // Back silences voice playback and closes any open overlay before leaving the screen.
            _back.onClick.AddListener(() => { CharacterVoicePlayer.Stop(); HideReleaseConfirm(); Flow.Back(); });
            // No bounds check here; an out-of-range page is wrapped by Refresh.
            _previous.onClick.AddListener(() => { _currentPage--; Refresh(); });
            _next.onClick.AddListener(() => { _currentPage++; Refresh(); });

            // A payload of any other type, or null, yields null, and nothing is preselected.
            var requestedInstanceID = (payload as OwnedCharacterSelectionPayload)?.InstanceID;
            _selected = null;
            _detail.Hide();
            HideReleaseConfirm();
            if (!string.IsNullOrWhiteSpace(requestedInstanceID))
            {
                // The page is computed against the current sort mode so it matches the order
                // Refresh will build.
                var sorted = GetSortedCharacters();
                var index = sorted.FindIndex(owned => owned != null && string.Equals(owned.InstanceID, requestedInstanceID, StringComparison.Ordinal));
                if (index >= 0) _currentPage = index / _perPage;
            }
            // The list is rebuilt on the computed page first; selecting afterward shows the detail
            // panel and the release button for the requested character.
            Refresh();
            if (!string.IsNullOrWhiteSpace(requestedInstanceID))
            {
                // If the requested instance is not in the save, nothing is selected and the screen
                // opens on the page Refresh settled on.
                var owned = Context.Save.FindOwned(requestedInstanceID!);
                if (owned != null)
                {
                    var data = Context.StaticData.Characters.GetRequiredData(owned.CharacterID);
                    SelectCharacter(owned, data);
                }
            }
        }

        public override void OnClosing()
        {
            // 画面遷移中に再生中のキャラクター音声を切ります。
            CharacterVoicePlayer.Stop();
            HideReleaseConfirm();
            if (_detail != null)
            {
                _detail.EvolutionCompleted -= HandleEvolutionCompleted;
                _detail.FavoriteChanged -= HandleFavoriteChanged;
            }
        }

        /// <summary>
        /// Only the selected character matters here; Refresh redraws the list, whose icon borders
        /// come from IsLocked.
        /// </summary>
        private void HandleFavoriteChanged(OwnedCharacterSaveData owned, bool favorite)
        {
            if (ReferenceEquals(_selected, owned))
            {
                UpdateReleaseButton();
                Refresh();
            }
        }

        /// <summary>
        /// Evolution can change CharacterID, which affects the list label and the Species order, so
        /// the list is rebuilt before the panel is shown again; the panel uses evolvedData when
        /// given, otherwise the static data for the current ID.
        /// </summary>
        private void HandleEvolutionCompleted(OwnedCharacterSaveData owned, CharacterData? evolvedData)
        {
            if (owned == null || Context == null) return;

            _selected = owned;
            Refresh();
            var data = evolvedData ?? Context.StaticData.Characters.GetRequiredData(owned.CharacterID);
            _detail?.Show(owned, data, Context, false);
            // Forcing a canvas update and then an immediate layout rebuild makes the detail panel
            // lay out its new content in this frame instead of the next.
            Canvas.ForceUpdateCanvases();
            var layoutRoot = _detail != null ? _detail.transform as RectTransform : null;
            if (layoutRoot != null) LayoutRebuilder.ForceRebuildLayoutImmediate(layoutRoot);

            UpdateReleaseButton();
        }

        private void Refresh()
        {
            var characters = GetSortedCharacters();
            // Wrapping happens before the range is computed so that min never points past the
            // list.
            _currentPage = PageUtility.WrapPage(_currentPage, characters.Count, _perPage);
            _list.Clear();
            // Example: 20 characters, 8 per page, page 2 gives min 16 and max Math.Min(24, 20) =
            // 20, so four entries are shown.
            var min = _currentPage * _perPage;
            var max = Math.Min(min + _perPage, characters.Count);
            for (var i = min; i < max; i++)
            {
                var capturedOwned = characters[i];
                // Null entries are skipped, so a page can show fewer items than the range allows.
                if (capturedOwned == null) continue;
                var capturedData = Context.StaticData.Characters.GetRequiredData(capturedOwned.CharacterID);
                // Both values are per-iteration locals, so each button's lambda selects its own
                // character.
                var item = _list.Add($"{capturedData.Name}  Lv{capturedOwned.Stats.Level}", () => SelectCharacter(capturedOwned, capturedData), true);
                item.SetIcon(ResourceSpriteProvider.CharacterFace(capturedData.ID), false);
                // The orange 3-pixel border marks characters whose IsLocked flag is set.
                item.SetIconBorder(capturedOwned.IsLocked, new Color(1f, 0.43f, 0.05f, 1f), 3f);
            }
            var pageCount = PageUtility.PageCount(characters.Count, _perPage);
            _page.text = $"{_currentPage + 1} / {pageCount}";
            // Both paging buttons are disabled when everything fits on one page.
            _previous.interactable = _next.interactable = pageCount > 1;

            // The selected character may have been removed from the save since it was chosen; the
            // panel is hidden instead of showing stale data.
            if (_selected != null && Context.Save.FindOwned(_selected.InstanceID) == null)
            {
                _selected = null;
                _detail.Hide();
            }
            UpdateReleaseButton();
        }

        private List<OwnedCharacterSaveData> GetSortedCharacters()
        {
            var ownedList = Context.Save.Current.OwnedCharacters;
            // Sorting a copy leaves the save's own list order untouched; that order is the
            // acquisition order used below.
            var sorted = new List<OwnedCharacterSaveData>(ownedList);
            // Acquired mode is simply the save order.
            if (_sortMode == CharacterSortMode.Acquired) return sorted;
            var acquiredOrder = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var i = 0; i < ownedList.Count; i++)
            {
                var owned = ownedList[i];
                // Acquisition order is a character's index in the save list and breaks ties in
                // every mode, so equal keys keep a fixed order; if an instance ID repeats, the
                // later index wins.
                if (owned != null) acquiredOrder[owned.InstanceID] = i;
            }

            if (_sortMode == CharacterSortMode.Level)
            {
                sorted.Sort((left, right) =>
                {
                    // Right is compared against left, so levels run from high to low: levels 5 and
                    // 12 put 12 first, and a missing Stats counts as level 0.
                    var byLevel = (right?.Stats?.Level ?? 0).CompareTo(left?.Stats?.Level ?? 0);
                    return byLevel != 0 ? byLevel : GetOrder(acquiredOrder, left).CompareTo(GetOrder(acquiredOrder, right));
                });
                return sorted;
            }

            if (_sortMode == CharacterSortMode.Species)
            {
                sorted.Sort((left, right) =>
                {
                    // Species means the ordinal order of CharacterID, not of the display name.
                    var bySpecies = string.Compare(left?.CharacterID ?? "", right?.CharacterID ?? "", StringComparison.Ordinal);
                    return bySpecies != 0 ? bySpecies : GetOrder(acquiredOrder, left).CompareTo(GetOrder(acquiredOrder, right));
                });
                return sorted;
            }

            var formationOrder = new Dictionary<string, int>(StringComparer.Ordinal);
            var activeFormation = Context.Save.GetActiveFormation();
            if (activeFormation != null)
            {
                // The active formation is normalized to three slots before it is read; blank slots
                // get no order entry.
                activeFormation.NormalizeSlots(3);
                for (var index = 0; index < activeFormation.CharacterInstanceIDs.Count; index++)
                {
                    var instanceID = activeFormation.CharacterInstanceIDs[index];
                    if (!string.IsNullOrWhiteSpace(instanceID)) formationOrder[instanceID] = index;
                }
            }
            sorted.Sort((left, right) =>
            {
                // Members of the active formation come first in slot order, and everyone else
                // follows in acquisition order: slots [B, "", A] give B, A, then the rest.
                var leftOrder = int.MaxValue;
                var rightOrder = int.MaxValue;
                var leftHasOrder = left != null && formationOrder.TryGetValue(left.InstanceID, out leftOrder);
                var rightHasOrder = right != null && formationOrder.TryGetValue(right.InstanceID, out rightOrder);
                if (leftHasOrder != rightHasOrder) return leftHasOrder ? -1 : 1;
                if (leftHasOrder) return leftOrder.CompareTo(rightOrder);
                return GetOrder(acquiredOrder, left).CompareTo(GetOrder(acquiredOrder, right));
            });
            return sorted;
        }

        private static int GetOrder(Dictionary<string, int> order, OwnedCharacterSaveData? owned)
        {
            // A null entry or an unknown ID gets int.MaxValue, which puts it after every known
            // entry.
            return owned != null && order.TryGetValue(owned.InstanceID, out var value) ? value : int.MaxValue;
        }

        private void EnsureSortUI()
        {
            // Runs on every opening but builds only once; it also moves the page label up by a
            // fixed position each time that build happens.
            if (_sortButton != null) return;
            var pageRoot = _page != null ? _page.rectTransform : null;
            if (pageRoot != null)
            {
                // 並び替えボタンを置くスペースを確保するため、ページ表示を少し上へ移動します。
                pageRoot.anchoredPosition = new Vector2(pageRoot.anchoredPosition.x, 92f);
            }

            // The button is cloned from the Back button so it takes on its look; the label is set
            // by UpdateSortButtonLabel afterward.
            _sortButton = CreateButtonClone(_back, transform, "CharacterSortButton", "");
            var rect = _sortButton.GetComponent<RectTransform>();
            // Anchored at bottom center, 35 units up, below the page label that was just moved.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(0f, 35f);
            rect.sizeDelta = new Vector2(240f, 54f);
            var ownedSortLabel = _sortButton.GetComponentInChildren<Text>(true);
            if (ownedSortLabel != null)
            {
                ownedSortLabel.fontSize = 26;
                // Best fit shrinks the text between 16 and 26 points so that longer mode names
                // still fit the 240-wide button.
                ownedSortLabel.resizeTextForBestFit = true;
                ownedSortLabel.resizeTextMinSize = 16;
                ownedSortLabel.resizeTextMaxSize = 26;
                ownedSortLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
                ownedSortLabel.alignment = TextAnchor.MiddleCenter;
                var labelRoot = ownedSortLabel.rectTransform;
                labelRoot.anchorMin = Vector2.zero;
                labelRoot.anchorMax = Vector2.one;
                labelRoot.offsetMin = new Vector2(4f, 2f);
                labelRoot.offsetMax = new Vector2(-4f, -2f);
            }
            _sortButton.onClick.AddListener(CycleSortMode);
            UpdateSortButtonLabel();
        }

        private void CycleSortMode()
        {
            // Example: Acquired (3) becomes (3 + 1) % 4 = 0, Formation.
            _sortMode = (CharacterSortMode)(((int)_sortMode + 1) % 4);
            // The order changes completely, so the view returns to the first page.
            _currentPage = 0;
            UpdateSortButtonLabel();
            Refresh();
        }

        private void UpdateSortButtonLabel()
        {
            var label = _sortMode switch
            {
                CharacterSortMode.Formation => "編成順",
                CharacterSortMode.Level => "レベル順",
                CharacterSortMode.Species => "種類順",
                _ => "入手順"
            };
            SetButtonLabel(_sortButton, "並び替え：" + label);
        }

        private void SelectCharacter(OwnedCharacterSaveData owned, CharacterData data)
        {
            // The release button only appears after a selection, because UpdateReleaseButton
            // checks _selected.
            _selected = owned;
            _detail.Show(owned, data, Context, true);
            UpdateReleaseButton();
        }

        // デザイン修正済みUIへの追加であるため、逃がす専用のUIはコード上で作成します。

        private void EnsureReleaseUI()
        {
            // Built on the first opening only; the confirm overlay is created together with the
            // button.
            if (_releaseButton != null) return;

            _releaseButton = CreateButtonClone(_back, transform, "ReleaseCharacterButton", "逃がす");
            var rect = _releaseButton.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // 一覧画面下部の右端に配置します。
            rect.anchoredPosition = new Vector2(-100f, 35f);
            rect.sizeDelta = new Vector2(180f, 71f);
            _releaseButton.onClick.AddListener(RequestRelease);
            // Hidden until UpdateReleaseButton finds a selected character that still exists in the
            // save.
            _releaseButton.gameObject.SetActive(false);

            CreateReleaseConfirmOverlay();
        }

        private void CreateReleaseConfirmOverlay()
        {
            // A full-stretch, dark, raycast-target image covers the whole screen, so clicks cannot
            // reach the list behind the dialog.
            _releaseConfirmOverlay = new GameObject("ReleaseCharacterConfirmOverlay", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            _releaseConfirmOverlay.transform.SetParent(transform, false);
            var overlayRect = (RectTransform)_releaseConfirmOverlay.transform;
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            var overlayImage = _releaseConfirmOverlay.GetComponent<Image>();
            overlayImage.color = new Color(0f, 0f, 0f, 0.78f);
            overlayImage.raycastTarget = true;

            var panel = new GameObject("Panel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            panel.transform.SetParent(_releaseConfirmOverlay.transform, false);
            var panelRect = panel.GetComponent<RectTransform>();
            panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.anchoredPosition = Vector2.zero;
            panelRect.sizeDelta = new Vector2(760f, 430f);
            panel.GetComponent<Image>().color = new Color(0.045f, 0.07f, 0.12f, 0.98f);

            // The message is cloned from the page label so it reuses that label's font and style.
            _releaseConfirmMessage = Instantiate(_page, panel.transform);
            _releaseConfirmMessage.name = "Message";
            _releaseConfirmMessage.text = "";
            _releaseConfirmMessage.fontSize = 36;
            _releaseConfirmMessage.alignment = TextAnchor.MiddleCenter;
            _releaseConfirmMessage.horizontalOverflow = HorizontalWrapMode.Wrap;
            _releaseConfirmMessage.verticalOverflow = VerticalWrapMode.Overflow;
            var messageRect = _releaseConfirmMessage.rectTransform;
            messageRect.anchorMin = new Vector2(0.5f, 0.5f);
            messageRect.anchorMax = new Vector2(0.5f, 0.5f);
            messageRect.pivot = new Vector2(0.5f, 0.5f);
            messageRect.anchoredPosition = new Vector2(0f, 70f);
            messageRect.sizeDelta = new Vector2(670f, 210f);

            _releaseConfirmYes = CreateButtonClone(_back, panel.transform, "ReleaseYes", "逃がす");
            var yesRect = _releaseConfirmYes.GetComponent<RectTransform>();
            yesRect.anchorMin = new Vector2(0.5f, 0.5f); yesRect.anchorMax = new Vector2(0.5f, 0.5f);
            yesRect.pivot = new Vector2(0.5f, 0.5f);
            // The Yes and No buttons sit side by side, 170 units left and right of center; notice
            // mode moves No to the center and must be undone in RequestRelease.
            yesRect.anchoredPosition = new Vector2(-170f, -125f);
            yesRect.sizeDelta = new Vector2(250f, 90f);
            _releaseConfirmYes.onClick.AddListener(ConfirmRelease);

            _releaseConfirmNo = CreateButtonClone(_back, panel.transform, "ReleaseNo", "やめる");
            var noRect = _releaseConfirmNo.GetComponent<RectTransform>();
            noRect.anchorMin = new Vector2(0.5f, 0.5f); noRect.anchorMax = new Vector2(0.5f, 0.5f);
            noRect.pivot = new Vector2(0.5f, 0.5f);
            noRect.anchoredPosition = new Vector2(170f, -125f);
            noRect.sizeDelta = new Vector2(250f, 90f);
            _releaseConfirmNo.onClick.AddListener(HideReleaseConfirm);

            // The sort button is created after this overlay in OnOpened, so callers move the
            // overlay to the top again whenever they show it.
            _releaseConfirmOverlay.transform.SetAsLastSibling();
            _releaseConfirmOverlay.SetActive(false);
        }

        private static Button CreateButtonClone(Button template, Transform parent, string objectName, string label)
        {
            // Listeners on the clone are cleared before the caller adds its own handler.
            var button = Instantiate(template, parent);
            button.name = objectName;
            button.onClick.RemoveAllListeners();
            SetButtonLabel(button, label);
            return button;
        }

        private static void SetButtonLabel(Button? button, string value)
        {
            if (button == null) return;
            // Searches inactive children too, so labels under hidden objects are still set; a null
            // button or a missing Text is ignored.
            var text = button.GetComponentInChildren<Text>(true);
            if (text != null) text.text = value;
        }

        private void UpdateReleaseButton()
        {
            if (_releaseButton == null) return;
            // Only checks that the selection still exists; the other release rules are checked
            // when the button is pressed, so the reason can be shown.
            var canRelease = _selected != null && Context.Save.FindOwned(_selected.InstanceID) != null;
            _releaseButton.gameObject.SetActive(canRelease);
        }

        private void RequestRelease()
        {
            // 指定した条件を満たしている場合のみ確認パネルを表示し、詳細な理由を利用者へ伝えます。
            if (!CanReleaseSelected(out var reason))
            {
                ShowReleaseNotice(reason);
                return;
            }

            // The same overlay serves two modes, so confirm mode restores the Yes button, the
            // labels and the No position that ShowReleaseNotice changes.
            var character = Context.StaticData.Characters.GetRequiredData(_selected!.CharacterID);
            _releaseConfirmMessage!.text = "「" + character.Name + "」を逃がしますか？\nこの操作は元に戻せません。";
            SetButtonLabel(_releaseConfirmYes, "逃がす");
            SetButtonLabel(_releaseConfirmNo, "やめる");
            _releaseConfirmYes!.gameObject.SetActive(true);
            _releaseConfirmNo!.GetComponent<RectTransform>().anchoredPosition = new Vector2(170f, -125f);
            _releaseConfirmOverlay!.SetActive(true);
            _releaseConfirmOverlay.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Rules are checked in order and the first failure sets the reason: missing selection,
        /// last remaining character, locked, then member of any formation.
        /// </summary>
        private bool CanReleaseSelected(out string reason)
        {
            reason = "";
            if (_selected == null || Context.Save.FindOwned(_selected.InstanceID) == null)
            {
                reason = "選択したキャラクターが見つかりません。";
                return false;
            }
            // 最後の1体は逃がせないようにします。
            if (Context.Save.Current.OwnedCharacters.Count <= 1)
            {
                reason = "最後の1体は逃がせません。";
                return false;
            }
            if (_selected.IsLocked)
            {
                reason = "お気に入り登録中のキャラクターは逃がせません。\n先にお気に入りを解除してください。";
                return false;
            }
            if (IsInAnyFormation(_selected.InstanceID))
            {
                reason = "編成中のキャラクターは逃がせません。\n先にすべての編成から外してください。";
                return false;
            }
            return true;
        }

        private bool IsInAnyFormation(string instanceID)
        {
            // Regular and online formations are merged into a new list, so the save lists are only
            // read here.
            var formations = new List<BattleFormationSaveData>(Context.Save.Current.Formations);
            formations.AddRange(Context.Save.Current.OnlineFormations);
            for (var i = 0; i < formations.Count; i++)
            {
                var formation = formations[i];
                if (formation != null && formation.CharacterInstanceIDs != null && formation.CharacterInstanceIDs.Contains(instanceID)) return true;
            }
            return false;
        }

        private void ShowReleaseNotice(string message)
        {
            // Notice mode hides Yes and turns No into a centered Close button; an empty reason
            // falls back to a general message.
            _releaseConfirmMessage!.text = string.IsNullOrWhiteSpace(message) ? "このキャラクターは逃がせません。" : message;
            _releaseConfirmYes!.gameObject.SetActive(false);
            SetButtonLabel(_releaseConfirmNo, "閉じる");
            _releaseConfirmNo!.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -125f);
            _releaseConfirmOverlay!.SetActive(true);
            _releaseConfirmOverlay.transform.SetAsLastSibling();
        }

        private void ConfirmRelease()
        {
            // 実際に削除する直前にも同じ条件を確認し、古い画面や不正操作で危険な状態にならないようにします。
            if (!CanReleaseSelected(out var reason))
            {
                ShowReleaseNotice(reason);
                return;
            }

            var instanceID = _selected!.InstanceID;
            // Formation slots holding the ID are blanked before the character leaves the owned
            // list, and the save is written once after both changes.
            RemoveFromAllFormations(instanceID);
            Context.Save.Current.OwnedCharacters.Remove(_selected);
            Context.Save.Save("ReleaseCharacter");
            CharacterVoicePlayer.Stop();
            // The selection is cleared before Refresh, so Refresh does not run its own
            // stale-selection check, and the page wraps if the removed entry was the last one on
            // the last page.
            _selected = null;
            _detail.Hide();
            HideReleaseConfirm();
            Refresh();
        }

        private void RemoveFromAllFormations(string instanceID)
        {
            var formations = new List<BattleFormationSaveData>(Context.Save.Current.Formations);
            formations.AddRange(Context.Save.Current.OnlineFormations);
            for (var formationIndex = 0; formationIndex < formations.Count; formationIndex++)
            {
                var formation = formations[formationIndex];
                if (formation == null) continue;
                // Each formation is normalized to three slots, and matching slots are blanked
                // instead of removed, so the other members keep their slot positions.
                formation.NormalizeSlots(3);
                for (var i = 0; i < formation.CharacterInstanceIDs.Count; i++)
                    if (formation.CharacterInstanceIDs[i] == instanceID) formation.CharacterInstanceIDs[i] = string.Empty;
            }
        }

        private void HideReleaseConfirm()
        {
            // The null check lets this run before the overlay has been built.
            if (_releaseConfirmOverlay != null) _releaseConfirmOverlay.SetActive(false);
        }
    }

    /// <summary>
    /// Builds a chapter list each time it opens; each entry pushes the Japan map screen for its
    /// chapter.
    /// </summary>
    public sealed class RouteSelectScreenController : UIScreenBase
    {
        [SerializeField] private DynamicButtonList _list = null!;
        [SerializeField] private Button _back = null!;
        public override void OnOpened(object payload)
        {
            if (_back != null)
            {
                _back.onClick.RemoveAllListeners();
                _back.onClick.AddListener(() => Flow.Back());
            }
            // Without the list there is nothing to build, so the error is logged and the method
            // stops after wiring Back.
            if (_list == null)
            {
                Debug.LogError("RouteSelectScreenController: DynamicButtonList is not assigned.", this);
                return;
            }

            _list.Clear();

            // Any missing link in the chain leaves chapters null, which takes the same path as an
            // empty catalog.
            var chapterCatalog = Context?.Config?.ChapterCatalog;
            var chapters = chapterCatalog?.Chapters;
            if (chapters == null || chapters.Count <= 0)
            {
                Debug.LogError("RouteSelectScreenController: ChapterCatalog is null or empty. Runtime fallback could not create chapter data.", this);
                // A single placeholder entry with no action is shown in place of chapters.
                _list.Add("章データがありません", null, false);
                return;
            }

            for (var i = 0; i < chapters.Count; i++)
            {
                var captured = chapters[i];
                if (captured == null) continue;
                // The label falls back from Name to ID to a fixed placeholder; captured is
                // per-iteration, so each button pushes its own chapter.
                _list.Add(captured.Name ?? captured.ID ?? "名称未設定", () => Flow.Push(GameScreenType.JapanMap, new JapanMapPayload(captured)), true);
            }
        }
    }
}
