// Stand-in for the Unity engine: UnityEngine.SceneManagement.SceneManager; one scene, always loaded.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene("main");
    }
}
