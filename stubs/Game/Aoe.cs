// Stand-in for the game: Aoe, an area that hurts what stands in it (a blast, a poison cloud).
using UnityEngine;

public class Aoe : MonoBehaviour
{
    public bool m_dodgeable;
    public float m_radius = 4f;
    public HitData.DamageTypes m_damage;
    public float m_hitInterval = 1f;
    public bool m_hitAfterTtl;
    public float m_ttl = 4f;
    public float m_activationDelay;
    public bool m_useTriggers;
}
