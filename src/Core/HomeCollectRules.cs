namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The plan's facts; pure.</summary>
public static class HomeCollectRules
{
    /// <summary>Default home reach.</summary>
    public const float DefaultRadius = 24f;
    /// <summary>Anchor floor.</summary>
    public const float MinimumRadius = 8f;
    /// <summary>Anchor ceiling.</summary>
    public const float MaximumRadius = 48f;
    /// <summary>Below three units the pass is not worth the walk.</summary>
    public const int DefaultMinUnits = 3;
    /// <summary>Most targets in one pass.</summary>
    public const int MaximumTargets = 16;
    /// <summary>Ready at a half-full source.</summary>
    public const float ReadyFraction = 0.5f;
    /// <summary>Share of the free carry weight a plan may fill.</summary>
    public const float CarrySlack = 0.9f;
    /// <summary>Per-unit from the live table; this is the fallback.</summary>
    public const float DefaultWeight = 0.2f;
    /// <summary>The floor between passes.</summary>
    public const double MinGapSeconds = 120;
    /// <summary>Empty-handed attempts back off at half the floor.</summary>
    public const double EmptyGapSeconds = 60;

    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>One home reach: finite and clamped to the bounds, or the
    /// default.</summary>
    public static float ClampRadius(float radius)
        => !Finite(radius) ? DefaultRadius : radius < MinimumRadius ? MinimumRadius :
            (radius > MaximumRadius ? MaximumRadius : radius);

    /// <summary>Sources are ready at half the source's cap, an empty
    /// source is never ready; a forced run takes any non-empty source.</summary>
    public static bool Ready(int level, int max, bool force) =>
        level >= 1 && (force ? true : max < 1 || level * 2 >= max);

    /// <summary>Output at the cap.</summary>
    public static bool Full(int level, int max) => max >= 1 && level >= max;

    /// <summary>The floor between passes and the shorter empty-pass back-off;
    /// manual runs pass force.</summary>
    public static bool Due(double now, double lastEnd, bool lastFoundNothing, bool force)
    {
        // A forced run ignores both gaps and even an unusable clock.
        if (force) return true;
        if (double.IsNaN(now) || double.IsInfinity(now)) return false;
        // No usable previous end (NaN, zero or negative) means the first pass is due at once.
        if (double.IsNaN(lastEnd) || lastEnd <= 0) return true;
        // Example: with lastEnd 100 and now 170, an empty last pass is due (70 >= 60), while a
        // productive one waits until 220.
        return now - lastEnd >= (lastFoundNothing ? EmptyGapSeconds : MinGapSeconds);
    }

    /// <summary>
    /// A missing, negative or non-finite table entry falls back to 0.2 per unit.
    /// </summary>
    private static float Weight(CollectFacts f, string item)
        => f.Weights != null && f.Weights.TryGetValue(item, out var w) && Finite(w) && w >= 0
            ? w : DefaultWeight;

    private static float Distance(float ax, float az, float bx, float bz)
    {
        float dx = ax - bx, dz = az - bz;
        var d = (float)System.Math.Sqrt(dx * dx + dz * dz);
        // A non-finite distance reads as float.MaxValue, so such a position always lies outside
        // any radius.
        return Finite(d) ? d : float.MaxValue;
    }

