// Stand-in for Unity's SceneManagement (not Unity): no scene files; a Single load destroys the objects
// not kept by DontDestroyOnLoad at the end of the frame.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        readonly bool m_Valid;
        internal Scene(bool valid) { m_Valid = valid; }
        public bool IsValid() => m_Valid;
    }

    public static class SceneManager
    {
        static readonly List<(LoadSceneMode mode, AsyncOperation op)> s_Pending = new List<(LoadSceneMode, AsyncOperation)>();

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => s_Pending.Add((mode, null));
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            s_Pending.Add((mode, op));
            return op;
        }

        internal static void ProcessPending()
        {
            while (s_Pending.Count > 0)
            {
                var (mode, op) = s_Pending[0];
                s_Pending.RemoveAt(0);
                if (mode == LoadSceneMode.Single)
                    foreach (GameObject go in StandInPlayer.Roots())
                        if (!go.m_DontDestroy) Object.DestroyImmediate(go);
                op?.Complete();
            }
        }

        internal static void Reset() => s_Pending.Clear();
    }
}
