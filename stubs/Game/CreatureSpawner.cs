// Stand-in for the game: CreatureSpawner, a point that spawns one creature.
using UnityEngine;

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_testRadius = 2f;
    public LayerMask m_testMask;
}
