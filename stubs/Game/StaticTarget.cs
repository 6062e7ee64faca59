// Stand-in for the game: StaticTarget, a building piece a monster may attack.
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
    public Vector3 FindClosestPoint(Vector3 point) => transform.position;
}
