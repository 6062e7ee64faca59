// Stand-in for the Unity engine: UnityEngine.GUILayoutUtility, a rect reserved in the current layout; the stand-in lays nothing else out, so the rect has the asked size (or the Width/Height option given) at the left edge, below the rect reserved before it in the same event.
namespace UnityEngine
{
    public static class GUILayoutUtility
    {
        static Event pass;
        static float next;
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            if (options != null)
                foreach (var option in options)
                {
                    if (option == null || !(option.Value is float value)) continue;
                    if (option.Kind == "Width") width = value;
                    else if (option.Kind == "Height") height = value;
                }
            if (pass != Event.current) { pass = Event.current; next = 0f; }
            next += height;
            return new Rect(0f, next - height, width, height);
        }
    }
}
