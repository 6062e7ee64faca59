// Stand-in for the game: SE_Finder, the status effect of the wishbone that beeps near buried things.
public class SE_Finder : SE_Stats
{
    public float m_closeFrequency = 1f;
    public float m_distantFrequency = 5f;
    float m_pingTimer;
    Beacon m_beacon;
}
