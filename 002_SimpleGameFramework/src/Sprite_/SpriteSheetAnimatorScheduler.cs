/*
 * Lazily created, scene-persistent object that drives every registered SpriteSheetAnimator from a
 * single Update, passing all of them the same Time.time. The very negative DefaultExecutionOrder
 * makes that Update run before scripts with the default order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SimpleGameFramework.Sprite_
{
    [DefaultExecutionOrder(-32000)]
    internal sealed class SpriteSheetAnimatorScheduler : MonoBehaviour
    {
        private static SpriteSheetAnimatorScheduler _instance;
        /// <summary>
        /// Set when the scheduler is disabled and never reset, so Instance does not recreate it
        /// afterwards.
        /// </summary>
        private static bool s_disabled;

        public static SpriteSheetAnimatorScheduler Instance
        {
            get
            {
                // Every access after shutdown returns null, so callers must check for null;
                // SpriteSheetAnimator.OnEnable does not.
                if (s_disabled) return null;
                if (_instance != null) return _instance;

                // Created on first access and kept across scene loads.
                var go = new GameObject("[SpriteSheetAnimatorScheduler]");
                Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<SpriteSheetAnimatorScheduler>();
                return _instance;
            }
        }

        private readonly List<SpriteSheetAnimator> _animators = new(1024);

        private void OnDisable() => s_disabled = true;

        public void Register(SpriteSheetAnimator a)
        {
            if (a == null) return;
            this._animators.Add(a);
        }

        public void Unregister(SpriteSheetAnimator a)
        {
            if (a == null) return;
            var i = this._animators.IndexOf(a);
            if (i >= 0)
            {
                // Swapping with the last item makes removal cheap after the search, but it changes
                // the tick order among animators.
                var last = this._animators.Count - 1;
                this._animators[i] = this._animators[last];
                this._animators.RemoveAt(last);
            }
        }

        private void Update()
        {
            var now = Time.time;
            for (var i = 0; i < this._animators.Count; i++)
                this._animators[i].Tick(now);
        }
    }
}
