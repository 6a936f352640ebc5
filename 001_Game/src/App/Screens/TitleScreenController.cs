using Game.App.Navigation;
using SimpleGameFramework;
using UnityEngine;
using UnityEngine.UI;

namespace Game.App.Screens
{
    /// <summary>
    /// Title screen: plays a title call, and a tap anywhere (a screen-wide button) goes to Home.
    /// </summary>
    public sealed class TitleScreenController : UIScreenBase
    {
        [SerializeField] private Button _start;

        public override void OnOpened(object payload)
        {
            AudioClip call = TitleCallLibrary.GetRandom();
            if (call != null && GameSystem.Instance != null)
            {
                GameSystem.Instance.Sound.PlayVoice(call);
            }
            _start.onClick.RemoveAllListeners();
            // Title leaves the stack, so Home is the bottom screen.
            _start.onClick.AddListener(() => Flow.Replace(GameScreenType.Home, null));
        }
    }
}
