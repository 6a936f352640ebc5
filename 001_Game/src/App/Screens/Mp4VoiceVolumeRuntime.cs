/*
 * Keeps the sound level of every VideoPlayer in a loaded scene following the voice volume setting
 * stored in PlayerPrefs, in built players as in the editor. A single host object is created before
 * the first scene loads and kept across scene changes, and each frame Update reads the setting,
 * using 1 when absent and clamping it to 0..1. The first volume seen for each track is remembered
 * as its base, so the applied level is base × setting and does not shrink further frame after
 * frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;

namespace Game.App.Screens
{
/// <summary>
/// 実行ビルドでもMP4の直接音声出力量をPlayerPrefsの音声音量へ追従させる。
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class Mp4VoiceVolumeRuntime : MonoBehaviour
{
    static Mp4VoiceVolumeRuntime _instance;
    /// <summary>
    /// Bases are keyed by owner instance ID and track and are never removed, so a track's base
    /// stays what it was when first seen.
    /// </summary>
    readonly Dictionary<long, float> _directBaseVolumes = new Dictionary<long, float>();
    readonly Dictionary<long, float> _audioSourceBaseVolumes = new Dictionary<long, float>();

    /// <summary>
    /// Called before the first scene loads; the static check keeps a second host from being made.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Create()
    {
        if (_instance != null) return;
        var gameObject = new GameObject("[Mp4VoiceVolumeRuntime]");
        DontDestroyOnLoad(gameObject);
        _instance = gameObject.AddComponent<Mp4VoiceVolumeRuntime>();
    }

    void Update()
    {
        float voiceVolume = PlayerPrefs.HasKey(SettingsScreenController.DirectVoiceVolumePrefKey)
            ? PlayerPrefs.GetFloat(SettingsScreenController.DirectVoiceVolumePrefKey, 1.0f)
            : 1.0f;
        ApplyToVideoPlayers(Mathf.Clamp01(voiceVolume));
    }

    void ApplyToVideoPlayers(float voiceVolume)
    {
        // FindObjectsOfTypeAll also returns assets and objects outside scenes; requiring a valid
        // scene keeps only players that live in one.
        var players = Resources.FindObjectsOfTypeAll<VideoPlayer>();
        for (int p = 0; p < players.Length; p++)
        {
            var player = players[p];
            if (player == null || !player.gameObject.scene.IsValid()) continue;

            // controlledAudioTrackCount is used when non-zero, else audioTrackCount, and players
            // with neither are skipped.
            ushort requestedCount = player.controlledAudioTrackCount;
            if (requestedCount == 0) requestedCount = player.audioTrackCount;
            if (requestedCount == 0) continue;

            if (player.audioOutputMode == VideoAudioOutputMode.Direct)
            {
                // Players that cannot change direct volume are skipped, and a track that throws is
                // passed over so the remaining tracks are still set.
                if (!player.canSetDirectAudioVolume) continue;
                for (ushort track = 0; track < requestedCount; track++)
                {
                    long key = MakeKey(player.GetInstanceID(), track);
                    try
                    {
                        if (!_directBaseVolumes.TryGetValue(key, out var baseVolume))
                        {
                            baseVolume = player.GetDirectAudioVolume(track);
                            _directBaseVolumes[key] = baseVolume;
                        }
                        player.SetDirectAudioVolume(track, Mathf.Clamp01(baseVolume) * voiceVolume);
                    }
                    catch { }
                }
            }
            else if (player.audioOutputMode == VideoAudioOutputMode.AudioSource)
            {
                for (ushort track = 0; track < requestedCount; track++)
                {
                    AudioSource source = null;
                    try { source = player.GetTargetAudioSource(track); }
                    catch { continue; }
                    if (source == null) continue;

                    // Keyed by the AudioSource's own ID rather than the player's.
                    long key = MakeKey(source.GetInstanceID(), track);
                    if (!_audioSourceBaseVolumes.TryGetValue(key, out var baseVolume))
                    {
                        baseVolume = source.volume;
                        _audioSourceBaseVolumes[key] = baseVolume;
                    }
                    source.volume = Mathf.Clamp01(baseVolume) * voiceVolume;
                }
            }
        }
    }

    /// <summary>
    /// Shifts the ID 16 bits left and XORs in the track, so every ushort track value fills the low
    /// bits without touching the ID: ID 5 with track 2 gives 327682.
    /// </summary>
    static long MakeKey(int instanceId, ushort track) => ((long)instanceId << 16) ^ track;
}
}
