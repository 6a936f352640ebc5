/*
 * Plays BGM, voice and BGS on one dedicated AudioSource each, and SE on a pool of AudioSources.
 * All of them are child GameObjects routed to mixer groups. It also keeps a volume and mute flag
 * per category, writes them to exposed AudioMixer parameters in decibels, and stores them through
 * SaveLoadSystem. Initialize must run first: it creates the sources, loads the settings (falling
 * back to defaults), and pushes every volume to the mixer. Every public play, stop, pause and
 * resume wrapper passes through Execute, which sends the request either to a single source or to
 * the SE pool. Calls that read or write volume throw until the settings are loaded, while playback
 * calls made before Initialize do nothing, except that Master throws.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace SimpleGameFramework
{
    /// <summary>
    /// 指定した種別の音を再生・停止・一時停止・再開を行うシステム。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SoundSystem : MonoBehaviour
    {
        [Header("Audio Mixer")]
        [SerializeField] private AudioMixer _audioMixer;
        [SerializeField] private AudioMixerGroup _bgmMixerGroup;
        [SerializeField] private AudioMixerGroup _seMixerGroup;
        [SerializeField] private AudioMixerGroup _voiceMixerGroup;
        [SerializeField] private AudioMixerGroup _bgsMixerGroup;

        [Header("Exposed AudioMixer Volume Parameters")]
        [SerializeField] private string _masterVolumeParameter = "MasterVolume";
        [SerializeField] private string _bgmVolumeParameter = "BGMVolume";
        [SerializeField] private string _seVolumeParameter = "SeVolume";
        [SerializeField] private string _voiceVolumeParameter = "VoiceVolume";
        [SerializeField] private string _bgsVolumeParameter = "BGSVolume";

        [Header("SE")]
        [SerializeField, Range(1, 32)] private int _seSourceCount = 8;

        private GameSettings _settings;
        private SaveLoadSystem _saveLoadSystem;
        /// <summary>
        /// Null until LoadSettings runs. After loading, all five category entries are non-null.
        /// </summary>
        private SoundSettingsSaveData _saveData;

        /// <summary>
        /// Voice and BGS use one source each, like BGM, so a new clip replaces the one already
        /// playing.
        /// </summary>
        private AudioSource _bgmSource;
        private AudioSource _voiceSource;
        private AudioSource _bgsSource;

        /// <summary>
        /// SE用にあらかじめ作成した再生用AudioSource一覧。
        /// </summary>
        private readonly System.Collections.Generic.List<AudioSource> _seSources = new();

        /// <summary>
        /// Round-robin cursor into _seSources, kept in the range 0 to Count-1 by the modulo updates
        /// in FindSeSource.
        /// </summary>
        private int _nextSeSourceIndex;

        /// <summary>
        /// Written whenever a category is muted or its volume is zero.
        /// </summary>
        private const float MutedDecibel = -80f;
        /// <summary>
        /// Lower floor for the linear volume before the logarithm; 20 × log10(0.0001) is -80 dB,
        /// matching MutedDecibel.
        /// </summary>
        private const float MinimumLinearVolume = 0.0001f;

        public void Initialize(GameSettings settings, SaveLoadSystem saveLoadSystem)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            _settings = settings;

            if (saveLoadSystem == null)
            {
                throw new ArgumentNullException(nameof(saveLoadSystem));
            }

            _saveLoadSystem = saveLoadSystem;

            // Order matters here. Sources are created first, and ApplyAllVolumes needs the loaded
            // data with every category filled in.
            SetupAudioSources();
            LoadSettings();
            ApplyAllVolumes();
        }

        /// <summary>
        /// 指定した音を再生・停止。SEには最大1つのclipを渡せる。
        /// </summary>
        public void Execute(
            SoundType soundType,
            SoundPlaybackType playbackType,
            AudioClip clip = null,
            bool loop = false,
            float volumeScale = 1f)
        {
            // The loop argument is not passed to the SE path, because SE never loops.
            switch (soundType)
            {
                case SoundType.Bgm:
                    ExecuteSingleSource(_bgmSource, playbackType, clip, loop, volumeScale);
                    break;

                case SoundType.Se:
                    ExecuteSe(playbackType, clip, volumeScale);
                    break;

                case SoundType.Voice:
                    ExecuteSingleSource(_voiceSource, playbackType, clip, loop, volumeScale);
                    break;

                case SoundType.Bgs:
                    ExecuteSingleSource(_bgsSource, playbackType, clip, loop, volumeScale);
                    break;

                // Reached by Master, which only has a volume and no AudioSource.
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(soundType),
                        soundType,
                        "Master cannot play an AudioClip.");
            }
        }
        public void PlayBgm(AudioClip clip, bool loop = true, float volumeScale = 1f)
        {
            Execute(SoundType.Bgm, SoundPlaybackType.Play, clip, loop, volumeScale);
        }

        public void StopBgm()
        {
            Execute(SoundType.Bgm, SoundPlaybackType.Stop);
        }

        public void PauseBgm()
        {
            Execute(SoundType.Bgm, SoundPlaybackType.Pause);
        }

        public void ResumeBgm()
        {
            Execute(SoundType.Bgm, SoundPlaybackType.Resume);
        }

        /// <summary>
        /// SEは、SE用AudioSourceの1つを使って再生する。
        /// SE用AudioSourceが残っている場合は、新規に作らずそちらを使用する。
        /// 残っているものが無い場合は再生用SE AudioSourceの中から使用して再生する。
        /// </summary>
        public void PlaySe(AudioClip clip, float volumeScale = 1f)
        {
            Execute(SoundType.Se, SoundPlaybackType.Play, clip, false, volumeScale);
        }

        public void StopAllSe()
        {
            Execute(SoundType.Se, SoundPlaybackType.Stop);
        }

        public void PauseAllSe()
        {
            Execute(SoundType.Se, SoundPlaybackType.Pause);
        }

        public void ResumeAllSe()
        {
            Execute(SoundType.Se, SoundPlaybackType.Resume);
        }

        /// <summary>
        /// ボイスは同時再生しない。
        /// 常にVoice AudioSourceを1つ使用し、前のボイスは停止して新規ボイスを再生する。
        /// </summary>
        public void PlayVoice(AudioClip clip, bool loop = false, float volumeScale = 1f)
        {
            Execute(SoundType.Voice, SoundPlaybackType.Play, clip, loop, volumeScale);
        }

        public void StopVoice()
        {
            Execute(SoundType.Voice, SoundPlaybackType.Stop);
        }

        public void PauseVoice()
        {
            Execute(SoundType.Voice, SoundPlaybackType.Pause);
        }

        public void ResumeVoice()
        {
            Execute(SoundType.Voice, SoundPlaybackType.Resume);
        }

        /// <summary>
        /// BGSは同時再生しない。
        /// 常にBGS AudioSourceを1つ使用し、前のBGSは停止して新規BGSを再生する。
        /// </summary>
        public void PlayBgs(AudioClip clip, bool loop = true, float volumeScale = 1f)
        {
            Execute(SoundType.Bgs, SoundPlaybackType.Play, clip, loop, volumeScale);
        }

        public void StopBgs()
        {
            Execute(SoundType.Bgs, SoundPlaybackType.Stop);
        }

        public void PauseBgs()
        {
            Execute(SoundType.Bgs, SoundPlaybackType.Pause);
        }

        public void ResumeBgs()
        {
            Execute(SoundType.Bgs, SoundPlaybackType.Resume);
        }

        public float GetVolume(SoundType soundType)
        {
            return GetVolumeData(soundType).Volume;
        }

        public bool IsMuted(SoundType soundType)
        {
            return GetVolumeData(soundType).IsMuted;
        }

        public void SetVolume(
            SoundType soundType,
            float volume,
            bool save = true)
        {
            // Values are clamped to the range 0 to 1; for example, 1.5 is stored as 1 and -0.2 as
            // 0.
            GetVolumeData(soundType).Volume = Mathf.Clamp01(volume);
            ApplyVolume(soundType);

            if (save)
            {
                SaveSettings();
            }
        }

        public void SetMuted(
            SoundType soundType,
            bool isMuted,
            bool save = true)
        {
            // Muting leaves the stored Volume untouched, so unmuting restores the earlier level.
            GetVolumeData(soundType).IsMuted = isMuted;
            ApplyVolume(soundType);

            if (save)
            {
                SaveSettings();
            }
        }

        public void ToggleMuted(SoundType soundType, bool save = true)
        {
            // Reads the current flag and writes back its opposite, saving by default.
            SetMuted(soundType, !IsMuted(soundType), save);
        }

        /// <summary>
        /// Returns SaveJson's result, and throws InvalidOperationException if Initialize has not
        /// run or the settings have not loaded.
        /// </summary>
        public bool SaveSettings()
        {
            EnsureInitialized();

            return _saveLoadSystem.SaveJson(
                "Config/Sound.dat",
                _saveData
            );
        }

        public void LoadSettings()
        {
            EnsureSaveSystemInitialized();

            // A failed load or a null result falls back to fresh defaults. The per-category fill
            // below still runs for data that was loaded with some categories missing.
            if (!_saveLoadSystem.TryLoadJson(
                    "Config/Sound.dat",
                    out _saveData) ||
                _saveData == null)
            {
                _saveData = new SoundSettingsSaveData();
            }

            EnsureVolumeDataExists();
        }

        private void SetupAudioSources()
        {
            _bgmSource = CreateAudioSource(
                "BGM AudioSource",
                _bgmMixerGroup
            );

            _voiceSource = CreateAudioSource(
                "Voice AudioSource",
                _voiceMixerGroup
            );

            _bgsSource = CreateAudioSource(
                "BGS AudioSource",
                _bgsMixerGroup
            );

            _seSources.Clear();

            // Sources are named with two-digit indices, such as "SE AudioSource 00", "SE
            // AudioSource 01" and so on.
            for (var index = 0;
                 index < Mathf.Max(1, _seSourceCount);
                 index++)
            {
                _seSources.Add(CreateAudioSource(
                    $"SE AudioSource {index:00}",
                    _seMixerGroup
                ));
            }
        }

        private AudioSource CreateAudioSource(
            string objectName,
            AudioMixerGroup mixerGroup)
        {
            var objectInstance = new GameObject(objectName);
            // Parenting with worldPositionStays false puts each source at this object's position,
            // and the sources are destroyed together with it.
            objectInstance.transform.SetParent(transform, false);

            var source = objectInstance.AddComponent<AudioSource>();
            // Turned off so the new source does not start on its own.
            source.playOnAwake = false;
            source.outputAudioMixerGroup = mixerGroup;

            return source;
        }

        private void ExecuteSingleSource(
            AudioSource source,
            SoundPlaybackType playbackType,
            AudioClip clip,
            bool loop,
            float volumeScale)
        {
            if (source == null)
            {
                return;
            }

            switch (playbackType)
            {
                case SoundPlaybackType.Play:
                    // A Play request with no clip is ignored, and whatever was playing keeps
                    // playing.
                    if (clip == null)
                    {
                        return;
                    }

                    source.clip = clip;
                    source.loop = loop;
                    // This is the per-source scale. The category level is applied separately
                    // through the mixer parameter.
                    source.volume = Mathf.Clamp01(volumeScale);
                    source.Play();
                    break;

                case SoundPlaybackType.Pause:
                    source.Pause();
                    break;

                case SoundPlaybackType.Resume:
                    source.UnPause();
                    break;

                case SoundPlaybackType.Stop:
                    source.Stop();
                    // The clip is cleared after stopping, so the source holds no reference to the
                    // old clip.
                    source.clip = null;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(playbackType),
                        playbackType,
                        null);
            }
        }

        private void ExecuteSe(
            SoundPlaybackType playbackType,
            AudioClip clip,
            float volumeScale)
        {
            switch (playbackType)
            {
                case SoundPlaybackType.Play:
                    // With a null clip or an empty pool (before Initialize), the request is
                    // dropped.
                    if (clip == null || _seSources.Count == 0)
                    {
                        return;
                    }

                    var source = FindSeSource();
                    // loop is forced off because a pooled source may have been set up earlier and
                    // is reused for one-shot sounds.
                    source.loop = false;
                    source.clip = clip;
                    source.volume = Mathf.Clamp01(volumeScale);
                    source.Play();
                    break;

                case SoundPlaybackType.Pause:
                    ForEachSeSource((source) => source.Pause());
                    break;

                case SoundPlaybackType.Resume:
                    ForEachSeSource((source) => source.UnPause());
                    break;

                case SoundPlaybackType.Stop:
                    ForEachSeSource((source) =>
                    {
                        source.Stop();
                        source.clip = null;
                    });
                    break;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(playbackType),
                        playbackType,
                        null);
            }
        }

        /// <summary>
        /// 現在Playbackしていないのを優先して使う。
        /// 残SE AudioSourceが見つからない場合は、再生用SE AudioSourceの中から使用して再生する。
        /// </summary>
        private AudioSource FindSeSource()
        {
            for (var count = 0;
                 count < _seSources.Count;
                 count++)
            {
                // Scans every source once, starting at the cursor. With 4 sources and the cursor
                // at 2, it checks 2, 3, 0, 1, and the first idle source wins, with the cursor
                // moving to the slot just after it.
                var index = (_nextSeSourceIndex + count) % _seSources.Count;
                var source = _seSources[index];

                if (!source.isPlaying)
                {
                    _nextSeSourceIndex =
                        (index + 1) % _seSources.Count;

                    return source;
                }
            }

            // Every source is busy, so the one at the cursor is taken over and its current clip is
            // cut off when the caller plays the new one.
            var selectedSource = _seSources[_nextSeSourceIndex];

            _nextSeSourceIndex =
                (_nextSeSourceIndex + 1) % _seSources.Count;

            return selectedSource;
        }

        private void ForEachSeSource(Action<AudioSource> action)
        {
            foreach (var source in _seSources)
            {
                action(source);
            }
        }

        private void ApplyAllVolumes()
        {
            ApplyVolume(SoundType.Master);
            ApplyVolume(SoundType.Bgm);
            ApplyVolume(SoundType.Se);
            ApplyVolume(SoundType.Voice);
            ApplyVolume(SoundType.Bgs);
        }

        private void ApplyVolume(SoundType soundType)
        {
            if (_audioMixer == null)
            {
                return;
            }

            var volumeData = GetVolumeData(soundType);

            // For example, a volume of 1 gives 0 dB and 0.5 gives about -6.02 dB. A volume of
            // 0.00005 is raised to the floor and gives -80 dB.
            var decibel = volumeData.IsMuted || volumeData.Volume <= 0f
                ? MutedDecibel
                : Mathf.Log10(Mathf.Max(
                    volumeData.Volume,
                    MinimumLinearVolume)) * 20f;

            var parameterName = GetMixerParameterName(soundType);

            // SetFloat returns false for a name that is not exposed on the mixer; this only warns
            // and never throws.
            if (!_audioMixer.SetFloat(parameterName, decibel))
            {
                Debug.LogWarning(
                    $"AudioMixer exposed parameter was not found: {parameterName}");
            }
        }

        private string GetMixerParameterName(SoundType soundType)
        {
            switch (soundType)
            {
                case SoundType.Master:
                    return _masterVolumeParameter;

                case SoundType.Bgm:
                    return _bgmVolumeParameter;

                case SoundType.Se:
                    return _seVolumeParameter;

                case SoundType.Voice:
                    return _voiceVolumeParameter;

                case SoundType.Bgs:
                    return _bgsVolumeParameter;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(soundType),
                        soundType,
                        null);
            }
        }

        /// <summary>
        /// Returns the stored object itself, so setters change the saved data directly. Throws
        /// until both Initialize and LoadSettings have completed.
        /// </summary>
        private SoundVolumeSaveData GetVolumeData(SoundType soundType)
        {
            EnsureInitialized();

            switch (soundType)
            {
                case SoundType.Master:
                    return _saveData.Master;

                case SoundType.Bgm:
                    return _saveData.Bgm;

                case SoundType.Se:
                    return _saveData.Se;

                case SoundType.Voice:
                    return _saveData.Voice;

                case SoundType.Bgs:
                    return _saveData.Bgs;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(soundType),
                        soundType,
                        null);
            }
        }

        /// <summary>
        /// Fills each missing category with a new default entry, so GetVolumeData never returns
        /// null for a known type.
        /// </summary>
        private void EnsureVolumeDataExists()
        {
            if (_saveData.Master == null)
            {
                _saveData.Master = new SoundVolumeSaveData();
            }

            if (_saveData.Bgm == null)
            {
                _saveData.Bgm = new SoundVolumeSaveData();
            }

            if (_saveData.Se == null)
            {
                _saveData.Se = new SoundVolumeSaveData();
            }

            if (_saveData.Voice == null)
            {
                _saveData.Voice = new SoundVolumeSaveData();
            }

            if (_saveData.Bgs == null)
            {
                _saveData.Bgs = new SoundVolumeSaveData();
            }
        }

        /// <summary>
        /// This check only needs the save system, which lets LoadSettings run before any data
        /// exists.
        /// </summary>
        private void EnsureSaveSystemInitialized()
        {
            if (_saveLoadSystem == null)
            {
                throw new InvalidOperationException(
                    "SoundSystem is not initialized.");
            }
        }

        /// <summary>
        /// Used by every path that reads _saveData, which is null until LoadSettings runs.
        /// </summary>
        private void EnsureInitialized()
        {
            EnsureSaveSystemInitialized();

            if (_saveData == null)
            {
                throw new InvalidOperationException(
                    "Sound settings are not loaded yet.");
            }
        }
    }
}
