/*
 * Turns a far walk into segmented travel for one leased companion. GameTravelProbe samples the
 * world at a point (zone loaded, ground height, biome, and lava in the Ash Lands) for the travel
 * session. On each tick, CompanionLongTravel.Advance decides whether long travel applies, then
 * starts or continues the session kept in the lease. It builds TravelFacts from the local player,
 * the environment and the lease's decision, steps the session, and maps the step's status to a
 * LongTravelAdvance carrying a target, a stop distance and localized status text.
 */
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal sealed class GameTravelProbe : ITravelProbe
    {
        /// <summary>
        /// The probe holds no fields, so a single shared instance serves every session.
        /// </summary>
        internal static readonly GameTravelProbe Instance = new GameTravelProbe();

        public TravelProbeSample Sample(float x, float z)
        {
            var zs = ZoneSystem.instance;
            var sample = new TravelProbeSample();
            // Without a zone system the sample comes back with none of its fields set.
            if (zs == null)
            {
                return sample;
            }

            Vector3 point = new Vector3(x, 0f, z);
            sample.Loaded = zs.IsZoneLoaded(point);
            float ground;
            // Ground height is read only for a loaded zone, so HasGround implies Loaded.
            if (sample.Loaded && zs.GetGroundHeight(point, out ground))
            {
                sample.HasGround = true;
                sample.GroundY = ground;
            }

            var gen = WorldGenerator.instance;
            if (gen != null)
            {
                // The biome comes from the world generator, so it is filled in even when the zone
                // is not loaded.
                var biome = gen.GetBiome(x, z, 0.02f, false);
                sample.Biome = (int)biome;
                // Lava is checked only in the Ash Lands, so no other biome ever sets Hazard.
                if (biome == Heightmap.Biome.AshLands && ZoneSystem.IsLavaPreHeightmap(point, 0.6f))
                {
                    sample.Hazard = true;
                }
            }

            return sample;
        }
    }

    /// <summary>What one tick of the walk decided. Hold waits where the body stands.</summary>
    internal readonly struct LongTravelAdvance
    {
        internal LongTravelOutcome Outcome { get; }
        internal Vector3 Target { get; }
        internal float Stop { get; }
        internal string Status { get; }

        internal LongTravelAdvance(LongTravelOutcome outcome, Vector3 target, float stop, string status)
        {
            Outcome = outcome;
            Target = target;
            Stop = stop;
            Status = status;
        }

        /// <summary>
        /// Outcome NotRedirected, with a zero target and an empty status, so the caller keeps its
        /// own movement.
        /// </summary>
        internal static LongTravelAdvance None => new LongTravelAdvance(LongTravelOutcome.NotRedirected, Vector3.zero, 0f, "");
    }

    internal static class CompanionLongTravel
    {
        /// <summary>
        /// Looks up a localized text, with the two ActiveWorldTexts defaults for the key as
        /// fallbacks.
        /// </summary>
        internal static string Tr(string key) => CompanionLocalization.Text(key,
            ActiveWorldTexts.Default(key, true), ActiveWorldTexts.Default(key, false));

        static string TrFormat(string key, params object[] args) => CompanionLocalization.Format(key,
            ActiveWorldTexts.Default(key, true), ActiveWorldTexts.Default(key, false), args);

        /// <summary>
        /// State carries between ticks only through lease.Travel and lease.ReturnSession. pathQuery
        /// is called at most once per tick, and only when the session already has a segment, using
        /// that segment's target.
        /// </summary>
        internal static LongTravelAdvance Advance(ActiveWorldLease lease, Vector3 npc, Vector3 target,
            float stop, bool isReturn, bool navigationFailed, System.Func<Vector3, TravelPath> pathQuery,
            int enemies, bool overloaded,
            int avoidBiomes = 0, bool freezing = false, string biomeRefusal = "")
        {
            var settings = ActiveWorldConfig.Settings;
            var travelSettings = LongTravelSettings.Create(settings.SegmentMeters, 3f, true, true, true);
            var session = lease.Travel;
            // When the planner rules the two heights out, any running session is cancelled and the
            // caller is not redirected.
            if (!LongTravelPlanner.AppliesTo(npc.y, target.y))
            {
                if (session.Active)
                {
                    session.Cancel();
                }

                return LongTravelAdvance.None;
            }

            float distance = ActiveWorldGeometry.DistanceXZ(npc.x, npc.z, target.x, target.z);
            bool planned = LongTravelPlanner.NeedsSegments(distance, travelSettings);
            // A running session is kept when the trip kind (out or return) matches and its goal
            // lies within 6 m of the new target horizontally. Example: a target moved 4 m keeps
            // the segments, while one moved 10 m counts as a new trip.
            bool continuing = session.Active && lease.ReturnSession == isReturn
                && ActiveWorldGeometry.DistanceXZ(session.GoalX, session.GoalZ, target.x, target.z) <= 6f;
            // A distance that needs no segments, with no session to continue, cancels any leftover
            // session.
            if (!planned && !continuing)
            {
                if (session.Active)
                {
                    session.Cancel();
                }

                return LongTravelAdvance.None;
            }

            // Real time since start-up, so the session's clock is not affected by Time.timeScale.
            double now = Time.realtimeSinceStartupAsDouble;
            if (!continuing)
            {
                session.Begin(now, target.x, target.z, stop);
                lease.ReturnSession = isReturn;
            }

            var player = Player.m_localPlayer;
            var env = EnvMan.instance;
            var decision = lease.Decision;
            // An outgoing trip allows 1.25 times the configured maximum player distance, so 400 m
            // gives 500 m; a return trip passes 0. A return is allowed either by MayTravelOut or
            // by ReturnToCommander.
            var facts = new TravelFacts
            {
                X = npc.x,
                Y = npc.y,
                Z = npc.z,
                HasPlayer = player != null,
                PlayerX = player != null ? player.transform.position.x : 0f,
                PlayerZ = player != null ? player.transform.position.z : 0f,
                MaxPlayerDistance = isReturn ? 0f : (settings.MaxDistanceMeters * 1.25f),
                TravelAllowed = decision.MayTravelOut || (isReturn && decision.ReturnToCommander),
                IsReturn = isReturn,
                DayFraction = env != null ? env.GetDayFraction() : float.NaN,
                Storm = lease.Body != null && lease.Body.Survival != null
                    && lease.Body.Survival.Environment.Known && CompanionWeather.Wet(EnvMan.IsWet()),
                Enemies = enemies,
                Overloaded = overloaded,
                LowFps = decision.Phase == ActiveWorldPhase.Degraded,
                Path = session.HaveSegment ? pathQuery(new Vector3(session.TargetX, session.TargetY, session.TargetZ)) : TravelPath.Unknown,
                NavigationFailed = navigationFailed,
                AvoidBiomes = avoidBiomes,
                Freezing = freezing,
            };
            // The step's status alone picks the outcome below.
            var step = session.Step(now, facts, GameTravelProbe.Instance, travelSettings);
            switch (step.Status)
            {
                case TravelStatus.Moving:
                    // The text shows the remaining distance rounded to a whole number and the
                    // segment number counted from 1.
                    return new LongTravelAdvance(LongTravelOutcome.Redirect,
                        new Vector3(session.TargetX, session.TargetY, session.TargetZ), step.StopDistance,
                        TrFormat("aw.trip.walk", System.Math.Round((double)step.DistanceToGoal).ToString("0"), step.SegmentIndex + 1));
                case TravelStatus.WarmingUp:
                    // Hold keeps the body where it stands, with a stop distance of 0.
                    return new LongTravelAdvance(LongTravelOutcome.Hold, npc, 0f,
                        TrFormat("aw.trip.warm", System.Math.Round(System.Math.Max(0d, 20d)).ToString("0")));
                case TravelStatus.Paused:
                    return new LongTravelAdvance(LongTravelOutcome.Hold, npc, 0f,
                        TrFormat("aw.trip.paused", Tr(ActiveWorldTexts.PauseKey(step.Pause))));
                case TravelStatus.Blocked:
                    // For an unready biome, a refusal text supplied by the caller replaces the
                    // generic blocked text.
                    if (step.Block == TravelBlock.BiomeUnready && !string.IsNullOrEmpty(biomeRefusal))
                    {
                        return new LongTravelAdvance(LongTravelOutcome.Blocked, npc, 0f, biomeRefusal);
                    }

                    return new LongTravelAdvance(LongTravelOutcome.Blocked, npc, 0f,
                        TrFormat("aw.trip.blocked", Tr(ActiveWorldTexts.BlockKey(step.Block))));
                case TravelStatus.Arrived:
                    // Arrival hands back the caller's own target and stop distance, not the last
                    // segment's.
                    return new LongTravelAdvance(LongTravelOutcome.Arrived, target, stop, Tr("aw.trip.arrived"));
                // Any other status leaves the caller unredirected.
                default:
                    return LongTravelAdvance.None;
            }
        }
    }
}
