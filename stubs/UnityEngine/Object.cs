// Stand-in for the Unity engine: UnityEngine.Object, with Instantiate, Destroy, Find and the "destroyed is null" comparison.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal static readonly List<Object> Live = new List<Object>();
        readonly int id = ++nextId;
        string objectName = "";
        internal bool destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        internal virtual void DestroyNow() { destroyed = true; Live.Remove(this); }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// With no delay the object is destroyed at once here, while Unity defers it until after
        /// the current update loop, so it still exists for the rest of that frame.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f) StubHost.Later(Time.time + t, () => { if (!IsNull(obj)) obj.DestroyNow(); });
            else obj.DestroyNow();
        }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);
        /// <summary>
        /// The body is empty here, while in Unity this keeps the object alive when a new scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var o in Live.ToArray())
            {
                if (o is not T t || o.destroyed) continue;
                if (inactive == FindObjectsInactive.Exclude && o is Component c && !c.gameObject.activeInHierarchy) continue;
                if (inactive == FindObjectsInactive.Exclude && o is GameObject g && !g.activeInHierarchy) continue;
                found.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object { var all = FindObjectsByType<T>(FindObjectsSortMode.InstanceID); return all.Length > 0 ? all[0] : null; }
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, null, null, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, position, rotation, parent);
        public static Object Instantiate(Object original) => Clone(original, null, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, position, rotation, null);

        static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // An original that is neither a GameObject nor a Component is copied with
                // MemberwiseClone, so reference fields such as lists stay shared with the
                // original, unlike Unity's serialized copy.
                var copy = (Object)original.MemberwiseClone();
                copy.InitCopy();
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = source.CloneTree(map, parent);
            root.name = source.name + "(Clone)";
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            foreach (var pair in map) if (pair.Value is Component c && !(c is Transform)) SerializedCopy.Remap(c, map);
            root.Activated();
            return original is GameObject ? root : map[original];
        }

        void InitCopy() { typeof(Object).GetField("id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, ++nextId); destroyed = false; Live.Add(this); }
    }
}
