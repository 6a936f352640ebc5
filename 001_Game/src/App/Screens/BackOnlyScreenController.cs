/*
 * Wires the back button, each time the screen opens, to call Flow.Back with null.
 */
using Game.App.Navigation;
using UnityEngine;
using UnityEngine.UI;

namespace Game.App.Screens {

    public class BackOnlyScreenController : UIScreenBase {

        [SerializeField] protected Button _back;

        public override void OnOpened(object payload) {
            // Clearing first stops repeated opens from stacking duplicate back listeners.
            _back.onClick.RemoveAllListeners();
            _back.onClick.AddListener(() => {
                Flow.Back(null);
            });
        }
    }
}
