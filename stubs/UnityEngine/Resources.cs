// Stand-in for the Unity engine: UnityEngine.Resources; finds loaded objects of a type, active or not.
namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID);
    }
}
