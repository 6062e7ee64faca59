// Stand-in for the game: Ship, a boat.
using UnityEngine;

public class Ship : MonoBehaviour
{
    public BoxCollider m_floatCollider;
    public GameObject m_sailObject;
    public GameObject m_mastObject;
    public ShipControlls m_shipControlls;
}
