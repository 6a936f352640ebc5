// Stand-in for Unity's AsyncOperation (not Unity).
namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        public float progress => isDone ? 1f : 0f;
        internal void Complete() => isDone = true;
    }
}
