// Stand-in for the game: Windmill, a part of a station.
using UnityEngine;

public class Windmill : MonoBehaviour
{
    public Transform m_propeller;
    public float m_minWindSpeed = 0.1f;

    // The wind's strength above the minimum, less the share of sky blocked around the propeller.
    public float GetPowerOutput()
    {
        float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        float power = Mathf.Clamp01((wind - m_minWindSpeed) / (1f - m_minWindSpeed));
        Vector3 at = m_propeller != null ? m_propeller.position : transform.position;
        Cover.GetCoverForPoint(at, out float cover, out _, 0.5f);
        return power * (1f - cover);
    }
}
