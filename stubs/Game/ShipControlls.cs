// Stand-in for the game: ShipControlls, the helm of a ship.
using UnityEngine;

public class ShipControlls : MonoBehaviour
{
    public Transform m_attachPoint;
}
