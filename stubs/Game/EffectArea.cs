// Stand-in for the game: EffectArea, a sphere that marks a fire, a base, a warm or burning area.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The lookup scans a static list of registered areas and returns the first active one that matches
/// the type and distance.
/// </summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type;
    public string m_statusEffect = "";
    public float m_radius = 3f;

    void Awake() => s_allAreas.Add(this);
    void OnDestroy() => s_allAreas.Remove(this);

    public float GetRadius() => m_radius;
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (var a in s_allAreas)
            if (a != null && a.isActiveAndEnabled && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) < a.m_radius + radius) return a;
        return null;
    }
    public static bool IsPointPlus025InsideBurningArea(Vector3 p) => IsPointInsideArea(p + Vector3.up * 0.25f, Type.Burning) != null;
}
