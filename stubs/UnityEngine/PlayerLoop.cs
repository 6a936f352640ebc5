// Stand-in for Unity's player loop (not Unity): lifecycle messages, frames in game time, destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        internal sealed class Callbacks
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit;
            public int Order;
        }

        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<Type, Callbacks> s_Callbacks = new Dictionary<Type, Callbacks>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        static readonly List<Object> s_DestroyQueue = new List<Object>();
        static readonly List<(Object obj, float at)> s_DestroyLater = new List<(Object, float)>();

        internal static Callbacks GetCallbacks(Type type)
        {
            if (s_Callbacks.TryGetValue(type, out Callbacks cb)) return cb;
            cb = new Callbacks
            {
                Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"), FixedUpdate = Find(type, "FixedUpdate"),
                OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"), OnApplicationQuit = Find(type, "OnApplicationQuit"),
                Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
            };
            return s_Callbacks[type] = cb;
        }

        static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, All | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal static void Call(Object target, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, null);
                // Any message method on a MonoBehaviour that returns an IEnumerator, Awake and
                // Update included, is run as a coroutine here, while Unity runs only Start and
                // certain event messages that way.
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        internal static Component AddComponent(GameObject go, Type type, bool live)
        {
            if (type == typeof(Transform)) return go.transform;
            if (type == typeof(RectTransform))
            {
                if (go.transform is RectTransform rt) return rt;
                return ReplaceTransform(go);
            }
            foreach (RequireComponent rc in type.GetCustomAttributes<RequireComponent>(true))
                if (!rc.m_Type0.IsAbstract && go.GetComponent(rc.m_Type0) == null) AddComponent(go, rc.m_Type0, live);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (live && c is MonoBehaviour mb && go.activeInHierarchy) Activate(mb);
            return c;
        }

        static RectTransform ReplaceTransform(GameObject go)
        {
            Transform old = go.transform;
            var rt = new RectTransform { m_GameObject = go, m_LocalRotation = old.m_LocalRotation, m_LocalScale = old.m_LocalScale, m_Parent = old.m_Parent };
            rt.m_LocalPosition = old.m_LocalPosition;
            rt.m_Children.AddRange(old.m_Children);
            foreach (Transform c in old.m_Children) c.m_Parent = rt;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            go.m_Components[0] = rt;
            old.m_Destroyed = true;
            return rt;
        }

        internal static void ScriptableAwake(ScriptableObject so)
        {
            Callbacks cb = GetCallbacks(so.GetType());
            Call(so, cb.Awake);
            Call(so, cb.OnEnable);
        }

        /// <summary>Awake (once) then OnEnable, for a behaviour on an active object.</summary>
        static void Activate(MonoBehaviour mb)
        {
            mb.m_Cb ??= GetCallbacks(mb.GetType());
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                int i = s_Behaviours.Count;
                while (i > 0 && s_Behaviours[i - 1].m_Cb.Order > mb.m_Cb.Order) i--;
                s_Behaviours.Insert(i, mb);
                Call(mb, mb.m_Cb.Awake);
            }
            if (mb.enabled && !mb.m_OnEnableDone && !mb.m_Destroyed && mb.gameObject.activeInHierarchy) Enable(mb);
        }

        static void Enable(MonoBehaviour mb)
        {
            mb.m_OnEnableDone = true;
            Call(mb, mb.m_Cb.OnEnable);
            if (!mb.m_Started && !mb.m_StartQueued) { mb.m_StartQueued = true; s_StartQueue.Add(mb); }
        }

        static void Disable(MonoBehaviour mb)
        {
            if (!mb.m_OnEnableDone) return;
            mb.m_OnEnableDone = false;
            Call(mb, mb.m_Cb.OnDisable);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.enabled) Activate(mb); else Disable(mb);
        }

        internal static void HierarchyActivityChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (was == now) return;
            foreach (MonoBehaviour mb in Behaviours(go))
            {
                if (mb.m_Destroyed) continue;
                if (now) { if (mb.gameObject.activeInHierarchy) Activate(mb); }
                else { Disable(mb); Coroutine.StopAll(mb); }
            }
        }

        /// <summary>Behaviours of a tree, parents first.</summary>
        internal static List<MonoBehaviour> Behaviours(GameObject go)
        {
            var l = new List<MonoBehaviour>();
            void Walk(Transform t)
            {
                foreach (Component c in t.m_GameObject.m_Components.ToArray()) if (c is MonoBehaviour mb) l.Add(mb);
                foreach (Transform ch in t.m_Children.ToArray()) Walk(ch);
            }
            Walk(go.transform);
            return l;
        }

        internal static void ActivateTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (MonoBehaviour mb in Behaviours(go))
                if (!mb.m_Destroyed && mb.gameObject.activeInHierarchy) Activate(mb);
        }

        internal static void QueueDestroy(Object o) => s_DestroyQueue.Add(o);
        internal static void DestroyLater(Object o, float at) => s_DestroyLater.Add((o, at));

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            if (obj is GameObject go)
            {
                List<MonoBehaviour> mbs = Behaviours(go);
                foreach (MonoBehaviour mb in mbs) if (!mb.m_Destroyed) Disable(mb);
                foreach (MonoBehaviour mb in mbs) if (!mb.m_Destroyed) DestroyBehaviour(mb);
                void Kill(Transform t)
                {
                    foreach (Transform c in t.m_Children) Kill(c);
                    foreach (Component c in t.m_GameObject.m_Components) c.m_Destroyed = true;
                    t.m_GameObject.m_Destroyed = true;
                    RemoveRef(GameObject.s_All, t.m_GameObject);
                }
                Kill(go.transform);
                if (go.transform.m_Parent != null) RemoveRef(go.transform.m_Parent.m_Children, go.transform);
                return;
            }
            if (obj is Component comp)
            {
                // Destroying a Transform silently does nothing in this stub, while Unity logs an
                // error saying the Transform can't be destroyed and the GameObject should be
                // destroyed instead.
                if (comp is Transform) return;
                if (comp is MonoBehaviour mb) { Disable(mb); DestroyBehaviour(mb); }
                comp.m_Destroyed = true;
                if (comp.m_GameObject != null) RemoveRef(comp.m_GameObject.m_Components, comp);
                return;
            }
            obj.m_Destroyed = true;
            if (obj is ScriptableObject so) { Callbacks cb = GetCallbacks(so.GetType()); Call(so, cb.OnDisable); Call(so, cb.OnDestroy); }
        }

        static void DestroyBehaviour(MonoBehaviour mb)
        {
            Coroutine.StopAll(mb);
            bool awoken = mb.m_Awoken;
            mb.m_Destroyed = true;
            RemoveRef(s_Behaviours, mb);
            if (awoken) Call(mb, mb.m_Cb.OnDestroy);
        }

        static void RemoveRef<T>(List<T> list, T item) where T : class
        {
            int i = list.FindIndex(x => ReferenceEquals(x, item));
            if (i >= 0) list.RemoveAt(i);
        }

        static void Each(Func<Callbacks, MethodInfo> pick)
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                MethodInfo m = pick(mb.m_Cb);
                if (m != null && mb.m_Started && !mb.m_Destroyed && mb.isActiveAndEnabled) Call(mb, m);
            }
        }

        internal static void ApplicationQuit()
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (!mb.m_Destroyed && mb.isActiveAndEnabled) Call(mb, mb.m_Cb.OnApplicationQuit);
        }

        internal static void RunStarts()
        {
            for (int guard = 0; guard < 100 && s_StartQueue.Count > 0; guard++)
            {
                MonoBehaviour[] batch = s_StartQueue.OrderBy(m => m.m_Cb.Order).ToArray();
                s_StartQueue.Clear();
                foreach (MonoBehaviour mb in batch)
                {
                    mb.m_StartQueued = false;
                    if (mb.m_Destroyed || mb.m_Started) continue;
                    if (!mb.isActiveAndEnabled) { mb.m_StartQueued = true; s_StartQueue.Add(mb); continue; }
                    mb.m_Started = true;
                    Call(mb, mb.m_Cb.Start);
                }
                if (batch.All(m => s_StartQueue.Contains(m))) break;
            }
        }

        internal static void Frame()
        {
            Time.Advance();
            Input.BeginFrame();
            RunStarts();
            // FixedUpdate runs exactly once per frame here, while Unity runs it zero or more times
            // per frame to keep a fixed timestep.
            Each(c => c.FixedUpdate);
            Each(c => c.Update);
            Coroutine.Tick();
            Each(c => c.LateUpdate);
            EndOfFrame();
        }

        internal static void EndOfFrame()
        {
            foreach (var d in s_DestroyLater.Where(d => d.at <= Time.time).ToArray()) { s_DestroyLater.Remove(d); Object.Destroy(d.obj); }
            while (s_DestroyQueue.Count > 0)
            {
                Object[] q = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object o in q) DestroyNow(o);
            }
            SceneManagement.SceneManager.ProcessPending();
        }

        internal static void Clear()
        {
            foreach (GameObject go in GameObject.s_All.ToArray())
                if (!go.m_Destroyed && go.transform.m_Parent == null) DestroyNow(go);
            GameObject.s_All.Clear();
            s_Behaviours.Clear();
            s_StartQueue.Clear();
            s_DestroyQueue.Clear();
            s_DestroyLater.Clear();
            Coroutine.Clear();
        }
    }
}
