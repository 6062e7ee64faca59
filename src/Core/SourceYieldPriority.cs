/*
 * Picks which resource source a companion should go to next. Candidates and the tools on hand
 * arrive in a SourceYieldRequest. SourceYieldRules.Decide scores each workable source as units per
 * second of walking, swinging and equipping. It then lets a loose piece take over when that piece
 * lies on the way to the best tool source, beats its score, or can finish a small remaining quota.
 * SourceYieldSession wraps Decide across calls: it keeps the chosen Id, holds it against modest
 * improvements, and accumulates the detour metres and count that Decide uses to cap further
 * on-the-way pickups. Decisions refer to candidates by index into the list passed in.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// BestTool matches a tool to a source by Skill and minimum Tier, and a tool that is not Held
    /// costs EquipSeconds extra.
    /// </summary>
    public readonly struct SourceYieldTool
    {
        public readonly NativeToolSkill Skill;
        public readonly int Tier;
        public readonly double DamagePerSwing;
        public readonly double StaminaPerSwing;
        public readonly bool Held;

        public SourceYieldTool(NativeToolSkill skill, int tier, double damagePerSwing, double staminaPerSwing, bool held)
        {
            Skill = skill;
            Tier = tier;
            DamagePerSwing = damagePerSwing;
            StaminaPerSwing = staminaPerSwing;
            Held = held;
        }
    }

    /// <summary>
    /// Valid rejects a candidate whose Distance, X or Z is not finite, whose Distance is negative,
    /// or whose Units is NaN; Hp and MinTier are not checked there.
    /// </summary>
    public readonly struct SourceYieldCandidate
    {
        public readonly int Id;
        public readonly string Prefab;
        public readonly SourceYieldClass Class;
        public readonly double Units;
        public readonly double Hp;
        public readonly int MinTier;
        public readonly NativeToolSkill Skill;
        public readonly double Distance;
        public readonly double X;
        public readonly double Z;

        public SourceYieldCandidate(
            int id, string prefab, SourceYieldClass cls, double units, double hp,
            int minTier, NativeToolSkill skill, double distance, double x, double z)
        {
            Id = id;
            Prefab = prefab ?? "";
            Class = cls;
            Units = units;
            Hp = hp;
            MinTier = minTier;
            Skill = skill;
            Distance = distance;
            X = x;
            Z = z;
        }

        /// <summary>
        /// Copies the table row's yield data and adds the per-object id, distance and position.
        /// </summary>
        public static SourceYieldCandidate FromRow(int id, in SourceYieldRow row, double distance, double x, double z)
        {
            return new SourceYieldCandidate(
                id, row.Prefab, row.Class, row.Units, row.Hp, row.MinTier, row.Skill,
                distance, x, z);
        }

        /// <summary>
        /// Only pickables count as loose: they need no tool and take PickSeconds once reached.
        /// </summary>
        public bool Loose => Class == SourceYieldClass.Pickable;
    }

    public readonly struct SourceYieldRequest
    {
        public readonly bool Enabled;
        public readonly bool ExplicitLoose;
        /// <summary>
        /// Units still wanted; only a positive value smaller than the best tool source's Units can
        /// lead to a QuotaTail choice.
        /// </summary>
        public readonly int Remainder;
        public readonly double NpcX;
        public readonly double NpcZ;
        public readonly IReadOnlyList<SourceYieldTool> Tools;

        public SourceYieldRequest(
            bool enabled, bool explicitLoose, int remainder,
            double npcX, double npcZ, IReadOnlyList<SourceYieldTool> tools)
        {
            Enabled = enabled;
            ExplicitLoose = explicitLoose;
            Remainder = remainder;
            NpcX = npcX;
            NpcZ = npcZ;
            // A null tool list becomes empty, so the rules can loop over Tools without a null
            // check, and every non-loose source is then unworkable.
            Tools = tools ?? Array.Empty<SourceYieldTool>();
        }
    }

    public readonly struct SourceYieldDecision
    {
        /// <summary>
        /// Index into the candidate list given to Decide, or -1 when nothing was chosen; ToolIndex
        /// likewise points at the best tool source, or is -1 when the choice was made without one.
        /// </summary>
        public readonly int Index;
        public readonly int Id;
        public readonly SourceYieldReason Reason;
        public readonly double Units;
        public readonly double Seconds;
        public readonly double Score;
        public readonly int ToolIndex;
        /// <summary>
        /// Count of valid loose pieces passed over for this decision; Decide sets what it covers
        /// for each reason.
        /// </summary>
        public readonly int SkippedLoose;
        // Metres of route added by an on-the-way pick; 0 for every other decision.
        public readonly double Detour;

        public SourceYieldDecision(
            int index, int id, SourceYieldReason reason, double units, double seconds,
            double score, int toolIndex, int skippedLoose, double detour = 0)
        {
            Index = index;
            Id = id;
            Reason = reason;
            Units = units;
            Seconds = seconds;
            Score = score;
            ToolIndex = toolIndex;
            SkippedLoose = skippedLoose;
            Detour = detour;
        }

        public bool Chosen => Index >= 0;

        public static SourceYieldDecision None => new SourceYieldDecision(
            -1, 0, SourceYieldReason.None, 0, 0, 0, -1, 0);
    }

    public static class SourceYieldRules
    {
        /// <summary>
        /// Times are derived from these constants: walking covers (distance - StopDistance) at
        /// WalkSpeed, and a swing lasts at least BaseSwingSeconds or the time needed to regenerate
        /// its stamina.
        /// </summary>
        public const double WalkSpeed = 4.0;
        public const double StopDistance = 1.0;
        public const double PickSeconds = 0.8;
        public const double EquipSeconds = 1.2;
        public const double BaseSwingSeconds = 1.0;
        public const double StaminaRegenPerSecond = 5.0;
        public const double LowYieldUnits = 2.0;
        /// <summary>
        /// These limits apply to on-the-way pickups: a loose piece must lie within OnWayMeters of
        /// the straight route, and a session's detours may total at most DetourBudgetMeters over at
        /// most MaximumDetours pickups.
        /// </summary>
        public const double OnWayMeters = 3.0;
        public const double DetourBudgetMeters = 12.0;
        public const int MaximumDetours = 4;
        // A target is held for RerankSeconds after it was chosen, and afterwards
        // only a score at least SwitchGain times higher replaces it.
        public const double RerankSeconds = 4.0;
        public const double SwitchGain = 1.35;
        /// <summary>
        /// Sentinel for an impossible task; Score treats any time at or above it as zero, and Pack
        /// reports it as 0 seconds.
        /// </summary>
        public const double NeverSeconds = 1e9;

        public static double SwingSeconds(double staminaPerSwing)
        {
            // At 8 stamina per swing the regeneration takes 1.6 s, so that is the swing time; 3
            // stamina gives 0.6, which is raised to the 1 s floor. NaN or non-positive stamina
            // yields the floor.
            return Math.Max(
                BaseSwingSeconds,
                staminaPerSwing > 0 && !double.IsNaN(staminaPerSwing)
                    ? staminaPerSwing / StaminaRegenPerSecond
                    : 0);
        }

        public static double WalkSeconds(double distance)
        {
            if (double.IsNaN(distance) || distance < 0)
            {
                return NeverSeconds;
            }
            // A distance of 9 gives (9 - 1) / 4 = 2 s, and anything within StopDistance costs
            // nothing.
            return Math.Max(0, distance - StopDistance) / WalkSpeed;
        }

        public static int BestTool(IReadOnlyList<SourceYieldTool> tools, NativeToolSkill skill, int minTier)
        {
            var best = -1;
            for (var i = 0; i < tools.Count; i++)
            {
                var tool = tools[i];
                // The default skill never matches, so a source without a skill is workable only if
                // it is loose; tools with no positive damage are skipped.
                if (tool.Skill != skill || skill == default(NativeToolSkill) || tool.Tier < minTier || tool.DamagePerSwing <= 0 || double.IsNaN(tool.DamagePerSwing))
                {
                    continue;
                }
                // Highest damage wins; on equal damage a held tool beats an unheld one, and
                // otherwise the earlier index stays.
                if (best < 0 || tool.DamagePerSwing > tools[best].DamagePerSwing
                    || (tool.DamagePerSwing == tools[best].DamagePerSwing && tool.Held && !tools[best].Held))
                {
                    best = i;
                }
            }
            return best;
        }

        public static double Seconds(in SourceYieldCandidate c, double distance, IReadOnlyList<SourceYieldTool> tools)
        {
            var walk = WalkSeconds(distance);
            if (c.Loose)
            {
                return walk + PickSeconds;
            }
            var tool = BestTool(tools, c.Skill, c.MinTier);
            if (tool < 0)
            {
                return NeverSeconds;
            }
            var current = tools[tool];
            // Example: hp 220 against 50 damage needs ceil(4.4) = 5 hits. At 8 stamina per swing
            // that is 5 x 1.6 = 8 s, and at distance 9 with an unheld tool the total is 2 + 8 +
            // 1.2 = 11.2 s. Hp below 1 still takes one hit.
            var hits = Math.Ceiling(Math.Max(1, c.Hp) / current.DamagePerSwing);
            return walk + (hits * SwingSeconds(current.StaminaPerSwing)) + (current.Held ? 0 : EquipSeconds);
        }

        public static bool Workable(in SourceYieldCandidate c, IReadOnlyList<SourceYieldTool> tools)
        {
            return c.Loose || BestTool(tools, c.Skill, c.MinTier) >= 0;
        }

        public static double Score(in SourceYieldCandidate c, double distance, IReadOnlyList<SourceYieldTool> tools)
        {
            var seconds = Seconds(c, distance, tools);
            // The score is units per second, so 20 units in 11.2 s score about 1.79. The 0.1 s
            // floor stops a nearby pickup from dividing by almost zero, and unworkable or empty
            // sources score 0.
            return seconds < NeverSeconds && c.Units > 0
                ? c.Units / Math.Max(0.1, seconds)
                : 0;
        }

        public static double ToolScore(in SourceYieldCandidate c, IReadOnlyList<SourceYieldTool> tools)
        {
            return Score(c, c.Distance, tools);
        }

        public static bool Valid(in SourceYieldCandidate c)
        {
            return !double.IsNaN(c.Distance) && !double.IsInfinity(c.Distance)
                && c.Distance >= 0
                && !double.IsNaN(c.X) && !double.IsInfinity(c.X)
                && !double.IsNaN(c.Z) && !double.IsInfinity(c.Z)
                && !double.IsNaN(c.Units);
        }

        public static bool LowYield(in SourceYieldCandidate c)
        {
            // Below LowYieldUnits a loose piece may still be picked on the way or as a quota tail,
            // but it cannot win on score alone.
            return c.Loose && c.Units < LowYieldUnits;
        }

        // Distance from P to the segment A-B; `along` is P's projection as a
        // fraction of the segment (0 at A, 1 at B).
        public static double LateralToSegment(double ax, double az, double bx, double bz, double px, double pz, out double along)
        {
            var sx = bx - ax;
            var sz = bz - az;
            var ls = sx * sx + sz * sz;
            if (ls < 1e-9)
            {
                // Degenerate leg: measure from the origin.
                along = 0;
                var ox = ax - px;
                var oz = az - pz;
                return Math.Sqrt(ox * ox + oz * oz);
            }
            // With A (0,0), B (10,0) and P (5,2), along is 0.5 and the distance is 2. With P
            // (-3,1), along is -0.3, the closest point clamps to A, and the distance is about
            // 3.16. along itself is left unclamped so callers can test the span.
            var u = ((px - ax) * sx + (pz - az) * sz) / ls;
            along = u;
            var clamped = Math.Max(0, Math.Min(1, u));
            var cx = ax + (clamped * sx);
            var cz = az + (clamped * sz);
            var dx = px - cx;
            var dz = pz - cz;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        // Extra path length to visit P between the NPC and the target T:
        // |NP|+|PT|-|NT|. Zero when P is genuinely on the way. Negative clamps
        // to zero so float noise cannot shrink the budget.
        public static double Detour(double npcX, double npcZ, double tx, double tz, double px, double pz)
        {
            var toP = Math.Sqrt((px - npcX) * (px - npcX) + (pz - npcZ) * (pz - npcZ));
            var fromP = Math.Sqrt((tx - px) * (tx - px) + (tz - pz) * (tz - pz));
            var direct = Math.Sqrt((tx - npcX) * (tx - npcX) + (tz - npcZ) * (tz - npcZ));
            // Example: with the NPC at (0,0), the target at (10,0) and P at (5,2), the detour is
            // 5.39 + 5.39 - 10, about 0.77 m.
            return Math.Max(0, toP + fromP - direct);
        }

        public static bool OnTheWay(
            in SourceYieldRequest request, in SourceYieldCandidate loose,
            in SourceYieldCandidate tool, double detourUsed, int detoursTaken,
            out double detour)
        {
            // The detour is computed before the limits, so the caller receives it even when the
            // test fails.
            detour = Detour(request.NpcX, request.NpcZ, tool.X, tool.Z, loose.X, loose.Z);
            // The cap and budget add this piece's detour to the session's totals so far: with 11.5
            // m already used, a 0.77 m detour exceeds the 12 m budget.
            if (detoursTaken >= MaximumDetours
                || detourUsed + detour > DetourBudgetMeters)
            {
                return false;
            }
            const double corridor = OnWayMeters;
            // Strict span: the lateral test alone cannot tell a mid-route object
            // from one behind the NPC or beyond the tool.
            return LateralToSegment(request.NpcX, request.NpcZ, tool.X, tool.Z, loose.X, loose.Z, out var u) <= corridor
                && u >= -0.05
                && u <= 1.05;
        }

        public static SourceYieldDecision Decide(in SourceYieldRequest request, IReadOnlyList<SourceYieldCandidate> candidates)
        {
            return Decide(request, candidates, 0, 0);
        }

        public static SourceYieldDecision Decide(
            in SourceYieldRequest request, IReadOnlyList<SourceYieldCandidate> candidates,
            double detourUsed, int detoursTaken)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return SourceYieldDecision.None;
            }
            var tools = request.Tools;

            // When ranking is disabled or loose pieces are asked for explicitly, the nearest valid
            // candidate of any class is taken, with no tool index.
            if (!request.Enabled || request.ExplicitLoose)
            {
                var legacy = Nearest(candidates, null);
                return Pack(candidates, tools, legacy, SourceYieldReason.Legacy, -1, 0);
            }

            // Best workable tool source by score; loose pieces are only counted here.
            var tool = -1;
            // Counts every valid loose piece; it becomes SkippedLoose when the tool source is
            // chosen outright.
            var toolLooseToSkip = 0;
            var bestRate = -1.0;
            double toolCarryUnits = 0;   // units of all valid loose pieces
            for (var i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                if (!Valid(c))
                {
                    continue;
                }
                if (c.Loose)
                {
                    toolLooseToSkip++;
                    toolCarryUnits += c.Units;
                    continue;
                }
                if (!Workable(c, tools))
                {
                    continue;
                }
                var rate = Score(c, c.Distance, tools);
                // Ties on rate go to the nearer candidate, then to the lower Id, so the result
                // does not depend on list order.
                if (tool < 0 || rate > bestRate
                    || (rate == bestRate && Before(c, candidates[tool])))
                {
                    tool = i;
                    bestRate = rate;
                }
            }
            if (tool < 0)
            {
                // No tool can work any valid source, so the nearest loose piece is taken, or
                // nothing.
                var loose = Nearest(candidates, c => c.Loose);
                return loose < 0
                    ? SourceYieldDecision.None
                    : Pack(candidates, tools, loose, SourceYieldReason.NoToolSource, -1, 0);
            }
            var verified = candidates[tool];

            var onTheWay = -1;
            var onTheWayDetour = 0.0;
            var benefit = -1;
            // benefitScore starts at the tool source's rate, and the tie rule needs an earlier
            // benefit, so a loose piece must score strictly higher than the tool source to be
            // chosen for score.
            var benefitScore = bestRate;
            var skipped = 0;
            for (var i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                if (!c.Loose || !Valid(c))
                {
                    continue;
                }
                // A loose piece that is not low-yield may beat the tool source on score.
                if (!LowYield(c))
                {
                    var score = Score(c, c.Distance, tools);
                    if (score > benefitScore
                        || (score == benefitScore && benefit >= 0 && Before(c, candidates[benefit])))
                    {
                        benefit = i;
                        benefitScore = score;
                    }
                }

                if (!OnTheWay(request, c, verified, detourUsed, detoursTaken, out var detourAdded))
                {
                    // skipped counts every valid loose piece that is not on the way, including one
                    // kept as benefit.
                    skipped++;
                    continue;
                }
                // Among on-the-way pieces the nearest wins, with ties going to the lower Id.
                if (onTheWay < 0 || c.Distance < candidates[onTheWay].Distance
                    || (c.Distance == candidates[onTheWay].Distance && c.Id < candidates[onTheWay].Id))
                {
                    onTheWay = i;
                    onTheWayDetour = detourAdded;
                }
            }

            // The order of preference is an on-the-way piece, then a better-scoring piece, then a
            // quota tail, then the tool source itself.
            if (onTheWay >= 0)
            {
                // Reported in metres of route added.
                return Pack(candidates, tools, onTheWay, SourceYieldReason.OnTheWay, tool, skipped, onTheWayDetour);
            }

            if (benefit >= 0)
            {
                return Pack(candidates, tools, benefit, SourceYieldReason.BetterScore, tool, skipped);
            }

            // When the remaining quota is smaller than the tool source yields and
            // the loose pieces cover it, finish with the nearest loose piece.
            if (request.Remainder > 0 && request.Remainder < verified.Units
                && toolCarryUnits >= request.Remainder)
            {
                // Example: 3 units remaining, a tree yielding 20 and loose pieces totalling 4 lead
                // here; the nearest loose piece is taken and the other loose pieces are reported
                // as skipped.
                var tail = Nearest(candidates, c => c.Loose);
                if (tail >= 0)
                {
                    return Pack(candidates, tools, tail, SourceYieldReason.QuotaTail, tool, Math.Max(0, toolLooseToSkip - 1));
                }
            }

            // SkippedLoose here is the count of all valid loose pieces from the first pass.
            return Pack(candidates, tools, tool, SourceYieldReason.ToolSource, tool, toolLooseToSkip);
        }

        static bool Before(in SourceYieldCandidate a, in SourceYieldCandidate b)
        {
            // Orders candidates by distance, then by lower Id.
            return a.Distance < b.Distance || (a.Distance == b.Distance && a.Id < b.Id);
        }

        static int Nearest(IReadOnlyList<SourceYieldCandidate> candidates, Func<SourceYieldCandidate, bool> filter)
        {
            var best = -1;
            for (var i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                // A null filter accepts every class, and invalid candidates are never returned.
                if (!Valid(candidate) || (filter != null && !filter(candidates[i])))
                {
                    continue;
                }
                if (best < 0 || Before(candidate, candidates[best]))
                {
                    best = i;
                }
            }
            return best;
        }

        static SourceYieldDecision Pack(
            IReadOnlyList<SourceYieldCandidate> candidates, IReadOnlyList<SourceYieldTool> tools,
            int index, SourceYieldReason reason, int toolIndex, int skipped, double detour = 0)
        {
            if (index < 0)
            {
                return SourceYieldDecision.None;
            }
            var c = candidates[index];
            // Seconds and Score are recomputed for the chosen candidate, so a loose piece reports
            // its own pick time and units per second.
            var seconds = Seconds(c, c.Distance, tools);
            return new SourceYieldDecision(
                index, c.Id, reason, c.Units,
                seconds >= NeverSeconds ? 0 : seconds,
                Score(c, c.Distance, tools), toolIndex, skipped, detour);
        }
    }

    public sealed class SourceYieldSession
    {
        /// <summary>
        /// Id of the current target, or -1 when there is none; it is matched by Id because indices
        /// change between calls.
        /// </summary>
        public int CurrentId { get; private set; } = -1;
        public double CurrentScore { get; private set; }
        /// <summary>
        /// Starts at negative infinity so that a comparison against RerankSeconds never counts as
        /// fresh.
        /// </summary>
        public double DecidedAt { get; private set; } = double.NegativeInfinity;
        /// <summary>
        /// Running detour totals since Reset; Decide uses them to refuse pickups past the budget or
        /// the count.
        /// </summary>
        public double DetourUsed { get; private set; }
        public int DetoursTaken { get; private set; }
        public SourceYieldReason LastReason { get; private set; }
        public int Switches { get; private set; }

        public void Reset()
        {
            CurrentId = -1;
            CurrentScore = 0;
            DecidedAt = double.NegativeInfinity;
            DetourUsed = 0;
            DetoursTaken = 0;
            LastReason = SourceYieldReason.None;
            Switches = 0;
        }

        public SourceYieldDecision Choose(double now, in SourceYieldRequest request, IReadOnlyList<SourceYieldCandidate> candidates)
        {
            var decision = SourceYieldRules.Decide(request, candidates, DetourUsed, DetoursTaken);
            if (!decision.Chosen)
            {
                // With nothing to choose, the target is dropped, but the detour totals and the
                // switch count stay until Reset.
                CurrentId = -1;
                return decision;
            }

            var held = -1;
            if (CurrentId >= 0)
            {
                for (var i = 0; i < candidates.Count; i++)
                {
                    if (candidates[i].Id == CurrentId)
                    {
                        held = i;
                        break;
                    }
                }
            }

            // Keep the current target while it is fresh or the new one is not
            // clearly better.
            if (held >= 0 && decision.Id != CurrentId && request.Enabled && !request.ExplicitLoose)
            {
                var current = candidates[held];
                var next = candidates[decision.Index];
                // Like is compared only with like: a loose target is held against another loose
                // choice and a tool source against a tool source, and only while some tool can
                // still work it.
                if (current.Loose == next.Loose && SourceYieldRules.Workable(current, request.Tools))
                {
                    var currentScore = SourceYieldRules.Score(current, current.Distance, request.Tools);
                    // Example: a current score of 2.0 gives a threshold of 2.7, so a new choice at
                    // 2.6 is refused at any time, while 2.8 wins only once 4 s have passed since
                    // DecidedAt. A hold returns early, leaving every session field, LastReason
                    // included, unchanged.
                    if (now - DecidedAt < SourceYieldRules.RerankSeconds
                        || decision.Score < currentScore * SourceYieldRules.SwitchGain)
                    {
                        return new SourceYieldDecision(
                            held, current.Id, SourceYieldReason.Hold, current.Units,
                            SourceYieldRules.Seconds(current, current.Distance, request.Tools),
                            currentScore, decision.ToolIndex, decision.SkippedLoose);
                    }
                }
            }

            if (decision.Id != CurrentId)
            {
                if (CurrentId >= 0)
                {
                    // The first pick, or one made after the target was dropped, does not count as
                    // a switch.
                    Switches++;
                }
                CurrentId = decision.Id;
                DecidedAt = now;
                CurrentScore = decision.Score;
                // The detour is charged only when the target changes, so deciding the same
                // on-the-way piece again does not charge it twice; it is recomputed here from the
                // candidate positions.
                if (decision.Reason == SourceYieldReason.OnTheWay && decision.ToolIndex >= 0)
                {
                    var toolTarget = candidates[decision.ToolIndex];
                    var picked = candidates[decision.Index];
                    DetourUsed += SourceYieldRules.Detour(request.NpcX, request.NpcZ, toolTarget.X, toolTarget.Z, picked.X, picked.Z);
                    DetoursTaken++;
                }
            }
            LastReason = decision.Reason;
            return decision;
        }
    }
}
