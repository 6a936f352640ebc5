/*
 * Runs the inventory screen: a paged list of owned items, a detail panel, and three item-use flows
 * that take over the same list. Selecting an item sends it to one of three flows. The elixir flow
 * raises one chosen stat of a character to its level maximum. The reel flow previews a plan for
 * one reel's skill slots and then applies or rejects it. The equipment flow equips or removes the
 * item per character. Selection flags decide what Refresh rebuilds and where Back returns. Each
 * step reads and writes save data through Context, then rebuilds the list.
 */
using System;
using System.Collections.Generic;
using Game.App.Content;
using Game.App.Navigation;
using Game.App.Save;
using Game.App.UI;
using UnityEngine;
using UnityEngine.UI;
using Game.Battle.Skill;
using Game.Character;
using Game.Item;

namespace Game.App.Screens
{
    /// <summary>
    /// Paging buttons and Back are wired in OnOpened and unwired in OnClosing. Every list row and
    /// the action button are recreated or re-pointed on each refresh, so no click target outlives
    /// the state it was built for.
    /// </summary>
    public sealed class InventoryScreenController : UIScreenBase
    {
        /// <summary>
        /// Rows are cleared and re-added on every refresh. Row closures capture per-row data rather
        /// than indexes. ApplySimpleTheme restyles whatever children the list holds after each
        /// rebuild.
        /// </summary>
        [SerializeField] private DynamicButtonList _list;
        /// <summary>
        /// Besides showing item and character text, this panel is the parent of the cloned action
        /// button. Its first Text supplies the overlay font, and its child named "Body" is shrunk
        /// to make room for the button.
        /// </summary>
        [SerializeField] private InfoPanelView _detail;
        [SerializeField] private Button _previous;
        [SerializeField] private Button _next;
        /// <summary>
        /// Also used as the template that EnsureEquipmentActionButton clones. Without it no action
        /// button exists, and the use/equip flows cannot be started from the detail panel.
        /// </summary>
        [SerializeField] private Button _back;
        [SerializeField] private Text _page;
        /// <summary>
        /// Page size shared by the item, elixir-target, reel-target and equipment-target lists.
        /// With 23 entries and 10 per page, page index 2 slices begin 20 and end Math.Min(30, 23) =
        /// 23, so the last page shows three rows.
        /// </summary>
        [SerializeField] private int _perPage = 10;
        /// <summary>
        /// Zero-based. PreviousPage and NextPage change it without bounds, so it can briefly be -1
        /// or past the last page. Each paged refresh runs it through PageUtility.WrapPage before
        /// slicing.
        /// </summary>
        private int _currentPage;
        /// <summary>
        /// The four flow flags are not exclusive. During stat choice both _isSelectingKiwamiTarget
        /// and _isSelectingKiwamiStat are true, which is why Refresh and HandleBack test the stat
        /// flag first.
        /// </summary>
        private bool _isSelectingEquipmentTarget;
        /// <summary>
        /// Trimmed ID of the equipment item chosen in the item list. Back from the character list
        /// uses it to rebuild that item's detail and action button.
        /// </summary>
        private string _selectedEquipmentItemID = "";
        private bool _isSelectingReelShuffleTarget;
        /// <summary>
        /// Holds the trimmed ID of the chosen reel item. SelectItem clears it whenever any other
        /// kind of item is picked.
        /// </summary>
        private string _selectedReelShuffleItemID = "";
        /// <summary>
        /// Reel index found through ReelSkillShuffleItemIDs.TryGetReelIndex. -1 means no reel item
        /// is selected, and every reel method tests it with "&lt; 0".
        /// </summary>
        private int _selectedReelShuffleIndex = -1;
        /// <summary>
        /// Matched against inventory IDs with exact ordinal comparison in SelectItem, so only this
        /// exact string opens the elixir flow.
        /// </summary>
        private const string KiwamiElixirItemID = "kiwami_elixir";
        private bool _isSelectingKiwamiTarget;
        private bool _isSelectingKiwamiStat;
        private string _selectedKiwamiItemID = "";
        /// <summary>
        /// Kept by reference to the save entry. ApplyKiwamiElixir writes the new stats straight
        /// into this object's Stats before saving.
        /// </summary>
        private OwnedCharacterSaveData _selectedKiwamiTarget;

        /// <summary>
        /// Built lazily by EnsureReelShufflePreview under this screen's RectTransform. Every field
        /// down to the slot arrays stays null until the first preview is opened.
        /// </summary>
        private GameObject _reelPreviewOverlay;
        private Text _reelPreviewTitle;
        private Text _reelPreviewMessage;
        private Button _reelPreviewConfirmButton;
        private Button _reelPreviewCancelButton;
        private Text _reelPreviewConfirmLabel;
        private Text _reelPreviewCancelLabel;
        /// <summary>
        /// Character the overlay currently shows. Set when the preview opens and cleared by
        /// HideReelShufflePreview. Its selected reel is restored from the snapshot below unless a
        /// result is on screen.
        /// </summary>
        private OwnedCharacterSaveData _pendingReelShuffleTarget;
        /// <summary>
        /// Copy of the selected reel's skill IDs taken when the preview opens. It is used to mark
        /// changed slots and to describe the change. It is written back on close when no accept or
        /// reject result is being shown.
        /// </summary>
        private string[] _pendingReelShuffleOriginalSkillIDs;
        /// <summary>
        /// Replacement skill IDs for the selected reel, one per slot, from
        /// ReelSkillShuffleService.TryCreatePlan. Non-null only while the player is deciding
        /// whether to accept.
        /// </summary>
        private string[] _pendingReelShufflePlan;
        /// <summary>
        /// With the two flags below this forms the overlay's state. Neither flag set means preview
        /// before use. Awaiting means the item is spent and a plan is shown. ShowingResult means
        /// accept or reject is done, and Rejected tells which.
        /// </summary>
        private bool _reelPreviewAwaitingDecision;
        private bool _reelPreviewRejected;
        private bool _reelPreviewShowingResult;
        /// <summary>
        /// One button serves all three flows. ConfigureActionButton swaps its label, handler and
        /// enabled state each time a different kind of item is selected.
        /// </summary>
        private Button _equipmentActionButton;
        private TextButtonView _equipmentActionButtonView;
        /// <summary>
        /// Original layout of the detail panel's "Body" child, captured once.
        /// ApplyActionButtonLayout can raise its bottom edge above the action button, and
        /// HideEquipmentActionButton can put every value back exactly.
        /// </summary>
        private RectTransform _detailBodyRect;
        private Vector2 _detailBodyOriginalAnchorMin;
        private Vector2 _detailBodyOriginalAnchorMax;
        private Vector2 _detailBodyOriginalOffsetMin;
        private Vector2 _detailBodyOriginalOffsetMax;
        private bool _detailBodyLayoutCached;
        /// <summary>
        /// Indexed [reel] and [reel, slot] and filled by EnsureReelShufflePreview.
        /// RefreshReelShufflePreview recolours and relabels these cells instead of rebuilding the
        /// overlay.
        /// </summary>
        private readonly Image[] _reelPreviewColumns = new Image[CharacterSkillSlotService.ReelCount];
        private readonly Text[] _reelPreviewHeaders = new Text[CharacterSkillSlotService.ReelCount];
        private readonly Image[,] _reelPreviewSlotBackgrounds = new Image[CharacterSkillSlotService.ReelCount, CharacterSkillSlotService.SlotsPerReel];
        private readonly Text[,] _reelPreviewSlots = new Text[CharacterSkillSlotService.ReelCount, CharacterSkillSlotService.SlotsPerReel];

        /// <summary>
        /// Declared in the same order as CreateKiwamiOptions adds its options. For the first four
        /// members the order matches the potential index, 0 to 3, that ApplyKiwamiElixir passes to
        /// SetPotentialRateToMaximum.
        /// </summary>
        private enum KiwamiStatType
        {
            Hp,
            PhysicalAttack,
            MagicAttack,
            Speed,
            Reel1Capacity,
            Reel2Capacity,
            Reel3Capacity,
            Reel4Capacity
        }

        /// <summary>
        /// Snapshot of one stat row taken when the stat list is built. ApplyKiwamiElixir writes
        /// Maximum from this snapshot, not a recomputed value, so the shown target is the value
        /// applied.
        /// </summary>
        private readonly struct KiwamiStatOption
        {
            public KiwamiStatOption(KiwamiStatType type, string name, int current, int maximum)
            {
                Type = type;
                Name = name;
                Current = current;
                Maximum = maximum;
            }

            public KiwamiStatType Type { get; }
            public string Name { get; }
            public int Current { get; }
            public int Maximum { get; }
            /// <summary>
            /// A current value at or above its maximum counts as maxed. The row is then disabled
            /// and labelled as maximum rather than offering a decrease.
            /// </summary>
            public bool CanIncrease => Current < Maximum;
        }

        /// <summary>
        /// Resets every flow flag, selection and pending reel state so the screen always opens on
        /// page 1 of the plain item list. The overlay and detail panel start hidden.
        /// </summary>
        public override void OnOpened(object payload)
        {
            _currentPage = 0;
            _isSelectingEquipmentTarget = false;
            _selectedEquipmentItemID = "";
            _isSelectingReelShuffleTarget = false;
            _selectedReelShuffleItemID = "";
            _selectedReelShuffleIndex = -1;
            _isSelectingKiwamiTarget = false;
            _isSelectingKiwamiStat = false;
            _selectedKiwamiItemID = "";
            _selectedKiwamiTarget = null;
            _pendingReelShuffleTarget = null;
            _pendingReelShuffleOriginalSkillIDs = null;
            _pendingReelShufflePlan = null;
            _reelPreviewAwaitingDecision = false;
            _reelPreviewRejected = false;
            _reelPreviewShowingResult = false;
            if (_reelPreviewOverlay != null) _reelPreviewOverlay.SetActive(false);
            if (_previous != null)
            {
                // Clearing first keeps repeated openings of the same screen from stacking
                // duplicate handlers on the serialized buttons.
                _previous.onClick.RemoveAllListeners();
                _previous.onClick.AddListener(PreviousPage);
            }
            if (_next != null)
            {
                _next.onClick.RemoveAllListeners();
                _next.onClick.AddListener(NextPage);
            }
            if (_back != null)
            {
                _back.onClick.RemoveAllListeners();
                _back.onClick.AddListener(HandleBack);
            }

            // Creating the button before hiding it means the detail Body layout is cached from its
            // untouched state. The hide then restores that cached layout.
            EnsureEquipmentActionButton();
            HideEquipmentActionButton();
            if (_detail != null) _detail.Hide();
            // Refresh runs before ApplySimpleTheme so the freshly added rows exist when the theme
            // styles the list's children.
            Refresh();
            ApplySimpleTheme();
        }

