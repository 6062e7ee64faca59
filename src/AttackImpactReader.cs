/*
 * Works out how many seconds remain until an attacker's melee blow lands, and describes what an
 * attack launches or spawns. It reads the private animator through reflection and takes the
 * attack-tagged state, preferring the state being entered during a transition. Among that state's
 * clips it picks one carrying OnAttackTrigger or Hit events, converts normalized time to clip
 * seconds, and hands the trigger and clip Speed events to AttackClipTiming for real-time seconds.
 * Input falls back to learned timing when no clip designates an impact, then adds dodgeability and
 * projectile, area-effect or summon data read once per prefab. Static scratch buffers, bounded
 * caches and LastRead are shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Reads WHEN the attack being launched actually deals damage: the next OnAttackTrigger / Hit
/// event of the attack clip the attacker's animator is playing (or entering), scaled by the
/// state and animator speed and the clip's own Speed events. Also describes what an attack
/// launches or spawns (projectile, area effect or summon) for the boss impact input.
/// </summary>
internal static class AttackImpactReader
{
    /// <summary>
    /// Raw inputs of the latest clip read, kept for inspection; none of these values feed back into
    /// the timing.
    /// </summary>
    internal struct ReadDetail
    {
        internal string Clip;
        internal float ClipLength;
        internal float StateLength;
        internal float AnimatorSpeed;
        internal float StateSpeed;
        internal float StateMultiplier;
        internal float ClipTime;
        internal float EventTime;
        internal float Weight;
        internal bool InTransition;
    }
    /// <summary>
    /// Overwritten whenever TryTriggerIn reaches a selected clip, even when the final seconds turn
    /// out non-finite; StateLength and AnimatorSpeed hold the raw reads, not the fallback or
    /// adjusted values used in the computation.
    /// </summary>
    internal static ReadDetail LastRead;

    /// <summary>Attacker's current melee impact instant and the playing clip's name; false when the clip does not designate an impact.</summary>
    internal static bool TryTriggerIn(Character attacker, out float seconds, out string clipName)
    {
        // Every early false return leaves the outputs as NaN and an empty name.
        seconds = float.NaN;
        clipName = "";
        if (attacker == null || AnimatorField == null || !(AnimatorField.GetValue(attacker) is Animator animator) ||
            animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null)
            return false;

        bool entering = false;
        AnimatorStateInfo state;
        // While blending into an attack, the next state is the one whose blow will land; a
        // transition into anything else keeps the current state.
        if (animator.IsInTransition(0))
        {
            AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(0);
            if (next.tagHash == AttackTag)
            {
                state = next;
                entering = true;
            }
            else
            {
                state = animator.GetCurrentAnimatorStateInfo(0);
            }
        }
        else
        {
            state = animator.GetCurrentAnimatorStateInfo(0);
        }
        // Only states tagged "attack" are read; any other state means no impact instant.
        if (state.tagHash != AttackTag)
            return false;

        // Playing is reused between calls, so it is cleared before the animator fills it.
        Playing.Clear();
        if (entering)
            animator.GetNextAnimatorClipInfo(0, Playing);
        else
            animator.GetCurrentAnimatorClipInfo(0, Playing);
        // At most eight clips are weighed because ClipWeights has eight slots; further blended
        // clips are ignored.
        int count = Math.Min(Playing.Count, ClipWeights.Length);
        for (int i = 0; i < count; i++)
        {
            AnimatorClipInfo info = Playing[i];
            // A clip without trigger events gets NaN weight so PickClip passes over it; a negative
            // result means no playing clip qualifies.
            ClipWeights[i] = info.clip != null && Triggers(info.clip).Length > 0
                ? info.weight : float.NaN;
        }
        int which = AttackClipTiming.PickClip(ClipWeights, count);
        if (which < 0)
            return false;

        AnimatorClipInfo selected = Playing[which];
        AnimationClip clip = selected.clip;
        float[] triggers = Triggers(clip);
        float length = clip.length;
        float stateLength = state.length;
        float speed = animator.speed;
        if (!Finite(length) || length <= 0f)
            return false;
        // A missing or zero state length falls back to the clip length, making the length ratio
        // passed below exactly 1.
        if (!Finite(stateLength) || stateLength <= 0f)
            stateLength = length;
        speed = AttackClipTiming.AnimatorSpeed(speed);

        // A looping clip keeps only the fraction (2.3 becomes 0.3) and a one-shot clip stops at 1;
        // with a 2 s clip, 0.25 gives 0.5 s elapsed.
        float normalizedTime = state.normalizedTime;
        if (!Finite(normalizedTime) || normalizedTime < 0f)
            normalizedTime = 0f;
        if (clip.isLooping)
        {
            normalizedTime -= (float)Math.Floor(normalizedTime);
        }
        else
        {
            normalizedTime = Math.Min(normalizedTime, 1f);
        }
        float elapsed = normalizedTime * length;

        float trigger = AttackClipTiming.NextTrigger(triggers, elapsed);
        // The ratio stretches clip time to state time: a 3 s state over a 2 s clip gives 1.5.
        seconds = AttackClipTiming.SecondsBetween(elapsed, trigger, stateLength / length, speed, SpeedChanges(clip));
        clipName = clip.name;
        LastRead = new ReadDetail
        {
            Clip = clip.name,
            ClipLength = length,
            StateLength = state.length,
            AnimatorSpeed = animator.speed,
            StateSpeed = state.speed,
            StateMultiplier = state.speedMultiplier,
            ClipTime = elapsed,
            EventTime = trigger,
            InTransition = entering,
            Weight = selected.weight,
        };
        // A non-finite result reports false even though clipName and LastRead are already filled.
        return Finite(seconds);
    }

    /// <summary>Trigger events of a clip, sorted, cached per clip; NoTriggers when it has none.</summary>
    private static float[] Triggers(AnimationClip clip)
    {
        // Only OnAttackTrigger or Hit events with finite, non-negative times count, sorted
        // ascending; once 512 clips are cached, new clips are rescanned on every call.
        if (TriggerTimes.TryGetValue(clip, out float[] cached))
            return cached;
        List<float> collected = new List<float>(2);
        foreach (AnimationEvent evt in clip.events)
        {
            if ((evt.functionName == "OnAttackTrigger" || evt.functionName == "Hit") &&
                Finite(evt.time) && evt.time >= 0f)
                collected.Add(evt.time);
        }
        collected.Sort();
        float[] triggers = collected.Count == 0 ? NoTriggers : collected.ToArray();
        if (TriggerTimes.Count < 512)
            TriggerTimes[clip] = triggers;
        return triggers;
    }

    /// <summary>Speed events of a clip, ordered, cached per clip; NoSpeedChanges when it has none.</summary>
    private static ClipSpeedChange[] SpeedChanges(AnimationClip clip)
    {
        // Speed events need a finite time and a finite factor; the shared empty array stands for
        // none, and the 512-entry cap works as for triggers.
        if (SpeedEvents.TryGetValue(clip, out ClipSpeedChange[] cached))
            return cached;
        List<ClipSpeedChange> collected = new List<ClipSpeedChange>(2);
        foreach (AnimationEvent evt in clip.events)
        {
            if (evt.functionName == "Speed" && Finite(evt.time) && evt.time >= 0f && Finite(evt.floatParameter))
                collected.Add(new ClipSpeedChange(evt.time, evt.floatParameter));
        }
        ClipSpeedChange[] changes = collected.Count == 0 ? NoSpeedChanges : collected.ToArray();
        AttackClipTiming.Order(changes);
        if (SpeedEvents.Count < 512)
            SpeedEvents[clip] = changes;
        return changes;
    }

    /// <summary>What a launched or spawned prefab is: a projectile, an area effect or a summon, with its timing and radius.</summary>
    internal sealed class SpawnedRead
    {
        internal bool Projectile;
        internal bool Aoe;
        internal bool Summon;
        internal bool Hurts;
        internal bool Dodgeable;
        /// <summary>
        /// Seconds before the spawned thing acts: an area effect's ttl when it hits after ttl, else
        /// its activation delay; a summon's initial plus pre-spawn delay.
        /// </summary>
        internal float Delay;
        internal float Duration;
        internal float Radius;
        internal float HitInterval;
    }

    /// <summary>
    /// Reads are cached per prefab and shared between callers; Nothing is the empty read handed out
    /// for null prefabs and the shape not being read.
    /// </summary>
    private static readonly Dictionary<GameObject, SpawnedRead> Spawned =
     new Dictionary<GameObject, SpawnedRead>();
    private static readonly SpawnedRead Nothing = new SpawnedRead();

    /// <summary>
    /// The boss impact input of an attack: the impact time from the playing clip, else the
    /// learned timing; whether the hit is dodgeable; projectile launch data, or the delay,
    /// duration and hit interval of a damaging area effect spawned on trigger.
    /// </summary>
    internal static BossImpactInput Input(Character attacker, Attack attack, BossAttackShape shape,
        float distance, bool learnedKnown, float learnedEta, float learnedSpread, out string clipName,
        out SpawnedRead launched, out SpawnedRead spawnedOnTrigger)
    {
        // TriggerIn defaults to unknown; the clip read beats the learned reading.
        BossImpactInput args = new BossImpactInput { Shape = shape, Distance = distance,
            TriggerIn = float.NaN, Bursts = 1 };
        // The clip read wins; learned timing is used only when it fails. A learned spread of 0.4
        // gives 0.2 uncertainty, a non-finite spread gives 0.5 and a negative one 0.
        if (TryTriggerIn(attacker, out float clipTrigger, out clipName))
        {
            args.TriggerIn = clipTrigger;
            args.Source = BossImpactSource.Clip;
            args.Uncertainty = 0.02f;
        }
        else if (learnedKnown && Finite(learnedEta))
        {
            args.TriggerIn = learnedEta;
            args.Source = BossImpactSource.Learned;
            args.Uncertainty = Finite(learnedSpread) ? Math.Max(0f, learnedSpread) * 0.5f : 0.5f;
        }
        // The attack's weapon, else the held one; with neither, or no shared data, the hit counts
        // as dodgeable.
        ItemDrop.ItemData weapon = attack.GetWeapon();
        if (weapon == null)
            weapon = (attacker as Humanoid)?.GetCurrentWeapon();
        args.Dodgeable = weapon == null || weapon.m_shared == null || weapon.m_shared.m_dodgeable;
        // Only one prefab is read per shape: the projectile for projectile attacks, otherwise the
        // spawn-on-trigger prefab.
        launched = shape == BossAttackShape.Projectile ? ReadSpawned(attack.m_attackProjectile) : Nothing;
        spawnedOnTrigger = shape != BossAttackShape.Projectile ? ReadSpawned(attack.m_spawnOnTrigger) : Nothing;
        if (shape == BossAttackShape.Projectile)
        {
            args.ProjectileSpeed = attack.m_projectileVel;
            args.LaunchAngle = attack.m_launchAngle;
            // Zero or negative burst counts become a single burst.
            args.Bursts = Math.Max(1, attack.m_projectileBursts);
            args.BurstInterval = attack.m_burstInterval;
            if (launched.Summon)
            {
                // The summon is the impact: its spawn delay is added to the arrival.
                args.Summon = true;
                args.SpawnDelay = launched.Delay;
            }
            else if (launched.Projectile)
            {
                args.Dodgeable = ProjectileHitDodgeable(attack, weapon);
            }
        }
        else if (spawnedOnTrigger.Aoe && spawnedOnTrigger.Hurts)
        {
            // A damaging area effect spawned on trigger.
            args.SpawnHurts = true;
            args.SpawnDelay = spawnedOnTrigger.Delay;
            args.SpawnDuration = spawnedOnTrigger.Duration;
            args.SpawnHitInterval = spawnedOnTrigger.HitInterval;
        }
        return args;
    }

    /// <summary>Whether a projectile hit is dodgeable: the weapon's flag, overruled to false by
    /// loaded ammunition that is not dodgeable.</summary>
    internal static bool ProjectileHitDodgeable(Attack attack, ItemDrop.ItemData weapon)
    {
        // A weapon already undodgeable stays so; loaded ammunition can only turn true into false,
        // and the field type check keeps the cast below meaningful.
        bool fallback = weapon == null || weapon.m_shared == null || weapon.m_shared.m_dodgeable;
        if (!fallback || AmmoField == null || AmmoField.FieldType != typeof(ItemDrop.ItemData))
            return fallback;
        // No ammunition loaded leaves the weapon's flag in force.
        return !(AmmoField.GetValue(attack) is ItemDrop.ItemData ammo) ||
            ammo.m_shared == null || ammo.m_shared.m_dodgeable;
    }

    /// <summary>
    /// Looked up once; DeclaredOnly means the field must sit on Character itself, and a null result
    /// makes every clip read return false.
    /// </summary>
    private static readonly FieldInfo AnimatorField = typeof(Character).GetField(
        "m_animator", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);

    private static readonly FieldInfo AmmoField = typeof(Attack).GetField(
        "m_ammoItem", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);

    /// <summary>
    /// Compared against the tagHash of the animator state being read.
    /// </summary>
    private static readonly int AttackTag = ZSyncAnimation.GetHash("attack");
    private static readonly Dictionary<AnimationClip, float[]> TriggerTimes = new Dictionary<AnimationClip, float[]>();
    private static readonly Dictionary<AnimationClip, ClipSpeedChange[]> SpeedEvents = new Dictionary<AnimationClip, ClipSpeedChange[]>();
    private static readonly List<AnimatorClipInfo> Playing = new List<AnimatorClipInfo>(8);
    private static readonly float[] ClipWeights = new float[8];
    private static readonly float[] NoTriggers = new float[0];
    private static readonly ClipSpeedChange[] NoSpeedChanges = new ClipSpeedChange[0];

    /// <summary>
    /// Components are searched in children, inactive ones included, with projectile taking
    /// precedence over area effect and area effect over summon; a prefab with none is still cached
    /// as an empty read.
    /// </summary>
    internal static SpawnedRead ReadSpawned(GameObject prefab)
    {
        if (prefab == null)
            return Nothing;
        if (Spawned.TryGetValue(prefab, out SpawnedRead cached))
            return cached;
        SpawnedRead read = new SpawnedRead();
        Projectile projectile = prefab.GetComponentInChildren<Projectile>(true);
        Aoe aoe = projectile == null ? prefab.GetComponentInChildren<Aoe>(true) : null;
        SpawnAbility spawn = projectile == null && aoe == null ? prefab.GetComponentInChildren<SpawnAbility>(true) : null;
        if (projectile != null)
        {
            read.Projectile = read.Hurts = true;
            read.Dodgeable = projectile.m_dodgeable;
            // The larger of splash and ray radius, each counted only when positive and finite.
            read.Radius = Math.Max(Positive(projectile.m_aoe), Positive(projectile.m_rayRadius));
        }
        else if (aoe != null)
        {
            read.Aoe = true;
            read.Dodgeable = aoe.m_dodgeable;
            read.Radius = Positive(aoe.m_radius);
            // Hurts only when the summed positive damage exceeds zero.
            read.Hurts = Total(aoe.m_damage) > 0f;
            read.HitInterval = Positive(aoe.m_hitInterval);
            // With ttl 4, activation 0.5 and hit interval 1 this gives delay 0.5 and duration 3.5;
            // hitting after ttl gives delay 4 and duration 0.
            read.Delay = aoe.m_hitAfterTtl ? Positive(aoe.m_ttl) : Positive(aoe.m_activationDelay);
            read.Duration = !aoe.m_hitAfterTtl && (aoe.m_useTriggers || aoe.m_hitInterval > 0f)
                ? Math.Max(0f, Positive(aoe.m_ttl) - Positive(aoe.m_activationDelay)) : 0f;
        }
        else if (spawn != null)
        {
            read.Summon = true;
            read.Delay = Positive(spawn.m_initialSpawnDelay) + Positive(spawn.m_preSpawnDelay);
            read.Radius = Positive(spawn.m_spawnRadius);
        }
        // After 256 prefabs new reads are still returned but recomputed each time.
        if (Spawned.Count < 256)
            Spawned[prefab] = read;
        return read;
    }

    private static float Total(HitData.DamageTypes d)
    {
        // Negative or non-finite entries count as 0, so they never offset other damage types.
        return Positive(d.m_damage) + Positive(d.m_blunt) + Positive(d.m_slash) + Positive(d.m_pierce) +
               Positive(d.m_fire) + Positive(d.m_frost) + Positive(d.m_lightning) + Positive(d.m_poison) +
               Positive(d.m_spirit);
    }

    private static float Positive(float v)
    {
        // NaN, infinity, zero and negatives all become 0.
        return Finite(v) && v > 0f ? v : 0f;
    }

    private static bool Finite(float v)
    {
        return !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
