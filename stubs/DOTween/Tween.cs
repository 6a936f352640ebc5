// Stand-in for DOTween's Tween, Tweener and Sequence (not DOTween): tweens advanced in game time.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public delegate T DOGetter<out T>();

    public delegate void DOSetter<in T>(T pNewValue);

    public abstract class Tween
    {
        internal object target;
        internal float duration, position;
        internal Ease ease = Ease.OutQuad;
        internal int loops = 1, completedLoops;
        internal LoopType loopType;
        internal bool isRelative, active = true, started, completed, sequenced;
        internal TweenCallback onComplete, onKill;

        internal float FullDuration => duration * Math.Max(loops, 1);

        internal abstract void Begin();

        internal abstract void Apply(float p);

        internal virtual void Increment() { }

        internal void Step(float dt)
        {
            if (target is UnityEngine.Object o && o == null)
            {
                DoKill();
                return;
            }
            Goto(position + dt);
        }

        internal void Goto(float time)
        {
            if (completed) return;
            position = time;
            if (!started)
            {
                started = true;
                Begin();
            }
            bool done = loops >= 0 && time >= duration * loops;
            // Loop types other than Incremental each replay from the start here; DOTween plays
            // Yoyo loops forward and backward in turn.
            int loop = done ? Math.Max(loops - 1, 0) : duration > 0f ? (int)(time / duration) : 0;
            float local = done ? duration : time - loop * duration;
            while (completedLoops < loop)
            {
                completedLoops++;
                if (loopType == LoopType.Incremental) Increment();
            }
            float p = duration > 0f ? local / duration : 1f;
            Apply(p);
            if (!done) return;
            completed = true;
            onComplete?.Invoke();
            if (!sequenced) DoKill();
        }

        internal void DoKill()
        {
            if (!active) return;
            active = false;
            DOTweenRunner.Tweens.Remove(this);
            OnKilled();
            onKill?.Invoke();
        }

        internal virtual void OnKilled() { }
    }

    public class Tweener : Tween
    {
        internal Action begin, increment;
        internal Action<float> apply;

        internal override void Begin() => begin?.Invoke();

        internal override void Apply(float p) => apply(EaseCurve.Evaluate(ease, p));

        internal override void Increment() => increment?.Invoke();

        internal static Tweener Make<T>(DOGetter<T> get, DOSetter<T> set, T end, float duration,
            Func<T, T, float, T> lerp, Func<T, T, T> add, Func<T, T, T> sub, object target = null)
        {
            var tw = new Tweener { duration = duration, target = target };
            T start = default, to = end;
            tw.begin = () =>
            {
                start = get();
                to = tw.isRelative ? add(start, end) : end;
            };
            tw.apply = e => set(lerp(start, to, e));
            tw.increment = () =>
            {
                T d = sub(to, start);
                start = to;
                to = add(to, d);
            };
            DOTweenRunner.Add(tw);
            return tw;
        }
    }

    public sealed class Sequence : Tween
    {
        private readonly List<(float at, Tween tween)> _items = new List<(float, Tween)>();
        private float _lastStart;

        internal Sequence()
        {
            ease = Ease.Linear;
        }

        public Sequence Append(Tween t) => Insert(duration, t);

        public Sequence Join(Tween t) => Insert(_lastStart, t);

        public Sequence Insert(float atPosition, Tween t)
        {
            t.sequenced = true;
            DOTweenRunner.Tweens.Remove(t);
            _items.Add((atPosition, t));
            _lastStart = atPosition;
            duration = Math.Max(duration, atPosition + t.FullDuration);
            return this;
        }

        internal override void Begin() { }

        internal override void Apply(float p)
        {
            float time = EaseCurve.Evaluate(ease, p) * duration;
            foreach (var (at, tween) in _items.ToArray())
            {
                // A child that has completed ignores Goto, so after the first loop a looping
                // sequence leaves its children where they finished, whereas DOTween replays the
                // whole sequence on each loop.
                if (time >= at && tween.active) tween.Goto(time - at);
            }
        }

        internal override void OnKilled()
        {
            foreach (var (_, tween) in _items) tween.DoKill();
        }
    }
}
