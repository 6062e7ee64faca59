// Stand-in for the game: SmokeSpawner, a part of a station.
using UnityEngine;

public class SmokeSpawner : MonoBehaviour
{
    public float m_testRadius = 0.5f;
    public LayerMask m_testMask;
    public bool m_blocked;
    public bool IsBlocked() => m_blocked;
}
