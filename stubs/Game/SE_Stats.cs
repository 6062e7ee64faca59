// Stand-in for the game: SE_Stats, a status effect that changes regeneration and heals over time.
public class SE_Stats : StatusEffect
{
    public float m_healthUpFront;
    public float m_healthOverTime;
    public float m_staminaUpFront;
    public float m_staminaOverTime;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public Skills.SkillType m_skillLevel = Skills.SkillType.None;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2 = Skills.SkillType.None;
    public float m_skillLevelModifier2;
    public float m_attackStaminaUseModifier;
    public float m_jumpStaminaUseModifier;
    public float m_runStaminaDrainModifier;
    public float m_addMaxCarryWeight;
    public Skills.SkillType m_raiseSkill = Skills.SkillType.None;
    public float m_raiseSkillModifier;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthUpFront > 0f) character.Heal(m_healthUpFront);
        if (m_staminaUpFront > 0f) character.AddStamina(m_staminaUpFront);
    }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_ttl > 0f && m_character != null)
        {
            // Heals evenly over m_ttl every frame, unlike the game, which heals in ticks at an
            // interval over its own over-time duration.
            if (m_healthOverTime != 0f) m_character.Heal(m_healthOverTime * dt / m_ttl);
            if (m_staminaOverTime != 0f) m_character.AddStamina(m_staminaOverTime * dt / m_ttl);
        }
    }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { if (m_healthRegenMultiplier > 1f) regenMultiplier += m_healthRegenMultiplier - 1f; else regenMultiplier *= m_healthRegenMultiplier; }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { if (m_staminaRegenMultiplier > 1f) staminaRegen += m_staminaRegenMultiplier - 1f; else staminaRegen *= m_staminaRegenMultiplier; }
}
