// Stand-in for the game: PrivateArea, a ward that keeps others out of its radius.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabled = true;
    public long m_owner;

    void Awake() => s_allAreas.Add(this);
    void OnDestroy() => s_allAreas.Remove(this);
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (var a in s_allAreas)
            if (a.m_enabled && a.m_owner != me && Vector3.Distance(a.transform.position, point) < a.m_radius + radius) return false;
        return true;
    }
}
