// Stand-in for Unity's audio (not Unity): nothing is heard; a source plays for its clip's length in game time.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    /// <summary>A clip's length comes from its Resources placeholder, e.g. {"length": 2.5}.</summary>
    public sealed class AudioClip : Object
    {
        public float length;
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop, mute;
        public bool playOnAwake = true;
        public AudioMixerGroup outputAudioMixerGroup;
        [System.NonSerialized] private float _from, _offset, _oneShotEnd = -1f;
        [System.NonSerialized] private bool _playing, _paused;
        [System.NonSerialized] private AudioClip _oneShot;

        private float Length => clip != null ? clip.length : 0f;

        private float Elapsed => _offset + (_playing && !_paused ? Time.unscaledTime - _from : 0f);

        private bool ClipPlaying => _playing && !_paused && (loop || Elapsed < Length);

        public bool isPlaying => ClipPlaying || Time.unscaledTime < _oneShotEnd;

        /// <summary>Stand-in extra for the host: the clip heard, its own or else the last one-shot; null when silent.</summary>
        internal AudioClip Heard => ClipPlaying ? clip : Time.unscaledTime < _oneShotEnd ? _oneShot : null;

        public void Play()
        {
            _playing = true;
            _paused = false;
            _offset = 0f;
            _from = Time.unscaledTime;
        }

        public void Stop()
        {
            _playing = _paused = false;
            _offset = 0f;
            _oneShotEnd = -1f;
        }

        public void Pause()
        {
            if (!_playing || _paused) return;
            _offset = Elapsed;
            _paused = true;
        }

        public void UnPause()
        {
            if (!_paused) return;
            _paused = false;
            _from = Time.unscaledTime;
        }

        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f)
        {
            if (oneShot == null) return;
            _oneShotEnd = Mathf.Max(_oneShotEnd, Time.unscaledTime + oneShot.length);
            _oneShot = oneShot;
        }

        /// <summary>Plays the clip on a temporary object that is destroyed when the clip ends.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    /// <summary>Every parameter counts as exposed and keeps the value last set.</summary>
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        public bool SetFloat(string name, float value)
        {
            _floats[name] = value;
            return true;
        }
    }
}
