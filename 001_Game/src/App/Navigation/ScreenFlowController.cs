using System.Collections.Generic;
using UnityEngine;

namespace Game.App.Navigation
{
    /// <summary>
    /// Keeps the stack of open screens. Each screen's view is loaded from Resources/Screens/&lt;Type&gt;
    /// and spawned under the canvas, or at the scene root for the Scene layer.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ScreenFlowController : MonoBehaviour
    {
        private const string ViewFolder = "Screens/";

        [SerializeField] private Transform _canvasRoot;
        private readonly List<UIScreenBase> _stack = new List<UIScreenBase>();
        private GameRuntimeContext _context;

        public void Initialize(GameRuntimeContext context, Transform canvasRoot)
        {
            _context = context;
            _canvasRoot = canvasRoot;
        }

        public static ScreenSpawnLayer GetSpawnLayer(GameScreenType type)
        {
            return type == GameScreenType.Battle ? ScreenSpawnLayer.Scene : ScreenSpawnLayer.Canvas;
        }

        public void Push(GameScreenType type, object payload)
        {
            Open(type, payload, false);
        }

        /// <summary>
        /// Closes the top screen and opens the given one in its place.
        /// </summary>
        public void Replace(GameScreenType type, object payload)
        {
            Open(type, payload, true);
        }

        /// <summary>
        /// Closes the top screen and opens the one beneath it again with the payload. The last
        /// screen stays.
        /// </summary>
        public void Back(object payload = null)
        {
            if (_stack.Count <= 1) return;
            CloseTop();
            UIScreenBase screen = _stack[_stack.Count - 1];
            screen.gameObject.SetActive(true);
            screen.OnOpened(payload);
        }

        private void Open(GameScreenType type, object payload, bool replace)
        {
            // A screen without a view leaves the current screen as it is.
            GameObject view = Resources.Load<GameObject>(ViewFolder + type);
            if (view == null)
            {
                Debug.LogError($"Screen view was not found: Resources/{ViewFolder}{type}", this);
                return;
            }

            if (_stack.Count > 0)
            {
                if (replace)
                {
                    CloseTop();
                }
                else
                {
                    UIScreenBase covered = _stack[_stack.Count - 1];
                    covered.OnClosing();
                    covered.gameObject.SetActive(false);
                }
            }

            Transform parent = GetSpawnLayer(type) == ScreenSpawnLayer.Canvas ? _canvasRoot : null;
            GameObject instance = Instantiate(view, parent, false);
            instance.name = type.ToString();
            UIScreenBase screen = instance.GetComponent<UIScreenBase>();
            screen.Bind(_context, this);
            _stack.Add(screen);
            screen.OnOpened(payload);
        }

        private void CloseTop()
        {
            UIScreenBase top = _stack[_stack.Count - 1];
            top.OnClosing();
            _stack.RemoveAt(_stack.Count - 1);
            Destroy(top.gameObject);
        }
    }
}