    /// <summary>Plans one pass: ready sources, then loose drops, eggs and
    /// feathers, each group chained from the body outward.</summary>
    public static CollectPlan Plan(CollectFacts? facts)
    {
        var plan = new CollectPlan();
        if (facts == null) { plan.Refusal = CollectRefusal.NothingReady; return plan; }
        var radius = ClampRadius(facts.Radius);
        plan.Hens = System.Math.Max(0, facts.Hens);
        plan.Chicks = System.Math.Max(0, facts.Chicks);
        plan.FlockCap = EggRules.ClampFlock(facts.FlockCap);
        var force = facts.Force;
        var extractable = new System.Collections.Generic.List<CollectTarget>();      // ready sources
        var eggsGroup = new System.Collections.Generic.List<CollectTarget>();         // eggs
        var feathers = new System.Collections.Generic.List<CollectTarget>();          // feathers
        var lying = new System.Collections.Generic.List<CollectTarget>();             // loose drops of a source's item
        var ownsFullOutput = false;
        var refusedBuildings = 0;
        var refs = new System.Collections.Generic.HashSet<long>();                    // full sources
        var types = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        // Sources and Loose must not be null; both loops dereference them directly.
        foreach (var s in facts.Sources!)
        {
            if (s.Kind != CollectKind.Collect && s.Kind != CollectKind.Tap) continue;
            if (!s.Ours || !s.Access || s.Item.Length == 0
                || !Finite(s.X) || !Finite(s.Z) || Distance(s.X, s.Z, facts.HomeX, facts.HomeZ) > radius) continue;
            types.Add(s.Item!);
            if (!Ready(s.Level, s.Max, force)) continue;
            // no room for this source's output: counted as dropped
            if (!s.Room) { refusedBuildings++; continue; }
            if (Full(s.Level, s.Max)) { ownsFullOutput = true; refs.Add(s.Id); }
            extractable.Add(new CollectTarget(s.Id, s.Kind, s.Item!, s.X, s.Z, s.Level));
        }

        // count the warm single eggs and the other egg units in reach
        var warmHere = 0;
        var coolHere = 0;
        foreach (var loose in facts.Loose!)
        {
            if (loose.Stack < 1 || !Finite(loose.X) || !Finite(loose.Z)
                || Distance(loose.X, loose.Z, facts.HomeX, facts.HomeZ) > radius
                || loose.Prefab != "ChickenEgg") continue;
            // Only a warm stack of exactly one counts as warm; a warm stack of two counts as cool
            // units.
            if (loose.Warm && loose.Stack == 1) warmHere++; else coolHere += loose.Stack;
        }
        EggRules.Surplus(plan.Hens, plan.Chicks, warmHere, coolHere, plan.FlockCap,
            out var warmCap, out var coolCap);
        var remainWarm = warmCap;
        var remainCool = coolCap;
        // in id order, so every pass picks the same eggs
        var ordered = new System.Collections.Generic.List<LooseDrop>(facts.Loose!);
        ordered.Sort((a, b) => a.Id.CompareTo(b.Id));
        foreach (var loose in ordered)
        {
            if (loose.Stack < 1 || !Finite(loose.X) || !Finite(loose.Z)
                || Distance(loose.X, loose.Z, facts.HomeX, facts.HomeZ) > radius) continue;
            if (loose.Prefab == "Feathers")
            {
                feathers.Add(new CollectTarget(loose.Id, CollectKind.Feathers, loose.Prefab,
                    loose.X, loose.Z, loose.Stack)); continue;
            }
            if (loose.Prefab != "ChickenEgg")
            {
                if (types.Contains(loose.Prefab!))
                    lying.Add(new CollectTarget(loose.Id, CollectKind.Loose, loose.Prefab!,
                        loose.X, loose.Z, loose.Stack));
                continue;
            }
            var warm = loose.Warm && loose.Stack == 1;
            // A cool stack is taken whole or not at all. One larger than the remaining cap is
            // left, yet a later, smaller stack in id order can still fit.
            if (!warm && remainCool >= loose.Stack) { remainCool -= loose.Stack; eggsGroup.Add(new CollectTarget(loose.Id, CollectKind.Eggs, loose.Prefab, loose.X, loose.Z, loose.Stack)); }
            else if (warm && remainWarm > 0) { remainWarm--; eggsGroup.Add(new CollectTarget(loose.Id, CollectKind.Eggs, loose.Prefab, loose.X, loose.Z, 1, true)); }
        }
        var eggsTaken = 0;
        foreach (var egg in eggsGroup) eggsTaken += egg.Expect;
        plan.EggsTaken = eggsTaken;
        // Example: 2 warm and 5 cool eggs in reach with 4 taken leave EggsLeft 3.
        plan.EggsLeft = System.Math.Max(0, warmHere + coolHere - eggsTaken);

        // chain inside each group from the body outward: sources first,
        // then loose drops, eggs and feathers
        var chained = new System.Collections.Generic.List<CollectTarget>();
        // Chaining starts at the body, and the last position carries across groups, so the first
        // loose drop is the one nearest to the last source.
        var x = facts.BodyX;
        var z = facts.BodyZ;
        foreach (var group in new[] { extractable, lying, eggsGroup, feathers })
            Chain(group, chained, ref x, ref z);
        var freeWeight = facts.FreeWeight;
        var load = 0f;
        foreach (var target in chained)
        {
            if (plan.Targets.Count >= MaximumTargets) { plan.Dropped++; continue; }
            // An Expect of zero or less still weighs and counts as one unit.
            var add = Weight(facts, target.Item) * System.Math.Max(1, target.Expect);
            // After the first drop, every later target drops too, so the plan stays a prefix of
            // the chain. A non-finite free weight lifts the carry limit. Example: free 10 allows a
            // load of 9, which is 45 units at 0.2.
            if (Finite(freeWeight) && (load + add > freeWeight * CarrySlack || plan.Dropped > 0)) { plan.Dropped++; continue; }
            load += add;
            plan.Targets.Add(target);
            plan.Expected.TryGetValue(target.Item, out var ex);
            plan.Expected[target.Item] = ex + System.Math.Max(1, target.Expect);
        }
        plan.Dropped += refusedBuildings;
        foreach (var target in plan.Targets)
            if (target.NeedsExtract && refs.Contains(target.Id)) plan.FullSources++;
        if (plan.Targets.Count == 0)
        {
            // Anything dropped, including a source without room, turns an empty plan into NoRoom
            // rather than NothingReady.
            plan.Refusal = plan.Dropped > 0 ? CollectRefusal.NoRoom : CollectRefusal.NothingReady;
            return plan;
        }
        var playDue = false;
        foreach (var target in plan.Targets) if (target.Kind == CollectKind.Loose) playDue = true;
        // small amounts wait; a full source or loose drops are reasons to go
        if (!force && !ownsFullOutput && !playDue && plan.TotalUnits < System.Math.Max(1, facts.MinUnits))
            plan.Refusal = CollectRefusal.BelowThreshold;
        return plan;
    }

    private static void Chain(System.Collections.Generic.List<CollectTarget> group,
        System.Collections.Generic.List<CollectTarget> output, ref float x, ref float z)
    {
        var remaining = new System.Collections.Generic.List<CollectTarget>(group);
        while (remaining.Count > 0)
        {
            var near = 0;
            var best = float.MaxValue;
            for (var i = 0; i < remaining.Count; i++)
            {
                var d = Distance(x, z, remaining[i].X, remaining[i].Z);
                // Equal distances go to the lower id, so the same facts always give the same
                // route.
                if (d < best || (d == best && remaining[i].Id < remaining[near].Id)) { near = i; best = d; }
            }
            var pick = remaining[near];
            remaining.RemoveAt(near);
            output.Add(pick);
            x = pick.X;
            z = pick.Z;
        }
    }
}
