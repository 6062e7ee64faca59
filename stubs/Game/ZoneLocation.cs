// Stand-in for the game: ZoneSystem's placed-location description.
public class ZoneLocation
{
    public string m_prefabName = "";
    public bool m_enable = true;
    public float m_exteriorRadius = 20f;
}
