/*
 * Runs the fusion screen, where the player puts two materials into slots A and B from paged lists
 * of owned characters and inventory items, then fuses them. Refresh rebuilds both lists from the
 * save data. Select and the clear buttons change the slots, and each change ends in
 * RefreshSelection, which redraws the slot views, the preview banner and the result text. Fuse
 * either levels up a character with a slime or looks the pair up in the fusion database. It then
 * checks the materials, consumes them, applies the character or item result, repairs formations,
 * unlocks the recipe, saves and rebuilds the screen. A recipe overlay is built at runtime next to
 * the back button and lists the unlocked recipes ten per page.
 */
using System.Collections.Generic;
using System;
using TMPro;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Game.App.Navigation;

namespace Game.App.Screens
{
    /// <summary>
    /// Screen controller; OnOpened wires every button and then calls Refresh, so the lists and
    /// slots are drawn from the current save each time the screen opens.
    /// </summary>
    public sealed class FusionScreenController : UIScreenBase
    {
        [Header("素材スロット")]
        [SerializeField] private Image _slotAIcon;
        [SerializeField] private Text _slotAName;
        [SerializeField] private Button _slotAClear;
        [SerializeField] private Image _slotBIcon;
        [SerializeField] private Text _slotBName;
        [SerializeField] private Button _slotBClear;

        [Header("キャラ一覧")]
        [SerializeField] private Game.App.UI.DynamicButtonList _characters;
        [SerializeField] private Button _charPrev;
        [SerializeField] private Button _charNext;
        [SerializeField] private Text _charPageText;
        /// <summary>
        /// Page size for the character list; RenderCharacters multiplies it by _charPage to find
        /// the first entry shown.
        /// </summary>
        [SerializeField] private int _charPerPage = 4;
        /// <summary>
        /// Current character page; only the arrow buttons change it, and RenderCharacters
        /// normalises it with PageUtility.WrapPage before use, so it may briefly hold -1 or one
        /// past the last page.
        /// </summary>
        private int _charPage;

        [Header("アイテム一覧")]
        [SerializeField] private Game.App.UI.DynamicButtonList _items;
        [SerializeField] private Button _itemPrev;
        [SerializeField] private Button _itemNext;
        [SerializeField] private Text _itemPageText;
        [SerializeField] private int _itemPerPage = 4;
        private int _itemPage;
        /// <summary>
        /// Long-press gestures on the slot clear buttons; a long press opens the slotted
        /// character's detail, and its triggered flag stops the same press from also clearing the
        /// slot.
        /// </summary>
        private CharacterLongPressGesture _slotALongPress;
        private CharacterLongPressGesture _slotBLongPress;

        [Header("操作")]
        [SerializeField] private Text _result;
        [SerializeField] private Button _fuse;
        [SerializeField] private Button _back;
        /// <summary>
        /// Two material slots; Select fills A before B, and ClearSlotA and RemoveOne move B into A
        /// when A is emptied, so A normally holds the older choice.
        /// </summary>
        private Slot _slotA;
        private Slot _slotB;
        private Button _recipeButton;
        private GameObject _recipeOverlay;
        private TMP_Text _recipeBody;
        private Button _recipePrevButton;
        private Button _recipeNextButton;
        private TMP_Text _recipePageText;
        /// <summary>
        /// Recipe overlay page, clamped into range by RenderRecipePage on every render.
        /// </summary>
        private int _recipePage;
        private const int RecipesPerPage = 10;
        /// <summary>
        /// Static, so one generated TextMeshPro font asset is shared by every instance of this
        /// screen.
        /// </summary>
        private static TMP_FontAsset _recipeTmpFont;
        [SerializeField] private Text _selection;
        private readonly List<CharEntry> _charEntries = new List<CharEntry>();
        private readonly List<ItemEntry> _itemEntries = new List<ItemEntry>();
        /// <summary>
        /// Instance IDs of Text components already styled by ApplyFusionTextStyle, so that the +4
        /// font size and outline are applied only once per component even though the lists are
        /// re-rendered many times.
        /// </summary>
        private readonly HashSet<int> _styledTextInstanceIds = new HashSet<int>();

        [Header("合体プレビュー（バナー上部）")]
        [SerializeField]
        private Image _previewMaterialAIcon;

        [SerializeField]
        private Image _previewMaterialBIcon;

        [SerializeField]
        private Image _previewResultIcon;

        [SerializeField]
        private Text _previewResultName;


        /// <summary>
        /// payload is not read. EnsureRecipeUI runs first because it builds the recipe button and
        /// overlay only once, and it clones _back for its overlay buttons.
        /// </summary>
        public override void OnOpened(object payload)
        {
            EnsureRecipeUI();
            // Listeners are removed before new ones are added, so reopening the screen does not
            // stack duplicate handlers on the same buttons.
            foreach (Button button in new[] { _fuse, _back, _charPrev, _charNext, _itemPrev, _itemNext, _slotAClear, _slotBClear }) if (button != null) button.onClick.RemoveAllListeners();
            _fuse?.onClick.AddListener(Fuse);
            if (_back != null)
            {
                _back.onClick.AddListener(delegate {
                    Flow.Back();
                });
            }
            if (_charPrev != null)
            {
                _charPrev.onClick.AddListener(delegate {
                    // May go below zero; RenderCharacters wraps the page before using it.
                    _charPage--;
                    RenderCharacters();
                });
            }
            if (_charNext != null)
            {
                _charNext.onClick.AddListener(delegate {
                    _charPage++;
                    RenderCharacters();
                });
            }
            if (_itemPrev != null)
            {
                _itemPrev.onClick.AddListener(delegate {
                    _itemPage--;
                    RenderItems();
                });
            }
            if (_itemNext != null)
            {
                _itemNext.onClick.AddListener(delegate {
                    _itemPage++;
                    RenderItems();
                });
            }
            if (_slotAClear != null)
            {
                // Reuses a gesture already on the button so repeated openings do not add more
                // components.
                _slotALongPress = _slotAClear.GetComponent<CharacterLongPressGesture>() ?? _slotAClear.gameObject.AddComponent<CharacterLongPressGesture>();
                // The callback reads _slotA when the long press fires, not when it is set up, so
                // it always shows the character slotted at that moment.
                _slotALongPress.Setup(delegate {
                    OpenSlotCharacterDetail(_slotA);
                });

                _slotAClear.onClick.AddListener(delegate {
                    // The slot is cleared only when ConsumeTriggered reports no long press, so
                    // ending a long press does not also empty the slot.
                    if (!_slotALongPress.ConsumeTriggered()) {
                        ClearSlotA();
                    }
                });
            }
            if (_slotBClear != null)
            {
                _slotBLongPress = _slotBClear.GetComponent<CharacterLongPressGesture>() ?? _slotBClear.gameObject.AddComponent<CharacterLongPressGesture>();
                _slotBLongPress.Setup(delegate {
                    OpenSlotCharacterDetail(_slotB);
                });

                _slotBClear.onClick.AddListener(delegate {
                    if (!_slotBLongPress.ConsumeTriggered()) {
                        ClearSlotB();
                    }
                });
            }
            Refresh();
        }

