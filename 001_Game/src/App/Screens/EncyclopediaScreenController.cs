/*
 * Builds the character encyclopedia screen from static character data and the save's per-character
 * discovered, acquired and defeated flags. Opening the screen wires the Previous, Next and Back
 * buttons. Previous and Next only move the page index and call Refresh, which clamps it, rebuilds
 * that page's entries and updates the page label. Selecting an entry fills the detail panel as far
 * as those flags allow. Every rebuild or detail change reapplies a code-built theme: a full-screen
 * background plus uniform button and label styling.
 */
using System;
using System.Collections.Generic;
using Game.App.Content;
using Game.App.Navigation;
using Game.App.UI;
using Game.Character;
using UnityEngine;
using UnityEngine.UI;

namespace Game.App.Screens
{
    /// <summary>
    /// Shows the cumulative character encyclopedia as a paged listing with Previous/Next navigation.
    /// Non-discovered entries remain as "???". Browsing-only.
    /// </summary>
    public sealed class EncyclopediaScreenController : UIScreenBase
    {
        [SerializeField] private DynamicButtonList _list;
        [SerializeField] private InfoPanelView _detail;
        [SerializeField] private Button _previous;
        [SerializeField] private Button _next;
        [SerializeField] private Button _back;
        [SerializeField] private Text _page;
        /// <summary>
        /// Entries per page; used for the page index range and passed to the clamp and page count
        /// helpers.
        /// </summary>
        [SerializeField] private int _perPage = 10;
        private int _currentPage;
        /// <summary>
        /// Created lazily by EnsureSimpleBackground and reused on later calls.
        /// </summary>
        private GameObject _simpleBackground;

        public override void OnOpened(object payload)
        {
            // Listeners are cleared before adding so reopening the screen does not stack duplicate
            // handlers; page bounds are left to Refresh.
            _previous.onClick.RemoveAllListeners(); _previous.onClick.AddListener(() => { _currentPage--; Refresh(); });
            _next.onClick.RemoveAllListeners(); _next.onClick.AddListener(() => { _currentPage++; Refresh(); });
            _back.onClick.RemoveAllListeners(); _back.onClick.AddListener(() => Flow.Back());
            _detail.Hide();
            Refresh();
            ApplySimpleTheme();
        }

        public override void OnClosing()
        {
            _previous?.onClick.RemoveAllListeners();
            _next?.onClick.RemoveAllListeners();
            _back?.onClick.RemoveAllListeners();
        }

        private void Refresh()
        {
            var characters = Context.StaticData.Characters.Datas;
            // The index goes through ClampPage before use because the button handlers change it
            // without any bounds check.
            _currentPage = PageUtility.ClampPage(_currentPage, characters.Count, _perPage);
            _list.Clear();
            // Example: with 10 per page and 23 characters, page 2 gives start 20 and last min(30,
            // 23) = 23, so three entries are listed.
            int start = _currentPage * _perPage;
            int last = Math.Min(start + _perPage, characters.Count);
            for (int i = start; i < last; i++)
            {
                var data = characters[i];
                bool discovered = Context.Save.IsCharacterDiscovered(data.ID);
                bool acquired = Context.Save.IsCharacterAcquired(data.ID);
                bool defeated = Context.Save.IsCharacterDefeated(data.ID);
                // Undiscovered characters show "???" with no icon; the second SetIcon argument is
                // true only when the character is discovered but neither acquired nor defeated.
                // The click handler keeps the flag values read while building the page.
                _list.Add(discovered ? data.Name : "???", () => Show(data, discovered, acquired, defeated), true)
                    .SetIcon(discovered ? ResourceSpriteProvider.CharacterFace(data.ID) : null, discovered && !acquired && !defeated);
            }
            // The label shows a one-based page number, so index 0 reads as 1.
            _page.text = $"{_currentPage + 1} / " + $"{PageUtility.PageCount(characters.Count, _perPage)}";
            // Restyling after the rebuild gives the entries just added the same look as the rest.
            ApplySimpleTheme();
        }

