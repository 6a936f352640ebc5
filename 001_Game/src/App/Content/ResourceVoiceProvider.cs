/*
 * Finds and plays character voice clips. ResourceVoiceProvider maps a character ID and voice kind
 * to Resources paths, tries several file names in order and caches the result, including a miss.
 * CharacterVoicePlayer asks the provider for a clip and plays it on one shared AudioSource. It
 * creates that source on first use and keeps it across scene loads, so a new voice cuts off the
 * previous one.
 */
using System.Collections.Generic;
using Game.Character;
using UnityEngine;

namespace Game.App.Content
{
    /// <summary>
    /// Scene ownership: none.
    /// Loads optional voice clips by fixed filename convention.
    /// Missing clips intentionally return null.
    /// </summary>
    public static class ResourceVoiceProvider
    {
        public enum VoiceKind
        {
            Menu,
            Attack,
            Special
        }

        /// <summary>
        /// Keyed by "characterID/Kind". Null results are stored too, so a missing voice is searched
        /// for only once until ClearCache empties the table.
        /// </summary>
        static readonly Dictionary<string, AudioClip> _cache = new Dictionary<string, AudioClip>();

        public static AudioClip Get(string characterID, VoiceKind kind)
        {
            if (string.IsNullOrWhiteSpace(characterID)) return null;
            // The enum name forms the key, e.g. "Mao/Attack". The ID is not trimmed, so " Mao" and
            // "Mao" are cached and loaded separately.
            string key = characterID + "/" + kind;
            if (_cache.TryGetValue(key, out var cached)) return cached;

            AudioClip clip = null;
            // Names are tried in array order and the first clip found wins; for Attack,
            // "Characters/Mao/attack" is tried before "Characters/Mao/Attack".
            foreach (string fileName in FileNames(kind))
            {
                clip = Resources.Load<AudioClip>("Characters/" + characterID + "/" + fileName);
                if (clip != null) break;
            }
            _cache[key] = clip;
            return clip;
        }

        static string[] FileNames(VoiceKind kind)
        {
            switch (kind)
            {
                case VoiceKind.Menu:
                    return new[] { "menu", "mane", "menuvoice" };
                case VoiceKind.Attack:
                    return new[] { "attack", "Attack", "attackvoice" };
                case VoiceKind.Special:
                    return new[] { "special", "Special", "specialvoice" };
                default:
                    // An unlisted kind gives no candidates, so Get caches and returns null.
                    return new string[0];
            }
        }

        public static void ClearCache()
        {
            _cache.Clear();
        }
    }

    /// <summary>
    /// Scene ownership: none.
    /// Persistent voice playback service.
    /// </summary>
    public static class CharacterVoicePlayer
    {
        public const float DefaultVolume = 0.6f;
        static AudioSource _source;

        static AudioSource Source
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed source as null, so a new
                // persistent object is created after the old one is destroyed.
                if (_source == null)
                {
                    var go = new GameObject("[CharacterVoice]");
                    Object.DontDestroyOnLoad(go);
                    _source = go.AddComponent<AudioSource>();
                    _source.playOnAwake = false;
                    _source.loop = false;
                }
                return _source;
            }
        }

        /// <summary>
        /// Reads the field rather than Source, so checking never creates the object.
        /// </summary>
        public static bool IsPlaying => _source != null && _source.isPlaying;

        public static void Play(string characterID, ResourceVoiceProvider.VoiceKind kind, float volume = DefaultVolume)
        {
            PlayClip(ResourceVoiceProvider.Get(characterID, kind), volume);
        }

        public static void PlaySpecialOrAttack(string characterID, float volume = DefaultVolume)
        {
            var clip = ResourceVoiceProvider.Get(characterID, ResourceVoiceProvider.VoiceKind.Special);
            // Falls back to the attack voice only when no special clip is found; both lookups go
            // through the cache.
            if (clip == null) clip = ResourceVoiceProvider.Get(characterID, ResourceVoiceProvider.VoiceKind.Attack);
            PlayClip(clip, volume);
        }

        public static void Stop()
        {
            if (_source == null) return;
            _source.Stop();
            _source.clip = null;
        }

        static void PlayClip(AudioClip clip, float volume)
        {
            // Returning before Source is read means a missing clip creates no object and leaves
            // any current clip playing.
            if (clip == null) return;
            var source = Source;
            source.Stop();
            source.clip = clip;
            // Both the requested volume and the Voice setting are clamped to 0–1 and multiplied.
            // The default 0.6 with a Voice setting of 0.5 plays at 0.3, and a request of 1.5
            // counts as 1.
            source.volume = Mathf.Clamp01(volume) * Mathf.Clamp01(SimpleGameFramework.GameSystem.Instance.Sound.GetVolume(SimpleGameFramework.SoundType.Voice));
            source.Play();
        }
    }
}
