// Stand-in for the game: EnvMan, day and night, weather and wind; time runs from ZNet's clock.
using System;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    [Serializable]
    public class EnvSetup { public string m_name = "Clear"; public bool m_isWet; public bool m_isCold; public bool m_isFreezing; public float m_windMin = 0.1f; public float m_windMax = 0.3f; }

    public static EnvMan instance;
    public long m_dayLengthSec = 1800L;
    public EnvSetup m_currentEnv = new EnvSetup();
    public Vector3 m_windDir = Vector3.forward;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    double Seconds() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public int GetDay() => (int)(Seconds() / m_dayLengthSec);
    public float GetDayFraction() => (float)(Seconds() % m_dayLengthSec / m_dayLengthSec);
    public static bool IsNight() { if (instance == null) return false; float f = instance.GetDayFraction(); return f < 0.25f || f > 0.75f; }
    public static bool CanSleep() => IsNight();
    public static bool IsWet() => instance != null && instance.m_currentEnv.m_isWet;
    public static bool IsCold() => instance != null && instance.m_currentEnv.m_isCold;
    public static bool IsFreezing() => instance != null && instance.m_currentEnv.m_isFreezing;
    /// <summary>
    /// Always false in this stub, unlike the game, where it is true while sleeping skips the night.
    /// </summary>
    public bool IsTimeSkipping() => false;
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public Heightmap.Biome GetCurrentBiome() => Player.m_localPlayer != null ? Heightmap.FindBiome(Player.m_localPlayer.transform.position) : Heightmap.Biome.Meadows;
    public float GetWindIntensity() => (m_currentEnv.m_windMin + m_currentEnv.m_windMax) / 2f;
    public Vector3 GetWindDir() => m_windDir;
}
