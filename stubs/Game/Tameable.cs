// Stand-in for the game: Tameable, a creature that can be tamed by feeding it.
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
    public float m_fedDuration = 30f;
    Character m_character;
    ZNetView m_nview;

    void Awake() { m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); }

    public bool IsTamed() => m_character != null && m_character.IsTamed();
    public bool IsHungry()
    {
        if (m_nview == null || m_nview.GetZDO() == null || ZNet.instance == null) return true;
        long fed = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return ZNet.instance.GetTime().Ticks - fed > (long)(m_fedDuration * System.TimeSpan.TicksPerSecond);
    }
    public bool HaveRider() => false;
}
