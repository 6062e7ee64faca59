// Stand-in for the game: StatusEffect, a timed effect on a character.
using UnityEngine;

public class StatusEffect : UnityEngine.ScriptableObject
{
    public enum StatusAttribute { None = 0, ColdResistance = 1, DoubleImpactDamage = 2, SailingPower = 4, TamingBoost = 8 }

    public string m_name = "";
    public float m_ttl;
    public StatusAttribute m_attributes;
    public Character m_character;
    protected float m_time;
    int m_nameHash;

    public int NameHash() { if (m_nameHash == 0) m_nameHash = name.GetStableHashCode(); return m_nameHash; }
    /// <summary>
    /// Only stores the character, while the game's Setup also plays the start effects and shows the
    /// start message.
    /// </summary>
    public virtual void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ResetTime() => m_time = 0f;
    public float GetRemaningTime() => m_ttl - m_time;
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void Stop() { }
}
