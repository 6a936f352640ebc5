/*
 * Names the playback control to apply: play, pause, resume or stop.
 */
namespace SimpleGameFramework
{
    /// <summary>
    /// 実行する制御の種類
    /// </summary>
    public enum SoundPlaybackType
    {
        Play,
        Pause,
        Resume,
        Stop,
    }
}
