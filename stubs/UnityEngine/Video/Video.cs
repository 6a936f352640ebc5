// Stand-in for Unity's video (not Unity): nothing is decoded or shown; a player prepares in one frame and
// plays for its clip's length in game time, raising its events. A hidden runner steps the players.
using System;
using System.Collections.Generic;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip }

    public enum VideoRenderMode { RenderTexture }

    public enum VideoAudioOutputMode { AudioSource, Direct }

    public enum VideoTimeUpdateMode { DSPTime, GameTime }

    /// <summary>Its values come from its Resources placeholder, e.g. {"length": 4.0, "width": 1080, "height": 1920}.</summary>
    public sealed class VideoClip : Object
    {
        public double length;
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
        [NonSerialized] private bool _preparing, _prepared, _wantPlay, _playing, _begun;
        [NonSerialized] private long _lastFrame = -1;

        public bool canSetTimeUpdateMode => true;

        public bool canSetPlaybackSpeed => true;

        public bool canSetDirectAudioVolume => true;

        private double length => clip != null ? clip.length : 0.0;

        /// <summary>
        /// Frame numbers count at a fixed 30 per second of play time, whatever the clip; Unity
        /// numbers frames by the clip's own frame rate.
        /// </summary>
        private long frame => (long)(time * 30.0);

        public ushort audioTrackCount => clip != null ? clip.audioTrackCount : (ushort)0;

        public void SetTargetAudioSource(ushort trackIndex, AudioSource audioSource) => _targets[trackIndex] = audioSource;

        public AudioSource GetTargetAudioSource(ushort trackIndex) => _targets.TryGetValue(trackIndex, out var s) ? s : null;

        /// <summary>
        /// This stub's body is empty, so the call has no effect; Unity turns the given audio track
        /// on or off for the next playback.
        /// </summary>
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }

        public float GetDirectAudioVolume(ushort trackIndex) => _volumes.TryGetValue(trackIndex, out float v) ? v : 1f;

        public void SetDirectAudioVolume(ushort trackIndex, float volume) => _volumes[trackIndex] = volume;

        public void Prepare()
        {
            if (_prepared || _preparing) return;
            _preparing = true;
            VideoRunner.Add(this);
        }

        public void Play()
        {
            _wantPlay = true;
            if (_prepared) Begin();
            else Prepare();
        }

        public void Stop()
        {
            _playing = _wantPlay = _preparing = _prepared = false;
            time = 0.0;
            _lastFrame = -1;
        }

        private void Begin()
        {
            _playing = true;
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
                if (clip == null)
                {
                    errorReceived?.Invoke(this, "No video source.");
                    return false;
                }
                _prepared = true;
                prepareCompleted?.Invoke(this);
                if (_wantPlay && !_playing) Begin();
                return _playing;
            }
            if (!_playing) return false;
            // Play time always advances by the game's deltaTime, whatever timeUpdateMode says;
            // Unity can drive it from the audio DSP clock instead.
            if (_begun) time += Time.deltaTime * playbackSpeed;
            _begun = true;
            if (sendFrameReadyEvents && frame != _lastFrame) frameReady?.Invoke(this, _lastFrame = frame);
            if (time < length) return true;
            loopPointReached?.Invoke(this);
            if (isLooping)
            {
                time = 0.0;
                return _playing;
            }
            time = length;
            _playing = _wantPlay = false;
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