        /// <summary>
        /// Three levels of detail: undiscovered gives only "???". Discovered but neither acquired
        /// nor defeated gives name and illustration with no text and the last Show argument true.
        /// Acquired or defeated adds the full description.
        /// </summary>
        private void Show(CharacterData data, bool discovered, bool acquired, bool defeated)
        {
            if (!discovered)
            {
                _detail.Show("???", "", null, false);
                ApplySimpleTheme();
                return;
            }
            var sprite = ResourceSpriteProvider.CharacterIllust(data.ID);
            if (!acquired && !defeated)
            {
                _detail.Show(data.Name, "", sprite, true);
                ApplySimpleTheme();
                return;
            }
            _detail.Show(data.Name, BuildDescription(data), sprite, false);
            ApplySimpleTheme();
        }

        /// <summary>
        /// Joins the trimmed description (skipped if blank), a drop-item heading, then one bullet
        /// line per drop, or a single "none" line when the drop list is null or empty.
        /// </summary>
        private string BuildDescription(CharacterData data)
        {
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(data.Description)) lines.Add(data.Description.Trim());
            lines.Add("ドロップアイテム");
            if (data.ItemDrops == null || data.ItemDrops.Count == 0)
            {
                lines.Add("・なし");
            }
            else
            {
                for (int i = 0; i < data.ItemDrops.Count; i++)
                {
                    var drop = data.ItemDrops[i];
                    var itemName = drop.ItemID;
                    // If the item ID can't be resolved, the raw ID is shown instead of a name.
                    if (ItemDisplayResolver.TryResolve(drop.ItemID, Context.StaticData.Items, out var info)) itemName = info.Name;
                    lines.Add("・" + itemName);
                }
            }
            return string.Join("\n", lines);
        }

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
            StyleButton(_previous, SimpleUiSpriteProvider.BlueButton, new Color(0.14f, 0.26f, 0.52f, 1f));
            StyleButton(_next, SimpleUiSpriteProvider.BlueButton, new Color(0.14f, 0.26f, 0.52f, 1f));
            StyleButton(_back, SimpleUiSpriteProvider.RedButton, new Color(0.45f, 0.16f, 0.16f, 1f));
            if (_list != null && _list.Content != null)
            {
                for (int i = 0; i < _list.Content.childCount; i++)
                {
                    var item = _list.Content.GetChild(i).GetComponent<TextButtonView>();
                    if (item == null) continue;
                    StyleButton(item.Button, SimpleUiSpriteProvider.BlueButton, new Color(0.13f, 0.21f, 0.4f, 1f));
                    if (item.Label != null)
                    {
                        item.Label.fontSize = 24;
                        item.Label.fontStyle = FontStyle.Bold;
                        item.Label.color = Color.white;
                        item.Label.alignment = TextAnchor.MiddleLeft;
                        item.Label.resizeTextForBestFit = true;
                        item.Label.resizeTextMinSize = 14;
                        item.Label.resizeTextMaxSize = 24;
                    }
                }
            }
        }

        /// <summary>
        /// Creates the background once as a child stretched over the parent's full rect and placed
        /// first so it draws behind everything. Its image settings are reset on every call.
        /// </summary>
        private void EnsureSimpleBackground()
        {
            if (_simpleBackground == null)
            {
                _simpleBackground = new GameObject("SimpleUiBackground", typeof(RectTransform), typeof(Image));
                _simpleBackground.transform.SetParent(transform, false);
                var rt = _simpleBackground.GetComponent<RectTransform>();
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                rt.SetAsFirstSibling();
            }
            var image = _simpleBackground.GetComponent<Image>();
            image.sprite = SimpleUiSpriteProvider.Background;
            image.color = Color.white;
            image.preserveAspect = false;
            // Not a raycast target, so it never intercepts clicks meant for the buttons.
            image.raycastTarget = false;
        }

        private static void StyleButton(Button button, Sprite sprite, Color fallbackColor)
        {
            if (button == null) return;
            var image = button.GetComponent<Image>();
            if (image != null)
            {
                image.sprite = sprite;
                image.type = Image.Type.Simple;
                // A white tint keeps the sprite's own colours; without a sprite the flat fallback
                // colour is used.
                image.color = sprite != null ? Color.white : fallbackColor;
            }
            var label = button.GetComponentInChildren<Text>(true);
            if (label != null)
            {
                label.fontSize = 24;
                label.fontStyle = FontStyle.Bold;
                label.color = Color.white;
                label.alignment = TextAnchor.MiddleCenter;
                label.resizeTextForBestFit = true;
                label.resizeTextMinSize = 14;
                label.resizeTextMaxSize = 24;
            }
        }
    }
}
