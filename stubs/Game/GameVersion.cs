// Stand-in for the game: GameVersion, a major.minor.patch version.
public struct GameVersion
{
    public int m_major, m_minor, m_patch;
    public GameVersion(int major, int minor, int patch) { m_major = major; m_minor = minor; m_patch = patch; }
    public override string ToString() => m_major + "." + m_minor + "." + m_patch;
}
