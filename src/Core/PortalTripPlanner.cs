using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Host-independent choice of a way home.  A portal only counts when the NPC
/// already knows both ends, the entry and exit are within reach and the whole
/// loop is clearly shorter than ordinary terrain.
/// </summary>
public readonly struct PortalTripChoice
{
    public bool ViaPortal { get; }
    public PortalTripReason Reason { get; }
    public int Pair { get; }
    public float WalkMeters { get; }
    public float CostMeters { get; }
    public string Item { get; }

    /// <summary>
    /// A null item is stored as an empty string, so Item is never null.
    /// </summary>
    public PortalTripChoice(bool via, PortalTripReason reason, int pair,
                            float walk, float cost, string item = null)
    {
        ViaPortal = via;
        Reason = reason;
        Pair = pair;
        WalkMeters = walk;
        CostMeters = cost;
        Item = item ?? "";
    }

    public override string ToString()
        => (ViaPortal ? "portal" : "walk")
            + (Reason != PortalTripReason.None ? "/" + Reason : "")
            + " pair=" + Pair
            + " walk=" + WalkMeters.ToString("0")
            + " cost=" + CostMeters.ToString("0");
}

public static class PortalTripPlanner
{
    // An entry must be close enough that the terminal interaction can
    // complete; an exit must be near the final route goal.
    public const float EntryMaximumMeters = 80f;
    public const float ExitMaximumMeters = 90f;
    public const float ConsiderBeyondMeters = 70f;

    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>
    /// Horizontal distance only: height is ignored. Any non-finite point gives positive infinity,
    /// so it can never count as within a limit.
    /// </summary>
    private static float Flat(PortalPoint a, PortalPoint b)
    {
        if (!a.Finite || !b.Finite)
            return float.PositiveInfinity;
        double dx = a.X - b.X;
        double dz = a.Z - b.Z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    public static PortalTripChoice BackLeg(IReadOnlyList<PortalTripPair> pairs,
                                           in PortalTripFacts f)
    {
        // A non-finite walk distance or a NaN transit time stops the choice with BadFacts before
        // any pair is examined.
        float walk = Flat(f.Npc, f.Base);
        if (!Finite(walk) || float.IsNaN(f.SecondsSinceLastTransit))
            return new PortalTripChoice(false, PortalTripReason.BadFacts, -1, walk, float.PositiveInfinity);
        // Home within 70 m is always walked, whatever portals are known.
        if (walk <= ConsiderBeyondMeters)
            return new PortalTripChoice(false, PortalTripReason.NotShorter, -1, walk, walk);
        if (PortalFollowRules.InInterior(f.Npc.Y) || PortalFollowRules.InInterior(f.Base.Y))
            return new PortalTripChoice(false, PortalTripReason.Interior, -1, walk, walk);

        int best = -1;
        float bestCost = float.MaxValue;
        bool any = false, reachable = false, near = false;
        if (pairs != null)
        {
            for (int i = 0; i < pairs.Count; i++)
            {
                var p = pairs[i];
                // Unconfirmed pairs and pairs with an end indoors are ignored, and they also do
                // not count toward "any".
                if (!p.Confirmed || !p.Entry.Finite || !p.Exit.Finite ||
                    PortalFollowRules.InInterior(p.Entry.Y) || PortalFollowRules.InInterior(p.Exit.Y))
                    continue;
                any = true;
                float approach = Flat(f.Npc, p.Entry);
                float tail = Flat(p.Exit, f.Base);
                // An entry beyond 80 m skips the pair; an exit beyond 90 m from home does too, but
                // only after near is set.
                if (approach > EntryMaximumMeters) continue;
                near = true;
                if (tail > ExitMaximumMeters) continue;
                reachable = true;
                // Twelve metres is a clear penalty for the traversal, expressed
                // in the same horizontal metres the rest of the route uses.
                float cost = approach + 12f + tail;
                // The strict comparison keeps the earlier pair on a tie. Example: approach 30 + 12
                // + tail 20 = 62 m against a 150 m walk.
                if (cost < bestCost - 0.001f)
                {
                    bestCost = cost;
                    best = i;
                }
            }
        }
        // If no pair is usable the result is NoPair; if every usable entry is too far, EntryFar;
        // if entries are near but exits are too far, ExitFar.
        if (best < 0)
        {
            var reason = !any ? PortalTripReason.NoPair
                : (!near ? PortalTripReason.EntryFar
                    : (!reachable ? PortalTripReason.ExitFar : PortalTripReason.NoPair));
            return new PortalTripChoice(false, reason, -1, walk, walk);
        }
        // Blocks are checked only once a shorter pair exists, so Pair names the candidate even
        // when the answer is no.
        if (!PortalRoutePlanner.ClearlyShorter(bestCost, walk))
            return new PortalTripChoice(false, PortalTripReason.NotShorter, best, walk, bestCost);
        if (f.WorldBlocks)
            return new PortalTripChoice(false, PortalTripReason.WorldBlocked, best, walk, bestCost);
        if (f.BossBlocks)
            return new PortalTripChoice(false, PortalTripReason.BossBlocked, best, walk, bestCost);
        // A "carry everything" portal overrides the cargo rule.
        if (!f.CargoTeleportable && !pairs[best].AllowsAllItems)
            return new PortalTripChoice(false, PortalTripReason.Cargo, best, walk, bestCost,
                                        f.BlockingItems);
        // Same 30-second pause between crossings that Evaluate enforces.
        if (f.SecondsSinceLastTransit < 30f)
            return new PortalTripChoice(false, PortalTripReason.Interval, best, walk, bestCost);
        return new PortalTripChoice(true, PortalTripReason.None, best, walk, bestCost);
    }

    /// <summary>Known home-side portals, already reduced to route goals.</summary>
    /// <param name="allowsAll">Whether the portal at the given position
    /// carries the Allow-all key, so the follower's pack can pass it.
    /// Null treats every portal as a normal one.</param>
    public static List<PortalTripPair> HomeLegs(PortalPairRegistry registry,
        Func<string, string, bool> confirmed, Func<PortalPoint, bool> allowsAll = null)
    {
        // Each complete pair becomes a leg from its field end to its home end. A null confirmed
        // callback leaves every leg unconfirmed, so BackLeg skips them all.
        var pairs = new List<PortalTripPair>();
        if (registry == null) return pairs;
        for (int i = 0; i < registry.Count; i++)
        {
            var p = registry[i];
            if (!p.Complete) continue;
            pairs.Add(new PortalTripPair
            {
                Entry = p.Field, Exit = p.Home, Tag = p.Tag,
                Confirmed = confirmed != null && confirmed(p.FieldId, p.HomeId),
                AllowsAllItems = allowsAll != null && allowsAll(p.Field)
            });
        }
        return pairs;
    }

    /// <summary>
    /// Returns each non-teleportable item with a positive count once, in pack order; a null pack
    /// yields an empty list.
    /// </summary>
    public static List<string> Blocking(IEnumerable<System.Collections.Generic.KeyValuePair<string, int>> pack)
    {
        var names = new List<string>();
        if (pack == null) return names;
        foreach (var item in pack)
            if (item.Value > 0 && !PortalBuildData.Teleportable(item.Key) && !names.Contains(item.Key))
                names.Add(item.Key);
        return names;
    }
}
