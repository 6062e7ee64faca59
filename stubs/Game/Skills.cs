// Stand-in for the game: Skills, a character's skill levels that rise with use.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Dodge = 108, Ride = 110, All = 999 }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
        public Skill(SkillDef info) { m_info = info; }
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float next = GetNextLevelRequirement();
            if (m_accumulator < next) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
        float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public bool m_useSkillCap;
    public float m_totalSkillCap = 2000f;
    Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out var skill)) return skill;
        foreach (var def in m_skills)
            if (def.m_skill == skillType) { skill = new Skill(def); m_skillData.Add(skillType, skill); return skill; }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillLevel(SkillType skillType) => GetSkill(skillType)?.m_level ?? 0f;
    public float GetSkillFactor(SkillType skillType) => skillType == SkillType.None ? 0f : GetSkillLevel(skillType) / 100f;
    // A roll around the skill: from 0.4 unskilled to 1 at level 100, spread by 0.15 either way.
    public float GetRandomSkillFactor(SkillType skillType)
    {
        float mid = Mathf.Lerp(0.4f, 1f, GetSkillFactor(skillType));
        return Mathf.Lerp(Mathf.Clamp01(mid - 0.15f), Mathf.Clamp01(mid + 0.15f), UnityEngine.Random.value);
    }
    public float GetTotalSkill() { float total = 0f; foreach (var s in m_skillData.Values) total += s.m_level; return total; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        // Unlike the game, this stub applies no status-effect change to factor and sends no
        // level-up callback or message.
        var skill = GetSkill(skillType);
        if (skill != null && skill.Raise(factor) && m_useSkillCap) RebalanceSkills(skillType);
    }

    void RebalanceSkills(SkillType skillType)
    {
        float total = 0f;
        foreach (var s in m_skillData.Values) total += s.m_level;
        if (total <= m_totalSkillCap) return;
        float over = total - m_totalSkillCap;
        var others = new List<Skill>();
        foreach (var pair in m_skillData) if (pair.Key != skillType && pair.Value.m_level > 0f) others.Add(pair.Value);
        foreach (var s in others) s.m_level = Mathf.Max(0f, s.m_level - over / others.Count);
    }
}