        /// <summary>
        /// Chooses the action from how many slots already hold this same source. With two, both
        /// slots are emptied. With one, a second copy of an item is added if at least two are owned
        /// and a slot is free; otherwise the copy is removed, which makes a character a toggle.
        /// With none, the source goes into the first free slot. If both slots are full, A drops
        /// out, B moves to A and the new source goes into B.
        /// </summary>
        private void Select(Slot slot)
        {
            int selectedCount = CountSelected(slot);
            if (selectedCount >= 2)
            {
                ClearSelection();
                RefreshSelection();
                return;
            }
            if (selectedCount == 1)
            {
                // Example: 3 of an item owned, A holds it, B empty: the second tap puts it in B
                // too; a third tap sees a count of 2 and clears both slots.
                if (slot.Material.IsItem && GetOwnedItemCount(slot.Material.ID) >= 2 && (!_slotA.IsValid || !_slotB.IsValid))
                {
                    if (!_slotA.IsValid) _slotA = slot;
                    else _slotB = slot;
                    RefreshSelection();
                    return;
                }
                RemoveOne(slot);
                RefreshSelection();
                return;
            }
            if (!_slotA.IsValid) _slotA = slot;
            else if (!_slotB.IsValid) _slotB = slot;
            else { _slotA = _slotB; _slotB = slot; }
            RefreshSelection();
        }

        /// <summary>
        /// Returns 0, 1 or 2; a character counts only when it is the same owned instance, an item
        /// whenever the IDs match.
        /// </summary>
        private int CountSelected(Slot slot)
        {
            int count = 0;
            if (_slotA.IsValid && _slotA.IsSameSource(slot)) count++;
            if (_slotB.IsValid && _slotB.IsSameSource(slot)) count++;
            return count;
        }
        /// <summary>
        /// Checks B first; when only A matches, B moves into A. Example: A=X, B=Y, RemoveOne(X)
        /// leaves A=Y and B empty.
        /// </summary>
        private void RemoveOne(Slot slot)
        {
            if (_slotB.IsValid && _slotB.IsSameSource(slot)) _slotB = default;
            else if (_slotA.IsValid && _slotA.IsSameSource(slot)) { _slotA = _slotB; _slotB=default; }
        }
        private void ClearSelection() { _slotA = default; _slotB = default; }
        /// <summary>
        /// Shifts B into A instead of leaving A empty, so a single remaining material always sits
        /// in slot A.
        /// </summary>
        private void ClearSlotA()
        {
            if (!_slotA.IsValid) return;
            _slotA = _slotB;
            _slotB = default;
            RefreshSelection();
        }

        private void ClearSlotB()
        {
            if (!_slotB.IsValid) return;
            _slotB = default;
            RefreshSelection();
        }

        /// <summary>
        /// Rebuilds both entry lists from the save, drops slotted characters that are no longer
        /// owned, then redraws both lists and the slots. It stops early when a list reference or
        /// the save data is missing.
        /// </summary>
        private void Refresh()
        {
            if (_characters == null || _items == null)
            {
                Debug.LogError("FusionScreenController: DynamicButtonList reference is missing.", this);
                return;
            }

            _charEntries.Clear();
            _itemEntries.Clear();

            // With no save data, both lists are emptied and the slots are redrawn, but the slot
            // contents themselves are kept.
            if (Context?.Save?.Current == null)
            {
                Debug.LogError("FusionScreenController: Save data is not initialized.", this);
                _characters.Clear();
                _items.Clear();
                RefreshSelection();
                return;
            }

            Game.App.Content.ItemCatalog itemCatalog = Context.Config?.ItemCatalog;
            if (itemCatalog == null)
            {
                // Only logs; the item loop below still runs and falls back to the item ID as the
                // name.
                Debug.LogError("FusionScreenController: ItemCatalog is null. Item rows will use ItemID as fallback text.", this);
            }

            for (int i = 0; i < Context.Save.Current.OwnedCharacters.Count; i++)
            {
                var c = Context.Save.Current.OwnedCharacters[i];
                if (c == null) continue;

                // GetRequiredData is called for every owned character, so each saved CharacterID
                // needs a static data entry.
                var data = Context.StaticData.Characters.GetRequiredData(c.CharacterID);
                _charEntries.Add(new CharEntry
                {
                    Owned = c,
                    Name = data.Name,
                    Icon = Game.App.Content.ResourceSpriteProvider.CharacterFace(data.ID)
                });
            }

            for (int i = 0; i < Context.Save.Current.Inventory.Count; i++)
            {
                var item = Context.Save.Current.Inventory[i];
                // Stacks that are null, have a count of zero or less, or have a blank ID never
                // reach the list.
                if (item == null || item.Count <= 0 || string.IsNullOrWhiteSpace(item.ItemID)) continue;

                string displayName;
                Sprite displayIcon;
                // Name and icon come from the static item data first; a missing icon there falls
                // back to the catalog icon, and without static data the catalog name or else the
                // raw ID is used.
                if (Game.App.Content.ItemDisplayResolver.TryResolve(item.ItemID, Context?.StaticData?.Items, out var displayInfo))
                {
                    displayName = displayInfo.Name;
                    displayIcon = displayInfo.Icon ?? Game.App.Content.ResourceSpriteProvider.ItemIcon(itemCatalog?.Find(item.ItemID));
                }
                else
                {
                    var definition = itemCatalog?.Find(item.ItemID);
                    displayName = definition?.Name ?? item.ItemID;
                    displayIcon = Game.App.Content.ResourceSpriteProvider.ItemIcon(definition);
                }
                _itemEntries.Add(new ItemEntry
                {
                    ItemID = item.ItemID,
                    Label = $"{displayName} x{item.Count}",
                    Icon = displayIcon
                });
            }

            // A slotted character that is no longer owned (released from its detail) is dropped
            // too, so the slots hold no stale entries either.
            if (_slotB.IsValid && _slotB.Material.IsCharacter && !Context.Save.Current.OwnedCharacters.Contains(_slotB.Owned)) RemoveOne(_slotB);
            // B is checked before A on purpose. If both are stale, RemoveOne(B) empties B and
            // RemoveOne(A) then moves the empty B into A. Checking A first would move a stale B
            // into A and leave it there.
            if (_slotA.IsValid && _slotA.Material.IsCharacter && !Context.Save.Current.OwnedCharacters.Contains(_slotA.Owned)) RemoveOne(_slotA);
            RenderCharacters();
            RenderItems();
            RefreshSelection();
        }

        /// <summary>
        /// Draws one page of characters; each button selects on tap and opens the character detail
        /// on long press.
        /// </summary>
        private void RenderCharacters()
        {
            if (_characters == null) return;
            _characters.Clear();
            _charPage = Game.App.UI.PageUtility.WrapPage(_charPage, _charEntries.Count, _charPerPage);
            int start = _charPage * _charPerPage;
            // Example: 9 entries, 4 per page, page 2: start = 8 and end = min(12, 9) = 9, so only
            // the ninth character is shown.
            int end = Mathf.Min(start + _charPerPage, _charEntries.Count);
            for (int i = start; i < end; i++)
            {
                var entry = _charEntries[i];
                var owned = entry.Owned;
                var icon = entry.Icon;
                // The level shown is at least 1, and it is 1 when the stats are missing.
                string text = entry.Name + "  Lv" + Mathf.Max(1, owned?.Stats?.Level ?? 1);
                // Declared before Add so the click lambda can see the gesture assigned after the
                // view exists; a click that ends a long press is ignored.
                CharacterLongPressGesture longPress = null;
                var view = _characters.Add(text, () => {
                    if (longPress != null && longPress.ConsumeTriggered()) return;
                    Select(Slot.FromCharacter(owned,icon));
                });
                longPress = AddCharacterLongPress(view, owned);
                view.SetIcon(icon);
                // Locked characters get an orange border 3 units wide, matching the slot and
                // preview icons.
                view.SetIconBorder(owned != null && owned.IsLocked, new Color(1f, 0.43f, 0.05f, 1f), 3f);
                // Characters use no left inset, while item labels are inset by 68 units.
                ApplyRecipeStyleLabel(view,text,0f);
            }
            // Shown 1-based, e.g. "1 / 3".
            if (_charPageText != null) _charPageText.text = $"{_charPage + 1} / {Game.App.UI.PageUtility.PageCount(_charEntries.Count, _charPerPage)}";
            // Styles any Text components newly created by this render.
            ApplyFusionTextStyle();
        }

