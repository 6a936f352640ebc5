// Stand-in for DOTween's extension methods (not DOTween): settings, control and the shortcuts the game calls.
using System;
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType = LoopType.Restart) where T : Tween
        {
            t.loops = loops == 0 ? 1 : loops;
            t.loopType = loopType;
            return t;
        }

        /// <summary>Unscaled time is game time here (Time), so both updates are the same.</summary>
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween => t;

        /// <summary>
        /// Both arguments are ignored in this stub, so a tween set to independent update still
        /// steps like any other; in DOTween the update type picks the update loop and independent
        /// update ignores Time.timeScale.
        /// </summary>
        public static T SetUpdate<T>(this T t, UpdateType updateType, bool isIndependentUpdate) where T : Tween => t;

        public static T SetRelative<T>(this T t, bool isRelative = true) where T : Tween { t.isRelative = isRelative; return t; }

        public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }

        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { t.onKill = action; return t; }
    }

    public static class TweenExtensions
    {
        /// <summary>complete is not honoured: the game never passes true.</summary>
        public static void Kill(this Tween t, bool complete = false) => t?.DoKill();

        public static bool IsActive(this Tween t) => t != null && t.active;

        /// <summary>
        /// In this stub IsPlaying is the same test as IsActive; in DOTween a paused tween is active
        /// but not playing.
        /// </summary>
        public static bool IsPlaying(this Tween t) => t != null && t.active;

        /// <summary>
        /// This stub returns a WaitUntil, a CustomYieldInstruction, where DOTween returns a
        /// YieldInstruction; both end the wait once the tween completes or is killed.
        /// </summary>
        public static CustomYieldInstruction WaitForCompletion(this Tween t) => new WaitUntil(() => t == null || !t.active || t.completed);
    }

    public static class ShortcutExtensions
    {
        private static Tweener V3(Transform tr, DOGetter<Vector3> get, DOSetter<Vector3> set, Vector3 end, float duration) =>
            Tweener.Make(get, set, end, duration, (a, b, t) => a + (b - a) * t, (a, b) => a + b, (a, b) => a - b, tr);

        private static Tweener Rot(Transform tr, DOGetter<Quaternion> get, DOSetter<Quaternion> set, Quaternion end, float duration) =>
            Tweener.Make(get, set, end, duration, Nlerp, (a, b) => a * b, (a, b) => Quaternion.Inverse(b) * a, tr);

        private static Quaternion Nlerp(Quaternion a, Quaternion b, float t)
        {
            float s = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0f ? -1f : 1f;
            float x = a.x + (s * b.x - a.x) * t, y = a.y + (s * b.y - a.y) * t, z = a.z + (s * b.z - a.z) * t, w = a.w + (s * b.w - a.w) * t;
            float m = (float)Math.Sqrt(x * x + y * y + z * z + w * w);
            return m > 0f ? new Quaternion(x / m, y / m, z / m, w / m) : b;
        }

        public static Tweener DOMove(this Transform t, Vector3 endValue, float duration) =>
            V3(t, () => t.position, v => t.position = v, endValue, duration);

        public static Tweener DOLocalMove(this Transform t, Vector3 endValue, float duration) =>
            V3(t, () => t.localPosition, v => t.localPosition = v, endValue, duration);

        public static Tweener DOScale(this Transform t, Vector3 endValue, float duration) =>
            V3(t, () => t.localScale, v => t.localScale = v, endValue, duration);

        public static Tweener DORotate(this Transform t, Vector3 endValue, float duration, RotateMode mode) =>
            V3(t, () => t.eulerAngles, v => t.eulerAngles = v, endValue, duration);

        public static Tweener DORotateQuaternion(this Transform t, Quaternion endValue, float duration) =>
            Rot(t, () => t.rotation, v => t.rotation = v, endValue, duration);

        public static Tweener DOLocalRotateQuaternion(this Transform t, Quaternion endValue, float duration) =>
            Rot(t, () => t.localRotation, v => t.localRotation = v, endValue, duration);

        public static Tweener DOAnchorPosX(this RectTransform t, float endValue, float duration) =>
            DOTween.To(() => t.anchoredPosition.x, x => t.anchoredPosition = new Vector2(x, t.anchoredPosition.y), endValue, duration).SetTarget(t);

        public static Tweener DOAnchorPosY(this RectTransform t, float endValue, float duration) =>
            DOTween.To(() => t.anchoredPosition.y, y => t.anchoredPosition = new Vector2(t.anchoredPosition.x, y), endValue, duration).SetTarget(t);

        public static Tweener DOPunchScale(this Transform t, Vector3 punch, float duration, int vibrato, float elasticity) =>
            Offset(t, () => t.localScale, v => t.localScale = v, duration, e =>
            {
                float s = (float)Math.Sin(e * Math.PI * Math.Max(1, vibrato)) * (1f - e);
                return punch * (s < 0f ? s * elasticity : s);
            });

        private static Tweener Offset(Transform tr, DOGetter<Vector3> get, DOSetter<Vector3> set, float duration, Func<float, Vector3> offset)
        {
            var tw = new Tweener { duration = duration, target = tr };
            Vector3 origin = default;
            tw.begin = () => origin = get();
            tw.apply = e => set(origin + offset(e));
            DOTweenRunner.Add(tw);
            return tw;
        }
    }
}
