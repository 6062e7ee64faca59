// Stand-in for the Unity engine: UnityEngine.GUILayoutOption, a size hint for a laid-out control.
namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(string kind, object value) { Kind = kind; Value = value; }
        internal string Kind { get; }
        internal object Value { get; }
    }
}
