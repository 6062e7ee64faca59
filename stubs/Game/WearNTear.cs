// Stand-in for the game: WearNTear, the health and support of a built piece.
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public Vector3 m_comOffset;
    public bool m_forceCorrectCOMCalculation;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public float m_roofCheckOffset;
    ZNetView m_nview;
    float m_support;
    static readonly System.Collections.Generic.List<WearNTear> s_all = new System.Collections.Generic.List<WearNTear>();

    void Awake() { m_nview = GetComponent<ZNetView>(); s_all.Add(this); }
    void OnDestroy() => s_all.Remove(this);
    // The game's material support: the most it holds, the least it needs, the share lost up or sideways.
    void Material(out float max, out float min, out float vertical, out float horizontal)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: max = 1000f; min = 100f; vertical = 0.125f; horizontal = 1f; break;
            case MaterialType.Iron: max = 1500f; min = 20f; vertical = 0.077f; horizontal = 0.07f; break;
            case MaterialType.HardWood: max = 140f; min = 10f; vertical = 0.0833f; horizontal = 0.1f; break;
            default: max = 100f; min = 10f; vertical = 0.1f; horizontal = 0.15f; break;
        }
    }
    // With its bottom on the ground a piece has full support; above it, the best support of a piece it
    // rests on or leans against, less the loss for the step up or sideways.
    void UpdateSupport()
    {
        Material(out float max, out float min, out float vertical, out float horizontal);
        Vector3 p = transform.position;
        var box = GetComponentInChildren<Collider>();
        if ((box != null ? box.bounds.min.y : p.y) - ZoneSystem.instance.GetGroundHeight(p) < 0.5f) { m_support = max; return; }
        float best = 0f;
        foreach (var other in s_all)
        {
            if (other == this || other == null || !other.m_supports || other.transform.position.y > p.y + 0.1f) continue;
            Vector3 d = p - other.transform.position;
            if (d.magnitude > 2.5f) continue;
            bool up = new Vector2(d.x, d.z).magnitude < 0.5f;
            best = Mathf.Max(best, other.m_support - max * (up ? vertical : horizontal));
        }
        m_support = Mathf.Min(best, max);
    }
    bool HaveSupport() { Material(out _, out float min, out _, out _); return m_support >= min; }
    float GetSupport() => m_support;
    float Health() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetHealthPercentage() => m_health <= 0f ? 1f : Mathf.Clamp01(Health() / m_health);
    public bool Repair()
    {
        if (Health() >= m_health) return false;
        m_nview?.GetZDO()?.Set(ZDOVars.s_health, m_health);
        return true;
    }
    public void OnPlaced() { m_nview?.GetZDO()?.Set(ZDOVars.s_health, m_health); UpdateSupport(); }
    public void Remove(bool blockDrop = false) { if (m_nview != null) m_nview.Destroy(); else Destroy(gameObject); }
}
