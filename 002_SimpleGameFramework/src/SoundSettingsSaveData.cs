/*
 * Serializable sound settings for JSON saving: five channels, each with a mute flag and a volume.
 */
using System;

namespace SimpleGameFramework
{
    [Serializable]
    public sealed class SoundVolumeSaveData
    {
        public bool IsMuted;
        /// <summary>
        /// New channels start unmuted at full volume 1.
        /// </summary>
        public float Volume = 1f;
    }

    [Serializable]
    public sealed class SoundSettingsSaveData
    {
        public SoundVolumeSaveData Master = new SoundVolumeSaveData();
        public SoundVolumeSaveData Bgm = new SoundVolumeSaveData();
        public SoundVolumeSaveData Se = new SoundVolumeSaveData();
        public SoundVolumeSaveData Voice = new SoundVolumeSaveData();
        public SoundVolumeSaveData Bgs = new SoundVolumeSaveData();
    }
}
