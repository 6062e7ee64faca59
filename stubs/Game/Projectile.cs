// Stand-in for the game: Projectile, a flying arrow, bolt or thrown thing and what it spawns where it hits.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_drag;
    public float m_rayRadius;
    public float m_aoe;
    public bool m_dodgeable;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public int m_spawnCount = 1;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public bool m_respawnItemOnHit;
    public bool m_spawnOnTtl;
    Character m_owner;
    Vector3 m_vel;
    HitData m_originalHitData;
    ItemDrop.ItemData m_weapon;
    ItemDrop.ItemData m_ammo;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
    }
    public static GameObject FindHitObject(Collider collider)
    {
        var t = collider.transform;
        while (t.parent != null && t.GetComponent<ZNetView>() == null) t = t.parent;
        return t.gameObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool IsValidTarget(IDestructible destr)
    {
        Character character = destr as Character;
        if (character == null) return true;
        if (character == m_owner) return false;
        if (m_owner != null && !m_owner.IsPlayer() && !BaseAI.IsEnemy(m_owner, character)) return false;
        bool dodged = m_dodgeable && character.IsDodgeInvincible() && character.IsPlayer() && (character as Player).HitWhileDodging();
        return !dodged;
    }

    // It flies under gravity until it meets water or a solid (a character only when it is a valid target), damages what it hit with its hit data,
    // spawns what it spawns and goes; its time runs out otherwise.
    bool m_didHit;
    void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        transform.position += m_vel * dt;
        if (ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel) { OnHit(null, transform.position, Vector3.up); return; }
        // The ray has no width here and m_aoe is ignored; the game sweeps a sphere of m_rayRadius
        // and deals area damage within m_aoe.
        foreach (var hit in Physics.RaycastAll(from, transform.position - from, Vector3.Distance(from, transform.position)))
            if (!hit.collider.isTrigger && (FindHitObject(hit.collider).GetComponent<IDestructible>() is not IDestructible d || IsValidTarget(d))) { OnHit(hit.collider, hit.point, hit.normal); return; }
        if ((m_ttl -= dt) > 0f) return;
        if (m_spawnOnTtl) SpawnOnHit(null, null, -transform.forward);
        ZNetScene.instance.Destroy(gameObject);
    }
    void OnHit(Collider collider, Vector3 point, Vector3 normal)
    {
        m_didHit = true;
        transform.position = point;
        if (collider != null && m_originalHitData != null && FindHitObject(collider).GetComponent<IDestructible>() is IDestructible destr)
        {
            var hit = new HitData { m_damage = m_originalHitData.m_damage, m_skill = m_originalHitData.m_skill, m_dodgeable = m_originalHitData.m_dodgeable, m_toolTier = m_originalHitData.m_toolTier, m_attacker = m_originalHitData.m_attacker };
            hit.m_point = point; hit.m_dir = m_vel.normalized; hit.m_hitCollider = collider;
            destr.Damage(hit);
        }
        if (Random.value <= m_spawnOnHitChance) SpawnOnHit(collider != null ? FindHitObject(collider) : null, collider, normal);
        ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        // One m_spawnOnHit is spawned here, and m_spawnCount, m_randomSpawnOnHit and
        // m_respawnItemOnHit are ignored; the game uses them to spawn several objects, pick one at
        // random or drop the ammo back.
        if (m_spawnOnHit == null) return;
        var spawned = Instantiate(m_spawnOnHit, transform.position, Quaternion.identity);
        spawned.GetComponent<FishingFloat>()?.Setup(m_owner, m_vel, 0f, m_originalHitData, m_weapon, m_ammo);
        spawned.GetComponent<Projectile>()?.Setup(m_owner, m_vel, 0f, m_originalHitData, m_weapon, m_ammo);
    }
}
