// Stand-in for the game: SE_Poison, poison that deals its damage over time.
public class SE_Poison : StatusEffect
{
    float m_damageLeft;

    public void AddDamage(float damage) { m_damageLeft += damage; ResetTime(); }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_damageLeft <= 0f || m_character == null) return;
        float d = UnityEngine.Mathf.Min(m_damageLeft, dt);
        m_damageLeft -= d;
        m_character.Damage(new HitData(d) { m_hitType = HitData.HitType.Poisoned });
    }
    public override bool IsDone() => m_damageLeft <= 0f;
}
