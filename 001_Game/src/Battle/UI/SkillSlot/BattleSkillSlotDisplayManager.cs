/*
 * Lays out skill slots as a grid with one column per die and six rows, then plays their selection,
 * skill-change and closing animations. ShowSkills clears the previous grid and fills _slots with
 * instances numbered from 1, and the Play methods and CloseSlotsTask find items by that number.
 * Closing starts one hide coroutine per slot, counts them down and destroys each item, then calls
 * FadeToStart on the background cover, the counterpart of the FadeToEnd call in ShowSkills.
 * ClearImmediate stops every coroutine on this component and destroys whatever is left; it also
 * runs from OnDestroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Game.Battle.Skill;
using SimpleGameFramework;
using UnityEngine;

namespace Game.Battle.UI.SkillSlot
{
    /// <summary>
    /// バトル中に表示する技スロットの生成・演出・削除を担当する。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BattleSkillSlotDisplayManager : MonoBehaviour
    {
        /// <summary>
        /// Each die adds one column of six slots, so 1 to 4 dice give 6, 12, 18 or 24 slots.
        /// </summary>
        private const int SlotsPerDice = 6;
        private const int MaxDiceCount = 4;

        [Header("Prefab")]
        [SerializeField]
        private BattleSkillSlotDisplayItem _slotPrefab;
        [Tooltip("生成先。未設定の場合は自身のRectTransformを使う。")]
        [SerializeField]
        private RectTransform _slotRoot;

        [Header("Layout")]
        [Tooltip("スロットPrefabの幅・高さへ加算する余白。")]
        [SerializeField]
        private Vector2 _spacing = new Vector2(0f, 0f);

        [SerializeField] private UIImageAlphaFadeController _backgroundCoverFade;
        [Tooltip("ダイス待機中だけ表示する、技スロットの見方を示すグループ。")]
        [SerializeField] private GameObject _skillReferenceGroup;

        [Header("Timing")]
        [Tooltip("出目確定後、点灯状態を見せてからダイス削除へ進むまでの秒数。")]
        [SerializeField]
        [Min(0f)]
        private float _selectedWaitSeconds = 0.45f;
        [Tooltip("技名更新演出後に、結果を見せる秒数。")]
        [SerializeField]
        [Min(0f)]
        private float _skillChangedWaitSeconds = 0.25f;

        /// <summary>
        /// Holds items in creation order, so index i has slot number i + 1.
        /// </summary>
        private readonly List<BattleSkillSlotDisplayItem> _slots = new List<BattleSkillSlotDisplayItem>();

        /// <summary>
        /// Non-null while CloseSlotsInternalTask runs. CloseSlotsTask waits on it so that only one
        /// close pass runs at a time.
        /// </summary>
        private Coroutine _closeCoroutine;

        /// <summary>現在表示しているスロット数。</summary>
        public int DisplayedSlotCount => _slots.Count;

        private void Reset()
        {
            // Unity calls Reset when the component is added or reset in the editor, which gives
            // the root a default.
            _slotRoot = transform as RectTransform;
        }

        private void OnDestroy()
        {
            ClearImmediate();
        }

        /// <summary>ダイス出目に応じたスロット数を生成して表示する。</summary>
        public void ShowSkills(IReadOnlyList<SkillData> skills, int diceCount)
        {
            // Throws when no prefab is set.
            EnsureReferences();
            // Old slots are destroyed first, so repeated calls do not stack grids.
            ClearImmediate();

            // Out-of-range dice counts are clamped: 0 becomes 1 die with 6 slots, and 5 becomes 4
            // dice with 24 slots.
            var clampedDiceCount = Mathf.Clamp(diceCount, 1, MaxDiceCount);
            var slotCount = clampedDiceCount * SlotsPerDice;
            GetGridSize(slotCount, out var columns, out var rows);

            var itemRect = _slotPrefab.transform as RectTransform;
            if (itemRect == null)
            {
                throw new InvalidOperationException("BattleSkillSlotDisplayItem prefab must use RectTransform.");
            }

            // The steps come from the prefab's own rect size plus the spacing.
            var stepX = itemRect.rect.width + _spacing.x;
            var stepY = itemRect.rect.height + _spacing.y;

            for (var slotIndex = 0; slotIndex < slotCount; slotIndex++)
            {
                var item = Instantiate(_slotPrefab, _slotRoot);
                var itemTransform = item.transform as RectTransform;
                if (itemTransform == null)
                {
                    Destroy(item.gameObject);
                    throw new InvalidOperationException("Generated BattleSkillSlotDisplayItem must use RectTransform.");
                }

                // Slots fill column by column, six per column. With 3 dice there are 18 slots in 3
                // columns; index 7 lands in column 1, row 1, at x = (1 - 1) * stepX = 0 and y =
                // (2.5 - 1) * stepY = 1.5 * stepY. The grid is centered on the root, and row 0 is
                // at the top.
                var column = slotIndex / SlotsPerDice;
                var row = slotIndex % SlotsPerDice;
                itemTransform.anchoredPosition = new Vector2(
                    (column - ((columns - 1) * 0.5f)) * stepX,
                    (((rows - 1) * 0.5f) - row) * stepY);

                // Slots past the end of skills, or every slot when skills is null, get a null
                // skill.
                var skill = skills != null && slotIndex < skills.Count
                    ? skills[slotIndex]
                    : null;
                item.Initialize(slotIndex + 1, skill);
                item.Show();
                _slots.Add(item);
            }

            _backgroundCoverFade.FadeToEnd();
        }

        public void SetSkillReferenceGroupActive(bool active)
        {
            if (_skillReferenceGroup != null)
            {
                _skillReferenceGroup.SetActive(active);
            }
        }

        /// <summary>選択スロットを光らせ、他スロットを降格させる。</summary>
        public IEnumerator PlaySelectedSlotTask(int selectedSlotNumber, bool isOtherSlotsClosed = false)
        {
            // An out-of-range number only logs a warning. No slot then matches, so every slot is
            // treated as unselected.
            if (selectedSlotNumber <= 0 || selectedSlotNumber > _slots.Count)
            {
                Debug.LogWarning(
                    $"Selected skill slot is outside the displayed range. Selected: {selectedSlotNumber}, Displayed: {_slots.Count}",
                    this);
            }

            for (var index = 0; index < _slots.Count; index++)
            {
                var slot = _slots[index];
                if (slot == null)
                {
                    continue;
                }

                if (slot.SlotNumber == selectedSlotNumber)
                {
                    slot.PlaySelected();
                }
                else if (!isOtherSlotsClosed)
                {
                    slot.PlayUnselected();
                }
            }

            // The close runs as its own coroutine and is not waited on here, so the wait below
            // overlaps with the other slots closing.
            if (isOtherSlotsClosed)
            {
                StartCoroutine(CloseSlotsTask(selectedSlotNumber));
            }

            if (_selectedWaitSeconds > 0f)
            {
                yield return new WaitForSeconds(_selectedWaitSeconds);
            }
        }

        /// <summary>選択中スロットの技名を更新し、演出完了まで待つ。</summary>
        public IEnumerator PlaySkillChangedTask(int slotNumber, SkillData newSkill)
        {
            var slot = FindSlot(slotNumber);
            if (slot == null)
            {
                Debug.LogWarning($"Skill change slot was not found. SlotNumber: {slotNumber}", this);
                // A missing slot ends the task at once, with no change and no wait.
                yield break;
            }

            slot.SetSkill(newSkill);
            // Waits for the slot's own change animation before the extra pause below.
            yield return slot.PlaySkillChangedTask();

            if (_skillChangedWaitSeconds > 0f)
            {
                yield return new WaitForSeconds(_skillChangedWaitSeconds);
            }
        }

        private BattleSkillSlotDisplayItem FindSlot(int slotNumber)
        {
            for (var index = 0; index < _slots.Count; index++)
            {
                var slot = _slots[index];
                if (slot != null && slot.SlotNumber == slotNumber)
                {
                    return slot;
                }
            }

            return null;
        }

        /// <summary>指定スロット以外を順番に非表示にして生成物を破棄する。</summary>
        public IEnumerator CloseSlotsTask(params int[] ignoreSlotNumbers)
        {
            // 既に削除演出中の場合は、その完了を待ってから処理する。
            while (_closeCoroutine != null)
            {
                // Polled once per frame until the running pass clears the field.
                yield return null;
            }

            _closeCoroutine = StartCoroutine(CloseSlotsInternalTask(ignoreSlotNumbers));
            yield return _closeCoroutine;
            _closeCoroutine = null;
            _backgroundCoverFade.FadeToStart();
        }

        /// <summary>演出を行わず、残っている生成物を即時破棄する。</summary>
        public void ClearImmediate()
        {
            // Unity's overloaded equality makes this true once the component has been destroyed,
            // so a dead object is never touched.
            if (this == null)
            {
                return;
            }

            // Stopping every coroutine also ends any close in progress before its items are
            // destroyed here.
            StopAllCoroutines();
            // The stopped close never reaches the line in CloseSlotsTask that clears this field,
            // so it is reset here. Otherwise later CloseSlotsTask calls would wait forever.
            _closeCoroutine = null;

            for (var index = 0; index < _slots.Count; index++)
            {
                var slot = _slots[index];
                if (slot != null)
                {
                    Destroy(slot.gameObject);
                }
            }

            _slots.Clear();
        }

        private IEnumerator CloseSlotsInternalTask(params int[] ignoreSlotNumbers)
        {
            var remainingCount = 0;
            // The lambda captures the counter: one increment per hide coroutine started, one
            // decrement as each finishes. With 12 slots and slot 5 ignored, it rises to 11, and
            // the loop below ends when it returns to 0.
            Action itemCompleted = () => remainingCount--;

            for (var index = 0; index < _slots.Count; index++)
            {
                var slot = _slots[index];
                if (slot == null || IsIgnored(slot.SlotNumber))
                {
                    continue;
                }

                remainingCount++;
                StartCoroutine(HideAndDestroyItemTask(slot, itemCompleted));
            }

            while (remainingCount > 0)
            {
                yield return null;
            }

            // The list is cleared only when nothing was ignored. With ignored numbers, the kept
            // slots stay in _slots, where FindSlot and later calls can still reach them.
            if (ignoreSlotNumbers == null || ignoreSlotNumbers.Length == 0)
            {
                _slots.Clear();
            }

            // A null or empty ignore list ignores nothing, so every slot closes.
            bool IsIgnored(int slotNumber)
            {
                if (ignoreSlotNumbers == null || ignoreSlotNumbers.Length == 0)
                {
                    return false;
                }

                for (var index = 0; index < ignoreSlotNumbers.Length; index++)
                {
                    if (ignoreSlotNumbers[index] == slotNumber)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        private IEnumerator HideAndDestroyItemTask(BattleSkillSlotDisplayItem item, Action completed)
        {
            if (item != null)
            {
                // Waits on whatever HideTask returns before destroying the item.
                yield return item.HideTask();

                // 演出待ち中にScene破棄等でItemが破棄された場合は二重破棄しない。
                if (item != null)
                {
                    Destroy(item.gameObject);
                }
            }

            // Runs even when the item was already null, so the counter in CloseSlotsInternalTask
            // always gets its decrement.
            completed?.Invoke();
        }

        private void EnsureReferences()
        {
            if (_slotPrefab == null)
            {
                throw new InvalidOperationException("BattleSkillSlotDisplayItem prefab is not assigned.");
            }

            if (_slotRoot == null)
            {
                // Same fallback as Reset, used when the root was never assigned.
                _slotRoot = transform as RectTransform;
            }

            if (_slotRoot == null)
            {
                throw new InvalidOperationException("Skill slot root must use RectTransform.");
            }
        }

        private static void GetGridSize(int slotCount, out int columns, out int rows)
        {
            // From ShowSkills the count is always between 6 and 24 in steps of six, so this check
            // never fires there.
            if (slotCount % SlotsPerDice != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(slotCount), slotCount,
                    "Displayed slot count must be 6, 12, 18 or 24.");
            }

            // There are always six rows, and the column count equals the number of dice; 18 slots
            // give 3 columns.
            rows = SlotsPerDice;
            columns = slotCount / SlotsPerDice;
        }
    }
}
