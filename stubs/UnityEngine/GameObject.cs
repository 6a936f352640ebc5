// Stand-in for Unity's GameObject (not Unity): components, activation, hierarchy queries.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_IsAsset;
        internal bool m_DontDestroy;
        int m_Layer;
        string m_Tag = "Untagged";

        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, bool asset)
        {
            this.name = name;
            m_IsAsset = asset;
            var t = new Transform();
            t.m_GameObject = this;
            m_Components.Add(t);
            s_All.Add(this);
        }

        public Transform transform => (Transform)m_Components[0];
        /// <summary>
        /// Any int is stored here, whereas Unity accepts only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any string is taken here, whereas Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value; }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return !transform.root.gameObject.m_IsAsset;
            }
        }
        public Scene scene => new Scene(!m_IsAsset);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            PlayerLoop.HierarchyActivityChanged(this, was);
        }

        public Component AddComponent(Type type) => PlayerLoop.AddComponent(this, type, true);
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() { var l = new List<T>(); Collect(l, false, true, false); return l.ToArray(); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(l, true, includeInactive, true); return l.Count > 0 ? l[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(l, true, includeInactive, false); return l.ToArray(); }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                if (!t.m_GameObject.activeInHierarchy) continue;
                T c = t.m_GameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        void Collect<T>(List<T> into, bool deep, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) { into.Add(t); if (firstOnly) return; }
            if (!deep) return;
            foreach (Transform ch in transform.m_Children)
            {
                ch.m_GameObject.Collect(into, true, includeInactive, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in s_All)
            {
                if (go.m_Destroyed || go.m_IsAsset || !go.activeInHierarchy) continue;
                if (name.Contains('/'))
                {
                    string p = name.TrimStart('/');
                    if (go.transform.m_Parent == null && p.StartsWith(go.name + "/"))
                    {
                        Transform t = go.transform.Find(p.Substring(go.name.Length + 1));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                    else if (go.transform.m_Parent == null && p == go.name) return go;
                }
                else if (go.name == name) return go;
            }
            return null;
        }
    }
}
