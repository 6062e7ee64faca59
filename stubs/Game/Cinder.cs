// Stand-in for the game: Cinder, a burning ember that sets things alight.
using UnityEngine;

public class Cinder : MonoBehaviour
{
    public static bool CanBurn(Collider collider, Vector3 point, out bool isTerrain, float chanceMultiplier = 1f)
    {
        isTerrain = false;
        return collider != null && collider.GetComponentInParent<WearNTear>() != null && collider.GetComponentInParent<WearNTear>().m_materialType == WearNTear.MaterialType.Wood;
    }
}
