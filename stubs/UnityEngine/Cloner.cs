// Stand-in for Unity's Instantiate (not Unity): copies a hierarchy the way the serializer would and
// remaps the references that point inside the copied tree.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                SerializedFields.CopyFields(original, copy, o => o);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so) PlayerLoop.ScriptableAwake(so);
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = CloneTree(srcGo, null, map, pairs);
            Func<Object, Object> remap = o => map.TryGetValue(o, out Object m) ? m : o;
            foreach (var (src, dst) in pairs) SerializedFields.CopyFields(src, dst, remap);
            root.name = srcGo.name + "(Clone)";

            Transform t = root.transform;
            Transform src0 = srcGo.transform;
            Vector3 wp = src0.position; Quaternion wr = src0.rotation;
            if (parent != null)
            {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
            }
            if (position.HasValue) { t.position = position.Value; t.rotation = rotation.Value; }
            else if (parent != null && worldPositionStays) { t.position = wp; t.rotation = wr; }
            PlayerLoop.ActivateTree(root);
            return map[original];
        }

        static GameObject CloneTree(GameObject s, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var d = new GameObject(s.name, false) { layer = s.layer, tag = s.tag };
            d.m_ActiveSelf = s.m_ActiveSelf;
            if (s.transform is RectTransform) PlayerLoop.AddComponent(d, typeof(RectTransform), false);
            if (parent != null) { d.transform.m_Parent = parent; parent.m_Children.Add(d.transform); }
            map[s] = d;
            map[s.transform] = d.transform;
            pairs.Add((s.transform, d.transform));
            for (int i = 1; i < s.m_Components.Count; i++)
            {
                Component sc = s.m_Components[i];
                if (sc.m_Destroyed) continue;
                var dc = (Component)Activator.CreateInstance(sc.GetType(), true);
                dc.m_GameObject = d;
                d.m_Components.Add(dc);
                map[sc] = dc;
                pairs.Add((sc, dc));
            }
            foreach (Transform c in s.transform.m_Children) CloneTree(c.m_GameObject, d.transform, map, pairs);
            return d;
        }
    }
}
