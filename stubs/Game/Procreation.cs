// Stand-in for the game: Procreation, tamed animals breeding while few of them are near.
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public int m_maxCreatures = 4;
}
