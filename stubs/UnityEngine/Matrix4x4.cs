// Stand-in for the Unity engine: UnityEngine.Matrix4x4 (column vectors, as Unity).
namespace UnityEngine
{
    public struct Matrix4x4
    {
        readonly float[] m;
        /// <summary>
        /// A default Matrix4x4 has no array and reads as identity here, while default(Matrix4x4) in
        /// Unity is all zeros.
        /// </summary>
        float Get(int r, int c) => m == null ? (r == c ? 1f : 0f) : m[r * 4 + c];
        public float this[int row, int column] => Get(row, column);
        Matrix4x4(float[] values) { m = values; }
        public static Matrix4x4 identity => new Matrix4x4(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        public static Matrix4x4 Scale(Vector3 s) => new Matrix4x4(new float[] { s.x, 0, 0, 0, 0, s.y, 0, 0, 0, 0, s.z, 0, 0, 0, 0, 1 });
        public static Matrix4x4 Translate(Vector3 t) => new Matrix4x4(new float[] { 1, 0, 0, t.x, 0, 1, 0, t.y, 0, 0, 1, t.z, 0, 0, 0, 1 });
        public static Matrix4x4 Rotate(Quaternion q)
        {
            var x = q * Vector3.right; var y = q * Vector3.up; var z = q * Vector3.forward;
            return new Matrix4x4(new float[] { x.x, y.x, z.x, 0, x.y, y.y, z.y, 0, x.z, y.z, z.z, 0, 0, 0, 0, 1 });
        }
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => Translate(pos) * Rotate(q) * Scale(s);
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new float[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { float s = 0; for (int k = 0; k < 4; k++) s += a.Get(i, k) * b.Get(k, j); r[i * 4 + j] = s; }
            return new Matrix4x4(r);
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            Get(0, 0) * p.x + Get(0, 1) * p.y + Get(0, 2) * p.z + Get(0, 3),
            Get(1, 0) * p.x + Get(1, 1) * p.y + Get(1, 2) * p.z + Get(1, 3),
            Get(2, 0) * p.x + Get(2, 1) * p.y + Get(2, 2) * p.z + Get(2, 3));
        /// <summary>
        /// There is no perspective divide here, unlike Unity, so only affine matrices give the same
        /// point.
        /// </summary>
        public Vector3 MultiplyPoint(Vector3 p) => MultiplyPoint3x4(p);
    }
}
