using System;
using System.Collections.Generic;
using UnityEngine;

namespace SimpleGameFramework
{
    [DisallowMultipleComponent]
    public sealed class WindowSizeController : MonoBehaviour
    {
        private GameSettings _settings;
        private SaveLoadSystem _saveLoadSystem;
        private WindowSettingsSaveData _saveData;

        public bool IsSupportedPlatform =>
            IsDesktopPlatform();

        public int CurrentPresetIndex =>
            _saveData == null ? 0 : _saveData.PresetIndex;

        public bool IsFullScreen =>
            _saveData != null && _saveData.IsFullScreen;

        public void Initialize(
            GameSettings settings,
            SaveLoadSystem saveLoadSystem)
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

            _saveData = CreateDefaultSaveData();

            if (!IsSupportedPlatform)
            {
                return;
            }

            if (_settings.LoadSavedWindowSettingsAtStartup &&
                _saveLoadSystem.TryLoadJson(
                    "Config/Window.dat",
                    out WindowSettingsSaveData saveData))
            {
                _saveData = saveData ?? CreateDefaultSaveData();
            }

            _saveData.PresetIndex = GetValidPresetIndex(
                _saveData.PresetIndex
            );

            ApplyCurrentSettings(false);
        }

        public void ApplyWindowSizePreset(int presetIndex)
        {
            if (!IsSupportedPlatform)
            {
                return;
            }

            _saveData.PresetIndex = GetValidPresetIndex(presetIndex);
            _saveData.IsFullScreen = false;

            ApplyCurrentSettings(true);
        }

        public void CycleWindowSize()
        {
            if (!IsSupportedPlatform)
            {
                return;
            }

            int nextIndex = CurrentPresetIndex + 1;
            IReadOnlyList<WindowResolutionPreset> presets =
                _settings.WindowResolutionPresets;

            if (nextIndex >= presets.Count ||
                !IsSafeWindowSize(presets[nextIndex]))
            {
                nextIndex = 0;
            }

            ApplyWindowSizePreset(nextIndex);
        }

        public void SetFullScreen(bool isFullScreen)
        {
            if (!IsSupportedPlatform)
            {
                return;
            }

            _saveData.IsFullScreen = isFullScreen;
            ApplyCurrentSettings(true);
        }

        public void ToggleFullScreen()
        {
            SetFullScreen(!IsFullScreen);
        }

        public void SaveSettings()
        {
            if (!IsSupportedPlatform)
            {
                return;
            }

            _saveLoadSystem.SaveJson(
                "Config/Window.dat",
                _saveData
            );
        }

        public Vector2Int GetWindowSize(int presetIndex)
        {
            WindowResolutionPreset preset =
                _settings.WindowResolutionPresets[
                    GetValidPresetIndex(presetIndex)
                ];

            return GetWindowSize(preset);
        }

        private void ApplyCurrentSettings(bool save)
        {
            if (!IsSupportedPlatform)
            {
                return;
            }

            if (_saveData.IsFullScreen)
            {
                Resolution resolution = Screen.currentResolution;

                Screen.SetResolution(
                    resolution.width,
                    resolution.height,
                    FullScreenMode.FullScreenWindow
                );
            }
            else
            {
                Vector2Int size = GetWindowSize(
                    _saveData.PresetIndex
                );

                Screen.SetResolution(
                    size.x,
                    size.y,
                    FullScreenMode.Windowed
                );
            }

            if (save)
            {
                SaveSettings();
            }
        }

        private bool IsSafeWindowSize(WindowResolutionPreset preset)
        {
            Resolution resolution = Screen.currentResolution;
            Vector2Int size = GetWindowSize(preset);

            return size.x < resolution.width &&
                size.y + _settings.WindowTopMargin < resolution.height;
        }

        private Vector2Int GetWindowSize(WindowResolutionPreset preset)
        {
            if (_settings.FlipWindowResolution)
            {
                return new Vector2Int(preset.Height, preset.Width);
            }

            return new Vector2Int(preset.Width, preset.Height);
        }

        private int GetValidPresetIndex(int presetIndex)
        {
            IReadOnlyList<WindowResolutionPreset> presets =
                _settings.WindowResolutionPresets;

            if (presets == null || presets.Count == 0)
            {
                throw new InvalidOperationException(
                    "At least one desktop resolution preset is required."
                );
            }

            return Mathf.Clamp(
                presetIndex,
                0,
                presets.Count - 1
            );
        }

        private WindowSettingsSaveData CreateDefaultSaveData()
        {
            return new WindowSettingsSaveData
            {
                PresetIndex = GetValidPresetIndex(
                    _settings.DefaultWindowPresetIndex
                ),
                IsFullScreen = false
            };
        }

        private static bool IsDesktopPlatform()
        {
#if UNITY_STANDALONE_WIN
            return true;
#elif UNITY_STANDALONE_OSX
            return true;
#elif UNITY_STANDALONE_LINUX
            return true;
#else
            return false;
#endif
        }
    }
}
