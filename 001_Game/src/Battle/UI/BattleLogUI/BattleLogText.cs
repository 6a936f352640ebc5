/*
 * Shows one line of the battle log. Initialize fills in the text, applies the color and sound set
 * for the log type, and slides the line in from the right, while ScrollToY and SetYImmediately
 * move it vertically. The entry slide tweens only X and the scroll tweens only Y, so both can run
 * on one RectTransform at the same time. Each tween is kept in a field so a newer tween of the
 * same kind, DisposeAndDestroy or OnDestroy can kill it before the object goes away.
 */
using System;
using DG.Tweening;
using SimpleGameFramework;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Battle.UI.BattleLogUI
{
    /// <summary>
    /// BattleLogUI の 1 行（GM_HistoryItem）を制御する。
    ///
    /// 責務:
    ///   - テキスト・色・効果音の初期化（Initialize）
    ///   - 右からスライドイン演出（DOTween）
    ///   - 指定 Y スピードでスクロール移動（ScrollToY）
    ///   - グラフィック破棄（DisposeAndDestroy）
    ///
    /// 世代管理・先頭判定はこのクラスでは行わない。
    /// BattleLogUI が世代番号・先頭 Y を判定し、ScrollToY / DisposeAndDestroy を呼び出す。
    /// </summary>
    public sealed class BattleLogText : MonoBehaviour
    {
        // ── 定数 ──────────────────────────────────────────────────────────────────
        private const float EnterOffsetX         = 80f;   // 進入演出の右オフセット（px）
        /// <summary>
        /// With the punch, the entry lasts 0.22 + 0.28 = 0.5 seconds, because the punch is appended
        /// after the slide and does not run alongside it.
        /// </summary>
        private const float EnterDuration        = 0.22f; // スライドイン演出時間（秒）
        private const float PunchScale           = 0.10f; // バウンス強度
        private const float PunchDuration        = 0.28f; // バウンス演出時間（秒）
        /// <summary>
        /// Vibrato and elasticity go unchanged to DOPunchScale, together with PunchScale and
        /// PunchDuration.
        /// </summary>
        private const int   PunchVibrato         = 8;
        private const float PunchElasticity      = 0.65f;
        private const float TextVerticalPadding  = 4f;    // 行高から差し引くpx

        // ── Inspector フィールド ──────────────────────────────────────────────────
        [SerializeField] private Text           _uiText;
        /// <summary>
        /// FindSetting reads this list. When several entries share a type, the first one in the
        /// array wins. A type with no entry keeps the prefab's text color, plays no sound and skips
        /// the punch.
        /// </summary>
        [SerializeField] private TypeSetting[]  _typeSettings;

        // ── プライベートフィールド ─────────────────────────────────────────────────
        private RectTransform  _rectTransform;
        /// <summary>
        /// Kept so PlayEnterAnimation can kill a slide that is still running before it starts
        /// another, and so it can be killed on destroy.
        /// </summary>
        private Sequence       _enterSequence;
        /// <summary>
        /// Only one vertical tween exists at a time. ScrollToY and SetYImmediately kill it first,
        /// so two tweens never write anchoredPosition.y together.
        /// </summary>
        private Tween          _scrollTween;

        // ── 公開プロパティ ─────────────────────────────────────────────────────────
        public RectTransform RectTransform
        {
            get
            {
                // The cast is done once and cached. It throws InvalidCastException if this
                // object's transform is not a RectTransform.
                if (_rectTransform == null)
                {
                    _rectTransform = (RectTransform)transform;
                }

                return _rectTransform;
            }
        }

        // ── 公開メソッド ───────────────────────────────────────────────────────────

        /// <summary>
        /// BattleLogUI が Prefab を Instantiate した直後に呼ぶ。
        /// 行高(Y、最低 55)を RectTransform.sizeDelta.y にセットし、テキストにはそこから
        /// TextVerticalPadding px を引いた高さをセットして、テキスト自動縮小を無効化する。
        /// </summary>
        public void ConfigureTwoLineLayout(float lineHeight)
        {
            // Heights below 55 are raised: 40 becomes 55, and the text then gets 55 - 4 = 51. A
            // height of 80 gives the text 76.
            lineHeight = Mathf.Max(55f, lineHeight);

            var rect = RectTransform;
            var size = rect.sizeDelta;
            size.y = lineHeight;
            rect.sizeDelta = size;

            if (_uiText == null)
            {
                return;
            }

            var textRect = _uiText.rectTransform;
            var textSize = textRect.sizeDelta;
            textSize.y = Mathf.Max(1f, lineHeight - TextVerticalPadding);
            textRect.sizeDelta = textSize;

            // Wrapping, vertical truncation and disabled best fit keep the text inside the fixed
            // height set above, instead of letting the font grow or shrink.
            _uiText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _uiText.verticalOverflow = VerticalWrapMode.Truncate;
            _uiText.resizeTextForBestFit = false;
            _uiText.lineSpacing = 0.9f;
        }

        /// <summary>
        /// テキスト・種類から色・効果音を取得して UI に反映する。
        /// 初期位置を targetPosition の右に EnterOffsetX ずらした位置に置き、
        /// targetPosition.x に戻す DOTween アニメーションを再生する。
        /// BattleLogUI.EnqueueLog から呼ばれる。
        /// </summary>
        public void Initialize(string text, BattleLogType type, Vector2 targetPosition)
        {
            // Without a Text nothing is set, so the line is neither positioned nor animated.
            if (_uiText == null)
            {
                return;
            }

            _uiText.text = text ?? string.Empty;
            _uiText.rectTransform.localScale = Vector3.one;

            var setting = FindSetting(type);

            if (setting != null)
            {
                _uiText.color = setting.Color;

                if (setting.AudioClip != null)
                {
                    // The clip plays at volume 0.2 each time a line of this type is initialized.
                    GameSystem.Instance.Sound.PlaySe(setting.AudioClip, 0.2f);
                }
            }

            // 初期位置を targetPosition 右オフセットに設定してから進入演出を再生する。
            RectTransform.anchoredPosition = new Vector2(
                targetPosition.x + EnterOffsetX,
                targetPosition.y);

            // For example, a target x of 0 first places the line at x 80, and the sequence brings
            // it back to 0. UsePunch counts only when a setting was found.
            PlayEnterAnimation(targetPosition.x, setting != null && setting.UsePunch);
        }

        /// <summary>
        /// 指定した Y 座標までスピード（unity単位/秒）で移動する DOTween を設定する。
        ///
        /// destroyOnComplete = true の場合は移動完了後に自動破棄する。
        /// destroyOnComplete = false の場合は false で渡すことで、移動完了しても Destroy しない。
        ///
        /// 既存の移動 Tween があれば Kill してから新しい Tween を開始する（スピードが変わった 時の切り替え）。
        /// targetY はそのまま渡す（Canvas 原点で停止位置を指定する）。
        /// </summary>
        public void ScrollToY(float targetY, float speed, bool destroyOnComplete = false)
        {
            // Killing with DOTween's default Kill does not fire OnComplete. An earlier scroll
            // therefore neither keeps moving the line nor runs a destroy callback it had.
            _scrollTween?.Kill();

            // Speed is floored at 0.01 units per second, so the duration below never divides by
            // zero or by a negative number.
            var safeSpeed = Mathf.Max(0.01f, speed);
            var distance  = Mathf.Abs(RectTransform.anchoredPosition.y - targetY);

            // When the line is already within 0.001 of the target, Y is snapped and any requested
            // destroy happens at once, without a tween.
            if (distance <= 0.001f)
            {
                RectTransform.anchoredPosition = new Vector2(
                    RectTransform.anchoredPosition.x,
                    targetY);

                if (destroyOnComplete)
                {
                    Destroy(gameObject);
                }

                return;
            }

            // Duration is distance over speed: from y 300 to y 180 at 600 units per second takes
            // 120 / 600 = 0.2 seconds. With OutCubic that speed is only the average: fast at
            // first, slow at the end.
            var duration = distance / safeSpeed;

            _scrollTween = RectTransform
                .DOAnchorPosY(targetY, duration)
                .SetEase(Ease.OutCubic);

            if (destroyOnComplete)
            {
                // The destroy is attached only to this tween, so a later ScrollToY or
                // SetYImmediately that kills it also cancels the destroy.
                _scrollTween.OnComplete(() => Destroy(gameObject));
            }
        }

        /// <summary>
        /// Tween アニメーションせず Y 座標を即時設定する。
        /// 新しいエントリを追加した直後に、全グラフィックの位置を同期するときに使う。
        /// </summary>
        public void SetYImmediately(float targetY)
        {
            // Killing the scroll first stops a running tween from pulling the line back toward its
            // old target on the next frame.
            _scrollTween?.Kill();
            RectTransform.anchoredPosition = new Vector2(
                RectTransform.anchoredPosition.x,
                targetY);
        }

        /// <summary>
        /// DOTween の Kill 処理付き Destroy 呼び出し。
        /// BattleLogUI が古いグラフィックを破棄するときに呼ばれる。
        /// </summary>
        public void DisposeAndDestroy()
        {
            // Tweens are killed before Destroy so none keeps writing to this RectTransform after
            // it is gone.
            _enterSequence?.Kill();
            _scrollTween?.Kill();
            Destroy(gameObject);
        }

        // ── プライベートメソッド ───────────────────────────────────────────────────

        /// <summary>
        /// 進入演出の Sequence を再生する。
        ///
        /// 再生順:
        ///   1. targetX まで EnterDuration でスライドイン（Ease.OutCubic）
        ///   2. usePunch なら scale punch をシーケンス末尾に追加
        ///
        /// 既存の進入 Sequence があれば Kill してから新しい Sequence を開始する。
        /// </summary>
        private void PlayEnterAnimation(float targetX, bool usePunch)
        {
            _enterSequence?.Kill();
            // DOTween auto-plays new sequences by default, so no Play call follows.
            _enterSequence = DOTween.Sequence();

            _enterSequence.Append(
                RectTransform
                    .DOAnchorPosX(targetX, EnterDuration)
                    .SetEase(Ease.OutCubic));

            if (usePunch)
            {
                // Append makes the punch start only once the slide has finished.
                _enterSequence.Append(
                    RectTransform.DOPunchScale(
                        Vector3.one * PunchScale,
                        PunchDuration,
                        PunchVibrato,
                        PunchElasticity));
            }
        }

        private TypeSetting FindSetting(BattleLogType type)
        {
            if (_typeSettings == null)
            {
                return null;
            }

            // Null entries in the array are skipped.
            foreach (var setting in _typeSettings)
            {
                if (setting != null && setting.Type == type)
                {
                    return setting;
                }
            }

            return null;
        }

        /// <summary>
        /// Covers destruction that does not go through DisposeAndDestroy, such as the OnComplete
        /// destroy set by ScrollToY or a scene unload.
        /// </summary>
        private void OnDestroy()
        {
            _enterSequence?.Kill();
            _scrollTween?.Kill();
        }

        // ── ネストクラス（独自の TypeSetting を内包する）─────────────────────────

        /// <summary>
        /// ログの種類ごとの表示設定。Inspector で TypeSetting[] として登録する。
        /// AudioClip が null の場合は音を再生しない。
        /// </summary>
        [Serializable]
        public sealed class TypeSetting
        {
            [SerializeField] private BattleLogType _type;
            /// <summary>
            /// Defaults to white. Without the initializer a Color field would be (0, 0, 0, 0),
            /// fully transparent.
            /// </summary>
            [SerializeField] private Color         _color = Color.white;
            [SerializeField] private AudioClip     _audioClip;
            [SerializeField] private bool          _usePunch;

            public BattleLogType Type      => _type;
            public Color         Color     => _color;
            public AudioClip     AudioClip => _audioClip;
            public bool          UsePunch  => _usePunch;
        }
    }
}
