/*
 * Holds inspector settings for frame rate, save location, save encryption, window presets and
 * shortcut keys, and works out two values from them. GetSaveFolderPath places the relative folder
 * under Application.persistentDataPath or uses it as it was entered. Until
 * EnsureEncryptionSettings has run, the encryption properties give only what the inspector holds,
 * which may be empty. That method fills secret, salt and IV together from PlayerPrefs, or makes
 * and stores them, so the same values come back on later runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace SimpleGameFramework
{
    /// <summary>
    /// Settings read by the systems on GameSystem's object: frame rate, save folder, save
    /// encryption, window presets and desktop shortcuts.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GameSettings : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key under which secret, salt and IV are kept together as one string joined
        /// with '|'.
        /// </summary>
        private const string EncryptionPrefsKey = "SimpleGameFramework.Encryption";

        [Header("Basic")]
        [SerializeField] private int _targetFrameRate = 60;

        [Header("Save")]
        [SerializeField] private SaveFolderRoot _saveFolderRoot = SaveFolderRoot.PersistentDataPath;
        [SerializeField] private string _saveFolderPath = "Save";
        [SerializeField] private bool _encryptSaveData = true;
        [Tooltip("空なら初回起動時に生成し、PlayerPrefs に保存して次回以降も使う。")]
        [SerializeField] private string _encryptionSecretBase64;
        [SerializeField] private string _encryptionSaltBase64;
        [SerializeField] private string _encryptionIvBase64;
        [SerializeField] private int _keyDerivationIterations = 10000;

        [Header("Window")]
        [SerializeField] private bool _loadSavedWindowSettingsAtStartup = true;
        [SerializeField] private WindowResolutionPreset[] _windowResolutionPresets =
        {
            new WindowResolutionPreset(960, 540),
            new WindowResolutionPreset(1280, 720),
            new WindowResolutionPreset(1920, 1080),
        };
        /// <summary>
        /// Index into the preset list; 1 picks 1280x720 in the default list.
        /// </summary>
        [SerializeField] private int _defaultWindowPresetIndex = 1;
        [SerializeField] private int _windowTopMargin = 80;
        [Tooltip("縦長の画面にするため、プリセットの幅と高さを入れ替える。")]
        [SerializeField] private bool _flipWindowResolution = true;

        [Header("Shortcuts")]
        [SerializeField] private bool _enableF4Quit = true;
        [SerializeField] private bool _enableF5WindowSizeCycle = true;
        [SerializeField] private bool _enableFullScreenToggleShortcut = true;
        [SerializeField] private KeyCode _fullScreenToggleKey = KeyCode.F11;

        public bool EncryptSaveData => _encryptSaveData;
        public string EncryptionSecretBase64 => _encryptionSecretBase64;
        public string EncryptionSaltBase64 => _encryptionSaltBase64;
        public string EncryptionIvBase64 => _encryptionIvBase64;
        public int KeyDerivationIterations => _keyDerivationIterations;

        public bool LoadSavedWindowSettingsAtStartup => _loadSavedWindowSettingsAtStartup;
        public IReadOnlyList<WindowResolutionPreset> WindowResolutionPresets => _windowResolutionPresets;
        public int DefaultWindowPresetIndex => _defaultWindowPresetIndex;
        public int WindowTopMargin => _windowTopMargin;
        public bool FlipWindowResolution => _flipWindowResolution;

        public bool EnableF4Quit => _enableF4Quit;
        public bool EnableF5WindowSizeCycle => _enableF5WindowSizeCycle;
        public bool EnableFullScreenToggleShortcut => _enableFullScreenToggleShortcut;
        public KeyCode FullScreenToggleKey => _fullScreenToggleKey;

        public void ApplyBasicSettings()
        {
            Application.targetFrameRate = _targetFrameRate;
        }

        public string GetSaveFolderPath()
        {
            // With PersistentDataPath and "Save" the result is persistentDataPath/Save; any other
            // root returns the field unchanged.
            return _saveFolderRoot == SaveFolderRoot.PersistentDataPath
                ? Path.Combine(Application.persistentDataPath, _saveFolderPath)
                : _saveFolderPath;
        }

        /// <summary>
        /// Fills empty secret, salt and IV from the ones kept in PlayerPrefs, or makes new ones and
        /// keeps them there, so saves written at one start can be read at the next.
        /// </summary>
        public void EnsureEncryptionSettings()
        {
            // When all three are set, for example in the inspector, PlayerPrefs is neither read
            // nor written.
            if (!string.IsNullOrEmpty(_encryptionSecretBase64) &&
                !string.IsNullOrEmpty(_encryptionSaltBase64) &&
                !string.IsNullOrEmpty(_encryptionIvBase64))
            {
                return;
            }

            // A missing key gives "", which splits into one element, so the length check below
            // makes new values on the first run.
            string[] kept = PlayerPrefs.GetString(EncryptionPrefsKey, "").Split('|');
            // Any other count, such as a damaged string, is thrown away and overwritten with new
            // values.
            if (kept.Length != 3)
            {
                // 32 random bytes for the secret and 16 each for salt and IV; Base64 text never
                // contains '|', so the join and split give back the same three strings.
                kept = new[] { CreateRandomBase64(32), CreateRandomBase64(16), CreateRandomBase64(16) };
                PlayerPrefs.SetString(EncryptionPrefsKey, string.Join("|", kept));
                // Writes the prefs to disk now rather than leaving it to Unity at quit.
                PlayerPrefs.Save();
            }

            // All three fields are overwritten even when only one was empty, so a secret set in
            // the inspector is replaced if salt or IV is missing.
            _encryptionSecretBase64 = kept[0];
            _encryptionSaltBase64 = kept[1];
            _encryptionIvBase64 = kept[2];
        }

        private static string CreateRandomBase64(int byteCount)
        {
            // RandomNumberGenerator gives cryptographically strong random bytes.
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(byteCount));
        }
    }
}
