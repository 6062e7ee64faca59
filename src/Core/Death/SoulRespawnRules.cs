using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    public struct RespawnDecision
    {
        public RespawnAction Action;
        public RespawnReason Reason;
        public double WaitSeconds;

        /// <summary>
        /// Invariant culture keeps the decimal point fixed, for example "Wait/None/12.5", whatever
        /// the machine locale.
        /// </summary>
        public override string ToString() =>
            Action + "/" + Reason + "/" + WaitSeconds.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The respawn queue and its site rules, decided outside Unity. The plugin reports facts
    /// (commander alive and ready, body count) and carries out the actions.
    /// </summary>
    public static class SoulRespawnRules
    {
        // Default 90 seconds, configured from 10 to 3600 seconds.
        public const float DefaultDelaySeconds = 90f;
        public const float MinimumDelaySeconds = 10f;
        public const float MaximumConfigDelaySeconds = 3600f;

        public const double ChainWindowSeconds = 30 * 60;   // death close after the previous one
        public const float GrowthFactor = 2f;               // delay doubling per death in the row
        public const float MaximumDelaySeconds = 15 * 60;   // ceiling of the backoff
        public const int MaximumChainedDeaths = 5;          // against an impossible island

        public const double CommanderGraceSeconds = 6;      // a dying commander first
        public const double SpawningRetrySeconds = 8;       // seconds until a spawn is retried
        public const int MaximumAttempts = 5;               // then failed and logged

        public const float SamePlaceRadius = 60f;
        public const double SamePlaceWindowSeconds = 2 * 60 * 60;

        // Next to commander tries eight directions on each of these rings.
        public static readonly float[] NearRings = { 3f, 5f, 8f };

        /// <summary>
        /// 3 rings times 8 directions gives 24 candidates, indexes 0 to 23.
        /// </summary>
        public static int NearCandidates => NearRings.Length * 8;
        public const int NearDirections = 8;
        public const int NearRayMarginMeters = 4;
        public const float NearClimbMeters = 3f;
        public const double MeshWaitSeconds = 10;

        public const int FloorRayMarginMeters = 1;

        /// <summary>
        /// Base delay clamped to its settings range. NaN/Infinity → default,
        /// finite values are clamped into 10–3600 seconds.
        /// </summary>
        public static float ClampBaseDelay(float seconds) =>
            float.IsNaN(seconds) || float.IsInfinity(seconds) ? DefaultDelaySeconds
            : Math.Max(MinimumDelaySeconds, Math.Min(MaximumConfigDelaySeconds, seconds));

        /// <summary>
        /// Delay of death number <paramref name="chain"/>: base × 2^(chain−1), capped.
        /// The base is clamped first. Never above the cap and never
        /// below the base; the first death sees the plain configured value again.
        /// </summary>
        public static float DelayFor(float baseDelaySeconds, int chain)
        {
            float seconds = ClampBaseDelay(baseDelaySeconds);
            if (chain <= 1) return seconds;
            double delay = seconds;
            // The loop stops doubling once the delay passes 1e9, so a huge chain cannot overflow
            // to infinity. The cap below clips the result anyway.
            for (int i = 1; i < chain && delay < 1e9; i++) delay *= GrowthFactor;
            // The cap is 900 seconds, or the base when the base is higher. Base 90: chain 3 gives
            // 360, chain 5 gives 1440 cut to 900. Base 3600, chain 2: 7200 is cut to 3600.
            return (float)Math.Max(seconds, Math.Min(delay, Math.Max(MaximumDelaySeconds, seconds)));
        }

        /// <summary>
        /// Death number within its row, 1 for the first. Deaths further than
        /// ChainWindowSeconds apart are independent incidents and count from 1 again.
        /// </summary>
        public static int ChainLength(IReadOnlyList<double> previousDeaths, double thisDeath)
        {
            if (previousDeaths == null || previousDeaths.Count == 0) return 1;
            var sorted = new List<double>(previousDeaths.Count);
            foreach (var t in previousDeaths)
                if (!double.IsNaN(t) && !double.IsInfinity(t) && t <= thisDeath) sorted.Add(t);
            sorted.Sort((a, b) => b.CompareTo(a));  // newest first
            int chain = 1;
            double last = thisDeath;
            foreach (var t in sorted)
            {
                // The window is measured between neighbouring deaths, not from this death. Deaths
                // at 0, 1000 and 2500 seconds, with this one at 3000, give a chain of 4 even
                // though the first is 50 minutes back.
                if (last - t > ChainWindowSeconds) break;
                chain++;
                last = t;
            }
            return chain;
        }

        /// <summary>
        /// Schedules (or returns the existing) pending respawn of a death and supersedes the
        /// older entries of the same world with a "body exists" reason, so the row reads as one.
        /// </summary>
        public static RespawnEntry Schedule(AfterlifeBook book, string incidentId,
            double diedWorldSeconds, float baseDelaySeconds,
            IReadOnlyList<double> previousDeaths, out bool added,
            int goalMode = -1, string goalLabel = "", bool campaignOpen = false)
        {
            if (book == null) throw new ArgumentNullException(nameof(book));
            // Idempotent per incident. A second call for the same id returns the stored row, and
            // added is false.
            var existing = book.FindRespawn(incidentId);
            if (existing != null) { added = false; return existing; }
            int chain = ChainLength(previousDeaths, diedWorldSeconds);
            var entry = new RespawnEntry
            {
                IncidentId = incidentId,
                DiedWorldSeconds = diedWorldSeconds,
                StateWorldSeconds = diedWorldSeconds,
                DelaySeconds = DelayFor(baseDelaySeconds, chain),
                State = RespawnState.Pending,
                ChainLength = chain,
                Reason = chain > MaximumChainedDeaths ? RespawnReason.TooManyDeaths : RespawnReason.None,
                GoalMode = goalMode < -1 || goalMode > 10 ? -1 : goalMode,
                GoalLabel = (goalLabel ?? "").Length <= SoulSchema.MaximumGoalText
                    ? (goalLabel ?? "") : goalLabel.Substring(0, SoulSchema.MaximumGoalText),
                CampaignOpen = campaignOpen,
            };
            var added1 = book.AddRespawn(entry, out added);
            // Older rows are closed only when a new row was really added, so a repeated call
            // changes nothing.
            if (added) CloseOlder(book, added1);
            return added1;
        }

        /// <summary>
        /// A newer death of the same world supersedes older open rows: they close with the
        /// reason that a body exists instead of spawning behind the newest one.
        /// </summary>
        public static void CloseOlder(AfterlifeBook book, RespawnEntry newer)
        {
            foreach (var e in book.Respawns)
            {
                // Rows that died after the newer death are left open, because only older or equal
                // deaths are superseded.
                if (ReferenceEquals(e, newer) || !e.Open || e.DiedWorldSeconds > newer.DiedWorldSeconds) continue;
                // A row caught mid-spawn is marked Spawned, since its body may already exist. Rows
                // not yet spawning are cancelled.
                e.State = e.State == RespawnState.Spawning ? RespawnState.Spawned : RespawnState.Cancelled;
                e.Reason = RespawnReason.BodyExists;
                e.StateWorldSeconds = newer.DiedWorldSeconds;
            }
        }

        /// <summary>
        /// The spawned row the book wants back after its body went missing, or null when
        /// the world has an open row. The newest death is the row; older spawned rows were
        /// superseded already by <see cref="CloseOlder"/>.
        /// </summary>
        public static RespawnEntry LostBodyCandidate(AfterlifeBook book)
        {
            // Returns null while any row is still open, so a lost body never competes with a
            // pending respawn.
            if (book == null || book.OpenRespawn() != null) return null;
            RespawnEntry latest = null;
            foreach (var e in book.Respawns)
                if (latest == null || e.DiedWorldSeconds > latest.DiedWorldSeconds) latest = e;
            // Only the newest death qualifies, and only once it has spawned and recorded a body
            // id.
            return latest != null && latest.State == RespawnState.Spawned &&
                   latest.BodyNpcId.Length > 0 ? latest : null;
        }

        /// <summary>
        /// Whether a spawned candidate's body is gone: no live bodies are reported and
        /// none of them carries the candidate's body id.
        /// </summary>
        public static bool BodyLost(RespawnEntry candidate, IReadOnlyCollection<string> bodies)
        {
            if (candidate == null || candidate.State != RespawnState.Spawned ||
                candidate.BodyNpcId.Length == 0 || bodies == null || bodies.Count > 0) return false;
            foreach (var id in bodies)
                if (id == candidate.BodyNpcId) return false;
            return true;
        }

        /// <summary>
        /// Reopens a lost spawned row right away; clears the body pointer, the reason and
        /// the restore flag so nothing of the gone instance leaks into the new attempt.
        /// </summary>
        public static void ReopenLost(RespawnEntry entry, double nowWorldSeconds)
        {
            if (entry == null || entry.State != RespawnState.Spawned) return;
            // The row goes straight to Pending. Its DiedWorldSeconds and DelaySeconds are kept, so
            // a due time already in the past lets Decide spawn at once.
            entry.State = RespawnState.Pending;
            entry.BodyNpcId = "";
            entry.Reason = RespawnReason.None;
            entry.SoulRestored = false;
            // A non-finite time leaves the previous StateWorldSeconds in place.
            if (!double.IsNaN(nowWorldSeconds) && !double.IsInfinity(nowWorldSeconds))
                entry.StateWorldSeconds = nowWorldSeconds;
        }

        public static bool Enabled(bool configured, RespawnPreference preference) =>
            preference == RespawnPreference.ForceOn ||
            (preference == RespawnPreference.FollowConfig && configured);

        public static RespawnDecision Decide(in RespawnFacts f)
        {
            var entry = f.Entry;
            if (entry == null) return Make(RespawnAction.None, RespawnReason.None);
            if (entry.State != RespawnState.Pending && entry.State != RespawnState.Spawning)
                return Make(RespawnAction.None, entry.Reason);

            // Live bodies are checked before the enabled flag. An existing body cancels a pending
            // row, or is adopted by a spawning one, even while respawn is disabled.
            if (f.LiveBodies > 0)
            {
                if (entry.State == RespawnState.Spawning)
                    return Make(RespawnAction.Adopt, RespawnReason.None);
                return Make(RespawnAction.Cancel, RespawnReason.BodyExists);
            }
            if (!f.Enabled) return Make(RespawnAction.Wait, RespawnReason.Disabled);
            if (!f.WorldReady || !f.CommanderReady || double.IsNaN(f.SecondsSinceCommanderReady))
                return Make(RespawnAction.Wait, RespawnReason.None);
            // A TooManyDeaths row waits with no WaitSeconds. Only a change of its Reason, as
            // ForceNow makes, lets it proceed.
            if (entry.Reason == RespawnReason.TooManyDeaths)
                return Make(RespawnAction.Wait, RespawnReason.TooManyDeaths);
            double due = entry.DiedWorldSeconds + entry.DelaySeconds;
            if (double.IsNaN(f.NowWorldSeconds)) return Make(RespawnAction.Wait, RespawnReason.None);
            if (f.NowWorldSeconds < due)
                return new RespawnDecision { Action = RespawnAction.Wait, Reason = RespawnReason.None, WaitSeconds = due - f.NowWorldSeconds };
            // After the due time, the commander must still have been ready for 6 seconds. Example:
            // ready for 2 seconds gives a wait of 4.
            if (f.SecondsSinceCommanderReady < CommanderGraceSeconds)
                return new RespawnDecision { Action = RespawnAction.Wait, Reason = RespawnReason.None, WaitSeconds = CommanderGraceSeconds - f.SecondsSinceCommanderReady };
            // A spawn already in flight is retried only 8 seconds after its last state change.
            if (entry.State == RespawnState.Spawning && f.NowWorldSeconds - entry.StateWorldSeconds < SpawningRetrySeconds)
                return new RespawnDecision { Action = RespawnAction.Wait, Reason = RespawnReason.None, WaitSeconds = SpawningRetrySeconds - (f.NowWorldSeconds - entry.StateWorldSeconds) };
            // Attempts are checked only after every wait has passed, so Fail is reported at the
            // moment a spawn would otherwise happen.
            if (entry.Attempts >= MaximumAttempts)
                return Make(RespawnAction.Fail, RespawnReason.SpawnFailed);
            return Make(RespawnAction.Spawn, RespawnReason.None);
        }

        static RespawnDecision Make(RespawnAction action, RespawnReason reason) =>
            new RespawnDecision { Action = action, Reason = reason };

        public static void ForceNow(RespawnEntry entry)
        {
            // Only open rows are forced. Closed or already spawned rows stay as they are.
            if (entry == null || !entry.Open) return;
            // A delay of 0 makes the row due at its death time. Replacing the reason also lifts a
            // TooManyDeaths hold, and Attempts starts over.
            entry.DelaySeconds = 0;
            entry.Reason = RespawnReason.ByCommander;
            entry.Attempts = 0;
        }

        /// <summary>
        /// Bed before Home before commander spawn before Next to Commander; every step is tried
        /// by its own caller and reports back when unusable.
        /// </summary>
        public static RespawnSiteKind ChooseSite(in RespawnSiteFacts f)
        {
            if (f.BedUsable) return RespawnSiteKind.Bed;
            if (f.HomeUsable) return RespawnSiteKind.Home;
            if (f.CommanderSpawnUsable) return RespawnSiteKind.CommanderSpawn;
            return RespawnSiteKind.NextToCommander;
        }

        /// <summary>
        /// Uses the same due time and TooManyDeaths hold as Decide, without the body or commander
        /// checks.
        /// </summary>
        public static bool CanAct(bool enabled, RespawnEntry entry, double nowWorldSeconds) =>
            enabled && entry != null && entry.Reason != RespawnReason.TooManyDeaths &&
            !double.IsNaN(nowWorldSeconds) && nowWorldSeconds >= entry.DiedWorldSeconds + entry.DelaySeconds;

        /// <summary>
        /// Next to Commander needs a loaded zone; the other sites do not.
        /// </summary>
        public static bool SiteReady(RespawnSiteKind kind, bool zoneLoaded) =>
            kind != RespawnSiteKind.NextToCommander || zoneLoaded;

        /// <summary>
        /// Next to Commander is also refused while the commander is on a ship.
        /// </summary>
        public static bool SiteReady(RespawnSiteKind kind, bool zoneLoaded, bool commanderOnShip) =>
            SiteReady(kind, zoneLoaded) && !(kind == RespawnSiteKind.NextToCommander && commanderOnShip);

        public static bool SiteReady(RespawnSiteKind kind, bool zoneLoaded, bool commanderOnShip, bool dryPointFound) =>
            SiteReady(kind, zoneLoaded, commanderOnShip) && (kind != RespawnSiteKind.NextToCommander || dryPointFound);

        /// <summary>
        /// After MeshWaitSeconds of waiting the nav mesh is no longer required.
        /// </summary>
        public static bool MeshOptional(double waitedSeconds) =>
            !double.IsNaN(waitedSeconds) && !double.IsInfinity(waitedSeconds) && waitedSeconds >= MeshWaitSeconds;

        /// <summary>
        /// Offset of near candidate <paramref name="index"/>: ring by index / 8, direction by
        /// index % 8 — straight ahead, then alternating 45° steps to either side, last straight behind.
        /// </summary>
        public static bool NearOffset(int index, out float forward, out float right)
        {
            forward = 0f;
            right = 0f;
            if (index < 0 || index >= NearCandidates) return false;
            float radius = NearRings[index / NearDirections];
            int slot = index % NearDirections;
            // Slots 0 to 7 map to steps 0, 1, -1, 2, -2, 3, -3, 4, so the angles run 0°, 45°,
            // -45°, 90°, -90°, 135°, -135°, 180°. Index 10 is ring 5 at -45°, giving forward 3.54
            // and right -3.54.
            int step = slot == 0 ? 0
                : slot == 7 ? 4
                : (slot + 1) / 2 * (slot % 2 == 1 ? 1 : -1);
            double angle = step * (Math.PI / 4);
            forward = (float)(Math.Cos(angle) * radius);
            right = (float)(Math.Sin(angle) * radius);
            return true;
        }

        /// <summary>
        /// A dry candidate: loaded, grounded, on the mesh, above any liquid, and within
        /// climbing height of the commander for both ground and mesh point.
        /// </summary>
        public static bool DryCandidate(bool zoneLoaded, bool groundFound, float ground, float liquidAtGround,
            float commanderY, bool onNavMesh, float meshY, float liquidAtMesh)
        {
            if (!zoneLoaded || !groundFound || !onNavMesh) return false;
            if (!MovementWaterRules.Finite(ground) || !MovementWaterRules.Finite(liquidAtGround) ||
                !MovementWaterRules.Finite(commanderY) || !MovementWaterRules.Finite(meshY) ||
                !MovementWaterRules.Finite(liquidAtMesh))
                return false;
            // Liquid must lie at least 5 cm below both the ground and the mesh point. Equal
            // heights count as wet.
            if (liquidAtGround > ground - 0.05f || liquidAtMesh > meshY - 0.05f) return false;
            return Math.Abs(ground - commanderY) <= NearClimbMeters && Math.Abs(meshY - commanderY) <= NearClimbMeters;
        }

        public static bool BodyUsable(bool carriesCommander, bool stateReady) =>
            carriesCommander && stateReady;

        /// <summary>
        /// What a missing or unusable record means in words. Exactly one place, so the popup and the status cannot drift.
        /// </summary>
        public static string NoSoulWords(bool soulChosen, string planReason, bool loadOk, SoulLoadStatus status, string loadReason)
        {
            // The order matters. A chosen record explains why it is unusable, a record that loaded
            // fine belongs to another actor, and only then does the load status speak.
            if (soulChosen) return string.IsNullOrEmpty(planReason) ? "not usable" : planReason;
            if (loadOk) return "another actor";
            return status == SoulLoadStatus.Missing ? "absent" : loadReason ?? "";
        }

        /// <summary>
        /// Deaths at the current incident's place within SamePlaceWindowSeconds before it,
        /// the current one included.
        /// </summary>
        public static int SamePlaceDeaths(IReadOnlyList<DeathIncident> incidents, DeathIncident current)
        {
            if (current == null) return 0;
            // The current incident always counts as 1, even when the list is null. The same id is
            // skipped below so it is not counted twice.
            int count = 1;
            if (incidents == null) return count;
            foreach (var other in incidents)
            {
                if (other == null || other.Id == current.Id || other.WorldSeconds > current.WorldSeconds ||
                    current.WorldSeconds - other.WorldSeconds > SamePlaceWindowSeconds) continue;
                float dx = other.X - current.X;
                float dz = other.Z - current.Z;
                // Distance is horizontal only, on X and Z. Height does not matter, and the squared
                // compare avoids a square root, against 60 squared, which is 3600.
                if (dx * dx + dz * dz <= SamePlaceRadius * SamePlaceRadius) count++;
            }
            return count;
        }

        public static List<double> PreviousDeaths(IReadOnlyList<DeathIncident> incidents, string currentId)
        {
            var list = new List<double>();
            if (incidents == null) return list;
            foreach (var incident in incidents)
                if (incident != null && incident.Id != currentId) list.Add(incident.WorldSeconds);
            return list;
        }
    }
}
