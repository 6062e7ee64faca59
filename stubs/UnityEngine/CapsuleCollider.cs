// Stand-in for the Unity engine: UnityEngine.CapsuleCollider (direction 0 = X, 1 = Y, 2 = Z).
namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBox
        {
            get { var s = Vector3.one * (radius * 2f); s[direction] = Mathf.Max(height, radius * 2f); return new Bounds(center, s); }
        }
    }
}
