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

    void Awake() => m_nview = GetComponent<ZNetView>();
    float Health() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetHealthPercentage() => m_health <= 0f ? 1f : Mathf.Clamp01(Health() / m_health);
    public bool Repair()
    {
        if (Health() >= m_health) return false;
        m_nview?.GetZDO()?.Set(ZDOVars.s_health, m_health);
        return true;
    }
    // Support as the game keeps it: full where the piece stands on the ground, else the best support of
    // a supporting piece it touches less the material's loss; too little support and it would fall.
    float m_support = -1f;
    float MaxSupport() => m_materialType == MaterialType.Stone ? 1000f : 100f;
    float MinSupport() => m_materialType == MaterialType.Stone ? 100f : 10f;
    float GetSupport() { if (m_support < 0f) UpdateSupport(); return m_support; }
    bool HaveSupport() => GetSupport() >= MinSupport();
    void UpdateSupport()
    {
        m_support = 0f;
        var colliders = GetComponentsInChildren<Collider>();
        if (colliders.Length == 0) { m_support = MaxSupport(); return; }
        var box = colliders[0].bounds;
        foreach (var c in colliders) box.Encapsulate(c.bounds);
        if (box.min.y <= WorldGenerator.instance.GetHeight(box.center.x, box.center.z) + 0.5f) { m_support = MaxSupport(); return; }
        var found = new Collider[64];
        int n = Physics.OverlapBoxNonAlloc(box.center, box.extents + Vector3.one * 0.1f, found, Quaternion.identity, LayerMask.GetMask("piece"));
        for (int i = 0; i < n; i++)
        {
            var c = found[i];
            var other = c.GetComponentInParent<WearNTear>();
            if (other != null && other != this && other.m_supports && other.m_support >= 0f && c.bounds.center.y < box.center.y)
                m_support = Mathf.Max(m_support, Mathf.Min(other.m_support, MaxSupport()) - MaxSupport() * 0.1f);
        }
    }
    public void OnPlaced() => m_nview?.GetZDO()?.Set(ZDOVars.s_health, m_health);
    public void Remove(bool blockDrop = false) { if (m_nview != null) m_nview.Destroy(); else Destroy(gameObject); }
}
