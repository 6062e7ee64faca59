// Stand-in for the Unity engine: UnityEngine.GUILayoutUtility, a rect reserved in the current layout; the stand-in lays nothing out, so the rect has the asked size (or the Width/Height option given) at the origin.
namespace UnityEngine
{
    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            if (options != null)
                foreach (var option in options)
                {
                    if (option == null || !(option.Value is float value)) continue;
                    if (option.Kind == "Width") width = value;
                    else if (option.Kind == "Height") height = value;
                }
            return new Rect(0f, 0f, width, height);
        }
    }
}
