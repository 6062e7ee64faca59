/*
 * Turns the physical world around a companion into rest-anchor records for a rest core that sees
 * it only through ICompanionRestWorld. Collect gathers up to eight heat sources: remembered
 * fireplaces plus colliders in a 20 m sphere, and when that yields nothing, a second band out to
 * 80 m. InspectAll orders them and Inspect runs each through a chain of checks, such as burning,
 * boss arena, sight, ground, cover or open-air weather, heat, hazards, a shared path budget and
 * native pathing. Each check logs a refusal in a per-candidate report. Accepted far or prop
 * records are also stashed as short-lived priors. The prop map filled during collection is the
 * only way TryFirePosition can resolve a prop record, so it depends on an earlier Collect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    // World adapter for the rest core: finds fires and heat areas around the
    // companion and proves sit points beside them.
    internal sealed class NativeCompanionRestWorld : ICompanionRestWorld
    {
        // How long a far or prop record found by a scan is kept as a prior.
        private const double TransientSeconds = 120d;
        /// <summary>
        /// The companion whose position, collider, height, commander, damage modifiers and recovery
        /// fire feed every query below.
        /// </summary>
        private readonly CompanionHumanoid body;
        // Fixed buffers for the non-allocating physics queries.
        private readonly Collider[] local = new Collider[64];
        /// <summary>
        /// Shared by ObserveHeatOverlap, HeatAt and DrySafe; each query overwrites it, so its
        /// contents are only meaningful until the next of those calls.
        /// </summary>
        private readonly Collider[] touches = new Collider[64];
        /// <summary>
        /// Kept after Collect together with farCount so OtherHeatNote can read the far results
        /// again when the scan accepted nothing.
        /// </summary>
        private readonly Collider[] far = new Collider[128];
        /// <summary>
        /// Holds at most eight sources; AddSource and the collection loops both stop at that count.
        /// </summary>
        private readonly List<Source> candidates = new List<Source>(8);
        /// <summary>
        /// Sources, keyed by (user, id), whose remembered sit point failed inspection; while a key
        /// is here Inspect searches a new sit point instead of reusing the prior one.
        /// </summary>
        private readonly HashSet<(long, uint)> invalidPriorPosition = new HashSet<(long, uint)>();
        // Heat areas without a Fireplace, by prop id, so TryFirePosition can
        // find them again.
        private readonly Dictionary<uint, EffectArea> props = new Dictionary<uint, EffectArea>(16);
        /// <summary>
        /// At most eight records, one per source, replaced by Stash and dropped by ExpireTransient
        /// once older than TransientSeconds.
        /// </summary>
        private readonly List<RestAnchorRecord> transient = new List<RestAnchorRecord>(8);
        /// <summary>
        /// Advances 0 to 7 on each Collect; it rotates the candidate order and, modulo 4, picks the
        /// outward direction of new sit points, e.g. scan 5 gives 5 % 4 = 1, which is
        /// Vector3.right.
        /// </summary>
        private int scan;
        /// <summary>
        /// Counts inspections across both phases of one Collect and is reset at its start, so the
        /// far phase only gets what the near phase left of the eight.
        /// </summary>
        private int candidatesVisited;
        /// <summary>
        /// Set once the far sphere query has run in the current Collect; gates the far part of the
        /// diagnostics.
        /// </summary>
        private bool farLooked;
        private int farCount;
        /// <summary>
        /// Boss positions are loaded lazily by the first BossArena call of a Collect and reused for
        /// the rest of it.
        /// </summary>
        private int bossCount;
        private bool bossesLoaded;
        /// <summary>
        /// Near-sphere hit count from the last Collect, used by OtherHeatNote to bound its read of
        /// the local buffer.
        /// </summary>
        private int lastColliders;
        // Diagnostic only: candidates from the last scan and why they were refused.
        public string Diagnostics { get; private set; } = "";
        /// <summary>
        /// One report per inspected candidate, in inspection order, summarized into reason and
        /// Diagnostics.
        /// </summary>
        private readonly List<RestCandidateReport> reports = new List<RestCandidateReport>(8);
        /// <summary>
        /// Throttle state for RecordDiagnostics; negative infinity lets the first scan be recorded
        /// at once.
        /// </summary>
        private string recordedSignature = "";
        private float recordedAt = float.NegativeInfinity;
        /// <summary>
        /// Used only for the upward ray that measures roof height above a sit point.
        /// </summary>
        private readonly int coverMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        /// <summary>
        /// Used for ground rays, the prop solid check and the line-of-sight linecast.
        /// </summary>
        private readonly int obstacleMask = LayerMask.GetMask("Default", "terrain", "piece", "static_solid");
        /// <summary>
        /// Includes character_trigger so heat triggers are found by the near sphere alongside solid
        /// layers.
        /// </summary>
        private readonly int perceptionMask = LayerMask.GetMask(
            "Default", "piece", "character_trigger", "static_solid");
        /// <summary>
        /// Heat areas are triggers on this layer; far scans, overlap checks and hazard checks query
        /// only it.
        /// </summary>
        private readonly int heatMask = LayerMask.GetMask("character_trigger");
        /// <summary>
        /// Checked above the sit point; any smoke collider there refuses the candidate.
        /// </summary>
        private readonly int smokeMask = LayerMask.GetMask("smoke");
        /// <summary>
        /// Only four boss positions are kept per scan; further living bosses are skipped.
        /// </summary>
        private readonly Vector3[] bosses = new Vector3[4];

        /// <summary>
        /// Holds only the body; every other buffer and mask is prepared by the field initializers.
        /// </summary>
        internal NativeCompanionRestWorld(CompanionHumanoid body) { this.body = body; }

        /// <summary>
        /// Zero without a network instance; Collect treats zero as an unavailable scan.
        /// </summary>
        public long World => ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
        /// <summary>
        /// Reads the "lc_id" string from the companion's ZDO and yields an empty string when the
        /// view or ZDO is missing.
        /// </summary>
        public string Npc => body.GetComponent<ZNetView>()?.GetZDO()?.GetString("lc_id", "") ?? "";
        public long Commander => body.Commander;
        /// <summary>
        /// Network time in seconds, or 0 without a network instance; it stamps new records and
        /// drives transient expiry.
        /// </summary>
        public double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;

        // Whether the companion's collider currently overlaps an active heat area.
        public bool ObserveHeatOverlap()
        {
            // Two-stage test: a cheap box query over the collider's bounds, then an exact
            // penetration check per heat trigger.
            CapsuleCollider hit = body.GetCollider();
            if (hit == null || !hit.enabled || !hit.gameObject.activeInHierarchy) return false;
            Bounds b = hit.bounds;
            // Refuses non-finite centers or extents and zero-size bounds, which would make the box
            // query meaningless.
            if (!RestAnchorRules.Position(b.center.x, b.center.y, b.center.z)
                || !SurvivalRules.Finite(b.extents.x) || !SurvivalRules.Finite(b.extents.y)
                || !SurvivalRules.Finite(b.extents.z) || b.extents.x <= 0f || b.extents.y <= 0f
                || b.extents.z <= 0f) return false;
            // The box is world-aligned, so it can include triggers the capsule does not actually
            // reach; ComputePenetration filters those out.
            int count = Physics.OverlapBoxNonAlloc(
                b.center, b.extents, touches, Quaternion.identity,
                heatMask, QueryTriggerInteraction.Collide);
            // A full buffer may hide overlaps; in that case the method answers false.
            if (count >= touches.Length) return false;
            for (int i = 0; i < count; i++)
            {
                Collider collider = touches[i];
                if (!HeatActive(collider)) continue;
                // Only a positive, finite penetration depth counts, so merely touching edges does
                // not register as heat.
                if (Physics.ComputePenetration(
                        hit, hit.transform.position, hit.transform.rotation,
                        collider, collider.transform.position, collider.transform.rotation,
                        out _, out float depth)
                    && SurvivalRules.Finite(depth) && depth > 0f) return true;
            }
            return false;
        }

        /// <summary>
        /// Props resolve through the props map; fireplaces resolve through the scene instance for
        /// the record's ZDOID. Inactive objects give false.
        /// </summary>
        public bool TryFirePosition(RestAnchorRecord record, out Vector3 position)
        {
            position = default(Vector3);
            if (record == null) return false;
            if (RestAnchorRules.IsProp(record))
            {
                // Props are found only through the snapshot kept during collection.
                if (!props.TryGetValue(record.SourceId, out EffectArea area) || area == null
                    || !area.gameObject.activeInHierarchy) return false;
                position = area.transform.position;
                return true;
            }
            // Without a scene instance no fireplace can be found, so the call fails.
            if (ZNetScene.instance == null) return false;
            GameObject fire = ZNetScene.instance.FindInstance(
                new ZDOID(record.SourceUser, record.SourceId));
            Fireplace component = fire == null ? null : fire.GetComponent<Fireplace>();
            if (component == null || !component.gameObject.activeInHierarchy) return false;
            position = component.transform.position;
            return true;
        }

        // Native comfort at the record's sit point; open-air records count as 1.
        public int ComfortLevel(RestAnchorRecord record)
        {
            // Open-air and null records get 1 without a native query.
            if (record == null || !record.Sheltered) return 1;
            try
            {
                // Comfort never drops below the native minimum of 1.
                return Math.Max(1, SE_Rested.CalculateComfortLevel(
                    true, new Vector3(record.X, record.Y, record.Z)));
            }
            catch (Exception) { return 1; }
        }

        /// <summary>
        /// Environment and biome readings come from the local player's view, so weather is treated
        /// as known only when that player is within 64 m and the current biome matches the
        /// companion's biome sector.
        /// </summary>
        private bool WeatherKnown()
        {
            EnvMan env = EnvMan.instance;
            Player player = Player.m_localPlayer;
            return env != null && player != null && WorldGenerator.instance != null
                   && Vector3.Distance(player.transform.position, body.transform.position) <= 64f
                   && env.GetCurrentEnvironment() != null
                   && env.GetCurrentBiome()
                      == WorldGenerator.instance.GetBiomeSector(body.transform.position, false).Biome;
        }

        /// <summary>
        /// A prop uses its own area radius; a fireplace uses the smallest positive heat radius
        /// among all child areas, inactive ones included, e.g. children of 3 m and 5 m give 3 m.
        /// </summary>
        private static float HeatRadius(Source source)
        {
            float result = float.NaN;
            if (source.Fire == null)
            {
                float radius = source.Area != null ? source.Area.GetRadius() : float.NaN;
                // A missing area or non-positive radius yields NaN.
                return SurvivalRules.Finite(radius) && radius > 0f ? radius : float.NaN;
            }
            foreach (EffectArea area in source.Fire.GetComponentsInChildren<EffectArea>(true))
            {
                if ((area.m_type & EffectArea.Type.Heat) == 0) continue;
                float radius = area.GetRadius();
                // The smallest usable heat radius; none found leaves NaN.
                if (SurvivalRules.Finite(radius) && radius > 0f
                    && (float.IsNaN(result) || radius < result)) result = radius;
            }
            return result;
        }

        /// <summary>
        /// Fills observed with accepted records; limited reports a saturated query or spent path
        /// budget, and reason explains the outcome to the caller.
        /// </summary>
        public void Collect(List<RestAnchorRecord> observed,
                            IReadOnlyList<RestAnchorRecord> remembered,
                            RestAnchorRecord preferred, out bool limited, out string reason)
        {
            limited = false;
            // This default reason survives only if one of the early returns below is taken.
            reason = PluginText.T("survival.the_local_survey_has_no_confirmed_reachable_fire");
            candidates.Clear();
            reports.Clear();
            candidatesVisited = 0;
            Diagnostics = "";
            farLooked = false;
            farCount = 0;
            bossesLoaded = false;
            bossCount = 0;
            // Every later query depends on these services, a world id and a finite companion
            // position.
            if (ZNetScene.instance == null || ZoneSystem.instance == null
                || Pathfinding.instance == null || World == 0L
                || !RestAnchorRules.Position(body.transform.position.x, body.transform.position.y,
                    body.transform.position.z))
            {
                Diagnostics = "scan unavailable: scene, zone, pathfinding or world identity missing";
                return;
            }
            float height = body.GetHeight();
            // Heights that are non-positive, non-finite or above 10 m stop the scan, since they
            // set the heat-test point above the sit point.
            if (!SurvivalRules.Finite(height) || height <= 0f || height > 10f)
            {
                Diagnostics = "scan unavailable: actor height invalid";
                return;
            }
            // Expired priors are pruned before Inspect looks them up.
            ExpireTransient();
            // Remembered fireplaces are seeded first with the band (-1, 20], so even one at
            // distance zero qualifies; an instance without a Fireplace yields no source.
            foreach (RestAnchorRecord record in remembered)
            {
                if (candidates.Count >= 8) break;
                GameObject go = ZNetScene.instance.FindInstance(
                    new ZDOID(record.SourceUser, record.SourceId));
                if (go != null) AddSource(go.GetComponent<Fireplace>(), null, -1f, 20f);
            }
            // Near survey: every perception-layer collider within 20 m, triggers included.
            int count = Physics.OverlapSphereNonAlloc(
                body.transform.position, 20f, local, perceptionMask,
                QueryTriggerInteraction.Collide);
            // A full buffer may have dropped colliders, so the result is flagged as limited.
            limited = count >= local.Length;
            for (int i = 0; i < count && candidates.Count < 8; i++)
            {
                if (local[i] != null) AddFrom(local[i], -1f, 20f);
            }
            // Shared by both phases: at most two candidates reach the straight-route and
            // native-path checks; a third is refused as Budget.
            int paths = 2;
            // The rotating start changes the candidate order between scans.
            scan = (scan + 1) % 8;
            InspectAll(false, observed, remembered, preferred, height, ref paths, ref limited);
            // Only when the near sphere produced no record and the inspection
            // cap is not spent, look again out to 80 m.
            if (observed.Count == 0 && candidatesVisited < 8)
            {
                // The far phase rebuilds the candidate list; remembered fireplaces are reseeded in
                // the band (20, 80].
                candidates.Clear();
                foreach (RestAnchorRecord record in remembered)
                {
                    if (candidates.Count >= 8) break;
                    GameObject go = ZNetScene.instance.FindInstance(
                        new ZDOID(record.SourceUser, record.SourceId));
                    if (go != null) AddSource(go.GetComponent<Fireplace>(), null,
                        20f, 80f);
                }
                // Only heat triggers are queried here; a fireplace is reached through its heat
                // area by AddFrom.
                farCount = Physics.OverlapSphereNonAlloc(
                    body.transform.position, 80f, far, heatMask,
                    QueryTriggerInteraction.Collide);
                farLooked = true;
                if (farCount >= far.Length) limited = true;
                for (int i = 0; i < farCount && candidates.Count < 8; i++)
                {
                    if (far[i] != null) AddFrom(far[i],
                        20f, 80f);
                }
                // candidatesVisited carries over, e.g. after five near inspections only three far
                // candidates can be inspected.
                InspectAll(true, observed, remembered, preferred, height, ref paths, ref limited);
            }
            // Any accepted record gives the success text; otherwise the reports are summarized.
            reason = observed.Count > 0
                ? PluginText.T("survival.the_physical_fire_the_shelter_and_the_dry_native")
                : RestCandidateReport.Summarize(reports, limited, count);
            Diagnostics = RestCandidateReport.Join(reports, count, limited,
                    720)
                + (farLooked ? "; far look: colliders=" + farCount
                    + (farCount >= far.Length ? "(saturated)" : "") : "");
            // Saved so OtherHeatNote reads only the filled part of the near buffer.
            lastColliders = count;
            RecordDiagnostics(observed.Count);
        }

        /// <summary>
        /// Finds the preferred source's index by key, then lets CandidateAt map each pass to an
        /// index from scan and that priority.
        /// </summary>
        private void InspectAll(bool farPhase, List<RestAnchorRecord> observed, IReadOnlyList<RestAnchorRecord> remembered, RestAnchorRecord preferred, float height, ref int paths, ref bool limited)
        {
            // Stays -1 when there is no preferred record or it is not among this tick's
            // candidates.
            int prioritized = -1;
            if (preferred != null) for (int i = 0; i < candidates.Count; i++)
            {
                TryKey(candidates[i], out long user, out uint id);
                if (user == preferred.SourceUser && id == preferred.SourceId) { prioritized = i; break; }
            }
            // Each scan phase considers every candidate collected this tick,
            // while candidatesVisited caps every inspection, including the
            // fallback survey, to eight. Only candidate order rotates.
            for (int pass = 0; pass < candidates.Count; pass++)
            {
                Source source = candidates[RestAnchorRules.CandidateAt(pass, candidates.Count, scan, prioritized)];
                // Pre-increment: the ninth inspection of a Collect breaks out before running.
                if (++candidatesVisited > 8) break;
                Inspect(source, farPhase, observed, remembered, height, ref paths, ref limited);
            }
        }

        /// <summary>
        /// A fireplace keys by its ZDO id; a prop keys by user -1 and PropId of its instance id;
        /// with neither, both stay zero.
        /// </summary>
        private static void TryKey(Source source, out long user, out uint id)
        {
            user = 0L;
            id = 0u;
            if (source.Fire != null)
            {
                ZNetView component = source.Fire.GetComponent<ZNetView>();
                ZDO z = component != null ? component.GetZDO() : null;
                if (z != null) { user = z.m_uid.UserID; id = z.m_uid.ID; }
            }
            else if (source.Area != null)
            {
                user = -1L;
                id = RestAnchorRules.PropId(source.Area.GetInstanceID());
            }
        }

        /// <summary>
        /// Runs checks in a fixed order; the first failure sets the report's Refusal and returns,
        /// so later report fields stay unset.
        /// </summary>
        private void Inspect(Source source, bool farPhase,
            List<RestAnchorRecord> observed, IReadOnlyList<RestAnchorRecord> remembered,
            float height, ref int paths, ref bool limited)
        {
            Transform origin = source.Origin;
            // Distance is NaN when the source has no transform, and the report is added before any
            // check so refusals are always logged.
            var candidate = new RestCandidateReport { Distance = origin != null ? Vector3.Distance(body.transform.position, origin.position) : float.NaN };
            reports.Add(candidate);
            if (origin == null || !origin.gameObject.activeInHierarchy)
            { candidate.Refusal = RestRefusal.NotBurning; candidate.Detail = "inactive"; return; }
            long user; uint id;
            if (source.Fire != null)
            {
                candidate.Burning = (sbyte)(source.Fire.IsBurning() ? 1 : 0);
                if (candidate.Burning == 0)
                { candidate.Refusal = RestRefusal.NotBurning; return; }
            ZNetView view = source.Fire.GetComponent<ZNetView>();
                // The implicit bool test also catches a destroyed view, not only a null one.
                if (!view || !view.IsValid() || view.GetZDO() == null)
                { candidate.Refusal = RestRefusal.NotBurning; candidate.Detail = "no valid network view"; return; }
                ZDOID uid = view.GetZDO().m_uid;
                candidate.Id = uid.ID;
                user = uid.UserID; id = uid.ID;
                // A zero user or id means the fireplace has no usable network identity for a
                // record.
                if (user == 0L || id == 0u)
                { candidate.Refusal = RestRefusal.NotBurning; candidate.Detail = "no network id"; return; }
            }
            else
            {
                // Props have no burning state and are treated as burning.
                candidate.Burning = 1;
                TryKey(source, out user, out id);
                candidate.Id = id;
                candidate.Detail = "prop";
            }
            // Cheap boss and loaded-zone checks run before any ground or cover physics.
            if (BossArena(origin.position)) { candidate.Refusal = RestRefusal.BossArena; return; }
            if (farPhase && !Loaded(origin.position))
            { candidate.Refusal = RestRefusal.OutsideLoaded; return; }
            // NeedsStraightChecks decides from distance whether line of sight and the straight dry
            // route are tested.
            bool straight = RestAnchorRules.NeedsStraightChecks(candidate.Distance);
            if (straight)
            {
                candidate.Visible = (sbyte)(Visible(source) ? 1 : 0);
                if (candidate.Visible == 0)
                { candidate.Refusal = RestRefusal.NoView; return; }
            }
            else candidate.Detail = (candidate.Detail.Length > 0 ? candidate.Detail + "; " : "")
                + "far: no straight line-of-sight test";
            // Remembered records take precedence over transient priors for the same source.
            RestAnchorRecord prior = null;
            foreach (RestAnchorRecord record in remembered)
                if (record.SourceUser == user && record.SourceId == id) { prior = record; break; }
            if (prior == null)
                foreach (RestAnchorRecord record in transient)
                    if (record.SourceUser == user && record.SourceId == id) { prior = record; break; }
            // Read by the finally block to decide whether the prior's sit point is marked invalid.
            bool usableCandidate = false, budgeted = false;
            try
            {
                Vector3 outward;
                // New sit points are placed on one side of the source chosen by scan, so retries
                // over scans cycle forward, right, back, left.
                switch (scan % 4)
                {
                    case 1: outward = Vector3.right; break;
                    case 2: outward = Vector3.back; break;
                    case 3: outward = Vector3.left; break;
                    default: outward = Vector3.forward; break;
                }
                float distance = SitRules.SitDistance(HeatRadius(source));
                // A prior record keeps its sit point unless it was found invalid.
                bool searchSitPoint = prior == null
                    || invalidPriorPosition.Contains((user, id));
                Vector3 sit = searchSitPoint
                    ? origin.position + outward * distance
                    : new Vector3(prior.X, prior.Y, prior.Z);
                RaycastHit hit = new RaycastHit();
                bool grounded = false, intersects = false;
                int attempt = 0;
                // A new prop sit point inside a solid tries a few steps
                // further out; a valid prior record keeps its sit point.
                while (attempt < (source.IsProp && searchSitPoint ? 3 : 1))
                {
                    if (attempt > 0) sit = origin.position
                        + outward * (distance + (1.2f * attempt));
                    // The ray starts 0.75 m above and reaches 3 m down, so ground from 0.75 m
                    // above to 2.25 m below the point is accepted.
                    grounded = Physics.Raycast(sit + Vector3.up * 0.75f, Vector3.down,
                        out hit, 3f, obstacleMask, QueryTriggerInteraction.Ignore);
                    if (!grounded) break;
                    // The sit point is lifted 5 cm above the hit so later checks do not start
                    // inside the ground.
                    sit.y = hit.point.y + 0.05f;
                    // Only props are checked for a solid occupying the sitting body, as a 0.3 m
                    // sphere 0.6 m above the sit point.
                    intersects = source.IsProp && Physics.CheckSphere(
                        sit + Vector3.up * 0.6f, 0.3f, obstacleMask, QueryTriggerInteraction.Ignore);
                    if (!intersects) break;
                    attempt++;
                }
                // intersects can only remain true after the last attempt also hit a solid.
                if (!grounded || intersects)
                {
                    candidate.Ground = 0;
                    candidate.Refusal = RestRefusal.NoGround;
                    if (intersects) candidate.Detail = (candidate.Detail.Length > 0 ? candidate.Detail + "; " : "")
                        + "sit point inside a solid";
                    return;
                }
                candidate.Ground = 1;
                candidate.DeltaY = sit.y - origin.position.y;
                // The sit point must stay inside the phase radius from the companion and within 2
                // m vertically of the source.
                float limit = farPhase ? 80f : 20f;
                if (Vector3.Distance(body.transform.position, sit) > limit
                    || Math.Abs(sit.y - origin.position.y) > 2f)
                { candidate.Refusal = RestRefusal.OutOfRange; return; }
                if (farPhase && !Loaded(sit)) { candidate.Refusal = RestRefusal.OutsideLoaded; return; }
                // The test point sits at half the companion's height, at least 0.5 m, e.g. a 1.8 m
                // body gives 0.9 m.
                Vector3 center = sit + Vector3.up * Math.Max(0.5f,
                    height * 0.5f);
                Cover.GetCoverForPoint(center, out float coverLevel, out bool roofed, 0.5f);
                candidate.Cover = coverLevel;
                candidate.Roof = (sbyte)(roofed ? 1 : 0);
                // Roof height is diagnostic only and does not affect acceptance.
                if (Physics.Raycast(center, Vector3.up, out RaycastHit roof, 20f, coverMask,
                        QueryTriggerInteraction.Ignore))
                    candidate.CoverHeight = roof.point.y - sit.y;
                // Shelter needs a roof and cover between 0.8 and 1 inclusive.
                bool sheltered = roofed && SurvivalRules.Finite(coverLevel)
                    && coverLevel >= 0.8f
                    && coverLevel <= 1f;
                if (!sheltered)
                {
                    // Cover outside 0 to 1 or non-finite refuses outright instead of going to the
                    // open-air rules.
                    if (!SurvivalRules.Finite(coverLevel)
                        || coverLevel < 0f || coverLevel > 1f)
                    { candidate.Refusal = RestRefusal.NoCover; return; }
                    bool knownWeather = WeatherKnown();
                    // Any frost resistance level counts as cold protection for the open-air
                    // verdict.
                    var storm = body.GetDamageModifiers(null).GetModifier(HitData.DamageType.Frost);
                    bool cold = storm == HitData.DamageModifier.Resistant
                        || storm == HitData.DamageModifier.VeryResistant
                        || storm == HitData.DamageModifier.SlightlyResistant;
                    // Wet and freezing flags are forced false when weather is unknown, leaving
                    // OpenAir to judge from knownWeather.
                    OpenAirVerdict air = RestAnchorRules.OpenAir(
                        knownWeather,
                        knownWeather && CompanionWeather.Wet(EnvMan.IsWet()),
                        knownWeather && CompanionWeather.Freezing(center, EnvMan.IsFreezing()),
                        roofed, ShieldGenerator.IsInsideShield(center),
                        cold, EffectArea.IsPointInsideArea(center, EffectArea.Type.WarmCozyArea, 1f) != null);
                    if (air != OpenAirVerdict.Usable)
                    {
                        // Freezing and rain map to their own refusals; any other non-usable
                        // verdict is reported as unknown weather.
                        candidate.Refusal = air == OpenAirVerdict.Freezing ? RestRefusal.OpenAirFreezing
                            : air == OpenAirVerdict.Rain ? RestRefusal.OpenAirRain : RestRefusal.OpenAirWeatherUnknown;
                        return;
                    }
                }
                // The source's own heat must reach the test point; the note explains a miss.
                bool heat = HeatAt(center, source, out string heatNote);
                candidate.Heat = (sbyte)(heat ? 1 : 0);
                candidate.HeatNote = heatNote;
                if (!heat)
                { candidate.Refusal = RestRefusal.NoHeat; return; }
                // Checks lava, liquid, harmful areas and smoke at the sit point.
                bool safe = DrySafe(sit, center, out string safetyReason, source);
                candidate.Dry = safetyReason;
                if (!safe)
                { candidate.Refusal = RestRefusal.Unsafe; return; }
                // Budget refusals do not mark the prior invalid, since the sit point itself was
                // not disproved.
                if (paths <= 0)
                {
                    limited = budgeted = true;
                    candidate.Refusal = RestRefusal.Budget;
                    return;
                }
                paths--;
                // Far candidates skip the sampled straight route and rely on native pathing alone.
                if (straight)
                {
                 bool dry = DryRoute(body.transform.position, sit, out string routeReason, source);
                 candidate.Route = routeReason;
                 if (!dry)
                 { candidate.Refusal = RestRefusal.NoRoute; return; }
                }
                else candidate.Route = "far: native path only";
                // HumanoidNoSwim makes a route that requires swimming count as no path.
                bool walk = Pathfinding.instance.HavePath(body.transform.position, sit, Pathfinding.AgentType.HumanoidNoSwim);
                candidate.Path = walk ? "ok" : "none";
                if (!walk)
                { candidate.Refusal = RestRefusal.NoPath; return; }
                Vector3 origin2 = body.transform.position;
                // The record stores the sit point, the companion's position at scan time and Now;
                // shelter selects Functional or FunctionalOpen evidence.
                RestAnchorRecord bed = new RestAnchorRecord(user, id,
                    sit.x, sit.y, sit.z, origin2.x, origin2.y, origin2.z, Now,
                    sheltered ? RestAnchorEvidence.Functional
                              : RestAnchorEvidence.FunctionalOpen);
                // Far and prop records use the far validity rule and are kept
                // as transient priors for the next scans.
                bool accepted = farPhase || source.IsProp
                    ? RestAnchorRules.ValidFar(bed) : RestAnchorRules.Valid(bed);
                if (accepted)
                {
                    observed.Add(bed); usableCandidate = true;
                    if (farPhase || source.IsProp) Stash(bed);
                }
                else { candidate.Refusal = RestRefusal.OutOfRange; candidate.Detail = "record invalid"; }
            }
            finally
            {
                // Only paths through the try reach here: success clears the invalid mark, and any
                // other failure of a source with a prior marks it, except a budget refusal.
                if (usableCandidate) invalidPriorPosition.Remove((user, id));
                else if (prior != null && !budgeted)
                {
                    // The set is cleared wholesale at eight entries to keep it bounded.
                    if (invalidPriorPosition.Count >= 8)
                        invalidPriorPosition.Clear();
                    invalidPriorPosition.Add((user, id));
                }
            }
        }

        /// <summary>
        /// Replaces the record of the same source; otherwise, when eight are held, evicts the one
        /// with the smallest ObservedAt.
        /// </summary>
        private void Stash(RestAnchorRecord record)
        {
            for (int i = 0; i < transient.Count; i++)
                if (transient[i].SameSource(record)) { transient[i] = record; return; }
            if (transient.Count >= 8)
            {
                int oldest = 0;
                for (int i = 1; i < transient.Count; i++)
                    if (transient[i].ObservedAt < transient[oldest].ObservedAt) oldest = i;
                transient.RemoveAt(oldest);
            }
            transient.Add(record);
        }

        /// <summary>
        /// Drops records older than TransientSeconds and also records stamped later than Now, as
        /// after the clock moved back.
        /// </summary>
        private void ExpireTransient()
        {
            double now = Now;
            transient.RemoveAll(record => now < record.ObservedAt
                                          || now - record.ObservedAt > TransientSeconds);
        }

        /// <summary>
        /// Accepts a source only in the distance band (lower, upper]; a NaN distance fails both
        /// comparisons and is rejected.
        /// </summary>
        private void AddSource(Fireplace fire, EffectArea area, float lower, float upper)
        {
            Transform origin = fire != null ? fire.transform : area != null ? area.transform : null;
            if (origin == null || candidates.Count >= 8) return;
            float distance = Vector3.Distance(body.transform.position, origin.position);
            if (!(distance <= upper) || distance <= lower) return;
            // Duplicates, e.g. a fireplace reached through several colliders, are skipped.
            foreach (Source existing in candidates) if (existing.Is(fire, area)) return;
            candidates.Add(new Source(fire, area));
            if (fire == null && area != null)
            {
                // Remember the prop so TryFirePosition can find it again.
                if (props.Count >= 16) props.Clear();
                props[RestAnchorRules.PropId(area.GetInstanceID())] = area;
            }
        }

        /// <summary>
        /// A collider under a Fireplace is taken as that fireplace; only otherwise is it tested as
        /// a prop.
        /// </summary>
        private void AddFrom(Collider collider, float lower, float upper)
        {
            Fireplace fire = collider.GetComponentInParent<Fireplace>();
            if (fire != null) AddSource(fire, null, lower, upper);
            else if (PropHeat(collider, out EffectArea area)) AddSource(null, area, lower, upper);
        }

        // An enabled heat area without a Fireplace that neither burns nor
        // applies a status effect.
        private static bool PropHeat(Collider collider, out EffectArea area)
        {
            // Inactive or disabled colliders and areas are rejected first.
            area = null;
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy)
                return false;
            EffectArea e = collider.GetComponent<EffectArea>();
            if (e == null || !e.enabled || (e.m_type & EffectArea.Type.Heat) == 0
                || (e.m_type & EffectArea.Type.Burning) != 0
                || !string.IsNullOrEmpty(e.m_statusEffect)) return false;
            // Areas on a fireplace are handled as fires; areas on a character
            // are worn and do not stay in place.
            if (collider.GetComponentInParent<Fireplace>() != null
                || collider.GetComponentInParent<Character>() != null) return false;
            area = e;
            return true;
        }

        /// <summary>
        /// Diagnostic text for a heat area without a Fireplace; returns the first reason it would
        /// not count as a prop, or "usable".
        /// </summary>
        private static string PropWhy(Collider collider, EffectArea area)
        {
            if (!collider.enabled || !collider.gameObject.activeInHierarchy || !area.enabled)
                return "off";
            if ((area.m_type & EffectArea.Type.Burning) != 0) return "Burning type";
            if (!string.IsNullOrEmpty(area.m_statusEffect)) return "applies " + area.m_statusEffect;
            if (collider.GetComponentInParent<Character>() != null) return "worn by a creature";
            return "usable";
        }

        // A burning fireplace's heat area or a prop heat area.
        private static bool HeatActive(Collider collider)
        {
            // A fireplace's heat area counts only while it burns; otherwise the prop rules apply.
            if (ActiveHeat(collider, out Fireplace fire)) return fire.IsBurning();
            return PropHeat(collider, out _);
        }

        /// <summary>
        /// Compares the horizontal distance from the fire to each living boss, with the guard-site
        /// distance, through BossArenaRefuses.
        /// </summary>
        private bool BossArena(Vector3 fire)
        {
            // Living bosses are collected once per scan.
            if (!bossesLoaded)
            { bossesLoaded = true; bossCount = 0;
              foreach (Character who in Character.GetAllCharacters())
                  if (who != null && who.IsBoss() && !who.IsDead()
                      && who.gameObject.activeInHierarchy && bossCount < bosses.Length)
                      bosses[bossCount++] = who.transform.position; }
            // Infinity stands for no known guard site.
            float guard = float.PositiveInfinity;
            // The recovery fire's guard site, when known, also bounds the refusal.
            if (body.RecoveryFireIfAny != null
                && body.RecoveryFireIfAny.TryGuardSite(out Vector3 site))
            {
                float sx = site.x - fire.x, sz = site.z - fire.z;
                guard = (float)Math.Sqrt(sx * sx + sz * sz);
            }
            for (int i = 0; i < bossCount; i++)
            {
                float x = bosses[i].x - fire.x, z = bosses[i].z - fire.z;
                if (RestAnchorRules.BossArenaRefuses(
                        (float)Math.Sqrt(x * x + z * z), guard)) return true;
            }
            return false;
        }

        /// <summary>
        /// False when the zone system is absent.
        /// </summary>
        private static bool Loaded(Vector3 point)
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(point);
        }

        /// <summary>
        /// The signature combines the accepted count with the reports, so an unchanged outcome is
        /// recorded at most once per 30 seconds of real time.
        /// </summary>
        private void RecordDiagnostics(int accepted)
        {
            // The same result is recorded again only after 30 seconds.
            string signature = accepted + "|" + RestCandidateReport.Signature(reports);
            float now = Time.realtimeSinceStartup;
            if (signature == recordedSignature && now - recordedAt < 30f) return;
            recordedSignature = signature; recordedAt = now;
            CompanionDiagnostics.Record(body, "rest-scan", "accepted="
                + accepted + "; " + Diagnostics
                + (accepted == 0 ? OtherHeatNote() : ""));
        }

        // Heat areas without a Fireplace seen by the last scan, to explain a
        // scan that accepted nothing.
        private string OtherHeatNote()
        {
            // Adds at most three entries across the near and far buffers.
            var note = new StringBuilder();
            int shown = 0;
            AppendOtherHeat(note, local, lastColliders, "near", ref shown);
            if (farLooked) AppendOtherHeat(note, far, farCount, "far", ref shown);
            // The "none within 80 m" note appears only when the far look ran and found nothing to
            // list.
            if (shown == 0 && farLooked)
                note.Append(" | no Heat area without a Fireplace within ")
                    .Append(80f.ToString("0", CultureInfo.InvariantCulture)).Append(" m");
            return note.ToString();
        }

        /// <summary>
        /// Lists heat areas without a Fireplace, with distance, names, type flags, radius, prop
        /// verdict and up to eight component type names.
        /// </summary>
        private void AppendOtherHeat(StringBuilder note, Collider[] buffer, int count, string zone, ref int shown)
        {
            for (int i = 0; i < count && i < buffer.Length && shown < 3; i++)
            {
                Collider collider = buffer[i];
                if (collider == null) continue;
                EffectArea area = collider.GetComponent<EffectArea>();
                if (area == null || (area.m_type & EffectArea.Type.Heat) == 0
                    || collider.GetComponentInParent<Fireplace>() != null) continue;
                var types = new StringBuilder();
                int listed = 0;
                // Walks up the parent chain; the counter caps the listed types at eight across all
                // levels.
                for (Transform t = collider.transform; t != null && listed < 8; t = t.parent)
                {
                    foreach (Component component in t.GetComponents<Component>())
                    {
                        if (component == null || component is Transform) continue;
                        if (listed++ >= 8) break;
                        types.Append(component.GetType().Name).Append(',');
                    }
                }
                float distance = Vector3.Distance(body.transform.position, collider.transform.position);
                note.Append(" | heat area without a Fireplace (").Append(zone).Append(' ')
                    .Append(distance.ToString("0", CultureInfo.InvariantCulture)).Append(" m): ")
                    .Append(collider.transform.root.name).Append('/').Append(collider.name)
                    .Append(" type=").Append((int)area.m_type)
                    .Append(" r=").Append(area.GetRadius().ToString("0.0", CultureInfo.InvariantCulture))
                    .Append(" prop=").Append(PropWhy(collider, area))
                    .Append(collider.GetComponentInParent<OfferingBowl>() != null ? " altar" : "")
                    .Append(" [").Append(types).Append(']');
                shown++;
            }
        }

        /// <summary>
        /// True for an enabled heat area under an active Fireplace; burning is not checked here.
        /// </summary>
        private static bool ActiveHeat(Collider collider, out Fireplace fire)
        {
            fire = null;
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) return false;
            EffectArea area = collider.GetComponent<EffectArea>();
            if (area == null || !area.enabled || (area.m_type & EffectArea.Type.Heat) == 0) return false;
            fire = collider.GetComponentInParent<Fireplace>();
            return fire != null && fire.gameObject.activeInHierarchy;
        }

        // Whether the expected source's heat reaches the point; otherwise a
        // short note on that source's heat areas.
        private bool HeatAt(Vector3 center, Source expected, out string note)
        {
            // A 0.1 m sphere at the test point finds the heat triggers that contain it.
            note = "";
            Collider[] hits = touches;
            int count = Physics.OverlapSphereNonAlloc(center, 0.1f, hits, heatMask, QueryTriggerInteraction.Collide);
            // A saturated query cannot prove the source is among the hits, so heat is refused.
            if (count >= hits.Length) { note = "query saturated"; return false; }
            for (int i = 0; i < count; i++)
            {
                if (expected.Fire != null)
                {
                    // Another fire's heat at the same point does not count; it must be the
                    // expected fireplace and burning.
                    if (ActiveHeat(hits[i], out Fireplace fire) && fire == expected.Fire
                        && fire.IsBurning()) return true;
                }
                else if (PropHeat(hits[i], out EffectArea prop) && prop == expected.Area)
                    return true;
            }
            // On a miss, describes up to two of the source's heat areas with the distance from the
            // test point to each collider's closest point.
            var diag = new StringBuilder("touching=" + count);
            int shown = 0;
            EffectArea[] owned = expected.Fire != null
                ? expected.Fire.GetComponentsInChildren<EffectArea>(true)
                : expected.Area != null ? new[] { expected.Area } : System.Array.Empty<EffectArea>();
            foreach (EffectArea e in owned)
                if ((e.m_type & EffectArea.Type.Heat) != 0 && shown++ < 2)
                {
                    Collider c = e.GetComponent<Collider>();
                    float d = c == null ? float.NaN : Vector3.Distance(center, c.ClosestPoint(center));
                    diag.Append(' ').Append(e.name).Append(" type=").Append((int)e.m_type)
                        .Append(" on=").Append(e.enabled && e.gameObject.activeInHierarchy ? 1 : 0)
                        .Append(" r=").Append(e.GetRadius().ToString("0.0", CultureInfo.InvariantCulture))
                        .Append(" d=").Append(float.IsNaN(d) ? "n/a" : d.ToString("0.00", CultureInfo.InvariantCulture));
                }
            note = diag.ToString();
            return false;
        }

        /// <summary>
        /// Refuses lava, liquid at or above 5 cm below the foot, harmful areas at the center and
        /// smoke above it; e.g. foot y 10 and liquid 9.96 refuses.
        /// </summary>
        private bool DrySafe(Vector3 foot, Vector3 center, out string reason, Source? own = null)
        {
            reason = "ok";
            if (ZoneSystem.instance == null || ZoneSystem.instance.IsLava(foot, false))
            {
                reason = "lava"; return false;
            }
            // A non-finite liquid level is refused as well.
            float liquid = Floating.GetLiquidLevel(
                foot, 0f, LiquidType.All);
            if (!SurvivalRules.Finite(liquid) || liquid >= foot.y - 0.05f)
            {
                reason = "liquid"; return false;
            }
            Collider[] hits = touches;
            int count = Physics.OverlapSphereNonAlloc(center, 0.1f, hits, heatMask,
                QueryTriggerInteraction.Collide);
            // A saturated query could hide a hazard, so the point is refused.
            if (count >= hits.Length) { reason = "area query saturated"; return false; }
            for (int i = 0; i < count; i++)
            {
                Collider collider = hits[i];
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                EffectArea area = collider.GetComponent<EffectArea>();
                if (area == null || !area.enabled) continue;
                bool harmHot = (area.m_type & EffectArea.Type.Fire) != 0;
                bool burning = (area.m_type & EffectArea.Type.Burning) != 0;
                if (!harmHot && !burning) continue;
                Fireplace fire = collider.GetComponentInParent<Fireplace>();
                // An area counts as own when it lies under any burning Fireplace, or, for a prop
                // source, is that prop's area or a sibling of it.
                bool isOwnFire = fire != null && fire.IsBurning()
                    || (own is Source ownFire && ownFire.Area != null && IsOwnArea(area, ownFire.Area));
                // RestHazardRules decides from the Fire and Burning flags and ownership whether
                // the area refuses the point.
                if (RestHazardRules.AreaRefuses(harmHot, burning, isOwnFire))
                { reason = "area " + area.name + " type=" + (int)area.m_type; return false; }
            }
            // Smoke is sought in a 0.5 m sphere one meter above the test point.
            if (Physics.CheckSphere(center + Vector3.up, 0.5f, smokeMask, QueryTriggerInteraction.Collide))
            { reason = "smoke"; return false; }
            return true;
        }

        // An area is the source's own when it is that area or shares its parent.
        private static bool IsOwnArea(EffectArea area, EffectArea own)
        {
            // Without a parent on the own area, only the identical area matches.
            return area == own || own.transform.parent != null
                && area.transform.IsChildOf(own.transform.parent);
        }

        // Samples ground and hazards along the straight line to the sit point.
        private bool DryRoute(Vector3 from, Vector3 to, out string reason, Source? own = null)
        {
            // Steps are ceil(distance / 3) clamped to 1..8, sampling steps + 1 points, e.g. 10 m
            // gives 4 steps and 5 samples 2.5 m apart.
            float distance = Vector3.Distance(from, to);
            int steps = Math.Min(8, Math.Max(1, Mathf.CeilToInt(distance / 3f)));
            for (int i = 0; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(from, to, (float)i / steps);
                // Each sample needs ground within 2 m below a point 0.75 m above it.
                if (!Physics.Raycast(p + Vector3.up * 0.75f, Vector3.down, out RaycastHit hit,
                        2f, obstacleMask, QueryTriggerInteraction.Ignore))
                { reason = "step" + i + " no ground"; return false; }
                p.y = hit.point.y + 0.05f;
                // Each grounded sample is checked with DrySafe, using a point 1 m higher as its
                // center.
                if (!DrySafe(p, p + Vector3.up, out string sample, own))
                { reason = "step" + i + " " + sample; return false; }
            }
            reason = "ok";
            return true;
        }

        /// <summary>
        /// A clear linecast from the companion's center to 0.5 m above the source counts as
        /// visible.
        /// </summary>
        private bool Visible(Source source)
        {
            Transform origin = source.Origin;
            if (origin == null) return false;
            if (!Physics.Linecast(body.GetCenterPoint(), origin.position + Vector3.up * 0.5f, out RaycastHit hit,
                    obstacleMask, QueryTriggerInteraction.Ignore)) return true;
            // A blocked line still counts when the blocker is part of the same fireplace, or, for
            // a prop, when it lies within 2 m of the prop's origin.
            if (source.Fire != null)
            {
                return hit.collider != null && hit.collider.GetComponentInParent<Fireplace>() == source.Fire;
            }
            return hit.collider != null && Vector3.Distance(hit.point, origin.position) <= 2f;
        }

        /// <summary>
        /// A source is either a fireplace or a prop heat area; IsProp is true whenever Fire is
        /// null, and Is compares by whichever of the two is set.
        /// </summary>
        private readonly struct Source
        {
            internal readonly Fireplace Fire;
            internal readonly EffectArea Area;
            internal Source(Fireplace fire, EffectArea area) { Fire = fire; Area = area; }
            internal bool IsProp { get { return Fire == null; } }
            internal Transform Origin { get { return Fire != null ? Fire.transform : Area != null ? Area.transform : null; } }
            internal bool Is(Fireplace fire, EffectArea area)
            {
                return Fire != null ? Fire == fire : Area != null && Area == area;
            }
        }
    }
}
