// Stand-in for the Unity engine: UnityEngine.ExitGUIException, thrown to leave the current OnGUI pass.
namespace UnityEngine
{
    public sealed class ExitGUIException : System.Exception { }
}