        /// <summary>
        /// Returns null and adds no gesture when the view or the owned character is null. The
        /// instance ID is captured as a string at render time.
        /// </summary>
        private CharacterLongPressGesture AddCharacterLongPress(Game.App.UI.TextButtonView view, Game.Character.OwnedCharacterSaveData owned)
        {
            if (view == null || owned == null) return null;

            var gesture = view.GetComponent<CharacterLongPressGesture>() ?? view.gameObject.AddComponent<CharacterLongPressGesture>();
            string instanceId = owned.InstanceID;
            gesture.Setup(delegate {
                OpenCharacterDetail(instanceId);
            });
            return gesture;
        }

        /// <summary>
        /// Does nothing for item slots and empty slots.
        /// </summary>
        private void OpenSlotCharacterDetail(Slot slot)
        {
            if (slot.Material.IsCharacter && slot.Owned != null)
            {
                OpenCharacterDetail(slot.Owned.InstanceID);
            }
        }

        /// <summary>
        /// Pushes the owned-characters screen with this instance preselected; blank IDs are
        /// ignored.
        /// </summary>
        private void OpenCharacterDetail(string instanceID)
        {
            if (string.IsNullOrWhiteSpace(instanceID)) return;
            Flow.Push(Game.App.Navigation.GameScreenType.OwnedCharacters, new OwnedCharacterSelectionPayload(instanceID));
        }

        /// <summary>
        /// Same paging as RenderCharacters, but items have no long press and no lock border, and
        /// their label is inset by 68 units.
        /// </summary>
        private void RenderItems()
        {
            if (_items == null) return;
            _items.Clear();
            _itemPage = Game.App.UI.PageUtility.WrapPage(_itemPage, _itemEntries.Count, _itemPerPage);
            int start = _itemPage * _itemPerPage;
            int end = Mathf.Min(start + _itemPerPage, _itemEntries.Count);
            for (int i = start; i < end; i++)
            {
                var entry = _itemEntries[i];
                var itemID = entry.ItemID;
                var icon = entry.Icon;
                var view = _items.Add(entry.Label, () => {
                    Select(Slot.FromItem(itemID,icon));
                });
                view.SetIcon(icon);
                ApplyRecipeStyleLabel(view,entry.Label,68f);
            }
            if (_itemPageText != null) _itemPageText.text = $"{_itemPage + 1} / {Game.App.UI.PageUtility.PageCount(_itemEntries.Count, _itemPerPage)}";
            ApplyFusionTextStyle();
        }

        /// <summary>
        /// Scans every Text under this screen, including inactive ones. HashSet.Add returns false
        /// for components already handled, so each one grows by 4 points only once. Text inside the
        /// two lists gets a softer, 1-unit outline, and other text gets a solid black 2-unit
        /// outline.
        /// </summary>
        private void ApplyFusionTextStyle()
        {
            Text[] texts = GetComponentsInChildren<Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                Text text = texts[i];
                if (text == null) continue;
                if (!_styledTextInstanceIds.Add(text.GetInstanceID())) continue;

                text.fontSize += 4;
                Outline outline = text.GetComponent<Outline>();
                if (outline == null) outline = text.gameObject.AddComponent<Outline>();

                bool isListButtonText = (_characters != null && text.transform.IsChildOf(_characters.transform))
                                     || (_items != null && text.transform.IsChildOf(_items.transform));

                outline.effectColor = isListButtonText ? new Color(0f, 0f, 0f, 0.70f) : Color.black;
                outline.effectDistance = isListButtonText ? new Vector2(1f, -1f) : new Vector2(2f, -2f);
                outline.useGraphicAlpha = true;
            }
        }

