// Stand-in for Unity's serializer rules (not Unity): which fields are serialized, type lookup by name,
// and the deep copy that Instantiate makes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
#pragma warning disable SYSLIB0050 // the Serializable/NonSerialized flags are what Unity reads

namespace UnityEngine
{
    internal static class SerializedFields
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Assembly s_Mine = typeof(Object).Assembly;
        const int MaxDepth = 10;

        /// <summary>Serialized fields of a type, base types first. Stand-in types serialize all their plain fields.</summary>
        internal static FieldInfo[] Of(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] f)) return f;
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
                f = chain.SelectMany(t => t.GetFields(Declared)).Where(IsSerialized).ToArray();
                return s_Fields[type] = f;
            }
        }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0) return false;
            bool standIn = f.DeclaringType.Assembly == s_Mine;
            if (!standIn && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            return IsSerializableType(f.FieldType);
        }

        internal static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && IsSerializableType(t.GetElementType());
            if (IsList(t)) return IsSerializableType(t.GetGenericArguments()[0]);
            if (t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t) || t.IsPointer) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return (t.Attributes & TypeAttributes.Serializable) != 0 || (t.IsValueType && t.Assembly == s_Mine);
        }

        internal static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        internal static bool IsPlainClass(Type t) => t.IsClass && !t.IsArray && !IsList(t) && t != typeof(string) && !typeof(Object).IsAssignableFrom(t);

        /// <summary>Unity's serializer never leaves a serialized class, array or list null.</summary>
        internal static object DefaultFor(Type t, int depth)
        {
            if (depth > MaxDepth) return null;
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (IsList(t)) return Activator.CreateInstance(t);
            if (IsPlainClass(t) && !t.IsAbstract) return Activator.CreateInstance(t, true);
            return null;
        }

        internal static void CopyFields(object src, object dst, Func<Object, Object> remap, int depth = 0)
        {
            foreach (FieldInfo f in Of(src.GetType()))
                f.SetValue(dst, Copy(f.GetValue(src), f.FieldType, remap, depth + 1));
        }

        static object Copy(object v, Type declared, Func<Object, Object> remap, int depth)
        {
            if (v == null) return declared == typeof(string) ? null : DefaultFor(declared, depth);
            if (v is Object o) return remap(o);
            Type t = v.GetType();
            if (t.IsValueType || v is string) return v;
            if (depth > MaxDepth) return null;
            if (v is Array a)
            {
                Type et = t.GetElementType();
                Array r = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(Copy(a.GetValue(i), et, remap, depth + 1), i);
                return r;
            }
            if (IsList(t))
            {
                Type et = t.GetGenericArguments()[0];
                var r = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) r.Add(Copy(e, et, remap, depth + 1));
                return r;
            }
            if (!IsSerializableType(t)) return v;
            // The value's own runtime type is copied; Unity's serializer, outside
            // SerializeReference, rebuilds a plain-class field as its declared type, dropping any
            // subclass.
            object inst = Activator.CreateInstance(t, true);
            CopyFields(v, inst, remap, depth);
            return inst;
        }
    }

    internal static class TypeNames
    {
        static Dictionary<string, Type> s_Types;
        static int s_AssemblyCount;

        internal static Type Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            int count = AppDomain.CurrentDomain.GetAssemblies().Length;
            if (s_Types == null || (s_AssemblyCount != count && !s_Types.ContainsKey(name)))
            {
                var d = new Dictionary<string, Type>();
                foreach (Type t in StandInPlayer.GameTypes())
                {
                    d[t.FullName] = t;
                    d.TryAdd(t.Name, t);
                }
                s_Types = d;
                s_AssemblyCount = count;
            }
            return s_Types.TryGetValue(name, out Type r) ? r : Type.GetType(name);
        }
    }
}
