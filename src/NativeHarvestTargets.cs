/*
 * Decides which world trees, logs, rocks, mineral deposits and hanging sacks a companion may
 * harvest for a requested output, and rechecks a chosen target while it is worked, reading game
 * state without changing it. FindWithState sweeps a sphere of colliders and maps each one to its
 * native component through Source. It reads each source once with ReadCore, which checks network
 * identity, agreement with the prefab template, drop tables, tier, ownership and location, then
 * judges the struck sub-area with AreaStatus and keeps the lowest-ranked surface point. Valid,
 * AllowsSwing, OrderLyingSource, FocusWeaker and ObstacleStillValid repeat parts of these checks
 * on a target already held. The collider buffer, denial counts, pending set and pile lists are
 * static, so each call overwrites what the previous call left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Altarex.Valheim.LivingCompanion
{
    // The complete set of what natural harvesting may touch: world trees, logs, world rocks
    // and mineral deposits. Nothing else - no buildings, no placed plants, no player-built
    // pieces.
    //
    // Reads only - nothing is sent, nothing is written into the world.
    internal static class NativeHarvestTargets
    {
        /// <summary>
        /// Exposed buffer size; the overlap buffer below holds the same count, and a scan that
        /// fills every slot is flagged incomplete.
        /// </summary>
        internal const int ColliderBudget = 2048;
        /// <summary>
        /// A rock that reports more hit areas than this is treated as NotAnArea by AreaStatus and
        /// as unreadable by Areas, which bounds the per-collider loops over areas.
        /// </summary>
        private const int NativeAreaBudget = 4096;
        /// <summary>
        /// Shared target of OverlapSphereNonAlloc. FindWithState clears it after every scan, on the
        /// exception path as well, so no collider references are kept between scans.
        /// </summary>
        private static readonly Collider[] colliders = new Collider[2048];
        // Reflection is opt-in for declared native subareas only. A missing or changed field
        // disables that rock (it simply becomes unavailable) - the rule is never relaxed.
        private static readonly FieldInfo RockAreas = typeof(MineRock).GetField("m_hitAreas", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Only whether this field holds a value is ever tested; it is the second half of the
        /// lifecycle readiness test in AreaStatus and Areas.
        /// </summary>
        private static readonly FieldInfo RockView = typeof(MineRock).GetField("m_nview", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Read into a non-generic IList in AreaStatus and Areas, because the element type is the
        /// nonpublic nested HitArea.
        /// </summary>
        private static readonly FieldInfo Rock5Areas = typeof(MineRock5).GetField("m_hitAreas", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// When the nested type is not found, the null-conditional reads below leave both field
        /// handles null, and every MineRock5 area then reads as NotAnArea or unreadable.
        /// </summary>
        private static readonly Type Rock5Area = typeof(MineRock5).GetNestedType("HitArea", BindingFlags.NonPublic);
        private static readonly FieldInfo Rock5Collider = Rock5Area?.GetField("m_collider", BindingFlags.Instance | BindingFlags.Public);
        private static readonly FieldInfo Rock5Health = Rock5Area?.GetField("m_health", BindingFlags.Instance | BindingFlags.Public);
        // A rock hit area's records start empty and are created only by native code. A loaded
        // rock whose areas are not there yet is Uninitialized: retried briefly, forgettable,
        // and never Depleted.
        private static readonly OreInitializationTracker InitTracker = new OreInitializationTracker();
        /// <summary>
        /// Instance ids of sources whose struck area was Uninitialized in the current scan. A
        /// HashSet keeps one entry per rock even when several of its colliders were pending. It is
        /// cleared at scan start and handed to the tracker afterwards.
        /// </summary>
        private static readonly HashSet<int> PendingSeen = new HashSet<int>();
        /// <summary>
        /// True only when the tracker asked for another cycle for at least one pending rock in the
        /// last scan; reset at the start of every FindWithState call.
        /// </summary>
        internal static bool LastScanRetry;
        /// <summary>
        /// Diagnostic counters from the last scan. It stays "scan not started" when the scope
        /// checks reject the call or an exception interrupts the scan, because it is only rebuilt
        /// after the collider loop.
        /// </summary>
        internal static string LastScanSummary = "";
        /// <summary>
        /// Refusal counts per denial reason in the last scan. Each source is read once per scan, so
        /// each refused source adds exactly one count, however many colliders it has.
        /// </summary>
        private static readonly Dictionary<OreReadDenial, int> DenialCounts = new Dictionary<OreReadDenial, int>();
        /// <summary>
        /// Parallel to pileFractions: entry i of one list belongs to entry i of the other. Every
        /// Areas call clears and refills both, so callers read them immediately after the call that
        /// filled them.
        /// </summary>
        private static readonly List<Collider> pileStones = new List<Collider>(64);
        private static readonly List<float> pileFractions = new List<float>(64);
        /// <summary>
        /// Names the branch SurfacePoint took last: "closest", "raycast#k/n", "bounds-axis" or
        /// "bounds".
        /// </summary>
        internal static string LastSurfaceMethod = "";

        /// <summary>
        /// Formats the refusal counts as "Reason:count" pairs joined by commas and sorted
        /// ordinally, so the text does not depend on dictionary order; counts {NameMismatch:2,
        /// Inactive:1} give "Inactive:1,NameMismatch:2".
        /// </summary>
        private static string DenialSummary()
        {
            // An empty dictionary means no source was refused in the last scan.
            if (DenialCounts.Count == 0) return "none";
            var parts = new List<string>(DenialCounts.Count);
            foreach (KeyValuePair<OreReadDenial, int> line in DenialCounts) parts.Add(line.Key + ":" + line.Value);
            parts.Sort(StringComparer.Ordinal);
            return string.Join(",", parts);
        }

        /// <summary>
        /// Times the scan under the ForageScan probe and drops the retry flag; a caller that must
        /// wait for pending rocks uses FindWithState or reads LastScanRetry.
        /// </summary>
        internal static bool Find(CompanionHumanoid body, string prefab, Vector3 anchor, float radius,
            out NativeHarvestTarget target, out string reason)
        {
            var stopwatch = PerfProbe.Begin(PerfCategory.ForageScan);
            bool incomplete;
            bool found = FindWithState(body, prefab, anchor, radius, out target, out reason, out incomplete);
            PerfProbe.End(PerfCategory.ForageScan, stopwatch, 0);
            return found;
        }

        /// <summary>
        /// Returns the best target for the output around the anchor, or false with a reason. When
        /// nothing is found, the reason follows a fixed precedence: a retryable pending rock, then
        /// an expired pending rock, then an overfull buffer, then the deepest read refusal, then
        /// depleted areas, out-of-radius points, other closed areas, and finally an empty area.
        /// </summary>
        internal static bool FindWithState(CompanionHumanoid body, string prefab, Vector3 anchor, float radius,
            out NativeHarvestTarget target, out string reason, out bool retryNextCycle)
        {
            target = null;
            retryNextCycle = false;
            // The default reason survives only when Scope, the body or the world singletons reject
            // the call before the sweep.
            reason = PluginText.T("harvest.the_local_harvest_scene_is_not_ready_yet");
            LastScanSummary = "scan not started";
            LastScanRetry = false;
            float searchRadius;
            if (!Scope(prefab, anchor, radius, out searchRadius) || !body || !ZNetScene.instance ||
                !ZoneSystem.instance) return false;
            try
            {
                // Probe origin 0.8 above the body's position. Ranking distance and ray probes
                // measure from here; Valid and OrderLyingSource use the same offset.
                var eye = body.transform.position + Vector3.up * 0.8f;
                // Triggers are excluded by the query itself, and Active below rejects them again
                // along with disabled or inactive colliders.
                var count = Physics.OverlapSphereNonAlloc(anchor, searchRadius, colliders,
                    LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid"),
                    QueryTriggerInteraction.Ignore);
                // A full buffer means more colliders may overlap than were returned. The flag
                // travels into the chosen target and changes the reason when nothing is found.
                var incomplete = count >= colliders.Length;
                var best = float.PositiveInfinity;
                string reject = "";
                // Rank of the deepest refusal seen so far. Because the test is >=, a later refusal
                // of equal depth replaces an earlier one, and refusals of rank 0 never become the
                // reported reason.
                int deepestPartial = 0;
                // Source and local ore verdict are independent of the swing's current point.
                // Cache each once; area/distance/current health are re-read for every collider.
                var verdicts = new Dictionary<int, NativeHarvestTarget>();
                // Gone fraction per pile, computed once per source because it does not depend on
                // the struck stone.
                var areaFractions = new Dictionary<int, float>();
                PendingSeen.Clear();
                DenialCounts.Clear();
                string pendingNative = ""; string exhaustedNative = ""; string outsideNative = "";
                string otherAreaNative = "";
                int candidates = 0; int readable = 0; int pending = 0; int closedAreas = 0;
                int depletedAreas = 0; int otherAreas = 0; int outsideCandidates = 0;
                // The Math.Min bound keeps the index within the buffer even if the returned count
                // were larger.
                for (var i = 0; i < Math.Min(count, colliders.Length); i++)
                {
                    var collider = colliders[i];
                    if (!Active(collider)) continue;
                    var source = Source(collider);
                    if (!source) continue;
                    // Counts colliders, not sources: a rock with six colliders adds six here but
                    // at most one to readable.
                    candidates++;
                    var id = source.GetInstanceID();
                    NativeHarvestTarget verdict;
                    if (!verdicts.TryGetValue(id, out verdict))
                    {
                        verdict = null;
                        NativeHarvestTarget candidate; string why; OreReadDenial denial; int readRank;
                        if (ReadCore(body, source, prefab, out candidate, out why, out denial, out readRank))
                        {
                            verdict = candidate;
                            readable++;
                        }
                        else
                        {
                            int seen;
                            DenialCounts.TryGetValue(denial, out seen);
                            DenialCounts[denial] = seen + 1;
                            // The deepest refusal is the one reported.
                            if (readRank > 0 && readRank >= deepestPartial)
                            {
                                reject = why;
                                deepestPartial = readRank;
                            }
                        }
                        // Stored even when null, which marks the source as refused for the rest of
                        // the scan.
                        verdicts.Add(id, verdict);
                    }
                    if (verdict == null) continue;

                    // Judged per collider, because each stone of a rock carries its own health
                    // record.
                    var status = AreaStatus(verdict.Source, collider);
                    if (status == OreAreaState.Uninitialized)
                    {
                        // pending counts colliders, while PendingSeen holds one id per rock.
                        pending++;
                        PendingSeen.Add(id);
                        pendingNative = verdict.NativeIdentity; continue;
                    }
                    // Any state that is neither Healthy nor Uninitialized closes the area;
                    // Depleted is counted apart from the rest so the reason can say the source is
                    // exhausted.
                    if (status != OreAreaState.Healthy) { closedAreas++;
                        if (status == OreAreaState.Depleted) { depletedAreas++; exhaustedNative = verdict.NativeIdentity; }
                        else { otherAreas++; otherAreaNative = verdict.NativeIdentity; } continue; }

                    // With nearest false, the ray fan stops at its first hit, which is enough for
                    // ranking.
                    var point = SurfacePoint(collider, eye, false);
                    // Horizontal distance only: a point 30 above the anchor but 5 across is inside
                    // a 12 radius.
                    if (!Finite(point) || FlatDistance(anchor, point) > searchRadius)
                    {
                        outsideCandidates++;
                        outsideNative = verdict.NativeIdentity;
                        continue;
                    }
                    // Live HP per stone, computed only for rock sources (the only families
                    // that expose stone-indexed areas).
                    var pileRock = verdict.SourceKind == NativeHarvestSourceKind.MineRock ||
                        verdict.SourceKind == NativeHarvestSourceKind.MineRock5;
                    // Non-rock sources rank as if their stone were whole.
                    float pileFraction = 1f;
                    if (pileRock) pileFraction = AreaFraction(verdict.Source, collider);
                    // Base rank from the yield priority runtime, fed the squared distance from the
                    // probe origin.
                    var rank = YieldPriorityRuntime.RankKey(body, verdict, prefab, point, (point - eye).sqrMagnitude);
                    // Adjusts the rank by how much of this stone is left.
                    if (pileRock) rank = HarvestAreaFocusRules.Rank(rank, pileFraction);
                    // A pile is also ranked by how much of it is already gone.
                    if (pileRock)
                    {
                        float gone;
                        // The gone fraction is read once per pile and reused for its other stones.
                        if (!areaFractions.TryGetValue(id, out gone))
                        {
                            gone = PileGoneFraction(verdict.Source);
                            areaFractions.Add(id, gone);
                        }
                        rank = DepositResumeRules.Rank(rank, gone);
                    }
                    // Strict comparison: on a tie the earlier collider keeps its place.
                    if (rank >= best) continue;
                    best = rank;
                    // Copy builds a fresh target, so the cached verdict shared by this source's
                    // other colliders never gets a collider or point written into it.
                    target = Copy(verdict, collider, point, incomplete);
                }
                // Cleared before the tracker work and the early returns below, so the buffer never
                // keeps colliders past the scan.
                Array.Clear(colliders, 0, colliders.Length);
                var sawRetry = false;
                var sawExpired = false;
                // Unscaled time keeps the retry window independent of Time.timeScale.
                var scanTime = Time.unscaledTime;
                // Every decision other than RetryNextCycle counts as expired, so one scan can see
                // both kinds at once; retry then wins below.
                foreach (int pendingId in PendingSeen)
                {
                    // A pending rock may be retried while it waits for its native initialization.
                    var decision = InitTracker.Observe(pendingId, scanTime);
                    if (decision == OreInitDecision.RetryNextCycle) sawRetry = true;
                    else sawExpired = true;
                }
                // Handed the ids seen in this scan, so the tracker can drop rocks that were not
                // pending this time.
                InitTracker.Retain(PendingSeen);
                LastScanRetry = sawRetry;
                LastScanSummary = "colliders=" + count + " withNativeSource=" + candidates +
                    " readable=" + readable + " areaUninitialized=" + pending +
                    " areaClosed=" + closedAreas + " outsideRadius=" + outsideCandidates +
                    " incomplete=" + incomplete + " readDenied[" + DenialSummary() + "]";
                // A found target wins over any pending or expired rock. The strike is noted only
                // on success.
                if (target != null)
                {
                    YieldPriorityRuntime.NoteStrike(body, target, prefab);
                    reason = PluginText.F("harvest.native_target_found", target.NativeIdentity,
                        incomplete ? PluginText.T("harvest.the_local_search_is_incomplete_the_buffer_of") : "");
                    return true;
                }
                if (sawRetry)
                {
                    retryNextCycle = true;
                    // Names the last pending rock met in the loop; with several pending rocks only
                    // one is named.
                    reason = OreSourceRules.PendingMessage(pendingNative);
                    return false;
                }
                if (sawExpired)
                {
                    reason = OreSourceRules.ExpiredMessage(pendingNative);
                    return false;
                }
                // Once the pending cases are settled, an overfull buffer is reported before any
                // refusal, since missing colliders could have held a valid target.
                reason = incomplete
                    ? PluginText.T("harvest.the_local_search_is_incomplete_the_buffer_of_2")
                    : (reject.Length > 0 ? reject : depletedAreas > 0
                        ? OreSourceRules.ExhaustedMessage(exhaustedNative)
                        : outsideCandidates > 0
                        ? OreSourceRules.OutsideRadiusMessage(outsideNative)
                        : otherAreas > 0 ? OreSourceRules.NotAnAreaMessage(otherAreaNative)
                        : PluginText.T("harvest.nothing_in_loaded_area"));
                return false;
            }
            catch (Exception e) { Array.Clear(colliders, 0, colliders.Length); reason = PluginText.F("harvest.the_local_harvest_search_was_stopped", e.GetType().Name); return false; }
        }

        /// <summary>
        /// Rechecks a held target before a swing. The collider must still map to the same source, a
        /// full read must pass again, every identity field must match, and the struck area must be
        /// healthy with its surface point inside the radius. On success only HitPoint is rewritten,
        /// in place.
        /// </summary>
        internal static bool Valid(NativeHarvestTarget target, string prefab, Vector3 anchor, float radius, out string reason)
        {
            reason = PluginText.T("harvest.the_harvest_target_changed_or_left_the_set");
            float searchRadius;
            if (target == null || !Scope(prefab, anchor, radius, out searchRadius) || !Active(target.HitCollider) ||
                !target.Observer) return false;
            try
            {
                NativeHarvestTarget current;
                // The read uses the stored Observer, so the ownership check runs against the same
                // body that chose the target.
                if (Source(target.HitCollider) != target.Source || !Read(target.Observer, target.Source, prefab, out current, out reason)) return false;
                reason = PluginText.T("harvest.the_native_target_or_its_parameters_changed");
                // Any change in ZDO id, prefab hash, tier, skill, kind or native name, a different
                // requested output, or an area that is no longer healthy drops the target.
                if (current.SourceId != target.SourceId || current.PrefabHash != target.PrefabHash ||
                    current.ToolTier != target.ToolTier || current.RequiredSkill != target.RequiredSkill ||
                    current.SourceKind != target.SourceKind ||
                    current.NativeIdentity != target.NativeIdentity ||
                    target.RequestedPrefab != prefab || !HealthyArea(target.Source, target.HitCollider)) return false;
                // nearest true tests every probe ray and keeps the closest hit, for a steadier
                // point on a target already held.
                var point = SurfacePoint(target.HitCollider, target.Observer.transform.position + Vector3.up * 0.8f, true);
                if (!Finite(point) || FlatDistance(anchor, point) > searchRadius) return false;
                // The refreshed point is written into the caller's target object.
                target.HitPoint = point;
                reason = PluginText.T("harvest.the_current_native_target_is_confirmed");
                return true;
            }
            catch (Exception e) { reason = PluginText.F("harvest.the_native_target_check_was_stopped", e.GetType().Name); return false; }
        }

        /// <summary>
        /// Membership test for the harvestable set; it checks the component type and drop or spawn
        /// fields only, not the yield for any output.
        /// </summary>
        internal static bool IsNativeSource(Component source)
        {
            if (!source) return false;
            // These four component types count without further checks.
            if (source is TreeBase || source is TreeLog || source is MineRock || source is MineRock5) return true;
            // A destructible tree counts when it carries a drop table; any other Destructible
            // when it drops or spawns something on destruction.
            if (source is Destructible tree && tree.m_destructibleType == DestructibleType.Tree &&
                tree.GetComponent<DropOnDestroyed>()) return true;
            if (source is Destructible destructible && destructible.m_destructibleType != DestructibleType.Tree &&
                (source.GetComponent<DropOnDestroyed>() || destructible.m_spawnWhenDestroyed)) return true;
            return false;
        }

        /// <summary>
        /// Gate for a swing landing on one collider: the collider must be active, belong to the
        /// target's source, sit under no Piece or Plant, and hit a healthy area. Any exception
        /// refuses the swing.
        /// </summary>
        internal static bool AllowsSwing(NativeHarvestTarget target, Collider collider)
        {
            if (target == null || !Active(collider) || Source(collider) != target.Source ||
                collider.GetComponentInParent<Piece>() || collider.GetComponentInParent<Plant>()) return false;
            try { return HealthyArea(target.Source, collider); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// A TreeLog or a tree-type Destructible counts as lying; a standing TreeBase does not.
        /// </summary>
        internal static bool LyingKind(Component source)
        {
            if (!source) return false;
            if (source is TreeLog) return true;
            var destructible = source as Destructible;
            return destructible != null && destructible.m_destructibleType == DestructibleType.Tree;
        }

        /// <summary>
        /// Decides whether a different lying trunk behind this collider may replace the current
        /// target. It must be a lying kind that may yield the current output, not built by a
        /// player, pass a full read, need the same skill, and have a healthy area whose point lies
        /// inside the radius.
        /// </summary>
        internal static bool OrderLyingSource(CompanionHumanoid body, Collider collider, NativeHarvestTarget current,
            Vector3 anchor, float radius)
        {
            float searchRadius;
            if (!body || current == null || !current.Source || !Active(collider) ||
                !Scope(current.RequestedPrefab, anchor, radius, out searchRadius)) return false;
            try
            {
                var source = Source(collider);
                if (!LyingKind(source)) return false;
                var lying = source;
                // MayYield is the cheap live-only test, run before the full read.
                if (lying == current.Source || !MayYield(lying, current.RequestedPrefab)) return false;
                // A WearNTear on the trunk itself is refused as well as any Piece or Plant above
                // the collider.
                if (collider.GetComponentInParent<Piece>() || collider.GetComponentInParent<Plant>() ||
                    lying.GetComponent<WearNTear>()) return false;
                NativeHarvestTarget verdict;
                string why;
                // The same agreement Read() demands, so a trunk that needs another skill is
                // never swapped in for the tree it is already working.
                if (!Read(body, lying, current.RequestedPrefab, out verdict, out why)) return false;
                if (verdict.RequiredSkill != current.RequiredSkill) return false;
                if (!HealthyArea(lying, collider)) return false;
                // nearest false: the first ray hit is enough for the radius test.
                var point = SurfacePoint(collider, body.transform.position + Vector3.up * 0.8f, false);
                return Finite(point) && FlatDistance(anchor, point) <= searchRadius;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Resolves a collider to its native component on the hit object found by
        /// Projectile.FindHitObject, taking the first present in the order TreeBase, TreeLog,
        /// MineRock, MineRock5, Destructible; an object carrying both MineRock5 and Destructible
        /// resolves to MineRock5. Anything that fails IsNativeSource yields null.
        /// </summary>
        private static Component Source(Collider collider)
        {
            var hit = Projectile.FindHitObject(collider);
            if (!hit) return null;
            var tree = hit.GetComponent<TreeBase>() as Component;
            var log = tree ?? hit.GetComponent<TreeLog>();
            var rock = log ?? hit.GetComponent<MineRock>();
            var rock5 = rock ?? hit.GetComponent<MineRock5>();
            var fallback = rock5 ?? hit.GetComponent<Destructible>();
            return fallback != null && IsNativeSource(fallback) ? fallback : null;
        }

        /// <summary>
        /// ReadCore without the denial kind and depth, for callers that only need the verdict and
        /// its text.
        /// </summary>
        private static bool Read(CompanionHumanoid body, Component source, string output, out NativeHarvestTarget target, out string reason)
        {
            OreReadDenial denial; int rank;
            return ReadCore(body, source, output, out target, out reason, out denial, out rank);
        }

        // Every refusal says why AND how deep the reader got, because the verdict that survives
        // the scan is the deepest one (see DenialRank).
        private static bool Fail(OreReadDenial why, string detail, bool producerType,
            out string reason, out OreReadDenial denial, out int rank)
        {
            // Always returns false, so every check in ReadCore can end with return Fail(...).
            denial = why;
            reason = OreSourceRules.DenialMessage(why, detail);
            rank = OreSourceRules.DenialRank(why, producerType);
            return false;
        }

        /// <summary>
        /// Runs the checks in a fixed order: membership, output family, activity, world readiness,
        /// network identity, registration, template name, zone, yield against the template, tier,
        /// player-built, protected location, ground, ownership, remaining health. The first failure
        /// ends the read. On success the target carries identity, tier, skill and kind, but no
        /// collider or point.
        /// </summary>
        private static bool ReadCore(CompanionHumanoid body, Component source, string output,
            out NativeHarvestTarget target, out string reason, out OreReadDenial denial, out int rank)
        {
            target = null;
            reason = "";
            denial = OreReadDenial.None;
            rank = 0;
            if (!IsNativeSource(source))
                return Fail(OreReadDenial.NotNativeSource, "", false, out reason, out denial, out rank);
            // A hanging sack is a non-tree Destructible whose drop table yields this output.
            // Test this before the deposit split below.
            var sack = source as Destructible != null && ((Destructible)source).m_destructibleType != DestructibleType.Tree &&
                SackMayYield((Destructible)source, output);
            // plant marks a non-tree Destructible that is not a sack for this output, that is, the
            // deposit path.
            var plant = !sack && source as Destructible != null && ((Destructible)source).m_destructibleType != DestructibleType.Tree;
            // tree is also true for a sack, since a sack is a Destructible that is not plant; it
            // feeds only producerType.
            var tree = source is TreeBase || source is TreeLog || (source is Destructible && !plant);
            var rock = source is MineRock || source is MineRock5 || plant;
            var nonLegacyOutput = !TargetGatherFilter.IsLegacy(output);
            // For a non-legacy output any tree or rock family counts as a producer; legacy outputs
            // ask the output rule. producerType only shapes the refusal depth.
            var producerType = nonLegacyOutput
                ? tree || rock
                : OreSourceRules.IsOutputProducerType(output, tree, rock);
            // A deposit that cannot yield the output is refused before any identity check, so its
            // refusal ranks shallow.
            if (plant && !DepositMayYield((Destructible)source, output))
                return Fail(OreReadDenial.NotThisOutput, "", producerType, out reason, out denial, out rank);
            var name = source.gameObject.name + "/" + source.GetType().Name;
            if (!source.gameObject.activeInHierarchy)
                return Fail(OreReadDenial.Inactive, name, producerType, out reason, out denial, out rank);
            if (!ZNetScene.instance || !ZoneSystem.instance)
                return Fail(OreReadDenial.WorldNotReady, name, producerType, out reason, out denial, out rank);
            // The view must be valid and its ZDO must have a real uid.
            var nview = source.GetComponent<ZNetView>();
            if (!nview || !nview.IsValid() || nview.GetZDO().m_uid == ZDOID.None)
                return Fail(OreReadDenial.NoNetworkView, name, producerType, out reason, out denial, out rank);
            var zdo = nview.GetZDO();
            // The scene must map this ZDO back to this very view; otherwise the component is not
            // the registered instance for its ZDO.
            if (ZNetScene.instance.FindInstance(zdo) != nview)
                return Fail(OreReadDenial.NotRegisteredInstance, name, producerType, out reason, out denial, out rank);
            // The registered prefab for the ZDO's hash is the template that the live component is
            // compared with below.
            var sourcePrefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (!sourcePrefab) return Fail(OreReadDenial.UnregisteredPrefab, name + " hash=" + zdo.GetPrefab(), producerType, out reason, out denial, out rank);
            var nativeName = source.gameObject.name;
            // The MineRock5 flag is passed to the name rule along with both names.
            if (!OreSourceRules.InstanceNameMatches(nativeName, sourcePrefab.name, source is MineRock5))
                return Fail(OreReadDenial.NameMismatch, nativeName + " != " + sourcePrefab.name, producerType, out reason, out denial, out rank);
            // Refused when the zone containing the source is not loaded.
            if (!ZoneSystem.instance.IsZoneLoaded(source.transform.position))
                return Fail(OreReadDenial.ZoneNotLoaded, sourcePrefab.name, producerType, out reason, out denial, out rank);
            int tier; NativeHarvestSourceKind kind; bool yields; MineRock mineRock = source as MineRock; Vector3 position;
            // Trees and logs accept Wood or any non-legacy output. Live and template must share
            // the tier, and each must yield the output from its own table or through its log
            // chain, which LogYield follows from depth 0.
            if (source is TreeBase)
            {
                var liveTree = (TreeBase)source; var templateTree = sourcePrefab.GetComponent<TreeBase>();
                tier = liveTree.m_minToolTier; kind = NativeHarvestSourceKind.Tree;
                // Wood, or any non-legacy output such as FineWood. Both live and template must yield
                // it, each either from its own table or through its log chain.
                yields = (output == "Wood" || nonLegacyOutput) && templateTree && templateTree.m_minToolTier == tier &&
                    (Table(liveTree.m_dropWhenDestroyed, output) || LogYield(liveTree.m_logPrefab, output, 0)) &&
                    (Table(templateTree.m_dropWhenDestroyed, output) || LogYield(templateTree.m_logPrefab, output, 0));
            } else if (source is TreeLog)
            {
                var liveLog = (TreeLog)source; var templateLog = sourcePrefab.GetComponent<TreeLog>();
                tier = liveLog.m_minToolTier; kind = NativeHarvestSourceKind.Log;
                yields = (output == "Wood" || nonLegacyOutput) && templateLog && templateLog.m_minToolTier == tier &&
                    (Table(liveLog.m_dropWhenDestroyed, output) || LogYield(liveLog.m_subLogPrefab, output, 0)) &&
                    (Table(templateLog.m_dropWhenDestroyed, output) || LogYield(templateLog.m_subLogPrefab, output, 0));
            } else if (mineRock)
            {
                // Rocks never yield Wood; tier and drop tables must agree between live and
                // template.
                var template = sourcePrefab.GetComponent<MineRock>(); tier = mineRock.m_minToolTier; kind = NativeHarvestSourceKind.MineRock;
                yields = output != "Wood" && template && template.m_minToolTier == tier &&
                    Table(mineRock.m_dropItems, output) && Table(template.m_dropItems, output);
            } else if (source is MineRock5)
            {
                var liveRock = (MineRock5)source; var template = sourcePrefab.GetComponent<MineRock5>();
                tier = liveRock.m_minToolTier; kind = NativeHarvestSourceKind.MineRock5;
                yields = output != "Wood" && template && template.m_minToolTier == tier &&
                    Table(liveRock.m_dropItems, output) && Table(template.m_dropItems, output);
            } else if (plant)
            {
                // Kind and tier come from ClassifyDeposit and may become DepositShell with a
                // chained tier; a missing template leaves the deposit refused.
                var deposit = (Destructible)source; var template = sourcePrefab.GetComponent<Destructible>();
                tier = deposit.m_minToolTier; kind = NativeHarvestSourceKind.Deposit; yields = false;
                if (template) yields = ClassifyDeposit(deposit, template, output, out kind, out tier);
            } else if (sack)
            {
                // A sack keeps its live tier and is accepted only when the template agrees through
                // ClassifySack.
                var liveSack = (Destructible)source; var templateSack = sourcePrefab.GetComponent<Destructible>();
                tier = liveSack.m_minToolTier; kind = NativeHarvestSourceKind.Sack;
                yields = templateSack && ClassifySack(liveSack, templateSack, output);
            } else
            {
                // What remains is a tree-type Destructible; a source that is not a Destructible at
                // all is refused as an unsupported kind.
                var liveRock = source as Destructible;
                if (liveRock == null)
                    return Fail(OreReadDenial.UnsupportedKind, name,
                        producerType, out reason, out denial, out rank);
                var template = sourcePrefab.GetComponent<Destructible>();
                var liveDrop = source.GetComponent<DropOnDestroyed>();
                var templateDrop = sourcePrefab.GetComponent<DropOnDestroyed>();
                tier = liveRock.m_minToolTier; kind = NativeHarvestSourceKind.TreeDestructible;
                // A destructible tree yields only through DropOnDestroyed tables on both live and
                // template, and the template must also be tree-type with the same tier.
                yields = (output == "Wood" || nonLegacyOutput) &&
                    template &&
                    template.m_destructibleType == DestructibleType.Tree &&
                    template.m_minToolTier == tier && liveDrop && templateDrop &&
                    Table(liveDrop.m_dropWhenDestroyed, output) && Table(templateDrop.m_dropWhenDestroyed, output);
            }
            // The detail shows the prefab and output, for example "name -> Wood".
            if (!yields) return Fail(OreReadDenial.NotThisOutput, sourcePrefab.name + " -> " + output, producerType, out reason, out denial, out rank);
            // A negative tier is refused, including a chained deposit tier that came out negative.
            if (tier < 0) return Fail(OreReadDenial.InvalidTier, sourcePrefab.name + " tier=" + tier, producerType, out reason, out denial, out rank);
            // Anything under a Piece or Plant, carrying WearNTear, or with a nonzero creator in
            // its ZDO counts as player-built.
            if (source.GetComponentInParent<Piece>() || source.GetComponentInParent<Plant>() ||
                source.GetComponent<WearNTear>() || zdo.GetLong(ZDOVars.s_creator, 0L) != 0L)
                return Fail(OreReadDenial.PlayerBuilt, sourcePrefab.name, producerType, out reason, out denial, out rank);
            position = source.transform.position;
            // Scrap iron is mined inside interiors: only that output, and only at a rock,
            // crosses the no-build location rule.
            var interiorMetal = output == "IronScrap" && Character.InInterior(position) &&
                (kind == NativeHarvestSourceKind.MineRock || kind == NativeHarvestSourceKind.MineRock5);
            if (Location.IsInsideNoBuildLocation(position) && !interiorMetal)
                return Fail(OreReadDenial.ProtectedLocation, sourcePrefab.name, producerType, out reason, out denial, out rank);
            // Leave a cultivated tile to the owner.
            if (!Character.InInterior(position))
            {
                var heightmap = Heightmap.FindHeightmap(position);
                if (!heightmap || heightmap.IsCultivated(position))
                    return Fail(OreReadDenial.NotOrdinaryGround, sourcePrefab.name,
                        producerType, out reason, out denial, out rank);
            }
            // The local player must be the companion's commander and must have access to any
            // private area at the position.
            if (!Player.m_localPlayer || Player.m_localPlayer.GetPlayerID() != body.Commander ||
                !PrivateArea.CheckAccess(position, 0f, false, true))
                return Fail(OreReadDenial.NoOwnerPermission, sourcePrefab.name,
                    producerType, out reason, out denial, out rank);
            // Component health is used only as the default when the ZDO holds no health value;
            // types without a health field default to 1.
            float health = source is TreeBase ? ((TreeBase)source).m_health : source is TreeLog ? ((TreeLog)source).m_health : source is Destructible ? ((Destructible)source).m_health : 1f;
            // Rocks are left out here because their health lives per area and is judged by
            // AreaStatus; any other kind whose ZDO health is 0 or less is refused as destroyed.
            if ((kind == NativeHarvestSourceKind.Tree || kind == NativeHarvestSourceKind.Log || kind == NativeHarvestSourceKind.TreeDestructible || kind == NativeHarvestSourceKind.Deposit || kind == NativeHarvestSourceKind.DepositShell || kind == NativeHarvestSourceKind.Sack) && zdo.GetFloat(ZDOVars.s_health, health) <= 0f)
                return Fail(OreReadDenial.SourceDestroyed, sourcePrefab.name,
                    producerType, out reason, out denial, out rank);
            // The target has no collider or point yet; Copy adds them per collider.
            target = new NativeHarvestTarget { Source = source, Observer = body, RequestedPrefab = output,
                NativeIdentity = sourcePrefab.name, SourceId = zdo.m_uid, PrefabHash = zdo.GetPrefab(),
                ToolTier = tier, RequiredSkill = SkillOf(kind), SourceKind = kind };
            return true;
        }

        /// <summary>
        /// Maps a source kind to the skill its swings train; the required skill in a target comes
        /// only from here.
        /// </summary>
        internal static Skills.SkillType SkillOf(NativeHarvestSourceKind kind)
        {
            // Rocks and mineral deposits are mined with pickaxes; everything else is chopped.
            return kind == NativeHarvestSourceKind.MineRock || kind == NativeHarvestSourceKind.MineRock5 ||
                kind == NativeHarvestSourceKind.Deposit || kind == NativeHarvestSourceKind.DepositShell
                ? Skills.SkillType.Pickaxes : Skills.SkillType.Axes;
        }

        /// <summary>
        /// True when blunt, slash or pierce hurts according to the tool gate, that is, ordinary
        /// weapon damage affects the object.
        /// </summary>
        internal static bool WeaponDamageHurts(HitData.DamageModifiers modifiers)
        {
            return NativeToolGate.Hurts(NativeResourceLive.ModOf(modifiers.m_blunt)) ||
                NativeToolGate.Hurts(NativeResourceLive.ModOf(modifiers.m_slash)) ||
                NativeToolGate.Hurts(NativeResourceLive.ModOf(modifiers.m_pierce));
        }

        /// <summary>
        /// The deposit rule sees the pickaxe and chop modifiers together with whether weapon damage
        /// hurts.
        /// </summary>
        private static bool Mineral(Destructible deposit)
        {
            return NativeDepositRules.IsMineralDeposit(NativeResourceLive.ModOf(deposit.m_damages.m_pickaxe),
                NativeResourceLive.ModOf(deposit.m_damages.m_chop), WeaponDamageHurts(deposit.m_damages));
        }

        /// <summary>
        /// A live-only yield test with no template, identity, tier or permission checks, used as a
        /// quick filter before a full read.
        /// </summary>
        internal static bool MayYield(Component source, string output)
        {
            var nonLegacyOutput = !TargetGatherFilter.IsLegacy(output);
            if (source is TreeBase)
            {
                var tree = (TreeBase)source;
                return (output == "Wood" || nonLegacyOutput) && (Table(tree.m_dropWhenDestroyed, output) || LogYield(tree.m_logPrefab, output, 0));
            }
            if (source is TreeLog)
            {
                var tree = (TreeLog)source;
                return (output == "Wood" || nonLegacyOutput) && (Table(tree.m_dropWhenDestroyed, output) || LogYield(tree.m_subLogPrefab, output, 0));
            }
            if (source is MineRock)
            {
                var rock = (MineRock)source;
                return output != "Wood" && Table(rock.m_dropItems, output);
            }
            if (source is MineRock5)
            {
                var rock = (MineRock5)source;
                return output != "Wood" && Table(rock.m_dropItems, output);
            }
            var destructible = source as Destructible;
            if (destructible == null)
            {
                return false;
            }
            // A non-tree Destructible is either a mineral deposit or a hanging sack.
            if (destructible.m_destructibleType != DestructibleType.Tree) return DepositMayYield(destructible, output) || SackMayYield(destructible, output);
            var drop = source.GetComponent<DropOnDestroyed>();
            return (output == "Wood" || nonLegacyOutput) && drop && Table(drop.m_dropWhenDestroyed, output);
        }

        /// <summary>
        /// Admitted only when the sack rule accepts this output with these damage modifiers and the
        /// DropOnDestroyed table holds the output.
        /// </summary>
        internal static bool SackMayYield(Destructible sack, string output)
        {
            // Output and damage type decide together, in the pure rule.
            if (!HangingSackRules.Admits(output,
                    NativeResourceLive.ModOf(sack.m_damages.m_chop),
                    NativeResourceLive.ModOf(sack.m_damages.m_pickaxe),
                    WeaponDamageHurts(sack.m_damages))) return false;
            var drop = sack.GetComponent<DropOnDestroyed>();
            return drop && Table(drop.m_dropWhenDestroyed, output);
        }

        /// <summary>
        /// Live and template must share destructible type and tier, and both must pass the sack
        /// test on their own.
        /// </summary>
        internal static bool ClassifySack(Destructible live, Destructible template, string output)
        {
            return template.m_destructibleType == live.m_destructibleType &&
                template.m_minToolTier == live.m_minToolTier &&
                SackMayYield(live, output) && SackMayYield(template, output);
        }

        // A mineral deposit yields the output either through its own drop table or through
        // the rock it spawns when destroyed.
        internal static bool DepositMayYield(Destructible deposit, string output)
        {
            // The output must be one the deposit rules admit, and the deposit must read as mineral
            // by its damage modifiers.
            if (!NativeDepositRules.AdmitsOutput(output) || !Mineral(deposit)) return false;
            var liveDrop = deposit.GetComponent<DropOnDestroyed>();
            if (liveDrop && Table(liveDrop.m_dropWhenDestroyed, output)) return true;
            // Otherwise the spawned prefab is searched for MineRock5 first, then MineRock.
            var spawn = deposit.m_spawnWhenDestroyed;
            if (!spawn) return false;
            var ore = spawn.GetComponent<MineRock5>();
            if (ore && Table(ore.m_dropItems, output)) return true;
            var plain = spawn.GetComponent<MineRock>();
            return plain && Table(plain.m_dropItems, output);
        }

        // Same yield verdict as DepositMayYield, for a live instance against its template.
        // The kind tells whether the deposit yields directly (Deposit) or through its
        // spawned rock (DepositShell).
        internal static bool ClassifyDeposit(Destructible live, Destructible template, string output,
            out NativeHarvestSourceKind kind, out int tier)
        {
            // Starts as Deposit with the live tier; both can change below.
            kind = NativeHarvestSourceKind.Deposit;
            tier = live.m_minToolTier;
            // Refused unless the output is admitted, live and template agree on type and tier, and
            // both read as mineral.
            if (!NativeDepositRules.AdmitsOutput(output) ||
                template.m_destructibleType != live.m_destructibleType ||
                template.m_minToolTier != live.m_minToolTier || !Mineral(live) || !Mineral(template))
                return false;
            var liveDrop = live.GetComponent<DropOnDestroyed>();
            var tableDrop = template.GetComponent<DropOnDestroyed>();
            // Identical tables on the template it came from.
            if (liveDrop && tableDrop && Table(liveDrop.m_dropWhenDestroyed, output) &&
                Table(tableDrop.m_dropWhenDestroyed, output)) return true;
            // From here a match counts only through the spawned rock, so the kind becomes
            // DepositShell even when the result is false.
            kind = NativeHarvestSourceKind.DepositShell;
            // A non-legacy output goes through a spawned rock only while the resource ore setting
            // is enabled.
            if (!TargetGatherFilter.IsLegacy(output) && !ResourceOreSettings.Enabled)
                return false;
            return ShellYield(live.m_spawnWhenDestroyed, template.m_spawnWhenDestroyed, output,
                live.m_minToolTier, out tier);
        }

        // The spawned rock's own yield: only the registered prefab both the instance and its
        // template name, hurt by a pickaxe, with a valid chained tier.
        private static bool ShellYield(GameObject spawned, GameObject templateSpawned, string output,
            int shellTier, out int tier)
        {
            // tier starts as the shell's own tier. When the spawned rock matches, it becomes the
            // chained tier, which is then tested for validity, so a false result may still leave a
            // chained tier.
            tier = shellTier;
            // The instance and its template must name the very same prefab, and that prefab must
            // be the one the scene registers under its name.
            if (!spawned || spawned != templateSpawned || !ZNetScene.instance ||
                ZNetScene.instance.GetPrefab(spawned.name) != spawned) return false;
            // MineRock5 is tried before MineRock; each must be hurt by a pickaxe and carry the
            // output.
            var ore = spawned.GetComponent<MineRock5>();
            if (ore && NativeToolGate.Hurts(NativeResourceLive.ModOf(ore.m_damageModifiers.m_pickaxe)) && Table(ore.m_dropItems, output)) {
                tier = NativeDepositRules.ChainTier(shellTier, ore.m_minToolTier);
                return NativeDepositRules.ValidTier(tier);
            }
            var plain = spawned.GetComponent<MineRock>();
            if (plain && NativeToolGate.Hurts(NativeResourceLive.ModOf(plain.m_damageModifiers.m_pickaxe)) && Table(plain.m_dropItems, output)) {
                tier = NativeDepositRules.ChainTier(shellTier, plain.m_minToolTier);
                return NativeDepositRules.ValidTier(tier);
            }
            return false;
        }

        /// <summary>
        /// Refuses a null or oversized table (more than 128 rows), a drop chance that is not above
        /// zero, which also catches NaN, and a non-positive maximum.
        /// </summary>
        private static bool Table(DropTable table, string output)
        {
            if (table == null || table.m_drops == null || table.m_drops.Count > 128 || !(table.m_dropChance > 0f) || table.m_dropMax <= 0) return false;
            // For non-Wood outputs the singleton-zero rule may admit the table before the row
            // scan.
            if (output != "Wood" && ResourceOreNative.AllowsSingletonZero(table, output)) return true;
            // Every other output needs a matching weighted positive row.
            foreach (var item in table.m_drops)
                if (item.m_item && item.m_item.GetComponent<ItemDrop>() && item.m_item.name == output && item.m_weight > 0f && item.m_stackMax > 0) return true;
            return false;
        }

        // A log's yield, followed through its registered sub-logs within a small depth.
        private static bool LogYield(GameObject prefab, string output, int depth)
        {
            // Calls at depths 0 to 3 read tables, so a chain of at most four logs is followed.
            // Each log must be the prefab the scene registers under its own name.
            if (!prefab || depth >= 4 || !ZNetScene.instance || ZNetScene.instance.GetPrefab(prefab.name) != prefab) return false;
            var log = prefab.GetComponent<TreeLog>();
            return log && (Table(log.m_dropWhenDestroyed, output) || LogYield(log.m_subLogPrefab, output, depth + 1));
        }

        /// <summary>
        /// Only the Healthy state counts; Uninitialized, Depleted and NotAnArea all refuse.
        /// </summary>
        private static bool HealthyArea(Component source, Collider collider)
        {
            return AreaStatus(source, collider) == OreAreaState.Healthy;
        }

        /// <summary>
        /// Classifies the struck part of a source. MineRock pairs collider i of m_hitAreas with ZDO
        /// float "Health"+i, defaulting to the rock's health. MineRock5 reads health from the
        /// matching HitArea. Every other native source counts as Healthy here, because its health
        /// is checked in ReadCore.
        /// </summary>
        private static OreAreaState AreaStatus(Component source, Collider collider)
        {
            // A collider that is inactive or belongs to another source is not an area of this one.
            if (!Active(collider) || Source(collider) != source)
                return OreAreaState.NotAnArea;
            var rock = source as MineRock;
            if (rock)
            {
                if (RockAreas == null || RockView == null) return OreAreaState.NotAnArea;
                var areas = RockAreas.GetValue(rock) as Collider[];
                // Both the area array and the view field must be present before the rock counts as
                // ready; otherwise the area is pending.
                if (!OreSourceRules.RockLifecycleReady(areas != null, RockView.GetValue(rock) != null))
                    return OreAreaState.Uninitialized;
                // An oversized array is refused before any per-area loop.
                if (areas.Length > NativeAreaBudget) return OreAreaState.NotAnArea;
                var view = rock.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) return OreAreaState.NotAnArea;
                for (int i = 0; i < areas.Length; i++)
                {
                    if (areas[i] != collider) continue;
                    // Example: the collider at index 2 is judged by ZDO float "Health2".
                    return OreSourceRules.Classify(true, true, true,
                        view.GetZDO().GetFloat("Health" + i, rock.GetHealth()));
                }
                // A collider not among the rock's hit areas is classified as ready but not found.
                return OreSourceRules.Classify(true, true, false, 0f);
            }
            var rock5 = source as MineRock5;
            if (rock5)
            {
                if (Rock5Areas == null || Rock5Collider == null || Rock5Health == null)
                    return OreAreaState.NotAnArea;
                var areas = Rock5Areas.GetValue(rock5) as System.Collections.IList;
                // A missing list means the rock is not ready yet, so it is pending rather than
                // depleted.
                if (areas == null) return OreAreaState.Uninitialized;
                if (areas.Count > NativeAreaBudget) return OreAreaState.NotAnArea;
                foreach (var area in areas)
                {
                    if ((Collider)Rock5Collider.GetValue(area) != collider) continue;
                    var health = Rock5Health.GetValue(area);
                    // A health value that is not a float makes the area NotAnArea.
                    return health is float ? OreSourceRules.Classify(true, true, true, (float)health) : OreAreaState.NotAnArea;
                }
                // A collider missing from the list is not an area of this rock.
                return OreAreaState.NotAnArea;
            }
            // Non-native components reaching here are NotAnArea.
            return IsNativeSource(source) ? OreAreaState.Healthy : OreAreaState.NotAnArea;
        }

        // The native sub-area structure of a rock: MineRock exposes m_hitAreas plus parallel
        // "Health{i}" ZDO floats, MineRock5 a HitArea list. Returns false when the source
        // exposes no such structure.
        private static bool Areas(Component source, List<Collider> stones, List<float> fractions)
        {
            // Both lists are emptied first, so a false return leaves them empty unless the
            // reflection read itself throws.
            stones.Clear();
            fractions.Clear();
            var rock = source as MineRock;
            if (rock != null)
            {
                if (RockAreas == null || RockView == null ||
                    !(RockAreas.GetValue(rock) is Collider[] areas) ||
                    RockView.GetValue(rock) == null || areas.Length > NativeAreaBudget) return false;
                var view = rock.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) return false;
                // The rock's overall health is both the default for missing per-stone records and
                // the reference for each fraction.
                var health = rock.GetHealth();
                for (int i = 0; i < areas.Length; i++)
                {
                    stones.Add(areas[i]);
                    fractions.Add(HarvestAreaFocusRules.Fraction(view.GetZDO().GetFloat("Health" + i, health), health));
                }
                return true;
            }
            var rock5 = source as MineRock5;
            if (rock5 != null)
            {
                if (Rock5Areas == null || Rock5Collider == null || Rock5Health == null ||
                    !(Rock5Areas.GetValue(rock5) is System.Collections.IList areas) || areas.Count > NativeAreaBudget) return false;
                foreach (var area in areas)
                {
                    var collider = (Collider)Rock5Collider.GetValue(area);
                    var value = Rock5Health.GetValue(area);
                    // A non-float health becomes NaN, which is then handed to the fraction rule.
                    var health = value is float ? (float)value : float.NaN;
                    stones.Add(collider);
                    // MineRock5 stones are measured against the component's m_health field.
                    fractions.Add(HarvestAreaFocusRules.Fraction(health, rock5.m_health));
                }
                return true;
            }
            return false;
        }

        // How much of this stone's native area is still there, read from the same records
        // the hit uses. A stone without readable area data counts as whole.
        internal static float AreaFraction(Component source, Collider collider)
        {
            try
            {
                // An unreadable source, a collider that is not one of its stones, or an exception
                // all count the stone as whole.
                if (!Areas(source, pileStones, pileFractions)) return 1f;
                int index = pileStones.IndexOf(collider);
                return index < 0 ? 1f : pileFractions[index];
            }
            catch (Exception) { return 1f; }
        }

        // How much of a pile is already gone (DepositResumeRules.GoneFraction).
        internal static float PileGoneFraction(Component source)
        {
            // An unreadable pile or an exception counts as nothing gone.
            try { return Areas(source, pileStones, pileFractions) ? DepositResumeRules.GoneFraction(pileFractions) : 0f; }
            catch (Exception) { return 0f; }
        }

        /// <summary>
        /// Only MineRock and MineRock5 targets have stone-indexed areas.
        /// </summary>
        internal static bool IsPile(NativeHarvestTarget target)
        {
            return target != null && (target.SourceKind == NativeHarvestSourceKind.MineRock ||
                target.SourceKind == NativeHarvestSourceKind.MineRock5);
        }

        // Move to a clearly weaker stone of the same pile than the one being worked, when the
        // switch rules allow it.
        internal static NativeHarvestTarget FocusWeaker(NativeHarvestTarget current, Vector3 chest,
            float attackRange, int landedSwings)
        {
            // Returns a copy aimed at the chosen stone, or null when there is no pile, the worked
            // collider is inactive or not among the stones, no stone qualifies, or an exception
            // occurs.
            if (!IsPile(current) || !current.Source || !Active(current.HitCollider)) return null;
            try
            {
                if (!Areas(current.Source, pileStones, pileFractions)) return null;
                int workedIndex = pileStones.IndexOf(current.HitCollider);
                if (workedIndex < 0) return null;
                float workedFraction = pileFractions[workedIndex];
                Collider best = null;
                // The sentinel values are never compared on the first candidate, because best ==
                // null takes it directly.
                float bestFraction = 2f;
                float bestDistance = float.PositiveInfinity;
                Vector3 bestPoint = new Vector3();
                for (int i = 0; i < pileStones.Count; i++)
                {
                    var collider = pileStones[i];
                    if (i == workedIndex || !Active(collider)) continue;
                    // A fully drained stone is left out.
                    if (pileFractions[i] <= 0f) continue;
                    // A stone must be at least 0.2 weaker than the worked one: with the worked
                    // stone at 0.9, one at 0.75 is skipped and one at 0.5 goes on to the switch
                    // rule.
                    if (pileFractions[i] > workedFraction - 0.2f) continue;
                    var point = SurfacePoint(collider, chest, false);
                    if (!Finite(point)) continue;
                    var distance = Vector3.Distance(chest, point);
                    // Departure distance runs from the current hit point; reach distance runs from
                    // the chest.
                    var departureDistance = Vector3.Distance(current.HitPoint, point);
                    if (!HarvestAreaFocusRules.ShouldSwitch(workedFraction, pileFractions[i], landedSwings,
                        departureDistance, distance, attackRange)) continue;
                    if (best == null ||
                        HarvestAreaFocusRules.Better(pileFractions[i], distance, bestFraction, bestDistance))
                    { best = collider; bestFraction = pileFractions[i]; bestDistance = distance; bestPoint = point; }
                }
                // The copy keeps the current identity fields and incomplete flag, with the new
                // stone and point.
                return best == null ? null : Copy(current, best, bestPoint, current.ScanIncomplete);
            }
            catch (Exception) { return null; }
        }

        // The pile's anatomy at one glance, for the diagnostics line.
        internal static string PileSummary(NativeHarvestTarget target)
        {
            // Counts stones as dead (at or below 0), untouched (at or above 1) or damaged. weakest
            // covers damaged stones only and stays 1.00 when none are damaged; worked stays NaN
            // when the held collider is not among the stones.
            try
            {
                if (!IsPile(target) || !target.Source || !Areas(target.Source, pileStones, pileFractions))
                    return "pile unreadable";
                int untouched = 0, damaged = 0, gone = 0;
                float weakest = 1f, worked = float.NaN;
                for (int i = 0; i < pileFractions.Count; i++)
                {
                    var fraction = pileFractions[i];
                    if (fraction <= 0f) gone++;
                    else if (fraction >= 1f) untouched++;
                    else { damaged++; weakest = Math.Min(weakest, fraction); }
                    if (pileStones[i] == target.HitCollider) worked = fraction;
                }
                return "stones=" + pileFractions.Count + " untouched=" + untouched +
                    " damaged=" + damaged + " dead=" + gone +
                    " weakest=" + weakest.ToString("0.00", CultureInfo.InvariantCulture) +
                    " worked=" + worked.ToString("0.00", CultureInfo.InvariantCulture);
            }
            catch (Exception e) { return "pile unreadable: " + e.GetType().Name; }
        }

        // An interactable point on the exposed surface. Shapes that support a direct closest
        // point use it; other colliders use a bounded fan of rays cast from the companion,
        // falling back to the bounds when no ray hits.
        internal static UnityEngine.Vector3 SurfacePoint(Collider collider, UnityEngine.Vector3 from, bool nearest = true)
        {
            // nearest false returns the first ray that hits; nearest true keeps the closest hit of
            // all rays.
            var isBox = collider is BoxCollider;
            var isSphere = collider is SphereCollider;
            var isCapsule = collider is CapsuleCollider;
            var isMeshSurface = collider is MeshCollider;
            // Unity's ClosestPoint supports box, sphere, capsule and convex mesh colliders; the
            // rule decides from these flags whether to use it.
            if (OreSourceRules.ClosestPointSupported(isBox, isSphere, isCapsule, isMeshSurface, collider is MeshCollider && ((MeshCollider)collider).convex)) {
                LastSurfaceMethod = "closest";
                return collider.ClosestPoint(from);
            }
            var bounds = collider.bounds;
            var t = collider.transform.position;
            // Probe targets come from the bounds centre, the bounds bottom, the caller's height
            // and the transform's horizontal position when that is finite.
            var targets = HarvestStandRules.ProbeTargets(bounds.center.x, bounds.center.y, bounds.center.z,
                bounds.min.y, from.y, t.x, t.z, Finite(t));
            // Each ray reaches past its target by the bounds half-diagonal plus 0.1, so a probe
            // aimed at the centre still reaches the far face.
            var reach = bounds.extents.magnitude + 0.1f;
            float found = float.PositiveInfinity;
            Vector3 point = default(Vector3);
            int order = -1;
            for (int i = 0; i < targets.Count; i++)
            {
                var next = new Vector3(targets[i][0], targets[i][1], targets[i][2]);
                var delta = next - from;
                var length = delta.magnitude;
                RaycastHit hit;
                // Zero-length or non-finite directions are skipped, as are hits with non-finite
                // points.
                if (length > 0.001f && !float.IsNaN(length) && !float.IsInfinity(length) &&
                    collider.Raycast(new Ray(from, delta / length), out hit, length + reach) && Finite(hit.point)) {
                    float distance = (hit.point - from).sqrMagnitude;
                    if (distance < found) { found = distance; point = hit.point; order = i; }
                    if (!nearest) break;
                }
            }
            // The probe index is reported 1-based: a hit from the third of five probes reads
            // "raycast#3/5".
            if (order >= 0) { LastSurfaceMethod = "raycast#" + (order + 1) + "/" + targets.Count; return point; }
            // When no ray hits, the fallback rule decides from whether the caller stands inside
            // the bounds.
            if (HarvestStandRules.FallbackUsesAxis(bounds.Contains(from)))
            {
                LastSurfaceMethod = "bounds-axis";
                // The bounds centre, taken at the caller's height.
                return new Vector3(bounds.center.x, from.y, bounds.center.z);
            }
            LastSurfaceMethod = "bounds";
            // Otherwise the closest point of the axis-aligned bounds to the caller.
            return bounds.ClosestPoint(from);
        }

        // A rock in the way of the companion, harvested without an output request.
        internal static bool TryForObstacle(CompanionHumanoid body, UnityEngine.Component source, UnityEngine.Collider collider,
            out NativeHarvestTarget target, out string reason)
        {
            // Builds a target with an empty requested output. No yield, zone, location, ground or
            // ownership check runs here; the checks are kind, tier 0 to 16, not player-built, a
            // network identity with no creator, and a healthy area.
            target = null; reason = "";
            if (!body || !source || !collider || !Active(collider) || Source(collider) != source) { reason = "not a native source"; return false; }
            int tier;
            NativeHarvestSourceKind kind;
            if (source is MineRock) { kind = NativeHarvestSourceKind.MineRock; tier = ((MineRock)source).m_minToolTier; }
            else if (source is MineRock5) { kind = NativeHarvestSourceKind.MineRock5; tier = ((MineRock5)source).m_minToolTier; }
            else if (source is Destructible && ((Destructible)source).m_destructibleType != DestructibleType.Tree) { kind = ((Destructible)source).m_spawnWhenDestroyed ? NativeHarvestSourceKind.DepositShell : NativeHarvestSourceKind.Deposit; tier = ((Destructible)source).m_minToolTier; }
            else { reason = "not a rock"; return false; }
            if (tier < 0 || tier > 16) { reason = "invalid tier"; return false; }
            if (source.GetComponentInParent<Piece>() || source.GetComponentInParent<Plant>() || source.GetComponent<WearNTear>()) { reason = "player built"; return false; }
            var nview = source.GetComponent<ZNetView>();
            if (!nview || !nview.IsValid() || nview.GetZDO().m_uid == ZDOID.None || nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) != 0L) { reason = "no network identity or created by a player"; return false; }
            if (!HealthyArea(source, collider)) { reason = "the part is depleted or not ready"; return false; }
            var zdo = nview.GetZDO();
            // nearest true keeps the closest ray hit.
            var point = SurfacePoint(collider, body.transform.position + Vector3.up * 0.8f, true);
            if (!Finite(point)) { reason = "no surface point"; return false; }
            target = new NativeHarvestTarget { Source = source, Observer = body, RequestedPrefab = "",
                NativeIdentity = Utils.GetPrefabName(source.gameObject), SourceId = zdo.m_uid, PrefabHash = zdo.GetPrefab(), ToolTier = tier,
                RequiredSkill = SkillOf(kind), SourceKind = kind, HitCollider = collider, HitPoint = point };
            return true;
        }

        /// <summary>
        /// The counterpart check for obstacle targets: the collider must still map to the same
        /// source and strike a healthy area. Any exception counts as invalid.
        /// </summary>
        internal static bool ObstacleStillValid(NativeHarvestTarget target)
        {
            if (target == null || !target.Source || !target.HitCollider || !Active(target.HitCollider)) return false;
            try { return Source(target.HitCollider) == target.Source && HealthyArea(target.Source, target.HitCollider); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Requires a collider that exists, is enabled, is not a trigger and whose object is active
        /// in the hierarchy.
        /// </summary>
        private static bool Active(Collider collider)
        {
            return collider && collider.enabled && !collider.isTrigger && collider.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// The radius is clamped to the 12 to 64 range before validation and is written even when
        /// the scope is refused; a request of 5 gives 12, one of 100 gives 64. The output must map
        /// to a forage harvest kind.
        /// </summary>
        private static bool Scope(string prefab, Vector3 anchor, float requestedRadius, out float radius)
        {
            // Rejects unknown requests, non-finite geometry and non-finite radii; the radius
            // is clamped to a bounded search corridor.
            radius = Mathf.Clamp(requestedRadius, 12f, 64f);
            ForageHarvestKind claimed;
            return ForageHarvestPlan.TryKindFor(prefab, out claimed) && Finite(anchor) &&
                !float.IsNaN(requestedRadius) && !float.IsInfinity(requestedRadius);
        }

        /// <summary>
        /// The Vector3 parameters are copies, so zeroing y leaves the caller's vectors unchanged.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// All three components must be neither NaN nor infinite.
        /// </summary>
        private static bool Finite(Vector3 point)
        {
            return !float.IsNaN(point.x) && !float.IsInfinity(point.x) &&
                !float.IsNaN(point.y) && !float.IsInfinity(point.y) &&
                !float.IsNaN(point.z) && !float.IsInfinity(point.z);
        }

        /// <summary>
        /// Copies the identity fields into a new target with the given collider, point and
        /// incomplete flag, so the source verdict is never mutated.
        /// </summary>
        private static NativeHarvestTarget Copy(NativeHarvestTarget source, Collider collider, Vector3 point, bool incomplete)
        {
            return new NativeHarvestTarget { Source = source.Source, Observer = source.Observer,
                RequestedPrefab = source.RequestedPrefab, SourceId = source.SourceId,
                PrefabHash = source.PrefabHash, NativeIdentity = source.NativeIdentity,
                ToolTier = source.ToolTier, RequiredSkill = source.RequiredSkill, SourceKind = source.SourceKind,
                HitCollider = collider, HitPoint = point, ScanIncomplete = incomplete };
        }
    }
}
