// Stand-in for the game: HitData, one hit: its damage by type, point, direction, attacker and kind.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A hit carries its damage as one float per type in DamageTypes, and DamageModifiers holds the
/// target's modifier for each type. ApplyResistance multiplies each typed value by the factor for
/// its modifier and leaves the untyped m_damage as it is. GetTotalDamage then sums every field
/// except m_nonPlayer, so 10 slash against Resistant counts as 5. Apply copies the listed pairs
/// into the matching fields, so a later pair for the same type overrides an earlier one. It ignores
/// combined flags such as Physical, because they match no case.
/// </summary>
public class HitData
{
    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Physical = 31, Elemental = 224 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType : byte { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    [Serializable]
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    [Serializable]
    public struct DamageTypes
    {
        public float m_nonPlayer;
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageTypes Clone() => (DamageTypes)MemberwiseClone();
        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        // Each type scaled by the target's modifier for it (immune and ignored types do nothing).
        public void ApplyResistance(DamageModifiers mods)
        {
            m_blunt *= Factor(mods.m_blunt); m_slash *= Factor(mods.m_slash); m_pierce *= Factor(mods.m_pierce); m_chop *= Factor(mods.m_chop);
            m_pickaxe *= Factor(mods.m_pickaxe); m_fire *= Factor(mods.m_fire); m_frost *= Factor(mods.m_frost); m_lightning *= Factor(mods.m_lightning);
            m_poison *= Factor(mods.m_poison); m_spirit *= Factor(mods.m_spirit);
        }
        static float Factor(DamageModifier mod) => mod switch
        {
            DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.SlightlyResistant => 0.75f, DamageModifier.Weak => 1.5f,
            DamageModifier.VeryWeak => 2f, DamageModifier.SlightlyWeak => 1.25f, DamageModifier.Immune => 0f, DamageModifier.Ignore => 0f, _ => 1f
        };
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageModifiers Clone() => (DamageModifiers)MemberwiseClone();
        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (var pair in modifiers)
            {
                switch (pair.m_type)
                {
                    case DamageType.Blunt: m_blunt = pair.m_modifier; break;
                    case DamageType.Slash: m_slash = pair.m_modifier; break;
                    case DamageType.Pierce: m_pierce = pair.m_modifier; break;
                    case DamageType.Chop: m_chop = pair.m_modifier; break;
                    case DamageType.Pickaxe: m_pickaxe = pair.m_modifier; break;
                    case DamageType.Fire: m_fire = pair.m_modifier; break;
                    case DamageType.Frost: m_frost = pair.m_modifier; break;
                    case DamageType.Lightning: m_lightning = pair.m_modifier; break;
                    case DamageType.Poison: m_poison = pair.m_modifier; break;
                    case DamageType.Spirit: m_spirit = pair.m_modifier; break;
                }
            }
        }
        public DamageModifier GetModifier(DamageType type) => type switch
        {
            DamageType.Blunt => m_blunt, DamageType.Slash => m_slash, DamageType.Pierce => m_pierce, DamageType.Chop => m_chop,
            DamageType.Pickaxe => m_pickaxe, DamageType.Fire => m_fire, DamageType.Frost => m_frost, DamageType.Lightning => m_lightning,
            DamageType.Poison => m_poison, DamageType.Spirit => m_spirit, _ => DamageModifier.Normal
        };
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public float m_pushForce;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_toolTier;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker = ZDOID.None;
    public Collider m_hitCollider;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyResistance(DamageModifiers modifiers) => m_damage.ApplyResistance(modifiers);
    public bool CheckToolTier(int minToolTier) => m_toolTier >= minToolTier;
    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();
    public float GetTotalElementalDamage() => m_damage.GetTotalElementalDamage();
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        var go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}
