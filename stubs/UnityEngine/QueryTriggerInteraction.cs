// Stand-in for the Unity engine: UnityEngine.QueryTriggerInteraction.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
}
