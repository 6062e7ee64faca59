// Stand-in for the Unity engine: UnityEngine.Camera; a pinhole projection from its transform onto Screen.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// Whole screen here; Unity uses the camera's viewport rect, which may be smaller.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public static Camera main { get { foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID)) if (c.enabled && c.CompareTag("MainCamera")) return c; return null; } }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = transform.InverseTransformDirection(position - transform.position);
            float f = pixelHeight * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(local.z) < 1e-6f) return new Vector3(pixelWidth * 0.5f, pixelHeight * 0.5f, local.z);
            return new Vector3(pixelWidth * 0.5f + local.x / local.z * f, pixelHeight * 0.5f + local.y / local.z * f, local.z);
        }
    }
}
