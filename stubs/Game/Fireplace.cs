// Stand-in for the game: Fireplace, a fire that burns fuel.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Fuel lives in the ZDO, and only the owner burns it down, one unit every m_secPerFuel seconds.
/// The flame object follows IsBurning, which infinite fuel keeps true.
/// </summary>
public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public bool m_disableCoverCheck;
    public float m_coverCheckOffset = 0.5f;
    public ItemDrop m_fuelItem;
    public SmokeSpawner m_smokeSpawner;
    public float m_igniteInterval;
    public float m_igniteChance;
    public float m_igniteCapsuleRadius;
    public Vector3 m_igniteCapsuleStart;
    public Vector3 m_igniteCapsuleEnd;
    public GameObject m_enabledObject;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, 0f);
    }
    void Update()
    {
        // The flames (and their burning area) show while the fire burns.
        if (m_enabledObject != null && m_enabledObject.activeSelf != IsBurning()) m_enabledObject.SetActive(IsBurning());
        if (m_infiniteFuel || m_nview == null || !m_nview.IsOwner()) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (fuel > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
    }
    public bool IsBurning() => m_infiniteFuel || (m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f);
    public void SetFuel(float fuel) { if (m_nview != null && m_nview.GetZDO() != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel)); }
    public bool CanIgnite() => m_igniteInterval > 0f;
}
