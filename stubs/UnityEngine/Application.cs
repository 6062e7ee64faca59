// Stand-in for the Unity engine: UnityEngine.Application.
namespace UnityEngine
{
    public static class Application
    {
        public static bool isFocused { get; set; } = true;
        public static bool isPlaying => true;
        public static string version { get; set; } = "0.0.0";
        /// <summary>
        /// Working directory, not Unity's data folder.
        /// </summary>
        public static string persistentDataPath => System.IO.Directory.GetCurrentDirectory();
    }
}
