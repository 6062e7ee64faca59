// Stand-in for the game: Ragdoll, a dead body that drops its loot when it vanishes.
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public GameObject m_lootSpawnJoint;
    public bool m_dropItems = true;

    public Vector3 GetAverageBodyPosition() => m_lootSpawnJoint != null ? m_lootSpawnJoint.transform.position : transform.position;
}
