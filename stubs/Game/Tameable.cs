// Stand-in for the game: Tameable, a creature that can be tamed by feeding it.
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
    public float m_fedDuration = 30f;
    Character m_character;
    ZNetView m_nview;

    MonsterAI m_monsterAI;
    float m_tamingTimer;

    void Awake()
    {
        m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); m_monsterAI = GetComponent<MonsterAI>();
        if (m_monsterAI != null) m_monsterAI.m_onConsumedItem = OnConsumedItem;
    }
    // Eating resets the feeding timer; a fed, calm animal counts down its taming time every 3 s and is tame at zero.
    void OnConsumedItem(ItemDrop item) => m_nview?.GetZDO()?.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    void Update()
    {
        if (m_nview == null || m_nview.GetZDO() == null || !m_nview.IsOwner() || IsTamed()) return;
        m_tamingTimer += Time.deltaTime;
        if (m_tamingTimer < 3f) return;
        m_tamingTimer = 0f;
        if (IsHungry() || m_monsterAI != null && m_monsterAI.IsAlerted()) return;
        float left = Mathf.Max(0f, m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) - 3f);
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, left);
        if (left <= 0f) m_character.SetTamed(true);
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();
    public bool IsHungry()
    {
        if (m_nview == null || m_nview.GetZDO() == null || ZNet.instance == null) return true;
        long fed = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return ZNet.instance.GetTime().Ticks - fed > (long)(m_fedDuration * System.TimeSpan.TicksPerSecond);
    }
    public bool HaveRider() => false;
}
