// Stand-in for Unity's SceneManagement (not Unity): no scene files; a load (Single, the game's only mode) destroys the objects
// not kept by DontDestroyOnLoad at the end of the frame.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        readonly bool m_Valid;
        internal Scene(bool valid) { m_Valid = valid; }
        public bool IsValid() => m_Valid;
    }

    public static class SceneManager
    {
        static readonly List<AsyncOperation> s_Pending = new List<AsyncOperation>();

        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            s_Pending.Add(op);
            return op;
        }

        internal static void ProcessPending()
        {
            while (s_Pending.Count > 0)
            {
                AsyncOperation op = s_Pending[0];
                s_Pending.RemoveAt(0);
                foreach (GameObject go in StandInPlayer.Roots())
                    if (!go.m_DontDestroy) Object.DestroyImmediate(go);
                op.Complete();
            }
        }

        internal static void Reset() => s_Pending.Clear();
    }
}
