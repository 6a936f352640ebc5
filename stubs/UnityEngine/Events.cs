// Stand-in for Unity's UnityEvent and UnityAction (not Unity): runtime listeners only.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] readonly List<Delegate> m_Listeners = new List<Delegate>();
        protected void Add(Delegate d) { if (d != null) m_Listeners.Add(d); }
        protected void Remove(Delegate d) => m_Listeners.Remove(d);
        public void RemoveAllListeners() => m_Listeners.Clear();
        protected void Raise(params object[] args)
        {
            foreach (Delegate d in m_Listeners.ToArray())
            {
                try { d.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() => Raise();
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        /// <summary>
        /// Unlike Unity's UnityEvent&lt;T0&gt;, this stub has no RemoveListener, so a listener
        /// added here can only be dropped through RemoveAllListeners.
        /// </summary>
        public void Invoke(T0 arg0) => Raise(arg0);
    }
}
