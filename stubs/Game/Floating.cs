// Stand-in for the game: Floating, things that float; also where the water surface is.
using UnityEngine;

public class Floating : MonoBehaviour
{
    public bool m_inTar;
    public bool IsInTar() => m_inTar;
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut) => previousAndOut != null ? previousAndOut.GetWaterSurface(p) : GetLiquidLevel(p);
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
}
