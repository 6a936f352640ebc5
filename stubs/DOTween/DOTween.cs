// Stand-in for DOTween's static API and its update runner (not DOTween): a hidden MonoBehaviour advances tweens each frame.
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            Tweener.Make(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t, (a, b) => a + b, (a, b) => a - b);

        public static Tweener To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration) =>
            Tweener.Make(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t, (a, b) => a + b, (a, b) => a - b);

        public static Sequence Sequence()
        {
            var s = new Sequence();
            DOTweenRunner.Add(s);
            return s;
        }
    }

    [DefaultExecutionOrder(int.MaxValue)]
    internal sealed class DOTweenRunner : MonoBehaviour
    {
        internal static readonly List<Tween> Tweens = new List<Tween>();
        private static DOTweenRunner _instance;

        internal static void Add(Tween t)
        {
            if (_instance == null)
            {
                Tweens.Clear();
                var go = new GameObject("[DOTween]") { hideFlags = HideFlags.HideInHierarchy };
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<DOTweenRunner>();
            }
            Tweens.Add(t);
        }

        /// <summary>
        /// This stub advances every tween in LateUpdate by scaled Time.deltaTime; in DOTween,
        /// tweens with the default Normal update advance in Update.
        /// </summary>
        private void LateUpdate()
        {
            foreach (var t in Tweens.ToArray())
            {
                if (t.active && !t.sequenced) t.Step(Time.deltaTime);
            }
        }
    }
}
