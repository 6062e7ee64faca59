/*
 * Looks at what stands ahead of a companion body on its flattened facing. A forward capsule cast
 * comes first. A wider overlap catches anything already pressed against the capsule's flank. When
 * nothing solid is met, it falls back to the terrain height profile. A collider that is found is
 * classified from its components into ObstacleFacts, then measured for column height, thickness by
 * a back-cast, the landing spot beyond it, run-up room behind and headroom above. Every method
 * writes into the same static buffers (Hits, Overlap, ColumnTops, Heights and the piece lists), so
 * calls must not overlap, and values read from Hits must be copied out before the next physics
 * query reuses it.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The single full-fidelity "is there something here" reader, shared by every consumer:
    /// chopping, mining, barriers, doors, containers, ships and ground shapes. A consumer supplies only two
    /// policy decisions: the sweep direction it cares about and the utility protection radius.
    /// </summary>
    internal static class ObstacleProbe
    {
        // A CAPSULE from knee to near-shoulder, radius 0.3, cast AHEAD at CastReach. An obstacle is
        // whatever this cast finds first, and its height is the COLUMN's own supporting surface
        // measured behind the cast point; the shape's bounds are used only when no surface is found.
        internal const float CastReach = 1.6f;
        /// <summary>
        /// With centres at 0.5 m and 1.4 m above the feet, this radius makes the swept capsule
        /// reach from 0.2 m to 1.7 m above the feet.
        /// </summary>
        internal const float CastRadius = 0.3f;
        /// <summary>
        /// Thickness reported when the back-cast never meets the blocker's far face, and the upper
        /// bound that turns on the extra crest sampling.
        /// </summary>
        internal const float BackProbeLength = 4.0f;
        /// <summary>
        /// A cast hit farther ahead than this is not treated as touching, so the flank overlap
        /// still runs and may replace it.
        /// </summary>
        internal const float TouchDistance = 0.05f;
        /// <summary>
        /// Added to CastRadius for the flank overlap, giving 0.45 m, and also the forward limit a
        /// flank contact may lie ahead of the origin.
        /// </summary>
        internal const float TouchSlack = 0.15f;
        /// <summary>
        /// Cap on how many player-built piece positions NearestBuiltMeters collects before handing
        /// them on.
        /// </summary>
        internal const int MaximumNearPieces = 8192;
        /// <summary>
        /// Stride of the terrain profile: 24 samples at 0.25 m cover 0.25 m to 6.0 m ahead.
        /// </summary>
        internal const float GroundStep = 0.25f;

        /// <summary>
        /// Recomputed on every access; the vehicle layer is included here but not in PieceMask or
        /// the landing mask.
        /// </summary>
        private static int SolidMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private static int PieceMask => LayerMask.GetMask("piece", "Default_small", "Default", "static_solid");

        // The caller-facing shape: direction already means what the consumer wants.
        internal static ObstacleProbeResult Measure(CompanionHumanoid body, Vector3 direction, float protectRadius)
        {
            // Measures from the body's own position and allows the terrain-profile fallback.
            return MeasureFrom(body, body.transform.position, direction, protectRadius, true);
        }

        internal static ObstacleProbeResult MeasureFrom(CompanionHumanoid body, Vector3 feet, Vector3 direction, float protectRadius, bool allowGround)
        {
            // The single full-fidelity read. Casts ahead; if something is in the way, reports
            // what it is, how tall it stands (the COLUMN's top behind the cast point, not the
            // blocker's bounds) and how thick it is (a short back-cast to the far face).
            var result = new ObstacleProbeResult();
            // Only the horizontal facing counts; a vertical or zero direction returns a result
            // with Hit left at its default.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
            {
                return result;
            }

            direction.Normalize();

            Vector3 castOrigin = feet + Vector3.up * 0.5f;
            Vector3 castTip = feet + Vector3.up * 1.4f;
            int solidMask = SolidMask;

            // The results are not taken in order, so the loop below scans every hit for the
            // smallest distance and skips colliders belonging to the body itself.
            int count = Physics.CapsuleCastNonAlloc(castOrigin, castTip, CastRadius, direction, Hits, CastReach, solidMask, QueryTriggerInteraction.Ignore);

            int chosen = -1;
            float chosenDistance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                Collider collider = Hits[i].collider;
                if (collider == null || collider.transform.IsChildOf(body.transform))
                {
                    continue;
                }

                float distance = Hits[i].distance;
                if (distance < chosenDistance)
                {
                    chosenDistance = distance;
                    chosen = i;
                }
            }

            // The chosen collider and point are copied out now because ColumnTopAt and the
            // back-cast later overwrite the shared Hits buffer.
            Collider blocker = chosen >= 0 ? Hits[chosen].collider : null;
            Vector3 point = chosen >= 0 ? Hits[chosen].point : feet;

            // A blocker already pressed against the capsule's flank is not reported by the cast;
            // a slightly wider overlap picks the one lying closest to the facing line.
            bool lateralSource = false;
            // This runs when nothing was cast at all or the cast hit lies beyond TouchDistance, so
            // a flank contact can replace a farther cast hit.
            if (chosen < 0 || chosenDistance > TouchDistance)
            {
                int sweepHits = Physics.OverlapCapsuleNonAlloc(castOrigin, castTip, CastRadius + TouchSlack, Overlap, solidMask, QueryTriggerInteraction.Ignore);
                float lip = float.MaxValue;
                Collider lipBlocker = null;
                Vector3 lipPoint = feet;
                for (int i = 0; i < sweepHits; i++)
                {
                    Collider collider = Overlap[i];
                    if (collider == null || collider.transform.IsChildOf(body.transform))
                    {
                        continue;
                    }

                    // Terrain and creatures never count as flank blockers; terrain is left to the
                    // ground profile.
                    if (collider.GetComponentInParent<Heightmap>() != null || collider.GetComponentInParent<Character>() != null)
                    {
                        continue;
                    }

                    // A NaN x component marks a collider whose closest point could not be read,
                    // and that collider is skipped.
                    Vector3 near = NativeHarvestAlternativeSources.ClosestPoint(collider, castOrigin);
                    if (float.IsNaN(near.x))
                    {
                        continue;
                    }

                    Vector3 toNear = near - castOrigin;
                    toNear.y = 0f;
                    // The horizontal offset is split into a part along the facing and a sideways
                    // part. For example, a point 0.3 m ahead and 0.1 m aside gives along 0.3 and
                    // spread 0.1, which passes because along is within 0 to 0.45 and spread is at
                    // most 0.24.
                    float along = Vector3.Dot(toNear, direction);
                    float spread = (toNear - direction * along).magnitude;
                    if (along < 0f || along > CastRadius + TouchSlack || spread > CastRadius * 0.8f)
                    {
                        continue;
                    }

                    // Of all accepted colliders, the one nearest the facing line wins, not the one
                    // nearest the body.
                    if (spread < lip)
                    {
                        lip = spread;
                        lipBlocker = collider;
                        lipPoint = near;
                    }
                }

                if (lipBlocker != null)
                {
                    blocker = lipBlocker;
                    point = lipPoint;
                    // Zero distance together with lateralSource makes the step below keep the
                    // overlap's closest point instead of re-measuring it.
                    chosenDistance = 0f;
                    chosen = 0;
                    lateralSource = true;
                }
            }

            if (blocker == null)
            {
                // Without ground allowed, an empty forward reading ends here with Hit false.
                if (!allowGround)
                {
                    return result;
                }

                ObstacleProbeResult shape = MeasureGround(body, direction, protectRadius);
                if (!shape.Hit)
                {
                    return result;
                }

                return shape;
            }

            // Terrain met by the cast or the overlap gives way to the profile only when a ground
            // shape is found; otherwise the terrain collider itself goes on to be measured as the
            // blocker.
            if (blocker.GetComponentInParent<Heightmap>() != null)
            {
                // A cast that met the terrain itself: the ground profile is the better reading.
                if (allowGround)
                {
                    ObstacleProbeResult slope = MeasureGround(body, direction, protectRadius);
                    if (slope.Hit)
                    {
                        return slope;
                    }
                }
                else
                {
                    return result;
                }
            }

            // A blocker touched at zero distance is re-measured against the blocker alone;
            // otherwise the cast's (or the overlap's) own contact stands.
            Vector3 source = !lateralSource && chosenDistance <= 0.0001f ? blocker.ClosestPoint(castOrigin) : point;

            // From here on the reading always reports a hit, even when classification fails inside
            // Classify.
            result.Hit = true;
            result.Collider = blocker;
            result.NearPoint = source;

            // NaN marks height, thickness and nearby-built distance as not yet measured; Classify
            // fills NearBuiltMeters only for harvestable sources, so other kinds keep NaN.
            ObstacleFacts facts = new ObstacleFacts { Height = float.NaN, Thickness = float.NaN, NearBuiltMeters = float.NaN, Prefab = "" };
            Classify(blocker, source, protectRadius, ref facts, out result.Source, out result.Root);

            // The real height: the COLUMN's supporting surface, measured behind the cast
            // point, not blocker.bounds. Falls back to the bounds top when no surface is found.
            Vector3 column = source + direction * 0.08f;
            float columnTop = ColumnTopAt(column, blocker, body, solidMask);
            if (float.IsNaN(columnTop))
            {
                columnTop = blocker.bounds.max.y;
            }

            // Height is measured from the feet and clamped at zero. For example, a column top at
            // 1.3 with feet at 0.2 gives 1.1.
            facts.Height = Mathf.Max(0f, columnTop - feet.y);

            // Thickness: back-cast along the facing from a few metres past the source to the far
            // face of this same blocker; only THIS blocker counts as its own far face.
            float thickness = BackProbeLength;
            // The ray starts 4 m past the contact at a height halfway up the obstacle, kept
            // between 0.3 m and 1.2 m above the feet, and is cast back 4.2 m so it can reach a
            // little behind the contact.
            int farCount = Physics.RaycastNonAlloc(
                new Vector3(source.x, feet.y + Mathf.Clamp(facts.Height * 0.5f, CastRadius, 1.2f), source.z) + direction * 4f,
                -direction,
                Hits,
                4.2f, solidMask, QueryTriggerInteraction.Ignore);
            Vector3 far = source + direction * 4f;
            for (int i = 0; i < farCount; i++)
            {
                // Hits on other colliders are ignored; the first reported hit on the blocker
                // itself is taken as its far face.
                if (Hits[i].collider != blocker)
                {
                    continue;
                }

                far = Hits[i].point;
                // Thickness is the far face's distance along the facing. For example, a far face
                // 1.5 m ahead of the contact gives 1.5; when no face is found the value stays 4
                // and far sits 4 m ahead.
                thickness = Mathf.Max(0f, Vector3.Dot(far - source, direction));
                break;
            }

            facts.Thickness = thickness;
            result.FarPoint = far;

            // A blocker with a measured far face may rise higher further in: sample the column
            // at its middle and just before its far face, and keep the highest top.
            if (thickness < BackProbeLength && thickness > 0.2f)
            {
                float crestH = ColumnTopAt(source + direction * (thickness * 0.5f), blocker, body, solidMask);
                float farH = ColumnTopAt(source + direction * (thickness - 0.08f), blocker, body, solidMask);
                float crown = columnTop;
                if (!float.IsNaN(crestH) && crestH > crown)
                {
                    crown = crestH;
                }

                if (!float.IsNaN(farH) && farH > crown)
                {
                    crown = farH;
                }

                facts.Height = Mathf.Max(0f, crown - feet.y);
            }

            // A Mistlands cliff is rock, not a harvest target: reclassify before deriving policy from the kind.
            if (ObstacleClassifier.IsMistlandsCliffName(facts.Prefab))
            {
                facts.Kind = ObstacleClassifier.CliffKind(facts.Height);
                facts.ToolSkill = NativeToolSkill.None;
                facts.MultiPart = false;
                facts.ComponentsUnknown = false;
                // Clearing Source means this rock is no longer handed on as a harvestable object.
                result.Source = null;
            }

            result.Facts = facts;

            // The landing is placed past FarPoint, so it depends on the thickness measured above.
            MeasureLanding(feet, direction, ref result);

            Vector3 chest = feet + Vector3.up * 0.9f;
            // The run-up test looks backward from chest height over the same 1.6 m reach; headroom
            // is checked from 1.6 m up for a further 1.8 m, so up to 3.4 m above the feet.
            result.RunUpClear = !Physics.Raycast(chest, -direction, CastReach, solidMask, QueryTriggerInteraction.Ignore);
            result.HeadroomClear = !Physics.Raycast(feet + Vector3.up * CastReach, Vector3.up, 1.8f, solidMask, QueryTriggerInteraction.Ignore);
            return result;
        }

        private static float ColumnTopAt(Vector3 column, Collider collider, CompanionHumanoid body, int mask)
        {
            // The blocker's own highest surface on the column, plus every other surface the ray
            // meets (not the body, not a creature), which the rules weigh to settle the top.
            float top = float.NaN;
            // The ray starts 4 m above the column point and travels 6 m down, so it sees surfaces
            // from 4 m above to 2 m below that point.
            int count = Physics.RaycastNonAlloc(column + Vector3.up * 4f, Vector3.down, Hits, 6f, mask, QueryTriggerInteraction.Ignore);
            int surfaces = 0;
            for (int i = 0; i < count; i++)
            {
                Collider hit = Hits[i].collider;
                // Only the highest hit on the blocker itself sets top; its other hits are not kept
                // as surfaces.
                if (hit == collider)
                {
                    if (float.IsNaN(top) || Hits[i].point.y > top)
                    {
                        top = Hits[i].point.y;
                    }

                    continue;
                }

                if (hit == null || hit.transform.IsChildOf(body.transform) || hit.GetComponentInParent<Character>() != null)
                {
                    continue;
                }

                // ColumnTops has as many slots as Hits, so every qualifying surface fits.
                if (surfaces < ColumnTops.Length)
                {
                    ColumnTops[surfaces++] = Hits[i].point.y;
                }
            }

            // NaN here means the ray never touched the blocker, and the caller falls back to the
            // blocker's bounds.
            if (float.IsNaN(top))
            {
                return top;
            }

            // The blocker's own top and the other surfaces gathered on the column are handed to
            // ObstacleJumpLinkRules.ColumnTop, which settles the reported top.
            return ObstacleJumpLinkRules.ColumnTop(top, ColumnTops, surfaces);
        }

        internal static ObstacleProbeResult MeasureGround(CompanionHumanoid body, Vector3 direction, float protectRadius)
        {
            // Samples the terrain height ahead in GroundStep strides and reads a rise or a ditch
            // out of the profile.
            var result = new ObstacleProbeResult();
            direction.y = 0f;
            // Without a ZoneSystem instance, or with a flat direction, no profile can be read and
            // the result stays empty.
            if (direction.sqrMagnitude < 0.0001f || ZoneSystem.instance == null)
            {
                return result;
            }

            direction.Normalize();
            Vector3 start = body.transform.position;
            if (!ZoneSystem.instance.GetGroundHeight(start, out float groundY))
            {
                return result;
            }

            // Each of the 24 samples must lie in a loaded zone with a readable ground height; a
            // single failure abandons the whole profile.
            for (int i = 0; i < Heights.Length; i++)
            {
                Vector3 sample = start + direction * ((i + 1) * GroundStep);
                if (!ZoneSystem.instance.IsZoneLoaded(sample) || !ZoneSystem.instance.GetGroundHeight(sample, out float height))
                {
                    return result;
                }

                Heights[i] = height;
            }

            GroundProfile profile = ObstacleProfileRules.Classify(groundY, Heights, Heights.Length, GroundStep);
            // A shape equal to the enum default means the profile showed neither a rise nor a
            // ditch.
            if (profile.Shape == default(GroundShape))
            {
                return result;
            }

            ObstacleKind kind = ObstacleProfileRules.KindOf(profile.Shape, profile.Metres);
            Vector3 near;
            Vector3 wayDir;
            if (profile.Shape == GroundShape.Rise)
            {
                // The edge is set at the middle of the step where the profile changes. For
                // example, EdgeIndex 3 gives (3 + 0.5) × 0.25 = 0.875 m; a rise sits there at its
                // top height and the way leads back toward the body.
                float edge = (profile.EdgeIndex + 0.5f) * GroundStep;
                near = start + direction * edge;
                near.y = groundY + profile.Metres;
                wayDir = -direction;
            }
            else
            {
                float edge = (profile.EdgeIndex + 0.5f) * GroundStep;
                // For a ditch, the near point is pulled back one step to stay on the near lip, at
                // the starting ground height, and is never behind the body. For example, EdgeIndex
                // 3 gives 0.625 m.
                near = start + direction * Mathf.Max(0f, edge - GroundStep);
                near.y = groundY;
                wayDir = direction;
            }

            ObstacleFacts facts = new ObstacleFacts
            {
                Kind = kind,
                Height = profile.Shape == GroundShape.Rise ? profile.Metres : 0f,
                Thickness = profile.Shape == GroundShape.Ditch ? profile.Length : 0.4f,
                NearBuiltMeters = 1e6f,
                Prefab = "terrain",
                Id = ((long)Mathf.RoundToInt(near.x / 2f) << 32) ^ (uint)Mathf.RoundToInt(near.z / 2f),
            };

            try
            {
                // If any of these world checks throws, the facts are marked as components unknown
                // rather than leaving the whole probe to fail.
                facts.Warded = !PrivateArea.CheckAccess(near, 0f, false, true);
                facts.InDungeon = Character.InInterior(near);
                facts.InLocation = Location.IsInsideNoBuildLocation(near);
            }
            catch (Exception)
            {
                facts.ComponentsUnknown = true;
            }

            result.Hit = true;
            result.Shape = profile.Shape;
            result.ShapeMetres = profile.Metres;
            result.ShapeLength = profile.Length;
            result.Facts = facts;
            result.NearPoint = near;
            result.FarPoint = near + direction * (profile.Shape == GroundShape.Ditch ? profile.Length : 0.4f);
            result.HaveWay = true;
            result.WayLip = near;
            result.WayDir = wayDir;
            result.Root = null;
            result.Collider = null;
            result.Source = null;

            // Measured from the body's position; a ground reading has no collider, root or source.
            MeasureLanding(start, direction, ref result);

            Vector3 chest = start + Vector3.up * 0.9f;
            int solidMask = SolidMask;
            result.RunUpClear = !Physics.Raycast(chest, -direction, CastReach, solidMask, QueryTriggerInteraction.Ignore);
            result.HeadroomClear = !Physics.Raycast(start + Vector3.up * CastReach, Vector3.up, 1.8f, solidMask, QueryTriggerInteraction.Ignore);
            return result;
        }

        // Where a vault over the obstacle comes down: support, height change, slope, liquid,
        // hazards and how far the ground falls away around the landing spot.
        private static void MeasureLanding(Vector3 feet, Vector3 direction, ref ObstacleProbeResult result)
        {
            // The landing is 0.7 m past the far point. It stays unknown and unsupported when its
            // zone is not loaded or the ray finds no ground.
            Vector3 landing = result.FarPoint + direction * 0.7f;
            result.LandingPoint = landing;
            result.LandingKnown = false;
            result.LandingSupported = false;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(landing))
            {
                return;
            }

            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            // The ray starts 3 m above the landing and travels 8 m down, so it finds ground up to
            // 5 m below that spot; vehicles are left out of this mask.
            if (!Physics.Raycast(landing + Vector3.up * 3f, Vector3.down, out RaycastHit ground, 8f, mask, QueryTriggerInteraction.Ignore))
            {
                return;
            }

            result.LandingKnown = true;
            result.LandingSupported = true;
            result.LandingPoint = ground.point;
            result.LandingHeightDelta = ground.point.y - feet.y;
            result.LandingSlopeDegrees = Vector3.Angle(ground.normal, Vector3.up);
            float liquid = Floating.GetLiquidLevel(ground.point, 0f, LiquidType.All);
            // Depth is the liquid level minus the ground height, clamped at zero, so dry ground
            // reports 0.
            result.LandingLiquidDepth = Mathf.Max(0f, liquid - ground.point.y);
            result.LandingHazard = ZoneSystem.instance.IsLava(ground.point, false) || EffectArea.IsPointInsideArea(ground.point, EffectArea.Type.Fire, 0f) != null;

            float edgeDrop = 0f;
            // Four probes are taken at 0°, 90°, 180° and 270°, each 0.7 m around the landing
            // point, and the largest fall is kept. For example, ground at 10 with one probe
            // hitting at 8.5 gives a drop of 1.5.
            for (int i = 0; i < 4; i++)
            {
                float angle = i * Mathf.PI * 0.5f;
                Vector3 probe = ground.point + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 0.7f + Vector3.up * 1f;
                if (!Physics.Raycast(probe, Vector3.down, out RaycastHit edge, 6f, mask, QueryTriggerInteraction.Ignore))
                {
                    // A probe that hits nothing counts as 6 m, which is more than any measured
                    // drop, because a hit can lie at most 5 m below the landing.
                    edgeDrop = Mathf.Max(edgeDrop, 6f);
                }
                else
                {
                    edgeDrop = Mathf.Max(edgeDrop, ground.point.y - edge.point.y);
                }
            }

            result.LandingEdgeDrop = edgeDrop;
        }

        private static void Classify(Collider collider, Vector3 point, float protectRadius, ref ObstacleFacts facts, out Component source, out GameObject root)
        {
            source = null;
            // The root defaults to the rigidbody's object or else the transform root; later
            // branches narrow it to a piece or a harvest source.
            root = collider.attachedRigidbody != null ? collider.attachedRigidbody.gameObject : collider.transform.root.gameObject;
            facts.Kind = ObstacleKind.Unknown;
            facts.ToolSkill = NativeToolSkill.None;
            try
            {
                // The checks run in priority order: creature, ship or cart, door, container, then
                // piece. Each of the first three returns at once.
                if (collider.GetComponentInParent<Character>() != null)
                {
                    facts.Kind = ObstacleKind.Creature;
                    facts.Moving = true;
                    return;
                }

                Piece piece = collider.GetComponentInParent<Piece>();
                if (collider.GetComponentInParent<Ship>() != null || collider.GetComponentInParent<Vagon>() != null)
                {
                    facts.Kind = ObstacleKind.Ship;
                    facts.ShipOrCart = true;
                    facts.Moving = true;
                    root = piece != null ? piece.gameObject : root;
                    facts.Prefab = Name(root);
                    return;
                }

                if (collider.GetComponentInParent<Door>() != null)
                {
                    facts.Kind = ObstacleKind.Door;
                    facts.PlayerBuilt = piece != null && piece.GetCreator() != 0L;
                    facts.Prefab = Name(piece != null ? piece.gameObject : root);
                    return;
                }

                // A container does not return here, so a container that is also a piece still
                // takes the piece's root, name and build flags below.
                if (collider.GetComponentInParent<Container>() != null)
                {
                    facts.Kind = ObstacleKind.Container;
                    facts.Container = true;
                    facts.Prefab = Name(root);
                }

                if (piece != null)
                {
                    root = piece.gameObject;
                    facts.Prefab = Name(root);
                    facts.PlayerBuilt = piece.GetCreator() != 0L;
                    // Only a kind not already set here, such as Container, is replaced by
                    // PlayerPiece or LocationPiece, depending on whether the piece has a creator.
                    if (facts.Kind == default(ObstacleKind))
                    {
                        facts.Kind = facts.PlayerBuilt ? ObstacleKind.PlayerPiece : ObstacleKind.LocationPiece;
                    }

                    // Pieces return before the ward, dungeon and nearby-build checks, so those
                    // facts stay at their initial values for pieces.
                    facts.InLocation = !facts.PlayerBuilt;
                    return;
                }

                if (facts.Kind == ObstacleKind.Container)
                {
                    return;
                }

                TreeBase tree = collider.GetComponentInParent<TreeBase>();
                TreeLog log = collider.GetComponentInParent<TreeLog>();
                MineRock5 multiRock = collider.GetComponentInParent<MineRock5>();
                MineRock rock = collider.GetComponentInParent<MineRock>();
                Destructible destructible = collider.GetComponentInParent<Destructible>();
                // When several harvest components are present, the first match wins: tree, log,
                // MineRock5, MineRock, then Destructible.
                if (tree != null)
                {
                    source = tree;
                    facts.Kind = ObstacleKind.Tree;
                    facts.ToolSkill = NativeToolSkill.Axes;
                    facts.MinToolTier = tree.m_minToolTier;
                    facts.Health = tree.m_health;
                }
                else if (log != null)
                {
                    source = log;
                    facts.Kind = ObstacleKind.Log;
                    facts.ToolSkill = NativeToolSkill.Axes;
                    facts.MinToolTier = log.m_minToolTier;
                    facts.Health = log.m_health;
                }
                else if (multiRock != null)
                {
                    source = multiRock;
                    facts.Kind = ObstacleKind.MineRock;
                    facts.MultiPart = true;
                    facts.ToolSkill = NativeToolSkill.Pickaxes;
                    facts.MinToolTier = multiRock.m_minToolTier;
                    // A MineRock5 reports zero health here; only its tool tier is read.
                    facts.Health = 0f;
                }
                else if (rock != null)
                {
                    source = rock;
                    facts.Kind = ObstacleKind.MineRock;
                    facts.ToolSkill = NativeToolSkill.Pickaxes;
                    facts.MinToolTier = rock.m_minToolTier;
                    facts.Health = rock.m_health;
                }
                else if (destructible != null)
                {
                    source = destructible;
                    facts.MinToolTier = destructible.m_minToolTier;
                    facts.Health = destructible.m_health;
                    // The tool skill for a Destructible comes from its type together with its chop
                    // and pickaxe damage modifiers, and the kind then follows from that skill.
                    NativeToolSkill skill = NativeToolGate.SkillFor(
                        NativeSourceKind.Destructible,
                        destructible.m_destructibleType == DestructibleType.Tree ? "Tree" : "Default",
                        NativeResourceLive.ModOf(destructible.m_damages.m_chop),
                        NativeResourceLive.ModOf(destructible.m_damages.m_pickaxe));
                    facts.ToolSkill = skill;
                    ObstacleKind prefabKind = ObstacleClassifier.FromPrefab(Name(destructible.gameObject));
                    ObstacleKind kind;
                    if (skill == NativeToolSkill.Pickaxes)
                    {
                        kind = ObstacleKind.Rock;
                    }
                    else if (skill == NativeToolSkill.Axes)
                    {
                        kind = prefabKind == ObstacleKind.Log ? ObstacleKind.Log : ObstacleKind.Stump;
                    }
                    else
                    {
                        kind = ObstacleKind.Unknown;
                    }

                    facts.Kind = kind;
                    // A pickaxe target that is not a mineral deposit, and whose prefab name does
                    // not mark it as rock, is downgraded to Unknown.
                    if (skill == NativeToolSkill.Pickaxes
                        && !NativeDepositRules.IsMineralDeposit(
                            NativeResourceLive.ModOf(destructible.m_damages.m_pickaxe),
                            NativeResourceLive.ModOf(destructible.m_damages.m_chop),
                            NativeHarvestTargets.WeaponDamageHurts(destructible.m_damages))
                        && prefabKind != ObstacleKind.Rock
                        && prefabKind != ObstacleKind.MineRock)
                    {
                        facts.Kind = ObstacleKind.Unknown;
                    }

                    // A bush prefab name overrides any kind derived from the tool skill.
                    if (prefabKind == ObstacleKind.Bush)
                    {
                        facts.Kind = ObstacleKind.Bush;
                    }
                }
                else if (collider.GetComponentInParent<Heightmap>() != null)
                {
                    // Terrain returns early, so it never reaches the altar, ward or location
                    // checks.
                    facts.Kind = ObstacleKind.Terrain;
                    facts.Prefab = "terrain";
                    return;
                }

                if (source != null)
                {
                    root = source.gameObject;
                    facts.Prefab = Name(root);
                }
                else
                {
                    facts.Prefab = Name(root);
                }

                if (ObstacleClassifier.FromPrefab(facts.Prefab) == ObstacleKind.Altar)
                {
                    facts.Kind = ObstacleKind.Altar;
                    facts.Altar = true;
                }

                // An offering bowl or rune stone marks an altar whatever its prefab name says.
                if (collider.GetComponentInParent<OfferingBowl>() != null || collider.GetComponentInParent<RuneStone>() != null)
                {
                    facts.Kind = ObstacleKind.Altar;
                    facts.Altar = true;
                }

                facts.UniqueProp = ObstacleClassifier.IsUniqueName(facts.Prefab);
                facts.InDungeon = Character.InInterior(point) || ObstacleClassifier.IsDungeonName(facts.Prefab) || collider.GetComponentInParent<Room>() != null;
                facts.InLocation = collider.GetComponentInParent<Location>() != null || Location.IsInsideNoBuildLocation(point);
                facts.Warded = !PrivateArea.CheckAccess(point, 0f, false, true);
                // Any obstacle still Unknown at this point is flagged as having unknown
                // components.
                facts.ComponentsUnknown = facts.Kind == ObstacleKind.Unknown;
                if (source != null)
                {
                    // Support and nearby-build distance are measured only for harvestable sources,
                    // the things a consumer might cut or mine.
                    facts.SupportsPiece = SupportsPlayerPiece(collider);
                    facts.NearBuiltMeters = NearestBuiltMeters(point, protectRadius);
                }
            }
            catch (Exception)
            {
                // A component read failed (e.g. a piece mid-instantiation): an unread
                // obstacle is never bulldozed.
                facts.Kind = ObstacleKind.Unknown;
                facts.ComponentsUnknown = true;
            }
        }

        private static string Name(GameObject go)
        {
            // A null object yields an empty name, which the name checks in ObstacleClassifier then
            // receive.
            return go == null ? "" : Utils.GetPrefabName(go);
        }

        // Whether a player-built piece rests against or within reach of the blocker.
        private static bool SupportsPlayerPiece(Collider blocker)
        {
            // The world-aligned bounds grow by CastRadius in size, 0.15 m per face, so pieces just
            // touching the blocker are included.
            Bounds bounds = blocker.bounds;
            bounds.Expand(CastRadius);
            int count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents, Overlap, Quaternion.identity, PieceMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider other = Overlap[i];
                if (other == null || other == blocker)
                {
                    continue;
                }

                Piece piece = other.GetComponentInParent<Piece>();
                // A creator ID of zero marks a piece that was not player-built; only pieces with a
                // creator count as supported.
                if (piece != null && piece.GetCreator() != 0L)
                {
                    return true;
                }
            }

            return false;
        }

        internal static float NearestBuiltMeters(Vector3 point, float protectRadius)
        {
            // When protection is disabled, 1e6 stands for "nothing built nearby", the same value a
            // ground reading uses.
            if (!TreeBaseProtectRules.Enabled(protectRadius))
            {
                return 1e6f;
            }

            Pieces.Clear();
            PieceX.Clear();
            PieceZ.Clear();
            PieceR.Clear();
            // The search radius is the normalized protect radius plus 3 m; the shared lists are
            // cleared first because every call reuses them.
            Piece.GetAllPiecesInRadius(point, TreeBaseProtectRules.Normalize(protectRadius) + 3f, Pieces);
            for (int i = 0; i < Pieces.Count && PieceX.Count < MaximumNearPieces; i++)
            {
                Piece piece = Pieces[i];
                if (piece == null || piece.GetCreator() == 0L)
                {
                    continue;
                }

                Vector3 position = piece.transform.position;
                PieceX.Add(position.x);
                PieceZ.Add(position.z);
                // Each piece is treated as a 0.5 m radius disc around its position for the
                // distance rules.
                PieceR.Add(0.5f);
            }

            return ObstacleProtectionRules.NearestPieceMeters(point.x, point.z, PieceX, PieceZ, PieceR);
        }

        /// <summary>
        /// Shared scratch buffers. Hits serves the forward cast, the back-cast and every column
        /// ray, so each caller reads it before the next query. ColumnTops matches Hits' 24 slots,
        /// and Heights sets the 24-sample ground profile.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[24];
        private static readonly Collider[] Overlap = new Collider[48];
        private static readonly float[] ColumnTops = new float[24];
        private static readonly List<Piece> Pieces = new List<Piece>(96);
        private static readonly List<float> PieceX = new List<float>(96);
        private static readonly List<float> PieceZ = new List<float>(96);
        private static readonly List<float> PieceR = new List<float>(96);
        private static readonly float[] Heights = new float[24];
    }
}
