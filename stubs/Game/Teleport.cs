// Stand-in for the game: Teleport, a dungeon entrance that moves the user to its target point.
using UnityEngine;

public class Teleport : MonoBehaviour
{
    public Teleport m_targetPoint;
}
