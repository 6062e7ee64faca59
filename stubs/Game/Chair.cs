// Stand-in for the game: Chair, a seat a character attaches to.
using UnityEngine;

public class Chair : MonoBehaviour
{
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inUse;

    public bool IsInUse() => m_inUse;
}