        public override void OnClosing()
        {
            // Closing while a preview is open goes through the same hide path as Back, so the reel
            // snapshot is written back unless a result is being shown.
            HideReelShufflePreview();
            HideEquipmentActionButton();
            if (_previous != null) _previous.onClick.RemoveAllListeners();
            if (_next != null) _next.onClick.RemoveAllListeners();
            if (_back != null) _back.onClick.RemoveAllListeners();
        }

        private void PreviousPage()
        {
            // No clamp here. With 3 pages, pressing previous on page 0 sets -1, and the refresh's
            // WrapPage call turns it into a valid page.
            _currentPage--;
            Refresh();
        }

        private void NextPage()
        {
            _currentPage++;
            Refresh();
        }

        /// <summary>
        /// Back unwinds one level at a time, innermost first. An open overlay closes first. Next
        /// come the reel target list, the elixir stat list, the elixir target list, and the
        /// equipment target list. Only then does Flow.Back leave the screen.
        /// </summary>
        private void HandleBack()
        {
            if (_reelPreviewOverlay != null && _reelPreviewOverlay.activeSelf)
            {
                HideReelShufflePreview();
                return;
            }
            if (_isSelectingReelShuffleTarget)
            {
                _isSelectingReelShuffleTarget = false;
                _currentPage = 0;
                RefreshItemList();
                ShowSelectedReelShuffleDetail();
                return;
            }
            // Checked before _isSelectingKiwamiTarget because both flags are true during stat
            // choice. Back from the stat list returns to the character list with the target flag
            // left on.
            if (_isSelectingKiwamiStat)
            {
                _isSelectingKiwamiStat = false;
                _selectedKiwamiTarget = null;
                _currentPage = 0;
                RefreshKiwamiTargets();
                return;
            }
            if (_isSelectingKiwamiTarget)
            {
                _isSelectingKiwamiTarget = false;
                _currentPage = 0;
                RefreshItemList();
                ShowSelectedKiwamiDetail();
                return;
            }

            if (_isSelectingEquipmentTarget)
            {
                _isSelectingEquipmentTarget = false;
                _currentPage = 0;
                RefreshItemList();
                ShowSelectedEquipmentDetail();
                return;
            }

            Flow.Back();
        }

        /// <summary>
        /// Dispatches to the rebuild for whichever step is active, using the same precedence as
        /// HandleBack. Paging buttons therefore page whatever list is on screen.
        /// </summary>
        private void Refresh()
        {
            if (_isSelectingKiwamiStat) RefreshKiwamiStats();
            else if (_isSelectingKiwamiTarget) RefreshKiwamiTargets();
            else if (_isSelectingReelShuffleTarget) RefreshReelShuffleTargets();
            else if (_isSelectingEquipmentTarget) RefreshEquipmentTargets();
            else RefreshItemList();
        }

        /// <summary>
        /// Rebuilds the item list for the current page. Each row is labelled with name, count and,
        /// when above zero, how many are equipped. Its click handler routes the item through
        /// SelectItem.
        /// </summary>
        private void RefreshItemList()
        {
            if (_list == null)
            {
                Debug.LogError("InventoryScreenController: DynamicButtonList is not assigned.", this);
                return;
            }

            _list.Clear();

            // A missing Context, save or inventory all collapse to null here. The screen then
            // shows an empty list with "0 / 0" instead of throwing.
            var items = Context?.Save?.Current?.Inventory;
            if (items == null)
            {
                Debug.LogError("InventoryScreenController: Inventory save list is null.", this);
                SetPageText("0 / 0");
                return;
            }

            // The page is wrapped against the current item count before the slice is computed.
            // This keeps begin inside the list after items run out or after paging past either
            // end.
            _currentPage = PageUtility.WrapPage(_currentPage, items.Count, _perPage);

            int begin = _currentPage * _perPage;
            int end = Math.Min(begin + _perPage, items.Count);

            ItemDataDatabase itemDatabase = Context?.StaticData?.Items;

            for (int i = begin; i < end; i++)
            {
                InventoryItemSaveData item = items[i];
                // Null or blank entries are skipped inside the slice but still counted by
                // items.Count. A page containing them shows fewer than _perPage rows, and the page
                // total is unchanged.
                if (item == null || string.IsNullOrWhiteSpace(item.ItemID)) continue;

                string itemName;
                string itemDescription;
                Sprite itemIcon;
                ResolveItemDisplay(item.ItemID, out itemName, out itemDescription, out itemIcon);

                ItemData data = itemDatabase?.GetData(item.ItemID);
                bool isEquipment = data != null && data.IsEquipment;
                // Context.Save is dereferenced without a null check. This is reached only after
                // Context.Save.Current.Inventory was found non-null above.
                int equippedCount = Context.Save.GetEquippedItemCount(item.ItemID);
                string equippedText = equippedCount > 0 ? $"  装備中:{equippedCount}" : "";

                // item, itemName, itemDescription and itemIcon are declared inside the loop body,
                // so each row's lambda captures its own values rather than the last iteration's.
                _list.Add(
                    $"{itemName}  x{item.Count}" + equippedText,
                    () => SelectItem(item.ItemID, itemName, itemDescription, itemIcon, isEquipment),
                    true
                ).SetIcon(itemIcon);
            }

            SetPageText($"{_currentPage + 1} / " +
                        $"{PageUtility.PageCount(items.Count, _perPage)}");

            ApplySimpleTheme();
        }

        /// <summary>
        /// Leaves every target-selection step and classifies the clicked item. The exact elixir ID
        /// comes first, then IDs that map to a reel, then equipment by static data, and anything
        /// else only shows its detail. Each branch clears the other flows' selections so Back later
        /// rebuilds the right detail.
        /// </summary>
        private void SelectItem(string itemID, string itemName, string description, Sprite icon, bool isEquipment)
        {
            _isSelectingEquipmentTarget = false;
            _isSelectingReelShuffleTarget = false;
            _isSelectingKiwamiTarget = false;
            _isSelectingKiwamiStat = false;

            if (string.Equals(itemID, KiwamiElixirItemID,
                              StringComparison.Ordinal))
            {
                _selectedEquipmentItemID = "";
                _selectedReelShuffleItemID = "";
                _selectedReelShuffleIndex = -1;
                _selectedKiwamiItemID = itemID;
                _selectedKiwamiTarget = null;
                _detail?.Show(itemName, description, icon, false);
                ShowKiwamiActionButton();
                ApplySimpleTheme();
                return;
            }

            _selectedKiwamiItemID = "";
            _selectedKiwamiTarget = null;

            // Tested after the elixir check, so an ID that matched both would still open the
            // elixir flow. The reel index found here is what every later reel step uses.
            if (ReelSkillShuffleItemIDs.TryGetReelIndex(
                    itemID, out int reelIndex))
            {
                _selectedEquipmentItemID = "";
                _selectedReelShuffleItemID = itemID?.Trim() ?? "";
                _selectedReelShuffleIndex = reelIndex;
                _detail?.Show(itemName, description, icon, false);
                ShowReelShuffleActionButton();
                ApplySimpleTheme();
                return;
            }

            _selectedReelShuffleItemID = "";
            _selectedReelShuffleIndex = -1;

            // Plain items only show their description. The action button is hidden, which also
            // restores the detail Body to its original layout.
            if (!isEquipment)
            {
                _selectedEquipmentItemID = "";
                HideEquipmentActionButton();
                _detail?.Show(itemName, description, icon, false);
                ApplySimpleTheme();
                return;
            }

            _selectedEquipmentItemID = itemID?.Trim() ?? "";
            _detail?.Show(itemName, description, icon, false);
            ShowEquipmentActionButton();
            ApplySimpleTheme();
        }

        /// <summary>
        /// The button is shown even with zero items, but disabled. GetItemCount through a null
        /// Context or save falls back to 0, so the button is disabled in that case too.
        /// </summary>
        private void ShowKiwamiActionButton()
        {
            EnsureEquipmentActionButton();
            int count = Context?.Save?.GetItemCount(_selectedKiwamiItemID) ?? 0;
            ConfigureActionButton("使う", BeginKiwamiTargetSelection, count > 0);
            _equipmentActionButton?.gameObject.SetActive(true);
            ApplyActionButtonLayout();
        }

        /// <summary>
        /// Re-checks the item count at click time because the count may have changed since the
        /// button was configured. It then switches the list to characters, starting on page 0.
        /// </summary>
        private void BeginKiwamiTargetSelection()
        {
            if (string.IsNullOrWhiteSpace(_selectedKiwamiItemID) ||
                Context.Save.GetItemCount(_selectedKiwamiItemID) <= 0)
            {
                return;
            }
            _isSelectingKiwamiTarget = true;
            _isSelectingKiwamiStat = false;
            _selectedKiwamiTarget = null;
            _currentPage = 0;
            HideEquipmentActionButton();
            RefreshKiwamiTargets();
        }

        /// <summary>
        /// Used by Back from the elixir target list to rebuild the item's plain detail and re-arm
        /// the use button. With no elixir selected it hides both.
        /// </summary>
        private void ShowSelectedKiwamiDetail()
        {
            if (string.IsNullOrWhiteSpace(_selectedKiwamiItemID))
            {
                HideEquipmentActionButton();
                _detail?.Hide();
                return;
            }
            ResolveItemDisplay(_selectedKiwamiItemID, out string itemName,
                               out string description, out Sprite icon);
            _detail?.Show(itemName, description, icon, false);
            ShowKiwamiActionButton();
            ApplySimpleTheme();
        }

