// Stand-in for Unity's JsonUtility (not Unity): public and [SerializeField] fields of [Serializable] types,
// nested classes, arrays and List<T>, enums as ints; no properties, no dictionaries.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj, 0);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in SerializedFields.Of(obj.GetType()))
            {
                object v = f.GetValue(obj);
                if (v == null && f.FieldType != typeof(string)) v = SerializedFields.DefaultFor(f.FieldType, depth + 1);
                if (v == null && SerializedFields.IsPlainClass(f.FieldType)) continue;
                w.WritePropertyName(f.Name);
                WriteValue(w, v, depth + 1);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, int depth)
        {
            switch (v)
            {
                case null: w.WriteStringValue(""); return;
                case string s: w.WriteStringValue(s); return;
                case bool b: w.WriteBooleanValue(b); return;
                case float f: w.WriteNumberValue(f); return;
                case double d: w.WriteNumberValue(d); return;
                case Enum e: w.WriteNumberValue(System.Convert.ToInt64(e)); return;
                case Object o: w.WriteStartObject(); w.WriteNumber("instanceID", o.GetInstanceID()); w.WriteEndObject(); return;
            }
            Type t = v.GetType();
            if (t.IsPrimitive) { w.WriteNumberValue(System.Convert.ToInt64(v)); return; }
            if (v is IList list)
            {
                w.WriteStartArray();
                foreach (object e in list) WriteValue(w, e, depth + 1);
                w.WriteEndArray();
                return;
            }
            WriteObject(w, v, depth);
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            // A new instance is made for any type T here, MonoBehaviour and ScriptableObject types
            // included, while Unity's FromJson throws an ArgumentException for those and requires
            // FromJsonOverwrite.
            object o = Activator.CreateInstance(typeof(T), true);
            Overwrite(json, o);
            return (T)o;
        }

        /// <summary>
        /// Filling an existing object is private in this stub, while Unity offers it publicly as
        /// FromJsonOverwrite.
        /// </summary>
        static void Overwrite(string json, object objectToOverwrite)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json, ViewLoader.JsonOptions);
                ReadObject(doc.RootElement, objectToOverwrite);
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        static void ReadObject(JsonElement e, object target)
        {
            if (e.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must be an object");
            foreach (FieldInfo f in SerializedFields.Of(target.GetType()))
                if (e.TryGetProperty(f.Name, out JsonElement v)) f.SetValue(target, ReadValue(v, f.FieldType, f.GetValue(target)));
        }

        static object ReadValue(JsonElement v, Type t, object existing)
        {
            if (typeof(Object).IsAssignableFrom(t)) return existing;
            if (v.ValueKind == JsonValueKind.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
            if (t == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);
            if (t.IsEnum) return v.ValueKind == JsonValueKind.String ? Enum.Parse(t, v.GetString(), true) : Enum.ToObject(t, v.GetInt64());
            if (t.IsPrimitive)
            {
                if (t == typeof(float)) return v.GetSingle();
                if (t == typeof(double)) return v.GetDouble();
                if (t == typeof(long)) return v.TryGetInt64(out long l) ? l : (long)v.GetDouble();
                return System.Convert.ChangeType(v.GetDouble(), t);
            }
            if (t.IsArray && v.ValueKind == JsonValueKind.Array)
            {
                Type et = t.GetElementType();
                Array a = Array.CreateInstance(et, v.GetArrayLength());
                int i = 0;
                foreach (JsonElement x in v.EnumerateArray()) a.SetValue(ReadValue(x, et, null), i++);
                return a;
            }
            if (SerializedFields.IsList(t) && v.ValueKind == JsonValueKind.Array)
            {
                Type et = t.GetGenericArguments()[0];
                var l = (IList)Activator.CreateInstance(t);
                foreach (JsonElement x in v.EnumerateArray()) l.Add(ReadValue(x, et, null));
                return l;
            }
            if (v.ValueKind == JsonValueKind.Object)
            {
                object o = existing ?? Activator.CreateInstance(t, true);
                ReadObject(v, o);
                return o;
            }
            return existing;
        }
    }
}
