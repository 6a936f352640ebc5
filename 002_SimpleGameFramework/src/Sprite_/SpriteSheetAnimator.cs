/*
 * Animates a SpriteRenderer by cycling through cells cut from a grid-shaped texture. Frames come
 * from SpriteSheetCache, so animators sharing a texture, grid, pixels-per-unit and pivot share one
 * Sprite array. Instead of its own Update, each enabled animator registers with
 * SpriteSheetAnimatorScheduler, which calls Tick with Time.time every frame. Tick advances by
 * however many intervals have passed, and Play picks the start cell and schedules the first switch
 * one interval ahead.
 */
using UnityEngine;

namespace SimpleGameFramework.Sprite_
{
    [DisallowMultipleComponent]
    public sealed class SpriteSheetAnimator : MonoBehaviour
    {
        [Header("Sheet")]
        [SerializeField] private Texture2D _texture;
        [SerializeField, Min(1)] private int _columns = 4, _rows = 4;
        /// <summary>
        /// 0 means use every cell (columns * rows). A value above that count is capped to it.
        /// </summary>
        [SerializeField, Min(0)] private int _frameCount;
        [SerializeField] private Vector2 _pivot = new(0.5f, 0.5f);
        [SerializeField, Min(0.001f)] private float _pixelsPerUnit = 100f;

        [Header("Playback")]
        [Min(0.0001f)] public float SecondsPerFrame = 0.1f;
        public bool IsLoop = true;
        [SerializeField] private bool _playOnAwake = true;
        [SerializeField, Min(0)] private int _startFrame;
        [Tooltip("開始時にランダムなフレームオフセットを与える（集合で動きをずらす）")]
        [SerializeField] private bool _randomizeStart;

        private SpriteRenderer _sr;
        private Sprite[] _frames;
        private int _cur;
        private float _nextSwitchTime;
        private bool _isPlaying;

        public bool IsPlaying => this._isPlaying;

        /// <summary>
        /// Cells in use are _frameCount, or all cells when it is 0, clamped to 1..columns*rows.
        /// Example: a 4x4 sheet with _frameCount 20 gives 16; with 5 it gives 5.
        /// </summary>
        private int EffectiveFrameCount => Mathf.Clamp(this._frameCount <= 0 ? this._columns * this._rows : this._frameCount, 1, Mathf.Max(1, this._columns * this._rows));

        private void Awake()
        {
            this._sr = this.GetComponent<SpriteRenderer>();
            this.RebuildFrames();
            if (this._playOnAwake) this.Play();
        }

        private void OnEnable()
        {
            SpriteSheetAnimatorScheduler.Instance.Register(this);
        }

        private void OnDisable()
        {
            var inst = SpriteSheetAnimatorScheduler.Instance;
            // Checks for null because Instance returns null once the scheduler has been disabled.
            if (inst != null) inst.Unregister(this);
        }

        internal void Tick(float now)
        {
            // Nothing to do when stopped or when the sheet produced no frames, for example with no
            // texture.
            if (!this._isPlaying || this._frames == null || this._frames.Length == 0) return;

            // 重いフレーム／時間スキップで複数フレーム分エンキューされていた場合も取りこぼさない
            if (now >= this._nextSwitchTime)
            {
                // Catches up skipped intervals. Example: SecondsPerFrame 0.1, _nextSwitchTime 1.0,
                // now 1.25: 0.25/0.1 truncates to 2, plus 1 gives 3 steps, so three frames advance
                // and the next switch is at 1.3.
                var steps = Mathf.Max(1, (int)((now - this._nextSwitchTime) / this.SecondsPerFrame) + 1);
                var next = this._cur + steps;

                if (this.IsLoop)
                {
                    // Wraps around. Example: 4 frames, _cur 3, 3 steps gives 6 % 4 = 2. The
                    // schedule moves by whole steps, so timing drift does not build up.
                    next %= this.EffectiveFrameCount;
                    this._nextSwitchTime += steps * this.SecondsPerFrame;
                    if (next != this._cur)
                    {
                        this._cur = next;
                        this._sr.sprite = this._frames[this._cur];
                    }
                }
                else
                {
                    // A non-looping run that would pass the end shows the last cell and stops
                    // instead of wrapping.
                    if (next >= this.EffectiveFrameCount)
                    {
                        this._cur = this.EffectiveFrameCount - 1;
                        this._sr.sprite = this._frames[this._cur];
                        this.Stop();
                    }
                    else
                    {
                        this._cur = next;
                        this._sr.sprite = this._frames[this._cur];
                        this._nextSwitchTime += steps * this.SecondsPerFrame;
                    }
                }
            }
        }

        public void Play()
        {
            // Builds frames lazily when Play runs before any sheet has been prepared.
            if (this._frames == null || this._frames.Length == 0) this.RebuildFrames();

            // ランダム開始フレーム
            var frameCount = this.EffectiveFrameCount;
            // Random.Range with int bounds excludes the max, giving 0..frameCount-1; this offsets
            // otherwise identical animators.
            if (this._randomizeStart) this._cur = Random.Range(0, frameCount);
            else this._cur = Mathf.Clamp(this._startFrame, 0, frameCount - 1);

            this._isPlaying = true;
            // Uses Time.time, the same clock the scheduler passes to Tick, so the first switch
            // comes one interval after Play.
            this._nextSwitchTime = Time.time + this.SecondsPerFrame;
            if (this._sr != null && this._frames != null && this._frames.Length > 0)
                this._sr.sprite = this._frames[this._cur];
        }

        public void Stop()
        {
            // Only pauses: the current cell stays shown, and a later Play restarts from the start
            // frame.
            this._isPlaying = false;
        }

        /// <summary>実行時にシートを差し替え</summary>
        public void SetSheet(Texture2D texture, int columns, int rows, float secondsPerFrame = -1f, int frameCount = 0)
        {
            this._texture = texture;
            this._columns = Mathf.Max(1, columns);
            this._rows = Mathf.Max(1, rows);
            this._frameCount = Mathf.Max(0, frameCount);
            // A non-positive secondsPerFrame, such as the default -1, keeps the current interval.
            if (secondsPerFrame > 0f) this.SecondsPerFrame = secondsPerFrame;
            this.RebuildFrames();
            if (this._frames != null && this._frames.Length > 0 && this._sr != null)
            {
                // Clamping keeps the current cell valid if the new sheet has fewer frames.
                this._cur = Mathf.Clamp(this._cur, 0, this.EffectiveFrameCount - 1);
                this._sr.sprite = this._frames[this._cur];
            }
        }

        private void RebuildFrames()
        {
            this._frames = SpriteSheetCache.GetOrCreate(this._texture, this._columns, this._rows, this._pixelsPerUnit, this._pivot);
        }
    }
}
