// Stand-in for Unity's prefab assets (not Unity): builds a view from a `<path>.prefab.json` file in Resources/.
//
// VIEW FORMAT: one object tree
//   { "name": "Root", "active": true, "layer": 5, "tag": "Untagged",
//     "components": [ { "type": "RectTransform", "fields": { "anchorMin": [0,0], "anchorMax": [1,1], "sizeDelta": [0,0] } },
//                     { "type": "Game.App.UI.SomeView", "enabled": true, "fields": { "_title": { "ref": "Header/Title", "type": "Text" } } } ],
//     "children": [ { "name": "Header", "children": [ ... ] } ] }
// - "active" defaults to true; "layer", "tag", "enabled", "fields" and "children" are optional.
// - "type": full type name, or simple name (first found over the loaded assemblies).
// - A node gets a RectTransform when it lists one or its parent has one; "Transform"/"RectTransform" entries set its values
//   (localPosition, localScale, localEulerAngles, anchoredPosition, sizeDelta, anchorMin, anchorMax, pivot, offsetMin, offsetMax).
// - "fields": set by reflection on fields of any visibility (base types too), else on settable public properties.
//   Values: numbers, strings, bools; enum names ("A, B" for flags) or numbers; [x,y(,z(,w))] for vectors and quaternions
//   ([x,y,z] = euler), [r,g,b(,a)] or "#RRGGBB(AA)" for colours, [x,y,w,h] for Rect; arrays/lists as JSON arrays;
//   JSON objects for [Serializable] class/struct instances (their fields in turn);
//   {"ref": "Child/Path", "type": "Button"}: path relative to the view root ("" = root), type = GameObject, Transform
//   or a component type on that object (type may be left out: the field's type is used);
//   {"resource": "Path/In/Resources", "type": "Sprite"}: Resources.Load of that path (type defaults to the field's type).
// - The loaded view is a prefab asset: inactive, outside the scene; Instantiate gives live copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    internal static class ViewLoader
    {
        internal static readonly JsonDocumentOptions JsonOptions = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static GameObject Load(string file)
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file), JsonOptions);
            var pending = new List<(object target, JsonElement fields)>();
            GameObject root = Build(doc.RootElement, null, pending);
            root.name = Path.GetFileName(file)[..^".prefab.json".Length];
            foreach (var (target, fields) in pending) ApplyFields(target, fields, root);
            return root;
        }

        static GameObject Build(JsonElement e, Transform parent, List<(object, JsonElement)> pending)
        {
            var go = new GameObject(Str(e, "name") ?? "GameObject", true);
            if (e.TryGetProperty("active", out JsonElement a)) go.m_ActiveSelf = a.GetBoolean();
            if (e.TryGetProperty("layer", out JsonElement l)) go.layer = l.GetInt32();
            if (Str(e, "tag") is string tag) go.tag = tag;
            bool hasComponents = e.TryGetProperty("components", out JsonElement comps);
            bool rect = parent is RectTransform;
            if (hasComponents) foreach (JsonElement c in comps.EnumerateArray()) rect |= Str(c, "type") == "RectTransform";
            if (rect) PlayerLoop.AddComponent(go, typeof(RectTransform), false);
            if (parent != null) { go.transform.m_Parent = parent; parent.m_Children.Add(go.transform); }
            var claimed = new HashSet<Component> { go.transform };
            if (hasComponents)
                foreach (JsonElement c in comps.EnumerateArray())
                {
                    string tn = Str(c, "type");
                    Type t = tn == "RectTransform" || tn == "Transform" ? typeof(Transform) : TypeNames.Find(tn);
                    if (t == null) { Debug.LogWarning("View: unknown component type " + tn); continue; }
                    Component comp = t == typeof(Transform) ? go.transform : null;
                    if (comp == null)
                        foreach (Component x in go.m_Components)
                            if (x.GetType() == t && !claimed.Contains(x)) { comp = x; break; }
                    comp ??= PlayerLoop.AddComponent(go, t, false);
                    claimed.Add(comp);
                    if (c.TryGetProperty("enabled", out JsonElement en) && comp is Behaviour b) b.enabled = en.GetBoolean();
                    if (c.TryGetProperty("fields", out JsonElement f)) pending.Add((comp, f));
                }
            if (e.TryGetProperty("children", out JsonElement ch))
                foreach (JsonElement c in ch.EnumerateArray()) Build(c, go.transform, pending);
            return go;
        }

        static string Str(JsonElement e, string key) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        internal static void ApplyFields(object target, JsonElement fields, GameObject root)
        {
            foreach (JsonProperty p in fields.EnumerateObject())
            {
                if (p.Name == "$type") continue;
                FieldInfo f = null;
                for (Type t = target.GetType(); t != null && f == null; t = t.BaseType) f = t.GetField(p.Name, Inst);
                try
                {
                    if (f != null) { f.SetValue(target, Convert(p.Value, f.FieldType, root, f.GetValue(target))); continue; }
                    PropertyInfo pi = target.GetType().GetProperty(p.Name, BindingFlags.Instance | BindingFlags.Public);
                    if (pi != null && pi.CanWrite) pi.SetValue(target, Convert(p.Value, pi.PropertyType, root, pi.CanRead ? pi.GetValue(target) : null));
                    else Debug.LogWarning("View: no field " + p.Name + " on " + target.GetType().Name);
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    Debug.LogWarning("View: cannot set " + target.GetType().Name + "." + p.Name + ": " + (ex.InnerException ?? ex).Message);
                }
            }
        }

        static float[] Floats(JsonElement v)
        {
            var r = new float[v.GetArrayLength()];
            int i = 0;
            foreach (JsonElement x in v.EnumerateArray()) r[i++] = x.GetSingle();
            return r;
        }
        static float At(float[] a, int i, float d = 0f) => i < a.Length ? a[i] : d;

        internal static object Convert(JsonElement v, Type t, GameObject root, object existing)
        {
            if (v.ValueKind == JsonValueKind.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (typeof(Object).IsAssignableFrom(t) || (t.IsInterface && v.ValueKind == JsonValueKind.Object)) return Reference(v, t, root);
            if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
            if (t == typeof(bool)) return v.GetBoolean();
            if (t.IsEnum) return v.ValueKind == JsonValueKind.String ? Enum.Parse(t, v.GetString(), true) : Enum.ToObject(t, v.GetInt64());
            if (t.IsPrimitive) return System.Convert.ChangeType(v.GetDouble(), t, CultureInfo.InvariantCulture);
            if (t == typeof(LayerMask)) return (LayerMask)v.GetInt32();
            if (t == typeof(Color) && v.ValueKind == JsonValueKind.String)
            {
                string s = v.GetString().TrimStart('#');
                float H(int i) => i + 2 <= s.Length ? int.Parse(s.Substring(i, 2), NumberStyles.HexNumber) / 255f : 1f;
                return new Color(H(0), H(2), H(4), H(6));
            }
            if (v.ValueKind == JsonValueKind.Array)
            {
                if (t == typeof(Vector2)) { float[] a = Floats(v); return new Vector2(At(a, 0), At(a, 1)); }
                if (t == typeof(Vector3)) { float[] a = Floats(v); return new Vector3(At(a, 0), At(a, 1), At(a, 2)); }
                if (t == typeof(Vector4)) { float[] a = Floats(v); return new Vector4(At(a, 0), At(a, 1), At(a, 2), At(a, 3)); }
                if (t == typeof(Vector2Int)) { float[] a = Floats(v); return new Vector2Int((int)At(a, 0), (int)At(a, 1)); }
                if (t == typeof(Color)) { float[] a = Floats(v); return new Color(At(a, 0), At(a, 1), At(a, 2), At(a, 3, 1f)); }
                if (t == typeof(Color32)) { float[] a = Floats(v); return new Color32((byte)At(a, 0), (byte)At(a, 1), (byte)At(a, 2), (byte)At(a, 3, 255f)); }
                if (t == typeof(Rect)) { float[] a = Floats(v); return new Rect(At(a, 0), At(a, 1), At(a, 2), At(a, 3)); }
                if (t == typeof(Quaternion)) { float[] a = Floats(v); return a.Length == 4 ? new Quaternion(a[0], a[1], a[2], a[3]) : Quaternion.Euler(At(a, 0), At(a, 1), At(a, 2)); }
                if (t.IsArray)
                {
                    Type et = t.GetElementType();
                    Array arr = Array.CreateInstance(et, v.GetArrayLength());
                    int i = 0;
                    foreach (JsonElement x in v.EnumerateArray()) arr.SetValue(Convert(x, et, root, null), i++);
                    return arr;
                }
                if (SerializedFields.IsList(t))
                {
                    Type et = t.GetGenericArguments()[0];
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (JsonElement x in v.EnumerateArray()) list.Add(Convert(x, et, root, null));
                    return list;
                }
            }
            if (v.ValueKind == JsonValueKind.Object)
            {
                object inst = existing ?? Activator.CreateInstance(t, true);
                ApplyFields(inst, v, root);
                return inst;
            }
            throw new FormatException("unsupported value " + v.GetRawText() + " for " + t.Name);
        }

        static object Reference(JsonElement v, Type fieldType, GameObject root)
        {
            Type t = Str(v, "type") is string tn ? (tn == "GameObject" ? typeof(GameObject) : TypeNames.Find(tn)) : fieldType;
            if (t == null) throw new FormatException("unknown type " + Str(v, "type"));
            if (Str(v, "resource") is string res) return Resources.Load(res, t);
            string path = Str(v, "ref");
            if (path == null || root == null) throw new FormatException("expected {\"ref\":...} or {\"resource\":...}");
            Transform tr = path.Length == 0 ? root.transform : root.transform.Find(path);
            if (tr == null) { Debug.LogWarning("View " + root.name + ": no object at " + path); return null; }
            if (t == typeof(GameObject) || t == typeof(Object)) return tr.gameObject;
            object c = tr.gameObject.GetComponent(t);
            if (c == null) Debug.LogWarning("View " + root.name + ": no " + t.Name + " on " + path);
            return c;
        }
    }
}
