/*
 * Plays a character's motions as frame-by-frame sprite swaps on a SpriteRenderer. A subclass
 * supplies the path provider, and the loader defaults to ResourcesSpriteMotionLoader. Each
 * motion's clip is loaded once through the provider and loader, then kept in a per-instance cache
 * until the character changes, ClearCache runs or the object is destroyed. Play shows frame 0 at
 * once and starts a coroutine that swaps frames every interval. A version counter, bumped by every
 * Play and Stop, lets stale coroutines and PlayTask waits notice they were superseded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SimpleGameFramework.Sprite_
{
    /// <summary>
    /// モーション列挙型ごとのフォルダとフレーム画像を使ってモーション再生するスプライトプレイヤー基底。
    /// キャラクター側では CreatePathProvider だけを実装すれば、絶対パスを書かなくて済みます。
    /// </summary>
    [DisallowMultipleComponent]
    public abstract class SpriteMotionPlayerBase<TEnum> : MonoBehaviour, ISpriteMotionPlayer<TEnum>
        where TEnum : struct, Enum
    {
        /// <summary>
        /// アニメーションの1フレームの秒数
        /// </summary>
        public const float DefaultFrameInterval = 0.1f;

        /// <summary>
        /// スプライトレンダラー
        /// </summary>
        [Header("Target")]
        [SerializeField] private SpriteRenderer _spriteRenderer;

        /// <summary>
        /// キャラクターのID
        /// </summary>
        [Tooltip("Resources内のキャラクターフォルダ名。コードからInitializeで変更可能。")]
        [SerializeField] private string _characterId;

        /// <summary>
        /// unscaledTimeを使用するか(ポーズ中などにもアニメーションしたい場合はtrue)
        /// </summary>
        [Header("Time")]
        [Tooltip("trueの場合、Time.timeScaleの影響を受けずにアニメーションする。")]
        [SerializeField] private bool _useUnscaledTime;

        /// <summary>
        /// スプライトファイルのパスのプロバイダー
        /// </summary>
        private ISpriteMotionPathProvider<TEnum> _pathProvider;
        /// <summary>
        /// スプライトファイルのローダー
        /// </summary>
        private ISpriteMotionLoader _motionLoader;

        /// <summary>
        /// フレームデータのキャッシュ
        /// </summary>
        private readonly Dictionary<TEnum, SpriteMotionClip> _motionCache = new();

        /// <summary>
        /// 実行中のコルーチン
        /// </summary>
        private Coroutine _playingCoroutine;
        /// <summary>
        /// True only while a coroutine is advancing frames; cleared by Stop, by a non-looping end,
        /// and when Play finds no frames or an inactive object.
        /// </summary>
        private bool _isPlaying;
        private bool _hasCurrentMotion;
        private TEnum _currentMotion;
        /// <summary>
        /// Incremented by every Play and Stop; a coroutine or PlayTask captures the value at start
        /// and quits once it differs, so an old run never overwrites a newer one's frames.
        /// </summary>
        private int _playVersion;

        /// <summary>
        /// 対象のプロバイダーを生成する
        /// </summary>
        /// <returns></returns>
        protected abstract ISpriteMotionPathProvider<TEnum> CreatePathProvider();

        /// <summary>
        /// キャラクターのID
        /// </summary>
        public string CharacterId => this._characterId;

        /// <summary>
        /// 再生中か
        /// </summary>
        public bool IsPlaying => this._isPlaying;

        /// <summary>
        /// モーションをセットしているか
        /// </summary>
        public bool HasCurrentMotion => this._hasCurrentMotion;

        /// <summary>
        /// 現在のモーションタイプ
        /// </summary>
        public TEnum CurrentMotion => this._currentMotion;

        /// <summary>
        /// モーションキャッシュの個数
        /// </summary>
        public int CachedMotionCount => this._motionCache.Count;

        /// <summary>
        /// 対象のスプライトレンダラー
        /// </summary>
        protected SpriteRenderer TargetSpriteRenderer => this._spriteRenderer;

        /// <summary>
        /// Resolves the renderer and creates the path provider and loader up front, so a missing
        /// SpriteRenderer or a null factory result throws here rather than at first Play.
        /// </summary>
        protected virtual void Awake()
        {
            this.ResolveSpriteRenderer();
            this.EnsureServices();
        }

        /// <summary>
        /// Stopping on disable makes IsPlaying false, so any PlayTask waiting on this player ends.
        /// </summary>
        protected virtual void OnDisable()
        {
            this.Stop();
        }

        protected virtual void OnDestroy()
        {
            this.Stop();
            this._motionCache.Clear();
        }

        /// <summary>
        /// characterID を後から変更できるようにしたい場合に使います。
        /// </summary>
        public void Initialize(string characterId)
        {
            // Null, empty or whitespace-only IDs throw ArgumentException.
            if (string.IsNullOrWhiteSpace(characterId))
                throw new ArgumentException("CharacterIdが空です。", nameof(characterId));

            // The same ID (ordinal compare) is a no-op, keeping the cache and the current
            // playback.
            if (string.Equals(this._characterId, characterId, StringComparison.Ordinal))
                return;

            // Cached clips belong to the old character's paths, so they are dropped; playback
            // stops first so no coroutine keeps showing the old character's frames.
            this.Stop();
            this._motionCache.Clear();
            this._characterId = characterId;
        }

        /// <summary>
        /// 対象モーションを再生する。
        /// </summary>
        /// <param name="motion">再生するモーションの列挙子</param>
        /// <param name="frameInterval">1コマの再生速度</param>
        /// <param name="loop">ループするか</param>
        public void Play(TEnum motion, float frameInterval = DefaultFrameInterval, bool loop = true)
        {
            // 時間のvalidチェック
            ValidateFrameInterval(frameInterval);

            // 参照が切れていた場合
            this.ResolveSpriteRenderer();
            // Serviceが無い時の対策
            this.EnsureServices();

            // クリップの取得（未キャッシュなら読み込み）
            var clip = this.GetOrLoadClip(motion);

            // 前のモーションのコルーチンを停止
            this.StopCurrentCoroutine();
            // Bumped before any early return, so even a frameless or inactive Play supersedes a
            // running PlayTask.
            this._playVersion++;
            this._currentMotion = motion;
            this._hasCurrentMotion = true;

            // 無フレームの場合はフレームが無いので再生は止める
            if (!clip.HasFrames)
            {
                // With zero frames the motion still becomes current, but nothing plays and the
                // sprite is left unchanged.
                this._isPlaying = false;
                Debug.LogWarning(
                    $"Spriteモーション画像が見つかりません。 CharacterId={this._characterId}, Motion={motion}, Path={clip.ResourcesPath}",
                    this);
                return;
            }

            // スプライト画像のセット
            this._spriteRenderer.sprite = clip.GetFrame(0);
            // Frame 0 is shown immediately; the coroutine waits one interval before showing frame
            // 1.
            this._isPlaying = true;

            // Coroutineを実行するには有効なGameObjectで実行し続けている必要がある
            if (!this.isActiveAndEnabled)
            {
                // On an inactive object only frame 0 is set and IsPlaying stays false, so a
                // PlayTask returns at once.
                this._isPlaying = false;
                Debug.LogWarning("非アクティブなSpriteMotionPlayerではCoroutineを開始できません。先頭フレームのみ設定しました。", this);
                return;
            }

            // フレーム再生の実行
            var version = this._playVersion;
            this._playingCoroutine = this.StartCoroutine(this.PlayRoutine(clip, frameInterval, loop, version));
        }

        /// <summary>
        /// モーションが終了したら制御を戻すコルーチン。
        /// StartCoroutine(player.PlayTask(MotionType.WalkDown, 0.10f, true));
        /// PlayTask は同じプレイヤーに重ねて実行しないでください。Stopされると終了します。
        /// </summary>
        /// <param name="motion">再生するモーションの列挙子</param>
        /// <param name="frameInterval">1コマの再生速度</param>
        /// <param name="loop">ループするか</param>
        public IEnumerator PlayTask(TEnum motion, float frameInterval = DefaultFrameInterval, bool loop = true)
        {
            // Play runs on the first MoveNext, not when PlayTask is called; the version is read
            // after it, so the wait tracks exactly this run.
            this.Play(motion, frameInterval, loop);
            int version = this._playVersion;
            // Ends when a non-looping motion finishes, when Stop is called, or when any later Play
            // bumps the version; with loop true, only the last two end it.
            while (this._isPlaying && this._playVersion == version)
                yield return null;
        }

        public void Stop()
        {
            this.StopCurrentCoroutine();
            // Bumping the version also ends PlayTask waits even when no coroutine was running.
            this._playVersion++;
            this._isPlaying = false;
        }

        /// <summary>
        /// Also blanks the sprite; throws MissingComponentException if no SpriteRenderer can be
        /// found.
        /// </summary>
        public void StopAndClearSprite()
        {
            this.Stop();
            this.ResolveSpriteRenderer();
            this._spriteRenderer.sprite = null;
        }

        /// <summary>
        /// 移動先FieldやBattle開始前に先読みしたい場合
        /// </summary>
        /// <param name="motion">先読みするモーションの列挙子</param>
        public bool Preload(TEnum motion)
        {
            // Loads and caches the clip without playing it; returns false for a clip with no
            // frames, and that empty clip stays cached.
            this.EnsureServices();
            return this.GetOrLoadClip(motion).HasFrames;
        }

        public bool IsCached(TEnum motion)
        {
            return this._motionCache.ContainsKey(motion);
        }

        /// <summary>
        /// Drops clips only; a running coroutine keeps its own clip reference and carries on.
        /// </summary>
        public void ClearCache()
        {
            this._motionCache.Clear();
        }

        protected SpriteMotionClip GetOrLoadClip(TEnum motion)
        {
            // A cache hit returns the stored clip, even an empty one, so a missing motion is
            // looked up only once until the cache is cleared.
            if (this._motionCache.TryGetValue(motion, out var cachedClip)) return cachedClip;

            string pathResult = this._pathProvider.GetResourcesPath(this._characterId, motion);
            var newClip = this._motionLoader.Load(pathResult);
            // Add rather than the indexer, since the TryGetValue above found the key absent.
            this._motionCache.Add(motion, newClip);
            return newClip;
        }

        /// <summary>
        /// Override to load clips from elsewhere; a null return makes EnsureServices throw.
        /// </summary>
        protected virtual ISpriteMotionLoader CreateMotionLoader()
        {
            return new ResourcesSpriteMotionLoader();
        }

        /// <summary>ループしないモーションの再生が終了した時に呼ばれる。</summary>
        protected virtual void OnMotionCompleted(TEnum motion){
        }

        /// <summary>
        /// Runs until a version mismatch or a non-looping end. Example: 4 frames, interval 0.1,
        /// loop false: frames 1, 2 and 3 appear at 0.1, 0.2 and 0.3 s; at 0.4 s frameIndex reaches
        /// 4 and the routine completes without changing the sprite, so the last frame stays shown.
        /// </summary>
        private IEnumerator PlayRoutine(SpriteMotionClip clip, float frameInterval, bool loop, int version)
        {
            // フレーム1枚=frameInterval秒。Waitは一度だけ作って使い回します。
            int frameIndex = 0;
            object frameWait = CreateFrameWait(frameInterval);

            while (true)
            {
                // 表示中のフレームを待機してから次を表示する
                yield return frameWait;

                // 別のコルーチンが走っていたら終了
                if (this._playVersion != version)
                    yield break;

                frameIndex++;

                // 次のフレームが無い場合(モーションの終了地点にあたる場合)
                if (frameIndex >= clip.FrameCount)
                {
                    // ループフラグが立っていれば、冒頭へ
                    if (loop)
                        frameIndex = 0;
                    // 立っていない場合終了
                    else
                    {
                        // Cleared before the callback, so a Play called from OnMotionCompleted
                        // finds no old coroutine to stop.
                        this._playingCoroutine = null;
                        this._isPlaying = false;
                        // _currentMotion is still the motion this routine played, because any
                        // later Play would have changed the version.
                        this.OnMotionCompleted(this._currentMotion);
                        yield break;
                    }
                }

                // スプライトの変更
                this._spriteRenderer.sprite = clip.GetFrame(frameIndex);
            }
        }   // -- PlayRoutine

        private object CreateFrameWait(float frameInterval)
        {
            // WaitForSecondsRealtime ignores Time.timeScale, so the motion keeps running while the
            // game is paused at timeScale 0.
            return this._useUnscaledTime
                    ? new WaitForSecondsRealtime(frameInterval)
                     : new WaitForSeconds(frameInterval);
        }

        private void StopCurrentCoroutine()
        {
            if (this._playingCoroutine == null) return;
            this.StopCoroutine(this._playingCoroutine);
            this._playingCoroutine = null;
        }

        private void ResolveSpriteRenderer()
        {
            // Keeps an inspector-assigned renderer; otherwise falls back to one on the same
            // GameObject and throws if there is none.
            if (this._spriteRenderer != null)
                return;

            this._spriteRenderer = this.GetComponent<SpriteRenderer>();
            if (this._spriteRenderer == null)
                throw new MissingComponentException(GetType().Name + "にはSpriteRendererが必要です。");
        }

        private void EnsureServices()
        {
            // Each factory runs lazily, once; a null result throws instead of being stored.
            if (this._pathProvider == null)
            {
                this._pathProvider = this.CreatePathProvider();
                if (this._pathProvider == null)
                    throw new InvalidOperationException(GetType().Name + ".CreatePathProvider()がnullを返しました。");
            }

            if (this._motionLoader == null)
            {
                this._motionLoader = this.CreateMotionLoader();
                if (this._motionLoader == null)
                    throw new InvalidOperationException(GetType().Name + ".CreateMotionLoader()がnullを返しました。");
            }
        }

        private static void ValidateFrameInterval(float frameInterval)
        {
            // Zero or negative throws; Play checks this before touching any state, so a bad
            // interval leaves current playback untouched.
            if (frameInterval <= 0f)
                throw new ArgumentOutOfRangeException(nameof(frameInterval), frameInterval,
                                                      "1フレームの待機時間は0より大きい値にしてください。");
        }
    }   // -- SpriteMotionPlayerBase
}
