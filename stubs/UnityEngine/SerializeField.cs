// Stand-in for the Unity engine: UnityEngine.SerializeField, marks a field Unity keeps.
namespace UnityEngine
{
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public sealed class SerializeField : System.Attribute { }
}