        /// <summary>
        /// Lists owned characters as elixir targets. The detail text shows the remaining count. A
        /// row is enabled only if the character has at least one stat below its maximum and at
        /// least one elixir is left.
        /// </summary>
        private void RefreshKiwamiTargets()
        {
            HideEquipmentActionButton();
            _list.Clear();
            ResolveItemDisplay(_selectedKiwamiItemID, out string itemName,
                               out string description, out Sprite icon);
            // Read once before the loop. Every row's enabled state uses this same count.
            int remaining = Context.Save.GetItemCount(_selectedKiwamiItemID);
            _detail?.Show(
                itemName,
                description + "\n\n使用するキャラクターを選んでください。" +
                "\n最大ではない個体値が1つ以上あるキャラクターに使用できます。" +
                $"\n\n所持：{remaining}",
                icon,
                false);

            var ownedCharacters = Context?.Save?.Current?.OwnedCharacters;
            if (ownedCharacters == null)
            {
                SetPageText("0 / 0");
                return;
            }
            _currentPage = PageUtility.WrapPage(
                _currentPage, ownedCharacters.Count, _perPage);
            int begin = _currentPage * _perPage;
            int end = Math.Min(begin + _perPage, ownedCharacters.Count);
            for (int i = begin; i < end; i++)
            {
                OwnedCharacterSaveData owned = ownedCharacters[i];
                // Characters without stats or without static character data are skipped. Such
                // entries still count toward the page total passed to PageCount.
                if (owned?.Stats == null) continue;
                CharacterData data = Context.StaticData.Characters.GetData(
                    owned.CharacterID);
                if (data == null) continue;
                // Builds all eight options per listed character just to know if any can rise. For
                // a page of 10 that is 80 option rows computed per refresh.
                bool canKiwami = HasKiwamiCandidate(owned, data);
                string text = data.Name + "  " +
                              (canKiwami ? "[強化可能]" : "[全個体値が最大]");
                _list.Add(
                    text,
                    () => SelectKiwamiTarget(owned),
                    canKiwami && remaining > 0
                ).SetIcon(
                    ResourceSpriteProvider.CharacterFace(owned.CharacterID));
            }
            SetPageText($"{_currentPage + 1} / " +
                        $"{PageUtility.PageCount(ownedCharacters.Count, _perPage)}");
            ApplySimpleTheme();
        }

        /// <summary>
        /// The chosen character is held by reference for RefreshKiwamiStats and ApplyKiwamiElixir.
        /// The target flag stays true so Back from the stat list lands on the character list.
        /// </summary>
        private void SelectKiwamiTarget(OwnedCharacterSaveData owned)
        {
            if (owned?.Stats == null) return;
            _selectedKiwamiTarget = owned;
            _isSelectingKiwamiStat = true;
            _currentPage = 0;
            RefreshKiwamiStats();
        }

        /// <summary>
        /// Shows the eight stat rows of the chosen character on one unpaged list. The page label is
        /// fixed at "1 / 1". A maxed row stays visible but is disabled.
        /// </summary>
        private void RefreshKiwamiStats()
        {
            HideEquipmentActionButton();
            _list.Clear();

            OwnedCharacterSaveData owned = _selectedKiwamiTarget;
            CharacterData data = owned == null
                ? null
                : Context.StaticData.Characters.GetData(owned.CharacterID);
            // If the target vanished or lost its data, the screen drops back to the character list
            // instead of showing an empty stat list.
            if (owned?.Stats == null || data == null)
            {
                _isSelectingKiwamiStat = false;
                RefreshKiwamiTargets();
                return;
            }

            ResolveItemDisplay(_selectedKiwamiItemID, out string itemName,
                               out string description, out Sprite icon);
            _detail?.Show(
                itemName,
                data.Name + "の最大まで上げる個体値を選んでください。" +
                "\n最大済みの項目には使用できません。" +
                "\n項目を選ぶと霊薬を1個消費して即座に確定します。",
                icon,
                false);

            List<KiwamiStatOption> options = CreateKiwamiOptions(owned, data);
            for (int i = 0; i < options.Count; i++)
            {
                KiwamiStatOption option = options[i];
                string label = option.CanIncrease
                    ? $"{option.Name}  {option.Current} → {option.Maximum}"
                    : $"{option.Name}  {option.Current}（最大）";
                // Each lambda captures its own option copy, since option is declared inside the
                // loop. A click applies exactly the row's displayed target value.
                _list.Add(
                    label,
                    () => ApplyKiwamiElixir(option),
                    option.CanIncrease);
            }
            SetPageText("1 / 1");
            ApplySimpleTheme();
        }

        /// <summary>
        /// True as soon as any of the eight options can rise. A character whose every stat is at or
        /// above its maximum gets a disabled row.
        /// </summary>
        private bool HasKiwamiCandidate(OwnedCharacterSaveData owned, CharacterData data)
        {
            List<KiwamiStatOption> options = CreateKiwamiOptions(owned, data);
            for (int i = 0; i < options.Count; i++)
            {
                if (options[i].CanIncrease) return true;
            }
            return false;
        }

        /// <summary>
        /// Maximums for HP, physical attack, magic attack and speed come from the level-up
        /// calculator at the character's current level with default growth settings. Reel capacity
        /// maximums come straight from CharacterData. Current values are read from the save stats.
        /// </summary>
        private static List<KiwamiStatOption> CreateKiwamiOptions(
            OwnedCharacterSaveData owned, CharacterData data)
        {
            CharacterSaveStats stats = owned.Stats;
            // A fresh default settings instance is used. Any growth values the calculator should
            // use must therefore be the defaults of CharacterLevelUpSettings.
            CharacterLevelUpSettings settings = new CharacterLevelUpSettings();
            CharacterStatRange hp = CharacterLevelUpCalculator
                .GetStatusRangeAtLevel(
                    data.Hp, settings.HpGrowth, stats.Level);
            CharacterStatRange physicalAttack = CharacterLevelUpCalculator
                .GetStatusRangeAtLevel(
                    data.PhysicalAttack,
                    settings.PhysicalAttackGrowth,
                    stats.Level);
            CharacterStatRange magicAttack = CharacterLevelUpCalculator
                .GetStatusRangeAtLevel(
                    data.MagicAttack,
                    settings.MagicAttackGrowth,
                    stats.Level);
            CharacterStatRange speed = CharacterLevelUpCalculator
                .GetStatusRangeAtLevel(
                    data.Speed,
                    settings.SpeedGrowth,
                    stats.Level);

            // Order here fixes row order on screen and must stay in step with KiwamiStatType,
            // which the apply switches map back to stats and potential indices.
            var options = new List<KiwamiStatOption>();
            options.Add(new KiwamiStatOption(
                KiwamiStatType.Hp, "HP",
                stats.HpMax, hp.Max));
            options.Add(new KiwamiStatOption(
                KiwamiStatType.PhysicalAttack, "物理攻撃",
                stats.PhysicalAttack, physicalAttack.Max));
            options.Add(new KiwamiStatOption(
                KiwamiStatType.MagicAttack, "魔法攻撃",
                stats.MagicAttack, magicAttack.Max));
            options.Add(new KiwamiStatOption(
                KiwamiStatType.Speed, "素早さ",
                stats.Speed, speed.Max));
            options.Add(new KiwamiStatOption(
                KiwamiStatType.Reel1Capacity, "1リール容量",
                stats.Reel1SlotCapacity,
                data.Reel1SlotCapacityMax));
            options.Add(new KiwamiStatOption(
                KiwamiStatType.Reel2Capacity, "2リール容量",
                stats.Reel2SlotCapacity,
                data.Reel2SlotCapacityMax));
            options.Add(new KiwamiStatOption(
                KiwamiStatType.Reel3Capacity, "3リール容量",
                stats.Reel3SlotCapacity,
                data.Reel3SlotCapacityMax));
            options.Add(new KiwamiStatOption(
                KiwamiStatType.Reel4Capacity, "4リール容量",
                stats.Reel4SlotCapacity,
                data.Reel4SlotCapacityMax));
            return options;
        }

        /// <summary>
        /// Consumes one elixir, then sets the chosen stat to the option's Maximum, keeping all
        /// other stats. For the four base stats it also maxes the matching potential rate. It then
        /// saves and returns to the character list with a result message.
        /// </summary>
        private void ApplyKiwamiElixir(KiwamiStatOption option)
        {
            OwnedCharacterSaveData owned = _selectedKiwamiTarget;
            // Re-validates at click time. The target must still have stats, the snapshot must
            // still be raisable, and an elixir must remain. Any failure leaves both inventory and
            // stats untouched.
            if (owned?.Stats == null || !option.CanIncrease ||
                Context.Save.GetItemCount(_selectedKiwamiItemID) <= 0)
            {
                return;
            }
            // Consumption comes before any stat change. If ConsumeItem reports failure the stats
            // are never written, so no stat is raised for free.
            if (!Context.Save.ConsumeItem(_selectedKiwamiItemID, 1))
            {
                return;
            }

            // SetStats takes all eight values, so every current value is read first and only the
            // selected one is replaced. Example: HP 120 with option Maximum 150 gives
            // SetStats(150, …) with the other seven values unchanged.
            CharacterSaveStats stats = owned.Stats;
            int hpMax = stats.HpMax;
            int physicalAttack = stats.PhysicalAttack;
            int magicAttack = stats.MagicAttack;
            int speed = stats.Speed;
            int reel1 = stats.Reel1SlotCapacity;
            int reel2 = stats.Reel2SlotCapacity;
            int reel3 = stats.Reel3SlotCapacity;
            int reel4 = stats.Reel4SlotCapacity;
            switch (option.Type)
            {
                case KiwamiStatType.Hp: hpMax = option.Maximum; break;
                case KiwamiStatType.PhysicalAttack:
                    physicalAttack = option.Maximum; break;
                case KiwamiStatType.MagicAttack:
                    magicAttack = option.Maximum; break;
                case KiwamiStatType.Speed: speed = option.Maximum; break;
                case KiwamiStatType.Reel1Capacity:
                    reel1 = option.Maximum; break;
                case KiwamiStatType.Reel2Capacity:
                    reel2 = option.Maximum; break;
                case KiwamiStatType.Reel3Capacity:
                    reel3 = option.Maximum; break;
                case KiwamiStatType.Reel4Capacity:
                    reel4 = option.Maximum; break;
            }
            stats.SetStats(
                hpMax, physicalAttack, magicAttack, speed,
                reel1, reel2, reel3, reel4);

            // Reel capacity options have no potential-rate counterpart, so those four cases only
            // change the capacity through SetStats above.
            switch (option.Type)
            {
                case KiwamiStatType.Hp:
                    stats.SetPotentialRateToMaximum(0);
                    break;
                case KiwamiStatType.PhysicalAttack:
                    stats.SetPotentialRateToMaximum(1);
                    break;
                case KiwamiStatType.MagicAttack:
                    stats.SetPotentialRateToMaximum(2);
                    break;
                case KiwamiStatType.Speed:
                    stats.SetPotentialRateToMaximum(3);
                    break;
            }
            // Saved once after both the item consumption and the stat write. One save call
            // persists the pair.
            Context.Save.Save("UseKiwamiElixir");

            string characterName = Context.StaticData.Characters
                .GetData(owned.CharacterID)?.Name ?? owned.CharacterID;
            // Read after consumption, so the message shows the count left after this use.
            int remaining = Context.Save.GetItemCount(_selectedKiwamiItemID);
            _isSelectingKiwamiStat = false;
            _selectedKiwamiTarget = null;
            _currentPage = 0;
            // RefreshKiwamiTargets rewrites the detail panel with its own instructions. The result
            // message is shown afterwards so it is what remains visible over the refreshed
            // character list.
            RefreshKiwamiTargets();
            ResolveItemDisplay(_selectedKiwamiItemID, out string itemName,
                               out string description, out Sprite icon);
            _detail?.Show(
                "強化完了",
                $"{characterName}の{option.Name}を" +
                $"{option.Maximum}まで上げました。\n" +
                $"残り：{remaining}",
                icon,
                false);
        }

