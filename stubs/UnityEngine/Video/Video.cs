// Stand-in for Unity's video (not Unity): nothing is decoded or shown; a player prepares in one frame and
// plays for its clip's length in game time, raising its events. A hidden runner steps the players.
using System;
using System.Collections.Generic;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }

    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }

    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public enum VideoTimeUpdateMode { DSPTime, GameTime, UnscaledGameTime }

    /// <summary>Its values come from its Resources placeholder, e.g. {"length": 4.0, "width": 1080, "height": 1920}.</summary>
    public sealed class VideoClip : Object
    {
        public double length;
        public double frameRate = 30.0;
        public uint width, height;
        public ushort audioTrackCount = 1;
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public event EventHandler prepareCompleted, loopPointReached;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        public VideoSource source;
        public VideoClip clip;
        public string url = "";
        public bool playOnAwake = true, isLooping, waitForFirstFrame = true, skipOnDrop = true, sendFrameReadyEvents;
        public VideoRenderMode renderMode;
        public RenderTexture targetTexture;
        public VideoAudioOutputMode audioOutputMode = VideoAudioOutputMode.Direct;
        public VideoTimeUpdateMode timeUpdateMode = VideoTimeUpdateMode.GameTime;
        public ushort controlledAudioTrackCount;
        public float playbackSpeed = 1f;
        [NonSerialized] private double time;
        private readonly Dictionary<ushort, AudioSource> _targets = new Dictionary<ushort, AudioSource>();
        private readonly Dictionary<ushort, float> _volumes = new Dictionary<ushort, float>();
        [NonSerialized] private bool _preparing, _wantPlay, _begun;
        [NonSerialized] private long _lastFrame = -1;

        [field: NonSerialized] public bool isPrepared { get; private set; }

        [field: NonSerialized] public bool isPlaying { get; private set; }

        public bool canSetTimeUpdateMode => true;

        public bool canSetPlaybackSpeed => true;

        public bool canSetDirectAudioVolume => true;

        private double length => source == VideoSource.VideoClip && clip != null ? clip.length : 0.0;

        private long frame => (long)(time * (clip != null ? clip.frameRate : 30.0));

        public ushort audioTrackCount => source == VideoSource.VideoClip && clip != null ? clip.audioTrackCount : (ushort)0;

        public void SetTargetAudioSource(ushort trackIndex, AudioSource audioSource) => _targets[trackIndex] = audioSource;

        public AudioSource GetTargetAudioSource(ushort trackIndex) => _targets.TryGetValue(trackIndex, out var s) ? s : null;

        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }

        public float GetDirectAudioVolume(ushort trackIndex) => _volumes.TryGetValue(trackIndex, out float v) ? v : 1f;

        public void SetDirectAudioVolume(ushort trackIndex, float volume) => _volumes[trackIndex] = volume;

        public void Prepare()
        {
            if (isPrepared || _preparing) return;
            _preparing = true;
            VideoRunner.Add(this);
        }

        public void Play()
        {
            _wantPlay = true;
            if (isPrepared) Begin();
            else Prepare();
        }

        public void Stop()
        {
            isPlaying = _wantPlay = _preparing = isPrepared = false;
            time = 0.0;
            _lastFrame = -1;
        }

        private void Begin()
        {
            isPlaying = true;
            _begun = false;
            _lastFrame = -1;
            VideoRunner.Add(this);
        }

        /// <summary>One frame: finish a prepare, or advance play and raise frameReady and loopPointReached.</summary>
        internal bool Tick()
        {
            if (this == null) return false;
            if (_preparing)
            {
                _preparing = false;
                if (source == VideoSource.VideoClip ? clip == null : string.IsNullOrEmpty(url))
                {
                    errorReceived?.Invoke(this, "No video source.");
                    return false;
                }
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                if (_wantPlay && !isPlaying) Begin();
                return isPlaying;
            }
            if (!isPlaying) return false;
            if (_begun) time += (timeUpdateMode == VideoTimeUpdateMode.GameTime ? Time.deltaTime : Time.unscaledDeltaTime) * playbackSpeed;
            _begun = true;
            if (sendFrameReadyEvents && frame != _lastFrame) frameReady?.Invoke(this, _lastFrame = frame);
            if (time < length) return true;
            loopPointReached?.Invoke(this);
            if (isLooping)
            {
                time = 0.0;
                return isPlaying;
            }
            time = length;
            isPlaying = _wantPlay = false;
            return false;
        }
    }

    internal sealed class VideoRunner : MonoBehaviour
    {
        private static VideoRunner _instance;
        private static readonly List<VideoPlayer> Players = new List<VideoPlayer>();

        internal static void Add(VideoPlayer player)
        {
            if (_instance == null)
            {
                Players.Clear();
                var go = new GameObject("[VideoPlayers]") { hideFlags = HideFlags.HideInHierarchy };
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<VideoRunner>();
            }
            if (!Players.Contains(player)) Players.Add(player);
        }

        private void Update()
        {
            foreach (var p in Players.ToArray())
            {
                if (!p.Tick()) Players.Remove(p);
            }
        }
    }
}
