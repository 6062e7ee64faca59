// Stand-in for the game: FishingFloat, the float of a cast fishing line and the fish it has hooked.
using System.Runtime.CompilerServices;
using UnityEngine;

public class FishingFloat : MonoBehaviour
{
    public float m_maxDistance = 30f;
    public float m_breakDistance = 35f;
    public float m_moveForce = 10f;
    public float m_pullLineSpeed = 1f;
    public float m_pullLineSpeedMaxSkill = 2f;
    public float m_pullStaminaUse = 10f;
    public float m_pullStaminaUseMaxSkillMultiplier = 0.2f;
    public float m_hookedStaminaPerSec = 1f;
    public float m_hookedStaminaPerSecMaxSkill = 0.2f;
    Character m_owner;
    Fish m_nibbler;
    Fish m_catch;
    ItemDrop.ItemData m_bait;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_bait = ammo;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    Character GetOwner() => m_owner;
    public Fish GetCatch() => m_catch;
    public void Catch(Fish fish) { m_catch = fish; fish.OnHooked(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        var owner = GetOwner();
        if (owner == null) return;
        if (Vector3.Distance(owner.transform.position, transform.position) > m_breakDistance) Destroy(gameObject);
    }
}
