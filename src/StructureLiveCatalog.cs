/*
 * Turns Valheim building prefabs into StructurePieceTemplate records for the structure model and
 * serves them by prefab name. The constructor walks a build PieceTable and reads each enabled
 * piece whose positive costs are all Wood. The names whose read succeeded become Prefabs. TryGet
 * goes through Template, which answers from the same cache or otherwise fetches the prefab from
 * ZNetScene and reads it without the wood filter. Read gathers wear, cost, collider, station,
 * fireplace and bed data into one template, with every point and box stored relative to the prefab
 * root, and sets its role through Classify.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal sealed class StructureLiveCatalog : IStructureCatalog
    {
        /// <summary>
        /// Keyed by exact prefab name. A null value marks a name whose read threw or produced no
        /// usable collider, so Template returns null for it again without re-reading.
        /// </summary>
        private readonly Dictionary<string, StructurePieceTemplate> cache = new Dictionary<string, StructurePieceTemplate>(StringComparer.Ordinal);
        /// <summary>
        /// Holds only names added by the constructor with a non-null template; names resolved later
        /// by Template are never added here.
        /// </summary>
        private readonly List<string> candidates = new List<string>();

        /// <summary>
        /// A null table or piece list leaves both collections empty, and every lookup then falls
        /// through to ZNetScene in Template.
        /// </summary>
        internal StructureLiveCatalog(PieceTable buildTable)
        {
            if (buildTable == null || buildTable.m_pieces == null)
            {
                return;
            }
            foreach (GameObject prefab in buildTable.m_pieces)
            {
                if (prefab == null)
                {
                    continue;
                }
                Piece piece = prefab.GetComponent<Piece>();
                // Disabled pieces and pieces failing WoodOnly are skipped without a cache entry,
                // so a later TryGet for such a name still reads the prefab through Template.
                if (piece == null || !piece.m_enabled || !WoodOnly(piece))
                {
                    continue;
                }
                StructurePieceTemplate template = null;
                // An exception while reading one prefab only marks that name as failed; the
                // remaining pieces of the table are still processed.
                try
                {
                    template = Read(prefab, prefab.name);
                }
                catch (Exception)
                {
                    template = null;
                }
                cache[prefab.name] = template;
                if (template != null)
                {
                    candidates.Add(prefab.name);
                }
            }
        }

        public IEnumerable<string> Prefabs { get { return candidates; } }

        /// <summary>
        /// Returns false for a null or empty name, a failed read, or a prefab with no usable
        /// collider; template is null in each of those cases.
        /// </summary>
        public bool TryGet(string prefab, out StructurePieceTemplate template)
        {
            template = null;
            StructurePieceTemplate value = Template(prefab);
            if (value == null)
            {
                return false;
            }
            template = value;
            return true;
        }

        /// <summary>
        /// Cache hits, including cached nulls, return at once. A miss reads the prefab once and
        /// stores the outcome whether or not it succeeded.
        /// </summary>
        private StructurePieceTemplate Template(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }
            StructurePieceTemplate cached;
            if (cache.TryGetValue(prefabName, out cached))
            {
                return cached;
            }
            StructurePieceTemplate template = null;
            try
            {
                // When ZNetScene is not yet available or has no prefab of that name, null is
                // cached for the name and returned by every later call.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
                if (prefab != null)
                {
                    template = Read(prefab, prefabName);
                }
            }
            catch (Exception)
            {
                template = null;
            }
            cache[prefabName] = template;
            return template;
        }

        /// <summary>
        /// Requirements with zero or negative amounts are ignored, and every remaining one must be
        /// the item named Wood and not an upgrade-only resource. A null or empty list fails, while
        /// a list whose amounts are all zero passes. Example: Wood 4 with Stone 0 passes, Wood 4
        /// with Stone 2 fails.
        /// </summary>
        private static bool WoodOnly(Piece piece)
        {
            if (piece.m_resources == null || piece.m_resources.Length == 0)
            {
                return false;
            }
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req.m_amount <= 0)
                {
                    continue;
                }
                if (req.m_resItem == null || req.m_resItem.name != "Wood" || req.m_upgraderResource)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Points are stored as the world point minus the root position, rotated by the inverse
        /// root rotation, so the template does not depend on where the prefab sits; root scale is
        /// not divided out. Returns null when no collider yields a valid box, which callers treat
        /// as an unusable prefab.
        /// </summary>
        internal static StructurePieceTemplate Read(GameObject prefab, string name)
        {
            Transform root = prefab.transform;
            Quaternion inverse = Quaternion.Inverse(root.rotation);
            StructurePieceTemplate template = new StructurePieceTemplate { Prefab = name };
            WearNTear wear = prefab.GetComponent<WearNTear>();
            Piece piece = prefab.GetComponent<Piece>();
            template.HasWearNTear = wear != null;
            if (wear != null)
            {
                // Direct numeric cast of the game's material value into StructureMaterial.
                template.Material = (StructureMaterial)wear.m_materialType;
                template.Supports = wear.m_supports;
                template.SupportWear = wear.m_noSupportWear;
                template.RainWear = wear.m_noRoofWear;
                template.ForceCorrectComCalculation = wear.m_forceCorrectCOMCalculation;
                template.ComOffset = V(wear.m_comOffset);
                template.RoofCheckOffset = wear.m_roofCheckOffset;
                template.MaxHealth = wear.m_health;
            }
            if (piece != null)
            {
                template.GroundOnly = piece.m_groundOnly;
                template.GroundPiece = piece.m_groundPiece;
                template.AllowedInDungeons = piece.m_allowedInDungeons;
                template.Comfort = piece.m_comfort;
                template.ComfortGroup = piece.m_comfortGroup.ToString();
                if (piece.m_resources != null)
                {
                    // Only requirements with an item and a positive amount become cost lines, kept
                    // in table order.
                    foreach (Piece.Requirement req in piece.m_resources)
                    {
                        if (req.m_resItem != null && req.m_amount > 0)
                        {
                            template.Cost.Add(new StructureCostLine(req.m_resItem.name, req.m_amount));
                        }
                    }
                }
            }
            // Only colliders that produced a box are counted, so leakyColliders is compared
            // against the same set.
            int colliders = 0, leakyColliders = 0;
            // Passing true includes colliders on inactive children of the prefab.
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger || collider.attachedRigidbody != null)
                {
                    continue; // движущиеся/интерактивные части не часть статичной модели
                }
                StructureBox box = ReadBox(collider, root, inverse);
                if (box == null)
                {
                    continue;
                }
                template.Colliders.Add(box);
                colliders++;
                if (Tagged(collider.gameObject, "leaky"))
                {
                    leakyColliders++;
                }
            }
            // A prefab with no usable collider yields no template at all rather than an empty one.
            if (template.Colliders.Count == 0)
            {
                return null;
            }
            // Leaky only when every counted collider carries the leaky tag; a single untagged box
            // makes the piece not leaky.
            template.Leaky = colliders > 0 && leakyColliders == colliders;
            CraftingStation station = prefab.GetComponent<CraftingStation>();
            if (station != null)
            {
                template.RequiresRoof = station.m_craftRequireRoof;
                template.RequiresFire = station.m_craftRequireFire;
                if (station.m_roofCheckPoint != null)
                {
                    template.HasRoofCheckPoint = true;
                    template.RoofCheckPoint = Local(root, inverse, station.m_roofCheckPoint.position);
                }
            }
            Fireplace fireplace = prefab.GetComponent<Fireplace>();
            if (fireplace != null)
            {
                // Any fireplace is marked as needing open sky, whatever its cover settings, which
                // are copied next to it.
                template.NeedsOpenSky = true;
                template.FireCoverCheckOffset = fireplace.m_coverCheckOffset;
                template.FireDisableCoverCheck = fireplace.m_disableCoverCheck;
                if (fireplace.m_smokeSpawner != null)
                {
                    template.SmokeTestRadius = StructureSmokeRules.TestRadius(fireplace.m_smokeSpawner.m_testRadius, fireplace.m_smokeSpawner.m_testMask.value, LayerMask.NameToLayer("smoke"));
                    // The smoke point is kept in the same root-relative frame as the collider
                    // boxes.
                    template.SmokePoint = Local(root, inverse, fireplace.m_smokeSpawner.transform.position);
                }
                // Heat radius is computed only for prefabs with a Fireplace; other templates leave
                // it unset.
                template.HeatRadius = HeatRadius(prefab);
            }
            Bed bed = prefab.GetComponent<Bed>();
            if (bed != null)
            {
                // Runs after the station block, so a bed always requires a roof even if a station
                // on the same prefab does not.
                template.RequiresRoof = true;
                if (bed.m_spawnPoint != null)
                {
                    template.HasBedSpawnPoint = true;
                    template.BedSpawnPoint = Local(root, inverse, bed.m_spawnPoint.position);
                }
            }
            // The role comes last and reuses the components already fetched above.
            template.Role = Classify(name, prefab, station, fireplace, bed);
            return template;
        }

        /// <summary>
        /// Components decide first, in the order bed, fireplace, station, container, door. Only
        /// then is the lower-cased name searched for substrings, and the first match wins. Example:
        /// wood_wall_roof_45 contains both roof and wall, but roof is tested first, so it becomes
        /// Roof; wood_gate becomes Fence; a name matching nothing is Decor.
        /// </summary>
        internal static StructureRole Classify(string name, GameObject prefab, CraftingStation station, Fireplace fireplace, Bed bed)
        {
            if (bed != null)
            {
                return StructureRole.Bed;
            }
            if (fireplace != null)
            {
                return StructureRole.Fireplace;
            }
            if (station != null)
            {
                return StructureRole.Station;
            }
            if (prefab.GetComponent<Container>() != null)
            {
                return StructureRole.Container;
            }
            if (prefab.GetComponent<Door>() != null)
            {
                return StructureRole.Door;
            }
            string n = name.ToLowerInvariant();
            // Контур настила часто зовется *foundation*wall* / *floor*wall*:
            // рамку конструктор поднимает плитой, а не стеной.
            if (n.Contains("foundation"))
            {
                return StructureRole.Foundation;
            }
            // Tested before beam and wall, so a name containing both pole and beam is a Pillar.
            if (n.Contains("pole") || n.Contains("pillar"))
            {
                return StructureRole.Pillar;
            }
            if (n.Contains("beam"))
            {
                return StructureRole.Beam;
            }
            if (n.Contains("roof"))
            {
                return StructureRole.Roof;
            }
            if (n.Contains("stair") || n.Contains("ladder"))
            {
                return StructureRole.Stairs;
            }
            if (n.Contains("fence") || n.Contains("gate"))
            {
                return StructureRole.Fence;
            }
            if (n.Contains("bridge"))
            {
                return StructureRole.Bridge;
            }
            // Wall is tested late so names that also contain roof, stair, fence, gate or bridge
            // keep those roles.
            if (n.Contains("wall"))
            {
                return StructureRole.Wall;
            }
            // Floor comes after wall, so a name containing both floor and wall, without
            // foundation, ends up as Wall.
            if (n.Contains("floor") || n.Contains("platform"))
            {
                return StructureRole.Floor;
            }
            return StructureRole.Decor;
        }

        /// <summary>
        /// Each supported collider becomes an oriented box. Its centre goes from collider space to
        /// world to root space, its size is multiplied by the absolute lossy scale, and its
        /// rotation is taken relative to the root. Other collider kinds return null and Read skips
        /// them.
        /// </summary>
        private static StructureBox ReadBox(Collider collider, Transform root, Quaternion inverse)
        {
            Transform t = collider.transform;
            Vector3 scale = t.lossyScale;
            if (collider is BoxCollider box)
            {
                StructureBox result = new StructureBox
                {
                    Center = Local(root, inverse, t.TransformPoint(box.center)),
                    Size = V(Vector3.Scale(box.size, Abs(scale))),
                    Rotation = Q(inverse * t.rotation)
                };
                return Valid(result) ? result : null;
            }
            if (collider is MeshCollider mesh)
            {
                if (mesh.sharedMesh == null)
                {
                    return null;
                }
                // sharedMesh.bounds is the mesh's axis-aligned box in its own space, so the stored
                // box follows the collider transform's orientation rather than the world axes.
                Bounds b = mesh.sharedMesh.bounds;
                StructureBox result = new StructureBox
                {
                    Center = Local(root, inverse, t.TransformPoint(b.center)),
                    Size = V(Vector3.Scale(b.size, Abs(scale))),
                    Rotation = Q(inverse * t.rotation)
                };
                return Valid(result) ? result : null;
            }
            if (collider is SphereCollider sphere)
            {
                // A sphere becomes a cube whose side is its diameter under the largest scale axis:
                // radius 0.5 with scale (1, 2, 1) gives a side of 2.
                float d = 2f * sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                StructureBox result = new StructureBox
                {
                    Center = Local(root, inverse, t.TransformPoint(sphere.center)),
                    Size = new StructureVec3(d, d, d),
                    Rotation = Q(inverse * t.rotation)
                };
                return Valid(result) ? result : null;
            }
            if (collider is CapsuleCollider capsule)
            {
                // The radial size uses the larger of the x and z scales, and the length is never
                // below that diameter, so a short capsule becomes a cube.
                float radialX = 2f * capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                float height = Mathf.Max(capsule.height * Mathf.Abs(scale.y), radialX);
                // Direction 0 lays the length along X, 2 along Z, and any other value along Y.
                // Example: radius 0.25, height 3, unit scale and direction 1 give (0.5, 3, 0.5).
                Vector3 size = capsule.direction == 0 ? new Vector3(height, radialX, radialX) : capsule.direction == 2 ? new Vector3(radialX, radialX, height) : new Vector3(radialX, height, radialX);
                StructureBox result = new StructureBox
                {
                    Center = Local(root, inverse, t.TransformPoint(capsule.center)),
                    Size = V(size),
                    Rotation = Q(inverse * t.rotation)
                };
                return Valid(result) ? result : null;
            }
            return null;
        }

        /// <summary>
        /// Rejects boxes with NaN or infinite values and any axis of zero or negative size, such as
        /// from a zero scale or a flat mesh.
        /// </summary>
        private static bool Valid(StructureBox b)
        {
            return b.Size.IsFinite && b.Center.IsFinite && b.Size.X > 0f && b.Size.Y > 0f && b.Size.Z > 0f;
        }

        /// <summary>
        /// Absolute values keep mirrored transforms from producing negative box sizes.
        /// </summary>
        private static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        /// <summary>
        /// Translates to the root origin, then rotates by the inverse root rotation; no scale is
        /// removed.
        /// </summary>
        private static StructureVec3 Local(Transform root, Quaternion inverse, Vector3 world)
        {
            return V(inverse * (world - root.position));
        }

        private static StructureVec3 V(Vector3 v)
        {
            return new StructureVec3(v.x, v.y, v.z);
        }

        private static StructureQuat Q(Quaternion q)
        {
            return new StructureQuat(q.x, q.y, q.z, q.w);
        }

        /// <summary>
        /// Any exception from CompareTag is treated as the object not carrying the tag.
        /// </summary>
        private static bool Tagged(GameObject go, string tag)
        {
            try
            {
                return go.CompareTag(tag);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Largest radius among heat effect areas on the prefab and its children, including
        /// inactive ones, and zero when there are none. A sphere radius scales by the largest axis,
        /// a capsule radius by the larger of x and z, and a box gives half its largest scaled edge:
        /// size (4, 1, 6) at unit scale gives 3. Other collider kinds count as zero.
        /// </summary>
        private static float HeatRadius(GameObject prefab)
        {
            float max = 0f;
            foreach (EffectArea effect in prefab.GetComponentsInChildren<EffectArea>(true))
            {
                // m_type is tested as flags, so an area combining heat with other effects still
                // counts.
                if ((effect.m_type & EffectArea.Type.Heat) == 0)
                {
                    continue;
                }
                Collider c = effect.GetComponent<Collider>();
                if (c == null)
                {
                    continue;
                }
                Vector3 s = Abs(c.transform.lossyScale);
                float r = c is SphereCollider sp ? sp.radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z))
                    : c is CapsuleCollider cap ? cap.radius * Mathf.Max(s.x, s.z)
                    : c is BoxCollider bx ? Mathf.Max(bx.size.x * s.x, Mathf.Max(bx.size.z * s.z, bx.size.y * s.y)) * 0.5f
                    : 0f;
                max = Mathf.Max(max, r);
            }
            return max;
        }
    }
}
