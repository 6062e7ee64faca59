using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Live wiring of the playbook rules (Core/CombatPlaybook*). Looks up each creature's playbook
/// entry through a short-lived ring cache and combines it with the creature's own weapons to
/// give measured windups and recoveries, the companion's own defence data and the creature's rhythm.
/// </summary>
internal static class CombatPlaybookLive
{
    /// <summary>
    /// One cached lookup per creature instance. An unknown prefab is cached as well, so it is not
    /// resolved again on every call during the lifetime.
    /// </summary>
    private struct Slot
    {
        public int Id;
        public float At;
        public PlaybookEntry Entry;   // may be null (a prefab outside the recorded roster)
        public string Prefab;         // "" when the prefab name is unavailable; windows then fall back to the roster
    }

    /// <summary>
    /// The 24 slots are overwritten in turn. When more than 24 creatures are looked up within the
    /// lifetime, the oldest slot is replaced and its creature is resolved again on its next lookup.
    /// </summary>
    private static readonly Slot[] Ring = new Slot[24];
    private static int next;

    /// <summary>
    /// Slots older than this no longer hit. A creature is then resolved again and gets a new slot;
    /// its old slot stays in the ring until it is overwritten.
    /// </summary>
    private const float EntryLifetimeSeconds = 30f;

    static CombatPlaybookLive()
    {
        InstallMeasuredTimings();
    }

    /// <summary>
    /// Exceptions are swallowed so that a failure here cannot abort the static constructor. If it
    /// did, every later use of this class would throw TypeInitializationException.
    /// </summary>
    internal static void InstallMeasuredTimings()
    {
        try { AttackTimings.InstallShipped(); } catch (Exception) { }
    }

    /// <summary>
    /// Returns false only for a null creature. A failed name or playbook lookup still returns true,
    /// with Entry null and/or Prefab "", and that result is cached like any other.
    /// </summary>
    private static bool Lookup(Character creature, out Slot slot)
    {
        slot = default;
        if (creature == null)
            return false;
        int id = creature.GetInstanceID();
        float now = Time.time;
        for (int i = 0; i < Ring.Length; i++)
        {
            // id 0 is the empty slot's value and never a live creature, so it must not hit.
            if (Ring[i].Id == id && id != 0 && now >= Ring[i].At && (now - Ring[i].At) < EntryLifetimeSeconds)
            {
                slot = Ring[i];
                return true;
            }
        }
        // If GetPrefabName throws, prefab stays "". If only Find throws, the name is kept and the
        // entry is null.
        string prefab = "";
        PlaybookEntry entry = null;
        try
        {
            prefab = Utils.GetPrefabName(creature.gameObject);
            entry = CombatPlaybook.Find(prefab);
        }
        catch (Exception) { entry = null; }
        slot = new Slot { Id = id, At = now, Entry = entry, Prefab = prefab };
        Ring[next] = slot;
        // Wraps 23 back to 0.
        next = (next + 1) % Ring.Length;
        return true;
    }

    internal static PlaybookEntry EntryOf(Character creature)
    {
        return Lookup(creature, out Slot slot) ? slot.Entry : null;
    }

    /// <summary>
    /// The creature's attack windup, or 0 when unknown: the shortest measured windup of the
    /// humanoid's carried weapons, falling back to the roster estimate for the prefab.
    /// </summary>
    internal static float MeasuredWindup(Character creature)
    {
        // With no prefab name, neither the held weapons nor the roster can be looked up, so the
        // windup is reported as unknown (0).
        if (!Lookup(creature, out Slot slot) || slot.Prefab.Length == 0)
            return 0f;
        float held = HeldWindup(creature, slot.Prefab);
        // A carried weapon's measured windup takes precedence over the roster estimate for the
        // prefab.
        return held > 0f ? held : CombatPlaybook.MeasuredWindup(slot.Prefab);
    }

