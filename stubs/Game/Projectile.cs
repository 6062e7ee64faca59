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

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        if (m_spawnOnHit == null) return;
        var spawned = Instantiate(m_spawnOnHit, transform.position, Quaternion.identity);
        spawned.GetComponent<FishingFloat>()?.Setup(m_owner, m_vel, 0f, m_originalHitData, m_weapon, m_ammo);
        spawned.GetComponent<Projectile>()?.Setup(m_owner, m_vel, 0f, m_originalHitData, m_weapon, m_ammo);
    }
}
