// Stand-in for the game: MineRock5, a large rock mined in parts.
using System.Collections.Generic;
using UnityEngine;

public class MineRock5 : MonoBehaviour
{
    class HitArea { public Collider m_collider; public float m_health; }

    List<HitArea> m_hitAreas = new List<HitArea>();
    public float m_health = 100f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
}
