/*
 * Finds and checks a short dodge move for a grounded character by measuring its real upright
 * capsule collider and then walking sampled points along each candidate path. TryFind checks the
 * actor and its current footing, then tries five directions rotated from the preferred one and
 * returns the first landing that Route accepts. TryValidateStep runs the same Route checks on one
 * commanded step. Route tests every sample with ground rays (Surface), four footprint corners, a
 * capsule overlap and a capsule cast from the previous sample, and terrain hits get a second,
 * step-lifted test. The static buffers and stoodCount are shared by every call and overwritten on
 * each one, and NoteStanding must run before Surface or Route so that FireRefuses sees the fire
 * areas the actor already stands in.
 */
using System;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    // The loaded rigidbody surface and its capsule layers, filtered to the components the explorer may not cross.
    internal static class ObservedEvasionSite
    {
        /// <summary>
        /// The ground ray starts 0.75 m above the probed point and runs 1.5 m down, so it only
        /// finds surfaces within 0.75 m above or below that point.
        /// </summary>
        private const float GroundRayAbove = 0.75f;
        private const float GroundRayLength = 1.5f;

        /// <summary>
        /// -1 marks the mask as not yet looked up. LayerMask.GetMask yields 0 when no layer has
        /// that name, and that 0 is cached like any other value.
        /// </summary>
        private static int terrainMask = -1;

        // Capsule sweeps and capsule-terrain depenetration require the physical terrain layer.
        // Hazard rays keep their broader mask; terrain is only a deliberately narrow subset here.
        private static int TerrainMask
        {
            get
            {
                if (terrainMask == -1)
                {
                    terrainMask = UnityEngine.LayerMask.GetMask("terrain");
                }

                return terrainMask;
            }
        }

        // Tie a rejected candidate to its actual direction. A saturated buffer speaks of the
        // whole query; it must not masquerade as a failed exact body sweep.
        private static readonly UnityEngine.Collider[] Overlaps = new UnityEngine.Collider[33];
        /// <summary>
        /// Holds the results of every ray and capsule cast here (Surface, ClearSweep,
        /// TerrainRises), so each query overwrites the previous one's hits. Overlaps plays the same
        /// role for overlap queries.
        /// </summary>
        private static readonly UnityEngine.RaycastHit[] Hits = new UnityEngine.RaycastHit[33];
        /// <summary>
        /// Holds up to four fire-only areas that the actor's capsule already touched, as filled by
        /// NoteStanding and read by FireRefuses.
        /// </summary>
        private static readonly EffectArea[] Stood = new EffectArea[4];
        /// <summary>
        /// Holds one rejection text per candidate direction, indexed like CandidateAngle. Every
        /// rejected candidate writes its slot, so on the all-rejected path all five slots come from
        /// the current call.
        /// </summary>
        private static readonly string[] CandidateReasons = new string[5];
        /// <summary>
        /// Reset to 0 by NoteStanding on every call, so Stood entries from an earlier call are
        /// never read.
        /// </summary>
        private static int stoodCount;

        // First try the exact physical capsule translation.
        internal static bool TryFind(Character actor, UnityEngine.Vector3 preferredDirection, float distance,
            out UnityEngine.Vector3 destination, out string reason, BossDangerZone avoid = default, bool roll = false)
        {
            // Every false return leaves destination at the actor's current position, or at zero
            // when there is no actor.
            destination = actor != null ? actor.transform.position : UnityEngine.Vector3.zero;
            reason = "";
            // Only a living actor that stands on ground and is neither swimming nor flying may
            // dodge.
            if (actor == null || actor.IsDead() || !actor.IsOnGround() || actor.IsSwimming() ||
                actor.IsFlying())
            {
                reason = PluginText.T("combat.dodge_a_living_character_on_dry_footing_is");
                return false;
            }

            // The shared policy decides the allowed distance range. A NaN or infinite direction
            // component is refused here, before any math uses it.
            if (!ExplorationEvasionPolicy.AllowsDistance(distance) || !Finite(preferredDirection))
            {
                reason = PluginText.T("combat.dodge_a_finite_distance_of_1_5_5_m_and_a_finite");
                return false;
            }

            // The direction is flattened to the horizontal plane. A purely vertical direction
            // becomes (almost) zero and is refused by the 0.0001 squared-length check, which means
            // 0.01 m.
            preferredDirection.y = 0f;
            if (preferredDirection.sqrMagnitude < 0.0001f || ZoneSystem.instance == null)
            {
                reason = PluginText.T("combat.dodge_the_direction_or_the_loaded_world_is");
                return false;
            }

            // After normalising, candidate * distance is exactly distance metres long.
            preferredDirection.Normalize();
            var self = actor.GetCollider();
            // The capsule must be enabled, active, solid and upright: direction 1 is the Y axis in
            // Unity's CapsuleCollider.
            if (self == null || !self.enabled || !self.gameObject.activeInHierarchy||self.isTrigger||self.direction!=1)
            {
                reason = PluginText.T("combat.dodge_the_current_vertical_capsule_of_the");
                return false;
            }

            // The collider owns its geometry.
            var scale = self.transform.lossyScale;
            if (!Finite(scale) || scale.x <= 0f || scale.y <= 0f || scale.z <= 0f)
            {
                reason = PluginText.T("combat.dodge_the_current_capsule_scale_is_not_allowed");
                return false;
            }

            // The world radius uses the larger horizontal scale, and the height is never below one
            // diameter. Example: radius 0.4 and scale (1.2, 1, 0.9) give 0.48; a local height of
            // 0.6 then becomes max(0.6, 0.96) = 0.96.
            float radius = self.radius * UnityEngine.Mathf.Max(scale.x, scale.z);
            float height = UnityEngine.Mathf.Max(self.height * scale.y, radius * 2f);
            var origin = actor.transform.position;

            // Shared pure contract: real transform lossyScale, not Character.m_scale.
            var localCenter = self.transform.TransformPoint(self.center);
            var centerPoint = localCenter;
            var feet = new UnityEngine.Vector3(centerPoint.x, centerPoint.y - height / 2f,centerPoint.z);
            // The dot of the collider's up axis with world up is the cosine of its tilt, which the
            // policy uses together with the size limits.
            if (!CompanionAI.MovementTargetFinite(origin) || !CompanionAI.MovementTargetFinite(centerPoint) ||
                !ExplorationEvasionPolicy.AllowsCapsule(radius, height,
                    UnityEngine.Vector3.Dot(self.transform.up, UnityEngine.Vector3.up)))
            {
                reason = PluginText.T("combat.dodge_the_real_capsule_size_position_is_outside");
                return false;
            }

            // This has to come before Surface, because Surface consults FireRefuses, which reads
            // the Stood list filled here.
            NoteStanding(actor, feet, radius, height);
            if (!Surface(feet, actor, out var floor, out var normalY, out reason))
            {
                return false;
            }

            // Positive means the capsule bottom hovers above the measured floor, negative means it
            // sits below it. Route keeps this same offset at every sample.
            float footOffset = feet.y - floor;
            if (!ExplorationEvasionPolicy.AllowsFootOffset(footOffset, normalY, radius))
            {
                reason = FootText(footOffset, normalY, radius);
                return false;
            }

            // Maps a landing measured at the feet back to the transform position. Example: a world
            // center 1.0 m above the pivot with height 1.8 puts the feet 0.1 m above the pivot, so
            // the offset is (0, -0.1, 0).
            var offset = origin - feet;

            // Every rejected candidate overwrites summary, so after the loop it holds the last
            // rejection.
            string summary = PluginText.T("combat.no_allowed_point");
            // Candidates are tried in CandidateAngle order and the first accepted one wins, so
            // index 0 has priority.
            for (int point = 0; point < 5; point++)
            {
                // Rotates the flat preferred direction about world Y by this candidate's angle.
                var candidate = UnityEngine.Quaternion.Euler(0f,
                    ExplorationEvasionPolicy.CandidateAngle(point), 0f) * preferredDirection;
                // The target keeps the height of the feet. Route replaces every sample's height
                // with one based on measured ground.
                var target = feet + candidate * distance;
                // Only the landing point is tested against the boss zone, not the path leading to
                // it.
                if (avoid.Shape != BossZoneShape.None && avoid.Contains(target.x, target.z))
                {
                    // The capsule may cross a breath; the explorer's own landing must not.
                    CandidateReasons[point] = summary =
                        PluginText.T("combat.the_end_is_inside_the_boss_s_strike_zone");
                    continue;
                }

                // The roll check runs only when roll is set.
                if (roll && !BossAirLease.RollAllowed(actor, feet, candidate, distance))
                {
                    CandidateReasons[point] = summary =
                        PluginText.T("combat.the_roll_ends_inside_the_boss_s_breath_volley");
                    continue;
                }

                // On failure Route writes its reason into summary, which is also stored for this
                // candidate.
                if (!Route(feet, target, actor, radius, height, footOffset, floor, distance, out var landing,
                        out summary))
                {
                    CandidateReasons[point]=summary;
                    continue;
                }

                // Adding offset turns the feet landing back into a transform position.
                destination = landing+offset;
                // The candidate index is reported 1-based out of 5.
                reason = PluginText.F(
                    "combat.observed_point_within_m_the_loaded_dry_footing",
                    point + 1, 5,
                    distance.ToString("0.00", CultureInfo.InvariantCulture));
                return true;
            }

            // Reaching this point means all five candidates were rejected, and each
            // CandidateReasons slot was written in this call.
            reason = PluginText.F("combat.dodge_directions_rejected", 5,
                Summarize(5));
            return false;
        }

        // Groups identical candidate reasons and lists the angles each one rejected.
        private static string Summarize(int count)
        {
            // Example: reasons A, B, A, A, C for angles a0..a4 give "a0°,a2°,a3° A; a1° B; a4° C".
            // Each distinct reason appears once, at the position where it first occurs.
            var text=new System.Text.StringBuilder();
            for (int point=0;point<count;point++)
            {
                string detail=CandidateReasons[point]??"";
                bool repeated=false;
                // A reason already seen at an earlier index was printed together with that first
                // occurrence, so it is skipped here.
                for(int earlier=0;earlier<point && !repeated;earlier++)
                    repeated=CandidateReasons[earlier]==detail;
                if(repeated)
                    continue;
                if(text.Length>0)
                    text.Append("; ");
                bool first=true;
                // Collects this reason's index and every later index that has the same reason.
                for(int later=point;later<count;later++)
                {
                    if(CandidateReasons[later]!=detail)
                        continue;
                    if(!first)
                        text.Append(',');
                    // The angle is truncated to whole degrees by the int cast.
                    text.Append((int)ExplorationEvasionPolicy.CandidateAngle(later)).Append('°');
                    first=false;
                }
                text.Append(' ').Append(detail);
            }
            return text.ToString();
        }
        // The visible 0.15 m gap, plus only the extra drop demanded by the measured normal.
        private static string FootText(float offset, float normalY, float radius)
        {
            // The expected gap gains the slope offset only when the capsule sits above the floor
            // and that offset is finite; otherwise it is 0.15 m alone.
            float slopeOffset=ExplorationEvasionPolicy.SlopeFootOffset(radius, normalY);
            return PluginText.F(
                "combat.the_current_capsule_is_not_at_a_physically",
                offset>=0f ? PluginText.T("combat.above") : PluginText.T("combat.below"),
                F(System.Math.Abs(offset)),
                F(offset>=0f && ExplorationEvasionPolicy.Finite(slopeOffset)
                    ? 0.15f+slopeOffset
                    : 0.15f),
                F(normalY));
        }

        // The Rigidbody body is transform.position, so the supporting feet are measured relative
        // to the commanded Rigidbody position and translated to the destination.
        internal static bool TryValidateStep(Character actor,UnityEngine.Vector3 rigidbodyPosition,
            UnityEngine.Vector3 destination,out string reason)
        {
            // Checks a step from rigidbodyPosition to destination with the same capsule, footing
            // and Route checks that TryFind uses, without searching other directions.
            reason="";
            if(actor==null || actor.IsDead() || !actor.IsOnGround() || actor.IsSwimming() ||
                actor.IsFlying() || !Finite(rigidbodyPosition) || !Finite(destination))
            {
                reason=PluginText.T("combat.dodge_the_current_dry_footing_or_the_finite");
                return false;
            }

            var self=actor.GetCollider();
            if(self==null || !self.enabled || !self.gameObject.activeInHierarchy ||
                self.isTrigger || self.direction!=1)
            {
                reason=PluginText.T("combat.dodge_the_current_vertical_capsule_is_lost");
                return false;
            }

            var scale=self.transform.lossyScale;
            if(!Finite(scale) || scale.x<=0f || scale.y<=0f || scale.z<=0f)
            {
                reason=PluginText.T("combat.dodge_the_current_capsule_scale_is_invalid");
                return false;
            }
            float radius=self.radius*UnityEngine.Mathf.Max(scale.x,scale.z);
            float height=UnityEngine.Mathf.Max(self.height*scale.y,radius*2f);
            if (!ExplorationEvasionPolicy.AllowsCapsule(radius, height,
                    UnityEngine.Vector3.Dot(self.transform.up, UnityEngine.Vector3.up)))
            {
                reason=PluginText.T("combat.dodge_the_current_capsule_sizes_are_not");
                return false;
            }

            // The name offset holds the feet point at the commanded position: the world center is
            // shifted by (rigidbodyPosition - transform position) and lowered by half the height.
            // Example: transform at (0.1,0,0), rigidbodyPosition at the origin, center at
            // (0.1,1,0) and height 1.8 give (0,0.1,0).
            var offset= self.transform.TransformPoint(self.center) + rigidbodyPosition -
                        actor.transform.position - UnityEngine.Vector3.up * (height * 0.5f);
            // Moves those feet by the same displacement as the body. Continuing the example,
            // destination (2,0,0) gives (2,0.1,0).
            var translated=offset+destination-rigidbodyPosition;
            // As in TryFind, this must run before Surface so that fire areas the actor already
            // stands in are known.
            NoteStanding(actor, offset, radius, height);
            if(!Surface(offset,actor,out var floor,out var normalY,out reason))
                return false;
            if (!ExplorationEvasionPolicy.AllowsFootOffset(offset.y - floor, normalY, radius))
            {
                reason=FootText(offset.y-floor,normalY,radius);
                return false;
            }

            // The straight 3D distance between the two feet points, capped at the same 5.5 m that
            // Route applies to each sample.
            float distance=UnityEngine.Vector3.Distance(offset,translated);
            if(!ExplorationEvasionPolicy.Finite(distance) || distance>5.5f)
            {
                reason=PluginText.T("combat.dodge_the_current_physical_step_is_outside_the");
                return false;
            }
            // Only the verdict matters here, so the landing is discarded. The distance sets how
            // many samples Route takes.
            return Route(offset,translated,actor,radius,height,offset.y-floor,floor,distance,
                out _,out reason);
        }

        // The whole capsule sweep shares this one boundary: its measured surface, terrain step,
        // standable footing and semantic obstacle contracts are the same as the accepted feet.
        private static bool Route(UnityEngine.Vector3 start,UnityEngine.Vector3 end,Character actor,
            float radius,float height,float footOffset,float originGround,float distance,
            out UnityEngine.Vector3 landing,out string reason)
        {
            // landing stays at start unless every sample passes.
            landing=start;
            reason="";
            // The loop visits samples + 1 points, from start (sample 0) to end (sample ==
            // samples).
            int samples=ExplorationEvasionPolicy.StepSamples(distance);
            var previous=start;
            float previousGround=originGround;
            var judge=new RouteHeightJudge(originGround);
            for(int sample=0;sample<=samples;sample++)
            {
                var sampled=UnityEngine.Vector3.Lerp(start,end,sample/(float)samples);
                // The sample is placed at the previous ground plus the original foot offset, so
                // the ±0.75 m ground ray follows terrain as it climbs or falls from sample to
                // sample.
                sampled.y=previousGround+footOffset;
                if(!Surface(sampled,actor,out var ground,out var normalY,out reason))
                {
                    reason+=At(sample,samples);
                    return false;
                }
                // Reads the liquid level at the measured ground under this sample for the height
                // judge.
                float liquidLevel=Floating.GetLiquidLevel(
                    new UnityEngine.Vector3(sampled.x,ground,sampled.z),0f,LiquidType.All);
                // The flat distance from the last accepted sample, 0 for the first one. The judge
                // uses it together with the height change.
                float horizontal=UnityEngine.Mathf.Sqrt(
                    (sampled.x-previous.x)*(sampled.x-previous.x)+
                    (sampled.z-previous.z)*(sampled.z-previous.z));
                // The judge starts at originGround and keeps state across calls to Admit, so
                // samples must be admitted in path order.
                RouteFault fault=judge.Admit(ground,normalY,horizontal,liquidLevel,
                    out float first,out float second);
                if(fault!=RouteFault.None)
                {
                    // first and second are the two numbers the judge compared, so the message
                    // shows measured values.
                    reason=FaultText(fault,first,second,sample,samples,ground,normalY,
                        horizontal,liquidLevel);
                    return false;
                }
                // The sample is reseated on the found ground before any distance or capsule test.
                sampled.y=ground+footOffset;
                // Compares squared lengths: 5.5 × 5.5 = 30.25, measured in 3D from the start.
                if((sampled-start).sqrMagnitude>5.5f*5.5f)
                {
                    reason=PluginText.T("combat.the_three_dimensional_passage_exceeds_the_5_5_m");
                    return false;
                }
                // The footprint and the standing capsule are checked at every sample, including
                // the start.
                if(!Footprint(sampled,ground,radius,actor,out reason) ||
                    !ClearCapsule(sampled,radius,height,actor,out reason))
                {
                    reason+=At(sample,samples);
                    return false;
                }

                // The sweep needs a previous sample, so it starts at sample 1.
                if(sample>0 && !ClearSweep(previous,sampled,radius,height,actor,out reason))
                {
                    reason+=At(sample,samples);
                    return false;
                }
                // previous and previousGround advance only after all checks on this sample pass.
                previous=sampled;
                previousGround=ground;
            }

            // On success the landing is the last sample: end's horizontal position at measured
            // ground plus the foot offset.
            landing=previous;
            return true;
        }

        private static string At(int sample,int samples)
        {
            // Produces, for example, " @3/8" for the fourth of nine samples.
            return " @"+sample.ToString()+"/"+samples.ToString();
        }

        // One account for the step, parameterised by the shared policy's own measured numbers, so a
        // refusal names the height and gradient that were compared, not the policy's constants.
        private static string FaultText(RouteFault fault,float first,float second,int sample,int samples,
            float ground,float normalY,float spacing,float liquid)
        {
            // Names each known fault kind. Any other value falls to the default branch, which
            // prints the raw measurements.
            string where=PluginText.F("combat.point", sample, samples);
            switch(fault)
            {
                case RouteFault.Water:
                    return PluginText.F("combat.water_on_the_path",where);
                case RouteFault.SteepGround:
                    return PluginText.F("combat.slope_steeper_than_passable",where);
                case RouteFault.Ledge:
                    return PluginText.F("combat.ledge_drop_on_the_path_height_difference_m_the",F(first),F(second),where);
                case RouteFault.Rise:
                    return PluginText.F("combat.rise_descent_of_the_path_m_the_slope_explains_m",F(first),F(second),where);
                default:
                    return PluginText.F("combat.path_footing_is_not_observed_height_normal_y",
                        where,ground.ToString("0.000",CultureInfo.InvariantCulture),F7(normalY),F(spacing),
                        liquid.ToString("0.00",CultureInfo.InvariantCulture));
            }
        }

        // Only the four corner reads of the measured sample; the shared policy fits them to a plane.
        private static bool Footprint(UnityEngine.Vector3 center, float ground, float radius,
            Character actor, out string reason)
        {
            reason="";
            // Probes four points one radius out from the center along +X, -X, +Z and -Z.
            float minX=0f,maxX=0f,minZ=0f,maxZ=0f;
            for(int point=0;point<4;point++)
            {
                var horizontal=point==2 ? UnityEngine.Vector3.forward :
                    point==1 ? UnityEngine.Vector3.left : point==0 ? UnityEngine.Vector3.right :
                    UnityEngine.Vector3.back;
                var corner=center+horizontal*radius;
                // Each corner gets the full Surface test: loaded zone, ground ray, no character
                // under it, no liquid, lava or refused fire.
                if(!Surface(corner,actor,out var height,out var normalY,out reason) ||
                    normalY<0.8f)
                {
                    // If no reason was set, a generic edge-drop text is used. The corner's edge
                    // label is always appended.
                    if(reason.Length==0)
                        reason=PluginText.T("combat.footing_edge_drop_under_part_of_the_capsule_the");
                    reason+=point==2?PluginText.T("combat.edge_z"):point==1?PluginText.T("combat.edge_x_2"):point==0?PluginText.T("combat.edge_x"):PluginText.T("combat.edge_z_2");
                    return false;
                }
                if(point==0)
                    minX=height;
                else if(point==1)
                    minZ=height;
                else if(point==2)
                    maxX=height;
                else
                    maxZ=height;
            }

            // The policy fits a plane through the center ground and the four corner heights, then
            // compares its slope and residual with MaximumSlopeGradient and
            // FootprintResidualLimit(radius).
            if(!ExplorationEvasionPolicy.AllowsFootprintPlane(ground, minX, minZ, maxX, maxZ,
                    radius, out float slope, out float residual))
            {
                reason=PluginText.F(
                    "combat.footing_edge_drop_slope_up_to_deviation_from_the",
                    F(slope),
                    F(ExplorationEvasionPolicy.MaximumSlopeGradient),
                    F(residual),
                    F(ExplorationEvasionPolicy.FootprintResidualLimit(radius)));
                return false;
            }
            return true;
        }

        // The point's own loaded heightmap and one ground ray decide the surface
        // and its normal together. A missing map, a character underneath,
        // water, lava and refused fire are rejected.
        private static bool Surface(UnityEngine.Vector3 point, Character actor, out float height, out float normalY,
            out string reason)
        {
            // Measures ground height and normal Y under point, rejecting any place the capsule may
            // not stand. Every false return sets a reason.
            height = 0f;
            normalY = 0f;
            reason = "";
            // A point outside a loaded zone has no physics to query, so it is refused before any
            // raycast.
            if (!Finite(point) || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(point))
            {
                reason = PluginText.T("combat.the_current_area_is_not_physically_loaded");
                return false;
            }

            var heightmap = Heightmap.FindHeightmap(point);
            if (heightmap == null)
            {
                reason = PluginText.T("combat.the_current_area_is_not_physically_loaded");
                return false;
            }

            // Explicit non-alloc buffer, cast from above the feet.
            int hitCount = UnityEngine.Physics.RaycastNonAlloc(
                point + UnityEngine.Vector3.up * GroundRayAbove, UnityEngine.Vector3.down,
                Hits, GroundRayLength,
                -5, UnityEngine.QueryTriggerInteraction.Ignore);
            // The policy decides whether this hit count could mean hits were dropped. If so, the
            // nearest ground cannot be trusted.
            if (!ExplorationEvasionPolicy.CompleteBuffer(hitCount))
            {
                reason = PluginText.T("combat.the_local_ground_ray_buffer_is_saturated");
                return false;
            }

            // Own colliders and layers this actor ignores are skipped; the nearest other hit is the ground.
            float closest = float.MaxValue;
            UnityEngine.Collider ground = null;
            var groundNormal = UnityEngine.Vector3.up;
            int own = 0;
            int passes = 0;
            for (int index = 0; index < hitCount; index++)
            {
                var hit = Hits[index];
                if (Own(hit.collider, actor))
                {
                    own++;
                    continue;
                }

                if (PassesThrough(hit.collider, actor))
                {
                    passes++;
                    continue;
                }

                if (hit.distance >= closest)
                {
                    continue;
                }

                closest = hit.distance;
                ground = hit.collider;
                height = hit.point.y;
                groundNormal = hit.normal;
            }

            if (ground == null)
            {
                reason = PluginText.F("combat.local_footing_the_ray_is_empty_own_passing", own, passes);
                return false;
            }

            // The nearest surface belonging to a character means the point lies on a creature, not
            // on ground.
            if (ground.GetComponentInParent<Character>() != null)
            {
                reason = PluginText.F("combat.local_footing_a_character_is_under_the_point", Short(ground));
                return false;
            }

            if (!ExplorationEvasionPolicy.Finite(height))
            {
                reason = PluginText.T("combat.local_footing_the_surface_height_is_not_a_number");
                return false;
            }

            // The normal's Y component is taken only when GroundNormalRules accepts the vector.
            if (!GroundNormalRules.TryNormalY(groundNormal.x, groundNormal.y, groundNormal.z, out normalY))
            {
                reason = PluginText.F("combat.local_footing_the_surface_normal_is_undefined",
                    F7(groundNormal.x), F7(groundNormal.y), F7(groundNormal.z));
                return false;
            }

            // A normal Y below 0.8 means the surface tilts more than about 36.9 degrees from
            // horizontal.
            if (normalY < 0.8f)
            {
                reason = PluginText.F("combat.local_footing_normal_y", F(normalY),
                    F(0.8f), Short(ground));
                return false;
            }

            // The liquid, lava and fire queries that follow use the point moved onto the measured
            // surface.
            point.y = height;
            float liquidLevel = Floating.GetLiquidLevel(point, 0f, LiquidType.All);
            if (!ExplorationEvasionPolicy.Finite(liquidLevel))
            {
                reason = PluginText.T("combat.local_footing_the_liquid_level_is_undefined");
                return false;
            }
            // Liquid reaching within 0.1 m below the surface already counts as wet. Example:
            // surface at 10.0 and liquid at 9.95 > 9.9 is refused.
            if(liquidLevel>height-0.1f)
            {
                reason=PluginText.F("combat.local_footing_in_water_liquid_level_m_footing_m",F(liquidLevel),F(height));
                return false;
            }

            try
            {
                // A NullReferenceException from IsLava is reported as heightmap data that is not
                // ready.
                if (heightmap.IsLava(point, 0.6f))
                {
                    reason = PluginText.T("combat.local_footing_in_lava");
                    return false;
                }
            }
            catch (NullReferenceException)
            {
                reason = PluginText.T("combat.local_footing_the_height_map_of_this_area_is_not");
                return false;
            }

            // A burning area is checked first; a fire area only where no burning area covers the point.
            var flame = EffectArea.IsPointInsideArea(point, EffectArea.Type.Burning, 0f);
            var fear = flame != null ? null :
                EffectArea.IsPointInsideArea(point, EffectArea.Type.Fire, 0f);
            if(flame!=null || fear!=null)
            {
                // Passes whichever area was found, and the burning area takes precedence.
                if(FireRefuses(flame!=null ? flame : fear,out string detail))
                {
                    reason=PluginText.F("combat.local_footing_in_fire",detail);
                    return false;
                }
            }
            return true;
        }

        private static void NoteStanding(Character actor,UnityEngine.Vector3 feet,float radius,float height)
        {
            // The reset happens on every call, so early returns leave an empty list.
            stoodCount=0;
            var own=actor.GetSEMan();
            if(own==null)
                return;
            bool burning=own.HaveStatusEffect(SEMan.s_statusEffectBurning);
            // While the actor itself burns, no area is recorded, so FireRefuses never counts an
            // area as already stood in.
            if(burning)
                return;
            UnityEngine.Vector3 lower,upper;
            // The capsule is lowered 0.1 m so that areas just under the feet also count. Triggers
            // are included because effect areas are triggers.
            Capsule(feet-UnityEngine.Vector3.up*0.1f,radius,height,out lower,out upper);
            int count=UnityEngine.Physics.OverlapCapsuleNonAlloc(lower,upper,radius,Overlaps,
                -1,UnityEngine.QueryTriggerInteraction.Collide);
            // When the buffer may have overflowed, the list stays empty.
            if(!ExplorationEvasionPolicy.CompleteBuffer(count))
                return;
            for(int index=0;index<count && stoodCount<Stood.Length;index++)
            {
                var hit=Overlaps[index];
                if(hit==null || !hit.isTrigger || Own(hit,actor))
                    continue;
                var area=hit.GetComponentInParent<EffectArea>();
                if(area==null)
                    continue;
                int type=(int)area.m_type;
                bool flame=(type&(int)EffectArea.Type.Burning)!=0;
                bool fear=(type&(int)EffectArea.Type.Fire)!=0;
                // Only areas with the Fire flag and without the Burning flag are recorded, up to
                // four.
                if(flame || !fear)
                    continue;
                Stood[stoodCount++]=area;
            }
        }

        // The shared policy decides whether this area is one this explorer refuses, given
        // whether it belongs to a burning hearth and whether the explorer already stood in it.
        private static bool FireRefuses(EffectArea area,out string detail)
        {
            detail="";
            // Area types are flag bits, so one area can carry both Burning and Fire.
            int type=(int)area.m_type;
            bool flame=(type&(int)EffectArea.Type.Burning)!=0;
            bool fear=(type&(int)EffectArea.Type.Fire)!=0;
            if(!flame && !fear)
                return false;
            var fireplace=area.GetComponentInParent<Fireplace>();
            // An area counts as a hearth only while its parent Fireplace is burning.
            bool hearth=fireplace!=null && fireplace.IsBurning();
            bool known=false;
            // known is true when NoteStanding recorded this same area under the actor's current
            // capsule.
            for(int index=0;index<stoodCount;index++)
                if(Stood[index]==area)
                    known=true;
            if(!ExplorationEvasionPolicy.FireAreaRefuses(fear,flame,hearth,known))
                return false;
            detail=PluginText.F("combat.type",
                flame ? PluginText.T("combat.flame")+" " : PluginText.T("combat.fire_fear_area")+" ",area.name,type,
                fireplace!=null?PluginText.F("combat.hearth",fireplace.name):PluginText.T("combat.not_a_hearth"));
            return true;
        }

        private static string F(float value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string F7(float value)
        {
            return value.ToString("0.0000000",CultureInfo.InvariantCulture);
        }

        private static void Capsule(UnityEngine.Vector3 feet, float radius, float height,
            out UnityEngine.Vector3 lower, out UnityEngine.Vector3 upper)
        {
            // A 0.04 m skin keeps a valid contact touching a sphere of this radius
            // from reading as an intruding hit.
            lower = feet + UnityEngine.Vector3.up * (radius + 0.04f);
            // Example: radius 0.5 and height 1.8 put the sphere centers 0.54 m and 1.34 m above
            // the feet.
            upper = feet + UnityEngine.Vector3.up * (height - radius + 0.04f);
        }

        private static bool ClearCapsule(UnityEngine.Vector3 feet, float radius, float height,
            Character actor, out string reason)
        {
            reason = "";
            UnityEngine.Vector3 lower, upper;
            Capsule(feet, radius, height, out lower, out upper);
            // Explicit layer mask and non-alloc buffer; triggers are collected too, since
            // a campfire radius or a named effect center is a trigger.
            int count = UnityEngine.Physics.OverlapCapsuleNonAlloc(lower, upper, radius,
                Overlaps,
                -1,
                UnityEngine.QueryTriggerInteraction.Collide);
            if (!ExplorationEvasionPolicy.CompleteBuffer(count))
            {
                reason = PluginText.T("combat.the_capsule_buffer_is_saturated");
                return false;
            }

            // Terrain does not block on its own; it only triggers the lifted TerrainRises test.
            // Any other collider is checked by Blocks, and the first blocker ends the check.
            bool terrain=false;
            for(int index=0;index<count;index++)
            {
                if(IsTerrain(Overlaps[index]))
                    terrain=true;
                else if(Blocks(Overlaps[index], actor, out reason))
                    return false;
            }

            // A zero delta makes TerrainRises use an overlap instead of a cast.
            var zero=UnityEngine.Vector3.zero;
            return !terrain || !TerrainRises(lower,upper,radius,zero,out reason);
        }

        private static bool ClearSweep(UnityEngine.Vector3 from, UnityEngine.Vector3 to, float radius, float height,
            Character actor, out string reason)
        {
            reason = "";
            UnityEngine.Vector3 lower, upper;
            Capsule(from, radius, height, out lower, out upper);
            // Sweeps the capsule from the previous sample to this one on all layers, including
            // triggers.
            var move=to-from;
            int count = UnityEngine.Physics.CapsuleCastNonAlloc(lower, upper, radius, move.normalized,
                Hits,
                move.magnitude,
                -1,
                UnityEngine.QueryTriggerInteraction.Collide);
            if (!ExplorationEvasionPolicy.CompleteBuffer(count))
            {
                reason = PluginText.T("combat.the_capsule_passage_buffer_is_saturated");
                return false;
            }

            bool terrain=false;
            for(int index=0;index<count;index++)
            {
                if(IsTerrain(Hits[index].collider))
                    terrain=true;
                else if(Blocks(Hits[index].collider, actor, out reason))
                    return false;
            }

            // Terrain met on the way is judged by a cast along the same move, lifted by one step.
            return !terrain || !TerrainRises(lower,upper,radius,move,out reason);
        }

        // The capsule is lifted by one step height; terrain still in its way rises higher than a step.
        private static bool TerrainRises(UnityEngine.Vector3 lower,UnityEngine.Vector3 upper,float radius,
            UnityEngine.Vector3 delta,out string reason)
        {
            reason="";
            // 0.45 m is the step height: terrain that still touches the capsule raised by this
            // much counts as too high to step over.
            var step=UnityEngine.Vector3.up*0.45f;
            int count=delta.sqrMagnitude>0f
                ? UnityEngine.Physics.CapsuleCastNonAlloc(lower+step,upper+step,radius,
                    delta.normalized,Hits,delta.magnitude,TerrainMask,
                    UnityEngine.QueryTriggerInteraction.Ignore)
                : UnityEngine.Physics.OverlapCapsuleNonAlloc(lower+step,upper+step,radius,Overlaps,
                    TerrainMask,UnityEngine.QueryTriggerInteraction.Ignore);
            if(!ExplorationEvasionPolicy.CompleteBuffer(count))
            {
                reason=PluginText.T("combat.the_terrain_buffer_is_saturated");
                // A buffer that may be incomplete is treated as rising terrain, which refuses the
                // move.
                return true;
            }
            if(count==0)
                return false;
            reason=PluginText.F("combat.terrain_higher_than_the_m_step_in_the_capsule",F(0.45f));
            return true;
        }

        private static bool IsTerrain(UnityEngine.Collider collider)
        {
            // Only solid colliders on the terrain layer count as terrain. Terrain triggers are
            // handled by Blocks like other triggers.
            return collider!=null && !collider.isTrigger &&
                (TerrainMask & (1<<collider.gameObject.layer))!=0;
        }

        private static bool PassesThrough(UnityEngine.Collider collider, Character actor)
        {
            // Solid colliders whose layer Unity's collision matrix ignores for the actor's layer
            // cannot stop the actor, so they are skipped.
            return collider != null && !collider.isTrigger &&
                   UnityEngine.Physics.GetIgnoreLayerCollision(actor.gameObject.layer, collider.gameObject.layer);
        }

        // Names a collider by its shortened name and its layer.
        private static string Short(UnityEngine.Collider collider)
        {
            // Example: a name such as "Beam_long_over_path(Clone)" becomes "Beam_long_over_p/"
            // followed by the layer name.
            var raw=collider.name ?? "";
            if(raw.EndsWith("(Clone)", System.StringComparison.Ordinal))
                raw=raw.Substring(0,raw.Length-7);
            return (raw.Length>16 ? raw.Substring(0,16) : raw) + "/" +
                UnityEngine.LayerMask.LayerToName(collider.gameObject.layer);
        }

        private static bool Blocks(UnityEngine.Collider collider, Character actor, out string reason)
        {
            // The order matters: the actor's own colliders pass first, then pass-through layers. A
            // character blocks even as a trigger, any other solid blocks, and among triggers only
            // liquid volumes and refused fire block.
            reason = "";
            if (Own(collider, actor))
            {
                return false;
            }

            if (collider == null)
            {
                reason = PluginText.T("combat.an_unknown_collider_in_the_physical_passage");
                return true;
            }

            if (PassesThrough(collider,actor))
            {
                return false;
            }

            if (collider.GetComponentInParent<Character>() != null)
            {
                reason = PluginText.F("combat.another_character_occupies_the_passage",
                    Short(collider), collider.isTrigger ? " (trigger)" : "");
                return true;
            }

            if (!collider.isTrigger)
            {
                reason = PluginText.F("combat.a_physical_obstacle_occupies_the_passage", Short(collider));
                return true;
            }

            // Destination safety and physical passage are separate facts.
            if (collider.GetComponentInParent<WaterVolume>() != null ||
                collider.GetComponentInParent<LiquidVolume>() != null)
            {
                reason = PluginText.T("combat.the_capsule_passage_crosses_a_liquid_volume");
                return true;
            }

            var area=collider.GetComponentInParent<EffectArea>();
            if(area!=null && FireRefuses(area,out reason))
            {
                reason=PluginText.F("combat.the_capsule_passage_crosses_fire",reason);
                return true;
            }

            return false;
        }

        private static bool Own(UnityEngine.Collider collider, Character actor)
        {
            // IsChildOf is also true for the actor's own transform, so colliders on the root count
            // as its own.
            return collider != null && collider.transform.IsChildOf(actor.transform);
        }

        private static bool Finite(UnityEngine.Vector3 value)
        {
            // Each component must pass the policy's Finite test, so any NaN or infinite component
            // fails.
            return ExplorationEvasionPolicy.Finite(value.x) &&
                   ExplorationEvasionPolicy.Finite(value.y) &&
                   ExplorationEvasionPolicy.Finite(value.z);
        }
    }

}