        /// <summary>
        /// Hides the button's legacy Text and puts a TextMeshPro label over the same rectangle. The
        /// new label is placed right after the old one in sibling order, so it draws above it, and
        /// raycastTarget is off, so taps still reach the button.
        /// </summary>
        private void ApplyRecipeStyleLabel(Game.App.UI.TextButtonView view, string value, float leftInset)
        {
            if (view == null || view.Label == null) return;
            Text source = view.Label;
            source.enabled = false;

            GameObject go = new GameObject("LabelTMP", typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(source.transform.parent, false);
            RectTransform src = source.rectTransform;
            RectTransform dst = go.GetComponent<RectTransform>();
            dst.anchorMin = src.anchorMin;
            dst.anchorMax = src.anchorMax;
            dst.pivot = src.pivot;
            dst.anchoredPosition = src.anchoredPosition;
            dst.sizeDelta = src.sizeDelta;
            dst.localScale = src.localScale;
            // offsetMin is set last, so it moves only the left edge. Example: leftInset 68 shifts
            // the left edge 68 units right and keeps the right edge in place.
            dst.offsetMin = src.offsetMin + new Vector2(leftInset, 0f);
            dst.offsetMax = src.offsetMax;
            dst.SetSiblingIndex(src.GetSiblingIndex() + 1);

            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            text.text = value ?? "";
            text.font = GetRecipeTmpFont();
            // Font size is at least 30 whatever the legacy label used; long text is cut off with
            // an ellipsis instead of wrapping.
            text.fontSize = Mathf.Max(30, source.fontSize);
            text.fontStyle = FontStyles.Bold;
            text.color = source.color;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.enableAutoSizing = false;
            text.raycastTarget = false;
        }

        /// <summary>
        /// Empty materials get the unselected placeholder. Characters use their static name or ID,
        /// and items resolve through the static item data, then the catalog, then the raw ID.
        /// </summary>
        private string DisplayName(Game.Character.FusionMaterial material)
        {
            if (!material.IsValid) return "未選択";
            if (material.IsCharacter) return Context.StaticData.Characters.GetRequiredData(material.ID)?.Name ?? material.ID;
            if (Game.App.Content.ItemDisplayResolver.TryResolve(material.ID, Context?.StaticData?.Items, out var displayInfo))
            {
                return displayInfo.Name;
            }
            return Context.Config?.ItemCatalog?.Find(material.ID)?.Name ?? material.ID;
        }
        private string DisplaySlotName(Slot slot)
        {
            string value = DisplayName(slot.Material);
            // Characters get their level appended, shown as Lv1 when the stats are missing; items
            // show the name only.
            return slot.Material.IsCharacter ? $"{value}  Lv{slot.Owned?.Stats?.Level ?? 1}" : value;
        }

        /// <summary>
        /// Redraws both slots, then the preview, then the combined selection text.
        /// </summary>
        private void RefreshSelection()
        {
            ApplySlotView(_slotA, _slotAIcon, _slotAName);
            ApplySlotView(_slotB, _slotBIcon, _slotBName);
            RefreshFusionPreview();
            if (_selection != null) _selection.text = "素材1: " + DisplaySlotName(_slotA) + "\n素材2: " + DisplaySlotName(_slotB);
        }

        private void ApplySlotView(Slot slot, Image icon, Text name)
        {
            bool valid = slot.IsValid;
            if (name != null) name.text = valid ? DisplaySlotName(slot) : "未選択";
            if (icon != null)
            {
                icon.sprite = valid ? slot.Icon : null;
                // The icon is hidden when the slot is empty or its sprite is null.
                icon.enabled = valid && slot.Icon != null;
                Game.App.UI.TextButtonView.SetImageBorder(
                    icon,
                    valid && slot.Material.IsCharacter && slot.Owned != null && slot.Owned.IsLocked,
                    new Color(1f, 0.43f, 0.05f, 1f),
                    3f);
            }
        }

        /// <summary>
        /// Fills the preview banner. A slime-training pair takes priority over a database recipe,
        /// and a full pair with no match shows the cannot-fuse message.
        /// </summary>
        private void RefreshFusionPreview()
        {
            SetPreviewIcon(_previewMaterialAIcon, _slotA.IsValid ? _slotA.Icon : null);
            SetPreviewIcon(_previewMaterialBIcon, _slotB.IsValid ? _slotB.Icon : null);
            Game.App.UI.TextButtonView.SetImageBorder(
                _previewMaterialAIcon,
                _slotA.IsValid && _slotA.Material.IsCharacter && _slotA.Owned != null && _slotA.Owned.IsLocked,
                new Color(1f, 0.43f, 0.05f, 1f),
                3f);
            Game.App.UI.TextButtonView.SetImageBorder(
                _previewMaterialBIcon,
                _slotB.IsValid && _slotB.Material.IsCharacter && _slotB.Owned != null && _slotB.Owned.IsLocked,
                new Color(1f, 0.43f, 0.05f, 1f),
                3f);

            Sprite resultIcon = null;
            string resultLabel = null;
            bool hasPair = _slotA.IsValid && _slotB.IsValid;
            if (TryGetSlimeTrainingPair(out var slimeTarget, out var slimeSlot))
            {
                resultIcon = Game.App.Content.ResourceSpriteProvider.CharacterFace(slimeTarget.CharacterID);
                var targetData = Context.StaticData.Characters.GetRequiredData(slimeTarget.CharacterID);
                int beforeLevel = slimeTarget.Stats.Level;
                // Capped at LevelMax; a character already at the cap shows the same level on both
                // sides and the max-level message.
                int afterLevel = Mathf.Min(Game.Character.CharacterStatsConstants.LevelMax, beforeLevel + 1);
                resultLabel = $"{targetData.Name} Lv{beforeLevel} → Lv{afterLevel}";
                SetResult(slimeTarget.Stats.Level >= Game.Character.CharacterStatsConstants.LevelMax
                    ? "最大レベルのキャラには使えません"
                    : "スライムを使ってステータスだけレベルアップします");
            }
            else if (TryResolveCurrentFusion(out var fusion))
            {
                resultIcon = ResolveResultIcon(fusion);
                resultLabel = ResolveResultName(fusion);
                // Clears any earlier message whenever a valid recipe is found.
                SetResult("");
            }
            else if (hasPair)
            {
                SetResult("この組み合わせは合体できません");
            }
            else
            {
                SetResult("");
            }

            SetPreviewIcon(_previewResultIcon, resultIcon);
            if (_previewResultName != null) _previewResultName.text = resultLabel ?? "";
        }
        /// <summary>
        /// Shows the image only when it has a sprite.
        /// </summary>
        private static void SetPreviewIcon(Image image, Sprite sprite)
        {
            if (image == null) return;
            image.sprite = sprite;
            image.enabled = sprite != null;
        }
        /// <summary>
        /// Fails when either slot is empty or both slots hold the same owned character. The same
        /// item in both slots is allowed and counts as two copies.
        /// </summary>
        private bool TryResolveCurrentFusion(out Game.Character.CharacterFusionData fusion)
        {
            fusion = null;
            if (!_slotA.IsValid || !_slotB.IsValid) return false;
            if (_slotA.Material.IsCharacter && _slotA.IsSameSource(_slotB)) return false;
            var db = Context?.StaticData?.Fusions;
            return db != null && db.TryGetData(_slotA.Material, _slotB.Material, out fusion);
        }
        /// <summary>
        /// True only for two different owned characters where exactly one is a slime. Two slimes or
        /// two non-slimes give false, and so do missing target stats or a missing slime instance.
        /// </summary>
        private bool TryGetSlimeTrainingPair(out Game.Character.OwnedCharacterSaveData target, out Slot slimeSlot)
        {
            target = null;
            slimeSlot = default;
            if (!_slotA.IsValid || !_slotB.IsValid || !_slotA.Material.IsCharacter || !_slotB.Material.IsCharacter || _slotA.IsSameSource(_slotB)) return false;
            bool slimeA = IsSlime(_slotA.Owned);
            bool slimeB = IsSlime(_slotB.Owned);
            if (slimeA == slimeB) return false;
            slimeSlot = slimeA ? _slotA : _slotB;
            target = slimeA ? _slotB.Owned : _slotA.Owned;
            return target?.Stats != null && slimeSlot.Owned != null;
        }
        /// <summary>
        /// Case-insensitive prefix test on the character ID, so IDs starting "SLIME" or "slime"
        /// both match.
        /// </summary>
        private static bool IsSlime(Game.Character.OwnedCharacterSaveData character)
        {
            return character != null && !string.IsNullOrWhiteSpace(character.CharacterID) && character.CharacterID.StartsWith("Slime", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Character results use the face sprite. Item results use the static item icon, then the
        /// catalog icon.
        /// </summary>
        private Sprite ResolveResultIcon(Game.Character.CharacterFusionData fusion)
        {
            if (fusion.ResultIsCharacter) return Game.App.Content.ResourceSpriteProvider.CharacterFace(fusion.ResultID);
            if (Game.App.Content.ItemDisplayResolver.TryResolve(fusion.ResultID, Context?.StaticData?.Items, out var displayInfo))
            {
                return displayInfo.Icon ?? Game.App.Content.ResourceSpriteProvider.ItemIcon(Context.Config?.ItemCatalog?.Find(fusion.ResultID));
            }
            return Game.App.Content.ResourceSpriteProvider.ItemIcon(Context.Config?.ItemCatalog?.Find(fusion.ResultID));
        }

        /// <summary>
        /// Item result names go through DisplayName, so they use the same fallbacks as item
        /// materials.
        /// </summary>
        private string ResolveResultName(Game.Character.CharacterFusionData fusion)
        {
            if (fusion.ResultIsCharacter)
            {
                return Context.StaticData.Characters.GetRequiredData(fusion.ResultID)?.Name ?? fusion.ResultID;
            }
            return DisplayName(Game.Character.FusionMaterial.Item(fusion.ResultID));
        }

        /// <summary>
        /// Checks run in order: both slots filled, not the same character twice, slime training,
        /// recipe lookup, then material checks. Only after all of them pass are the materials
        /// consumed and the result applied.
        /// </summary>
        private void Fuse()
        {
            if (!_slotA.IsValid || !_slotB.IsValid)
            {
                SetResult("素材を2つ選択してください。");
                return;
            }
            if (_slotA.Material.IsCharacter && _slotA.IsSameSource(_slotB))
            {
                SetResult("同じキャラは選べません。");
                return;
            }
            if (TryGetSlimeTrainingPair(out var slimeTarget, out var slimeSlot))
            {
                // A locked slime cannot be spent as a training material.
                if (slimeSlot.Owned != null && slimeSlot.Owned.IsLocked)
                {
                    SetResult("お気に入りのスライムは素材にできません。");
                    return;
                }
                ApplySlimeTraining(slimeTarget, slimeSlot);
                return;
            }

            var db = Context.StaticData.Fusions;
            if (db == null || !db.TryGetData(_slotA.Material, _slotB.Material, out var fusion))
            {
                SetResult("この組み合わせは合体できません");
                return;
            }

            // Maps the recipe's material counts onto the slots, because the recipe may list the
            // materials in the other order.
            ResolveCounts(fusion, out int countA, out int countB);
            if (!Validate(fusion, countA, countB, out string error))
            {
                SetResult(error);
                return;
            }

            // IDs are gathered from slots with a nonzero count, for the formation update below.
            var consumedCharacterInstanceIDs = CollectConsumedCharacterInstanceIDs(countA, countB);
            Consume(_slotA, countA);
            Consume(_slotB, countB);
            string createdCharacterInstanceID = null;
            bool resultCharacterWasCreated = false;
            string text = fusion.ResultIsCharacter
                ? ApplyCharacterResult(fusion, out createdCharacterInstanceID, out resultCharacterWasCreated)
                : ApplyItemResult(fusion);
            UpdateFormationsAfterFusion(
                consumedCharacterInstanceIDs,
                resultCharacterWasCreated ? createdCharacterInstanceID : null);
            // Marks the recipe as found, which makes it appear in the recipe overlay.
            Context.Save.UnlockFusionRecipe(fusion.Key);
            Context.Save.Save("Fusion");
            // Slots are emptied before Refresh so the rebuild does not check the consumed
            // characters.
            ClearSelection();
            Refresh();
            // Set last because Refresh ends in RefreshFusionPreview, which would overwrite the
            // message with an empty string.
            SetResult(text);
        }

        /// <summary>
        /// Raises the target exactly one level without changing its skills. The experience added is
        /// the total needed for the next level minus the current total, never below 0. Example: 300
        /// needed, 250 held, gives 50. The slime is consumed and cleared from formations with no
        /// replacement.
        /// </summary>
        private void ApplySlimeTraining(Game.Character.OwnedCharacterSaveData target, Slot slimeSlot)
        {
            if (target?.Stats == null || slimeSlot.Owned == null)
            {
                SetResult("キャラの選択状態が不正です。");
                return;
            }
            int currentLevel = target.Stats.Level;
            if (currentLevel >= Game.Character.CharacterStatsConstants.LevelMax)
            {
                SetResult("最大レベルのキャラには使えません。");
                return;
            }
            var data = Context.StaticData.Characters.GetRequiredData(target.CharacterID);
            var settings = new Game.Character.CharacterLevelUpSettings();
            int requiredTotalExp = settings.GetRequiredTotalExpForLevel(currentLevel + 1);
            int gainedExp = Mathf.Max(0, requiredTotalExp - target.Stats.Exp);
            string slimeInstanceID = slimeSlot.Owned.InstanceID;
            // Records which slot holds the slime so that only that slot is emptied afterwards.
            bool consumedLeftSlot = _slotA.IsValid && _slotA.IsSameSource(slimeSlot);
            Game.Character.CharacterLevelUpCalculator.AddExperience(target, data, gainedExp, settings);
            Consume(slimeSlot, 1);
            var consumedCharacterInstanceIDs = new List<string> { slimeInstanceID };
            UpdateFormationsAfterFusion(consumedCharacterInstanceIDs, null);
            Context.Save.Save("SlimeTrainingFusion");
            // The target stays selected, so another slime can be added at once.
            if (consumedLeftSlot) _slotA = default;
            else _slotB = default;
            Refresh();
            SetResult("レベルが1上がった！");
        }

        /// <summary>
        /// Example: recipe A=X (count 2), B=Y (count 1), slots A=Y and B=X: the order does not
        /// match, so countA = 1 and countB = 2.
        /// </summary>
        private void ResolveCounts(Game.Character.CharacterFusionData fusion, out int countA, out int countB)
        {
            if (fusion.MaterialA.Equals(_slotA.Material) && fusion.MaterialB.Equals(_slotB.Material))
            {
                countA = fusion.MaterialACount;
                countB = fusion.MaterialBCount;
            }
            else
            {
                countA = fusion.MaterialBCount;
                countB = fusion.MaterialACount;
            }
        }

        /// <summary>
        /// Rejects locked characters first. When the result is an item, it rejects spending every
        /// owned character. The same item in both slots needs the summed count in stock; otherwise
        /// each slot is checked alone.
        /// </summary>
        private bool Validate(Game.Character.CharacterFusionData fusion, int countA, int countB, out string error)
        {
            error = null;
            if ((_slotA.Material.IsCharacter && _slotA.Owned != null && _slotA.Owned.IsLocked)
                || (_slotB.Material.IsCharacter && _slotB.Owned != null && _slotB.Owned.IsLocked))
            {
                error = "お気に入り登録中のキャラクターは通常合体できません。\n先にお気に入りを解除してください。";
                return false;
            }
            int usedCharacters = 0;
            if (_slotA.Material.IsCharacter && countA > 0) usedCharacters++;
            if (_slotB.Material.IsCharacter && countB > 0) usedCharacters++;
            // Example: 2 characters owned, both used, item result: 2 >= 2 gives an error. A
            // character result is exempt because it leaves a character behind.
            if (!fusion.ResultIsCharacter && usedCharacters >= Context.Save.Current.OwnedCharacters.Count)
            {
                error = "最後のキャラは素材にできません。";
                return false;
            }

            // Example: 3 owned, counts 2 and 2: 4 are needed, so the check fails.
            if (_slotA.Material.IsItem && _slotA.Material.Equals(_slotB.Material))
            {
                int count = countA + countB;
                if (GetOwnedItemCount(_slotA.Material.ID) < count)
                {
                    error = $"素材が足りません。（{DisplayName(_slotA.Material)} 必要数: {count}）";
                    return false;
                }
                return true;
            }
            // Short-circuits, so when slot A fails its message is kept and slot B is not checked.
            return ValidateSlot(_slotA, countA, out error) && ValidateSlot(_slotB, countB, out error);
        }

        /// <summary>
        /// A count of zero or less always passes. Items need enough in stock. Characters need an
        /// owned instance and at least two characters owned.
        /// </summary>
        private bool ValidateSlot(Slot slot, int count, out string error)
        {
            error = null;
            if (count <= 0) return true;
            if (slot.Material.IsItem)
            {
                if (GetOwnedItemCount(slot.Material.ID) < count)
                {
                    error = $"素材が足りません。（{DisplayName(slot.Material)} 必要数: {count}）";
                    return false;
                }
                return true;
            }
            if (slot.Owned == null)
            {
                error = "キャラの選択状態が不正です。";
                return false;
            }
            if (Context.Save.Current.OwnedCharacters.Count <= 1)
            {
                error = "最後の1体は素材にできません。";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Used by Select and Validate.
        /// </summary>
        private int GetOwnedItemCount(string itemID)
        {
            if (Context?.Save?.Current?.Inventory == null) return 0;
            for (int i = 0; i < Context.Save.Current.Inventory.Count; i++)
            {
                var item = Context.Save.Current.Inventory[i];
                // Once a stack matches (ordinal comparison), returns the count of copies not equipped.
                // Returns 0 when the item is missing or there is no save data.
                if (item != null && string.Equals(item.ItemID, itemID, StringComparison.Ordinal)) return Context.Save.GetAvailableItemCount(itemID);
            }
            return 0;
        }

        /// <summary>
        /// A character is removed as that one instance whatever the count above zero; an item
        /// passes its count to the save.
        /// </summary>
        private void Consume(Slot slot, int count)
        {
            if (count <= 0) return;
            if (slot.Material.IsItem) Context.Save.ConsumeItem(slot.Material.ID, count);
            else Context.Save.Current.OwnedCharacters.Remove(slot.Owned);
        }

        /// <summary>
        /// If the recipe names a transform base that matches a slot, that slot's character evolves
        /// in place, keeping its instance ID and experience. Otherwise a new character is created
        /// and reported through the out flag, which is then used as the formation replacement.
        /// </summary>
        private string ApplyCharacterResult(
            Game.Character.CharacterFusionData fusion,
            out string resultCharacterInstanceID,
            out bool resultCharacterWasCreated)
        {
            resultCharacterInstanceID = null;
            resultCharacterWasCreated = false;
            var character = Context.StaticData.Characters.GetRequiredData(fusion.ResultID);
            var transformBase = fusion.GetTransformBase();
            Game.Character.OwnedCharacterSaveData target = null;
            if (transformBase.IsValid)
            {
                if (_slotA.Material.Equals(transformBase)) target = _slotA.Owned;
                else if (_slotB.Material.Equals(transformBase)) target = _slotB.Owned;
            }
            if (target == null)
            {
                var created = Game.Character.CharacterStatsFactory.CreateFusionOwnedCharacter(character, character.InitialSkillIDs);
                Context.Save.Current.OwnedCharacters.Add(created);
                Context.Save.UnlockCharacter(character.ID);
                resultCharacterInstanceID = created.InstanceID;
                resultCharacterWasCreated = true;
                return character.Name + "ができた！";
            }
            var targetData = Context.StaticData.Characters.GetRequiredData(target.CharacterID);
            var stats = target.Stats;
            // Experience is kept, while level and stats come from the evolved values.
            int preservedExp = stats.Exp;
            var evolvedStats = Game.Character.CharacterStatsFactory.CreateEvolutionStats(
                targetData,
                character,
                stats,
                new Game.Character.CharacterLevelUpSettings());
            target.SetCharacterID(character.ID);
            stats.SetCharaRarity(evolvedStats.CharaRarity);
            stats.SetStats(
                evolvedStats.HpMax,
                evolvedStats.PhysicalAttack,
                evolvedStats.MagicAttack,
                evolvedStats.Speed,
                evolvedStats.Reel1SlotCapacity,
                evolvedStats.Reel2SlotCapacity,
                evolvedStats.Reel3SlotCapacity,
                evolvedStats.Reel4SlotCapacity);
            stats.SetLevel(evolvedStats.Level);
            stats.SetExp(preservedExp);
            // Skills are replaced by the result character's initial skills.
            target.ClearSkillIDs();
            for (int i = 0; i < character.InitialSkillIDs.Count; i++) target.AddSkillID(character.InitialSkillIDs[i]);
            Context.Save.UnlockCharacter(character.ID);
            resultCharacterInstanceID = target.InstanceID;
            return character.Name + "ができた！";
        }

        /// <summary>
        /// The list holds A's instance before B's; blank or repeated IDs are skipped.
        /// </summary>
        private List<string> CollectConsumedCharacterInstanceIDs(int countA, int countB)
        {
            var values = new List<string>();
            AddConsumedCharacterInstanceID(values, _slotA, countA);
            AddConsumedCharacterInstanceID(values, _slotB, countB);
            return values;
        }

        private static void AddConsumedCharacterInstanceID(List<string> values, Slot slot, int count)
        {
            if (count <= 0 || !slot.Material.IsCharacter || slot.Owned == null) return;
            if (string.IsNullOrWhiteSpace(slot.Owned.InstanceID) || values.Contains(slot.Owned.InstanceID)) return;
            values.Add(slot.Owned.InstanceID);
        }

        /// <summary>
        /// Only a newly created character replaces consumed IDs. Its ID goes into the first
        /// matching position found, searching regular formations before online ones, and every
        /// other matching position is set to an empty string. Example: X consumed at formation 1
        /// position 0 and formation 2 position 3, Z created: the first becomes Z, the second "".
        /// Nothing happens when the regular formation list is null.
        /// </summary>
        private void UpdateFormationsAfterFusion(List<string> consumedCharacterInstanceIDs, string createdCharacterInstanceID)
        {
            if (consumedCharacterInstanceIDs == null || consumedCharacterInstanceIDs.Count == 0) return;
            if (Context?.Save?.Current?.Formations == null) return;

            bool replacementAssigned = false;
            // The combined list holds the same CharacterInstanceIDs lists, so writes below land in
            // the save data.
            var allFormations = new List<Game.App.Save.BattleFormationSaveData>(Context.Save.Current.Formations);
            if (Context.Save.Current.OnlineFormations != null)
            {
                allFormations.AddRange(Context.Save.Current.OnlineFormations);
            }

            for (int f = 0; f < allFormations.Count; f++)
            {
                var formation = allFormations[f];
                if (formation?.CharacterInstanceIDs == null) continue;
                for (int i = 0; i < formation.CharacterInstanceIDs.Count; i++)
                {
                    string instanceID = formation.CharacterInstanceIDs[i];
                    if (!consumedCharacterInstanceIDs.Contains(instanceID)) continue;
                    if (!replacementAssigned && !string.IsNullOrWhiteSpace(createdCharacterInstanceID))
                    {
                        formation.CharacterInstanceIDs[i] = createdCharacterInstanceID;
                        replacementAssigned = true;
                    }
                    else
                    {
                        formation.CharacterInstanceIDs[i] = "";
                    }
                }
            }
        }

        private string ApplyItemResult(Game.Character.CharacterFusionData fusion)
        {
            Context.Save.AddItem(fusion.ResultID, 1);
            return DisplayName(Game.Character.FusionMaterial.Item(fusion.ResultID)) + "ができた！";
        }

        private void SetResult(string value)
        {
            if (_result != null) _result.text = value;
        }

        /// <summary>
        /// Runs once: it returns when the button already exists or there is no back button to copy.
        /// The new button copies the back button's sprite, colours and transition, and sits to its
        /// right.
        /// </summary>
        private void EnsureRecipeUI()
        {
            if (_recipeButton != null || _back == null) return;
            Transform parent = _back.transform.parent;
            var go = new GameObject("FusionRecipeButton", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            _recipeButton = go.GetComponent<Button>();
            _recipeButton.onClick.AddListener(ShowRecipes);
            Image image = go.GetComponent<Image>();
            Image backImage = _back.GetComponent<Image>();
            if (backImage != null)
            {
                image.sprite = backImage.sprite;
                image.type = backImage.type;
                image.color = backImage.color;
            }
            _recipeButton.targetGraphic = image;
            _recipeButton.transition = _back.transition;
            _recipeButton.colors = _back.colors;

            RectTransform src = _back.GetComponent<RectTransform>();
            RectTransform dst = go.GetComponent<RectTransform>();
            float backWidth = src.rect.width * Mathf.Abs(src.localScale.x);
            float recipeWidth = 155f;
            float recipeHeight = Mathf.Max(68f, src.rect.height * Mathf.Abs(src.localScale.y));
            dst.anchorMin = src.anchorMin;
            dst.anchorMax = src.anchorMax;
            dst.pivot = src.pivot;
            dst.localScale = Vector3.one;
            dst.sizeDelta = new Vector2(recipeWidth, recipeHeight);
            // Offset = half of both widths plus an 18-unit gap. Example: back width 200 gives (200
            // + 155) × 0.5 + 18 = 195.5.
            dst.anchoredPosition = src.anchoredPosition + new Vector2((backWidth + recipeWidth) * 0.5f + 18f, 0f);

            var labelObject = new GameObject("RecipeLabelTMP", typeof(RectTransform), typeof(TextMeshProUGUI));
            labelObject.transform.SetParent(go.transform, false);
            TextMeshProUGUI text = labelObject.GetComponent<TextMeshProUGUI>();
            text.text = "レシピ";
            text.font = GetRecipeTmpFont();
            text.fontSize = 34f;
            text.fontStyle = FontStyles.Bold;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.Center;
            text.enableAutoSizing = false;
            text.raycastTarget = false;
            RectTransform textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            // The overlay goes under the same parent as the buttons.
            CreateRecipeOverlay(parent);
        }

        /// <summary>
        /// Builds the hidden recipe panel over the middle of the parent. It has a text body, a
        /// close button and previous/next buttons cloned from _back, and a page counter. The panel
        /// sprite is used only if the texture resource loads.
        /// </summary>
        private void CreateRecipeOverlay(Transform parent)
        {
            _recipeOverlay = new GameObject("FusionRecipeOverlay", typeof(RectTransform), typeof(Image));
            _recipeOverlay.transform.SetParent(parent, false);
            RectTransform rt = _recipeOverlay.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.07f, 0.09f);
            rt.anchorMax = new Vector2(0.93f, 0.91f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            Image overlayImage = _recipeOverlay.GetComponent<Image>();
            overlayImage.color = Color.white;
            Texture2D paper = Resources.Load<Texture2D>("GameApp/UI/FusionRecipePanel");
            if (paper != null) overlayImage.sprite = Sprite.Create(paper, new Rect(0f, 0f, paper.width, paper.height), new Vector2(0.5f, 0.5f), 100f);

            GameObject bodyGo = new GameObject("RecipeBody", typeof(RectTransform), typeof(TextMeshProUGUI));
            bodyGo.transform.SetParent(_recipeOverlay.transform, false);
            RectTransform bodyRt = bodyGo.GetComponent<RectTransform>();
            bodyRt.anchorMin = new Vector2(0.07f, 0.20f);
            bodyRt.anchorMax = new Vector2(0.93f, 0.92f);
            bodyRt.offsetMin = Vector2.zero;
            bodyRt.offsetMax = Vector2.zero;
            _recipeBody = bodyGo.GetComponent<TextMeshProUGUI>();
            _recipeBody.font = GetRecipeTmpFont();
            _recipeBody.fontSize = 32f;
            _recipeBody.fontStyle = FontStyles.Normal;
            _recipeBody.color = Color.black;
            _recipeBody.alignment = TextAlignmentOptions.TopLeft;
            _recipeBody.textWrappingMode = TextWrappingModes.Normal;
            _recipeBody.overflowMode = TextOverflowModes.Truncate;
            _recipeBody.lineSpacing = 1.15f;
            _recipeBody.enableAutoSizing = false;
            _recipeBody.richText = true;

            // Cloned from _back so it matches the back button's look; its listeners are cleared so
            // it only hides the overlay.
            Button closeButton = Instantiate(_back, _recipeOverlay.transform);
            closeButton.name = "CloseRecipeButton";
            closeButton.onClick.RemoveAllListeners();
            closeButton.onClick.AddListener(HideRecipes);
            Text oldCloseText = closeButton.GetComponentInChildren<Text>(true);
            // The cloned legacy label is hidden and replaced with a TextMeshPro label.
            if (oldCloseText != null) { oldCloseText.gameObject.SetActive(false); }
            GameObject closeTextGo = new GameObject("CloseLabelTMP", typeof(RectTransform), typeof(TextMeshProUGUI));
            closeTextGo.transform.SetParent(closeButton.transform, false);
            TextMeshProUGUI closeText = closeTextGo.GetComponent<TextMeshProUGUI>();
            closeText.text = "閉じる";
            closeText.font = GetRecipeTmpFont();
            closeText.fontSize = 52f;
            closeText.fontStyle = FontStyles.Bold;
            closeText.color = Color.white;
            closeText.alignment = TextAlignmentOptions.Center;
            closeText.enableAutoSizing = false;
            closeText.raycastTarget = false;
            RectTransform closeTextRect = closeText.rectTransform;
            closeTextRect.anchorMin = Vector2.zero;
            closeTextRect.anchorMax = Vector2.one;
            closeTextRect.offsetMin = Vector2.zero;
            closeTextRect.offsetMax = Vector2.zero;
            RectTransform closeRect = closeButton.GetComponent<RectTransform>();
            closeRect.localScale = Vector3.one;
            closeRect.anchorMin = new Vector2(0.5f, 0f);
            closeRect.anchorMax = new Vector2(0.5f, 0f);
            closeRect.pivot = new Vector2(0.5f, 0.5f);
            // Anchored at the bottom centre and placed 34 units below the panel's bottom edge.
            closeRect.anchoredPosition = new Vector2(0f, -34f);
            closeRect.sizeDelta = new Vector2(260f, 76f);

            // Placed 300 units either side of the bottom centre, above the page counter.
            _recipePrevButton = CreateRecipeNavigationButton("RecipePrevButton", "前のページ", new Vector2(-300f, 82f), () => ChangeRecipePage(-1));
            _recipeNextButton = CreateRecipeNavigationButton("RecipeNextButton", "次のページ", new Vector2(300f, 82f), () => ChangeRecipePage(1));

            GameObject pageTextGo = new GameObject("RecipePageText", typeof(RectTransform), typeof(TextMeshProUGUI));
            pageTextGo.transform.SetParent(_recipeOverlay.transform, false);
            _recipePageText = pageTextGo.GetComponent<TextMeshProUGUI>();
            _recipePageText.font = GetRecipeTmpFont();
            _recipePageText.fontSize = 28f;
            _recipePageText.fontStyle = FontStyles.Bold;
            _recipePageText.color = Color.black;
            _recipePageText.alignment = TextAlignmentOptions.Center;
            _recipePageText.raycastTarget = false;
            RectTransform pageTextRect = _recipePageText.rectTransform;
            pageTextRect.anchorMin = new Vector2(0.5f, 0f);
            pageTextRect.anchorMax = new Vector2(0.5f, 0f);
            pageTextRect.pivot = new Vector2(0.5f, 0.5f);
            pageTextRect.anchoredPosition = new Vector2(0f, 24f);
            pageTextRect.sizeDelta = new Vector2(260f, 42f);

            // Moved to the end of the sibling order so they draw above the other overlay children.
            _recipePrevButton.transform.SetAsLastSibling();
            _recipeNextButton.transform.SetAsLastSibling();

            // Stays hidden until ShowRecipes.
            _recipeOverlay.SetActive(false);
        }

        /// <summary>
        /// Clones _back into the overlay, replaces its listener and legacy label, and anchors it at
        /// the bottom centre with the given offset.
        /// </summary>
        private Button CreateRecipeNavigationButton(string objectName, string labelText, Vector2 position, UnityEngine.Events.UnityAction onClick)
        {
            Button button = UnityEngine.Object.Instantiate(_back, _recipeOverlay.transform);
            button.name = objectName;
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(onClick);
            Text oldText = button.GetComponentInChildren<Text>(true);
            if (oldText != null) oldText.gameObject.SetActive(false);
            GameObject textObject = new GameObject(objectName + "Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(button.transform, false);
            TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
            text.text = labelText;
            text.font = GetRecipeTmpFont();
            text.fontSize = 42f;
            text.fontStyle = FontStyles.Bold;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            RectTransform textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            RectTransform rect = button.GetComponent<RectTransform>();
            rect.localScale = Vector3.one;
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(220f, 76f);
            return button;
        }

        /// <summary>
        /// Builds a dynamic SDF font asset from the font resource on the first call and caches it.
        /// If the resource is missing, it returns the TextMeshPro default and tries loading again
        /// on the next call.
        /// </summary>
        private static TMP_FontAsset GetRecipeTmpFont()
        {
            if (_recipeTmpFont != null) return _recipeTmpFont;

            Font playableFont = Resources.Load<Font>("GameApp/Fonts/RecipeJapanese");
            if (playableFont != null)
            {
                _recipeTmpFont = TMP_FontAsset.CreateFontAsset(
                    playableFont,
                    64,
                    8,
                    UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA,
                    1024,
                    1024,
                    AtlasPopulationMode.Dynamic,
                    true);
            }
            return _recipeTmpFont != null ? _recipeTmpFont : TMP_Settings.defaultFontAsset;
        }

        /// <summary>
        /// Always opens on the first page and moves the overlay to the end of the sibling order so
        /// it draws above the screen.
        /// </summary>
        private void ShowRecipes()
        {
            if (_recipeOverlay == null || _recipeBody == null) return;
            _recipePage = 0;
            RenderRecipePage();
            _recipeOverlay.SetActive(true);
            _recipeOverlay.transform.SetAsLastSibling();
        }

        /// <summary>
        /// No range check here; RenderRecipePage clamps the page.
        /// </summary>
        private void ChangeRecipePage(int amount)
        {
            _recipePage += amount;
            RenderRecipePage();
        }

        /// <summary>
        /// Lists the fixed slime entry first, then unlocked recipes in database order. Shows one
        /// page of ten with global numbering and enables the arrows only where another page exists.
        /// </summary>
        private void RenderRecipePage()
        {
            if (_recipeBody == null) return;
            var recipes = Context?.StaticData?.Fusions?.Datas;
            var unlockedRecipes = new List<string>();

            // スライム合成はレシピDBに保存していない特例として常に表示する。
            unlockedRecipes.Add("<color=#D43B3B>スライム</color> ＋ <color=#D43B3B>任意のキャラ</color> → レベルUP\n   ワザは変わらず、ステータスだけ上昇");

            if (recipes != null)
            {
                for (int i = 0; i < recipes.Count; i++)
                {
                    var recipe = recipes[i];
                    if (!Context.Save.IsFusionRecipeUnlocked(recipe.Key)) continue;
                    unlockedRecipes.Add(
                        FormatRecipeMaterial(recipe.MaterialA)
                        + " ＋ " + FormatRecipeMaterial(recipe.MaterialB) + " → " + FormatRecipeResult(recipe));
                }
            }

            // At least one page. Example: 23 entries give ceil(2.3) = 3 pages, and page index 2
            // shows entries 21–23.
            int pageCount = Mathf.Max(1, Mathf.CeilToInt(unlockedRecipes.Count / (float)RecipesPerPage));
            _recipePage = Mathf.Clamp(_recipePage, 0, pageCount - 1);
            var builder = new StringBuilder("合体レシピ\n色分け：<color=#2674D9>アイテムは青色</color>　<color=#D43B3B>キャラクターは赤色</color>\nレシピは自分で見つけるorバトルで勝利すると手に入ることがあります\n\n");
            int start = _recipePage * RecipesPerPage;
            int end = Math.Min(start + RecipesPerPage, unlockedRecipes.Count);
            for (int i = start; i < end; i++)
            {
                // Numbers continue across pages, so the second page starts at 11.
                builder.Append(i + 1).Append(". ").AppendLine(unlockedRecipes[i].Trim());
                builder.AppendLine();
            }
            // A count of 1 means only the slime entry is listed.
            if (unlockedRecipes.Count == 1) builder.Append("ほかに見つけたレシピはありません。");

            _recipeBody.text = builder.ToString();
            if (_recipePageText != null) _recipePageText.text = $"{_recipePage + 1} / {pageCount}";
            if (_recipePrevButton != null) _recipePrevButton.interactable = _recipePage > 0;
            if (_recipeNextButton != null) _recipeNextButton.interactable = _recipePage < pageCount - 1;
            // Re-raised so the arrows stay above the body text.
            _recipePrevButton?.transform.SetAsLastSibling();
            _recipeNextButton?.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Items are shown in blue and characters in red, matching the legend at the top of the
        /// page.
        /// </summary>
        private string FormatRecipeMaterial(Game.Character.FusionMaterial material)
        {
            string color = material.IsItem ? "#2674D9" : "#D43B3B";
            return "<color=" + color + ">" + DisplayName(material) + "</color>";
        }

        /// <summary>
        /// Returns an empty string for a null recipe.
        /// </summary>
        private string FormatRecipeResult(Game.Character.CharacterFusionData recipe)
        {
            if (recipe == null) return "";
            string color = recipe.ResultIsItem ? "#2674D9" : "#D43B3B";
            return "<color=" + color + ">" + ResolveResultName(recipe) + "</color>";
        }

        private void HideRecipes() { if (_recipeOverlay != null) _recipeOverlay.SetActive(false); }

        /// <summary>
        /// A default Slot has an invalid material, which is how an empty slot is represented.
        /// </summary>
        private struct Slot
        {
            public Game.Character.FusionMaterial Material;
            public Game.Character.OwnedCharacterSaveData Owned;
            public Sprite Icon;
            public bool IsValid => Material.IsValid;

            /// <summary>
            /// Items match by material alone; characters must also be the same owned instance.
            /// Example: two copies of one character share a material but do not match.
            /// </summary>
            public bool IsSameSource(Slot other)
            {
                if (!Material.Equals(other.Material)) return false;
                return !Material.IsCharacter || ReferenceEquals(Owned, other.Owned);
            }

            /// <summary>
            /// Reads owned.CharacterID, so owned must not be null.
            /// </summary>
            public static Slot FromCharacter(Game.Character.OwnedCharacterSaveData owned, Sprite icon = null) => new Slot { Material = Game.Character.FusionMaterial.Character(owned.CharacterID), Owned = owned, Icon = icon };
            public static Slot FromItem(string itemID, Sprite icon = null) => new Slot { Material = Game.Character.FusionMaterial.Item(itemID), Owned = null, Icon = icon };
        }

        /// <summary>
        /// One row of the character list, built in Refresh.
        /// </summary>
        private struct CharEntry
        {
            public Game.Character.OwnedCharacterSaveData Owned;
            public string Name;
            public Sprite Icon;
        }

        /// <summary>
        /// One row of the item list; Label already includes the count.
        /// </summary>
        private struct ItemEntry
        {
            public string ItemID;
            public string Label;
            public Sprite Icon;
        }
    }


}
