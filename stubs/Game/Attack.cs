// Stand-in for the game: Attack, how a weapon strikes: kind, reach, stamina cost, ammunition and projectiles.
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
    // The swing's animation, as time: its OnAttackTrigger event at TriggerTime, its end at Duration (seconds).
    const float TriggerTime = 0.45f, Duration = 0.9f;
    float m_time;
    bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;
    /// <summary>
    /// Fixed false in this stub, so no attack ever chains; in the game a follow-up swing may chain
    /// while the animation allows it, up to m_attackChainLevels.
    /// </summary>
    public bool CanStartChainAttack() => false;
    public bool StartDraw(Humanoid character, ItemDrop.ItemData weapon) => weapon != null && weapon.m_shared.m_attack.m_bowDraw && character.HaveStamina();

    /// <summary>
    /// This stub ignores body, zanim, animEvent, visEquipment, previousAttack, timeSinceLastAttack
    /// and attackDrawPercentage, and checks no eitr or health cost; the game's Start uses them to
    /// play the animation, chain attacks and scale bow draws, and charges m_attackEitr and
    /// m_attackHealth.
    /// </summary>
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        // A weapon that names an ammo type needs that ammo: the equipped one if it is of that type and in the pack, else the pack's first of that type.
        string ammoType = weapon.m_shared.m_ammoType;
        var ammo = character.GetAmmoItem();
        m_ammoItem = string.IsNullOrEmpty(ammoType) ? null : ammo != null && ammo.m_shared.m_ammoType == ammoType && character.GetInventory().ContainsItem(ammo) ? ammo : character.GetInventory().GetAmmoItem(ammoType);
        if (!string.IsNullOrEmpty(ammoType) && m_ammoItem == null) return false;
        float stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina + 0.1f)) return false;
        character.UseStamina(stamina);
        m_time = 0f;
        m_triggered = false;
        return true;
    }

    // The animation runs: its trigger event reaches the character (as CharacterAnimEvent passes it on), then the swing ends.
    public void Update(float dt)
    {
        var character = m_character;
        if (character == null) return;
        m_time += dt;
        if (!m_triggered && m_time >= TriggerTime) { m_triggered = true; character.OnAttackTrigger(); }
    }
    public bool IsDone() => m_character == null || m_time >= Duration;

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
        if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.GetDamage());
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
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ProjectileAttackTriggered()
    {
        bool wear = m_weapon.m_shared.m_useDurability && m_character.IsPlayer() && DrainWeapon();
        // Each shot takes one of its ammo from the pack and flies as the ammo's projectile, if it has one.
        if (m_ammoItem != null && !m_character.GetInventory().RemoveItem(m_ammoItem, 1)) return;
        GameObject flying = m_ammoItem != null && m_ammoItem.m_shared.m_attack.m_attackProjectile != null ? m_ammoItem.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if (flying == null) return;
        // Only one projectile leaves here, straight along the aim at m_projectileVel; the game
        // fires m_projectiles per burst over m_projectileBursts, spread by m_projectileAccuracy,
        // with speed taken from the draw.
        var projectile = UnityEngine.Object.Instantiate(flying, Origin(), m_character.transform.rotation).GetComponent<Projectile>();
        if (projectile != null) projectile.Setup(m_character, m_character.GetAimDir(Origin()) * m_projectileVel, 0f, MakeHit(), m_weapon, m_ammoItem);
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
        // Rays swept across the swing's arc from the origin at attack height; each ray stops at the first thing it meets
        // unless the weapon hits through walls; each object is struck once.
        Transform body = m_character.transform;
        Transform joint = string.IsNullOrEmpty(m_attackOriginJoint) ? body : Utils.FindChild(m_character.GetVisual().transform, m_attackOriginJoint, Utils.IterativeSearchType.DepthFirst) ?? body;
        Vector3 origin = joint.position + Vector3.up * m_attackHeight + body.right * m_attackOffset;
        Vector3 aim = m_character.GetAimDir(joint.position);
        aim.x = body.forward.x; aim.z = body.forward.z; aim.Normalize();
        Vector3 look = Vector3.RotateTowards(body.forward, aim, Mathf.Deg2Rad * m_maxYAngle, 10f);
        Vector3 local = body.InverseTransformDirection(look);
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle") | (m_hitTerrain ? LayerMask.GetMask("terrain") : 0);
        var struck = new HashSet<GameObject>();
        var rays = new RaycastHit[128];
        for (float angle = -m_attackAngle * 0.5f; angle <= m_attackAngle * 0.5f; angle += 4f)
        {
            Vector3 dir = body.TransformDirection((m_attackType == AttackType.Horizontal ? Quaternion.Euler(0f, -angle, 0f) : Quaternion.Euler(angle, 0f, 0f)) * local);
            int count = m_attackRayWidth > 0f ? Physics.SphereCastNonAlloc(origin, m_attackRayWidth, dir, rays, Mathf.Max(0f, m_attackRange - m_attackRayWidth), mask, QueryTriggerInteraction.Ignore)
                : Physics.RaycastNonAlloc(origin, dir, rays, m_attackRange, mask, QueryTriggerInteraction.Ignore);
            Array.Sort(rays, 0, count, Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance)));
            for (int i = 0; i < count; i++)
            {
                Collider collider = rays[i].collider;
                if (collider == null || collider.GetComponentInParent<Character>() == m_character) continue;
                Vector3 point = rays[i].point == Vector3.zero && rays[i].normal == -dir ? collider.ClosestPoint(origin) : rays[i].point;
                if (m_attackAngle < 180f && Vector3.Dot(point - origin, look) <= 0f) continue;
                GameObject go = Projectile.FindHitObject(collider);
                var destructible = go.GetComponent<IDestructible>();
                Character target = go.GetComponent<Character>();
                bool spared = target != null && (target.IsDead() || !BaseAI.IsEnemy(m_character, target) && !m_character.IsPlayer());
                bool dodged = target != null && target.IsDodgeInvincible() && target.IsPlayer() && (target as Player).HitWhileDodging();
                if (struck.Add(go) && destructible != null && !spared && !dodged)
                {
                    var hit = MakeHit();
                    hit.m_point = point;
                    hit.m_dir = dir;
                    hit.m_hitCollider = collider;
                    destructible.Damage(hit);
                }
                if (!m_hitThroughWalls) break;
            }
        }
    }
}
