// Stand-in for the game: PlayerProfile, the saved player character.
public class PlayerProfile
{
    public string m_playerName = "Player";
    public int m_saved;
    public string GetName() => m_playerName;
    public UnityEngine.Vector3 m_customSpawnPoint;
    public bool m_haveCustomSpawnPoint;
    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public UnityEngine.Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;
    /// <summary>
    /// One spawn point is kept here; the game keeps one for each world.
    /// </summary>
    public void SetCustomSpawnPoint(UnityEngine.Vector3 point) { m_customSpawnPoint = point; m_haveCustomSpawnPoint = true; }
}
