// Stand-in for the game: Character, a living body: health, stamina, faction, movement and the hits it takes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }
    public enum GroundTiltType { None, Pitch, Full, PitchRaycast, FullRaycast, Flying }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public bool m_tamed;
    public float m_health = 10f;
    public float m_regenAllHPTime = 3600f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_turnSpeed = 300f;
    public float m_swimSpeed = 2f;
    public float m_swimDepth = 1.25f;
    public bool m_canSwim = true;
    public bool m_flying;
    public float m_jumpForce = 10f;
    public float m_jumpForceForward;
    public float m_jumpStaminaUsage = 10f;
    public float m_maxAirAltitude = 1000f;
    public Transform m_eye;
    public Action m_onDeath;
    public Action<float, Character> m_onDamaged;
    public HitData.DamageModifiers m_damageModifiers;
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected Rigidbody m_body;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected bool m_walk;
    protected bool m_crouchToggled;
    protected float m_lastAttackTime = -9999f;
    protected bool m_dead;
    HitData m_lastHit;
    int m_level = 1;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (m_eye == null) m_eye = transform;
        RegisterDamage();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
            if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f) SetupMaxHealth();
        }
    }
    protected virtual void Start() { }
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (var c in s_characters) if (c != null && Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }
    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public static bool InInterior(Transform transform) => InInterior(transform.position);
    public bool InInterior() => InInterior(transform.position);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupMaxHealth()
    {
        // Only the level scales health in this stub; the game also multiplies in a difficulty
        // health scale.
        float max = m_health * Mathf.Max(1, m_level);
        SetMaxHealth(max);
        SetHealth(max);
    }
    public void SetMaxHealth(float health) { if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("max_health", health); }
    public float GetMaxHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat("max_health", m_health) : m_health;
    public float GetHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
    public void SetHealth(float health)
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
        if (health <= 0f && !m_dead) { m_dead = true; OnDeath(); }
    }
    public float GetHealthPercentage() => GetMaxHealth() <= 0f ? 0f : GetHealth() / GetMaxHealth();
    /// <summary>
    /// showText is ignored in this stub; the game shows the healed amount as floating text when it
    /// is true.
    /// </summary>
    public void Heal(float hp, bool showText = true) { if (!IsDead()) SetHealth(GetHealth() + hp); }
    protected float m_noiseRange;
    public void AddNoise(float range) { if (range > m_noiseRange) m_noiseRange = range; }
    public virtual bool IsDead() => m_dead;
    public int GetLevel() => m_level;
    public void SetLevel(int level) { m_level = Mathf.Max(1, level); if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_level, m_level); SetupMaxHealth(); }
    public Faction GetFaction() => m_faction;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed || (m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetBool("tamed", false));
    public void SetTamed(bool tamed) { m_tamed = tamed; if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("tamed", tamed); }
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public virtual Inventory GetInventory() => null;
    public virtual Skills GetSkills() => null;

    public virtual float GetMaxStamina() => 0f;
    public virtual float GetStaminaPercentage() => 1f;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual void AddStamina(float stamina) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual float GetSkillFactor(Skills.SkillType skill) => GetSkills()?.GetSkillFactor(skill) ?? 0f;
    public virtual float GetRandomSkillFactor(Skills.SkillType skill) => GetSkillFactor(skill);
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) => GetSkills()?.RaiseSkill(skill, value);

    /// <summary>
    /// The center point is fixed here at one metre above the feet and the radius at half a metre;
    /// the game takes both from the character's collider.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 1f;
    public float GetRadius() => 0.5f;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0f) m_lookDir = dir.normalized; }
    public void SetRun(bool run) => m_run = run;
    public void SetWalk(bool walk) => m_walk = walk;
    public bool GetWalk() => m_walk;
    public virtual bool IsOnGround() => !InWater();
    public bool IsSwimming() => InWater() && transform.position.y < GetLiquidLevel() - m_swimDepth;
    public bool InWater() => ZoneSystem.instance != null && transform.position.y < GetLiquidLevel();
    public float GetLiquidLevel() => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    public bool IsFlying() => m_flying;
    public virtual bool IsCrouching() => m_crouchToggled;
    protected virtual void SetCrouch(bool crouch) => m_crouchToggled = crouch;
    public virtual bool IsEncumbered() => false;
    public virtual bool CanMove() => !IsDead();
    public virtual bool InDodge() => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool InAttack() => false;
    protected float m_minorActionUntil = -1f;
    public bool InMinorAction() => Time.time < m_minorActionUntil;
    public void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || InAttack() || !HaveStamina(m_jumpStaminaUsage))) return;
        if (!force) UseStamina(m_jumpStaminaUsage);
        Vector3 v = m_body != null ? m_body.linearVelocity : Vector3.zero;
        v.y = m_jumpForce;
        if (m_body != null) m_body.linearVelocity = v + m_moveDir * m_jumpForceForward;
        m_zanim?.SetTrigger("jump");
    }
    public void ForceJump(Vector3 force, bool useStamina = true)
    {
        if (useStamina) { if (!HaveStamina(m_jumpStaminaUsage)) return; UseStamina(m_jumpStaminaUsage); }
        if (m_body != null) m_body.linearVelocity = force;
        m_zanim?.SetTrigger("jump");
    }
    public virtual bool IsBlocking() => false;
    /// <summary>
    /// Always false in this stub, and stagger damage never builds; the game reports whether its
    /// stagger animation is playing.
    /// </summary>
    public bool IsStaggering() => false;
    public float m_staggerDamageFactor = 0.5f;
    protected float m_staggerDamage;
    public float GetStaggerPercentage() => Mathf.Clamp01(m_staggerDamage / Mathf.Max(1f, GetMaxHealth() * m_staggerDamageFactor));
    public bool IsRunning() => m_run && m_moveDir.magnitude > 0.01f;
    public bool IsTeleporting() => false;
    public virtual bool IsAttached() => false;
    // The animator's sitting state, which the emote_sit flag enters (nothing is animated, so at once).
    public virtual bool IsSitting() => m_animator != null && m_animator.GetBool("emote_sit");
    public bool IsKnockedBack() => false;
    public float GetTimeSinceLastAttack() => Time.time - m_lastAttackTime;
    public float GetStealthFactor() => 1f;
    public GameObject GetVisual() => m_animator != null ? m_animator.gameObject : gameObject;
    public CapsuleCollider GetCollider() => GetComponent<CapsuleCollider>();
    public float GetHeight() { var c = GetCollider(); return c != null ? c.height : 0f; }
    public virtual Vector3 GetAimDir(Vector3 fromPoint) => GetLookDir();
    public virtual float GetBodyArmor() => 0f;
    public virtual float GetEquipmentMovementModifier() => 0f;
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) { var mods = m_damageModifiers.Clone(); ApplyArmorDamageMods(ref mods); m_seman?.ApplyDamageMods(ref mods); return mods; }
    protected virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods) { }
    public Ship GetStandingOnShip() => null;

    protected virtual float GetJogSpeedFactor() => 1f;
    protected virtual float GetRunSpeedFactor() => 1f;
    protected virtual bool CheckRun(Vector3 moveDir, float dt) => m_run;
    public virtual void OnNearFire(Vector3 point) { }
    protected virtual void OnSwimming(Vector3 targetVelocity, float dt) { }
    public virtual void CustomFixedUpdate(float dt) { m_seman?.Update(dt); UpdateRegen(dt); UpdateRotation(m_turnSpeed, dt); UpdateWalking(dt); }
    // The body turns toward the flat look direction at turnSpeed degrees a second.
    void UpdateRotation(float turnSpeed, float dt)
    {
        if (IsDead() || !CanMove()) return;
        Vector3 look = m_lookDir; look.y = 0f;
        if (look.sqrMagnitude < 0.0001f) return;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(look.normalized), turnSpeed * dt);
    }
    // A non-player body heals back to full over m_regenAllHPTime seconds.
    void UpdateRegen(float dt)
    {
        if (IsPlayer() || IsDead() || m_regenAllHPTime <= 0f || GetHealth() >= GetMaxHealth()) return;
        Heal(GetMaxHealth() * dt / m_regenAllHPTime, false);
    }
    void FixedUpdate() { if (m_nview == null || m_nview.IsOwner()) CustomFixedUpdate(Time.fixedDeltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateWalking(float dt)
    {
        float speed = m_walk ? m_walkSpeed : CheckRun(m_moveDir, dt) ? m_runSpeed * GetRunSpeedFactor() : m_speed * GetJogSpeedFactor();
        var vel = m_moveDir * speed;
        ApplyRootMotion(ref vel);
        if (IsSwimming()) OnSwimming(vel, dt);
        if (!CanMove()) vel = Vector3.zero;
        if (m_body == null) { transform.position += vel * dt; return; }
        m_body.AddForce(vel - m_body.linearVelocity, ForceMode.VelocityChange);
        transform.position += m_body.linearVelocity * dt;
        UpdateGround(dt);
    }
    // Gravity brings a body on land down onto the ground, never below it; a pinned (no gravity) or flying body stays.
    void UpdateGround(float dt)
    {
        if (m_flying || !m_body.useGravity || m_body.isKinematic || ZoneSystem.instance == null || InWater()) return;
        var p = transform.position;
        float ground = ZoneSystem.instance.GetGroundHeight(p);
        p.y = p.y > ground ? Mathf.Max(ground, p.y + Physics.gravity.y * dt) : ground;
        transform.position = p;
    }
    /// <summary>
    /// The body is empty in this stub, so animation adds no motion; the game adds the animator's
    /// root motion to the velocity.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ApplyRootMotion(ref Vector3 vel) { }

    // A dead creature leaves its drops and its body goes from the world (ZDO too); a player's body stays.
    public virtual void OnDeath()
    {
        m_onDeath?.Invoke();
        // m_defeatSetGlobalKey is never set in this stub; the game sets that global key when such
        // a character dies and spawns its ragdoll.
        if (IsPlayer()) return;
        GetComponent<CharacterDrop>()?.OnDeath();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
    protected virtual void OnDamaged(HitData hit) { }
    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;
    protected virtual void DamageArmorDurability(HitData hit) { }
    public virtual void OnAttackTrigger() { }

    public DestructibleType GetDestructibleType() => DestructibleType.Character;
    public void Damage(HitData hit) { if (m_nview != null) m_nview.InvokeRPC("RPC_Damage", hit); else RPC_Damage(0L, hit); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        var attacker = hit.GetAttacker();
        if (BlockAttack(hit, attacker)) return;
        // In this stub armor cuts a straight percentage and no damage modifiers or resistances
        // apply; the game applies the character's damage modifiers and reduces damage by armor on
        // its own curve.
        bool armored = IsPlayer() && GetBodyArmor() > 0f;
        float damage = hit.GetTotalDamage() * (armored ? 1f - Mathf.Clamp01(GetBodyArmor() / 100f) : 1f);
        if (damage <= 0f) return;
        m_lastHit = hit;
        DamageArmorDurability(hit);
        OnDamaged(hit);
        m_onDamaged?.Invoke(damage, attacker);
        SetHealth(GetHealth() - damage);
    }
    protected void RegisterDamage() { if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage); }

    public virtual string GetHoverText() => m_name;
    /// <summary>
    /// The raw m_name is returned in this stub; the game localizes it.
    /// </summary>
    public virtual string GetHoverName() => m_name;
}