        /// <summary>
        /// Starts the reel flow's character list from the item detail. It returns early when no
        /// reel item is selected or none is owned.
        /// </summary>
        private void BeginReelShuffleTargetSelection()
        {
            if (string.IsNullOrWhiteSpace(_selectedReelShuffleItemID) ||
                _selectedReelShuffleIndex < 0 ||
                Context?.Save?.GetItemCount(_selectedReelShuffleItemID) <= 0)
            {
                return;
            }
            _isSelectingReelShuffleTarget = true;
            _currentPage = 0;
            HideEquipmentActionButton();
            RefreshReelShuffleTargets();
        }

        /// <summary>
        /// Used by Back from the reel target list. It restores the item's detail and the use
        /// button, or hides both when the selection was cleared.
        /// </summary>
        private void ShowSelectedReelShuffleDetail()
        {
            if (string.IsNullOrWhiteSpace(_selectedReelShuffleItemID) ||
                _selectedReelShuffleIndex < 0)
            {
                HideEquipmentActionButton();
                _detail?.Hide();
                return;
            }
            ResolveItemDisplay(_selectedReelShuffleItemID, out string itemName,
                               out string description, out Sprite icon);
            _detail?.Show(itemName, description, icon, false);
            ShowReelShuffleActionButton();
            ApplySimpleTheme();
        }

        /// <summary>
        /// Lists owned characters as targets for the selected reel. A usable row shows the reel's
        /// current cost against its capacity. An unusable row shows the reason returned by
        /// ReelSkillShuffleService.CanShuffle. A missing list or selection falls back to the plain
        /// item list.
        /// </summary>
        private void RefreshReelShuffleTargets()
        {
            HideEquipmentActionButton();
            if (_list == null ||
                string.IsNullOrWhiteSpace(_selectedReelShuffleItemID) ||
                _selectedReelShuffleIndex < 0)
            {
                _isSelectingReelShuffleTarget = false;
                RefreshItemList();
                return;
            }
            _list.Clear();

            ResolveItemDisplay(_selectedReelShuffleItemID, out string itemName, out string description, out Sprite icon);
            // Read once for all rows. With none left, every row gets a fixed reason and CanShuffle
            // is not consulted.
            int remaining = Context.Save.GetItemCount(_selectedReelShuffleItemID);
            string detail = description + "\n\n使用するキャラクターを選んでください。"
                + "\n選ぶと4つのリールを表示し、" + $"対象の{_selectedReelShuffleIndex + 1}リールを確認できます。\n"
                + "そのリール内の6ワザのうち、変化するのはランダムな1ワザだけです。\n"
                + "確認画面で変更ボタンを押した時だけ1個消費します。\n"
                + "残り5ワザと他のリールは変化しません。"
                + $"\n\n所持：{remaining}";
            _detail?.Show(itemName, detail, icon, false);

            var owned = Context?.Save?.Current?.OwnedCharacters;
            if (owned == null)
            {
                SetPageText("0 / 0");
                return;
            }
            _currentPage = PageUtility.WrapPage(_currentPage, owned.Count, _perPage);
            int begin = _currentPage * _perPage;
            int end = Math.Min(begin + _perPage, owned.Count);
            for (int i = begin; i < end; i++)
            {
                OwnedCharacterSaveData target = owned[i];
                if (target == null) continue;
                var data = Context.StaticData.Characters.GetData(target.CharacterID);
                string name = data?.Name ?? target.CharacterID;
                string reason = "";
                bool usable = false;
                if (remaining <= 0) reason = "アイテムを所持していません。";
                else usable = ReelSkillShuffleService.CanShuffle(
                    target, data, Context.StaticData.Skills,
                    _selectedReelShuffleIndex, out reason);
                // Cost is only computed for usable rows. Example: with cost 14 and capacity 20 on
                // reel index 1 the label ends "[2R 14/20]".
                int reelCost = usable
                    ? ReelSkillShuffleService.GetCurrentReelCost(
                        target, Context.StaticData.Skills,
                        _selectedReelShuffleIndex)
                    : 0;
                int reelCapacity = target.Stats.GetReelCapacity(_selectedReelShuffleIndex);
                string label = usable
                    ? name + $"  [{_selectedReelShuffleIndex + 1}R "
                        + $"{reelCost}/{reelCapacity}]"
                    : name + "  （" + reason + "）";
                // A click on a usable row opens the preview overlay. No item is spent until the
                // overlay's confirm button is pressed.
                _list.Add(label, () => ShowReelShufflePreview(target), usable)
                    .SetIcon(ResourceSpriteProvider.CharacterFace(target.CharacterID));
            }
            SetPageText($"{_currentPage + 1} / "
                + PageUtility.PageCount(owned.Count, _perPage));
            ApplySimpleTheme();
        }

