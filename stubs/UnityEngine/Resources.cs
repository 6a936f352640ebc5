// Stand-in for Unity's Resources and TextAsset (not Unity): assets come from the Resources/ folder beside the
// running assembly: text files as TextAsset, `<path>.prefab.json` views (see ViewLoader), `<path>.asset.json` placeholders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }
        public string text => new UTF8Encoding(false).GetString(m_Bytes).TrimStart('\uFEFF');
        public override string ToString() => text;
    }

    public static class Resources
    {
        static readonly string[] TextExtensions = { ".txt", ".csv", ".json", ".bytes", ".xml", ".html", ".htm", ".yaml", ".fnt" };
        static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>();
        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        internal static void Clear() => s_Cache.Clear();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string b = Path.Combine(Root, path.Replace('\\', '/').TrimStart('/'));
            bool wantsView = type == typeof(Object) || type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type);
            if (wantsView && File.Exists(b + ".prefab.json"))
            {
                var go = (GameObject)Cached(b + ".prefab.json", f => ViewLoader.Load(f));
                if (go == null || type == typeof(Object) || type == typeof(GameObject)) return go;
                return go.GetComponent(type);
            }
            if (type == typeof(Object) || type == typeof(TextAsset))
                foreach (string ext in TextExtensions)
                    if (File.Exists(b + ext))
                        return Cached(b + ext, f => new TextAsset(File.ReadAllBytes(f)) { name = Path.GetFileName(path) });
            if (File.Exists(b + ".asset.json"))
            {
                Object o = Cached(b + ".asset.json|" + type.FullName, _ => LoadAsset(b + ".asset.json", type, Path.GetFileName(path)));
                return type.IsInstanceOfType(o) ? o : null;
            }
            return null;
        }

        static Object Cached(string key, Func<string, Object> make)
        {
            if (s_Cache.TryGetValue(key, out Object o) && o != null) return o;
            o = make(key.Split('|')[0]);
            s_Cache[key] = o;
            return o;
        }

        static Object LoadAsset(string file, Type type, string name)
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file), ViewLoader.JsonOptions);
            JsonElement e = doc.RootElement;
            if (e.TryGetProperty("$type", out JsonElement tn)) type = TypeNames.Find(tn.GetString()) ?? type;
            if (type.IsAbstract || type == typeof(Object)) return null;
            var o = (Object)Activator.CreateInstance(type, true);
            o.name = name;
            ViewLoader.ApplyFields(o, e, null);
            if (o is ScriptableObject so) PlayerLoop.ScriptableAwake(so);
            return o;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        static Object[] LoadAll(string path, Type type)
        {
            string dir = Path.Combine(Root, (path ?? "").Replace('\\', '/').TrimStart('/'));
            if (!Directory.Exists(dir)) { Object one = Load(path, type); return one != null ? new[] { one } : new Object[0]; }
            var result = new List<Object>();
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string rel = Path.GetRelativePath(Root, f).Replace('\\', '/');
                string p = rel.EndsWith(".prefab.json") ? rel[..^12] : rel.EndsWith(".asset.json") ? rel[..^11] : Path.ChangeExtension(rel, null);
                Object o = Load(p, type);
                if (o != null && !result.Contains(o)) result.Add(o);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Unity returns one of its built-in assets; this stub makes an empty instance of T named
        /// after the path's file name, one per path and type.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)Cached("builtin:" + path + "|" + typeof(T).FullName, _ =>
        {
            var o = (Object)Activator.CreateInstance(typeof(T), true);
            o.name = Path.GetFileNameWithoutExtension(path);
            return o;
        });

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var r = new List<T>();
            foreach (GameObject go in GameObject.s_All.ToArray())
            {
                if (go.m_Destroyed) continue;
                if (go is T g) r.Add(g);
                foreach (Component c in go.m_Components) if (c is T t && !c.m_Destroyed) r.Add(t);
            }
            foreach (Object o in s_Cache.Values) if (o is T t && !(o is GameObject) && o != null && !r.Contains(t)) r.Add(t);
            return r.ToArray();
        }

    }
}
