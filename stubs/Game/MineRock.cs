// Stand-in for the game: MineRock, a rock mined in hit areas.
using UnityEngine;

public class MineRock : MonoBehaviour
{
    public float m_health = 100f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public float GetHealth() => m_health;
    public DropTable m_dropItems = new DropTable();
    Collider[] m_hitAreas = new Collider[0];
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_hitAreas = GetComponentsInChildren<Collider>(); }
}
