/*
 * Holds ship-passenger geometry and the companion's activity status sampling. ShipPrepare caches
 * the active ship and its rigidbody, then resamples the deck each call with a downward raycast
 * grid (ShipSampleDeck) into shipDeck in ship-local coordinates. That sampling drops cargo, built
 * pieces, mast, sail and the steering spot, and ShipPrepare then picks boarding and hold points
 * and the exit rim nearest the commander. ShipProbe, ShipBisectEdge, ShipDrySegment and
 * ShipFindLanding cast short rays into shared hit buffers to tell hull from outside ground and to
 * judge wading depth; each call overwrites those buffers. SampleActivityStatus, throttled by
 * activitySample, builds an ActivityFacts snapshot in CaptureActivityFacts, where later sources
 * override earlier ones, and passes it to the status reporter.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI
    {
        /// <summary>
        /// Tries outward distances of 0.5, 1.0, 1.5 and 2.0 m and stops at the first that passes.
        /// On success it sets landing and gap and returns true; on failure landing stays at edge
        /// and gap stays NaN.
        /// </summary>
        private bool ShipFindLanding(Vector3 edge, Vector3 direction,
            float deckY, out Vector3 landing, out float gap)
        {
            // First clear land within two metres outward that can be waded
            // and whose step from the deck fits.
            landing = edge;
            gap = float.NaN;

            // The small tolerance on the bound keeps the 2.0 m step inside the loop.
            for (float distance = 0.5f;
                distance <= 2.001f;
                distance += 0.5f)
            {
                Vector3 candidate = edge + direction * distance;
                // The ray starts 3 m above the candidate and runs 8 m, so it finds surfaces from 3
                // m above to 5 m below.
                int count = Physics.RaycastNonAlloc(candidate + Vector3.up * 3f,
                    Vector3.down, shipProbeHits, 8f,
                    ShipGroundMask, QueryTriggerInteraction.Ignore);
                float highest = float.NegativeInfinity;
                Vector3 standing = candidate;
                bool dry = false;
                // Bounded by both the hit count and the buffer length, so a full buffer never
                // overruns.
                for (int i = 0; i < count && i < shipProbeHits.Length; i++)
                {
                    RaycastHit hit = shipProbeHits[i];
                    // Only a strictly higher hit replaces the current best, so the topmost surface
                    // at this spot wins.
                    if (hit.collider == null || hit.point.y <= highest)
                        continue;

                    highest = hit.point.y;
                    standing = hit.point;
                    // The spot counts as dry land only when that topmost surface has no attached
                    // rigidbody, which rules out the ship and any other physics body.
                    dry = hit.collider.attachedRigidbody == null;
                }
                // If nothing was hit at this distance, the next distance is tried.
                if (float.IsNegativeInfinity(highest))
                    continue;

                // Wading depth is the liquid level minus the ground height. For example, liquid at
                // 30.4 over ground at 30.0 gives 0.4, and a negative value means the ground is
                // above the liquid.
                float wade = Floating.GetLiquidLevel(standing, 0f, LiquidType.All) - standing.y;
                // The step is measured from the deck height; ExitLandingFits weighs it against how
                // far out the spot lies.
                if (dry && !ShipPassengerRules.BeyondWade(wade)
                        && ShipPassengerRules.ExitLandingFits(standing.y - deckY, distance))
                {
                    landing = standing;
                    gap = distance;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns 5 until the swim template is ready. After that it takes the larger native drain
        /// times the game's move stamina rate, with a rate of zero or below treated as 1. For
        /// example, drains of 6 and 4 with a rate of 0.5 give 3.
        /// </summary>
        private static float ShipExitSwimDrain()
        {
            // The step this backstop is measured against, under whatever the
            // player has set — so the cap survives retuning rather than
            // quietly becoming the punishment it exists to prevent.
            if (!CompanionSwimPhysiology.TemplateReady)
                return 5f;
            return Mathf.Max(CompanionSwimPhysiology.NativeUntrainedDrain,
                CompanionSwimPhysiology.NativeTrainedDrain)
                * (Game.m_moveStaminaRate > 0f ? Game.m_moveStaminaRate : 1f);
        }
        /// <summary>
        /// Horizontal speed of the cached ship body, found by zeroing vertical velocity. It returns
        /// NaN when no body is cached.
        /// </summary>
        private float ShipSpeedOfActive()
        {
            if (shipBodyActive == null)
                return float.NaN;
            Vector3 flat = shipBodyActive.linearVelocity;
            flat.y = 0f;
            return flat.magnitude;
        }
        /// <summary>
        /// The ray starts 0.5 m above the companion's origin and reaches 0.6 m below it. It counts
        /// only when the hit collider belongs to the given ship body; DeckFooting then judges that
        /// result together with the surface normal's upright component.
        /// </summary>
        private bool ShipDeckFooting(Rigidbody shipBody)
        {
            if (shipBody == null)
                return false;
            if (!Physics.Raycast(transform.position + Vector3.up * 0.5f,
                    Vector3.down, out RaycastHit hit,
                    1.1f, ShipGroundMask, QueryTriggerInteraction.Ignore))
                return false;
            return ShipPassengerRules.DeckFooting(
                hit.collider != null && hit.collider.attachedRigidbody == shipBody, hit.normal.y);
        }
        /// <summary>
        /// The anchor is stored in ship-local coordinates and converted with the ship's current
        /// transform, so the target moves with the ship. On failure world stays zero.
        /// </summary>
        private bool ShipBoardTarget(Ship ship, out Vector3 world)
        {
            world = Vector3.zero;
            if (ship == null || !shipBoardAnchor.TryGet(out float x, out float y, out float z))
                return false;
            world = ship.transform.TransformPoint(new Vector3(x, y, z));
            return true;
        }
        /// <summary>
        /// Converts a stored deck cell from ship-local to world space using the cached active ship.
        /// It fails when no ship is cached or the index is not valid in shipDeck.
        /// </summary>
        private bool ShipDeckWorld(int index, out Vector3 world)
        {
            world = Vector3.zero;
            if (shipActive == null || !shipDeck.TryGet(index, out float x, out float y, out float z))
                return false;
            world = shipActive.transform.TransformPoint(new Vector3(x, y, z));
            return true;
        }
        private bool ShipPrepare(Ship ship, bool aboard, Player commander, float now)
        {
            // The timestamp is stamped before any check, so it advances even when preparation
            // fails.
            shipDeckAt = now;
            if (ship == null || ship.m_floatCollider == null)
                return false;
            // Caches are rebuilt on a ship change or when the body was lost. The booking store is
            // reset only when the instance id differs from the one it was built for, so
            // reacquiring the same ship keeps it.
            if (shipActive != ship || shipBodyActive == null)
            {
                shipActive = ship;
                shipActiveId = ship.GetInstanceID();
                shipBodyActive = ship.GetComponent<Rigidbody>();
                if (shipBookShipId != shipActiveId)
                {
                    shipBook.Reset();
                    shipBookShipId = shipActiveId;
                }
                // -1 marks no chosen boarding or hold cell, forcing fresh choices for the new
                // ship.
                shipBoardIndex = shipHoldIndex = -1;
                shipBoardAnchor.Clear();
            }
            if (shipBodyActive == null)
                return false;
            // The deck is resampled on every call, so shipDeck always reflects the ship's current
            // load.
            shipDeckOk = ShipSampleDeck(ship, shipBodyActive);
            if (!shipDeckOk)
            {
                shipBoardIndex = shipHoldIndex = -1;
                // An unusable deck also clears the boarding anchor through Update with no deck and
                // index -1.
                shipBoardAnchor.Update(null, -1);
                return false;
            }

            Transform root = ship.transform;
            // The companion and commander positions, and the commander's facing passed through
            // Flat, are moved into ship-local space, where shipDeck's coordinates live.
            Vector3 local = root.InverseTransformPoint(transform.position);
            Vector3 localCommander = root.InverseTransformPoint(commander.transform.position);
            Vector3 localForward = root.InverseTransformDirection(Flat(commander.transform.forward));
            // A boarding point is chosen only while off the ship; aboard, shipBoardIndex keeps its
            // previous value, which may be -1.
            if (!aboard)
            {
                shipBoardIndex = shipDeck.ChooseBoardingPoint(local.x, local.z, local.y);
                shipBoardAnchor.Update(shipDeck, shipBoardIndex);
            }
            // The hold margin from the rim is derived from the ship's current horizontal speed.
            shipDeck.EdgeMargin = ShipPassengerRules.HoldEdgeMargin(ShipSpeedOfActive());
            // The hold point is updated only when FollowOffset yields an offset. The previous hold
            // index is passed in so the chooser can see the current choice.
            if (ShipDeckPlanner.FollowOffset(
                    localCommander.x, localCommander.z, localForward.x, localForward.z,
                    out float offsetX, out float offsetZ))
                shipHoldIndex = shipDeck.ChooseHoldPoint(
                    offsetX, offsetZ, local.x, local.z,
                    localCommander.x, localCommander.z, shipHoldIndex);
            // The exit rim is the deck boundary nearest the commander, in ship-local x and z.
            shipExitRim = shipDeck.NearestBoundary(localCommander.x, localCommander.z);
            return true;
        }
        private bool ShipSampleDeck(Ship ship, Rigidbody shipBody)
        {
            // The deck and both collider lists are cleared first, so every early false return
            // leaves them empty.
            shipDeck.Clear();
            shipCargoList.Clear();
            shipPieceList.Clear();
            BoxCollider hull = ship.m_floatCollider;
            Transform root = ship.transform;
            Transform source = hull.transform;
            // Ships whose up axis is tilted more than about 25.8° from vertical (dot below 0.9)
            // are not sampled.
            if (Vector3.Dot(root.up, Vector3.up) < 0.9f)
                return false;

            Vector3 center = hull.center;
            Vector3 extents = hull.size * 0.5f;
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            // Bits 0, 1 and 2 of i choose the sign on x, y and z. For example, i = 5 (binary 101)
            // gives +x, −y, +z. Each corner goes collider-local to world to ship-local, so the
            // bounds are axis-aligned in ship space.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3(
                    center.x + ((i & 1) == 0 ? -extents.x : extents.x),
                    center.y + ((i & 2) == 0 ? -extents.y : extents.y),
                    center.z + ((i & 4) == 0 ? -extents.z : extents.z));
                Vector3 local = root.InverseTransformPoint(source.TransformPoint(corner));
                minX = Mathf.Min(minX, local.x);
                maxX = Mathf.Max(maxX, local.x);
                minZ = Mathf.Min(minZ, local.z);
                maxZ = Mathf.Max(maxZ, local.z);
                minY = Mathf.Min(minY, local.y);
                maxY = Mathf.Max(maxY, local.y);
            }
            // An empty span or any NaN fails; summing all six bounds lets one NaN check catch them
            // all.
            if (maxX <= minX || maxZ <= minZ || float.IsNaN(minX + maxX + minZ + maxZ + minY + maxY))
                return false;

            // The cell grows by 1.25× until the estimated grid fits ShipMaxCells or reaches 4 m.
            // With a cap of 256, a 10×30 m hull gives 12×32 = 384, then 10×26 = 260, then about
            // 8.4×21.2 ≈ 178 at 1.5625 m, where it stops.
            float cell = 1f;
            while (((maxX - minX) / cell + 2f) * ((maxZ - minZ) / cell + 2f) > ShipMaxCells
                   && cell < 4f)
                cell *= 1.25f;
            // Loops use <= on these counts, so both far edges are sampled: cellsX + 1 columns by
            // cellsZ + 1 rows.
            int cellsX = Mathf.Max(1, Mathf.CeilToInt((maxX - minX) / cell));
            int cellsZ = Mathf.Max(1, Mathf.CeilToInt((maxZ - minZ) / cell));
            // The rays start 4 m above the hull top, and the length covers the hull height plus 3
            // m below its bottom.
            float probeHeight = maxY - minY + 4f + 3f;
            int accepted = 0;
            GameObject mast = ship.m_mastObject;
            GameObject sail = ship.m_sailObject;
            // accepted caps the recorded samples at ShipMaxCells even when the grid holds more
            // points.
            for (int ix = 0; ix <= cellsX && accepted < ShipMaxCells; ix++)
            for (int iz = 0; iz <= cellsZ && accepted < ShipMaxCells; iz++)
            {
                float x = minX + ix * cell;
                float z = minZ + iz * cell;
                // The origin is placed in ship space, but the ray points down in world space; the
                // tilt check keeps the two close.
                int count = Physics.RaycastNonAlloc(
                    root.TransformPoint(new Vector3(x, maxY + 4f, z)),
                    Vector3.down, shipHits, probeHeight, ShipGroundMask, QueryTriggerInteraction.Ignore);
                int chosen = -1;
                float highest = float.MinValue;
                for (int i = 0; i < count && i < shipHits.Length; i++)
                {
                    RaycastHit hit = shipHits[i];
                    // Only hits on this ship's own body count, and the highest one is taken as the
                    // standing surface for this column.
                    if (hit.collider == null || hit.collider.attachedRigidbody != shipBody
                        || hit.point.y <= highest)
                        continue;
                    highest = hit.point.y;
                    chosen = i;
                }
                // Columns that miss the ship are dropped, so the deck holds only columns the hull
                // covers.
                if (chosen < 0)
                    continue;

                RaycastHit best = shipHits[chosen];
                Vector3 local = root.InverseTransformPoint(best.point);
                // A hit on any collider under the mast or sail marks the cell blocked.
                bool blocked = (mast != null && best.collider.transform.IsChildOf(mast.transform))
                    || (sail != null && best.collider.transform.IsChildOf(sail.transform));
                shipTmpIx[accepted] = ix;
                shipTmpIz[accepted] = iz;
                shipTmpX[accepted] = local.x;
                shipTmpY[accepted] = local.y;
                shipTmpZ[accepted] = local.z;
                shipTmpN[accepted] = best.normal.y;
                shipTmpBlocked[accepted] = blocked;
                // A hit that is both a container and a built piece counts only as cargo.
                ShipClassifyHit(best.collider, ship, out bool container, out bool built);
                shipTmpCargo[accepted] = container;
                shipTmpPiece[accepted] = built && !container;
                // Contains keeps each collider listed once, so its bounds are excluded a single
                // time below.
                if (container && !shipCargoList.Contains(best.collider))
                    shipCargoList.Add(best.collider);
                else if (built && !container && !shipPieceList.Contains(best.collider))
                    shipPieceList.Add(best.collider);
                accepted++;
            }
            if (accepted == 0)
                return false;

            // The DECK's height, not the bilge's. The float collider reaches
            // down through the bilge below the waterline, so the median of
            // the hits, not a low percentile, is taken as the deck.
            Array.Copy(shipTmpY, shipSortBuffer, accepted);
            // The median is the value at index accepted / 2. For example, 7 samples give index 3,
            // the middle, and 8 give index 4, the upper middle.
            Array.Sort(shipSortBuffer, 0, accepted);
            float deckReference = shipSortBuffer[accepted / 2];
            int pieces = 0;
            for (int i = 0; i < accepted; i++)
                if (shipTmpPiece[i])
                    pieces++;
            // Built pieces make cells unusable only when they are at most half the samples. With
            // 40 samples, 20 pieces leave semanticHull true, while 21 make it false and those
            // cells stay usable.
            bool semanticHull = pieces * 2 <= accepted;
            for (int i = 0; i < accepted; i++)
            {
                // Cells more than 1.2 m above or below the median deck height are added as
                // unusable.
                bool atDeck = Mathf.Abs(shipTmpY[i] - deckReference) <= 1.2f;
                shipDeck.Add(shipTmpIx[i], shipTmpIz[i], shipTmpX[i], shipTmpY[i], shipTmpZ[i],
                    shipTmpN[i],
                    shipTmpBlocked[i] || shipTmpCargo[i] || (semanticHull && shipTmpPiece[i]) || !atDeck);
            }

            // Each listed container also removes a circle around its bounds, with 0.3 m clearance;
            // built pieces get the same only when semanticHull holds.
            foreach (Collider container in shipCargoList)
            {
                if (container != null)
                    ShipExcludeBounds(container.bounds, root, deckReference, 0.3f);
            }
            if (semanticHull)
            {
                foreach (Collider piece in shipPieceList)
                {
                    if (piece != null)
                        ShipExcludeBounds(piece.bounds, root, deckReference, 0.3f);
                }
            }
            // Mast and sail get a wider 0.6 m clearance.
            ShipExcludeObject(mast, root, deckReference, 0.6f);
            ShipExcludeObject(sail, root, deckReference, 0.6f);
            ShipControlls controls = ship.m_shipControlls;
            // A 1.1 m circle around the steering attach point is excluded from the deck.
            if (controls != null && controls.m_attachPoint != null)
            {
                Vector3 steering = root.InverseTransformPoint(controls.m_attachPoint.position);
                shipDeck.Exclude(steering.x, steering.z, 1.1f);
            }
            // Sampling succeeds only if at least one cell is still usable after all exclusions.
            return shipDeck.UsableCount() > 0;
        }
        /// <summary>
        /// built is false for a Piece that is the ship itself or one of its ancestors, so the hull
        /// is never counted as built furniture.
        /// </summary>
        private static void ShipClassifyHit(Collider collider, Ship ship,
            out bool container, out bool built)
        {
            container = collider.GetComponentInParent<Container>() != null;
            Piece piece = collider.GetComponentInParent<Piece>();
            built = piece != null && !ship.transform.IsChildOf(piece.transform);
        }
        /// <summary>
        /// Uses only active, non-trigger colliders. Renderer bounds are used only when the object
        /// has no such collider at all.
        /// </summary>
        private void ShipExcludeObject(GameObject furniture, Transform root, float deckY, float clearance)
        {
            if (furniture == null)
                return;
            shipColliderList.Clear();
            furniture.GetComponentsInChildren(false, shipColliderList);
            bool closed = false;
            foreach (Collider collider in shipColliderList)
            {
                if (collider == null || collider.isTrigger)
                    continue;
                closed = true;
                ShipExcludeBounds(collider.bounds, root, deckY, clearance);
            }
            if (closed)
                return;
            shipRendererList.Clear();
            furniture.GetComponentsInChildren(false, shipRendererList);
            foreach (Renderer renderer in shipRendererList)
            {
                if (renderer != null)
                    ShipExcludeBounds(renderer.bounds, root, deckY, clearance);
            }
        }
        /// <summary>
        /// The test point is the bottom centre of the world bounds, in ship space. Bounds starting
        /// more than 2 m above the deck, such as overhead rigging, exclude nothing. The radius is
        /// the larger horizontal world extent plus the clearance.
        /// </summary>
        private void ShipExcludeBounds(Bounds bounds, Transform root, float deckY, float clearance)
        {
            Vector3 bilgeTest = root.InverseTransformPoint(
                new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
            if (bilgeTest.y > deckY + 2f)
                return;
            Vector3 local = root.InverseTransformPoint(bounds.center);
            shipDeck.Exclude(local.x, local.z,
                Mathf.Max(bounds.extents.x, bounds.extents.z) + clearance);
        }
        private bool ShipDrySegment(Vector3 from, Vector3 to, bool exit, bool relaxed = false)
        {
            // An exit check first forgets the previous edge, so a stale edge from an earlier line
            // is never reported.
            if (exit)
                shipLineEdgeKnown = false;
            if (float.IsNaN(to.x + to.y + to.z))
                return false;
            // Samples lie at t = (i + 1) / N, so the start point itself is skipped and the last
            // sample is the target.
            for (int i = 0; i < ShipApproachSamples; i++)
                ShipProbe(Vector3.Lerp(from, to, (i + 1f) / ShipApproachSamples),
                    out shipHull[i], out shipGroundY[i], out shipLiquidY[i]);
            float detected = float.NaN;
            float detectedLiquid = float.NaN;
            // HullBoundary reports where the samples cross the hull edge; the outside sample is
            // then bisected toward the inside one.
            if (ShipPassengerRules.HullBoundary(shipHull, ShipApproachSamples, exit,
                    out int hullSample, out int openingSample))
            {
                Vector3 outside = Vector3.Lerp(from, to, (hullSample + 1f) / ShipApproachSamples);
                Vector3 inside = Vector3.Lerp(from, to, (openingSample + 1f) / ShipApproachSamples);
                outside = ShipBisectEdge(outside, inside);
                ShipProbe(outside, out bool steppedHull, out float steppedDepth, out float steppedLiquid);
                // Ground and liquid at the refined edge are passed to ApplyHull only when that
                // point really lies off the hull.
                if (!steppedHull)
                {
                    detected = steppedDepth;
                    detectedLiquid = steppedLiquid;
                }
                if (exit && !steppedHull)
                {
                    shipLineEdge = outside;
                    shipLineEdgeKnown = true;
                }
            }
            else if (exit && !shipHull[0])
            {
                Vector3 pastEdge = ShipBisectEdge(
                    Vector3.Lerp(from, to, 1f / ShipApproachSamples), from);
                ShipProbe(pastEdge, out bool pastHull, out float pastDepth, out float pastLiquid);
                if (!pastHull)
                {
                    shipLineEdge = pastEdge;
                    shipLineEdgeKnown = true;
                }
            }
            // ApplyHull reworks the sampled ground and liquid arrays around the hull before the
            // wading test.
            ShipPassengerRules.ApplyHull(shipGroundY, shipLiquidY, shipHull,
                ShipApproachSamples, exit, detected, detectedLiquid);
            // The segment passes when no sample is unwadeable. Exit and relaxed checks pass 1.2 as
            // the extra argument; the normal check uses the default.
            return exit || relaxed
                ? ShipPassengerRules.FirstUnwadeablePoint(shipGroundY, shipLiquidY, ShipApproachSamples,
                    1.2f) < 0
                : ShipPassengerRules.FirstUnwadeablePoint(shipGroundY, shipLiquidY, ShipApproachSamples) < 0;
        }
        /// <summary>
        /// Five halvings shrink the interval to 1/32. For example, points 1 m apart end about 3 cm
        /// apart. The outside end is returned, which stays off the hull whenever it started off the
        /// hull.
        /// </summary>
        private Vector3 ShipBisectEdge(Vector3 outside, Vector3 inside)
        {
            for (int i = 0; i < 5; i++)
            {
                Vector3 midpoint = (outside + inside) * 0.5f;
                ShipProbe(midpoint, out bool hull, out _, out _);
                if (hull)
                    inside = midpoint;
                else
                    outside = midpoint;
            }
            return outside;
        }
        /// <summary>
        /// The topmost hit overall decides hull. The topmost hit not on the active ship gives
        /// ground and liquid level. If only ship hits exist, both are NaN while hull can still be
        /// true; with no cached body, no hit counts as the ship's.
        /// </summary>
        private void ShipProbe(Vector3 point, out bool hull, out float groundY, out float liquidY)
        {
            int count = Physics.RaycastNonAlloc(point + Vector3.up * 3f,
                Vector3.down, shipProbeHits, 8f,
                ShipGroundMask, QueryTriggerInteraction.Ignore);
            float highest = float.NegativeInfinity;
            float highestDry = float.NegativeInfinity;
            Vector3 standing = point;
            bool onHull = false;
            for (int i = 0; i < count && i < shipProbeHits.Length; i++)
            {
                RaycastHit hit = shipProbeHits[i];
                if (hit.collider == null)
                    continue;
                bool own = shipBodyActive != null && hit.collider.attachedRigidbody == shipBodyActive;
                if (hit.point.y > highest)
                {
                    highest = hit.point.y;
                    onHull = own;
                }
                if (!own && hit.point.y > highestDry)
                {
                    highestDry = hit.point.y;
                    standing = hit.point;
                }
            }
            hull = onHull && !float.IsNegativeInfinity(highest);
            if (float.IsNegativeInfinity(highestDry))
            {
                groundY = float.NaN;
                liquidY = float.NaN;
                return;
            }
            groundY = highestDry;
            liquidY = Floating.GetLiquidLevel(standing, 0f, LiquidType.All);
        }

        /// <summary>
        /// Created on first use and kept for later calls.
        /// </summary>
        internal CompanionStatusReporter StatusReporter
            => statusReporter ?? (statusReporter = new CompanionStatusReporter());

        /// <summary>
        /// True for Follow, Economy, Build and Scout only.
        /// </summary>
        private static bool ShelterAdvisoryMode(CompanionMode mode)
        {
            return mode == CompanionMode.Follow || mode == CompanionMode.Economy
                || mode == CompanionMode.Build || mode == CompanionMode.Scout;
        }

        private void SampleActivityStatus(float dt)
        {
            // The advisor ticks every frame; only the status sample below is throttled.
            AdvisorTick(dt);
            activitySample -= dt;
            // A null body returns without resetting the timer, so sampling is retried on the next
            // tick.
            if (activitySample > 0f || body == null)
                return;
            // The base 0.25 s interval is scaled by the performance probe for the status category.
            activitySample = PerfProbe.ScaleInterval(PerfCategory.Status, 0.25f);

            long started = PerfProbe.Begin(PerfCategory.Status);
            try
            {
                StatusReporter.Sample(CaptureActivityFacts(), body);
            }
            catch (Exception ex)
            {
                // This telemetry must never take the companion down with it.
                CompanionDiagnostics.Record(body, "activity-error", ex.GetType().Name);
            }
            // The probe is closed after the try block, so it runs whether or not sampling threw.
            PerfProbe.End(PerfCategory.Status, started, 0);
        }

        /// <summary>
        /// Builds facts in layers: mode first, then routine, goal loop, hunt, campaign and
        /// building, with later layers overriding intent, task and Detail. Without ownership or a
        /// ready executor it returns early with the remaining facts at their defaults.
        /// </summary>
        private ActivityFacts CaptureActivityFacts()
        {
            ActivityFacts activity = new ActivityFacts { Detail = body.Status };
            CompanionStatusReporter reporter = StatusReporter;
            activity.OwnershipHeld = m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
            if (!activity.OwnershipHeld)
                return activity;
            CompanionSurvival survival = body.Survival;
            activity.ExecutorReady = survival != null && body.StateReady && !body.PersistenceError
                && !survival.Failed && !body.InventoryMutationLocked
                && (dialogue == null || (dialogue.Ready && !dialogue.PersistenceError));
            if (!activity.ExecutorReady || survival == null)
                return activity;

            switch (body.Mode)
            {
                case CompanionMode.Follow: activity.Intent = ActivityIntent.Follow; break;
                case CompanionMode.Stay: activity.Intent = ActivityIntent.Stay; break;
                case CompanionMode.Guard: activity.Intent = ActivityIntent.Guard; break;
                case CompanionMode.Retreat: activity.Intent = ActivityIntent.Retreat; break;
                case CompanionMode.Collect:
                    activity.Intent = ActivityIntent.Task;
                    activity.Task = ActivityTask.Collect;
                    break;
                case CompanionMode.Forage:
                    activity.Intent = ActivityIntent.Task;
                    activity.Task = ActivityTask.Forage;
                    break;
                case CompanionMode.Economy:
                    activity.Intent = ActivityIntent.Task;
                    activity.Task = ActivityTask.Economy;
                    break;
                case CompanionMode.Build:
                    activity.Intent = ActivityIntent.Task;
                    activity.Task = ActivityTask.Build;
                    break;
                case CompanionMode.Scout:
                    activity.Intent = ActivityIntent.Task;
                    activity.Task = ActivityTask.Scout;
                    break;
                default:
                    activity.Intent = ActivityIntent.Task;
                    activity.Task = ActivityTask.Other;
                    break;
            }
            // A routine marks progress; a deliberate one becomes a generic task, otherwise the
            // companion reads as staying.
            if (RoutineDeliberate(out bool deliberate))
            {
                activity.Progress = true;
                activity.Intent = deliberate
                    ? ActivityIntent.Task : ActivityIntent.Stay;
                activity.Task = deliberate ? ActivityTask.Other : ActivityTask.None;
            }
            // task is taken after the routine override and is only ever set to true by the layers
            // below.
            bool task = activity.Intent == ActivityIntent.Task;

            CompanionGoalLoop goalLoop = GetComponent<CompanionGoalLoop>();
            if (goalLoop != null && goalLoop.Active)
            {
                activity.Intent = ActivityIntent.Task;
                activity.Task = ActivityTask.GoalLoop;
                task = true;
                activity.Detail = goalLoop.Brief();
            }

            bool huntActive = HuntBossStatus.TryDescribe(body, out ActivityTask huntTask,
                out string huntDetail, out bool threatLocked);
            if (huntActive)
            {
                activity.Intent = ActivityIntent.Task;
                activity.Task = huntTask;
                task = true;
                activity.Detail = huntDetail;
            }
            bool campaignActive = CampaignStatusLine.TryDescribe(body,
                out string campaignDetail, out bool campaignGathering);
            // The campaign line is passed to the reporter even when it is not applied here, and it
            // is empty when no campaign is active.
            reporter.NoteCampaignLine(campaignActive ? campaignDetail : "");
            // The campaign yields to an active hunt or goal loop; when applied, it always replaces
            // Detail, even if ApplyTask leaves the task alone.
            if (campaignActive && !huntActive
                && activity.Task != ActivityTask.GoalLoop)
            {
                if (CampaignStatusPanel.ApplyTask(true, campaignGathering,
                    ref activity.Intent, ref activity.Task))
                    task = true;
                activity.Detail = campaignDetail;
            }

            activity.TaskSuspended = tasksSuspended;
            activity.ConversationOpen =
                Plugin.IsConversationOpenFor(body);
            // Awaiting confirmation counts only in Build mode, but a visible proposed structure
            // sets the pending answer in any mode.
            activity.PlayerAnswerPending = body.Mode == CompanionMode.Build
                && GetComponent<CompanionBuilding>()?.AwaitingConfirmation == true;
            // A build intention is the newest explanation while it remains
            // pending or active.
            CompanionBuilding structurePlanner = GetComponent<CompanionBuilding>();
            if (structurePlanner != null && structurePlanner.StructureVisible
                && (structurePlanner.StructureActive || structurePlanner.StructureProposed))
            {
                activity.Detail = structurePlanner.StructureLine;
                if (structurePlanner.StructureProposed)
                    activity.PlayerAnswerPending = true;
            }
            activity.CommanderPresent = CommanderNearby();
            SurvivalEnvironmentState environment = survival.Environment;
            activity.VisibleThreat = observedEnemies > 0 || defenseThreat != null
                || enemy != null;
            activity.Freezing = environment.Freezing;
            activity.Hazard = environment.Hazard;
            activity.WaterWithoutFooting = needs.PrimaryNeed == SurvivalNeed.EscapeWater;
            // Damage counts as recent for 10 s after the last attack.
            activity.RecentDamage = Time.time - recentAttackTime < 10f;
            // While the hunt locks the threat, only a defense threat that the hunt does not permit
            // counts as visible, and recent damage is ignored.
            if (threatLocked)
            {
                activity.VisibleThreat = defenseThreat != null && !HuntPermits.Allows(body, defenseThreat);
                activity.RecentDamage = false;
            }
            activity.HealthRatio = needs.HealthRatio;
            activity.StaminaRatio = needs.StaminaRatio;
            // Critical only when recovery is required and health is below 0.35 or stamina below
            // 0.2. For example, health 0.30 with stamina 0.9 is critical.
            activity.CriticalVitals = needs.RequiresRecovery && (needs.HealthRatio < 0.35f
                || needs.StaminaRatio < 0.2f);
            activity.RecoveryRequired = activityRecoveryHold
                && (needs.RequiresRecovery || survival.RecoveryInProgress);
            activity.Cold = environment.Cold;
            activity.Wet = environment.Wet;
            activity.ShelterRequired = needs.RequiresShelter;
            activity.MayContinueDespiteWeather = !activityRecoveryHold;
            // m_nview is known valid here from the ownership check. A stored home counts only when
            // shelter is required, the flag is set and it lies within 60 m.
            bool persistedHome = needs.RequiresShelter
                && m_nview.GetZDO().GetBool("lc_has_home", false)
                && Vector3.Distance(transform.position, m_nview.GetZDO()
                    .GetVec3("lc_home", transform.position)) <= 60f;
            activity.ShelterKnown = recoveryAnchorKnown || persistedHome;
            activity.ShelterPathBlocked = !recoveryAnchorKnown
                && survival.RecoveryShelterUnreachable;
            activity.RestingSafely = survival.RestingNow;
            activity.RestingSeated = survival.RestingSeated;
            activity.RestingSheltered = survival.RestingSheltered;
            activity.WaitingSeated = body.Sit?.WaitSeated == true;
            activity.HasHealingFood = survival.HasHealingFood;
            activity.InventoryOverweight = needs.RequiresUnloading || body.IsEncumbered();
            // && binds tighter than ||, so three path failures alone mark the path blocked, while
            // the NoPath hint counts only for tasks.
            activity.PathBlocked = pathFailures >= 3 || task && reporter.Hint(ActivityHintKind.NoPath);

            // All future-oriented reasons are refinements of Task only.
            if (task)
            {
                activity.CapacityRefused = reporter.Hint(ActivityHintKind.CapacityRefused);
                activity.ToolMissing = reporter.Hint(ActivityHintKind.NoTool);
                activity.NothingFound = reporter.Hint(ActivityHintKind.NothingFound);
                activity.TaskFinished = reporter.Hint(ActivityHintKind.Finished);
                activity.StrikeBlockedByTerrain = reporter.Hint(ActivityHintKind.StrikeOnTerrain);
                activity.StrikeBlocked = activity.StrikeBlockedByTerrain
                    || reporter.Hint(ActivityHintKind.StrikeObstructed);
                // The hint detail replaces Detail only when one of these blocking reasons is set,
                // including a path blocked by failures alone.
                if (reporter.HintDetail.Length > 0)
                {
                    if (activity.CapacityRefused || activity.ToolMissing
                        || activity.NothingFound || activity.TaskFinished
                        || activity.PathBlocked || activity.StrikeBlocked)
                        activity.Detail = reporter.HintDetail;
                }
            }
            // The recovery summary outranks the task's own label — but only
            // while recovery is actually blocked.
            if (activityRecoveryHold && survival.RecoverySummary.Length > 0
                && activity.RecoveryRequired && !recoveryAnchorKnown)
                activity.Detail = survival.RecoverySummary;
            return activity;
        }
        private bool CommanderNearby()
        {
            // The first player whose id matches decides the result: true only if alive and within
            // 70 m. With no match the result is false.
            long id = body.Commander;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player != null && player.GetPlayerID() == id)
                    return !player.IsDead()
                        && Vector3.Distance(transform.position, player.transform.position)
                            <= 70f;
            }
            return false;
        }

        // The work advisor is fed and answered here, in the sampling tick.
        internal WorkAdvisor Advisor => advisor;
        // The advisor's current line, shown only while it is fresh.
        internal StatusLine CurrentStatusLine
            => WorkAdvisorSettings.Enabled && Time.timeAsDouble - advLineAt <= 5d
                ? advLine : StatusLine.None;
        // The one place the fetched facts are remembered on the companion.
        private void AdvisorNoteFacts(in AutoWorkFacts f)
        {
            // The timestamp uses the same double-precision clock as the status line's freshness
            // check.
            advFacts = f;
            advFactsAt = Time.timeAsDouble;
        }
    }
}
