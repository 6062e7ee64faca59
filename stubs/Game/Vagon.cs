// Stand-in for the game: Vagon, the cart.
using UnityEngine;

public class Vagon : MonoBehaviour
{
    public bool m_inUse;
    public bool InUse() => m_inUse;
}
