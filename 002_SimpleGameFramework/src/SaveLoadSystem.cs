using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace SimpleGameFramework
{
    [DisallowMultipleComponent]
    public sealed class SaveLoadSystem : MonoBehaviour
    {
        private const string PlayerPrefsSaveRoot = "SimpleGameFramework.Save";
        private static readonly byte[] Header = Encoding.ASCII.GetBytes("SGF1");

        private GameSettings _settings;

        public string SaveFolderPath
        {
            get
            {
                EnsureInitialized();
                return UsesPlayerPrefsStorage ? PlayerPrefsSaveRoot : _settings.GetSaveFolderPath();
            }
        }

        public void Initialize(GameSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            _settings = settings;
            _settings.EnsureEncryptionSettings();

            if (!UsesPlayerPrefsStorage)
            {
                Directory.CreateDirectory(_settings.GetSaveFolderPath());
            }
        }

        public bool SaveJson<T>(string relativeFilePath, T data, bool? encrypt = null)
        {
            EnsureInitialized();

            try
            {
                string json = JsonUtility.ToJson(data, prettyPrint: true);
                byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
                bool shouldEncrypt = encrypt ?? _settings.EncryptSaveData;
                byte[] payload = shouldEncrypt ? Encrypt(jsonBytes) : jsonBytes;
                byte[] fileBytes = BuildFileBytes(payload, shouldEncrypt);

                if (UsesPlayerPrefsStorage)
                {
                    WritePlayerPrefsData(relativeFilePath, fileBytes);
                }
                else
                {
                    string absolutePath = GetAbsolutePath(relativeFilePath);
                    WriteAllBytesAtomic(absolutePath, fileBytes);
                }

                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"Save failed: {relativeFilePath}\n{e}");
                return false;
            }
        }

        public bool TryLoadJson<T>(string relativeFilePath, out T data)
        {
            EnsureInitialized();

            return UsesPlayerPrefsStorage
                ? TryLoadFromPlayerPrefs(relativeFilePath, out data)
                : TryLoadFromFile(relativeFilePath, out data);
        }

        public bool Exists(string relativeFilePath)
        {
            EnsureInitialized();

            return UsesPlayerPrefsStorage
                ? PlayerPrefs.HasKey(GetPlayerPrefsKey(relativeFilePath))
                : File.Exists(GetAbsolutePath(relativeFilePath));
        }

        public bool Delete(string relativeFilePath)
        {
            EnsureInitialized();

            try
            {
                if (UsesPlayerPrefsStorage)
                {
                    return DeletePlayerPrefsData(relativeFilePath);
                }

                string absolutePath = GetAbsolutePath(relativeFilePath);
                bool deleted = DeleteFileIfExists(absolutePath);
                DeleteFileIfExists(absolutePath + ".tmp");
                DeleteFileIfExists(absolutePath + ".bak");
                return deleted;
            }
            catch (Exception e)
            {
                Debug.LogError($"Delete failed: {relativeFilePath}\n{e}");
                return false;
            }
        }

        public string GetFullPath(string relativeFilePath)
        {
            EnsureInitialized();
            return UsesPlayerPrefsStorage
                ? GetPlayerPrefsKey(relativeFilePath)
                : GetAbsolutePath(relativeFilePath);
        }

        private bool TryLoadFromFile<T>(string relativeFilePath, out T data)
        {
            string absolutePath;

            try
            {
                absolutePath = GetAbsolutePath(relativeFilePath);
            }
            catch (Exception e)
            {
                Debug.LogError($"Invalid save path: {relativeFilePath}\n{e}");
                data = default;
                return false;
            }

            if (TryLoadAbsolutePath(absolutePath, out data))
            {
                return true;
            }

            string backupPath = absolutePath + ".bak";
            if (TryLoadAbsolutePath(backupPath, out data))
            {
                Debug.LogWarning($"Loaded backup save file: {relativeFilePath}");
                return true;
            }

            data = default;
            return false;
        }

        private bool TryLoadFromPlayerPrefs<T>(string relativeFilePath, out T data)
        {
            string key;

            try
            {
                key = GetPlayerPrefsKey(relativeFilePath);
            }
            catch (Exception e)
            {
                Debug.LogError($"Invalid save path: {relativeFilePath}\n{e}");
                data = default;
                return false;
            }

            if (TryLoadPlayerPrefsKey(key, out data))
            {
                return true;
            }

            if (TryLoadPlayerPrefsKey(key + ".bak", out data))
            {
                Debug.LogWarning($"Loaded backup PlayerPrefs data: {relativeFilePath}");
                return true;
            }

            if (TryLoadPlayerPrefsKey(key + ".tmp", out data))
            {
                Debug.LogWarning($"Loaded temporary PlayerPrefs data: {relativeFilePath}");
                return true;
            }

            data = default;
            return false;
        }

        private bool TryLoadAbsolutePath<T>(string absolutePath, out T data)
        {
            data = default;

            if (!File.Exists(absolutePath))
            {
                return false;
            }

            try
            {
                byte[] fileBytes = File.ReadAllBytes(absolutePath);
                return TryDeserialize(fileBytes, absolutePath, out data);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Load failed: {absolutePath}\n{e.Message}");
                return false;
            }
        }

        private bool TryLoadPlayerPrefsKey<T>(string key, out T data)
        {
            data = default;

            if (!PlayerPrefs.HasKey(key))
            {
                return false;
            }

            try
            {
                byte[] fileBytes = Convert.FromBase64String(PlayerPrefs.GetString(key));
                return TryDeserialize(fileBytes, key, out data);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"PlayerPrefs load failed: {key}\n{e.Message}");
                return false;
            }
        }

        private bool TryDeserialize<T>(byte[] fileBytes, string sourceName, out T data)
        {
            data = default;

            try
            {
                byte[] payload = ReadPayload(fileBytes);
                string json = Encoding.UTF8.GetString(payload);
                data = JsonUtility.FromJson<T>(json);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Deserialize failed: {sourceName}\n{e.Message}");
                return false;
            }
        }

        private byte[] BuildFileBytes(byte[] payload, bool encrypted)
        {
            var fileBytes = new byte[Header.Length + 1 + payload.Length];
            Buffer.BlockCopy(Header, 0, fileBytes, 0, Header.Length);
            fileBytes[Header.Length] = encrypted ? (byte)1 : (byte)0;
            Buffer.BlockCopy(payload, 0, fileBytes, Header.Length + 1, payload.Length);
            return fileBytes;
        }

        private byte[] ReadPayload(byte[] fileBytes)
        {
            if (HasHeader(fileBytes))
            {
                bool encrypted = fileBytes[Header.Length] == 1;
                int payloadOffset = Header.Length + 1;
                var payload = new byte[fileBytes.Length - payloadOffset];
                Buffer.BlockCopy(fileBytes, payloadOffset, payload, 0, payload.Length);
                return encrypted ? Decrypt(payload) : payload;
            }

            return fileBytes;
        }

        private bool HasHeader(byte[] bytes)
        {
            if (bytes == null || bytes.Length < Header.Length + 1)
            {
                return false;
            }

            for (int i = 0; i < Header.Length; i++)
            {
                if (bytes[i] != Header[i])
                {
                    return false;
                }
            }

            return true;
        }

        private byte[] Encrypt(byte[] plainBytes)
        {
            return SaveEncryptionUtility.Encrypt(
                plainBytes,
                _settings.EncryptionSecretBase64,
                _settings.EncryptionSaltBase64,
                _settings.EncryptionIvBase64,
                _settings.KeyDerivationIterations);
        }

        private byte[] Decrypt(byte[] encryptedBytes)
        {
            return SaveEncryptionUtility.Decrypt(
                encryptedBytes,
                _settings.EncryptionSecretBase64,
                _settings.EncryptionSaltBase64,
                _settings.EncryptionIvBase64,
                _settings.KeyDerivationIterations);
        }

        private string GetAbsolutePath(string relativeFilePath)
        {
            string normalized = NormalizeRelativeFilePath(relativeFilePath);
            string root = Path.GetFullPath(_settings.GetSaveFolderPath());
            string absolutePath = Path.GetFullPath(Path.Combine(root, normalized));
            string rootWithSeparator = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            if (!absolutePath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The save path must stay inside the configured save folder.");
            }

            return absolutePath;
        }

        private string GetPlayerPrefsKey(string relativeFilePath)
        {
            string normalized = NormalizeRelativeFilePath(relativeFilePath);
            return PlayerPrefsSaveRoot + "/" + normalized;
        }

        private static string NormalizeRelativeFilePath(string relativeFilePath)
        {
            if (string.IsNullOrWhiteSpace(relativeFilePath))
            {
                throw new ArgumentException("A save file path is required.", nameof(relativeFilePath));
            }

            if (Path.IsPathRooted(relativeFilePath))
            {
                throw new ArgumentException("Use a path relative to the configured save folder.", nameof(relativeFilePath));
            }

            string[] parts = relativeFilePath
                .Replace('\\', '/')
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 0)
            {
                throw new ArgumentException("A save file path is required.", nameof(relativeFilePath));
            }

            foreach (string part in parts)
            {
                if (part == "." || part == "..")
                {
                    throw new InvalidOperationException("The save path must stay inside the configured save folder.");
                }
            }

            return string.Join("/", parts);
        }

        private static void WriteAllBytesAtomic(string absolutePath, byte[] bytes)
        {
            string directory = Path.GetDirectoryName(absolutePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string tempPath = absolutePath + ".tmp";
            string backupPath = absolutePath + ".bak";

            File.WriteAllBytes(tempPath, bytes);

            if (File.Exists(absolutePath))
            {
                File.Copy(absolutePath, backupPath, overwrite: true);
                File.Delete(absolutePath);
            }

            File.Move(tempPath, absolutePath);
        }

        private static void WritePlayerPrefsData(string relativeFilePath, byte[] bytes)
        {
            string key = GetStaticPlayerPrefsKey(relativeFilePath);
            string tempKey = key + ".tmp";
            string backupKey = key + ".bak";
            string encoded = Convert.ToBase64String(bytes);

            PlayerPrefs.SetString(tempKey, encoded);
            PlayerPrefs.Save();

            if (PlayerPrefs.HasKey(key))
            {
                PlayerPrefs.SetString(backupKey, PlayerPrefs.GetString(key));
            }

            PlayerPrefs.SetString(key, encoded);
            PlayerPrefs.DeleteKey(tempKey);
            PlayerPrefs.Save();
        }

        private static string GetStaticPlayerPrefsKey(string relativeFilePath)
        {
            string normalized = NormalizeRelativeFilePath(relativeFilePath);
            return PlayerPrefsSaveRoot + "/" + normalized;
        }

        private static bool DeleteFileIfExists(string absolutePath)
        {
            if (!File.Exists(absolutePath))
            {
                return false;
            }

            File.Delete(absolutePath);
            return true;
        }

        private static bool DeletePlayerPrefsData(string relativeFilePath)
        {
            string key = GetStaticPlayerPrefsKey(relativeFilePath);
            bool existed = PlayerPrefs.HasKey(key);
            PlayerPrefs.DeleteKey(key);
            PlayerPrefs.DeleteKey(key + ".tmp");
            PlayerPrefs.DeleteKey(key + ".bak");
            PlayerPrefs.Save();
            return existed;
        }

        private void EnsureInitialized()
        {
            if (_settings == null)
            {
                throw new InvalidOperationException("SaveLoadSystem is not initialized. Access it after GameSystem.Awake.");
            }
        }

        private static bool UsesPlayerPrefsStorage
        {
#if UNITY_WEBGL && !UNITY_EDITOR
            get { return true; }
#else
            get { return false; }
#endif
        }
    }
}
