// Stand-in for the game: Bed, a bed: where its owner sleeps and respawns.
using UnityEngine;

public class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;

    public Vector3 GetSpawnPoint() => m_spawnPoint != null ? m_spawnPoint.position : transform.position;
}
