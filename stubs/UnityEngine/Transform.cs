// Stand-in for the Unity engine: UnityEngine.Transform, local position/rotation/scale under a parent, world values worked out.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        /// <summary>
        /// Out-of-range indices throw the list's ArgumentOutOfRangeException rather than Unity's
        /// UnityException.
        /// </summary>
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var pos = position; var rot = rotation;
            // There is no check against parenting to itself or a descendant, which Unity refuses.
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            // Only position and rotation are kept; localScale is left as is, whereas Unity also
            // adjusts local scale to keep the world scale.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale { get { var s = parentT == null ? Vector3.one : parentT.lossyScale; return Vector3.Scale(s, localScale); } }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale; var l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : l.x / s.x, s.y == 0 ? 0 : l.y / s.y, s.z == 0 ? 0 : l.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public Transform Find(string n)
        {
            var parts = n.Split('/'); var t = this;
            foreach (var part in parts) { Transform next = null; foreach (var c in t.children) if (c.name == part) { next = c; break; } if (next == null) return null; t = next; }
            return t;
        }
        public void LookAt(Vector3 worldPosition) { var d = worldPosition - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Transform target) => LookAt(target.position);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);
        public void Translate(Vector3 t) => position += rotation * t;
    }
}
