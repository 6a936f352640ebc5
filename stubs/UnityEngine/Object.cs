// Stand-in for Unity's UnityEngine.Object (not Unity): null rule, Instantiate, Destroy, Find.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None }
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1 }

    public class Object
    {
        static int s_nextId;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal bool m_DestroyQueued;
        [NonSerialized] readonly int m_Id = ++s_nextId;
        [NonSerialized] string m_Name = "";
        [NonSerialized] HideFlags m_HideFlags;

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public HideFlags hideFlags { get => m_HideFlags; set => m_HideFlags = value; }
        public int GetInstanceID() => m_Id;

        static bool Dead(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = Dead(a), bn = Dead(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override int GetHashCode() => m_Id;
        public override string ToString() => Dead(this) ? "null" : name + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            if (t > 0f) { PlayerLoop.DestroyLater(obj, Time.time + t); return; }
            if (obj.m_DestroyQueued) return;
            obj.m_DestroyQueued = true;
            PlayerLoop.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj) => PlayerLoop.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // The root of a child object is marked here, while Unity logs a warning and leaves the
            // object alone when it is not a root object.
            go.transform.root.gameObject.m_DontDestroy = true;
        }

        internal static IEnumerable<Object> SceneObjects(Type type, bool includeInactive)
        {
            foreach (GameObject go in GameObject.s_All.ToArray())
            {
                if (go.m_Destroyed || go.m_IsAsset) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) { yield return go; continue; }
                foreach (Component c in go.m_Components.ToArray())
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        public static T FindObjectOfType<T>() where T : Object => (T)SceneObjects(typeof(T), false).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => SceneObjects(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => SceneObjects(typeof(T), includeInactive).Cast<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);
    }
}
