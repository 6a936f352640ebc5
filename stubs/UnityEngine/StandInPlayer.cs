// Stand-in extra (not part of Unity's API): the host's handle on the stand-in player (start, frames, input, log, reset).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class StandInPlayer
    {
        /// <summary>Set when the game called Application.Quit().</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Fresh state, then the BeforeSceneLoad methods.</summary>
        public static void Boot()
        {
            Reset();
            RunInitializers(false);
        }

        /// <summary>Call once the first scene's objects exist: runs the AfterSceneLoad methods.</summary>
        public static void SceneLoaded() => RunInitializers(true);

        public static void Frame() => PlayerLoop.Frame();

        /// <summary>What a Unity player does at quit: OnApplicationQuit on the active behaviours, then PlayerPrefs written.</summary>
        public static void Quit()
        {
            PlayerLoop.ApplicationQuit();
            PlayerPrefs.Save();
        }

        public static void Run(float seconds)
        {
            int n = (int)Math.Ceiling(seconds / Time.Step - 1e-3);
            for (int i = 0; i < n; i++) Frame();
        }

        public static void PressKey(KeyCode key) => Input.Queue(key);
        public static void Click(int button = 0) => Input.Queue(KeyCode.Mouse0 + button);
        public static Vector3 MousePosition { get => Input.s_MousePosition; set => Input.s_MousePosition = value; }
        /// <summary>The device's safe area in pixels (the screen less a notch); null: the whole screen.</summary>
        public static Rect? SafeArea { get => Screen.s_SafeArea; set => Screen.s_SafeArea = value; }

        /// <summary>The clip a source is heard playing (its clip, or a one-shot), else null.</summary>
        public static AudioClip Heard(AudioSource source) => source.Heard;

        /// <summary>What Debug wrote since the last call, one entry per message.</summary>
        public static string[] TakeLog() => Debug.Take();

        /// <summary>Scene root objects (DontDestroyOnLoad ones included), in creation order.</summary>
        public static GameObject[] Roots() =>
            GameObject.s_All.Where(g => !g.m_Destroyed && !g.m_IsAsset && g.transform.m_Parent == null).ToArray();

        /// <summary>Drops everything: all objects (OnDisable/OnDestroy run), time, input, log, caches.</summary>
        public static void Reset()
        {
            PlayerLoop.Clear();
            Time.Reset();
            Screen.Reset();
            Input.Reset();
            Resources.Clear();
            PlayerPrefs.Clear();
            SceneManagement.SceneManager.Reset();
            QuitRequested = false;
            Debug.Take();
        }

        /// <summary>The stand-in's types, then those of the assemblies that use it.</summary>
        internal static IEnumerable<Type> GameTypes()
        {
            Assembly mine = typeof(Object).Assembly;
            var seen = new HashSet<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            foreach (Assembly a in seen.ToArray())
            {
                if (a.IsDynamic || Skip(a.GetName().Name)) continue;
                foreach (AssemblyName r in a.GetReferencedAssemblies())
                {
                    if (Skip(r.Name)) continue;
                    try { seen.Add(Assembly.Load(r)); } catch { }
                }
            }
            return seen.Where(a => !a.IsDynamic && (a == mine || a.GetReferencedAssemblies().Any(r => r.Name == mine.GetName().Name)))
                .OrderBy(a => a == mine ? 0 : 1).SelectMany(a =>
                {
                    try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
                });
        }
        static bool Skip(string n) => n.StartsWith("System") || n.StartsWith("Microsoft") || n.StartsWith("xunit") || n == "netstandard" || n == "mscorlib";

        static void RunInitializers(bool afterScene)
        {
            foreach (Type t in GameTypes())
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var at = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (at == null || (at.loadType == RuntimeInitializeLoadType.AfterSceneLoad) != afterScene) continue;
                    try { m.Invoke(null, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                }
        }
    }
}
