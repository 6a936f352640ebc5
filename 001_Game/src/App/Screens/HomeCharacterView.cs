/*
 * Shows the home screen character as swappable body and right-hand sprites, and plays voice clips
 * while animating the mouth. On each accepted tap, HomeCharacterView picks an expression and flips
 * the hand pose. It then asks HomeVoiceLibrary for a clip and runs SpeakTask, which opens the
 * mouth for the clip's length and holds _busy so taps during playback are ignored. The startup
 * voice is guarded by a static flag, so it plays once per run however many views are created.
 * HomeVoiceLibrary and TitleCallLibrary load their clips from Resources folders on first use and
 * keep the arrays for later random picks.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game.App.Screens
{
    /// <summary>
    /// ホーム画面中央のキャラクター表示（画像の差し替え＋ボイス再生）。
    /// 画像 / AudioSource は Inspector から割り当て、ボイスクリップは Resources から読み込む。
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class HomeCharacterView : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Selects which pair of body sprites ApplyBody uses; React picks one at random with
        /// roughly equal odds.
        /// </summary>
        private enum Expression { Smile, Grumpy }

        [Header("表情スプライト(笑顔)")]
        [SerializeField] private Sprite _smileMouthClosed;
        [SerializeField] private Sprite _smileMouthOpen;
        [Header("表情スプライト(ムスッと)")]
        [SerializeField] private Sprite _grumpyMouthClosed;
        [SerializeField] private Sprite _grumpyMouthOpen;
        [Header("右手スプライト(タップで切替=動く)")]
        [SerializeField] private Sprite _rightHandA;
        [SerializeField] private Sprite _rightHandB;
        [Header("描画先 Image")]
        [SerializeField] private Image _bodyImage;
        [SerializeField] private Image _rightHandImage;
        [Header("Audio")]
        [SerializeField] private AudioSource _audioSource;

        private Expression _expression = Expression.Smile;
        /// <summary>
        /// Flips on each accepted tap; false shows _rightHandA and true shows _rightHandB.
        /// </summary>
        private bool _rightHandToggle;
        /// <summary>
        /// True for the whole of SpeakTask; while it is set React returns at once, so a tap cannot
        /// start a second voice over a playing one.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Static, so it is shared by every HomeCharacterView; a view created later does not replay
        /// the startup voice.
        /// </summary>
        private static bool _startupVoicePlayed;
        private void Awake()
        {
            // 起動直後のキャラは笑顔固定
            ApplyBody(mouthOpen: false);
            ApplyRightHand();
        }
        private void Start()
        {
            PlayStartupVoiceOnce();
        }
        private void OnDisable()
        {
            // Deactivation stops SpeakTask, so its end is applied here: mouth closed, taps taken.
            ApplyBody(mouthOpen: false);
            _busy = false;
        }
        /// <summary>
        /// 起動ごとに1回だけ、キャラクターの起動ボイスをランダムで再生する。
        /// </summary>
        public void PlayStartupVoiceOnce()
        {
            if (_startupVoicePlayed) return;
            // The flag is set before the clip is looked up, so if the Startup folder has no clips
            // the voice is not retried later.
            _startupVoicePlayed = true;
            AudioClip clip = HomeVoiceLibrary.GetRandomStartup();
            if (clip != null) StartCoroutine(SpeakTask(clip));
        }
        public void OnPointerClick(PointerEventData eventData)
        {
            React();
        }
        /// <summary>
        /// タップ反応：ボイスランダム再生 / 右手差し替え / 表情ランダム切替。
        /// </summary>
        public void React()
        {
            if (_busy) return;
            // Expression and hand change even when no tap clip exists; in that case no coroutine
            // starts and _busy stays false.
            _expression = Random.value < 0.5f ? Expression.Smile : Expression.Grumpy;
            ApplyBody(mouthOpen: false);   // 再生開始時は口を閉じた表情に
            _rightHandToggle = !_rightHandToggle;
            ApplyRightHand();
            AudioClip clip = HomeVoiceLibrary.GetRandomTap();
            if (clip != null) StartCoroutine(SpeakTask(clip));
        }
        private IEnumerator SpeakTask(AudioClip clip)
        {
            _busy = true;
            if (_audioSource != null) _audioSource.PlayOneShot(clip);
            ApplyBody(mouthOpen: true);    // 再生中は口を開いた表情に
            // Waits the clip's full length in scaled time; the mouth stays open this long even
            // when _audioSource is missing and nothing is heard.
            yield return new WaitForSeconds(clip.length);
            ApplyBody(mouthOpen: false);   // 再生終了で口を閉じた表情に戻す
            _busy = false;
        }
        private void ApplyBody(bool mouthOpen)
        {
            if (_bodyImage == null) return;
            Sprite sprite = _expression == Expression.Smile
                ? (mouthOpen ? _smileMouthOpen : _smileMouthClosed)
                : (mouthOpen ? _grumpyMouthOpen : _grumpyMouthClosed);
            // A missing sprite for the chosen state leaves the previous sprite in place rather
            // than blanking the image.
            if (sprite != null) _bodyImage.sprite = sprite;
        }
        private void ApplyRightHand()
        {
            if (_rightHandImage == null) return;
            Sprite sprite = _rightHandToggle ? _rightHandB : _rightHandA;
            if (sprite != null) _rightHandImage.sprite = sprite;
        }
    }

    /// <summary>
    /// ホーム画面キャラクターのボイス収集用ライブラリ。
    /// フォルダにボイスを入れるだけで、Resourcesの直下フォルダから自動でLoadAll取得できる。
    /// </summary>
    public static class HomeVoiceLibrary
    {
        /// <summary>
        /// Paths are relative to a Resources folder; LoadAll returns the AudioClips found at that
        /// path.
        /// </summary>
        private const string StartupFolder = "HomeVoices/Startup";
        private const string TapFolder = "HomeVoices/Tap";

        private static AudioClip[] _startup;
        private static AudioClip[] _tap;
        /// <summary>
        /// Remembers the last tap clip so GetRandomTap does not return the same one twice in a row.
        /// </summary>
        private static AudioClip _lastTap;

        public static AudioClip[] Startup
        {
            get
            {
                // An empty result is not kept as final: while the folder has no clips, each access
                // calls LoadAll again.
                if (_startup == null || _startup.Length == 0)
                    _startup = Resources.LoadAll<AudioClip>(StartupFolder);
                return _startup;
            }
        }

        public static AudioClip[] Tap
        {
            get
            {
                if (_tap == null || _tap.Length == 0)
                    _tap = Resources.LoadAll<AudioClip>(TapFolder);
                return _tap;
            }
        }

        public static AudioClip GetRandomStartup()
        {
            return Pick(Startup);
        }

        public static AudioClip GetRandomTap()
        {
            AudioClip[] clips = Tap;
            if (clips == null || clips.Length == 0) return null;
            // With one clip the repeat check is skipped, since the loop below could never pick a
            // different clip.
            if (clips.Length == 1) return clips[0];

            AudioClip selected;
            // Redraws until the pick differs from the last one; with 3 clips each draw has a 2 in
            // 3 chance of ending the loop.
            do
            {
                selected = clips[Random.Range(0, clips.Length)];
            } while (selected == _lastTap);

            _lastTap = selected;
            return selected;
        }

        private static AudioClip Pick(AudioClip[] clips)
        {
            if (clips == null || clips.Length == 0) return null;
            return clips[Random.Range(0, clips.Length)];
        }
    }

    /// <summary>
    /// タイトルコール用のボイスライブラリ。
    /// Resources/TitleCallsフォルダにAudioClipを入れるだけで自動取得できる。
    /// </summary>
    public static class TitleCallLibrary
    {
        private const string ResourceFolder = "TitleCalls";
        /// <summary>
        /// Loaded on first use and reloaded while empty, like HomeVoiceLibrary; GetRandom picks
        /// uniformly with no repeat check.
        /// </summary>
        private static AudioClip[] _clips;

        public static AudioClip[] Clips
        {
            get
            {
                if (_clips == null || _clips.Length == 0)
                    _clips = Resources.LoadAll<AudioClip>(ResourceFolder);
                return _clips;
            }
        }

        public static AudioClip GetRandom()
        {
            AudioClip[] clips = Clips;
            if (clips == null || clips.Length == 0) return null;
            return clips[Random.Range(0, clips.Length)];
        }
    }
}
