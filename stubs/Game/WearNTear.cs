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
    public void OnPlaced() => m_nview?.GetZDO()?.Set(ZDOVars.s_health, m_health);
    public void Remove(bool blockDrop = false) { if (m_nview != null) m_nview.Destroy(); else Destroy(gameObject); }
}
