// Stand-in for the game: SEMan, the status effects on one character.
using System.Collections.Generic;

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();

    readonly Character m_character;
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public StatusEffect GetStatusEffect(int nameHash) { foreach (var se in m_statusEffects) if (se.NameHash() == nameHash) return se; return null; }
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        // itemLevel, skillLevel and variant are ignored in this stub; the game's SEMan passes them
        // on to the new effect.
        var have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) { if (resetTime) have.ResetTime(); return have; }
        var se = UnityEngine.Object.Instantiate(statusEffect);
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var se = ObjectDB.instance?.GetStatusEffect(nameHash);
        return se != null ? AddStatusEffect(se, resetTime, itemLevel, skillLevel) : null;
    }
    public void ModifySkillLevel(Skills.SkillType skill, ref float level) { foreach (var se in m_statusEffects) se.ModifySkillLevel(skill, ref level); }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }
    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) { se.Stop(); m_statusEffects.Remove(se); }
        }
    }
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectShelter = "Shelter".GetStableHashCode();
    public static readonly int s_statusEffectSmoked = "Smoked".GetStableHashCode();

    public bool HaveStatusAttribute(StatusEffect.StatusAttribute value) { foreach (var se in m_statusEffects) if ((se.m_attributes & value) != 0) return true; return false; }
    public void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        foreach (var se in m_statusEffects)
            if (se is SE_Stats s && (s.m_raiseSkill == skill || s.m_raiseSkill == Skills.SkillType.All)) value += s.m_raiseSkillModifier;
    }
    /// <summary>
    /// Armor is left unchanged in this stub; the game lets each status effect adjust it.
    /// </summary>
    public void ApplyArmorMods(ref float armor) { }
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { foreach (var se in m_statusEffects) if (se is SE_Stats s) staminaUse += baseStaminaUse * s.m_attackStaminaUseModifier; if (minZero && staminaUse < 0f) staminaUse = 0f; }
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { foreach (var se in m_statusEffects) if (se is SE_Stats s) staminaUse += baseStaminaUse * s.m_jumpStaminaUseModifier; if (minZero && staminaUse < 0f) staminaUse = 0f; }
    public void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { if (minZero && staminaUse < 0f) staminaUse = 0f; }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, UnityEngine.Vector3 dir, bool minZero = true) { foreach (var se in m_statusEffects) if (se is SE_Stats s) drain += baseDrain * s.m_runStaminaDrainModifier; if (minZero && drain < 0f) drain = 0f; }
    /// <summary>
    /// This method and the two around it only clamp below zero in this stub; the game's versions
    /// first add each stats effect's dodge, swim or home-item stamina modifier.
    /// </summary>
    public void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse, bool subtractSkillFactor = true) { if (staminaUse < 0f) staminaUse = 0f; }
    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { if (minZero && staminaUse < 0f) staminaUse = 0f; }
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (var se in m_statusEffects) if (se is SE_Stats s) limit += s.m_addMaxCarryWeight; }
    public void ApplyDamageMods(ref HitData.DamageModifiers mods) { foreach (var se in m_statusEffects) se.ModifyDamageMods(ref mods); }
    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (var se in m_statusEffects) if (se is SE_Stats s) s.ModifyHealthRegen(ref regenMultiplier); }
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (var se in m_statusEffects) if (se is SE_Stats s) s.ModifyStaminaRegen(ref staminaMultiplier); }
}
