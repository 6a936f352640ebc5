// Stand-in for Unity's coroutines and yield instructions (not Unity), stepped by the game-time player loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_Seconds;
        float m_Until = -1f;
        public WaitForSecondsRealtime(float time) { m_Seconds = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0f) m_Until = Time.realtimeSinceStartup + m_Seconds;
                if (Time.realtimeSinceStartup < m_Until) return true;
                m_Until = -1f;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        static readonly List<Coroutine> s_Running = new List<Coroutine>();
        readonly MonoBehaviour m_Owner;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        object m_Wait;
        float m_ResumeAt;
        int m_WaitFrame;

        Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Stack.Push(routine); }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(owner, routine);
            s_Running.Add(c);
            c.Step();
            return c;
        }

        internal void Stop() { m_Done = true; s_Running.Remove(this); }
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Running.ToArray()) if (ReferenceEquals(c.m_Owner, owner)) c.Stop();
        }
        internal static void Clear() => s_Running.Clear();

        void Step()
        {
            while (!m_Done && m_Stack.Count > 0)
            {
                IEnumerator e = m_Stack.Peek();
                bool moved;
                try { moved = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Stop(); return; }
                if (m_Done) return;
                if (!moved) { m_Stack.Pop(); continue; }
                object y = e.Current;
                m_WaitFrame = Time.frameCount;
                if (e is CustomYieldInstruction) { m_Wait = null; return; }
                if (y is IEnumerator nested) { m_Stack.Push(nested); continue; }
                if (y is Coroutine c && c.m_Done) continue;
                if (y is AsyncOperation op && op.isDone) continue;
                m_Wait = y;
                if (y is WaitForSeconds w) m_ResumeAt = Time.time + w.m_Seconds;
                return;
            }
            Stop();
        }

        bool Ready()
        {
            if (m_WaitFrame >= Time.frameCount) return false;
            switch (m_Wait)
            {
                case WaitForSeconds _: return Time.time >= m_ResumeAt - 1e-4f;
                case Coroutine c: return c.m_Done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        internal static void Tick()
        {
            foreach (Coroutine c in s_Running.ToArray())
            {
                if (c.m_Done || !c.Ready()) continue;
                if (c.m_Owner.m_Destroyed || !c.m_Owner.gameObject.activeInHierarchy) { c.Stop(); continue; }
                c.Step();
            }
        }
    }
}
