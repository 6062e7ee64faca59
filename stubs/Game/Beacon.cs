// Stand-in for the game: Beacon, a buried thing the wishbone finds.
using UnityEngine;

public class Beacon : MonoBehaviour
{
    public float m_range = 20f;
}
