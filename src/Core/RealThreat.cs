/*
 * Splits "could hurt us" from "is a threat right now" for creatures the companion sees.
 * ThreatSighting carries the raw facts about one creature. RealThreatRules.CanHarm filters out
 * friends, the dead and harmless creatures. Assess walks an ordered chain to a ThreatVerdict with
 * a reason, and CountReal uses Assess to count real threats and find the nearest. RealThreatMemory
 * separately keeps a few recent sightings by place, with times in TimeSpan ticks, for later lookup
 * by time and radius.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core;

// Strict threat semantics, the C# side. CanHarm and Real are split apart on
// purpose: a hostile creature that has not noticed us, or cannot hurt us, is
// not a threat. The native side supplies raw ground truth, this class draws
// the line.
public readonly struct ThreatSighting
{
    public string Prefab { get; }
    public bool IsPlayer { get; }
    public bool Tamed { get; }
    public bool Dead { get; }
    public bool Boss { get; }
    public bool Enemy { get; }
    public int Level { get; }
    public float Distance { get; }
    public bool Visible { get; }
    public ThreatAi Ai { get; }
    public bool AttackKnown { get; }
    public float StrongestHit { get; }
    public bool Alerted { get; }
    public bool Asleep { get; }
    public bool TargetsNpc { get; }
    public bool TargetsCommander { get; }
    public bool HurtNpcRecently { get; }
    public float AlertRange { get; }
    public float ViewRange { get; }
    public ThreatKnowledge Knowledge { get; }

    /// <summary>
    /// A null prefab becomes "" so Describe never prints "null". The other values are stored as
    /// given, and Assess deals with bad distances and ranges.
    /// </summary>
    public ThreatSighting(string prefab, bool isPlayer, bool tamed, bool dead, bool boss, bool enemy, int level,
        float distance, bool visible, ThreatAi ai, bool attackKnown, float strongestHit, bool alerted, bool asleep,
        bool targetsNpc, bool targetsCommander, bool hurtNpcRecently, float alertRange, float viewRange, ThreatKnowledge knowledge)
    {
        Prefab = prefab ?? "";
        IsPlayer = isPlayer; Tamed = tamed; Dead = dead; Boss = boss; Enemy = enemy; Level = level;
        Distance = distance; Visible = visible; Ai = ai; AttackKnown = attackKnown; StrongestHit = strongestHit;
        Alerted = alerted; Asleep = asleep; TargetsNpc = targetsNpc; TargetsCommander = targetsCommander;
        HurtNpcRecently = hurtNpcRecently; AlertRange = alertRange; ViewRange = viewRange; Knowledge = knowledge;
    }
}

public readonly struct ThreatVerdict
{
    public bool CanHarm { get; }
    // Real is the one that matters at night and mid-route: it already says
    // aimed at us / alerted / asleep-and-near.
    public bool Real { get; }
    /// <summary>
    /// Why the verdict came out as it did; the first matching rule in Assess sets it.
    /// </summary>
    public ThreatReason Reason { get; }

    public ThreatVerdict(bool canHarm, bool real, ThreatReason reason) { CanHarm = canHarm; Real = real; Reason = reason; }
}

public static class RealThreatRules
{
    // A boss is a real threat only while it is visible and within this range.
    public const float BossMeters = 60f;
    /// <summary>
    /// A sleeping creature becomes a real threat only within this distance.
    /// </summary>
    public const float SleeperMeters = 6f;
    /// <summary>
    /// Added to the aggro range in Assess, twice over for high-level creatures.
    /// </summary>
    public const float AggroMarginMeters = 3f;
    /// <summary>
    /// Used when AlertRange is not positive, not finite, or 1000 or more.
    /// </summary>
    public const float DefaultAggroMeters = 12f;
    /// <summary>
    /// Used when ViewRange is not positive or not finite.
    /// </summary>
    public const float DefaultViewMeters = 30f;
    /// <summary>
    /// Floor for a read alert range, so a tiny value still gives at least 6 m.
    /// </summary>
    public const float MinimumAlertMeters = 6f;
    // From this level up the aggro margin is doubled.
    public const int StarredLevel = 3;
    public const float RecentSeconds = 10f;

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Exclusions come first. Direct aggression or a boss then counts at once. A Passive creature,
    /// or one known as Harmless, counts only with a read hit above 0. For example, a passive animal
    /// with no read attack gives false, while the same animal with a known hit of 15 gives true.
    /// </summary>
    public static bool CanHarm(in ThreatSighting s)
    {
        if (s.Dead || s.IsPlayer || s.Tamed || !s.Enemy) return false;
        if (s.HurtNpcRecently || s.TargetsNpc || s.TargetsCommander || s.Boss) return true;
        // A passive or known-harmless creature counts only once we know it
        // has an attack that actually hits.
        if (s.Ai == ThreatAi.Passive && !(s.AttackKnown && s.StrongestHit > 0f)) return false;
        if (s.Knowledge == ThreatKnowledge.Harmless && !(s.AttackKnown && s.StrongestHit > 0f)) return false;
        return true;
    }

    /// <summary>
    /// Rules are tried in order and the first match wins, so aggression toward the companion or
    /// commander makes a creature real at any distance and visibility.
    /// </summary>
    public static ThreatVerdict Assess(in ThreatSighting s)
    {
        if (s.Dead) return new ThreatVerdict(false, false, ThreatReason.Gone);

        if (s.IsPlayer || s.Tamed || !s.Enemy) return new ThreatVerdict(false, false, ThreatReason.Friendly);

        if (s.HurtNpcRecently) return new ThreatVerdict(true, true, ThreatReason.HurtUs);
        if (s.TargetsNpc || s.TargetsCommander) return new ThreatVerdict(true, true, ThreatReason.TargetsUs);

        // Prey marks a passive creature that cannot harm; other non-harming ones are Harmless.
        if (!CanHarm(in s)) return new ThreatVerdict(false, false, s.Ai == ThreatAi.Passive ? ThreatReason.Prey : ThreatReason.Harmless);

        // With no usable distance, a creature that can harm is treated as real rather than assumed
        // far.
        if (!Finite(s.Distance) || s.Distance < 0f) return new ThreatVerdict(true, true, ThreatReason.Unknown);

        if (s.Boss)
        {
            // A boss beyond 60 m or out of sight can still harm but is not yet real.
            if (!s.Visible || s.Distance > BossMeters) return new ThreatVerdict(true, false, ThreatReason.OutOfRange);
            return new ThreatVerdict(true, true, ThreatReason.Boss);
        }

        if (s.Asleep)
        {
            if (s.Distance > SleeperMeters) return new ThreatVerdict(true, false, ThreatReason.Asleep);
            return new ThreatVerdict(true, true, ThreatReason.InRange);
        }

        // This view range applies to never-read creatures and to alerted ones.
        float view = s.ViewRange > 0f && Finite(s.ViewRange) ? s.ViewRange : DefaultViewMeters;

        // Nothing read about this creature yet: it counts within its view range.
        if (s.Ai == ThreatAi.Unknown && s.Knowledge == ThreatKnowledge.Unknown && !s.AttackKnown)
        {
            if (s.Distance > view) return new ThreatVerdict(true, false, ThreatReason.OutOfRange);
            return new ThreatVerdict(true, true, ThreatReason.Unknown);
        }

        // An alerted creature counts anywhere within its view range, which is usually wider than
        // the aggro range below.
        if (s.Alerted && s.Visible && s.Distance <= view)
            return new ThreatVerdict(true, true, ThreatReason.Alerted);

        // Worked values: AlertRange 4 is raised to 6, plus 3 gives 9 m. At level 3 or more, 6 + 6
        // gives 12 m. An unusable AlertRange gives 12 + 3 = 15 m.
        float aggro = s.AlertRange > 0f && Finite(s.AlertRange) && s.AlertRange < 1000f ? Math.Max(s.AlertRange, MinimumAlertMeters) : DefaultAggroMeters;
        float inflated = aggro + AggroMarginMeters * (s.Level >= StarredLevel ? 2f : 1f);
        // An unseen creature counts only when within 2.5 m and inside the inflated range.
        if (s.Distance <= inflated && (s.Visible || s.Distance <= 2.5f)) return new ThreatVerdict(true, true, ThreatReason.InRange);

        // Outside range, a visible creature is OutOfRange and an unseen one NotNoticed.
        return new ThreatVerdict(true, false, s.Visible ? ThreatReason.OutOfRange : ThreatReason.NotNoticed);
    }

    public static bool IsReal(in ThreatSighting s) => Assess(in s).Real;

    /// <summary>
    /// Builds a one-line diagnostic. The distance is printed with one decimal in the invariant
    /// culture, and the hit shows "unread" until the attack is known.
    /// </summary>
    public static string Describe(in ThreatSighting s, in ThreatVerdict v) =>
        s.Prefab + ": " + (v.Real ? "REAL threat" : v.CanHarm ? "can harm, not a threat now" : "harmless") + " (" +
        v.Reason + "); " + s.Distance.ToString("0.0", CultureInfo.InvariantCulture) + " m, ai " + s.Ai + ", hit " +
        (s.AttackKnown ? s.StrongestHit.ToString("0", CultureInfo.InvariantCulture) : "unread") + ", alerted " +
        (s.Alerted ? "yes" : "no") + ", aimed at us " + (s.TargetsNpc || s.TargetsCommander ? "yes" : "no") +
        ", level " + s.Level + (s.Boss ? ", boss" : "");

    // The number that says how crowded it is. Counts real threats only, so a deer
    // that walked into frame does not make the fight read as a four-against-one.
    public static int CountReal(IReadOnlyList<ThreatSighting> sightings, out int nearest)
    {
        // A null list gives 0 with nearest -1. Only real sightings count toward nearest. A real
        // sighting with a non-finite distance takes nearest and sets best to negative infinity, so
        // no finite one can replace it. For example, real distances 8, NaN, 5 give index 1.
        nearest = -1;
        int count = 0;
        float best = float.PositiveInfinity;
        if (sightings == null) return 0;
        for (int i = 0; i < sightings.Count; i++)
        {
            ThreatSighting s = sightings[i];
            if (!Assess(in s).Real) continue;
            count++;
            if (!Finite(s.Distance) || s.Distance < best) { best = Finite(s.Distance) ? s.Distance : float.NegativeInfinity; nearest = i; }
        }
        return count;
    }
}

// Recent real threats the companion saw, remembered by place.
public sealed class RealThreatMemory
{
    /// <summary>
    /// At most 8 entries. When full, the entry at index 0 is dropped, and that is the oldest
    /// insertion.
    /// </summary>
    public const int Capacity = 8;
    /// <summary>
    /// Two notes with the same name this close are treated as one spot.
    /// </summary>
    public const float SameSpotMeters = 3f;

    public readonly struct Entry
    {
        public long Ticks { get; }
        public float X { get; }
        public float Z { get; }
        public string Name { get; }
        public ThreatReason Reason { get; }
        public float Distance { get; }
        public Entry(long ticks, float x, float z, string name, ThreatReason reason, float distance)
        {
            Ticks = ticks; X = x; Z = z; Name = name; Reason = reason; Distance = distance;
        }
    }

    private readonly List<Entry> entries = new List<Entry>(Capacity);

    public int Count => entries.Count;

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Calls with negative ticks or non-finite coordinates are ignored. The first same-name entry
    /// within 3 m is removed and the new one is appended, so a repeated sighting moves to the
    /// newest end and is evicted last. Names compare ordinally, so case matters. A non-finite
    /// distance is stored as 0.
    /// </summary>
    public void Note(long nowTicks, float x, float z, string name, ThreatReason reason, float distance)
    {
        if (nowTicks < 0 || !Finite(x) || !Finite(z)) return;
        name ??= "";
        for (int i = 0; i < entries.Count; i++)
        {
            Entry e = entries[i];
            float dx = e.X - x, dz = e.Z - z;
            if (string.Equals(e.Name, name, StringComparison.Ordinal) && dx * dx + dz * dz <= SameSpotMeters * SameSpotMeters)
            {
                entries.RemoveAt(i);
                break;
            }
        }
        if (entries.Count >= Capacity) entries.RemoveAt(0);
        entries.Add(new Entry(nowTicks, x, z, name, reason, Finite(distance) ? distance : 0f));
    }

    // Whether there was a real threat near this spot within the memory window.
    public bool TryRecent(long nowTicks, float x, float z, float memorySeconds, float radius, out Entry found)
    {
        found = default;
        if (nowTicks < 0 || !Finite(x) || !Finite(z) || !Finite(memorySeconds) || !Finite(radius)) return false;
        // For example, 5 seconds is 50,000,000 ticks. A negative window or radius matches nothing,
        // and entries stamped after nowTicks are skipped.
        long window = (long)(memorySeconds * TimeSpan.TicksPerSecond);
        bool any = false;
        foreach (Entry e in entries)
        {
            if (e.Ticks > nowTicks || nowTicks - e.Ticks > window) continue;
            float dx = e.X - x, dz = e.Z - z;
            if (Math.Sqrt(dx * dx + dz * dz) > radius) continue;
            // The newest matching entry wins, not the closest one.
            if (!any || e.Ticks > found.Ticks) { found = e; any = true; }
        }
        return any;
    }

    /// <summary>
    /// Drops every remembered sighting, so TryRecent finds nothing until Note runs again.
    /// </summary>
    public void Clear() => entries.Clear();
}
