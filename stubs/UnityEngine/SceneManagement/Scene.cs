// Stand-in for the Unity engine: UnityEngine.SceneManagement.Scene.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
        public bool isLoaded => true;
    }
}
