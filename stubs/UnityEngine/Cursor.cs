// Stand-in for the Unity engine: UnityEngine.Cursor.
namespace UnityEngine
{
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
