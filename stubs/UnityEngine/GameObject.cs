// Stand-in for the Unity engine: UnityEngine.GameObject, holding components, a transform and the active flag.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        bool building;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; transform = new Transform(); Attach(transform); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag, while Unity throws when a tag is not defined in its tag
        /// list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (!was && activeInHierarchy) Activated();
            else if (was && !activeInHierarchy) Deactivated();
        }

        public static GameObject Find(string name)
        {
            // Matches the whole name only; Unity's Find also accepts a hierarchy path of names
            // separated by slashes.
            foreach (var o in Live.ToArray()) if (o is GameObject g && g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (!building && activeInHierarchy) c.Activated();
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (!c.destroyed && c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in components) if (!c.destroyed && c.GetType().Name == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in components) if (!c.destroyed && c is T t) l.Add(t); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children) { var t = child.gameObject.GetComponentInChildren<T>(includeInactive); if (t != null) return t; }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); CollectChildren(l, includeInactive); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); CollectChildren(results, false); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); CollectChildren(results, includeInactive); }
        void CollectChildren<T>(List<T> l, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            l.AddRange(GetComponents<T>());
            foreach (var child in transform.children) child.gameObject.CollectChildren(l, includeInactive);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        /// <summary>
        /// Collects from inactive objects too, while Unity's parameterless GetComponentsInParent
        /// leaves out components on inactive objects.
        /// </summary>
        public T[] GetComponentsInParent<T>() { var l = new List<T>(); for (var t = transform; t != null; t = t.parent) l.AddRange(t.gameObject.GetComponents<T>()); return l.ToArray(); }

        internal void Activated()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToArray()) if (!c.destroyed) c.Activated();
            foreach (var child in transform.children.ToArray()) child.gameObject.Activated();
        }
        void Deactivated()
        {
            foreach (var c in components.ToArray()) if (!c.destroyed) c.Deactivated();
            foreach (var child in transform.children.ToArray()) if (child.gameObject.activeSelf) child.gameObject.Deactivated();
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map, Transform parent)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, building = true };
            copy.active = active;
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in components)
            {
                if (c is Transform || c.destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                SerializedCopy.CopyFields(c, cc);
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in transform.children.ToArray()) child.gameObject.CloneTree(map, copy.transform);
            copy.building = false;
            return copy;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            bool was = activeInHierarchy;
            foreach (var c in components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            transform.SetParent(null, true);
            transform.DestroyNow();
            base.DestroyNow();
        }
        internal void Detach(Component c) => components.Remove(c);
    }
}
