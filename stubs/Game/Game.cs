// Stand-in for the game: Game, the running session: world modifiers (rates) and the player profile.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_durabilityRate = 1f;
    public static float m_foodRate = 1f;
    public static float m_staminaRate = 1f;
    public static float m_moveStaminaRate = 1f;
    public static float m_staminaRegenRate = 1f;
    public static float m_skillGainRate = 1f;
    public static float m_resourceRate = 1f;
    public static float m_carryWeightRate = 1f;
    public static int m_worldLevel;
    PlayerProfile m_playerProfile = new PlayerProfile();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    /// <summary>
    /// Only counts the call in this stub, unlike the game, which writes the profile to disk.
    /// </summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool forceSave = false) => m_playerProfile.m_saved++;
    public int ScaleDrops(GameObject drop, int amount) => Mathf.Max(1, Mathf.RoundToInt(amount * m_resourceRate));
}