        /// <summary>
        /// Opens the overlay in its first state for one character. It re-checks CanShuffle, showing
        /// the reason in the detail panel on failure. It snapshots the selected reel, clears any
        /// plan and result, and builds the overlay if needed before drawing it.
        /// </summary>
        private void ShowReelShufflePreview(OwnedCharacterSaveData owned)
        {
            if (owned == null || string.IsNullOrWhiteSpace(_selectedReelShuffleItemID)
                || _selectedReelShuffleIndex < 0) return;
            CharacterData data = Context.StaticData.Characters.GetData(owned.CharacterID);
            if (!ReelSkillShuffleService.CanShuffle(
                    owned, data, Context.StaticData.Skills,
                    _selectedReelShuffleIndex, out string reason))
            {
                _detail?.Show("使用できません", reason,
                    ResourceSpriteProvider.CharacterFace(owned.CharacterID), false);
                return;
            }
            _pendingReelShuffleTarget = owned;
            // Taken before any plan exists. CaptureReelSkillIDs returns null when the reel is out
            // of range or not fully owned, and the preview still opens without a snapshot to
            // restore.
            _pendingReelShuffleOriginalSkillIDs =
                CaptureReelSkillIDs(owned, _selectedReelShuffleIndex);
            _pendingReelShufflePlan = null;
            _reelPreviewAwaitingDecision = false;
            _reelPreviewRejected = false;
            _reelPreviewShowingResult = false;
            EnsureReelShufflePreview();
            RefreshReelShufflePreview();
            if (_reelPreviewOverlay != null)
            {
                _reelPreviewOverlay.SetActive(true);
                // Moving the overlay to last sibling draws it above list rows and panels created
                // after it. Its full-screen Image also takes the clicks meant for them.
                _reelPreviewOverlay.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Closes the overlay and clears all pending reel state. Unless an accept or reject result
        /// is being shown, it first writes the snapshot back into the character's selected reel.
        /// </summary>
        private void HideReelShufflePreview()
        {
            if (!_reelPreviewShowingResult && _pendingReelShuffleTarget != null
                && _pendingReelShuffleOriginalSkillIDs != null)
            {
                RestoreReelSkillIDs(_pendingReelShuffleTarget,
                    _selectedReelShuffleIndex,
                    _pendingReelShuffleOriginalSkillIDs);
            }
            if (_reelPreviewOverlay != null)
                _reelPreviewOverlay.SetActive(false);
            _pendingReelShuffleTarget = null;
            _pendingReelShuffleOriginalSkillIDs = null;
            _pendingReelShufflePlan = null;
            _reelPreviewAwaitingDecision = false;
            _reelPreviewRejected = false;
            _reelPreviewShowingResult = false;
        }

        /// <summary>
        /// In the first state, cancel just closes. While a plan awaits a decision, cancel records a
        /// rejection and saves. The item was already consumed and saved in UseReelShuffleItem, and
        /// nothing here adds it back.
        /// </summary>
        private void CancelReelShufflePreview()
        {
            if (!_reelPreviewAwaitingDecision)
            {
                HideReelShufflePreview();
                return;
            }

            _pendingReelShufflePlan = null;
            _reelPreviewAwaitingDecision = false;
            _reelPreviewRejected = true;
            _reelPreviewShowingResult = true;
            Context.Save.Save("RejectReelSkillShuffleItem");
            RefreshReelShufflePreview();
            // Rebuilds the target list behind the overlay so its rows reflect the new item count.
            if (_isSelectingReelShuffleTarget)
                RefreshReelShuffleTargets();
        }

        /// <summary>
        /// Copies one reel's skill IDs. The reel's slots start at reelIndex × SlotsPerReel.
        /// Example: with 6 slots per reel, reel index 2 starts at 12 and needs SkillCount of at
        /// least 18, otherwise null is returned.
        /// </summary>
        private static string[] CaptureReelSkillIDs(
            OwnedCharacterSaveData owned, int reelIndex)
        {
            if (owned == null || reelIndex < 0 || reelIndex >= CharacterSkillSlotService.ReelCount)
                return null;
            int begin = reelIndex * CharacterSkillSlotService.SlotsPerReel;
            if (owned.SkillCount < begin + CharacterSkillSlotService.SlotsPerReel) return null;
            string[] ids = new string[CharacterSkillSlotService.SlotsPerReel];
            for (int i = 0; i < ids.Length; i++)
                ids[i] = owned.GetSkillID(begin + i);
            return ids;
        }

        /// <summary>
        /// Writes a snapshot back slot by slot. It copies at most SlotsPerReel entries and skips
        /// any index at or past the character's current SkillCount, so a shorter skill list is not
        /// written out of range.
        /// </summary>
        private static void RestoreReelSkillIDs(
            OwnedCharacterSaveData owned, int reelIndex, string[] skillIDs)
        {
            if (owned == null || skillIDs == null ||
                reelIndex < 0 || reelIndex >= CharacterSkillSlotService.ReelCount)
            {
                return;
            }
            int begin = reelIndex * CharacterSkillSlotService.SlotsPerReel;
            int count = Math.Min(CharacterSkillSlotService.SlotsPerReel, skillIDs.Length);
            for (int i = 0; i < count; i++)
            {
                if (begin + i < owned.SkillCount)
                    owned.SetSkillID(begin + i, skillIDs[i]);
            }
        }

        /// <summary>
        /// One confirm button covers three states. On a result it closes the overlay. While
        /// awaiting it applies the plan, marks an accept result and saves. In the first state it
        /// spends an item and produces a plan through UseReelShuffleItem.
        /// </summary>
        private void ConfirmReelShufflePreview()
        {
            if (_reelPreviewShowingResult)
            {
                HideReelShufflePreview();
                if (_isSelectingReelShuffleTarget)
                    RefreshReelShuffleTargets();
                return;
            }

            if (_reelPreviewAwaitingDecision)
            {
                // A missing target or plan while awaiting cannot be applied, so the overlay is
                // simply closed.
                if (_pendingReelShuffleTarget == null ||
                    _pendingReelShufflePlan == null)
                {
                    HideReelShufflePreview();
                    return;
                }
                ReelSkillShuffleService.ApplyPlan(
                    _pendingReelShuffleTarget,
                    _selectedReelShuffleIndex,
                    _pendingReelShufflePlan);
                _pendingReelShufflePlan = null;
                _reelPreviewAwaitingDecision = false;
                _reelPreviewRejected = false;
                _reelPreviewShowingResult = true;
                // The accept is saved separately from the earlier consumption save. Closing before
                // this point leaves the item spent without the plan applied.
                Context.Save.Save("AcceptReelSkillShuffleItem");
                RefreshReelShufflePreview();
                if (_isSelectingReelShuffleTarget)
                    RefreshReelShuffleTargets();
                return;
            }

            OwnedCharacterSaveData owned = _pendingReelShuffleTarget;
            if (owned == null)
            {
                HideReelShufflePreview();
                return;
            }
            UseReelShuffleItem(owned);
        }

        /// <summary>
        /// Builds the whole reel overlay in code once: a dimming layer, a window, title and message
        /// texts, one column per reel with a header and slot cells, and cancel and confirm buttons.
        /// Layout uses anchor fractions only, so it scales with this screen's rect.
        /// </summary>
        private void EnsureReelShufflePreview()
        {
            if (_reelPreviewOverlay != null) return;
            var parentRect = transform as RectTransform;
            // Without a RectTransform parent nothing is built. The overlay field then stays null,
            // and every later overlay call guards for that.
            if (parentRect == null) return;

            _reelPreviewOverlay = CreatePreviewPanel(parentRect,
                "ReelShufflePreviewOverlay",
                new Color(0f, 0f, 0f, 0.82f));
            SetPreviewRect(_reelPreviewOverlay.GetComponent<RectTransform>(),
                Vector2.zero, Vector2.one);

            GameObject window = CreatePreviewPanel(_reelPreviewOverlay.transform,
                "Window", new Color(0.12f, 0.12f, 0.15f, 0.99f));
            SetPreviewRect(window.GetComponent<RectTransform>(),
                new Vector2(0.025f, 0.06f), new Vector2(0.975f, 0.94f));

            _reelPreviewTitle = CreatePreviewText(window.transform, "Title",
                "", 31, TextAnchor.MiddleCenter, FontStyle.Bold);
            SetPreviewRect(_reelPreviewTitle.rectTransform,
                new Vector2(0.04f, 0.90f), new Vector2(0.96f, 0.975f));

            _reelPreviewMessage = CreatePreviewText(window.transform, "Message",
                "", 23, TextAnchor.MiddleCenter, FontStyle.Bold);
            SetPreviewRect(_reelPreviewMessage.rectTransform,
                new Vector2(0.04f, 0.825f), new Vector2(0.96f, 0.90f));

            float panelLeft = 0.025f;
            float gap = 0.01f;
            // The width assumes four columns and three gaps: (0.975 − 0.025 − 3 × 0.01) / 4 =
            // 0.23. Columns then start at 0.025, 0.265, 0.505 and 0.745, and the last ends at
            // 0.975.
            float panelWidth = (0.975f - panelLeft - gap * 3f) / 4f;
            for (int reel = 0; reel < CharacterSkillSlotService.ReelCount; reel++)
            {
                float left = panelLeft + reel * (panelWidth + gap);
                float right = left + panelWidth;
                GameObject column = CreatePreviewPanel(window.transform,
                    $"Reel{reel + 1}", new Color(0.24f, 0.25f, 0.29f, 1f));
                SetPreviewRect(column.GetComponent<RectTransform>(),
                    new Vector2(left, 0.235f), new Vector2(right, 0.815f));
                _reelPreviewColumns[reel] = column.GetComponent<Image>();
                _reelPreviewHeaders[reel] = CreatePreviewText(column.transform,
                    "Header", $"{reel + 1}R", 22, TextAnchor.MiddleCenter,
                    FontStyle.Bold);
                SetPreviewRect(_reelPreviewHeaders[reel].rectTransform,
                    new Vector2(0.04f, 0.865f), new Vector2(0.96f, 0.985f));

                for (int slot = 0; slot < CharacterSkillSlotService.SlotsPerReel; slot++)
                {
                    // Slots step down by 0.135 and are 0.115 tall. Slot 0 spans 0.73–0.845, and
                    // slot index 5 spans 0.055–0.17, leaving room for the header at the column's
                    // top.
                    float top = 0.845f - slot * 0.135f;
                    float bottom = top - 0.115f;
                    GameObject slotPanel = CreatePreviewPanel(column.transform,
                        $"Slot{slot + 1}",
                        new Color(0.16f, 0.17f, 0.2f, 1f));
                    SetPreviewRect(slotPanel.GetComponent<RectTransform>(),
                        new Vector2(0.045f, bottom), new Vector2(0.955f, top));
                    _reelPreviewSlotBackgrounds[reel, slot] =
                        slotPanel.GetComponent<Image>();
                    Text text = CreatePreviewText(slotPanel.transform,
                        "Text", "", 18, TextAnchor.MiddleCenter,
                        FontStyle.Bold);
                    // Best fit lets long skill names shrink from 18 down to 10 points. Vertical
                    // truncation keeps the three-line slot text inside its cell.
                    text.resizeTextForBestFit = true;
                    text.resizeTextMinSize = 10;
                    text.resizeTextMaxSize = 18;
                    text.horizontalOverflow = HorizontalWrapMode.Wrap;
                    text.verticalOverflow = VerticalWrapMode.Truncate;
                    SetPreviewRect(text.rectTransform,
                        new Vector2(0.025f, 0.06f), new Vector2(0.975f, 0.94f));
                    _reelPreviewSlots[reel, slot] = text;
                }
            }

            // Handlers are bound once at creation. The labels and the cancel button's visibility
            // are changed per state by RefreshReelShufflePreview, not by rebinding.
            Button cancel = CreatePreviewButton(window.transform, "Cancel",
                "やめる", () => CancelReelShufflePreview(),
                new Color(0.32f, 0.33f, 0.38f, 1f));
            _reelPreviewCancelButton = cancel;
            _reelPreviewCancelLabel = cancel.GetComponentInChildren<Text>(true);
            SetPreviewRect(cancel.GetComponent<RectTransform>(),
                new Vector2(0.07f, 0.075f), new Vector2(0.43f, 0.19f));
            _reelPreviewConfirmButton = CreatePreviewButton(window.transform,
                "Confirm", "このリールを変更", () => ConfirmReelShufflePreview(),
                new Color(0.78f, 0.42f, 0.08f, 1f));
            SetPreviewRect(_reelPreviewConfirmButton.GetComponent<RectTransform>(),
                new Vector2(0.57f, 0.075f), new Vector2(0.93f, 0.19f));
            _reelPreviewConfirmLabel =
                _reelPreviewConfirmButton.GetComponentInChildren<Text>(true);
            // Built hidden. The caller decides when to show it, after its contents have been
            // filled.
            _reelPreviewOverlay.SetActive(false);
        }

        /// <summary>
        /// Redraws the overlay for the current state. The title, message and button labels change
        /// per state. The result state hides cancel and centres the confirm button. Every reel
        /// column is recoloured and every slot relabelled, with the plan's IDs in place of the
        /// selected reel's while awaiting.
        /// </summary>
        private void RefreshReelShufflePreview()
        {
            OwnedCharacterSaveData owned = _pendingReelShuffleTarget;
            if (owned == null) return;
            CharacterData data = Context.StaticData.Characters.GetData(owned.CharacterID);
            string name = data?.Name ?? owned.CharacterID;
            int selectedReel = _selectedReelShuffleIndex;
            var skills = Context.StaticData.Skills;

            if (_reelPreviewShowingResult)
            {
                int remaining = Context.Save.GetItemCount(_selectedReelShuffleItemID);
                _reelPreviewTitle.text = _reelPreviewRejected ? name + "：変更を拒否しました" : name + "：変更完了";
                _reelPreviewMessage.text = _reelPreviewRejected
                    ? $"ワザは変更されませんでした。アイテムは消費されました。　残り：{remaining}"
                    : $"▼ {selectedReel + 1}リール内の1ワザが変わりました ▼　残り：{remaining}";
                if (_reelPreviewConfirmLabel != null) _reelPreviewConfirmLabel.text = "閉じる";
                if (_reelPreviewCancelLabel != null) _reelPreviewCancelLabel.text = "閉じる";
                if (_reelPreviewCancelButton != null) _reelPreviewCancelButton.gameObject.SetActive(false);
                // With cancel hidden, the single remaining button is re-anchored to the centre,
                // 0.30–0.70. The other two states move it back to its right-hand position.
                if (_reelPreviewConfirmButton != null)
                    SetPreviewRect(_reelPreviewConfirmButton.GetComponent<RectTransform>(),
                        new Vector2(0.30f, 0.075f), new Vector2(0.70f, 0.19f));
            }
            else if (_reelPreviewAwaitingDecision)
            {
                _reelPreviewTitle.text = name + "：変更候補";
                _reelPreviewMessage.text = CreateReelShuffleChangeMessage(skills);
                if (_reelPreviewConfirmLabel != null)
                    _reelPreviewConfirmLabel.text = "このワザに変更する";
                if (_reelPreviewCancelLabel != null)
                    _reelPreviewCancelLabel.text = "拒否する";
                if (_reelPreviewCancelButton != null)
                    _reelPreviewCancelButton.gameObject.SetActive(true);
                RestoreReelPreviewConfirmButtonRect();
            }
            else
            {
                _reelPreviewTitle.text = name + " のリール";
                _reelPreviewMessage.text = $"▼ {selectedReel + 1}リール内の1ワザだけが変化します ▼";
                if (_reelPreviewConfirmLabel != null)
                    _reelPreviewConfirmLabel.text = $"{selectedReel + 1}リールの1ワザを変更する";
                if (_reelPreviewCancelLabel != null)
                    _reelPreviewCancelLabel.text = "やめる";
                if (_reelPreviewCancelButton != null)
                    _reelPreviewCancelButton.gameObject.SetActive(true);
                RestoreReelPreviewConfirmButtonRect();
            }

            // The column loop runs over ReelCount while the overlay layout was sized for four
            // columns.
            for (int reel = 0; reel < CharacterSkillSlotService.ReelCount; reel++)
            {
                bool selected = reel == selectedReel;
                // A reel counts as unlocked only when the character has skills for all its slots.
                // Example: with 6 slots per reel and SkillCount 12, reels 1 and 2 show
                // cost/capacity and reels 3 and 4 show the locked label.
                bool isReelOwned = owned.SkillCount >= (reel + 1) * CharacterSkillSlotService.SlotsPerReel;
                int capacity = owned.Stats.GetReelCapacity(reel);
                // While a plan awaits, the selected reel's header shows the plan's total cost so
                // the player sees the cost after the change. Otherwise it shows the reel's current
                // cost, and locked reels show 0.
                int cost = selected && _reelPreviewAwaitingDecision
                    && _pendingReelShufflePlan != null
                    ? GetReelPlanCost(_pendingReelShufflePlan, skills)
                    : isReelOwned
                        ? ReelSkillShuffleService.GetCurrentReelCost(
                            owned, skills, reel)
                        : 0;

                if (_reelPreviewColumns[reel] != null)
                    _reelPreviewColumns[reel].color = selected
                        ? _reelPreviewShowingResult
                            ? new Color(0.24f, 0.72f, 0.38f, 1f)
                            : new Color(0.94f, 0.56f, 0.10f, 1f)
                        : new Color(0.24f, 0.25f, 0.29f, 1f);
                if (_reelPreviewHeaders[reel] != null)
                {
                    _reelPreviewHeaders[reel].text = isReelOwned
                        ? $"{reel + 1}R\n{cost}/{capacity}"
                        : $"{reel + 1}R\n未解放";
                    _reelPreviewHeaders[reel].color = selected
                        ? Color.black : Color.white;
                }

                for (int slot = 0; slot < CharacterSkillSlotService.SlotsPerReel; slot++)
                {
                    Image background = _reelPreviewSlotBackgrounds[reel, slot];
                    Text text = _reelPreviewSlots[reel, slot];
                    // A slot is marked as changed only while awaiting. It must lie within both the
                    // plan and the snapshot, and its planned ID must differ ordinally from the
                    // snapshot's.
                    bool changedSlot = selected && _reelPreviewAwaitingDecision
                        && _pendingReelShufflePlan != null
                        && _pendingReelShuffleOriginalSkillIDs != null
                        && slot < _pendingReelShufflePlan.Length
                        && slot < _pendingReelShuffleOriginalSkillIDs.Length
                        && !string.Equals(_pendingReelShufflePlan[slot],
                            _pendingReelShuffleOriginalSkillIDs[slot],
                            StringComparison.Ordinal);
                    if (background != null)
                        background.color = changedSlot
                            ? new Color(1f, 0.58f, 0.18f, 1f)
                            : selected
                                ? _reelPreviewShowingResult
                                    ? new Color(0.82f, 1f, 0.86f, 1f)
                                    : new Color(1f, 0.94f, 0.78f, 1f)
                            : new Color(0.16f, 0.17f, 0.2f, 1f);
                    if (text == null) continue;
                    text.color = selected ? new Color(0.12f, 0.09f, 0.05f, 1f)
                        : Color.white;
                    int combinedIndex = reel * CharacterSkillSlotService.SlotsPerReel + slot;
                    // Slots beyond the character's skill list show a dash. This is how locked
                    // reels fill their cells.
                    if (combinedIndex >= owned.SkillCount)
                    {
                        text.text = "―";
                        continue;
                    }
                    // While awaiting, the selected reel shows planned IDs even though the
                    // character's real skills are untouched until ApplyPlan runs on confirm.
                    string skillID = selected && _reelPreviewAwaitingDecision
                        && _pendingReelShufflePlan != null
                        && slot < _pendingReelShufflePlan.Length
                        ? _pendingReelShufflePlan[slot]
                        : owned.GetSkillID(combinedIndex);
                    if (string.IsNullOrWhiteSpace(skillID))
                    {
                        text.text = $"{slot + 1}\n―";
                    }
                    else if (skills.TryGetData(skillID, out SkillData skill) && skill != null)
                    {
                        string skillName = string.IsNullOrWhiteSpace(skill.SlotName)
                            ? skill.ID : skill.SlotName;
                        text.text = (changedSlot ? "変更▼\n" : $"{slot + 1}\n") + skillName
                            + "\n" + $"C{skill.Cost}";
                    }
                    else
                    {
                        // SlotName / Cost が未解決でも ID だけは表示します。
                        text.text = $"{slot + 1}\n" + skillID;
                    }
                }
            }
            // In the first state, confirm is disabled when no item is left, since pressing it
            // would try to spend one. Awaiting and result states never need an item, so confirm
            // stays enabled.
            if (_reelPreviewConfirmButton != null)
                _reelPreviewConfirmButton.interactable = _reelPreviewAwaitingDecision
                    || _reelPreviewShowingResult
                    || Context.Save.GetItemCount(_selectedReelShuffleItemID) > 0;
        }

        /// <summary>
        /// Sums the cost of every planned skill ID found in the skill database. IDs that are
        /// missing or unresolved add nothing to the total.
        /// </summary>
        private static int GetReelPlanCost(string[] skillIDs, SkillDataDatabase skills)
        {
            if (skillIDs == null || skills == null) return 0;
            int total = 0;
            for (int i = 0; i < skillIDs.Length; i++)
            {
                if (skills.TryGetData(skillIDs[i], out SkillData skill) && skill != null)
                    total += skill.Cost;
            }
            return total;
        }

        /// <summary>
        /// Puts confirm back at the right-hand anchors EnsureReelShufflePreview gave it, undoing
        /// the centred result layout.
        /// </summary>
        private void RestoreReelPreviewConfirmButtonRect()
        {
            if (_reelPreviewConfirmButton == null) return;
            SetPreviewRect(_reelPreviewConfirmButton.GetComponent<RectTransform>(),
                new Vector2(0.57f, 0.075f), new Vector2(0.93f, 0.19f));
        }

        /// <summary>
        /// Builds the awaiting-state message. It names the first slot whose planned ID differs from
        /// the snapshot, as old name → new name. Without a plan or snapshot, or with no differing
        /// slot, it falls back to a fixed text.
        /// </summary>
        private string CreateReelShuffleChangeMessage(SkillDataDatabase skills)
        {
            if (_pendingReelShufflePlan == null
                || _pendingReelShuffleOriginalSkillIDs == null)
            {
                return "このワザへの変更を確定しますか？　拒否してもアイテムは戻りません。";
            }
            int count = Math.Min(_pendingReelShufflePlan.Length,
                _pendingReelShuffleOriginalSkillIDs.Length);
            // Only the first difference is reported. If a plan changed two slots, the message
            // would name just the lower-indexed one.
            for (int i = 0; i < count; i++)
            {
                string before = _pendingReelShuffleOriginalSkillIDs[i];
                string after = _pendingReelShufflePlan[i];
                if (string.Equals(before, after, StringComparison.Ordinal))
                    continue;
                return "変更するワザ："
                    + GetReelShuffleSkillName(before, skills)
                    + " → " + GetReelShuffleSkillName(after, skills)
                    + "\nこの変更でよければ確定してください。拒否してもアイテムは戻りません。";
            }
            return "変更されるワザが見つかりません。拒否してもアイテムは戻りません。";
        }

        /// <summary>
        /// Prefers the skill's SlotName, then its ID, when the database knows it. Otherwise it
        /// shows the raw ID, or a dash for a blank one.
        /// </summary>
        private static string GetReelShuffleSkillName(
            string skillID, SkillDataDatabase skills)
        {
            if (skills != null && skills.TryGetData(skillID, out SkillData skill)
                && skill != null)
            {
                return string.IsNullOrWhiteSpace(skill.SlotName)
                    ? skill.ID : skill.SlotName;
            }
            return string.IsNullOrWhiteSpace(skillID) ? "―" : skillID;
        }

        /// <summary>
        /// Every panel gets an Image with raycastTarget on. Overlay layers therefore swallow clicks
        /// and keep them from reaching controls underneath.
        /// </summary>
        private static GameObject CreatePreviewPanel(Transform parent,
            string name, Color color)
        {
            GameObject gameObject = new GameObject(name,
                typeof(RectTransform), typeof(Image));
            gameObject.transform.SetParent(parent, false);
            Image image = gameObject.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = true;
            return gameObject;
        }

        /// <summary>
        /// Labels use the same font as the detail panel when one can be found. Raycasts are off so
        /// text never blocks the button or panel it sits on.
        /// </summary>
        private Text CreatePreviewText(Transform parent, string name,
            string value, int fontSize, TextAnchor alignment, FontStyle fontStyle)
        {
            GameObject gameObject = new GameObject(name,
                typeof(RectTransform), typeof(Text));
            gameObject.transform.SetParent(parent, false);
            Text text = gameObject.GetComponent<Text>();
            text.text = value ?? "";
            text.font = ResolvePreviewFont();
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.fontStyle = fontStyle;
            text.color = Color.white;
            text.raycastTarget = false;
            text.supportRichText = true;
            return text;
        }

        /// <summary>
        /// A button is a panel whose Image doubles as the transition graphic, plus a best-fit label
        /// sized 16–24. The Action is wrapped in a lambda to match UnityEvent's listener type.
        /// </summary>
        private Button CreatePreviewButton(Transform parent, string name,
            string label, Action clicked, Color color)
        {
            GameObject gameObject = CreatePreviewPanel(parent, name, color);
            Button button = gameObject.AddComponent<Button>();
            button.targetGraphic = gameObject.GetComponent<Image>();
            if (clicked != null) button.onClick.AddListener(() => clicked());
            Text text = CreatePreviewText(gameObject.transform, "Label",
                label, 24, TextAnchor.MiddleCenter, FontStyle.Bold);
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 16;
            text.resizeTextMaxSize = 24;
            SetPreviewRect(text.rectTransform,
                new Vector2(0.03f, 0.05f), new Vector2(0.97f, 0.95f));
            return button;
        }

        /// <summary>
        /// Font lookup order: the detail panel's first Text, then built-in LegacyRuntime.ttf, then
        /// built-in Arial.ttf. Each built-in lookup is wrapped because Resources.GetBuiltinResource
        /// throws when the running Unity version lacks that name. Null is the last resort.
        /// </summary>
        private Font ResolvePreviewFont()
        {
            if (_detail != null)
            {
                Text existing = _detail.GetComponentInChildren<Text>(true);
                if (existing != null && existing.font != null) return existing.font;
            }
            try
            {
                Font builtIn = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                if (builtIn != null) return builtIn;
            }
            catch { }
            try { return Resources.GetBuiltinResource<Font>("Arial.ttf"); }
            catch { return null; }
        }

        /// <summary>
        /// Stretches a rect to fill the given anchor fractions of its parent with zero offsets. It
        /// also clears scale and rotation so created elements size purely by anchors.
        /// </summary>
        private static void SetPreviewRect(RectTransform rect,
            Vector2 anchorMin, Vector2 anchorMax)
        {
            if (rect == null) return;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Spends one item and produces a plan for the pending target's selected reel. A plan is
        /// created before consuming, so a refused plan costs nothing. The overlay then switches to
        /// awaiting state, and the consumption is saved at once.
        /// </summary>
        private void UseReelShuffleItem(OwnedCharacterSaveData owned)
        {
            if (owned == null
                || string.IsNullOrWhiteSpace(_selectedReelShuffleItemID)
                || _selectedReelShuffleIndex < 0)
            {
                return;
            }
            string itemID = _selectedReelShuffleItemID;
            int reelIndex = _selectedReelShuffleIndex;
            if (Context.Save.GetItemCount(itemID) <= 0)
            {
                _detail?.Show("使用できません", "アイテムを所持していません。", null, false);
                return;
            }
            var data = Context.StaticData.Characters.GetData(owned.CharacterID);
            // TryCreatePlan returns the new reel contents and a reason on refusal. Its
            // selected-skill output is not used by this screen.
            if (!ReelSkillShuffleService.TryCreatePlan(
                    owned, data, Context.StaticData.Skills, reelIndex,
                    out string[] shufflePlan, out string selectedSkillID,
                    out string reason))
            {
                _detail?.Show(
                    "使用できません",
                    reason,
                    ResourceSpriteProvider.CharacterFace(owned.CharacterID),
                    false);
                return;
            }
            // Consumption happens only after a valid plan exists. A failed consume leaves the plan
            // discarded and the overlay in its first state.
            if (!Context.Save.ConsumeItem(itemID, 1))
            {
                _detail?.Show("使用できません", "アイテムの消費に失敗しました。",
                              null, false);
                return;
            }
            _pendingReelShufflePlan = shufflePlan;
            _reelPreviewAwaitingDecision = true;
            _reelPreviewRejected = false;
            _reelPreviewShowingResult = false;
            _pendingReelShuffleTarget = owned;

            // Saved before the player decides. From here, accepting saves again with the applied
            // plan, while rejecting or leaving keeps only the spent item.
            Context.Save.Save("ConsumeReelSkillShuffleItem");
            if (_isSelectingReelShuffleTarget)
                RefreshReelShuffleTargets();
            RefreshReelShufflePreview();
            if (_reelPreviewOverlay != null)
            {
                _reelPreviewOverlay.SetActive(true);
                _reelPreviewOverlay.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Re-points the shared action button at the reel flow and enables it only when at least
        /// one item is owned.
        /// </summary>
        private void ShowReelShuffleActionButton()
        {
            EnsureEquipmentActionButton();
            if (_equipmentActionButton == null) return;
            int count = Context?.Save?.GetItemCount(_selectedReelShuffleItemID) ?? 0;
            ConfigureActionButton("使う", BeginReelShuffleTargetSelection,
                                  count > 0);
            _equipmentActionButton.gameObject.SetActive(true);
            ApplyActionButtonLayout();
        }

        /// <summary>
        /// Starts the equipment character list. No count check is made here, since the list itself
        /// disables rows when nothing is available to equip.
        /// </summary>
        private void BeginEquipmentTargetSelection()
        {
            if (string.IsNullOrWhiteSpace(_selectedEquipmentItemID))
            {
                return;
            }

            _isSelectingEquipmentTarget = true;
            _currentPage = 0;
            HideEquipmentActionButton();
            RefreshEquipmentTargets();
        }

        /// <summary>
        /// Used by Back from the equipment list to rebuild the item's detail and equip button, or
        /// to hide both if no equipment item is selected.
        /// </summary>
        private void ShowSelectedEquipmentDetail()
        {
            if (string.IsNullOrWhiteSpace(_selectedEquipmentItemID))
            {
                HideEquipmentActionButton();
                _detail?.Hide();
                return;
            }

            ResolveItemDisplay(
                _selectedEquipmentItemID,
                out string itemName,
                out string description,
                out Sprite icon);

            _detail?.Show(itemName, description, icon, false);
            ShowEquipmentActionButton();
            ApplySimpleTheme();
        }

        /// <summary>
        /// Lists owned characters for the selected equipment. Characters that have any equipment
        /// come first. A character wearing this item can always be pressed to unequip. Other rows
        /// are enabled only while an unequipped copy remains.
        /// </summary>
        private void RefreshEquipmentTargets()
        {
            HideEquipmentActionButton();

            if (_list == null || string.IsNullOrWhiteSpace(_selectedEquipmentItemID))
            {
                _isSelectingEquipmentTarget = false;
                RefreshItemList();
                return;
            }

            _list.Clear();

            ResolveItemDisplay(
                _selectedEquipmentItemID,
                out string itemName,
                out string description,
                out Sprite icon);

            // The three counts are shown in the detail panel: owned, equipped and available. Only
            // availableCount decides whether non-wearers can be pressed.
            int remaining = Context.Save.GetItemCount(_selectedEquipmentItemID);
            int equippedCount = Context.Save.GetEquippedItemCount(
                _selectedEquipmentItemID);
            int availableCount = Context.Save.GetAvailableItemCount(
                _selectedEquipmentItemID);

            _detail?.Show(
                itemName,
                description +
                "\n\n装備するキャラクターを選んでください。" +
                "\n装備中のキャラクターを押すと外せます。" +
                "\n戻るボタンでアイテム一覧へ戻ります。" +
                $"\n\n所持：{remaining}　装備中：{equippedCount}　" +
                $"装備可能：{availableCount}",
                icon,
                false);

            var ownedCharacters = Context?.Save?.Current?.OwnedCharacters;
            if (ownedCharacters == null)
            {
                SetPageText("0 / 0");
                return;
            }
            // Sorting a copy leaves the save's character order unchanged. List<T>.Sort is not a
            // stable sort, so characters within each group may not keep their save order.
            ownedCharacters = new List<OwnedCharacterSaveData>(ownedCharacters);
            ownedCharacters.Sort((OwnedCharacterSaveData left, OwnedCharacterSaveData right) =>
            {
                bool leftEquipped = left?.HasEquipment == true;
                bool rightEquipped = right?.HasEquipment == true;
                if (leftEquipped == rightEquipped) return 0;
                return leftEquipped ? -1 : 1;
            });

            _currentPage = PageUtility.WrapPage(
                _currentPage,
                ownedCharacters.Count,
                _perPage);

            int begin = _currentPage * _perPage;
            int end = Math.Min(begin + _perPage, ownedCharacters.Count);

            for (int i = begin; i < end; i++)
            {
                OwnedCharacterSaveData owned = ownedCharacters[i];
                if (owned == null) continue;

                string characterName = Context.StaticData.Characters
                    .GetData(owned.CharacterID)?.Name ??
                    owned.CharacterID;
                string equippedItemName = ResolveItemName(
                    owned.EquippedItemID);
                // Ordinal comparison against the trimmed selection. A wearer whose stored ID
                // differed only by whitespace would not be treated as wearing this item.
                bool isEquippedWithSelectedItem = string.Equals(
                    owned.EquippedItemID,
                    _selectedEquipmentItemID,
                    StringComparison.Ordinal);
                // Example: with 2 owned and both equipped, available is 0. Only the two wearers
                // stay pressable for removal, and every other row is disabled with a "none left"
                // suffix.
                bool interactable = isEquippedWithSelectedItem ||
                                    availableCount > 0;

                string label;
                if (isEquippedWithSelectedItem)
                {
                    label = $"【装備中】{characterName}  （押すと外す）";
                }
                else if (owned.HasEquipment)
                {
                    label = $"{characterName}  [装備:" +
                            $"{equippedItemName}]";
                }
                else
                {
                    label = $"{characterName}  [装備:なし]";
                }

                if (!interactable)
                {
                    label += "  （残りなし）";
                }

                _list.Add(
                    label,
                    () => ToggleEquipment(owned),
                    interactable
                ).SetIcon(
                    ResourceSpriteProvider.CharacterFace(owned.CharacterID));
            }

            SetPageText(
                $"{_currentPage + 1} / " +
                $"{PageUtility.PageCount(ownedCharacters.Count, _perPage)}");

            ApplySimpleTheme();
        }

        /// <summary>
        /// Unequips when the character already wears the selected item and equips it otherwise, by
        /// the character's instance ID. The list is then rebuilt so counts and labels match the
        /// save.
        /// </summary>
        private void ToggleEquipment(OwnedCharacterSaveData owned)
        {
            if (owned == null)
            {
                return;
            }

            if (string.Equals(
                    owned.EquippedItemID,
                    _selectedEquipmentItemID,
                    StringComparison.Ordinal))
            {
                Context.Save.UnequipItem(owned.InstanceID);
            }
            else
            {
                Context.Save.EquipItem(
                    owned.InstanceID,
                    _selectedEquipmentItemID);
            }

            RefreshEquipmentTargets();
        }

        /// <summary>
        /// Clones the back button into the detail panel as the shared action button, anchored
        /// across the panel's bottom strip (x 0.22–0.78, y 0.035–0.135). It does nothing if the
        /// button exists or if the detail panel or back button is missing.
        /// </summary>
        private void EnsureEquipmentActionButton()
        {
            if (_equipmentActionButton != null ||
                _detail == null ||
                _back == null)
            {
                return;
            }

            // Cloning gives the action button the back button's look and components, including a
            // TextButtonView when the back button has one. That view is then the preferred way to
            // set label and click.
            GameObject gameObject = Instantiate(
                _back.gameObject,
                _detail.transform,
                false);
            gameObject.name = "EquipmentActionButton";

            RectTransform rect = gameObject.transform as RectTransform;
            if (rect != null)
            {
                rect.localRotation = Quaternion.identity;
                rect.localScale = Vector3.one;
                rect.anchorMin = new Vector2(0.22f, 0.035f);
                rect.anchorMax = new Vector2(0.78f, 0.135f);
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = Vector2.zero;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                rect.SetAsLastSibling();
            }

            _equipmentActionButton = gameObject.GetComponent<Button>();
            _equipmentActionButtonView = gameObject.GetComponent<TextButtonView>();
            // The initial equip binding is a default only. Every Show*ActionButton call
            // reconfigures the label, handler and enabled state before showing it.
            if (_equipmentActionButtonView != null)
            {
                _equipmentActionButtonView.Setup("装備する", BeginEquipmentTargetSelection, true);
            }
            else if (_equipmentActionButton != null)
            {
                _equipmentActionButton.onClick.RemoveAllListeners();
                _equipmentActionButton.onClick.AddListener(BeginEquipmentTargetSelection);

                Text label = gameObject.GetComponentInChildren<Text>(true);
                if (label != null)
                {
                    label.text = "装備する";
                }
            }

            // Caching here, before anything resizes Body, records its true original layout for
            // later restores.
            CacheDetailBodyLayout();
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Looks up the detail panel's direct child named "Body" once. If it is absent the flag
        /// stays false, and the layout methods leave the panel alone.
        /// </summary>
        private void CacheDetailBodyLayout()
        {
            if (_detailBodyLayoutCached || _detail == null) return;
            Transform body = _detail.transform.Find("Body");
            _detailBodyRect = body as RectTransform;
            if (_detailBodyRect == null) return;
            _detailBodyOriginalAnchorMin = _detailBodyRect.anchorMin;
            _detailBodyOriginalAnchorMax = _detailBodyRect.anchorMax;
            _detailBodyOriginalOffsetMin = _detailBodyRect.offsetMin;
            _detailBodyOriginalOffsetMax = _detailBodyRect.offsetMax;
            _detailBodyLayoutCached = true;
        }

        /// <summary>
        /// Re-points the shared action button at the equipment flow. The button is enabled only
        /// when at least one copy is owned, even if all are equipped.
        /// </summary>
        private void ShowEquipmentActionButton()
        {
            EnsureEquipmentActionButton();
            if (_equipmentActionButton == null)
            {
                return;
            }

            int count = Context?.Save?.GetItemCount(
                _selectedEquipmentItemID) ?? 0;

            ConfigureActionButton(
                "装備する",
                BeginEquipmentTargetSelection,
                count > 0);

            _equipmentActionButton.gameObject.SetActive(true);
            ApplyActionButtonLayout();
        }

        /// <summary>
        /// Applies a label, handler and enabled state through TextButtonView when present.
        /// Otherwise it sets the Button's listeners, its child Text and its interactable flag
        /// directly. Clearing listeners first keeps one flow's handler from firing in another flow.
        /// </summary>
        private void ConfigureActionButton(
            string labelText,
            Action clicked,
            bool interactable)
        {
            EnsureEquipmentActionButton();
            if (_equipmentActionButton == null)
            {
                return;
            }

            if (_equipmentActionButtonView != null)
            {
                _equipmentActionButtonView.Setup(labelText, clicked, interactable);
                return;
            }

            _equipmentActionButton.onClick.RemoveAllListeners();
            if (clicked != null)
            {
                _equipmentActionButton.onClick.AddListener(() => clicked());
            }

            Text label = _equipmentActionButton
                .GetComponentInChildren<Text>(true);

            if (label != null)
            {
                label.text = labelText ?? "";
            }

            _equipmentActionButton.interactable = interactable;
        }

        /// <summary>
        /// Lifts the Body's bottom anchor to at least 0.16, just above the button's 0.135 top.
        /// Example: an original anchorMin.y of 0.05 becomes 0.16, while 0.2 stays 0.2.
        /// </summary>
        private void ApplyActionButtonLayout()
        {
            CacheDetailBodyLayout();

            if (_detailBodyLayoutCached)
            {
                Vector2 anchorMin = _detailBodyOriginalAnchorMin;
                anchorMin.y = Mathf.Max(anchorMin.y, 0.16f);
                _detailBodyRect.anchorMin = anchorMin;
                _detailBodyRect.anchorMax =
                    _detailBodyOriginalAnchorMax;
                // The bottom offset is zeroed so the raised anchor alone sets Body's lower edge.
                // The top keeps its original offset.
                _detailBodyRect.offsetMin = Vector2.zero;
                _detailBodyRect.offsetMax =
                    _detailBodyOriginalOffsetMax;
            }
        }

        /// <summary>
        /// Hiding the button also restores every cached Body anchor and offset, so the detail text
        /// regains the space the button used.
        /// </summary>
        private void HideEquipmentActionButton()
        {
            if (_equipmentActionButton != null)
            {
                _equipmentActionButton.gameObject.SetActive(false);
            }

            if (_detailBodyLayoutCached && _detailBodyRect != null)
            {
                _detailBodyRect.anchorMin = _detailBodyOriginalAnchorMin;
                _detailBodyRect.anchorMax = _detailBodyOriginalAnchorMax;
                _detailBodyRect.offsetMin = _detailBodyOriginalOffsetMin;
                _detailBodyRect.offsetMax = _detailBodyOriginalOffsetMax;
            }
        }

        /// <summary>
        /// Runs after each list rebuild and state change. Newly created rows and the cloned action
        /// button only get the shared sprites, colours and font settings when this is called.
        /// </summary>
        private void ApplySimpleTheme()
        {
            EnsureSimpleBackground();

            if (_page != null)
            {
                _page.fontSize = 24;
                _page.fontStyle = FontStyle.Bold;
                _page.color = Color.white;
                _page.alignment = TextAnchor.MiddleCenter;
            }

            StyleButton(_previous, SimpleUiSpriteProvider.BlueButton,
                        new Color(0.14f, 0.26f, 0.52f, 1f));
            StyleButton(_next, SimpleUiSpriteProvider.BlueButton,
                        new Color(0.14f, 0.26f, 0.52f, 1f));
            StyleButton(_back, SimpleUiSpriteProvider.RedButton,
                        new Color(0.45f, 0.16f, 0.16f, 1f));
            StyleButton(_equipmentActionButton,
                        SimpleUiSpriteProvider.BlueButton,
                        new Color(0.14f, 0.26f, 0.52f, 1f));

            // Only children with a TextButtonView are styled. Row labels are left-aligned with
            // best fit between 14 and 24 points.
            if (_list != null && _list.Content != null)
            {
                for (int i = 0; i < _list.Content.childCount; i++)
                {
                    TextButtonView buttonView = _list.Content
                        .GetChild(i)
                        .GetComponent<TextButtonView>();

                    if (buttonView == null) continue;

                    StyleButton(buttonView.Button,
                                SimpleUiSpriteProvider.BlueButton,
                                new Color(0.13f, 0.21f, 0.40f, 1f));

                    if (buttonView.Label != null)
                    {
                        buttonView.Label.fontSize = 24;
                        buttonView.Label.fontStyle = FontStyle.Bold;
                        buttonView.Label.color = Color.white;
                        buttonView.Label.alignment = TextAnchor.MiddleLeft;
                        buttonView.Label.resizeTextForBestFit = true;
                        buttonView.Label.resizeTextMinSize = 14;
                        buttonView.Label.resizeTextMaxSize = 24;
                    }
                }
            }
        }

        private GameObject _simpleBackground;

        /// <summary>
        /// Creates a full-stretch background image under this screen once. Its sprite and colour
        /// are reapplied on every call.
        /// </summary>
        private void EnsureSimpleBackground()
        {
            if (_simpleBackground == null)
            {
                _simpleBackground = new GameObject(
                    "SimpleUiBackground",
                    typeof(RectTransform),
                    typeof(Image));

                _simpleBackground.transform.SetParent(transform, false);

                RectTransform rect =
                    _simpleBackground.GetComponent<RectTransform>();

                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;

                // Moved to first sibling so it draws behind every other child of the screen.
                // Raycasts are off so it never intercepts clicks.
                rect.SetAsFirstSibling();
            }

            Image image = _simpleBackground.GetComponent<Image>();
            image.sprite = SimpleUiSpriteProvider.Background;
            image.color = Color.white;
            image.preserveAspect = false;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Applies a sprite and a bold, centred, best-fit label to a button. A null button is
        /// ignored.
        /// </summary>
        private static void StyleButton(
            Button button,
            Sprite sprite,
            Color fallbackColor)
        {
            if (button == null)
            {
                return;
            }

            Image image = button.GetComponent<Image>();
            if (image != null)
            {
                image.sprite = sprite;
                image.type = Image.Type.Simple;
                // With a sprite, the tint is white so the sprite's own colours show unchanged.
                // Without one, the fallback colour alone fills the Image.
                image.color = sprite != null
                    ? Color.white
                    : fallbackColor;
            }

            Text text = button.GetComponentInChildren<Text>(true);
            if (text != null)
            {
                text.fontSize = 24;
                text.fontStyle = FontStyle.Bold;
                text.color = Color.white;
                text.alignment = TextAnchor.MiddleCenter;
                text.resizeTextForBestFit = true;
                text.resizeTextMinSize = 14;
                text.resizeTextMaxSize = 24;
            }
        }

        /// <summary>
        /// Blank IDs read as "none". Any other ID gets the same name ResolveItemDisplay would show,
        /// ending with the raw ID when nothing resolves it.
        /// </summary>
        private string ResolveItemName(string itemID)
        {
            if (string.IsNullOrWhiteSpace(itemID))
            {
                return "なし";
            }

            ResolveItemDisplay(
                itemID,
                out string itemName,
                out _,
                out _);

            return itemName;
        }

        /// <summary>
        /// Resolves an item's name, description and icon. Static item data through
        /// ItemDisplayResolver comes first, and a missing icon there falls back to the config
        /// catalog's icon. Without static data the catalog entry is used, ending with the ID as
        /// name and an empty description.
        /// </summary>
        private void ResolveItemDisplay(
            string itemID,
            out string itemName,
            out string itemDescription,
            out Sprite icon)
        {
            ItemDataDatabase staticItems = Context?.StaticData?.Items;
            ItemCatalog itemCatalog = Context?.Config?.ItemCatalog;

            ItemDisplayInfo display;
            if (ItemDisplayResolver.TryResolve(itemID, staticItems, out display))
            {
                itemName = display.Name;
                itemDescription = display.Description;
                icon = display.Icon;

                if (icon == null)
                {
                    icon = ResourceSpriteProvider.ItemIcon(itemCatalog?.Find(itemID));
                }

                return;
            }

            ItemDefinition catalogItem = itemCatalog?.Find(itemID);
            itemName = catalogItem?.Name ?? itemID;
            itemDescription = catalogItem?.Description ?? "";
            icon = ResourceSpriteProvider.ItemIcon(catalogItem);
        }

        /// <summary>
        /// Page label writes are skipped when no page Text is assigned, so every list method can
        /// call this unconditionally.
        /// </summary>
        private void SetPageText(string value)
        {
            if (_page != null)
            {
                _page.text = value;
            }
        }
    }
}
