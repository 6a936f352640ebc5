/*
 * Shows battle log rows as prefab instances under a parent. The newest row is at index 0 of a list
 * and is drawn in the top slot, and older rows are pushed down. Awake registers a single Instance,
 * works out the row height and the visible row count, and then adds a Canvas and a raycaster so a
 * click can raise the log above other UI. AddLog inserts a row, trims the history and re-lays out
 * the rows; wheel and drag input move _historyOffset through ScrollHistory, which re-lays out the
 * rows the same way. A drag sets _wasDragged so that the click which follows it does not toggle
 * the front state. SetFront restores the captured original sorting when the object is disabled or
 * destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game.Battle.UI.BattleLogUI
{
    /// <summary>
    /// バトルログの表示・スクロール・履歴保持・クリック前面化を管理するUI。
    /// クリックしたらCanvasの表示順を手前に上げ、カードのプレイポイント等より前面に表示する。
    /// もう一度クリックしたら通常の表示順へ戻す。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BattleLogUI :
        MonoBehaviour,
        IPointerClickHandler,
        IScrollHandler,
        IBeginDragHandler,
        IDragHandler,
        IEndDragHandler
    {
        // -----------------------
        // Singleton
        // -----------------------
        public static BattleLogUI Instance { get; private set; }

        // -----------------------
        // Inspector
        // -----------------------
        [SerializeField]
        [Min(1)]
        private int _maxLineCount = 5;

        /// <summary>
        /// Passed as the speed to ScrollToY for rows that slide down after AddLog.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        private float _scrollSpeed = 500f;

        /// <summary>
        /// How many rows are kept. AddLog destroys the oldest rows beyond the larger of this value
        /// and _visibleLineCount.
        /// </summary>
        [SerializeField]
        [Min(5)]
        private int _maxHistoryCount = 100;

        /// <summary>
        /// Parent of every row and of the click area. If it is a RectTransform, its height also
        /// caps the visible row count.
        /// </summary>
        [SerializeField]
        private Transform _textParent;

        /// <summary>
        /// Row template. Its anchored x becomes the x of every row, and Awake disables this
        /// component if the template is missing.
        /// </summary>
        [SerializeField]
        private BattleLogText _textPrefab;

        /// <summary>
        /// Y of slot 0. Slot n sits n times _lineHeight below it.
        /// </summary>
        [SerializeField]
        private float _startY;

        // ---------------------------------
        // 2行対応行高
        // ---------------------------------
        [Header("Two Line Log")]
        [SerializeField]
        [Min(55f)]
        private float _twoLineHeight = 76f;

        // ---------------------------------
        // クリックしたら前面表示する設定
        // ---------------------------------
        [Header("Front Toggle")]
        [SerializeField]
        private int _frontSortingOrder = 200;

        // -----------------------
        // Runtime
        // -----------------------
        private readonly List<BattleLogText> _logs = new List<BattleLogText>();

        /// <summary>
        /// Row pitch, at least 55, set once in Awake from _twoLineHeight and used for both layout
        /// and the drag threshold.
        /// </summary>
        private float _lineHeight;
        /// <summary>
        /// Copied from the prefab's anchored x in Awake so that each new row keeps the prefab's
        /// horizontal placement.
        /// </summary>
        private float _targetX;

        // 実際に表示する行数。
        // はみ出す分はスクロールで見られるようにする。
        private int _visibleLineCount;

        // 0:
        // 最新ログから表示する。
        //
        // 1以上になった分だけ過去ログ側へずらして表示する。
        private int _historyOffset;

        // ドラッグ時の端数を溜めるための値。
        private float _dragRemainder;

        // ドラッグ操作だった場合、次のクリック前面化を抑止する。
        private bool _wasDragged;

        // ---------------------------------
        // クリックしたら前面表示する機能の管理用
        // ---------------------------------
        private Canvas _logCanvas;
        /// <summary>
        /// Found or added in SetupFrontToggle and then enabled, so clicks on this Canvas reach the
        /// click area and the rows.
        /// </summary>
        private GraphicRaycaster _graphicRaycaster;
        /// <summary>
        /// Transparent Image that stretches over the parent. It stays null when _textParent is not
        /// a RectTransform.
        /// </summary>
        private GameObject _clickArea;

        /// <summary>
        /// Current toggle state. It is flipped by each left click that does not follow a drag.
        /// </summary>
        private bool _isFront;
        /// <summary>
        /// Captured once before SetFront first changes the Canvas, so that leaving the front state
        /// returns exactly to these values.
        /// </summary>
        private bool _originalOverrideSorting;
        private int _originalSortingOrder;

        // -----------------------
        // Unity Lifecycle
        // -----------------------
        private void Awake()
        {
            // A second instance destroys its own GameObject and leaves the first one as Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            // Instance is set before the checks below, so a misconfigured copy is still Instance
            // but disabled, and its AddLog then returns at once.
            Instance = this;

            // Disabling here makes AddLog a no-op through its enabled check, instead of failing on
            // a null prefab or parent later.
            if (_textPrefab == null)
            {
                Debug.LogError("BattleLogUI: Text Prefab が設定されていません。", this);
                enabled = false;
                return;
            }

            if (_textParent == null)
            {
                Debug.LogError("BattleLogUI: Text Parent が設定されていません。", this);
                enabled = false;
                return;
            }

            // Every row reuses the prefab's x, so only y changes during layout.
            _targetX = _textPrefab.RectTransform.anchoredPosition.x;

            // ---------------------------------
            // 行高は2行対応行高で計算する
            // ---------------------------------
            _lineHeight = Mathf.Max(55f, _twoLineHeight);

            // ---------------------------------
            // 表示行数は実際の行高で計算する
            // ---------------------------------
            _visibleLineCount = CalculateVisibleLineCount();

            // Runs after the row height is known, although it neither reads nor changes
            // _lineHeight.
            SetupFrontToggle();
        }

        // -----------------------
        // 公開API
        // -----------------------
        /// <summary>
        /// ログを追加する。
        /// 追加したログは最新ログとして先頭に表示する。
        /// </summary>
        public void AddLog(string text, BattleLogType type)
        {
            // Guards calls made after Awake disabled the component or after the prefab reference
            // was cleared.
            if (!enabled || _textPrefab == null)
                return;

            // The new row becomes a child of _textParent, and the parent's sibling order follows
            // from the move below.
            var log = Instantiate(_textPrefab, _textParent);

            // 新規ログを親配下の先頭へ移動する。
            log.transform.SetAsFirstSibling();

            // ログ側のText設定を2行用にする
            log.ConfigureTwoLineLayout(_lineHeight);

            // Every new row starts at (_targetX, _startY), which is slot 0, and RefreshVisibleLogs
            // below leaves it there without animation.
            log.Initialize(
                text,
                type,
                new Vector2(_targetX, _startY)
            );

            // 新しい行は常に「最新ログ」
            _logs.Insert(0, log);

            // 新規追加時は最新ログから見る
            _historyOffset = 0;

            // Example: with 100 history rows and 5 visible rows, the 101st AddLog destroys index
            // 100. Taking the Max keeps at least one screenful even if _maxHistoryCount were below
            // the visible count.
            while (_logs.Count > Mathf.Max(_maxHistoryCount, _visibleLineCount))
            {
                int last = _logs.Count - 1;

                // The row object is destroyed before its list entry is removed, so the list never
                // keeps a reference that outlives its removal.
                _logs[last].DisposeAndDestroy();
                _logs.RemoveAt(last);
            }

            // 古い行は下へ押し出される見た目にする
            RefreshVisibleLogs(true);
        }

        /// <summary>
        /// 左クリック1回で前面表示と通常表示を切り替える。
        /// ドラッグ後のクリックでは切り替えない。
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            // ドラッグ直後のクリック判定を消す
            if (_wasDragged)
            {
                // Consumes the flag that OnDrag set, so only this one click is ignored.
                _wasDragged = false;
                return;
            }

            // A null eventData is treated as a left click; right and middle clicks do nothing.
            if (eventData != null &&
                eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            // Each accepted click flips the state: the first raises the log and the next restores
            // the original sorting.
            SetFront(!_isFront);
        }

        /// <summary>
        /// ログのText上のホイールでもバトルログをスクロールする。
        /// </summary>
        public void OnScroll(PointerEventData eventData)
        {
            // Example: a scrollDelta.y of -1 gives a direction of 1, which moves one row toward
            // older logs. A delta of exactly 0 gives -1, and ScrollHistory then clamps it.
            if (eventData == null)
                return;

            /*
             * ホイール下:
             *   古いログ側へ進む
             *
             * ホイール上:
             *   新しいログ側へ戻る
             */
            int dir = eventData.scrollDelta.y < 0
                ? 1
                : -1;

            // One wheel event moves exactly one row, however large the delta is.
            ScrollHistory(dir);
        }

        // -----------------------
        // Drag
        // -----------------------
        /// <summary>
        /// ドラッグ開始。
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            // A new drag starts with no leftover distance and with click suppression cleared.
            _dragRemainder = 0f;
            _wasDragged = false;
        }

        /// <summary>
        /// ドラッグ中。
        ///
        /// 一定量以上ドラッグしたら1行ずつスクロールする。
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (eventData == null)
                return;

            // Vertical movement accumulates across events, so slow drags still reach the
            // threshold.
            _dragRemainder += eventData.delta.y;

            // 小さな揺れではスクロールしない
            if (Mathf.Abs(_dragRemainder) < _lineHeight * 0.35f)
                return;

            /*
             * 上へドラッグ:
             *   古いログ側へ進む
             *
             * 下へドラッグ:
             *   新しいログ側へ戻る
             */
            int dir = _dragRemainder > 0f
                ? 1
                : -1;

            // Example: with _lineHeight 76 the threshold is 26.6, so dragging 30 units up moves
            // one row older. A single event far past the threshold still moves only one row.
            ScrollHistory(dir);

            // Resetting means each further row needs another full threshold of movement.
            _dragRemainder = 0f;

            // ドラッグによるスクロールではクリック前面化しない
            _wasDragged = true;
        }

        /// <summary>
        /// ドラッグ終了。
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            // Leftover distance that never reached the threshold is discarded. _wasDragged stays
            // set until the next click or the next drag.
            _dragRemainder = 0f;
        }

        // -----------------------
        // Scroll
        // -----------------------
        /// <summary>
        /// direction:
        ///   1:
        ///     古いログ側へ進む
        ///
        ///  -1:
        ///     新しいログ側へ戻る
        /// </summary>
        private void ScrollHistory(int direction)
        {
            // Example: 12 rows with 5 visible give a maxOffset of 7. With 3 rows and 5 visible it
            // is 0, so scrolling does nothing.
            int maxOffset = Mathf.Max(
                0,
                _logs.Count - _visibleLineCount
            );

            // Clamping keeps the newest row at offset 0 as one end and the oldest full page as the
            // other.
            int next = Mathf.Clamp(
                _historyOffset + direction,
                0,
                maxOffset
            );

            // At either end nothing changes, so no re-layout is done.
            if (next == _historyOffset)
                return;

            // AddLog resets this to 0, so any new log jumps the view back to the newest row.
            _historyOffset = next;

            // 1行分ずらして即座に再配置する
            RefreshVisibleLogs(false);
        }

        // -----------------------
        // Refresh
        // -----------------------
        /// <summary>
        /// _historyOffset = 0 は最新ログを見ている状態。
        ///
        /// historyOffsetを上げる方向：
        /// 新しいログ → 古いログ
        ///
        /// 表示範囲内のログだけを行位置へ並べ、範囲外のログは非表示にする。
        /// animateが有効な場合、先頭以外の行はスクロールで移動する。
        /// </summary>
        private void RefreshVisibleLogs(bool animate)
        {
            // Every row is visited, including hidden ones, so rows that leave the window are
            // switched off.
            for (int i = 0; i < _logs.Count; i++)
            {
                // Rows later in the list are older, and the older a row is, the lower it sits.
                var log = _logs[i];

                // Skips entries that are null, including destroyed Unity objects, instead of
                // throwing.
                if (log == null)
                    continue;

                /*
                 * historyOffset = 0 のとき：
                 *
                 * i = 0                      → slot 0
                 * i = 1                      → slot 1
                 * i = 2                      → slot 2
                 * i >= _visibleLineCount     → 非表示
                 *
                 * historyOffset = 1 のとき：
                 *
                 * i = 0                      → 非表示
                 * i = 1                      → slot 0
                 * i = 2                      → slot 1
                 * i = 3                      → slot 2
                 * i >= _visibleLineCount + 1 → 非表示
                 */
                int slot = i - _historyOffset;

                // ---------------------------------
                // 表示範囲内のスロットだけ表示する。
                // ---------------------------------
                bool visible =
                    slot >= 0 &&
                    slot < _visibleLineCount;

                // Rows outside slots 0 to _visibleLineCount - 1 are deactivated but kept in the
                // history.
                log.gameObject.SetActive(visible);

                if (!visible)
                    continue;

                // Example: with _startY 0 and _lineHeight 76, slot 2 is placed at -152.
                float targetY =
                    _startY - _lineHeight * slot;

                // When animating, slot 0 is the just-added row and snaps into place while older
                // rows glide down. Scrolling passes false, so every row snaps.
                if (animate && slot > 0)
                {
                    log.ScrollToY(
                        targetY,
                        _scrollSpeed,
                        false
                    );
                }
                else
                {
                    // Also used for the new top row, so it never animates in from another
                    // position.
                    log.SetYImmediately(targetY);
                }
            }
        }

        // -----------------------
        // Utility
        // -----------------------
        public void ClearAllLogs()
        {
            // Collects every BattleLogText beneath this object, inactive ones included, instead of
            // iterating _logs.
            var logs = GetComponentsInChildren<BattleLogText>(true);

            for (int i = 0; i < logs.Length; i++)
            {
                // Destroys each row that was found, whether or not it is still listed in _logs.
                logs[i].DisposeAndDestroy();
            }

            // The list is emptied after destruction, so later AddLog calls start a fresh history.
            _logs.Clear();

            // With no rows, the offset returns to the newest end.
            _historyOffset = 0;
        }

        // ---------------------------------
        // 表示行数
        // ---------------------------------
        /// <summary>
        /// TextParentの高さから、
        /// 2行表示込みで表示できる行数を計算する。
        ///
        /// _maxLineCount = 5
        /// _lineHeight = 76
        ///
        /// TextParent高さが380程度
        /// → 380 / 76 = 5行
        ///
        /// TextParent高さが456程度
        /// → 456 / 76 = 6行 → _maxLineCountで5行に制限
        /// </summary>
        private int CalculateVisibleLineCount()
        {
            // Caps the count from the Inspector setting and floors it at 1 even if _maxLineCount
            // is 0 or negative.
            int inspectorLimit =
                Mathf.Max(1, _maxLineCount);

            RectTransform parentRect =
                _textParent as RectTransform;

            // Without a RectTransform parent there is no height to measure, so the Inspector limit
            // alone decides.
            if (parentRect == null)
            {
                return inspectorLimit;
            }

            /*
             * rectだけに頼ると、
             * Prefab編集・Awake時点・レイアウト前の状態で
             * 高さが0になることがあるため、
             * sizeDelta.yもbackupとして参照する。
             */
            float parentHeight =
                parentRect.rect.height;

            // Falls back to the absolute sizeDelta height when the rect height is zero or
            // negative.
            if (parentHeight <= 0f)
            {
                parentHeight =
                    Mathf.Abs(parentRect.sizeDelta.y);
            }

            // If neither size is positive, the Inspector limit is used unchanged.
            if (parentHeight <= 0f)
            {
                return inspectorLimit;
            }

            // Example: a height of 100 with a row height of 76 floors to 1 row. A height of 40
            // floors to 0, which is raised to 1.
            int layoutLineCount =
                Mathf.Max(
                    1,
                    Mathf.FloorToInt(
                        parentHeight / _lineHeight
                    )
                );

            // The smaller value wins, so the layout never shows more rows than the Inspector
            // allows.
            return Mathf.Min(inspectorLimit, layoutLineCount);
        }

        /// <summary>
        /// BattleLogUI側では前面化のためのCanvas・Raycasterだけを確保する。
        ///
        /// 注意：
        /// _lineHeightはSetupFrontToggle内では触れない。
        /// </summary>
        private void SetupFrontToggle()
        {
            /*
             * BattleLogUI傘下を手前に上げるためのCanvas。
             * このオブジェクト自身にCanvasが無い場合は追加する。
             */
            _logCanvas = GetComponent<Canvas>();

            // A Canvas added here gives the log its own sorting that SetFront can override.
            if (_logCanvas == null)
            {
                _logCanvas = gameObject.AddComponent<Canvas>();
            }

            // These are captured before SetFront(false) below, so the values restored later are
            // the pre-existing ones.
            _originalOverrideSorting = _logCanvas.overrideSorting;
            _originalSortingOrder = _logCanvas.sortingOrder;

            /*
             * クリック判定用。
             */
            _graphicRaycaster = GetComponent<GraphicRaycaster>();

            // A raycaster is needed on this Canvas for pointer events to reach the handlers.
            if (_graphicRaycaster == null)
            {
                _graphicRaycaster = gameObject.AddComponent<GraphicRaycaster>();
            }

            // Forced on even if the found raycaster was disabled.
            _graphicRaycaster.enabled = true;

            // Must run after the raycaster exists so that the new Image can be hit.
            CreateClickArea();

            // Starts in the normal state, which writes the captured originals straight back.
            SetFront(false);
        }

        /// <summary>
        /// 空セルやログ周辺をクリックした時にも前面化できるように、
        /// 透明なクリック領域をTextParent配下に作る。
        ///
        /// _lineHeightは更新しない。
        /// </summary>
        private void CreateClickArea()
        {
            // The click area needs a RectTransform parent to stretch over.
            RectTransform parent =
                _textParent as RectTransform;

            // Without one, no click area is made, and only the rows themselves take clicks.
            if (parent == null)
            {
                return;
            }

            // The Image component is what makes this empty object hittable by the raycaster.
            _clickArea =
                new GameObject(
                    "BattleLogClickArea",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(Image)
                );

            RectTransform rect =
                _clickArea.GetComponent<RectTransform>();

            // Anchors from 0 to 1 with zero offsets make the area fill its parent exactly.
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            // It is first among the parent's children at creation. Rows added later by AddLog are
            // also moved to first, so they end up ahead of it in sibling order.
            rect.SetAsFirstSibling();

            Image image =
                _clickArea.GetComponent<Image>();

            // A clear colour hides it, while raycastTarget still lets it receive pointer hits.
            image.color = Color.clear;
            image.raycastTarget = true;
        }

        /// <summary>
        /// CanvasのoverrideSortingを使い、
        /// 前面表示・通常表示を切り替える。
        ///
        /// 注意：
        /// _lineHeightはここでは更新しない。
        /// _lineHeightはAwakeで_twoLineHeightから決める。
        /// </summary>
        private void SetFront(bool isFront)
        {
            // The flag is stored before the null check, so the toggle state still changes when no
            // Canvas exists.
            _isFront = isFront;

            // Without a Canvas there is nothing to reorder.
            if (_logCanvas == null)
                return;

            if (_isFront)
            {
                /*
                 * 確保したCanvasに対してoverrideSortingを使用して
                 * sortingOrderへ高い値を設定する。
                 */
                _logCanvas.overrideSorting = true;
                // Example: with _frontSortingOrder 200 and an original order of 250 the result is
                // 251; with an original order of 10 it is 200.
                _logCanvas.sortingOrder =
                    Mathf.Max(
                        _frontSortingOrder,
                        _originalSortingOrder + 1
                    );
            }
            else
            {
                // Both values come back from the ones captured in SetupFrontToggle.
                _logCanvas.overrideSorting = _originalOverrideSorting;
                _logCanvas.sortingOrder = _originalSortingOrder;
            }
        }

        private void OnDisable()
        {
            // 無効化時は通常の表示順へ戻す。
            SetFront(false);
        }

        private void OnDestroy()
        {
            // Restores the original sorting first. Instance is then cleared only if it still
            // points here, so a different instance is not unset.
            SetFront(false);

            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
