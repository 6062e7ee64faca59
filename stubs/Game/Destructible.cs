// Stand-in for the game: Destructible, a thing that breaks after enough damage.
using UnityEngine;

public class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
}
