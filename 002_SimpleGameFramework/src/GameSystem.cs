/*
 * Keeps one persistent set of game subsystem components on a single GameObject and starts them up
 * in two phases. Awake claims the static Instance, keeps the object across scene loads, applies
 * the basic settings and initializes save/load. Start then initializes sound, window size, desktop
 * shortcuts and scene loading, passing in the settings, save system or window controller they
 * receive, and only after that sets IsInitialized. It also wraps save/load calls behind fixed file
 * names and lets other code start coroutines on this object.
 */
using System;
using System.Collections;
using UnityEngine;

namespace SimpleGameFramework
{
    /// <summary>
    /// The very low execution order runs this Awake and Start before scripts on the default order,
    /// so Instance is already set when their Awake runs.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(GameSettings))]
    [RequireComponent(typeof(SaveLoadSystem))]
    [RequireComponent(typeof(SoundSystem))]
    [RequireComponent(typeof(WindowSizeController))]
    [RequireComponent(typeof(DesktopShortcutController))]
    [RequireComponent(typeof(SceneLoadSystem))]
    [RequireComponent(typeof(GameTimeSystem))]
    public sealed class GameSystem : MonoBehaviour
    {
        public static GameSystem Instance { get; private set; }

        [SerializeField] private GameSettings _settings;
        [SerializeField] private SaveLoadSystem _saveLoadSystem;
        [SerializeField] private SoundSystem _soundSystem;
        [SerializeField] private WindowSizeController _windowSizeController;
        [SerializeField] private DesktopShortcutController _desktopShortcutController;
        [SerializeField] private SceneLoadSystem _sceneLoadSystem;
        [SerializeField] private GameTimeSystem _timeSystem;

        public GameSettings Settings => _settings;
        public SaveLoadSystem SaveLoad => _saveLoadSystem;
        public SoundSystem Sound => _soundSystem;
        public WindowSizeController Window => _windowSizeController;
        public SceneLoadSystem SceneLoader => _sceneLoadSystem;
        public GameTimeSystem Time => _timeSystem;

        public bool IsInitialized { get; private set; }

        private void Reset()
        {
            // Reset runs in the editor when the component is added or reset, so the serialized
            // fields get filled without manual wiring.
            RefreshComponentReferences();
        }

        private void Awake()
        {
            // A second copy destroys its whole GameObject, including its subsystem components, and
            // returns before touching Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);

            // This overwrites any serialized references with the components on this object, which
            // RequireComponent keeps present.
            RefreshComponentReferences();

            // 先に基本設定だけ適用。
            _settings.ApplyBasicSettings();

            // Save/load is ready by the end of Awake because Start hands it to the sound and
            // window systems.
            _saveLoadSystem.Initialize(_settings);
        }

        private void Start()
        {
            _soundSystem.Initialize(
                _settings,
                _saveLoadSystem
            );

            _windowSizeController.Initialize(
                _settings,
                _saveLoadSystem
            );

            _desktopShortcutController.Initialize(
                _settings,
                _windowSizeController
            );

            _sceneLoadSystem.Initialize();

            // Other code can poll this flag to know that every Start-phase Initialize call has
            // returned.
            IsInitialized = true;
        }

        private void OnDestroy()
        {
            // The check keeps a destroyed duplicate from clearing the live instance's slot.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public void RefreshComponentReferences()
        {
            _settings = GetComponent<GameSettings>();
            _saveLoadSystem = GetComponent<SaveLoadSystem>();
            _soundSystem = GetComponent<SoundSystem>();
            _windowSizeController = GetComponent<WindowSizeController>();
            _desktopShortcutController = GetComponent<DesktopShortcutController>();
            _sceneLoadSystem = GetComponent<SceneLoadSystem>();
            _timeSystem = GetComponent<GameTimeSystem>();
        }

        // -------------------------------------------------
        // Save helpers
        // -------------------------------------------------

        public bool SaveSystem<T>(T data)
        {
            // System data always goes to the same file name, no matter what type T is.
            return _saveLoadSystem.SaveJson(
                "System.dat",
                data
            );
        }

        public bool TryLoadSystem<T>(out T data)
        {
            return _saveLoadSystem.TryLoadJson(
                "System.dat",
                out data
            );
        }

        public bool SaveSlot<T>(int slotIndex, T data)
        {
            // Slot file names come from GameSavePaths, and slotIndex is passed on without a range
            // check here.
            return _saveLoadSystem.SaveJson(
                GameSavePaths.GetSlotSaveFile(slotIndex),
                data
            );
        }

        public bool TryLoadSlot<T>(int slotIndex, out T data)
        {
            return _saveLoadSystem.TryLoadJson(
                GameSavePaths.GetSlotSaveFile(slotIndex),
                out data
            );
        }

        public bool HasSlot(int slotIndex)
        {
            return _saveLoadSystem.Exists(
                GameSavePaths.GetSlotSaveFile(slotIndex)
            );
        }

        public bool DeleteSlot(int slotIndex)
        {
            return _saveLoadSystem.Delete(
                GameSavePaths.GetSlotSaveFile(slotIndex)
            );
        }

        // -------------------------------------------------
        // Coroutine helper
        // -------------------------------------------------

        /// <summary>
        /// Manager ではない人が安全にコルーチンを始めるための窓口。
        /// 例：GameSystem.Instance.RunCoroutine(MyRoutine());
        /// </summary>
        public Coroutine RunCoroutine(IEnumerator routine)
        {
            // Null fails fast here instead of reaching StartCoroutine. The routine runs on this
            // object, which is kept across scene loads, so it outlives the caller's scene.
            if (routine == null)
            {
                throw new ArgumentNullException(nameof(routine));
            }

            return StartCoroutine(routine);
        }
    }
}
