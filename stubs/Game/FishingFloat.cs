// Stand-in for the game: FishingFloat, the float of a cast fishing line and the fish it has hooked.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The float holds the bait and the hooked fish. Nibble records a fish at most once a second while
/// nothing is hooked. FixedUpdate destroys the float once its owner is beyond m_breakDistance.
/// </summary>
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
    float m_nibbleTime;
    float m_lineLength;
    Fish m_catch;
    ItemDrop.ItemData m_bait;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_bait = ammo;
        if (owner != null) m_lineLength = Vector3.Distance(owner.transform.position, transform.position);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    Character GetOwner() => m_owner;
    public Fish GetCatch() => m_catch;
    public void Catch(Fish fish) => SetCatch(fish);
    public ItemDrop.ItemData GetBait() => m_bait;
    // A fish nibbles: it may be hooked within half a second of the nibble.
    public void Nibble(Fish fish) { if (m_catch == null && Time.time - m_nibbleTime > 1f) { m_nibbler = fish; m_nibbleTime = Time.time; } }
    void SetCatch(Fish fish)
    {
        if (fish != null) { m_lineLength = m_owner != null ? Vector3.Distance(m_owner.transform.position, transform.position) : m_lineLength; fish.OnHooked(this); }
        else if (m_catch != null) m_catch.OnHooked(null);
        m_catch = fish;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        var owner = GetOwner();
        if (owner == null) return;
        if (Vector3.Distance(owner.transform.position, transform.position) > m_breakDistance) Destroy(gameObject);
    }
}
