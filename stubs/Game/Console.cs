// Stand-in for the game: Console, the in-game console window (a Terminal) and whether it is open.
public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;
    void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}
