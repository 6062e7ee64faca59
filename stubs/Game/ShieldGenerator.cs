// Stand-in for the game: ShieldGenerator, a dome that keeps attacks out.
using System.Collections.Generic;
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    static readonly List<ShieldGenerator> s_instances = new List<ShieldGenerator>();
    public float m_radius = 20f;

    void Awake() => s_instances.Add(this);
    void OnDestroy() => s_instances.Remove(this);

    public static bool IsInsideShield(Vector3 point)
    {
        foreach (var s in s_instances) if (s != null && Vector3.Distance(s.transform.position, point) < s.m_radius) return true;
        return false;
    }
}
