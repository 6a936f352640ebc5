// Stand-in for Unity's AsyncOperation and ResourceRequest (not Unity).
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        public float progress => isDone ? 1f : 0f;
        event Action<AsyncOperation> m_Completed;
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else m_Completed += value; }
            remove => m_Completed -= value;
        }
        internal void Complete()
        {
            if (isDone) return;
            isDone = true;
            m_Completed?.Invoke(this);
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        public Object asset => m_Asset;
    }
}
