// Stand-in for the game: Attack, how a weapon strikes: kind, reach, stamina cost and projectiles.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public bool m_consumeItem;
    public bool m_hitTerrain = true;
    public bool m_isHomeItem;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_staminaReturnPerMissingHP;
    public float m_selfDamage;
    public bool m_attackKillsSelf;
    public bool m_requiresReload;
    public string m_reloadAnimation = "";
    public float m_reloadTime = 2f;
    public float m_reloadStaminaDrain;
    public float m_reloadEitrDrain;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public float m_drawStaminaDrain;
    public float m_drawEitrDrain;
    public string m_drawAnimationState = "";
    public AnimationCurve m_drawVelocityCurve;
    public float m_damageMultiplier = 1f;
    public float m_attackRange = 1.5f;

    // Kept as the 28th member: the plug-in finds its local function by the compiler-made name <DoAreaAttack>g__checkHits|27_0.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoAreaAttack()
    {
        var hits = new List<Character>();
        Character.GetCharactersInRange(Origin(), m_attackRange, hits);
        for (int i = 0; i < hits.Count; i++) checkHits(i);

        void checkHits(int index)
        {
            Character victim = hits[index];
            if (victim == m_character || victim.IsDead()) return;
            bool dodged = victim.IsDodgeInvincible() && victim.IsPlayer() && (victim as Player).HitWhileDodging();
            if (!dodged) Hit(victim);
        }
    }

    public float m_attackHeight = 0.6f;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public float m_maxYAngle;
    public bool m_hitThroughWalls;
    public bool m_pickaxeSpecial;
    public string m_attackOriginJoint = "";
    public GameObject m_spawnOnTrigger;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_burstInterval;
    public float m_launchAngle;
    Humanoid m_character;
    ItemDrop.ItemData m_weapon;
    ItemDrop.ItemData m_ammoItem;

    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;
    public bool CanStartChainAttack() => false;
    public bool StartDraw(Humanoid character, ItemDrop.ItemData weapon) => weapon != null && weapon.m_shared.m_attack.m_bowDraw && character.HaveStamina();

    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        float stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina + 0.1f)) return false;
        character.UseStamina(stamina);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina()
    {
        if (m_attackStamina <= 0f) return 0f;
        float skill = m_character != null && m_weapon != null ? m_character.GetSkillFactor(m_weapon.m_shared.m_skillType) : 0f;
        return m_attackStamina * (1f - 0.33f * skill);
    }
    public void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile) ProjectileAttackTriggered();
        else if (m_attackType == AttackType.None) DoNonAttack();
        else if (m_attackType == AttackType.Area) DoAreaAttack();
        else DoMeleeAttack();
    }
    public void Stop() { m_character = null; }
    public void Abort() { m_character = null; }

    bool DrainWeapon() { m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain); return true; }
    Vector3 Origin() => m_character.transform.position + Vector3.up * m_attackHeight + m_character.transform.forward * m_attackOffset;
    HitData MakeHit()
    {
        var hit = new HitData { m_damage = m_weapon.GetDamage(), m_toolTier = m_weapon.m_shared.m_toolTier, m_skill = m_weapon.m_shared.m_skillType, m_dodgeable = m_weapon.m_shared.m_dodgeable };
        hit.m_damage.Modify(m_damageMultiplier);
        hit.SetAttacker(m_character);
        return hit;
    }
    void Hit(Character victim)
    {
        var hit = MakeHit();
        hit.m_point = victim.GetCenterPoint();
        hit.m_dir = (victim.transform.position - m_character.transform.position).normalized;
        victim.Damage(hit);
    }
    Character FindMeleeTarget()
    {
        var near = new List<Character>();
        Character.GetCharactersInRange(Origin(), m_attackRange + 0.5f, near);
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (var c in near)
        {
            if (c == m_character || c.IsDead() || !BaseAI.IsEnemy(m_character, c) && !m_character.IsPlayer()) continue;
            float d = Vector3.Distance(c.transform.position, m_character.transform.position);
            if (d < bestDistance && Vector3.Angle(m_character.transform.forward, c.transform.position - m_character.transform.position) <= m_attackAngle / 2f + 1f) { best = c; bestDistance = d; }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ProjectileAttackTriggered()
    {
        bool wear = m_weapon.m_shared.m_useDurability && m_character.IsPlayer() && DrainWeapon();
        if (m_attackProjectile == null) return;
        var projectile = UnityEngine.Object.Instantiate(m_attackProjectile, Origin(), m_character.transform.rotation).GetComponent<Projectile>();
        if (projectile != null) projectile.Setup(m_character, m_character.GetAimDir(Origin()) * m_projectileVel, 0f, MakeHit(), m_weapon, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoNonAttack()
    {
        bool wear = m_weapon.m_shared.m_useDurability && m_character.IsPlayer() && DrainWeapon();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoMeleeAttack()
    {
        bool wear = m_weapon.m_shared.m_useDurability && m_character.IsPlayer() && DrainWeapon();
        Character target = FindMeleeTarget();
        if (target == null) return;
        bool dodged = target.IsDodgeInvincible() && target.IsPlayer() && (target as Player).HitWhileDodging();
        if (!dodged) Hit(target);
    }

}
