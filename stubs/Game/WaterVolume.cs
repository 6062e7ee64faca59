// Stand-in for the game: WaterVolume, a body of water with its surface height.
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
    public float m_surfaceHeight = 30f;
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => m_surfaceHeight;
}
