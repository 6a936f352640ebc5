/*
 * Plays a click sound for UI buttons outside battle. After the first scene loads, a single host
 * object is created and kept across scene loads. Every half second of unscaled time it scans all
 * loaded Buttons and gives each one a ButtonClickSoundBinding. Each binding forwards that button's
 * clicks to Play. Play stays silent when the clip failed to load, the button is not interactable,
 * or a BattleSceneController exists. Otherwise it plays through the GameSystem sound service, or
 * as a one-shot at the world origin when that service is absent.
 */
using Game.Battle;
using SimpleGameFramework;
using UnityEngine;
using UnityEngine.UI;

namespace Game.App.Screens
{
    [DefaultExecutionOrder(10001)]
    public sealed class NonBattleButtonClickSoundRuntime : MonoBehaviour
    {
        private const string ClickClipResourcePath = "GameApp/Audio/決定ボタンを押す2";
        /// <summary>
        /// Guards Create so a repeated call does not spawn a second persistent host.
        /// </summary>
        private static NonBattleButtonClickSoundRuntime _instance;
        private AudioClip _clickClip;
        /// <summary>
        /// Starts at zero, so the first Update scans immediately.
        /// </summary>
        private float _nextBindTime;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            if (_instance != null)
            {
                return;
            }

            GameObject host = new GameObject("[NonBattleButtonClickSoundRuntime]");
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<NonBattleButtonClickSoundRuntime>();
        }

        private void Awake()
        {
            _clickClip = Resources.Load<AudioClip>(ClickClipResourcePath);
        }

        private void Update()
        {
            if (Time.unscaledTime < _nextBindTime)
            {
                return;
            }

            // Unscaled time keeps scanning while timeScale is 0; e.g. a scan at 3.2s schedules the
            // next for 3.7s.
            _nextBindTime = Time.unscaledTime + 0.5f;
            BindButtons();
        }

        private void BindButtons()
        {
            // Also returns inactive objects and prefab or asset instances; the scene validity
            // check below drops anything not in a loaded scene.
            Button[] buttons = Resources.FindObjectsOfTypeAll<Button>();
            for (int i = 0; i < buttons.Length; i++)
            {
                Button button = buttons[i];
                if (button == null || !button.gameObject.scene.IsValid())
                {
                    continue;
                }

                ButtonClickSoundBinding binding = button.GetComponent<ButtonClickSoundBinding>();
                if (binding == null)
                {
                    binding = button.gameObject.AddComponent<ButtonClickSoundBinding>();
                }

                // Runs on every scan for every button, including ones bound before, so Bind must
                // tolerate repeats.
                binding.Bind(button, this);
            }
        }

        public void Play(Button button)
        {
            // The battle check runs on each click, so battle buttons stay silent even though they
            // are bound too.
            if (_clickClip == null || button == null || !button.interactable || Object.FindFirstObjectByType<BattleSceneController>() != null)
            {
                return;
            }

            if (GameSystem.Instance != null && GameSystem.Instance.Sound != null)
            {
                GameSystem.Instance.Sound.PlaySe(_clickClip, 1f);
                return;
            }

            AudioSource.PlayClipAtPoint(_clickClip, Vector3.zero);
        }
    }

    [DisallowMultipleComponent]
    public sealed class ButtonClickSoundBinding : MonoBehaviour
    {
        private Button _button;
        private NonBattleButtonClickSoundRuntime _runtime;

        public void Bind(Button button, NonBattleButtonClickSoundRuntime runtime)
        {
            _button = button;
            _runtime = runtime;
            // Removing first keeps exactly one listener despite the half-second rebinding.
            _button.onClick.RemoveListener(HandleClick);
            _button.onClick.AddListener(HandleClick);
        }

        private void HandleClick()
        {
            _runtime?.Play(_button);
        }

        private void OnDestroy()
        {
            _button?.onClick.RemoveListener(HandleClick);
        }
    }
}
