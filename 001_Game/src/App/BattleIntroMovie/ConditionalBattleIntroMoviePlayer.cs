/*
 * Plays an optional short video before a battle and then runs the caller's battle-start callback.
 * A rule is chosen either by matching party and enemy character IDs or by looking it up by ID. The
 * static bridge sends requests to the one registered player instance, or starts the battle at once
 * when there is none. The player keeps the callback and active rule, then prepares the clip
 * asynchronously. Video events (prepared, first frame, end, error) and the skip button drive the
 * sequence. The end, error and skip paths all go through FinishPlayback, which hides the UI, can
 * record the rule as watched in PlayerPrefs, clears state and then invokes the stored callback.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using SimpleGameFramework;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Game.App.BattleIntroMovie
{
    /// <summary>
    /// Static entry points for battle-start code. Both methods fall back to invoking startBattle
    /// directly when no player has registered itself in Awake, so the battle still begins without a
    /// video.
    /// </summary>
    public static class BattleStartMovieBridge
    {
        /// <summary>
        /// Selects the rule by ID alone, so the rule's party and enemy conditions are not checked.
        /// Its enabled flag, clip and watched state are still checked by the player.
        /// </summary>
        public static void PlayRuleBeforeBattle(string ruleID, Action startBattle)
        {
            var player = ConditionalBattleIntroMoviePlayer.Instance;

            if (player == null)
            {
                Debug.LogWarning("[BattleStartMovieBridge] ConditionalBattleIntroMoviePlayerが見つからないため、動画を飛ばしてバトルを開始します。");
                startBattle?.Invoke();
                return;
            }

            player.PlayRule(ruleID, startBattle);
        }

        /// <summary>
        /// Lets the player pick the first unwatched rule whose conditions match the given party and
        /// enemy ID lists.
        /// </summary>
        public static void PlayMatchedMovieBeforeBattle(
            IReadOnlyList<string> partyCharacterIDs,
            IReadOnlyList<string> enemyCharacterIDs,
            Action startBattle)
        {
            var player = ConditionalBattleIntroMoviePlayer.Instance;

            if (player == null)
            {
                Debug.LogWarning("[BattleStartMovieBridge] ConditionalBattleIntroMoviePlayerが見つからないため、動画を飛ばしてバトルを開始します。");
                startBattle?.Invoke();
                return;
            }

            player.TryPlayBeforeBattle(partyCharacterIDs, enemyCharacterIDs, startBattle);
        }
    }

    /// <summary>
    /// バトル開始前のショートMP4を、キャラクター編成またはイベント要求ID単位で再生する。
    /// 動画が設定されていないルールは、再生せずにバトルへ進む。
    /// </summary>
    [Serializable]
    public sealed class ConditionalBattleIntroMovieRule
    {
        /// <summary>
        /// Used by FindRule (case-insensitive, first match wins) and as the PlayerPrefs key for the
        /// watched flag, so renaming an ID also forgets whether that rule was watched.
        /// </summary>
        [Tooltip("他のルールと重複しないID。既存の特殊敵分岐から直接呼ぶ場合にも使用します。")]
        public string RuleID = "SpecialEnemyIntro";
        public bool Enabled = true;

        /// <summary>
        /// Applies only to the party list. The enemy list always passes when any one required enemy
        /// is present.
        /// </summary>
        [Header("自動判定に使う条件")]
        [Tooltip("Any＝いずれか1体、All＝全員必要")]
        public CharacterMatchMode PartyMatchMode;

        /// <summary>
        /// Null or whitespace entries are skipped during matching.
        /// </summary>
        [Tooltip("編成に必要なキャラクターID。空なら編成条件を使用しません。")]
        public List<string> RequiredPartyCharacterIDs = new List<string>();

        [Tooltip("出現した敵側に必要なキャラクターID。空なら敵条件を使用しません。")]
        public List<string> RequiredEnemyCharacterIDs = new List<string>();

        [Header("再生内容")]
        public VideoClip MovieClip;

        /// <summary>
        /// The flag is written only when the video ends or is skipped. A playback error leaves it
        /// unset, so the video can play again.
        /// </summary>
        [Tooltip("オンの場合、このルールの動画はセーブデータ端末内で1回だけ再生します。")]
        public bool PlayOnlyOnce;

        /// <summary>
        /// Also checked by Skip, so hiding the button is not the only thing that blocks skipping.
        /// </summary>
        [Tooltip("オンの場合、画面右上にスキップボタンを表示します。")]
        public bool AllowSkip = true;

        /// <summary>
        /// A rule matches only when it is enabled, has a clip, and passes both the party and enemy
        /// checks. Watched state is not considered here; FindMatchedRule checks it separately.
        /// </summary>
        public bool Matches(
            IReadOnlyList<string> partyCharacterIDs,
            IReadOnlyList<string> enemyCharacterIDs)
        {
            if (!Enabled || MovieClip == null)
            {
                return false;
            }

            if (!MatchesParty(partyCharacterIDs))
            {
                return false;
            }

            return MatchesEnemies(enemyCharacterIDs);
        }

        /// <summary>
        /// Example with required [A, B] and party [a, C]: Any mode returns true because IDs are
        /// compared ignoring case, while All mode returns false because B is missing.
        /// </summary>
        private bool MatchesParty(IReadOnlyList<string> partyCharacterIDs)
        {
            if (RequiredPartyCharacterIDs == null || RequiredPartyCharacterIDs.Count == 0)
            {
                return true;
            }

            if (partyCharacterIDs == null || partyCharacterIDs.Count == 0)
            {
                return false;
            }

            // Blank entries are skipped, so a requirement list holding only blank entries passes
            // in All mode.
            if (PartyMatchMode == CharacterMatchMode.All)
            {
                for (var i = 0; i < RequiredPartyCharacterIDs.Count; i++)
                {
                    var required = RequiredPartyCharacterIDs[i];

                    if (string.IsNullOrWhiteSpace(required))
                    {
                        continue;
                    }

                    if (!ContainsID(partyCharacterIDs, required))
                    {
                        return false;
                    }
                }

                return true;
            }

            // Any mode: a requirement list holding only blank entries finds nothing and returns
            // false.
            for (var i = 0; i < RequiredPartyCharacterIDs.Count; i++)
            {
                var required = RequiredPartyCharacterIDs[i];

                if (string.IsNullOrWhiteSpace(required))
                {
                    continue;
                }

                if (ContainsID(partyCharacterIDs, required))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Always uses any-one semantics, whatever PartyMatchMode says. A null or empty enemy list
        /// fails as soon as any requirement is listed.
        /// </summary>
        private bool MatchesEnemies(IReadOnlyList<string> enemyCharacterIDs)
        {
            if (RequiredEnemyCharacterIDs == null || RequiredEnemyCharacterIDs.Count == 0)
            {
                return true;
            }

            if (enemyCharacterIDs == null || enemyCharacterIDs.Count == 0)
            {
                return false;
            }

            for (var i = 0; i < RequiredEnemyCharacterIDs.Count; i++)
            {
                var required = RequiredEnemyCharacterIDs[i];

                if (string.IsNullOrWhiteSpace(required))
                {
                    continue;
                }

                if (ContainsID(enemyCharacterIDs, required))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Linear scan. Callers have already rejected a null or empty source.
        /// </summary>
        private static bool ContainsID(IReadOnlyList<string> source, string target)
        {
            for (var i = 0; i < source.Count; i++)
            {
                // IDs are compared case-insensitively.
                if (string.Equals(source[i], target, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Singleton overlay player. It is idle while IsPlaying is false, busy from PlayRuleInternal
    /// until FinishPlayback, and finishing is true only while FinishPlayback tears down.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ConditionalBattleIntroMoviePlayer : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake; later copies destroy their own GameObject. Cleared in OnDestroy.
        /// </summary>
        public static ConditionalBattleIntroMoviePlayer Instance { get; private set; }
        /// <summary>
        /// Root object name of a title-screen video overlay, which is stopped and destroyed before
        /// this player starts.
        /// </summary>
        private const string TitleIntroOverlayName = "TitleIntroMovieRuntimeOverlay";

        /// <summary>
        /// Order matters: FindMatchedRule returns the first enabled, matching, unwatched rule in
        /// this list.
        /// </summary>
        [Header("条件付きムービールール")]
        [SerializeField]
        private List<ConditionalBattleIntroMovieRule> rules =
            new List<ConditionalBattleIntroMovieRule>();

        [Header("動作")]
        [Tooltip("プレハブ画面切替をまたいでも、この再生管理オブジェクトを残します。")]
        [SerializeField] private bool dontDestroyOnLoad = true;

        /// <summary>
        /// Without overlayRoot or videoPlayer, every request skips straight to the battle.
        /// </summary>
        [Header("再生UI")]
        [SerializeField] private GameObject overlayRoot;
        [SerializeField] private RawImage movieImage;
        [SerializeField] private AspectRatioFitter aspectRatioFitter;
        [SerializeField] private Button skipButton;

        [Header("再生コンポーネント")]
        [SerializeField] private VideoPlayer videoPlayer;
        [SerializeField] private AudioSource audioSource;
        /// <summary>
        /// Shared target for each clip. It is cleared to black before every playback.
        /// </summary>
        [SerializeField] private RenderTexture renderTexture;

        /// <summary>
        /// Battle-start callback held while the video plays. FinishPlayback takes it, nulls the
        /// field and invokes it once.
        /// </summary>
        private Action continuation;
        private ConditionalBattleIntroMovieRule activeRule;
        private Camera fallbackCamera;
        private AudioListener fallbackAudioListener;
        /// <summary>
        /// Guards against a second finish, and makes prepare and frame events that arrive during
        /// teardown do nothing.
        /// </summary>
        private bool finishing;
        /// <summary>
        /// Initialize runs from Awake and again on each play request; this flag keeps the setup and
        /// event subscriptions to a single pass.
        /// </summary>
        private bool initialized;
        public bool IsPlaying { get; private set; }

        /// <summary>
        /// A duplicate returns before Initialize, so it never subscribes to video or button events.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;

            if (dontDestroyOnLoad)
            {
                DontDestroyOnLoad(gameObject);
            }

            Initialize();
        }

        private void Initialize()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;

            var canvas = GetComponent<Canvas>();

            if (canvas != null)
            {
                // 切替先プレハブも独自CanvasとSortingOrderを持つため、
                // ムービー用CanvasにはInspectorの値と独立した最前面レイヤーを確保します。
                canvas.overrideSorting = true;
                // The canvas sorting order is a 16-bit value, so short.MaxValue is the highest
                // layer it can take.
                canvas.sortingOrder = short.MaxValue;
            }

            if (overlayRoot != null)
            {
                overlayRoot.SetActive(false);
            }

            // The image stays hidden until HandleFrameReady sees the first decoded frame, so an
            // empty texture is never shown.
            if (movieImage != null && renderTexture != null)
            {
                movieImage.texture = renderTexture;
                movieImage.gameObject.SetActive(false);
            }

            if (videoPlayer != null)
            {
                // Playback starts only from HandlePrepared after Prepare. With looping off, the
                // clip reaches its end once and raises loopPointReached, which finishes the
                // sequence.
                videoPlayer.playOnAwake = false;
                videoPlayer.isLooping = false;
                videoPlayer.waitForFirstFrame = true;
                videoPlayer.skipOnDrop = false;
                videoPlayer.source = VideoSource.VideoClip;
                videoPlayer.renderMode = VideoRenderMode.RenderTexture;
                videoPlayer.targetTexture = renderTexture;

                // MP4の音声トラックをUnity側AudioSourceへ直接出力する。
                // 別途AudioClipへ分離しない。
                videoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
                // Only the first audio track is controlled and routed to audioSource. Any further
                // tracks in the clip are not played.
                videoPlayer.controlledAudioTrackCount = 1;

                if (audioSource != null)
                {
                    audioSource.playOnAwake = false;
                    audioSource.loop = false;
                    audioSource.mute = false;
                    videoPlayer.SetTargetAudioSource(0, audioSource);
                }

                // DSPTime drives video time from the audio clock. It is set only where the
                // platform allows it.
                if (videoPlayer.canSetTimeUpdateMode)
                {
                    videoPlayer.timeUpdateMode = VideoTimeUpdateMode.DSPTime;
                }

                if (videoPlayer.canSetPlaybackSpeed)
                {
                    videoPlayer.playbackSpeed = 1.0f;
                }

                // Needed for frameReady, which reveals the image on the first frame.
                videoPlayer.sendFrameReadyEvents = true;

                // Subscribed only once because of the initialized flag, and removed again in
                // OnDestroy.
                videoPlayer.prepareCompleted += HandlePrepared;
                videoPlayer.frameReady += HandleFrameReady;
                videoPlayer.loopPointReached += HandleMovieEnded;
                videoPlayer.errorReceived += HandleVideoError;
            }

            if (skipButton != null)
            {
                // Removing before adding keeps Skip from being registered twice.
                skipButton.onClick.RemoveListener(Skip);
                skipButton.onClick.AddListener(Skip);
            }

            // The camera is created now but stays disabled outside playback.
            EnsureFallbackCamera();
            SetFallbackCameraActive(false);
        }

        /// <summary>
        /// 編成と敵のキャラクターIDに一致するルールの動画を再生してからバトルを続ける。
        /// </summary>
        public void TryPlayBeforeBattle(
            IReadOnlyList<string> partyCharacterIDs,
            IReadOnlyList<string> enemyCharacterIDs,
            Action continueBattle)
        {
            // When no rule qualifies, rule is null and PlayRuleInternal runs continueBattle
            // immediately.
            var rule = FindMatchedRule(partyCharacterIDs, enemyCharacterIDs);
            PlayRuleInternal(rule, continueBattle);
        }

        /// <summary>
        /// キャラID判定ではなく、出撃ボタン・章開始イベント・特殊イベントなどの
        /// 任意イベントからも呼び出せる。
        /// </summary>
        public void PlayRule(string ruleID, Action continueBattle)
        {
            // Party and enemy conditions are not checked here; the other gates are checked in
            // PlayRuleInternal.
            var rule = FindRule(ruleID);
            PlayRuleInternal(rule, continueBattle);
        }

        /// <summary>
        /// 指定したRuleIDだけ、再生済み状態を忘れさせる。
        /// </summary>
        public void ResetWatched(string ruleID)
        {
            // An unknown or blank ID does nothing. The key is built from the rule's current
            // RuleID, or from its clip name when the ID is blank.
            var rule = FindRule(ruleID);

            if (rule == null)
            {
                return;
            }

            PlayerPrefs.DeleteKey(BuildWatchedKey(rule));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns false for unknown IDs and for rules without PlayOnlyOnce, even if a flag is
        /// stored.
        /// </summary>
        public bool HasWatched(string ruleID)
        {
            var rule = FindRule(ruleID);
            return rule != null && IsWatched(rule);
        }

        /// <summary>
        /// A once-only rule that was already watched is skipped, so a later rule in the list can
        /// play instead.
        /// </summary>
        private ConditionalBattleIntroMovieRule FindMatchedRule(
            IReadOnlyList<string> partyCharacterIDs,
            IReadOnlyList<string> enemyCharacterIDs)
        {
            if (rules == null)
            {
                return null;
            }

            for (var i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];

                if (rule == null)
                {
                    continue;
                }

                if (!rule.Matches(partyCharacterIDs, enemyCharacterIDs))
                {
                    continue;
                }

                if (IsWatched(rule))
                {
                    continue;
                }

                return rule;
            }

            return null;
        }

        /// <summary>
        /// Case-insensitive. With duplicate IDs, only the first rule is ever found.
        /// </summary>
        private ConditionalBattleIntroMovieRule FindRule(string ruleID)
        {
            if (string.IsNullOrWhiteSpace(ruleID) || rules == null)
            {
                return null;
            }

            for (var i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];

                if (rule == null)
                {
                    continue;
                }

                if (string.Equals(rule.RuleID, ruleID, StringComparison.OrdinalIgnoreCase))
                {
                    return rule;
                }
            }

            return null;
        }

        private void PlayRuleInternal(ConditionalBattleIntroMovieRule rule, Action continueBattle)
        {
            Initialize();

            // A second request during playback gets its callback invoked right away, while the
            // current video keeps playing with its own callback.
            if (IsPlaying)
            {
                Debug.LogWarning("[ConditionalBattleIntroMovie] 動画再生中に新しい再生要求が来たため、新しいバトル開始処理をそのまま実行します。");
                continueBattle?.Invoke();
                return;
            }

            // Any missing prerequisite starts the battle immediately, without changing playback
            // state.
            if (rule == null ||
                !rule.Enabled ||
                rule.MovieClip == null ||
                IsWatched(rule) ||
                videoPlayer == null ||
                overlayRoot == null)
            {
                continueBattle?.Invoke();
                return;
            }

            StopCurrentBgm();
            StopTitleIntroMovieIfActive();

            // State is set before Prepare because HandlePrepared, HandleFrameReady, Skip and
            // FinishPlayback all check IsPlaying.
            activeRule = rule;
            continuation = continueBattle;
            finishing = false;
            IsPlaying = true;

            // The button's visibility and clickability both follow AllowSkip, and FinishPlayback
            // hides it again.
            if (skipButton != null)
            {
                skipButton.gameObject.SetActive(rule.AllowSkip);
                skipButton.interactable = rule.AllowSkip;
            }

            // Example: a 1920x1080 clip gives 1920/1080 ≈ 1.778. Clips reporting zero size keep
            // the previous ratio, and the check prevents division by zero.
            if (aspectRatioFitter != null &&
                rule.MovieClip.width > 0 &&
                rule.MovieClip.height > 0)
            {
                aspectRatioFitter.aspectRatio =
                    (float)rule.MovieClip.width / rule.MovieClip.height;
            }

            // Wipes pixels left over from the previous clip before the texture is reused.
            ClearRenderTexture();

            // FinishPlayback nulled the texture and made the image transparent, so both are
            // restored here. The image stays hidden until the first frame arrives.
            if (movieImage != null)
            {
                movieImage.texture = renderTexture;
                movieImage.color = Color.white;
                movieImage.gameObject.SetActive(false);
            }

            // 以前の再生で停止・非表示にしたカメラを必ず再び有効化してから表示する。
            // prepareCompleted がこの後に発火しても、gameObject が非表示だと再生を開始できないため。
            SetFallbackCameraActive(true);
            // The camera is enabled before the overlay is shown and before Prepare is called.
            overlayRoot.SetActive(true);

            if (audioSource != null)
            {
                audioSource.Stop();

                // 再生対象のAudioSourceのミュートは常に解除しておく。
                // ミュート状態では動画音声が聞こえない。
                audioSource.mute = false;
            }

            // The clip and audio routing are reapplied on every play, because FinishPlayback
            // cleared the clip.
            videoPlayer.Stop();
            videoPlayer.source = VideoSource.VideoClip;
            videoPlayer.clip = rule.MovieClip;
            videoPlayer.targetTexture = renderTexture;

            videoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
            videoPlayer.controlledAudioTrackCount = 1;

            if (audioSource != null)
            {
                videoPlayer.SetTargetAudioSource(0, audioSource);
            }

            // Prepare is asynchronous. Control returns through HandlePrepared, or through
            // HandleVideoError if preparation fails.
            videoPlayer.Prepare();
        }

        /// <summary>
        /// Ignored when playback is no longer active, for example when Skip finished the sequence
        /// before preparation completed.
        /// </summary>
        private void HandlePrepared(VideoPlayer source)
        {
            if (!IsPlaying || finishing)
            {
                return;
            }

            StopCurrentBgm();

            // Without an audio track the video still plays, just silently.
            if (source.audioTrackCount > 0)
            {
                source.EnableAudioTrack(0, true);
                Debug.Log($"[ConditionalBattleIntroMovie] 動画音声をAudioSource出力で再生します。AudioTrackCount={source.audioTrackCount}");
            }
            else
            {
                Debug.LogWarning("[ConditionalBattleIntroMovie] MP4に再生可能な音声トラックがありません。");
            }

            source.Play();
        }

        /// <summary>
        /// Only the first frame changes anything. Later frames find the image already active.
        /// </summary>
        private void HandleFrameReady(VideoPlayer source, long frameIndex)
        {
            if (!IsPlaying || finishing)
            {
                return;
            }

            if (movieImage != null && !movieImage.gameObject.activeSelf)
            {
                movieImage.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Reaching the end of the clip counts as watched.
        /// </summary>
        private void HandleMovieEnded(VideoPlayer source)
        {
            FinishPlayback(markAsWatched: true);
        }

        /// <summary>
        /// On an error the rule is not marked watched, but the stored callback still runs, so the
        /// battle starts.
        /// </summary>
        private void HandleVideoError(VideoPlayer source, string message)
        {
            Debug.LogError($"[ConditionalBattleIntroMovie] 動画再生エラー。バトルを継続します。\n{message}");
            FinishPlayback(markAsWatched: false);
        }

        /// <summary>
        /// Ignored when nothing is playing or the rule disallows skipping. A successful skip counts
        /// as watched.
        /// </summary>
        public void Skip()
        {
            if (!IsPlaying || activeRule == null || !activeRule.AllowSkip)
            {
                return;
            }

            FinishPlayback(markAsWatched: true);
        }

        private void FinishPlayback(bool markAsWatched)
        {
            if (!IsPlaying || finishing)
            {
                return;
            }

            // Set before Stop below so any events raised during teardown are ignored by the
            // guards.
            finishing = true;

            if (videoPlayer != null)
            {
                videoPlayer.Stop();
                videoPlayer.clip = null;
            }

            if (audioSource != null)
            {
                audioSource.Stop();
            }

            if (movieImage != null)
            {
                movieImage.texture = null;
                movieImage.color = Color.clear;
                movieImage.gameObject.SetActive(false);
            }

            if (skipButton != null)
            {
                skipButton.interactable = false;
                skipButton.gameObject.SetActive(false);
            }

            if (overlayRoot != null)
            {
                overlayRoot.SetActive(false);
            }

            SetFallbackCameraActive(false);

            // The written value 1 is exactly what IsWatched compares against.
            if (markAsWatched &&
                activeRule != null &&
                activeRule.PlayOnlyOnce)
            {
                PlayerPrefs.SetInt(BuildWatchedKey(activeRule), 1);
                PlayerPrefs.Save();
            }

            // State is reset before the callback runs, so the callback may start another playback
            // without being rejected by the IsPlaying check.
            var nextAction = continuation;
            continuation = null;
            activeRule = null;
            IsPlaying = false;
            finishing = false;

            nextAction?.Invoke();
        }

        /// <summary>
        /// Exceptions from the sound system are caught and logged, so a BGM failure never blocks
        /// the movie.
        /// </summary>
        private static void StopCurrentBgm()
        {
            try
            {
                if (GameSystem.Instance != null && GameSystem.Instance.Sound != null)
                {
                    // ショートムービー中は動画の音声のみを鳴らすため、
                    // 流れているBGMはフェードではなく即時停止する。
                    GameSystem.Instance.Sound.StopBgm();
                    Debug.Log("[ConditionalBattleIntroMovie] ショートムービー再生中のBGMを停止しました。");
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[ConditionalBattleIntroMovie] BGM停止に失敗しましたが、ムービー再生を続けます。\n{exception.Message}");
            }
        }

        /// <summary>
        /// タイトル画面動画が残っている場合、
        /// 本プレイヤーの再生開始直前に確実に止める。
        /// </summary>
        private void StopTitleIntroMovieIfActive()
        {
            // Includes inactive objects and excludes this player's own VideoPlayer. Only players
            // whose root object carries the title overlay name are stopped, muted and destroyed.
            var videoPlayers = FindObjectsByType<VideoPlayer>(FindObjectsInactive.Include, FindObjectsSortMode.None);

            for (var i = 0; i < videoPlayers.Length; i++)
            {
                var player = videoPlayers[i];

                if (player == null || player == videoPlayer)
                {
                    continue;
                }

                var root = player.transform.root;

                if (root == null ||
                    !string.Equals(root.name, TitleIntroOverlayName, StringComparison.Ordinal))
                {
                    continue;
                }

                player.Stop();

                var audioSources = root.GetComponentsInChildren<AudioSource>(true);

                for (var j = 0; j < audioSources.Length; j++)
                {
                    if (audioSources[j] != null)
                    {
                        audioSources[j].Stop();
                    }
                }

                root.gameObject.SetActive(false);
                Destroy(root.gameObject);
            }

            // GameObject.Find sees only active objects, so roots already deactivated above are not
            // found again. This catches an active object with that name that the VideoPlayer scan
            // did not reach.
            var namedOverlay = GameObject.Find(TitleIntroOverlayName);

            if (namedOverlay != null)
            {
                var allPlayers = namedOverlay.GetComponentsInChildren<VideoPlayer>(true);

                for (var i = 0; i < allPlayers.Length; i++)
                {
                    if (allPlayers[i] != null)
                    {
                        allPlayers[i].Stop();
                    }
                }

                namedOverlay.SetActive(false);
                Destroy(namedOverlay);
            }
        }

        /// <summary>
        /// ムービー再生中だけ、画面を黒でクリアする専用カメラを用意する。
        /// </summary>
        private void EnsureFallbackCamera()
        {
            // Reuses an existing child camera found by name before creating one, so repeated calls
            // never stack extra cameras.
            if (fallbackCamera != null)
            {
                return;
            }

            var cameraObject = transform.Find("BattleIntroMovieFallbackCamera");

            if (cameraObject != null)
            {
                fallbackCamera = cameraObject.GetComponent<Camera>();
            }

            if (fallbackCamera == null)
            {
                var newCameraObject = new GameObject("BattleIntroMovieFallbackCamera");
                newCameraObject.transform.SetParent(transform, false);
                fallbackCamera = newCameraObject.AddComponent<Camera>();
            }

            fallbackAudioListener = fallbackCamera.GetComponent<AudioListener>();

            if (fallbackAudioListener == null)
            {
                fallbackAudioListener = fallbackCamera.gameObject.AddComponent<AudioListener>();
            }

            fallbackCamera.clearFlags = CameraClearFlags.SolidColor;
            fallbackCamera.backgroundColor = Color.black;
            // A culling mask of 0 renders no objects, so the camera only clears the screen to
            // black. Depth -10000 lets any other camera draw on top of it.
            fallbackCamera.cullingMask = 0;
            fallbackCamera.depth = -10000f;
            fallbackCamera.targetDisplay = 0;
            fallbackCamera.allowHDR = false;
            fallbackCamera.allowMSAA = false;
            fallbackCamera.useOcclusionCulling = false;
            fallbackCamera.enabled = false;
            fallbackAudioListener.enabled = false;
        }

        /// <summary>
        /// Called with false at setup and after playback, and with true just before the overlay is
        /// shown.
        /// </summary>
        private void SetFallbackCameraActive(bool active)
        {
            EnsureFallbackCamera();

            if (fallbackCamera != null)
            {
                fallbackCamera.enabled = active;
            }

            if (fallbackAudioListener != null)
            {
                // シーン側の通常AudioListenerがある場合は、専用AudioListenerを有効にしない。
                var hasExternalAudioListener = false;

                if (active)
                {
                    // The private listener is enabled only when no other enabled, active listener
                    // exists, so at most one extra listener is added.
                    var listeners = FindObjectsByType<AudioListener>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

                    for (var i = 0; i < listeners.Length; i++)
                    {
                        var listener = listeners[i];

                        if (listener != null &&
                            listener != fallbackAudioListener &&
                            listener.enabled &&
                            listener.gameObject.activeInHierarchy)
                        {
                            hasExternalAudioListener = true;
                            break;
                        }
                    }
                }

                fallbackAudioListener.enabled = active && !hasExternalAudioListener;
            }
        }

        /// <summary>
        /// Creates the texture if needed, then makes it the active target just long enough to clear
        /// color and depth to black, and restores the previous target.
        /// </summary>
        private void ClearRenderTexture()
        {
            if (renderTexture == null)
            {
                return;
            }

            if (!renderTexture.IsCreated())
            {
                renderTexture.Create();
            }

            var previous = RenderTexture.active;
            RenderTexture.active = renderTexture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = previous;
        }

        /// <summary>
        /// Only PlayOnlyOnce rules can count as watched, however the stored flag is set.
        /// </summary>
        private bool IsWatched(ConditionalBattleIntroMovieRule rule)
        {
            return rule != null &&
                   rule.PlayOnlyOnce &&
                   PlayerPrefs.GetInt(BuildWatchedKey(rule), 0) == 1;
        }

        /// <summary>
        /// The key is the fixed prefix plus the RuleID, the clip name when the ID is blank, or a
        /// placeholder. Rules that resolve to the same ID share one flag.
        /// </summary>
        private static string BuildWatchedKey(ConditionalBattleIntroMovieRule rule)
        {
            var id = !string.IsNullOrWhiteSpace(rule.RuleID)
                ? rule.RuleID
                : rule.MovieClip != null ? rule.MovieClip.name : "Unknown";

            return $"DiceLegion.BattleIntroMovie.Watched.{id}";
        }

        /// <summary>
        /// Instance is cleared only if it points to this object, so destroying a duplicate leaves
        /// the registered player in place.
        /// </summary>
        private void OnDestroy()
        {
            if (fallbackCamera != null)
            {
                fallbackCamera.enabled = false;
            }

            if (videoPlayer != null)
            {
                videoPlayer.prepareCompleted -= HandlePrepared;
                videoPlayer.frameReady -= HandleFrameReady;
                videoPlayer.loopPointReached -= HandleMovieEnded;
                videoPlayer.errorReceived -= HandleVideoError;
            }

            if (skipButton != null)
            {
                skipButton.onClick.RemoveListener(Skip);
            }

            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
