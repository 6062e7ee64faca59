using System;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// How the commander recovers their own dead body, decided from where the
    /// body lies, what it reported about itself, what is there now and what this
    /// commander has already lost there.
    ///
    /// The two defaults that matter are both honoured here:
    /// - never automatic: <c>Allowed</c> only says how long the run may be, the
    ///   player still orders it;
    /// - the choice is always refusable, every refusal carrying the exact bounded
    ///   alternative.
    /// </summary>
    public static class DeathRecoveryPlanner
    {
        public const int MaximumFailedAttempts = 3;

        /// <summary>Longest solo walk when no distance is configured.</summary>
        public const float MaximumSoloDistance = 90f;

        /// <summary>Distance from the drop at which a side waypoint is placed.</summary>
        public const float WaypointStandoff = 25f;

        /// <summary>Threat count that counts as a crowd, and the repeated-death count that escalates.</summary>
        public const int CrowdThreats = 3;
        public const int RepeatedDeathsForEscort = 3;

        /// <summary>
        /// Absolute cap on how far a run goes under its own power, whatever the
        /// configured solo distance says.
        /// </summary>
        public const float AbsoluteSoloDistance = 160f;

        /// <summary>Stock commander swim speed, drain and stamina, used when the facts carry none.</summary>
        public const float StockSwimSpeed = 2f;
        public const float StockSwimDrainPerSecond = 5f;
        public const float StockMaxStamina = 50f;

        /// <summary>
        /// Two positions this close on the level axis count as the same level: mine
        /// interiors are a few metres apart, valley levels hundreds.
        /// </summary>
        public const float InteriorSameLevelMeters = 150f;

        /// <summary>
        /// How far the surface close to a mine entrance may lie and still be the
        /// place the entrance spends the commander at.
        /// </summary>
        public const float InteriorEntranceReach = 200f;

        /// <summary>
        /// Checks run in priority order and the first that fires returns; every early return leaves
        /// Allowed false, which only the last step sets to true.
        /// </summary>
        public static DeathRecoveryPlan Plan(DeathRecoveryFacts facts)
        {
            if (facts == null) throw new ArgumentNullException(nameof(facts));
            var incident = facts.Incident;
            var plan = new DeathRecoveryPlan();
            // With no open incident, no drop site or nothing left there, there is nothing to
            // recover and the plan is a plain refusal.
            if (incident == null || !incident.IsOpen || !incident.HasDropSite
                || incident.RemainingUnits <= 0)
            {
                plan.RefusalKey = "death.rec.none";
                return plan;
            }

            plan.Distance = Distance(facts.StartX, facts.StartZ, incident.DropX, incident.DropZ);

            // Earlier failed runs are recorded on the incident, never guessed.
            int failed = 0;
            var lastStrategy = DeathRecoveryStrategy.None;
            int lastSide = 0;
            // Only runs that ended in death count as failures, and the last such run in list order
            // supplies the strategy and side to escalate from.
            foreach (var attempt in incident.Attempts)
            {
                if (attempt.Outcome != DeathAttemptOutcome.Died) continue;
                failed++;
                lastStrategy = attempt.Strategy;
                lastSide = attempt.SideDegrees;
            }
            plan.FailedAttempts = failed;
            // The attempt number is assigned before any refusal, so a refused plan still carries
            // it.
            plan.Attempt = incident.NextAttemptNumber();

            // The count includes this death, so one is taken off to leave the earlier deaths; a
            // zero or negative count clamps to 0. Example: 4 deaths here gives 3, which triggers
            // the escort branch below.
            int sameSpot = Math.Max(0, facts.SamePlaceDeaths - 1);
            // Any earlier failure or earlier death at this spot is passed as a failure count, and
            // AssessRisk then always answers High.
            plan.Risk = AssessRisk(incident, facts.ThreatsNow, failed + sameSpot);

            // Suspended, never silently alone.
            if (failed >= MaximumFailedAttempts)
            {
                plan.Suspended = true;
                plan.NeedsEscort = true;
                plan.Strategy = DeathRecoveryStrategy.WithPlayer;
                plan.RefusalKey = "death.rec.suspended";
                return plan;
            }

            // Repetition is evidence, not a guarantee: escort is a requirement,
            // and the player may refuse it like any other refusal.
            if (sameSpot >= RepeatedDeathsForEscort)
            {
                plan.NeedsEscort = true;
                plan.Strategy = DeathRecoveryStrategy.WithPlayer;
                // It is a suggestion about risk, refusable like every suggestion in
                // this family: refusing buries the split and changes nothing else.
                plan.RequiresConfirmation = true;
                plan.RefusalKey = "death.rec.escort_repeat";
                return plan;
            }

            // What killed him decides the posture. The commander never recovers
            // past that thing alone unless he goes with the player.
            var killer = CorpseRunRules.KillerOf(incident);
            if (killer != null)
            {
                plan.KillerGuard = true;
                plan.KillerBoss = killer.Boss;
                plan.KillerName = killer.Name.Length > 0 ? killer.Name : killer.Prefab;
                // What killed him is a fact, not another guess: a boss at large is
                // high risk whatever the threat inference says today.
                if (killer.Boss) plan.Risk = DeathRisk.High;
                if (killer.Boss && !facts.CommanderEscorts)
                {
                    plan.NeedsEscort = true;
                    // Knowing what killed him is grounds for re-asking, not for
                    // walking back under it.
                    plan.RequiresConfirmation = true;
                    plan.Strategy = DeathRecoveryStrategy.WithPlayer;
                    plan.RefusalKey = "death.rec.boss";
                    return plan;
                }
                if (facts.KillerNearGraveNow > 0 && !facts.CommanderEscorts)
                {
                    plan.NeedsEscort = true;
                    plan.RequiresConfirmation = true;
                    plan.RefusalKey = "death.rec.killer_near";
                    return plan;
                }
            }

            // Tiers: 0 Quick, 1 Prepared, 2 Evasive, 3 WithPlayer. Two earlier deaths at this
            // place force Evasive whatever the risk.
            int tier = plan.Risk == DeathRisk.High ? 1 : 0;
            if (sameSpot >= 2) tier = 2;

            // Each failed run escalates one tier past the strategy that failed: a failed Prepared
            // (1) gives Evasive (2), and a failed Evasive gives 3, which means an escort. A
            // recorded None has tier -1, so it escalates to nothing.
            int strategyTier = failed == 0 ? tier : Math.Max(tier, TierOf(lastStrategy) + 1);
            // His own swim report first; a drowning counts as water only when the
            // report says nothing.
            bool water = WaterOnTheWay(facts, incident);
            // Water never allows a Quick run.
            if (water && strategyTier < 1) strategyTier = 1;
            if (strategyTier >= 3)
            {
                plan.Strategy = DeathRecoveryStrategy.WithPlayer;
                plan.NeedsEscort = true;
                plan.RefusalKey = "death.rec.escort";
                return plan;
            }

            plan.Strategy = StrategyOf(strategyTier);
            // Only a Low-risk first run with no earlier death here and no threats now goes without
            // asking.
            plan.RequiresConfirmation = plan.Risk != DeathRisk.Low || failed > 0 || sameSpot > 0
                || facts.ThreatsNow > 0;

            // Below the surface the last recorded position names a level, not a
            // place a commander could walk to. Crossing is its own leg through
            // the nearest entrance, driven by the walker; it is never chosen for
            // a level the commander already stands on.
            if (ActiveWorldGeometry.IsInteriorLevel(incident.DropY)
                && !SameInterior(facts.StartY, incident.DropY))
            {
                // Either no entrance is known or the known one fails EntranceUsable; both refuse
                // the same way.
                if (!facts.InteriorEntranceKnown || !EntranceUsable(facts, incident))
                {
                    plan.NeedsEscort = true;
                    plan.RequiresConfirmation = true;
                    // Honest either way: no mine within the opening at all, or
                    // the walk to it refused.
                    plan.RefusalKey = "death.rec.interior";
                    return plan;
                }
                plan.ViaInterior = true;
                plan.EntranceX = facts.EntranceX;
                plan.EntranceY = facts.EntranceY;
                plan.EntranceZ = facts.EntranceZ;
                plan.RequiresConfirmation = true;
                // An interior crossing is never run Quick.
                if (TierOf(plan.Strategy) < 1) plan.Strategy = DeathRecoveryStrategy.Prepared;
                // The walk is start-to-entrance plus entrance-to-drop.
                plan.Distance = Distance(facts.StartX, facts.StartZ, facts.EntranceX, facts.EntranceZ)
                    + Distance(facts.EntranceX, facts.EntranceZ, incident.DropX, incident.DropZ);
            }

            // A recovery that needs the drop already loaded is not a solo
            // recovery: sending him there to discover "not loaded" helps nobody.
            if (!facts.SiteLoaded)
            {
                plan.NeedsEscort = true;
                plan.RefusalKey = "death.rec.unloaded";
                return plan;
            }

            // A configured cap counts only when positive and not NaN, and never above 160;
            // infinity also clamps to 160. Otherwise 90 applies. Example: 200 gives 160, 0 gives
            // 90.
            float cap = facts.MaxSoloDistance > 0f && !float.IsNaN(facts.MaxSoloDistance)
                ? Math.Min(facts.MaxSoloDistance, AbsoluteSoloDistance) : MaximumSoloDistance;
            // A non-finite distance comes back as float.MaxValue and always refuses here.
            if (plan.Distance > cap)
            {
                plan.NeedsEscort = true;
                plan.RefusalKey = "death.rec.far";
                return plan;
            }

            // Only Quick, Prepared or Evasive can reach this point, so the default arm serves
            // Evasive: less health than Prepared, more stamina.
            switch (plan.Strategy)
            {
                case DeathRecoveryStrategy.Quick:
                    plan.MinHealthFraction = 0.5f; plan.MinStaminaFraction = 0.4f; break;
                case DeathRecoveryStrategy.Prepared:
                    plan.MinHealthFraction = 0.9f; plan.MinStaminaFraction = 0.8f; break;
                default:
                    plan.MinHealthFraction = 0.8f; plan.MinStaminaFraction = 0.9f; break;
            }

            // Water he cannot cross is not a hazard to plan around later, it is
            // the recovery: and it is priced off the water he actually meets.
            if (water)
            {
                // The same single-stroke budget the walker spends along the way,
                // measured where the water actually begins.
                float reserve = WaterStaminaFraction(facts, incident, out bool affordable);
                if (!affordable)
                {
                    plan.NeedsEscort = true;
                    plan.RefusalKey = "death.rec.water";
                    return plan;
                }
                // The water reserve only ever raises the stamina threshold.
                plan.MinStaminaFraction = Math.Max(plan.MinStaminaFraction, reserve);
            }

            // Expected community behaviour lives here: one visible threat plans
            // to go around rather than straight through. A mine recovery has no
            // good up top to go around to, so its on-foot leg stays direct.
            if ((plan.Strategy == DeathRecoveryStrategy.Evasive || failed > 0 || sameSpot > 0)
                && !plan.ViaInterior)
            {
                // The first detour tries 90°. Each later one turns 120° from the side that failed:
                // 90 gives -150, then -30.
                plan.SideDegrees = failed == 0 ? 90 : Normalize(lastSide + 120);
                if (!TryWaypoint(facts, incident, plan, out float wx, out float wz))
                {
                    // A side that yields no stand is cleared, so the plan never reports a side
                    // without a waypoint.
                    plan.SideDegrees = 0;
                }
                else
                {
                    plan.HasWaypoint = true;
                    plan.WaypointX = wx;
                    plan.WaypointZ = wz;
                }
            }

            // A confirmed route through a recurring-death hotspot needs two
            // answers: the fastest safe command may have to detour, and the
            // player/worker must be able to refuse that route before it runs.
            // The map repeats the player's own routing-relevant fatal causes at
            // their recorded places, drowning included, so a lake or cliff gets
            // the same caution as a deer on the trail.
            if (!plan.HasWaypoint && !plan.ViaInterior)
            {
                // Hotspots are checked only when no side waypoint was chosen and the route is not
                // through a mine.
                var hotspots = DeathHotspots.Build(facts.Others);
                var crossed = DeathHotspots.Crossed(facts.StartX, facts.StartZ,
                    incident.DropX, incident.DropZ, hotspots, creature: true, environment: true);
                if (crossed.Count > 0)
                {
                    // The report names the worst crossed hotspot, not the sum.
                    foreach (var hotspot in crossed)
                        plan.HotspotDeaths = Math.Max(plan.HotspotDeaths, hotspot.Deaths);

                    // The bounded intermediate stands go around on the open side,
                    // never through the other recorded death.
                    if (DeathHotspots.TryDetour(facts.StartX, facts.StartZ, incident.DropX, incident.DropZ,
                        hotspots, out float dx, out float dz, out _))
                    {
                        plan.HasWaypoint = true;
                        plan.WaypointX = dx;
                        plan.WaypointZ = dz;
                        plan.AvoidedHotspot = true;
                    }
                    else
                    {
                        plan.ThroughHotspot = true;
                        plan.RequiresConfirmation = true;
                        // Going through a hotspot raises Low to Medium and never lowers a higher
                        // risk.
                        if (plan.Risk == DeathRisk.Low) plan.Risk = DeathRisk.Medium;
                    }
                }
            }

            plan.Allowed = true;
            return plan;
        }

        /// <summary>
        /// Whether a position below the surface lies in the same mine as the
        /// drop. Sea level is not underground; mine interiors are a few metres
        /// along the level axis while valley levels are hundreds apart.
        /// </summary>
        public static bool SameInterior(float startY, float dropY)
        {
            // Both levels must be interior. A surface start is never in the same mine, so it
            // always needs the entrance leg. Example: levels 100 apart match, 200 apart do not.
            return ActiveWorldGeometry.IsInteriorLevel(startY)
                && ActiveWorldGeometry.IsInteriorLevel(dropY)
                && Math.Abs(startY - dropY) <= InteriorSameLevelMeters;
        }

        /// <summary>
        /// A mine entrance is usable only if it is a real surface opening and
        /// lies close enough to where he died that walking to it is a sane part
        /// of recovering the body.
        /// </summary>
        public static bool EntranceUsable(DeathRecoveryFacts facts, DeathIncident incident)
        {
            // Rejects non-finite coordinates, an entrance that is itself on an interior level, and
            // one more than 200 horizontally from the drop.
            return Finite(facts.EntranceX) && Finite(facts.EntranceY) && Finite(facts.EntranceZ)
                && !ActiveWorldGeometry.IsInteriorLevel(facts.EntranceY)
                && Distance(facts.EntranceX, facts.EntranceZ, incident.DropX, incident.DropZ)
                    <= InteriorEntranceReach;
        }

        /// <summary>
        /// Water on the route, decided from the commander's own first-hand report:
        /// how far he swam, or, when the report never measured it, that he drowned
        /// at all.
        /// </summary>
        public static bool WaterOnTheWay(DeathRecoveryFacts facts, DeathIncident incident)
        {
            // A measured swim decides alone: under half a metre means no water, even after a
            // drowning. Drowning counts only when the swim is NaN, infinite or negative.
            if (Finite(facts.SwimMeters) && facts.SwimMeters >= 0f) return facts.SwimMeters >= 0.5f;
            return incident.Lethal != null && incident.Lethal.Kind == DeathSourceKind.Drowning;
        }

        /// <summary>
        /// The stamina fraction a water route needs. Without a measured swim
        /// distance the reserve is a near-full bar. Otherwise the crossing is
        /// judged on the commander's own swim speed, drain and stamina (stock
        /// values where the facts carry none), with the drain doubled; a crossing
        /// that cannot be swum is not affordable.
        /// </summary>
        public static float WaterStaminaFraction(DeathRecoveryFacts facts, DeathIncident incident,
            out bool affordable)
        {
            affordable = true;
            // With no usable measurement the route is still treated as affordable, but at a
            // near-full bar.
            if (!Finite(facts.SwimMeters) || facts.SwimMeters < 0f)
            {
                return 0.98f;
            }
            // Max stamina comes from the facts first, then the incident, then the stock 50.
            float maxStamina = Finite(facts.MaxStamina) && facts.MaxStamina > 0f ? facts.MaxStamina
                : Finite(incident.MaxStamina) && incident.MaxStamina > 0f ? incident.MaxStamina
                : StockMaxStamina;
            float speed = Finite(facts.SwimSpeed) && facts.SwimSpeed > 0f ? facts.SwimSpeed : StockSwimSpeed;
            float drain = Finite(facts.SwimDrainPerSecond) && facts.SwimDrainPerSecond > 0f
                ? facts.SwimDrainPerSecond : StockSwimDrainPerSecond;
            var water = MovementWaterRules.Decide(new WaterCrossInput
            {
                SwimMeters = facts.SwimMeters,
                SwimSpeed = speed,
                Stamina = maxStamina,
                MaxStamina = maxStamina,
                SwimDrainPerSecond = drain * 2f
            });
            switch (water.Verdict)
            {
                case WaterCrossVerdict.NoWater:
                    return 0f;
                case WaterCrossVerdict.Swim:
                    // Capped at 0.98, so a swim never demands a completely full bar.
                    return Math.Min(0.98f, water.ReleaseStamina / maxStamina);
                default:
                    // Any other verdict cannot be swum and leads to the water refusal.
                    affordable = false;
                    return 1f;
            }
        }

        static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        public static DeathRisk AssessRisk(DeathIncident incident, int threatsNow, int failedAttempts)
        {
            // Negative recorded counts read as none.
            int near = Math.Max(0, incident.VisibleThreatCount);
            // A crowd, recorded or present now, or any earlier failure makes the risk High before
            // the cause is considered.
            if (near >= CrowdThreats || threatsNow >= CrowdThreats || failedAttempts > 0)
                return DeathRisk.High;
            // A creature or player killer is unresolved; any other known cause is environmental.
            // Both give Medium. Low needs no threats, no failures and no cause, or an Unknown one.
            bool unresolved = incident.Lethal != null
                && (incident.Lethal.Kind == DeathSourceKind.Creature || incident.Lethal.Kind == DeathSourceKind.Player);
            bool environmental = incident.Lethal != null
                && incident.Lethal.Kind != DeathSourceKind.Unknown
                && !unresolved;
            if (near >= 1 || threatsNow >= 1 || unresolved || environmental) return DeathRisk.Medium;
            return DeathRisk.Low;
        }

        public static int TierOf(DeathRecoveryStrategy strategy)
        {
            switch (strategy)
            {
                case DeathRecoveryStrategy.Quick: return 0;
                case DeathRecoveryStrategy.Prepared: return 1;
                case DeathRecoveryStrategy.Evasive: return 2;
                case DeathRecoveryStrategy.WithPlayer: return 3;
                // None and any other value give -1, so "last tier + 1" escalates them to Quick.
                default: return -1;
            }
        }

        public static DeathRecoveryStrategy StrategyOf(int tier)
        {
            // Negative tiers clamp to Quick and anything from 3 up is WithPlayer.
            if (tier <= 0) return DeathRecoveryStrategy.Quick;
            switch (tier)
            {
                case 1: return DeathRecoveryStrategy.Prepared;
                case 2: return DeathRecoveryStrategy.Evasive;
                default: return DeathRecoveryStrategy.WithPlayer;
            }
        }

        /// <summary>
        /// Picks a stand at the standoff around the drop, among four sides
        /// relative to the start, as far as possible from every threat and every
        /// other recorded death, with a small preference for the planned side.
        /// </summary>
        static bool TryWaypoint(DeathRecoveryFacts facts, DeathIncident incident,
            DeathRecoveryPlan plan, out float x, out float z)
        {
            x = z = 0f;
            // The angle points from the drop toward the start, so side 0 is the stand facing the
            // commander.
            double baseAngle = Math.Atan2(
                facts.StartZ - incident.DropZ, facts.StartX - incident.DropX);
            double best = double.NegativeInfinity;
            // Candidates are the planned side, its mirror and both turned another 60°. Example:
            // side 90 gives 90, -90, 150, -150.
            int[] sides = { plan.SideDegrees, -plan.SideDegrees, plan.SideDegrees + 60, -plan.SideDegrees - 60 };
            foreach (var side in sides)
            {
                double angle = baseAngle + side * Math.PI / 180.0;
                float cx = incident.DropX + (float)Math.Cos(angle) * WaypointStandoff;
                float cz = incident.DropZ + (float)Math.Sin(angle) * WaypointStandoff;
                double clearance = double.PositiveInfinity;
                foreach (var threat in incident.Threats)
                    clearance = Math.Min(clearance, Distance(cx, cz, threat.X, threat.Z));
                foreach (var other in facts.Others)
                {
                    if (other.Id == incident.Id) continue;
                    clearance = Math.Min(clearance, Distance(cx, cz, other.X, other.Z));
                }
                // With no threats and no other deaths, the score is a tiny negative of the
                // distance to the start, so the candidate nearest the commander wins.
                if (double.IsPositiveInfinity(clearance)) clearance = Distance(cx, cz, facts.StartX, facts.StartZ) * -0.001;
                // Deterministic tiebreak toward the commander's own side.
                if (side == plan.SideDegrees) clearance += 0.5;
                if (clearance > best) { best = clearance; x = cx; z = cz; }
            }
            // Fails only when no candidate was chosen or the chosen point is NaN.
            return !double.IsNegativeInfinity(best) && !float.IsNaN(x) && !float.IsNaN(z);
        }

        static int Normalize(int degrees)
        {
            // C# remainder keeps the sign, so both corrections are needed to land in -180..180.
            // Example: 210 gives -150.
            degrees %= 360;
            if (degrees > 180) degrees -= 360;
            if (degrees < -180) degrees += 360;
            return degrees;
        }

        internal static float Distance(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            // Non-finite results become float.MaxValue, so broken coordinates read as too far,
            // never as near.
            return float.IsNaN(d) || float.IsInfinity(d) ? float.MaxValue : d;
        }
    }
}
