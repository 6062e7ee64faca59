// Stand-in for the game: SpawnAbility, an attack that spawns things around the attacker.
using UnityEngine;

public class SpawnAbility : MonoBehaviour
{
    public float m_spawnRadius = 3f;
    public float m_initialSpawnDelay;
    public float m_preSpawnDelay;
}
