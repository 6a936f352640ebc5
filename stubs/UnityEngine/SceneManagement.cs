// Stand-in for Unity's SceneManagement (not Unity): no scene files; a Single load destroys the objects
// not kept by DontDestroyOnLoad at the end of the frame, then raises sceneLoaded.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        readonly string m_Name;
        readonly int m_Index;
        internal Scene(string name, int index) { m_Name = name; m_Index = index; }
        public string name => m_Name;
        public int buildIndex => m_Index;
        public bool IsValid() => m_Name != null;
        public string path => m_Name == null ? null : "Assets/Scenes/" + m_Name + ".unity";
        public GameObject[] GetRootGameObjects() { string n = m_Name; return StandInPlayer.Roots().Where(g => g.scene.name == n).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.m_Name == b.m_Name;
        public static bool operator !=(Scene a, Scene b) => a.m_Name != b.m_Name;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => m_Name?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        internal static Scene s_Active = new Scene("Main", 0);
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> s_Pending = new List<(string, LoadSceneMode, AsyncOperation)>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => s_Active;

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => s_Pending.Add((sceneName, mode, null));
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => LoadScene("Scene" + sceneBuildIndex, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            s_Pending.Add((sceneName, mode, op));
            return op;
        }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => LoadSceneAsync("Scene" + sceneBuildIndex, mode);

        internal static void ProcessPending()
        {
            while (s_Pending.Count > 0)
            {
                var (name, mode, op) = s_Pending[0];
                s_Pending.RemoveAt(0);
                Scene old = s_Active;
                if (mode == LoadSceneMode.Single)
                {
                    foreach (GameObject go in StandInPlayer.Roots())
                        if (!go.m_DontDestroy) Object.DestroyImmediate(go);
                    s_Active = new Scene(name, old.buildIndex + 1);
                    activeSceneChanged?.Invoke(old, s_Active);
                }
                op?.Complete();
                sceneLoaded?.Invoke(new Scene(name, s_Active.buildIndex), mode);
            }
        }

        internal static void Reset()
        {
            s_Active = new Scene("Main", 0);
            s_Pending.Clear();
        }
    }
}
