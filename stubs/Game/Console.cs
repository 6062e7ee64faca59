// Stand-in for the game: Console, the in-game console window (a Terminal); the stand-in has it closed unless the host opens it.
public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    void Awake() { instance = this; InitTerminal(); }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