    /// <summary>
    /// The shortest measured windup among the humanoid's carried weapons that are aimed at
    /// enemies and reach close range (minimum attack range at most 3 m). 0 when none qualifies.
    /// </summary>
    private static float HeldWindup(Character creature, string prefab)
    {
        try
        {
            if (!(creature is Humanoid humanoid))
                return 0f;
            System.Collections.Generic.List<ItemDrop.ItemData> items = humanoid.GetInventory()?.GetAllItems();
            if (items == null)
                return 0f;
            float shortest = 0f;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData weapon = items[i];
                ItemDrop.ItemData.SharedData shared = weapon?.m_shared;
                // Skips anything not aimed at enemies or not usable up close. For example, a
                // weapon whose minimum range is 5 m is ignored.
                if (weapon == null || shared == null || shared.m_attack == null || !weapon.IsWeapon() ||
                    shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy || shared.m_aiAttackRangeMin > 3f)
                    continue;
                float held = CombatPlaybook.MeasuredWindupOf(prefab,
                    weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : "", false);
                // A reading of 0 (not measured) is ignored. For example, readings of 0.8, 0 and
                // 0.5 give 0.5.
                if (held > 0f && (shortest <= 0f || held < shortest))
                    shortest = held;
            }
            return shortest;
        }
        catch (Exception) { return 0f; }
    }

    /// <summary>
    /// Seconds until the creature recovers from its current attack, from the measured recovery
    /// of the attack it is using. 0 when the attack is unknown or nothing is left.
    /// </summary>
    internal static float MeasuredRecoveryLeft(PlaybookEntry entry, Character creature, float sinceHit)
    {
        try
        {
            // A null entry makes AttackNow throw internally and return null, so the result is 0.
            if (AttackNow(entry, creature) is PlaybookAttack attack)
                return CombatPlaybook.MeasuredRecoveryLeft(entry.Prefab, attack.Item, attack.Secondary, sinceHit);
            return 0f;
        }
        catch (Exception) { return 0f; }
    }

    /// <summary>The playbook attack matching the held weapon and the native attack in progress.</summary>
    internal static PlaybookAttack AttackNow(PlaybookEntry entry, Character creature)
    {
        try
        {
            ItemDrop.ItemData weapon = (creature as Humanoid)?.GetCurrentWeapon();
            // An unarmed or non-humanoid creature is matched with an empty weapon name.
            string drop = weapon?.m_dropPrefab != null ? weapon.m_dropPrefab.name : "";
            Attack attack = ObservedNativeAttack.Read(creature);
            return entry.AttackOf(drop, attack?.m_attackAnimation, false);
        }
        catch (Exception) { return null; }
    }

    /// <summary>Own defence data for the harness; missing pieces become 0 (the harness then never recommends).</summary>
    internal static AtlasDefense DefenseOf(CompanionHumanoid body, out float maxStamina, out float dodgeStamina)
    {
        // When the catalog has no companion creature, the default resistances are used.
        AtlasCreature atlas = AtlasData.Catalog.Creature("Altarex_LivingCompanion_v1");
        AtlasDefense defense = new AtlasDefense
        {
            BodyArmor = Mathf.Max(0f, body.GetBodyArmor()),
            Resist = atlas != null ? atlas.Resist : default,
            MaxHealth = Mathf.Max(1f, body.GetMaxHealth()),
            StaggerFactor = body.m_staggerDamageFactor,
            Stamina = body.Stamina,
            PerfectBlockStaminaDrain = 0f,
        };
        // If the block or parry stats cannot be read, those fields stay 0.
        if (body.TryReadBlockStats(out float power, out float drain))
        {
            defense.BlockPower = power;
            defense.BlockStaminaDrain = drain;
        }
        if (body.TryReadParryStats(out float parry))
            defense.TimedBlockBonus = parry;
        // Floored at 1, like MaxHealth, so a zero or negative read never reaches the harness.
        maxStamina = Mathf.Max(1f, body.GetMaxStamina());
        float evasionNativeCost = CompanionEvasion.HasNativeMetadata ? CompanionEvasion.NativeDodgeStaminaUsage : 0f;
        // Only a positive, finite native cost is used. A missing, 0, NaN or infinite cost falls
        // back to 10.
        dodgeStamina = evasionNativeCost > 0f && !float.IsNaN(evasionNativeCost) && !float.IsInfinity(evasionNativeCost) ? evasionNativeCost : 10f;
        return defense;
    }

    /// <summary>The playbook rhythm of the entry, cached per prefab; "" when the creature is unknown (fail closed).</summary>
    internal static string RhythmOf(PlaybookEntry entry)
    {
        // Unknown entries return before the cache, so they never take a cache slot.
        if (entry == null || entry.Prefab.Length == 0)
            return "";
        if (Rhythms.TryGetValue(entry.Prefab, out string cached))
            return cached;
        string rhythm;
        // A null rhythm or a throwing Compose is stored as "", so it is not retried for that
        // prefab.
        try { rhythm = CombatPlaybookTactics.Compose(entry).Rhythm ?? ""; }
        catch (Exception) { rhythm = ""; }
        // Past 256 prefabs, new rhythms are composed on every call instead of being cached.
        if (Rhythms.Count < 256)   // small fixed roster; the bound only guards a runtime-mod influx.
            Rhythms[entry.Prefab] = rhythm;
        return rhythm;
    }

    private static readonly Dictionary<string, string> Rhythms = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// The weapon class of the companion's held weapon, classified from its stock SkillType and
    /// whether it is two-handed. Fists when unarmed.
    /// </summary>
    internal static PlaybookWeapon WeaponClassOf(CompanionHumanoid body)
    {
        ItemDrop.ItemData.SharedData shared = body.GetCurrentWeapon()?.m_shared;
        if (shared == null)
            return PlaybookWeapon.Fists;
        // Both the right-hand and the left-hand two-handed item types count as two-handed.
        bool twoHanded = shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        return PlaybookWeapons.Classify(shared.m_skillType.ToString(), twoHanded);
    }

    /// <summary>
    /// Whether the creature has a physical edge or listed weaknesses that a weapon choice can exploit.
    /// False for a dead or unknown creature and when CreatureTactics is off.
    /// </summary>
    internal static bool WantsKindWeapon(Character threat)
    {
        // Returning here first means a dead creature, or CreatureTactics being off, never takes a
        // ring slot.
        if (threat == null || threat.IsDead() || !CombatSettings.CreatureTactics)
            return false;
        PlaybookEntry entry = EntryOf(threat);
        return entry != null && (entry.PhysicalEdge || entry.Weak.Length > 0);
    }
}
