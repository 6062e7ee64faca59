/*
 * Decides whether an obstacle at a build spot belongs to the companion's own design, keeps a
 * capped list of built objects that round-trips through a checksummed blob bound to a world,
 * companion and commander, and models structural support. StructureScene resolves each model piece
 * into a node with world-space colliders, wider contact bounds, material limits and optional
 * pinning, then finds ground, terrain and solid contacts and piece-to-piece contacts.
 * StructureSolver sweeps support values over those nodes until they settle, killing nodes that
 * drop below their minimum. MarkFallen copies per-node verdicts back into the scene, so the roof,
 * cover, ray and sphere queries then ignore fallen pieces.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Tells the companion's own design pieces apart from foreign obstacles.</summary>
    public static class StructureObstacleRules
    {
        /// <summary>
        /// SamePose compares squared distances against the square of this, so same-prefab pieces
        /// within 0.1 m of each other count as one pose.
        /// </summary>
        public const float SamePoseMetres = 0.1f;
        /// <summary>
        /// An obstacle of the planned prefab closer than this to the target point is not reported
        /// as a neighbour.
        /// </summary>
        public const float OccupiedMetres = 0.15f;

        /// <summary>Splits a "plan/index" marker into its plan id and part index.</summary>
        public static bool TryParseMarker(string marker, out string planId, out int index)
        {
            // Outputs are set first so every failure path leaves an empty plan id and index -1.
            planId = ""; index = -1;
            if (string.IsNullOrEmpty(marker)) return false;
            // The last slash splits, so a plan id may itself contain slashes: "a/b/3" gives plan
            // "a/b" and index 3.
            int slash = marker.LastIndexOf('/');
            // A leading slash would give an empty plan id and a trailing slash an empty index;
            // both are rejected.
            if (slash <= 0 || slash == marker.Length - 1) return false;
            // NumberStyles.None accepts digits only, so signs, spaces and separators fail, as does
            // a value beyond int.MaxValue; "7x" fails too.
            if (!int.TryParse(marker.Substring(slash + 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out index) || index < 0)
            { index = -1; return false; }
            planId = marker.Substring(0, slash);
            return true;
        }

        /// <summary>True when the obstacle belongs to the builder or to the same design.</summary>
        public static bool IsOwnDesignNeighbour(StructureObstacleFacts f, string planId, int partIndex, IReadOnlyList<StructureObstacleOwnPart> batchParts, IReadOnlyList<StructureObstacleOwnPart> designPieces)
        {
            if (f == null) return false;
            // The builder counts as own before any piece, distance or prefab check.
            if (f.IsBuilder) return true;
            if (!f.IsPiece) return false;
            // A NaN or infinite distance is rejected before it reaches the distance comparison
            // below.
            if (float.IsNaN(f.DistanceToPoint) || float.IsInfinity(f.DistanceToPoint)) return false;
            // Tested before the journal and batch checks, so a piece of the planned prefab sitting
            // on the target point is never a neighbour, even if journalled.
            if (f.DistanceToPoint < OccupiedMetres && string.Equals(f.Prefab, f.PlannedPrefab, StringComparison.Ordinal)) return false;
            // Journal membership counts only with a non-empty object id; ObjectId and the list
            // entries' ids must be non-null because Length is read.
            if (f.InJournal && f.ObjectId.Length > 0) return true;
            // The part currently being placed is skipped, so an obstacle matching only its own
            // batch entry does not count.
            if (batchParts != null && f.ObjectId.Length > 0)
                for (int i = 0; i < batchParts.Count; i++)
                    if (i != partIndex && batchParts[i] != null && batchParts[i].ObjectId.Length > 0 && batchParts[i].ObjectId == f.ObjectId) return true;
            // Only standing design pieces at the same prefab and pose count.
            if (designPieces != null)
                foreach (StructureObstacleOwnPart own in designPieces)
                    if (own != null && own.Standing && SamePose(own, f)) return true;
            string markerPlan; int markerIndex;
            // Marker fallback: the obstacle's marker must name this plan and another in-range part
            // index, and the obstacle must sit at that part's pose; planId must be non-null.
            if (batchParts != null && planId.Length > 0 && TryParseMarker(f.Marker, out markerPlan, out markerIndex) && markerPlan == planId &&
                markerIndex != partIndex && markerIndex < batchParts.Count && batchParts[markerIndex] != null && SamePose(batchParts[markerIndex], f)) return true;
            return false;
        }
        private static bool SamePose(StructureObstacleOwnPart own, StructureObstacleFacts f)
        {
            // Prefabs must match exactly (ordinal); then squared distance avoids a square root: an
            // offset of 0.05 m on each axis gives 0.0075, within 0.01.
            if (!string.Equals(own.Prefab, f.Prefab, StringComparison.Ordinal)) return false;
            float dx = own.X - f.X, dy = own.Y - f.Y, dz = own.Z - f.Z;
            return dx * dx + dy * dy + dz * dz <= SamePoseMetres * SamePoseMetres;
        }
    }

    /// <summary>Bounded durable obstacle projection entry.</summary>
    public sealed class StructureRegistryEntry
    {
        /// <summary>
        /// Strings default to empty so Add's length checks work unless null is assigned.
        /// </summary>
        public string ObjectId = "";
        public string Prefab = "";
        public string PlanId = "";
        public float X, Y, Z;
        /// <summary>
        /// Add does not validate this value; Encode writes it as-is.
        /// </summary>
        public long BuiltUtcTicks;
    }

    /// <summary>Cold bounded obstacle projection. It holds no engine or serialiser object.</summary>
    public sealed class StructureRegistry
    {
        /// <summary>
        /// Capacity; Add evicts the entry at index 0 to stay at or under it.
        /// </summary>
        public const int Maximum = 128;
        /// <summary>
        /// The list is public; changing it directly skips Add's validation, the cap and the Dirty
        /// flag.
        /// </summary>
        public readonly List<StructureRegistryEntry> Entries = new List<StructureRegistryEntry>();
        /// <summary>
        /// Set by every successful Add and Remove; TryDecode clears it on the registry it returns.
        /// </summary>
        public bool Dirty;

        /// <summary>True when the entry already exists.</summary>
        public bool Contains(string objectId)
        {
            // Linear scan with ordinal string equality.
            foreach (StructureRegistryEntry e in Entries) if (e.ObjectId == objectId) return true;
            return false;
        }

        /// <summary>Adds or replaces a registry entry if its fields pass validation.</summary>
        public bool Add(StructureRegistryEntry entry)
        {
            // Accepts ids and prefabs of 1 to 64 characters, a plan id of up to 64 (empty allowed)
            // and coordinates that are finite and within ±20000.
            if (entry == null || entry.ObjectId.Length == 0 || entry.ObjectId.Length > 64 ||
                entry.Prefab.Length == 0 || entry.Prefab.Length > 64 || entry.PlanId.Length > 64 ||
                !Finite(entry.X) || !Finite(entry.Y) || !Finite(entry.Z)) return false;
            // A known id is replaced in place, keeping its old position in eviction order.
            for (int i = 0; i < Entries.Count; i++)
                if (Entries[i].ObjectId == entry.ObjectId) { Entries[i] = entry; Dirty = true; return true; }
            // When full, the first entry in the list goes: with 128 entries, adding a new id
            // removes Entries[0] and appends the new one.
            if (Entries.Count >= Maximum) Entries.RemoveAt(0);
            Entries.Add(entry);
            Dirty = true;
            return true;
        }

        /// <summary>Removes an entry by id and marks the registry dirty.</summary>
        public bool Remove(string objectId)
        {
            for (int i = 0; i < Entries.Count; i++)
                if (Entries[i].ObjectId == objectId) { Entries.RemoveAt(i); Dirty = true; return true; }
            return false;
        }
        /// <summary>
        /// Beyond NaN and infinity, this also rejects any coordinate with magnitude above 20000.
        /// </summary>
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) <= 20000f; }
    }

    /// <summary>Serializes and parses bounded obstacle registry blobs with a checksum.</summary>
    public static class StructureRegistryCodec
    {
        public const string Key = "lc_structs_v1";
        /// <summary>
        /// Bounds the whole blob, including the 32-byte hash, on both encode and decode.
        /// </summary>
        public const int MaximumBytes = 16 * 1024;
        /// <summary>
        /// First field written; TryDecode rejects a blob whose first Int32 differs.
        /// </summary>
        public const int Magic = 0x5453434C;
        public static byte[] Encode(StructureRegistry registry, long world, string companionId, long commander)
        {
            // Encode throws instead of returning false.
            if (registry == null || registry.Entries.Count > StructureRegistry.Maximum) throw new ArgumentException("Invalid structure registry");
            using (var ms = new System.IO.MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the writer is disposed, and
                // disposing flushes the writer.
                using (var w = new System.IO.BinaryWriter(ms, System.Text.Encoding.UTF8, true))
                {
                    // Header order, which TryDecode reads back: magic, schema 1, world, companion
                    // id as a length-prefixed UTF-8 string, commander, entry count.
                    w.Write(Magic); w.Write(1); w.Write(world); w.Write(companionId); w.Write(commander);
                    w.Write(registry.Entries.Count);
                    foreach (StructureRegistryEntry e in registry.Entries)
                    {
                        // Per entry: three length-prefixed strings, three 4-byte floats, one
                        // 8-byte tick count.
                        w.Write(e.ObjectId); w.Write(e.Prefab); w.Write(e.PlanId);
                        w.Write(e.X); w.Write(e.Y); w.Write(e.Z); w.Write(e.BuiltUtcTicks);
                    }
                }
                // Checked before the hash is appended, so the final blob never exceeds
                // MaximumBytes.
                if (ms.Length + 32 > MaximumBytes) throw new System.IO.InvalidDataException("Structure registry size exceeded");
                // Snapshot of the payload; its SHA-256 is written at the stream's end, so the
                // result is payload followed by 32 hash bytes.
                var bytes = ms.ToArray();
                using (var sha = System.Security.Cryptography.SHA256.Create()) ms.Write(sha.ComputeHash(bytes), 0, 32);
                return ms.ToArray();
            }
        }

        /// <summary>Decodes and verifies a registry blob. Returns false and an empty registry on any mismatch.</summary>
        public static bool TryDecode(byte[] blob, long world, string companionId, long commander, out StructureRegistry registry, out string error)
        {
            // Both outputs are set first, so every return leaves a registry (empty on failure) and
            // an error string.
            registry = new StructureRegistry(); error = "";
            try
            {
                // Length is bounded before any hashing or allocation based on the content.
                if (blob == null || blob.Length < 48 || blob.Length > MaximumBytes) throw new System.IO.InvalidDataException("Invalid registry blob size");
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    // The hash covers everything except the trailing 32 bytes.
                    var hash = sha.ComputeHash(blob, 0, blob.Length - 32);
                    // Differences are OR-ed over all 32 bytes, so the loop never exits early; any
                    // differing byte makes diff non-zero.
                    int diff = 0; for (int i = 0; i < 32; i++) diff |= hash[i] ^ blob[blob.Length - 32 + i];
                    if (diff != 0) throw new System.IO.InvalidDataException("Registry checksum mismatch");
                }
                // The stream stops before the hash, so the reader can never read hash bytes as
                // payload.
                using (var ms = new System.IO.MemoryStream(blob, 0, blob.Length - 32, false))
                using (var r = new System.IO.BinaryReader(ms))
                {
                    if (r.ReadInt32() != Magic || r.ReadInt32() != 1) throw new System.IO.InvalidDataException("Unknown registry schema");
                    long w = r.ReadInt64(); string c = r.ReadString(); long cm = r.ReadInt64();
                    // A blob with a valid checksum is still rejected if written for another world,
                    // companion or commander.
                    if (w != world || c != companionId || cm != commander) throw new System.IO.InvalidDataException("Registry identity mismatch");
                    int count = r.ReadInt32();
                    // Count is bounded before the loop, so a corrupt count cannot drive a long
                    // read.
                    if (count < 0 || count > StructureRegistry.Maximum) throw new System.IO.InvalidDataException("Invalid registry count");
                    var parsed = new StructureRegistry();
                    for (int i = 0; i < count; i++)
                    {
                        // Initialiser members evaluate in order, matching Encode's write order;
                        // Read caps each string at 64 characters.
                        var e = new StructureRegistryEntry
                        {
                            ObjectId = Read(r), Prefab = Read(r), PlanId = Read(r),
                            X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(), BuiltUtcTicks = r.ReadInt64()
                        };
                        // Reuses Add's validation; a repeated id replaces the earlier entry
                        // instead of failing.
                        if (!parsed.Add(e)) throw new System.IO.InvalidDataException("Invalid registry entry");
                    }
                    // Any unread bytes between the last entry and the hash fail the decode.
                    if (ms.Position != ms.Length) throw new System.IO.InvalidDataException("Registry payload mismatch");
                    // Dirty is cleared because the loaded state matches what is stored.
                    parsed.Dirty = false; registry = parsed; return true;
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is System.IO.InvalidDataException || ex is ArgumentException || ex is OverflowException)
            {
                // Truncated payloads end here because EndOfStreamException is an IOException;
                // exception types not listed in the filter propagate.
                error = ex.Message; registry = new StructureRegistry(); return false;
            }
        }
        private static string Read(System.IO.BinaryReader reader)
        {
            string s = reader.ReadString();
            // The 64-character cap matches Add's limits and is checked after the string is read.
            if (s.Length > 64) throw new System.IO.InvalidDataException("Oversized registry string");
            return s;
        }
    }

    /// <summary>Resolved structure piece with its support state and contacts.</summary>
    internal sealed class StructureNode
    {
        /// <summary>
        /// Position in the scene's Nodes and the model's Pieces; contacts and solver arrays use the
        /// same index.
        /// </summary>
        public int Index;
        public StructurePiece Piece;
        public StructurePieceTemplate Template;
        /// <summary>
        /// True only when the pose is finite and the catalog has a template for the prefab.
        /// </summary>
        public bool Known;
        public bool ValidPose;
        /// <summary>
        /// True only for known pieces whose template has wear-and-tear; only these enter ground and
        /// contact discovery and the solver.
        /// </summary>
        public bool InGraph;
        /// <summary>
        /// Known piece without wear-and-tear; its colliders join the scene's SolidBoxes.
        /// </summary>
        public bool IsSolidObject;
        /// <summary>
        /// Support limits from the material table: the solver starts unpinned nodes at Max and
        /// kills them below Min.
        /// </summary>
        public double Max, Min;
        public double HorizontalLoss, VerticalLoss;
        /// <summary>
        /// Com is Position plus the template's offset rotated by the piece rotation.
        /// </summary>
        public V3 Position, Com;
        public Quat Rotation;
        /// <summary>
        /// Any of these also sets GroundContact, which makes the solver give the node its Max
        /// directly.
        /// </summary>
        public bool GroundContact, TerrainContact, SolidContact;
        public bool Fallen;
        /// <summary>
        /// A pinned node holds PinnedValue in every sweep and never dies.
        /// </summary>
        public bool Pinned;
        public double PinnedValue;
        /// <summary>
        /// Empty by default, so nodes left unresolved contribute no geometry.
        /// </summary>
        public Obb[] Colliders = new Obb[0];
        public Obb[] Bounds = new Obb[0];
        /// <summary>
        /// One entry per overlapping pair of this node's bound and a supporting neighbour's
        /// collider, so one neighbour can appear more than once.
        /// </summary>
        public readonly List<StructureContact> Contacts = new List<StructureContact>();
    }

    /// <summary>Structure scene resolving a request, terrain provider and support model.</summary>
    internal sealed class StructureScene
    {
        public readonly StructureModel Model;
        public readonly StructureNode[] Nodes;
        public IStructureTerrain Terrain { get { return Model.Terrain; } }
        public readonly List<Obb> SolidBoxes = new List<Obb>();
        public readonly List<Obb> ExplicitSolidBoxes = new List<Obb>();
        public StructureScene(StructureModel model)
        {
            // Order matters: nodes are resolved, solid boxes gathered, then ground and contacts
            // found, because DiscoverGround reads the finished SolidBoxes.
            Model = model ?? throw new ArgumentNullException(nameof(model));
            Nodes = new StructureNode[model.Pieces.Count];
            for (int i = 0; i < Nodes.Length; i++) Nodes[i] = Resolve(i, model.Pieces[i]);
            // Explicit solids go into both lists; only SolidBoxes also gets solid-object
            // colliders, so the queries, which already walk every known node's colliders, don't
            // see those twice.
            foreach (StructureSolid solid in model.Solids)
            {
                Obb box = Obb.Create(V3.From(solid.Center), Quat.From(solid.Rotation), V3.From(solid.Size));
                SolidBoxes.Add(box);
                ExplicitSolidBoxes.Add(box);
            }
            foreach (StructureNode n in Nodes)
                if (n.IsSolidObject) foreach (Obb c in n.Colliders) SolidBoxes.Add(c);
            DiscoverGround();
            DiscoverContacts();
        }

        private StructureNode Resolve(int index, StructurePiece piece)
        {
            var n = new StructureNode { Index = index, Piece = piece };
            // A pose with any NaN or infinite component leaves the node unknown and without
            // colliders.
            n.ValidPose = piece.Position.IsFinite && FiniteQuat(piece.Rotation);
            StructurePieceTemplate template;
            // An unknown prefab or null template also returns early with Known false.
            if (!n.ValidPose || !Model.Catalog.TryGet(piece.Prefab, out template) || template == null) return n;
            n.Template = template; n.Known = true;
            n.Position = V3.From(piece.Position); n.Rotation = Quat.From(piece.Rotation);
            n.Com = n.Position + n.Rotation.Rotate(V3.From(template.ComOffset));
            var props = StructureMaterialTable.Get(template.Material);
            n.Max = props.MaxSupport; n.Min = props.MinSupport;
            n.HorizontalLoss = props.HorizontalLoss; n.VerticalLoss = props.VerticalLoss;
            n.Colliders = new Obb[template.Colliders.Count];
            n.Bounds = new Obb[template.Colliders.Count];
            for (int i = 0; i < template.Colliders.Count; i++)
            {
                StructureBox b = template.Colliders[i];
                // Local collider centres are rotated into world space and offset by the piece
                // position; rotations compose piece first, then the local box.
                V3 center = n.Position + n.Rotation.Rotate(V3.From(b.Center));
                Quat rotation = n.Rotation * Quat.From(b.Rotation);
                n.Colliders[i] = Obb.Create(center, rotation, V3.From(b.Size));
                // The contact bounds are wider than the collider.
                n.Bounds[i] = n.Colliders[i].Inflated(0.3f);
            }
            // Returns before pinning, so solid objects are neither in the graph nor pinned.
            if (!template.HasWearNTear) { n.IsSolidObject = true; return n; }
            n.InGraph = true;
            // Pieces without support wear are held at Max; existing pieces with a finite observed
            // support are held at it clamped to 0..Max (Max 1500, observed 1800 gives 1500,
            // observed -5 gives 0); new pieces stay unpinned and are solved.
            if (!template.SupportWear) { n.Pinned = true; n.PinnedValue = n.Max; }
            else if (piece.Existing && !float.IsNaN(piece.ObservedSupport) && !float.IsInfinity(piece.ObservedSupport))
            { n.Pinned = true; n.PinnedValue = Math.Max(0, Math.Min(n.Max, piece.ObservedSupport)); }
            return n;
        }
        /// <summary>
        /// A NaN or infinite component makes the sum non-finite, which fails the check.
        /// </summary>
        private static bool FiniteQuat(StructureQuat q) { return !float.IsNaN(q.X + q.Y + q.Z + q.W) && !float.IsInfinity(q.X + q.Y + q.Z + q.W); }

        private void DiscoverGround()
        {
            foreach (StructureNode n in Nodes)
            {
                if (!n.InGraph) continue;
                // Grounded ids set both ground and terrain contact without any geometry test.
                if (Model.GroundedIds.Contains(n.Piece.Id)) { n.GroundContact = true; n.TerrainContact = true; }
                foreach (Obb bound in n.Bounds)
                {
                    // Terrain is tested until the first bound touches it, then skipped for later
                    // bounds.
                    if (!n.TerrainContact && TouchesTerrain(bound)) { n.TerrainContact = true; n.GroundContact = true; }
                    if (!n.SolidContact)
                        foreach (Obb s in SolidBoxes)
                        {
                            // IsOwnBox matches by exact centre and half-extents, ignoring
                            // orientation.
                            if (IsOwnBox(n, s)) continue;
                            if (Obb.Overlap(bound, s)) { n.SolidContact = true; n.GroundContact = true; break; }
                        }
                }
            }
        }
        private static bool IsOwnBox(StructureNode node, Obb box)
        { foreach (Obb c in node.Colliders) if (c.C.X == box.C.X && c.C.Y == box.C.Y && c.C.Z == box.C.Z && c.Hx == box.Hx && c.Hy == box.Hy && c.Hz == box.Hz) return true; return false; }

        /// <summary>Does any terrain sample within a box footprint fall inside the box's vertical extent.</summary>
        public bool TouchesTerrain(Obb box)
        {
            IStructureTerrain terrain = Terrain; if (terrain == null) return false;
            // Samples cover the axis-aligned XZ rectangle around the box's corners.
            var corners = new List<V3>(); box.Corners(corners);
            double minX = double.MaxValue, maxX = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (V3 c in corners)
            { minX = Math.Min(minX, c.X); maxX = Math.Max(maxX, c.X); minZ = Math.Min(minZ, c.Z); maxZ = Math.Max(maxZ, c.Z); }
            // At least two samples per axis, spaced at most 0.2 m: a 1 m span gives ceil(5)+1 = 6
            // samples.
            int nx = Math.Max(2, (int)Math.Ceiling((maxX - minX) / 0.2) + 1);
            int nz = Math.Max(2, (int)Math.Ceiling((maxZ - minZ) / 0.2) + 1);
            for (int ix = 0; ix < nx; ix++)
            {
                double x = minX + (maxX - minX) * ix / (nx - 1);
                for (int iz = 0; iz < nz; iz++)
                {
                    double z = minZ + (maxZ - minZ) * iz / (nz - 1);
                    // Points of the rectangle outside the box's footprint are skipped.
                    if (!box.VerticalExtent(x, z, out double bottom, out double top)) continue;
                    double h = terrain.HeightAt((float)x, (float)z);
                    // Terrain height within the box's bottom and top, with a 1e-6 tolerance,
                    // counts as contact.
                    if (h >= bottom - 1e-6 && h <= top + 1e-6) return true;
                }
            }
            return false;
        }

        private void DiscoverContacts()
        {
            foreach (StructureNode n in Nodes)
            {
                if (!n.InGraph) continue;
                foreach (Obb nb in n.Bounds)
                    foreach (StructureNode m in Nodes)
                    {
                        // Only other graph nodes whose template supports can be supporters; this
                        // node's wider bounds are tested against their exact colliders.
                        if (ReferenceEquals(m, n) || !m.InGraph || !m.Template.Supports) continue;
                        foreach (Obb mb in m.Colliders)
                        {
                            if (!Obb.Overlap(nb, mb)) continue;
                            // Both distances include the same 0.1 addition; the smaller one is
                            // used unless the template forces the centre-of-mass distance: dist
                            // 2.1 and fallback 1.6 give 1.6.
                            double dist = V3.Distance(n.Com, m.Com) + 0.1f;
                            double fallback = V3.Distance(n.Com, m.Position) + 0.1f;
                            double cdist = fallback < dist && !n.Template.ForceCorrectComCalculation ? fallback : dist;
                            // The support point is the neighbour collider's point closest to this
                            // node's centre of mass; NaN LerpT means no angled blend.
                            var c = new StructureContact { Neighbor = m.Index, SupportPoint = mb.ClosestPoint(n.Com), Distance = cdist, LerpT = double.NaN };
                            // A support point below the centre of mass plus 0.05 counts as below.
                            c.Below = c.SupportPoint.Y < n.Com.Y + 0.05f;
                            if (c.Below)
                            {
                                V3 dir = (c.SupportPoint - n.Com).Normalized();
                                // LerpT maps the downward slope to 0..1 for blending horizontal
                                // and vertical loss: straight down (Y -1) gives acos(0)/(π/2) = 1,
                                // nearly level gives about 0, Y -0.5 gives about 0.67.
                                if (dir.Y < 0) c.LerpT = Math.Max(0, Math.Min(1, Math.Acos(Math.Max(-1, Math.Min(1, 1 - Math.Abs(dir.Y)))) / (float)(Math.PI / 2)));
                                // Horizontal offset only, used by the solver's bracing angle test.
                                c.Flat = c.SupportPoint - n.Com; c.Flat.Y = 0;
                            }
                            n.Contacts.Add(c);
                        }
                    }
            }
        }

        /// <summary>Copies verdicts into scene fallen flags after the facade evaluates them.</summary>
        public void MarkFallen(IReadOnlyList<StructureVerdict> verdicts)
        {
            // Verdicts align with node indices; nodes beyond the list or outside the graph are
            // never fallen.
            for (int i = 0; i < Nodes.Length; i++) Nodes[i].Fallen = Nodes[i].InGraph && i < verdicts.Count && verdicts[i] == StructureVerdict.Collapses;
        }

        /// <summary>Is there a structure solid surface directly above the point.</summary>
        public bool IsUnderRoof(V3 origin, int excludeNode)
        {
            // Probe radius 0.1 and reach 100 upward.
            double r = 0.1f;
            double max = 100;
            foreach (StructureNode n in Nodes)
            {
                if (n.Index == excludeNode || !n.Known || n.Fallen) continue;
                // Leaky templates never count as roof.
                if (n.Template != null && n.Template.Leaky) continue;
                foreach (Obb c in n.Colliders)
                {
                    if (CylinderHitsUp(c, origin, r, max)) return true;
                }
            }
            foreach (Obb c in ExtraSolids()) if (CylinderHitsUp(c, origin, r, max)) return true;
            IStructureTerrain terrain = Terrain;
            // Terrain higher than the point plus the probe radius also counts as roof.
            if (terrain != null && terrain.HeightAt((float)origin.X, (float)origin.Z) > origin.Y + r) return true;
            return false;
        }
        private IEnumerable<Obb> ExtraSolids() { return ExplicitSolidBoxes; }
        private static bool CylinderHitsUp(Obb box, V3 origin, double r, double max)
        {
            // Growing the box by r approximates a vertical cylinder of radius r; LineSpan gives
            // the entry and exit along +Y.
            Obb grown = box.Grown(r);
            if (!grown.LineSpan(origin, new V3(0, 1, 0), out double tmin, out double tmax)) return false;
            // A box entirely below the point is ignored.
            if (tmax <= 1e-9) return false;
            if (tmin > max) return false;
            // A point inside the grown box is not roofed by that box.
            if (tmin <= 1e-9 && grown.Contains(origin)) return false;
            return true;
        }
        public double CoverFraction(V3 point, double minDistance, out bool underRoof)
        {
            // Roof test excludes no node (-1).
            underRoof = IsUnderRoof(point, -1);
            int blocked = 0;
            foreach (float[] d in StructureGameRules.CoverRayDirections)
            {
                V3 dir = new V3(d[0], d[1], d[2]).Normalized();
                // Rays start minDistance out from the point and end 30 from it.
                if (RayBlocked(point + dir * minDistance, dir, 30 - minDistance)) blocked++;
            }
            // Divides by 17 whatever the direction count, so 8 blocked rays give about 0.47.
            return blocked / 17d;
        }
        public bool RayBlocked(V3 origin, V3 direction, double maxDistance)
        {
            foreach (StructureNode n in Nodes)
                if (n.Known && !n.Fallen)
                    foreach (Obb c in n.Colliders) if (!c.Contains(origin) && c.Raycast(origin, direction, maxDistance, out double _)) return true;
            foreach (Obb b in ExtraSolids()) if (!b.Contains(origin) && b.Raycast(origin, direction, maxDistance, out double _)) return true;
            IStructureTerrain terrain = Terrain;
            if (terrain != null)
            {
                // Terrain blocks only when the path goes from above the ground to at or below it,
                // checked every 0.25; an origin below ground counts only after the path has risen
                // above it.
                bool abort = origin.Y > terrain.HeightAt((float)origin.X, (float)origin.Z);
                for (double d = 0.25; d <= maxDistance + 1e-9; d += 0.25)
                {
                    V3 p = origin + direction * d;
                    bool above = p.Y > terrain.HeightAt((float)p.X, (float)p.Z);
                    if (abort && !above) return true;
                    abort = above;
                }
            }
            return false;
        }
        public bool AnyColliderAbove(V3 origin, double length, int excludeNode)
        {
            V3 up = new V3(0, 1, 0);
            foreach (StructureNode n in Nodes)
            {
                if (n.Index == excludeNode || !n.Known || n.Fallen) continue;
                foreach (Obb c in n.Colliders) if (!c.Contains(origin) && c.Raycast(origin, up, length, out double _)) return true;
            }
            foreach (Obb c in ExtraSolids()) if (!c.Contains(origin) && c.Raycast(origin, up, length, out double _)) return true;
            IStructureTerrain terrain = Terrain;
            // Terrain counts when its height at the origin lies above the origin and within length
            // of it.
            if (terrain != null && terrain.HeightAt((float)origin.X, (float)origin.Z) > origin.Y && terrain.HeightAt((float)origin.X, (float)origin.Z) <= origin.Y + length) return true;
            return false;
        }
        public bool SphereTouches(V3 centre, double radius, int excludeNode)
        {
            foreach (StructureNode n in Nodes)
            {
                if (n.Index == excludeNode || !n.Known || n.Fallen) continue;
                foreach (Obb c in n.Colliders) if (V3.Distance(c.ClosestPoint(centre), centre) <= radius) return true;
            }
            foreach (Obb c in ExtraSolids()) if (V3.Distance(c.ClosestPoint(centre), centre) <= radius) return true;
            IStructureTerrain terrain = Terrain;
            // Only the terrain height directly under the centre is sampled; it must lie within
            // radius of the centre's height.
            if (terrain != null && terrain.HeightAt((float)centre.X, (float)centre.Z) >= centre.Y - radius && terrain.HeightAt((float)centre.X, (float)centre.Z) <= centre.Y + radius) return true;
            return false;
        }
    }

    /// <summary>Result of the iterative support solver.</summary>
    internal sealed class StructureSolution
    {
        /// <summary>
        /// Arrays are indexed like the scene's Nodes. DeathSweep is -1 while alive, DeathCause 0
        /// until death, then 1 ordinary, 2 after a contact died on an earlier sweep, 3 with no
        /// contacts or ground; Source and Source2 are the chosen supporter or bracing pair, -1 for
        /// none.
        /// </summary>
        public double[] Value = new double[0];
        public bool[] Alive = new bool[0];
        public int[] DeathSweep = new int[0];
        public int[] DeathCause = new int[0];
        public int[] Source = new int[0];
        public int[] Source2 = new int[0];
        public int Sweeps;
    }

    internal static class StructureSolver
    {
        /// <summary>
        /// Sweeps stop once the largest change among alive nodes falls below this and no node died.
        /// </summary>
        public const double Epsilon = 1e-7;
        public const int MaximumSweeps = 200_000;

        /// <summary>Iterate support; excluded nodes are dead.</summary>
        public static StructureSolution Solve(StructureScene scene, bool[] excluded = null)
        {
            StructureNode[] nodes = scene.Nodes;
            int n = nodes.Length;
            var state = new StructureSolution { Value = new double[n], Alive = new bool[n], DeathSweep = new int[n], DeathCause = new int[n], Source = new int[n], Source2 = new int[n] };
            // Only graph nodes not excluded start alive; excluded, when given, must cover every
            // node. Values start at the pinned value or Max.
            for (int i = 0; i < n; i++) { state.DeathSweep[i] = -1; state.Source[i] = -1; state.Source2[i] = -1; bool ex = excluded != null && excluded[i]; state.Alive[i] = nodes[i].InGraph && !ex; state.Value[i] = nodes[i].Pinned ? nodes[i].PinnedValue : nodes[i].Max; }
            var next = new double[n];
            var scratch = new Scratch();
            for (int sweep = 0; sweep < MaximumSweeps; sweep++)
            {
                state.Sweeps = sweep + 1;
                double delta = 0;
                for (int i = 0; i < n; i++)
                {
                    if (!state.Alive[i]) continue;
                    StructureNode node = nodes[i];
                    if (node.Pinned) { next[i] = node.PinnedValue; continue; }
                    next[i] = Compute(nodes, node, state, scratch, out int srcA, out int srcB);
                    state.Source[i] = srcA; state.Source2[i] = srcB;
                }
                for (int i = 0; i < n; i++) if (state.Alive[i]) { delta = Math.Max(delta, Math.Abs(next[i] - state.Value[i])); state.Value[i] = next[i]; }
                bool changed = false; var dying = new List<int>();
                // Pinned nodes never die; a dead node stops supporting neighbours from the next
                // sweep on.
                for (int i = 0; i < n; i++) if (state.Alive[i] && !nodes[i].Pinned && state.Value[i] < nodes[i].Min) dying.Add(i);
                foreach (int i in dying)
                {
                    state.Alive[i] = false; state.DeathSweep[i] = sweep; changed = true;
                    bool dependent = false;
                    foreach (StructureContact c in nodes[i].Contacts)
                        if (state.DeathSweep[c.Neighbor] >= 0 && state.DeathSweep[c.Neighbor] < sweep) { dependent = true; break; }
                    bool anchored = nodes[i].Contacts.Count > 0 || nodes[i].GroundContact;
                    state.DeathCause[i] = !anchored ? 3 : dependent ? 2 : 1;
                }
                // Without convergence the loop runs to MaximumSweeps.
                if (!changed && delta < Epsilon) break;
            }
            return state;
        }
        /// <summary>
        /// Reused across Compute calls to avoid per-node allocation; Compute clears the lists
        /// first.
        /// </summary>
        private sealed class Scratch { public readonly List<V3> Points = new List<V3>(); public readonly List<double> Values = new List<double>(); public readonly List<int> Owners = new List<int>(); }

        private static double Compute(StructureNode[] nodes, StructureNode node, StructureSolution state, Scratch scratch, out int sourceA, out int sourceB)
        {
            sourceA = -1; sourceB = -1;
            // Grounded nodes take Max and report no supporter.
            if (node.GroundContact) return node.Max;
            double best = 0;
            double h = node.HorizontalLoss, v = node.VerticalLoss;
            int bestSource = -1;
            // Each supporter is damped once and the bracing pair is recomputed
            // from the damped supporter values.
            var sp = scratch.Points; var sv = scratch.Values; var so = scratch.Owners;
            sp.Clear(); sv.Clear(); so.Clear();
            foreach (StructureContact c in node.Contacts)
            {
                if (!state.Alive[c.Neighbor]) continue;
                double cs = state.Value[c.Neighbor];
                // Horizontal loss scales with distance: cs 100, h 0.1, distance 2 gives 80.
                double flatValue = cs - h * c.Distance * cs;
                if (flatValue > best) { best = flatValue; bestSource = c.Neighbor; }
                if (c.Below)
                {
                    if (!double.IsNaN(c.LerpT))
                    {
                        // The loss rate blends from horizontal at LerpT 0 to vertical at 1: h 0.1,
                        // v 0.3, LerpT 0.5 gives 0.2, so cs 100 at distance 2 gives 60.
                        double eff = h + (v - h) * c.LerpT;
                        double val = cs - eff * c.Distance * cs;
                        if (val > best) { best = val; bestSource = c.Neighbor; }
                    }
                    // Every contact below is recorded with purely vertical loss for the bracing
                    // pass.
                    sp.Add(c.Flat);
                    sv.Add(cs - v * c.Distance * cs);
                    so.Add(c.Neighbor);
                }
            }
            int brA = -1, brB = -1;
            for (int i = 0; i < sp.Count - 1; i++)
                for (int j = i + 1; j < sp.Count; j++)
                {
                    // A pair supplies the mean of its two values (70 and 90 give 80), taken only
                    // if above the best so far and the horizontal offsets are at least 100 degrees
                    // apart.
                    double candidate = (sv[i] + sv[j]) * 0.5;
                    if (candidate <= best) continue;
                    if (V3.AngleDegrees(sp[i], sp[j]) >= 100.0) { best = candidate; brA = so[i]; brB = so[j]; }
                }
            // A bracing pair replaces the single best supporter as the reported source.
            if (brA >= 0) { sourceA = brA; sourceB = brB; }
            else sourceA = bestSource;
            // Best starts at 0, so a node with no live supporters gets 0; the result never exceeds
            // Max.
            return Math.Min(best, node.Max);
        }
    }
}
