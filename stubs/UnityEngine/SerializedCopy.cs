// Stand-in for the Unity engine's serializer as Instantiate uses it: a clone gets fresh field initialisers, then the serialized fields (public or [SerializeField], deep for arrays, lists and [Serializable] classes) are copied and references into the copied hierarchy are pointed at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class SerializedCopy
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(All))
                {
                    if (f.IsInitOnly || Skipped(f) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    bool engine = t.Assembly == typeof(Object).Assembly && t.Namespace == "UnityEngine";
                    if (engine || f.IsPublic || f.IsDefined(typeof(SerializeField), false)) yield return f;
                }
        }

        static bool Skipped(FieldInfo f) => f.IsDefined(typeof(NonSerializedAttribute), false);

        internal static void CopyFields(object from, object to)
        {
            foreach (var f in Fields(from.GetType())) f.SetValue(to, Copy(f.GetValue(from), 0));
        }

        static object Copy(object v, int depth)
        {
            if (v == null || v is Object || v is string || depth > 8) return v;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum) return v;
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                for (int i = 0; i < c.Length; i++) c.SetValue(Copy(a.GetValue(i), depth + 1), i);
                return c;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) list.Add(Copy(e, depth + 1));
                return list;
            }
            if (!t.IsValueType && t.IsDefined(typeof(SerializableAttribute), false))
            {
                object c;
                try { c = Activator.CreateInstance(t, true); } catch (MissingMethodException) { return v; }
                // Copies every instance field not marked [NonSerialized], private ones included;
                // Unity copies only public or [SerializeField] fields of a [Serializable] class.
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!Skipped(f)) f.SetValue(c, Copy(f.GetValue(v), depth + 1));
                return c;
            }
            return v;
        }

        internal static void Remap(object target, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(target.GetType()))
            {
                var v = f.GetValue(target);
                // Remapping reaches only fields and list or array elements that hold an Object
                // directly, not Objects inside nested [Serializable] classes, which Unity also
                // remaps.
                if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(target, n); }
                else if (v is IList list && !(v is string))
                    for (int i = 0; i < list.Count; i++)
                        if (list[i] is Object e && map.TryGetValue(e, out var n)) list[i] = n;
            }
        }
    }
}
