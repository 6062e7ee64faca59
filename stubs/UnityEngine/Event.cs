// Stand-in for the Unity engine: UnityEngine.Event, the IMGUI event of the current OnGUI pass.
namespace UnityEngine
{
    public class Event
    {
        /// <summary>
        /// Outside the GUI passes current stays a Layout event, while Unity's Event.current is null
        /// outside OnGUI.
        /// </summary>
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };
        EventType kind;
        public EventType type { get => kind; set { kind = value; if (value != EventType.Used) rawType = value; } }
        public EventType rawType { get; private set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        Vector2 screenPoint = new Vector2(-1f, -1f);
        public Vector2 mousePosition { get => GUI.ToLogical(screenPoint); set => screenPoint = value; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public bool command { get; set; }
        public void Use() => type = EventType.Used;
    }
}
