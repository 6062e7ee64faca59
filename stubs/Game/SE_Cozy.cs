// Stand-in for the game: SE_Cozy, the resting-by-the-fire effect that leads to rested.
public class SE_Cozy : SE_Stats
{
    public float m_delay = 10f;
}
