/*
 * Polls desktop keyboard shortcuts every frame once Initialize has supplied the settings and the
 * window controller. F4 quits the application, F5 cycles to the next window size preset, and a
 * configurable key toggles full screen. Each shortcut is gated by its own settings flag. Nothing
 * runs before Initialize, or on platforms that the window controller reports as unsupported.
 */
using System;
using UnityEngine;

namespace SimpleGameFramework
{
    [DisallowMultipleComponent]
    public sealed class DesktopShortcutController : MonoBehaviour
    {
        private readonly UpdateInterval _updateInterval = new UpdateInterval();
        private GameSettings _settings;
        private WindowSizeController _windowSizeController;

        public void Initialize(
            GameSettings settings,
            WindowSizeController windowSizeController)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            _settings = settings;

            if (windowSizeController == null)
            {
                throw new ArgumentNullException(nameof(windowSizeController));
            }

            _windowSizeController = windowSizeController;
        }

        private void Update()
        {
            // A null _settings means Initialize has not run yet, and the short-circuit keeps the
            // window controller from being touched in that state.
            if (_settings == null ||
                !_windowSizeController.IsSupportedPlatform)
            {
                return;
            }

            // The three checks are independent. Pressing several enabled keys in the same frame
            // fires each action, in this order.
            if (_settings.EnableF4Quit &&
                Input.GetKeyDown(KeyCode.F4))
            {
                Application.Quit();
            }

            if (_settings.EnableF5WindowSizeCycle &&
                Input.GetKeyDown(KeyCode.F5))
            {
                _windowSizeController.CycleWindowSize();
            }

            if (_settings.EnableFullScreenToggleShortcut &&
                Input.GetKeyDown(_settings.FullScreenToggleKey))
            {
                _windowSizeController.ToggleFullScreen();
            }
        }
    }
}
