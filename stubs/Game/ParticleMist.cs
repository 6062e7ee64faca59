// Stand-in for the game: ParticleMist, the Mistlands mist; the stand-in world has none.
using UnityEngine;

public class ParticleMist : MonoBehaviour
{
    public static bool IsMistBlocked(Vector3 from, Vector3 to) => false;
}
