// Stand-in for the game: BaseAI, a creature's mind: senses, enemies by faction, moving toward a point.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_mistVision;
    public float m_moveMinAngle = 10f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_alerted;
    protected bool m_sleeping;
    protected Character m_targetCreature;

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_character != null) m_character.m_onDamaged += OnDamaged;
    }
    protected virtual void OnDestroy() => s_instances.Remove(this);
    void FixedUpdate() { if (m_nview == null || m_nview.IsOwner()) UpdateAI(Time.fixedDeltaTime); }


    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        var fa = a.GetFaction();
        var fb = b.GetFaction();
        if (a.IsTamed() && b.IsTamed()) return false;
        if (a.IsTamed()) return fb != Character.Faction.Players && fb != Character.Faction.AnimalsVeg;
        if (b.IsTamed()) return fa != Character.Faction.Players && fa != Character.Faction.AnimalsVeg;
        if (fa == fb) return false;
        // The game's table, as seen from a: animals are everyone's prey; the bosses and their allies spare each other.
        switch (fa)
        {
            case Character.Faction.AnimalsVeg: case Character.Faction.PlayerSpawned: return true;
            case Character.Faction.Players: return fb != Character.Faction.Dverger;
            case Character.Faction.Dverger: return fb != Character.Faction.Players;
            case Character.Faction.Boss: return fb == Character.Faction.Players;
            case Character.Faction.ForestMonsters: case Character.Faction.MistlandsMonsters: return fb != Character.Faction.AnimalsVeg && fb != Character.Faction.Boss;
            case Character.Faction.Undead: return fb != Character.Faction.Demon && fb != Character.Faction.Boss;
            case Character.Faction.Demon: return fb != Character.Faction.Undead && fb != Character.Faction.Boss;
            default: return fb != Character.Faction.Boss;
        }
    }
    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    public virtual bool UpdateAI(float dt) => m_nview == null || m_nview.IsOwner();
    protected virtual void OnDamaged(float damage, Character attacker) { if (attacker != null && IsEnemy(attacker)) { m_alerted = true; m_targetCreature = attacker; } }
    public virtual Character GetTargetCreature() => m_targetCreature;
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsSleeping() => m_sleeping;

    /// <summary>
    /// The body heads in a straight line at the point in this stub; the game's MoveTo follows a
    /// path found by Pathfinding.
    /// </summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (m_character == null) return true;
        var delta = point - transform.position;
        delta.y = 0f;
        if (delta.magnitude <= dist) { m_character.SetMoveDir(Vector3.zero); return true; }
        m_character.SetRun(run);
        m_character.SetMoveDir(delta.normalized);
        m_character.SetLookDir(delta.normalized);
        return false;
    }
    /// <summary>
    /// mistVision is ignored in this stub; in the game a creature without it cannot see a target
    /// inside Mistlands mist.
    /// </summary>
    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool isAlerted, bool mistVision, Character target)
    {
        if (me == null || target == null) return false;
        Vector3 point = target.GetCenterPoint();
        Vector3 to = point - eyePoint;
        if (to.magnitude > viewRange) return false;
        if (!isAlerted && Vector3.Angle(me.forward, to) > viewAngle * 0.5f) return false;
        if (Physics.Linecast(eyePoint, point, out RaycastHit hit) && hit.collider != null && hit.collider.GetComponentInParent<Character>() != target) return false;
        return true;
    }
    public bool CanSeeTarget(Character target) => m_character != null && CanSeeTarget(transform, m_character.m_eye.position, m_viewRange, m_viewAngle, m_alerted, m_mistVision, target);
    public bool HavePath(Vector3 target) => Pathfinding.instance == null || Pathfinding.instance.HavePath(transform.position, target, m_pathAgentType);
    public bool IsLookingAt(Vector3 point, float minAngle) { var d = point - transform.position; d.y = 0f; var look = m_character != null ? m_character.GetLookDir() : transform.forward; look.y = 0f; return Vector3.Angle(d, look) < minAngle; }
    public void LookTowards(Vector3 dir) { if (m_character != null) m_character.SetLookDir(dir); }
    public void MoveTowards(Vector3 dir, bool run) { if (m_character == null) return; dir.y = 0f; m_character.SetRun(run); m_character.SetMoveDir(dir.normalized); m_character.SetLookDir(dir); }
    public void StopMoving() { if (m_character != null) m_character.SetMoveDir(Vector3.zero); }
}
