// Stand-in for the game: SimulationDistance, how many zones around the player are active and loaded.
public struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_distantEnabled;
    public int NearSimulationDistance => m_area;
    public bool IsClassic => !m_distantEnabled;
    public SimulationDistance(int area, int distantArea, bool distantEnabled) { m_area = area; m_distantArea = distantArea; m_distantEnabled = distantEnabled; }
}
