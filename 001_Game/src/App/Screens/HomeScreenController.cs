/*
 * Sets up the home screen each time it opens: it starts the home background music when the clip
 * loads, and wires each menu button to push its screen onto Flow. The online button is wired the
 * same way, unless DemoBuildRules.CanUseOnlineBattle is false, in which case it shows a blocking
 * overlay built at runtime. It then adds the tutorial home button and asks the home character view
 * to play its startup voice. Buttons are rebound on every open, so their listeners are cleared
 * before new ones are added.
 */
using Game.App;
using Game.App.Content;
using Game.App.Navigation;
using SimpleGameFramework;
using UnityEngine;
using UnityEngine.UI;

namespace Game.App.Screens
{
    public sealed class HomeScreenController : UIScreenBase
    {
        [SerializeField] private Button _stage;
        [SerializeField] private Button _character;
        [SerializeField] private Button _formation;
        [SerializeField] private Button _inventory;
        [SerializeField] private Button _fusion;
        [SerializeField] private Button _encyclopedia;
        [SerializeField] private Button _online;
        [SerializeField] private Button _settings;
        [SerializeField] private HomeCharacterView _homeCharacter;

        public override void OnOpened(object payload)
        {
            // If the clip is missing or GameSystem has no instance, the music is skipped and the
            // screen still opens.
            AudioClip homeBgm = Resources.Load<AudioClip>("GameApp/Placeholder/home_bgm_placeholder");
            if (homeBgm != null && GameSystem.Instance != null)
            {
                GameSystem.Instance.Sound.PlayBgm(homeBgm, true, 1f);
            }
            Bind(_stage, GameScreenType.RouteSelect);
            Bind(_character, GameScreenType.OwnedCharacters);
            Bind(_formation, GameScreenType.Formation);
            Bind(_inventory, GameScreenType.Inventory);
            Bind(_fusion, GameScreenType.Fusion);
            Bind(_encyclopedia, GameScreenType.Encyclopedia);
            // When online play is blocked, _online never goes through Bind, so clicking it shows
            // the overlay instead of navigating.
            if (DemoBuildRules.CanUseOnlineBattle)
            {
                Bind(_online, GameScreenType.OnlineBattle);
            }
            else
            {
                BindBlockedOnlineButton();
            }
            Bind(_settings, GameScreenType.Settings);
            TutorialScreenRuntime.EnsureHomeButton(transform);
            if (_homeCharacter != null) _homeCharacter.PlayStartupVoiceOnce();
        }

        /// <summary>
        /// Clearing listeners first leaves each button with exactly one push handler however many
        /// times the screen reopens; unlike the online path, button is not null-checked here.
        /// </summary>
        private void Bind(Button button, GameScreenType type)
        {
            button.onClick.RemoveAllListeners();
            // type is captured per call, so each lambda pushes its own screen with a null payload.
            button.onClick.AddListener(() => Flow.Push(type, null));
        }

        private void BindBlockedOnlineButton()
        {
            if (_online == null) return;
            _online.onClick.RemoveAllListeners();
            _online.onClick.AddListener(ShowOnlineBlockedMessage);
        }

        private void ShowOnlineBlockedMessage()
        {
            // A previous overlay found by name is destroyed before a new one is built, so repeated
            // clicks do not stack overlays.
            Transform existing = transform.Find("OnlineBlockedMessage");
            if (existing != null) Object.Destroy(existing.gameObject);

            GameObject overlay = new GameObject("OnlineBlockedMessage", typeof(RectTransform), typeof(Image), typeof(Button));
            overlay.transform.SetParent(transform, false);
            RectTransform overlayRect = (RectTransform)overlay.transform;
            // Anchors from 0 to 1 with zero offsets stretch the overlay over the whole screen.
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            // The backdrop is black at 72% opacity, and its Button destroys the overlay with all
            // its children when tapped.
            overlay.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.72f);
            overlay.GetComponent<Button>().onClick.AddListener(() => Object.Destroy(overlay));

            GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(overlay.transform, false);
            RectTransform panelRect = (RectTransform)panel.transform;
            // The panel spans 64% of the width (0.18 to 0.82) and 26% of the height (0.37 to
            // 0.63), centred on screen.
            panelRect.anchorMin = new Vector2(0.18f, 0.37f);
            panelRect.anchorMax = new Vector2(0.82f, 0.63f);
            panelRect.offsetMin = Vector2.zero;
            panelRect.offsetMax = Vector2.zero;
            panel.GetComponent<Image>().color = new Color(0.96f, 0.96f, 0.96f, 1f);

            GameObject messageObject = new GameObject("Message", typeof(RectTransform), typeof(Text));
            messageObject.transform.SetParent(panel.transform, false);
            RectTransform messageRect = (RectTransform)messageObject.transform;
            messageRect.anchorMin = new Vector2(0.05f, 0.12f);
            messageRect.anchorMax = new Vector2(0.95f, 0.88f);
            messageRect.offsetMin = Vector2.zero;
            messageRect.offsetMax = Vector2.zero;
            Text message = messageObject.GetComponent<Text>();
            Text source = _online.GetComponentInChildren<Text>();
            // Reuses the online button's label font when it has one, otherwise Unity's built-in
            // LegacyRuntime font.
            message.font = source != null ? source.font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            message.text = "このバージョンでは行けません";
            message.fontSize = 30;
            // Best fit shrinks the text from size 30 down to no smaller than 18 so it fits the
            // message rect.
            message.resizeTextForBestFit = true;
            message.resizeTextMinSize = 18;
            message.resizeTextMaxSize = 30;
            message.alignment = TextAnchor.MiddleCenter;
            message.color = Color.black;
            // The text ignores raycasts, so taps pass through to the elements beneath it.
            message.raycastTarget = false;

            // Making the overlay the last sibling draws it above the screen's other children.
            overlay.transform.SetAsLastSibling();
        }
    }
}
