/*
 * Runs a building session one batch at a time. StartNextBatch asks the session rules for the next
 * piece indices and turns them into a BuildingPlan. It gives each part a cost quote and marks
 * pieces that already stand. It then checks placement, hammers, carried materials and the session
 * budget, and either makes the plan active or records a block through BlockStructure. When no
 * indices remain it moves Building to Verifying, and completes and flushes the session once
 * verifying also yields nothing. The helpers share the component's plan, session, batchIndices and
 * per-part approach caches, and Progress turns the session phase and the last shortage into a
 * report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionBuilding : MonoBehaviour
    {
        /// <summary>
        /// With only given, exactly those session indices are built. StartNextBatch uses this to
        /// retry a shorter prefix the body can afford. Otherwise NextBatch picks the batch with the
        /// arguments 20 and 12f. Each failure path ends in BlockStructure (or a trip handler) and
        /// returns at once.
        /// </summary>
        void StartNextBatch(IList<int> only = null)
        {
            if (session == null) return;
            // The caller's list is copied, so later Take calls never alias it.
            List<int> indices = only != null ? new List<int>(only) : BuildSessionRules.NextBatch(session, 20, 12f);
            if (indices.Count == 0)
            {
                // An empty batch while Building with every piece done starts the verifying pass.
                // SweepIndex is reset and NextBatch is asked again under the new phase.
                if (session.Phase == BuildSessionPhase.Building && session.AllDone)
                {
                    session.Phase = BuildSessionPhase.Verifying;
                    session.SweepIndex = 0;
                    Dirty();
                    indices = BuildSessionRules.NextBatch(session, 20, 12f);
                }
                if (indices.Count == 0)
                {
                    // An empty batch completes the session only in Verifying or when everything is
                    // done. Otherwise, for example Building with pieces left but none ready, it
                    // just returns and leaves the session as it was.
                    if (session.Phase == BuildSessionPhase.Verifying || session.AllDone)
                    {
                        BuildSessionRules.Complete(session);
                        session.CompletedUtcTicks = DateTime.UtcNow.Ticks;
                        Dirty();
                        FlushSession();
                    }
                    return;
                }
            }
            List<(string, float, float, float, float)> pieces = new List<(string, float, float, float, float)>();
            // Each batch piece becomes a (prefab, x, y, z, yaw) tuple for the plan factory.
            foreach (BuildBatchPiece b in BuildSessionRules.Batch(session, indices))
                pieces.Add((b.Prefab, b.X, b.Y, b.Z, b.Yaw));
            try
            {
                // The plan is bound to the world UID, the commander and the companion's "lc_id"
                // ZDO string. An ArgumentException from the factory becomes a block of kind Other.
                plan = BuildingPlan.CreateStructureBatch(pieces, ZNet.instance.GetWorldUID(), body.Commander, view.GetZDO().GetString("lc_id", ""));
            }
            catch (ArgumentException e)
            {
                BlockStructure(e.Message, BuildStructureBlock.Other); return;
            }
            // The approach caches are indexed by plan part position, which now names different
            // pieces. They are cleared together with the salt and the sight state.
            batchIndices = indices.ToArray();
            Array.Clear(approachSet, 0, approachSet.Length);
            approachSalt = 0;
            ResetSight();
            foreach (BuildingPart p in plan.Parts)
            {
                try
                {
                    // Costs are keyed by the item's shared name and sorted ordinally, so the quote
                    // is the same on every run. For example, costs {B=2, A=4} sort to A=4, B=2,
                    // which gives ResourceName A, WoodAmount 4 and ExtraCosts "B=2".
                    List<KeyValuePair<string, int>> costs = new List<KeyValuePair<string, int>>(PieceCostsMulti(Prefab(p) ?? throw new InvalidOperationException(F("arch.fail.piece", p.Prefab)), false));
                    costs.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b) { return StringComparer.Ordinal.Compare(a.Key, b.Key); });
                    // A piece whose requirements all have zero or negative amounts gives an empty
                    // cost list and is refused.
                    if (costs.Count == 0) throw new InvalidOperationException(T("arch.err.no_costs"));
                    p.ResourceName = costs[0].Key;
                    p.WoodAmount = costs[0].Value;
                    List<string> continuation = new List<string>();
                    // Invariant culture keeps the counts free of locale separators in the stored
                    // text.
                    foreach (KeyValuePair<string, int> c in costs.Skip(1)) continuation.Add(c.Key + "=" + c.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    p.ExtraCosts = string.Join(";", continuation.ToArray());
                    if (!BuildingPlan.ValidExtraCosts(p.ExtraCosts)) throw new InvalidOperationException(T("arch.err.too_many_costs"));
                }
                catch (InvalidOperationException e)
                {
                    plan = null;
                    BlockStructure(e.Message, BuildStructureBlock.NoPieces);
                    return;
                }
            }
            // A second pass runs only after every part has its quote. A failure in the quote pass
            // therefore leaves no part half-checked.
            foreach (BuildingPart p in plan.Parts)
            {
                int i = plan.Parts.IndexOf(p);
                // Status and ObjectId are reset here, so a part reused from a prior attempt starts
                // clean.
                p.Status = BuildingPartStatus.Planned; p.ObjectId = "";
                Piece existing = FindStanding(i, p);
                // A matching piece already in the world is adopted by its ZDO uid and skips the
                // placement check.
                if (existing != null) { p.Status = BuildingPartStatus.Existing; p.ObjectId = existing.GetComponent<ZNetView>().GetZDO().m_uid.ToString(); continue; }
                string reason;
                // A refused placement is first offered to the station trip (only for a free batch
                // with that exact reason text). Next it goes to HandleSiteRefusal, and only then
                // does it become a block classified from the reason.
                if (!CheckPlacement(p, false, out reason))
                {
                    // Station-first trip.
                    if (only == null && reason == "Нет требуемой рабочей станции у части/строителя" && StationFirst(indices)) return;
                    if (HandleSiteRefusal(i, p, reason, indices)) return;
                    plan = null; BlockStructure(reason, ClassifyBlock(reason)); return;
                }
            }
            List<BuildingPart> planned = plan.Parts.Where(p => p.Status == BuildingPartStatus.Planned).ToList();
            if (planned.Count > 0)
            {
                // Each distinct prefab among the parts to place needs a hammer, which FindHammer
                // looks up through the first part of that prefab. One missing hammer blocks the
                // batch as NeedTool.
                foreach (string name in planned.Select(p => p.Prefab).Distinct()) if (FindHammer(planned.First(p => p.Prefab == name)) == null) { plan = null; BlockStructure("Нет исправного собственного молотка для этой части", BuildStructureBlock.NeedTool); return; }
                // Costs are summed per shared name over all planned parts. For example, two parts
                // costing A=2 each need A=4.
                Dictionary<string, int> needed = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (BuildingPart p in planned)
                {
                    foreach (KeyValuePair<string, int> c in CostsOf(Prefab(p)))
                    {
                        int current;
                        needed[c.Key] = (needed.TryGetValue(c.Key, out current) ? current : 0) + c.Value;
                    }
                }
                List<string> missing = new List<string>();
                // lastMissing is rebuilt on each check, so Progress reports only the latest
                // shortage.
                lastMissing.Clear();
                foreach (KeyValuePair<string, int> c in needed)
                {
                    int have = body.GetInventory().CountItems(c.Key);
                    if (body.GetInventory().ItemCheated(c.Key)) { plan = null; BlockStructure("Материалы помечены игрой как cheated; их native метаданные не преобразуются в обычные материалы", BuildStructureBlock.NeedMaterials); return; }
                    if (have < c.Value)
                    {
                        // Each shortage shows the localized name and the deficit. For example, a
                        // need of 4 with 1 carried reads as the name followed by 3.
                        missing.Add(MaterialToken(c.Key) + " " + (c.Value - have).ToString(System.Globalization.CultureInfo.InvariantCulture));
                        lastMissing.Add(new ArchMissing { Item = ItemNameOfToken(c.Key), Need = c.Value, Have = have });
                    }
                }
                if (missing.Count > 0)
                {
                    // A prefix is tried only for a free batch in a staged structure. The retry
                    // passes only, which sets affordable to 0, so the recursion goes at most one
                    // level deep.
                    int affordable = only == null && StructureStaged ? AffordableParts() : 0;
                    if (affordable > 0)
                    {
                        // Part of the intent ships on what the body carries now.
                        plan = null; batchIndices = new int[0];
                        // The first affordable indices are rebuilt as their own batch.
                        StartNextBatch(indices.Take(affordable).ToList());
                        return;
                    }
                    if (StructureStaged) missing = StageShortage(missing);
                    plan = null; BlockStructure(F("arch.block.materials", string.Join(", ", missing.ToArray())), BuildStructureBlock.NeedMaterials); return;
                }
                // The budget check runs only after materials are known to be carried.
                if (!WithinBudget(planned)) { plan = null; BlockStructure(T("arch.block.budget"), BuildStructureBlock.BudgetExceeded); return; }
            }
            plan.Status = BuildingStatus.Active; plan.Reason = "";
            // The log numbers this batch as session.Batches + 1.
            plan.Record("structure batch " + (session.Batches + 1) + ": " + plan.Parts.Count + " pieces, " + planned.Count + " to place");
            // Recovery, standing and site-wait state from the previous batch is dropped before the
            // plan is persisted.
            recovery = false; reverifyPending = false;
            ResetStandingWatch();
            siteWatch.Clear();
            siteWaitUntil = 0f;
            Flush();
        }

        /// <summary>
        /// Without a Localization instance the raw token is shown.
        /// </summary>
        static string MaterialToken(string token)
        {
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        /// <summary>
        /// Finds, by linear search, the ObjectDB item whose shared name equals the token and
        /// returns its prefab name. With no database or no match, the token itself comes back.
        /// </summary>
        static string ItemNameOfToken(string token)
        {
            List<GameObject> items = ObjectDB.instance?.m_items;
            if (items != null)
                foreach (GameObject item in items)
                {
                    ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
                    if (drop != null && drop.m_itemData.m_shared.m_name == token) return item.name;
                }
            return token;
        }

        /// <summary>
        /// Sums costs by prefab item name over every confirmed session piece and the planned parts,
        /// then checks each sum against the session budget. A key absent from the budget counts as
        /// over it. For example, a budget of A=10 with A=6 confirmed and A=5 planned gives 11,
        /// which fails.
        /// </summary>
        bool WithinBudget(List<BuildingPart> planned)
        {
            if (session == null) return false;
            Dictionary<string, int> budget = BuildSessionRules.Budget(session);
            Dictionary<string, int> used = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (BuildSessionPiece p in session.Pieces.Where(x => x.State == BuildPieceState.Confirmed))
            {
                Piece prefab = ZNetScene.instance?.GetPrefab(p.Prefab)?.GetComponent<Piece>();
                // Confirmed pieces whose prefab can't be found add nothing, while a planned part
                // with no prefab fails the check.
                if (prefab == null) continue;
                try
                {
                    foreach (KeyValuePair<string, int> cost in PieceCostsMulti(prefab, true))
                    {
                        int known;
                        used[cost.Key] = (used.TryGetValue(cost.Key, out known) ? known : 0) + cost.Value;
                    }
                }
                catch (InvalidOperationException) { return false; }
            }
            foreach (BuildingPart p in planned)
            {
                Piece prefab = Prefab(p);
                if (prefab == null) return false;
                foreach (KeyValuePair<string, int> cost in PieceCostsMulti(prefab, true))
                {
                    int known;
                    used[cost.Key] = (used.TryGetValue(cost.Key, out known) ? known : 0) + cost.Value;
                }
            }
            foreach (KeyValuePair<string, int> need in used)
            {
                int allowed;
                if (!budget.TryGetValue(need.Key, out allowed) || need.Value > allowed) return false;
            }
            return true;
        }

        /// <summary>
        /// Does nothing without a session. Otherwise it records the block kind, blocks and persists
        /// the session, and clears the site wait. The commander gets a status message only when
        /// neither a trip nor a quiet recheck takes over.
        /// </summary>
        void BlockStructure(string reason, BuildStructureBlock block)
        {
            if (session == null) return;
            structureBlock = block;
            BuildSessionRules.Block(session, SayBlockHere(block, reason));
            Dirty(); FlushSession();
            NoteBlockCommand();
            siteWatch.Clear();
            siteWaitUntil = 0f;
            if (TripStartsHere(block)) return;
            if (RecheckQuiet(block)) return;
            body.TellCommander(ArchExplain.Status(session, T, ItemName, 0, false, ""));
        }

        /// <summary>
        /// completionTold makes the report go out once per session. The same summary goes to the
        /// commander and to the body's status.
        /// </summary>
        void OnCompleted()
        {
            if (session == null || completionTold) return;
            completionTold = true;
            Dirty(); FlushSession();
            string summary = ArchExplain.Status(session, T, ItemName, 0, false, "") + StationRoofVerdict();
            body.TellCommander(summary);
            body.Status = summary;
            try
            {
                CompanionDialogue dialogue = GetComponent<CompanionDialogue>();
                string text = F("arch.memory.built", T(ArchTexts.KindKey(session.Spec.Kind, true)), session.Total);
                // The event key carries the session id. Any exception from the dialogue side is
                // swallowed, so the report already sent stands.
                dialogue?.EnsureVerifiedGameEvent("structure:" + session.Id + ":complete", MemoryGameEvent.WorkCompleted, body.Commander, text);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// For each finished workbench piece, the roof over its world position is measured and a
        /// verdict is appended when the measurement succeeds. Any exception yields an empty
        /// verdict.
        /// </summary>
        string StationRoofVerdict()
        {
            try
            {
                if (session == null) return "";
                StringBuilder verdict = new StringBuilder();
                for (int i = 0; i < session.Pieces.Count; i++)
                {
                    BuildSessionPiece piece = session.Pieces[i];
                    if (piece.Role != ArchRole.Workbench || !piece.Done) continue;
                    ArchWorldPiece w = BuildSessionRules.World(session, i);
                    bool roofed;
                    float cover;
                    if (FieldShelterNative.MeasureRoof(FieldShelterNative.StationAt(new Vector3(w.X, w.Y, w.Z), ExitWayFreshSeconds), out roofed, out cover))
                        verdict.Append(ArchExplain.StationVerdict(roofed, cover, 0.7, T));
                }
                return verdict.ToString();
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Marks confirmed parts and a completed plan as recorded in memory. It flushes only when a
        /// flag changed and returns true when there is nothing to do.
        /// </summary>
        bool SettleStructureMemory()
        {
            if (plan == null) return true;
            bool changed = false;
            foreach (BuildingPart part in plan.Parts)
                if (part.ConfirmedUtcTicks > 0 && !part.MemoryRecorded) { part.MemoryRecorded = true; changed = true; }
            if (plan.CompletedUtcTicks > 0 && !plan.CompletionMemoryRecorded) { plan.CompletionMemoryRecorded = true; changed = true; }
            return !changed || Flush();
        }

        float ReachFor(BuildingPart part)
        {
            // Structure plans allow a reach of 7, all other templates 3.
            return plan != null && plan.Template == BuildingTemplate.Structure ? 7f : 3f;
        }

        Vector3 ApproachFor(BuildingPart part)
        {
            if (plan == null || plan.Template != BuildingTemplate.Structure)
            {
                // For other templates the point lies behind the part along the plan yaw: 2.4 for
                // foundations, 2 otherwise. With no plan the yaw is 0 and the distance 2.
                Vector3 v = Position(part) + Quaternion.Euler(0f, plan?.Yaw ?? 0f, 0f) * Vector3.back * (plan?.Template == BuildingTemplate.Foundation ? 2.4f : 2f);
                float y; if (Ground(v, out y)) v.y = y;
                return v;
            }
            int index = plan.Parts.IndexOf(part);
            // For structures the chosen point is cached per part index until the next batch clears
            // approachSet.
            if (index >= 0 && approachSet[index]) return approach[index];
            Vector3 chosen = ChooseApproach(part);
            if (index >= 0) { approach[index] = chosen; approachSet[index] = true; }
            return chosen;
        }

        /// <summary>
        /// Searches 3 rings of 12 points around the target and keeps the point nearest the
        /// companion that is dry, free, unrefused and has a clear line of sight. Points on the deck
        /// or footprint are kept only as a fallback. If nothing qualifies, the result is the point
        /// 3 units from the target toward the companion.
        /// </summary>
        Vector3 ChooseApproach(BuildingPart part)
        {
            Vector3 target = Position(part);
            Vector3 origin = transform.position;
            Vector3 best = Vector3.zero;
            float bestScore = float.MaxValue;
            bool found = false;
            // Eye height is clamped to 1–2.2 above the feet, with 1.6 when there is no eye
            // transform.
            float eyeHeight = body.m_eye != null ? Mathf.Clamp(body.m_eye.position.y - transform.position.y, 1f, 2.2f) : 1.6f;
            int sightMask = LayerMask.GetMask("Default", "terrain", "piece", "static_solid");
            int occupancyMask = LayerMask.GetMask("Default", "static_solid", "piece");
            List<StructureTile> tiles = FootprintTiles();
            Vector3 bestEntered = Vector3.zero;
            float fallbackDistance = float.MaxValue;
            bool hasFallback = false;
            float deck = DeckHeight();
            for (int ring = 0; ring < 3; ring++)
            {
                for (int i = 0; i < 12; i++)
                {
                    float radius = 2.5f + ring * 1.25f;
                    // Points sit 30° apart and turn by 17° per salt step, with radii of 2.5, 3.75
                    // and 5. For example, salt 1 puts the first point of ring 1 at 17° and 3.75
                    // out; the factor converts degrees to radians.
                    float angle = (i * 30f + approachSalt * 17f) * 0.017453292f;
                    Vector3 candidate = new Vector3(target.x + Mathf.Cos(angle) * radius, 0f, target.z + Mathf.Sin(angle) * radius);
                    float groundY;
                    // Points with no ground, or with liquid within 0.05 of the ground, are
                    // skipped.
                    if (!Ground(candidate, out groundY) || Floating.GetLiquidLevel(new Vector3(candidate.x, groundY, candidate.z), 0f, LiquidType.All) > groundY - 0.05f) continue;
                    // Over the shared footing its height belongs to the deck.
                    bool onFoundation = !float.IsNaN(deck) && StructureFootprint.Contains(tiles, candidate.x, candidate.z, 0f);
                    candidate.y = onFoundation ? deck : groundY;
                    // Distance is measured after the height is set, so the height gap counts. For
                    // example, radius 5 with a rise of 4 gives exactly 6.4 and is kept.
                    if (Vector3.Distance(candidate, target) > 6.4f) continue;
                    if (FailedSightPlace(candidate)) continue;
                    if (Physics.CheckSphere(candidate + Vector3.up * 1f, 0.45f, occupancyMask, QueryTriggerInteraction.Ignore)) continue;
                    Vector3 eye = candidate + Vector3.up * eyeHeight;
                    Vector3 sightTarget = target + Vector3.up * 0.25f;
                    Vector3 direction = sightTarget - eye;
                    // Any hit on the ray from eye to a point 0.25 above the target rejects the
                    // candidate.
                    bool clear = Physics.RaycastNonAlloc(eye, direction.normalized, approachRays, direction.magnitude, sightMask, QueryTriggerInteraction.Ignore) <= 0;
                    if (!clear) continue;
                    float score = Vector3.Distance(candidate, origin);
                    if (onFoundation || StructureFootprint.Contains(tiles, candidate.x, candidate.z)) { if (score < fallbackDistance) { fallbackDistance = score; bestEntered = candidate; hasFallback = true; } continue; }
                    if (score < bestScore) { bestScore = score; best = candidate; found = true; }
                }
            }
            if (found) return best;
            if (hasFallback) return bestEntered;
            Vector3 away = target + (origin - target).normalized * 3f;
            float awayY; if (Ground(away, out awayY)) away.y = awayY;
            return away;
        }

        /// <summary>
        /// Sums requirement amounts keyed by prefab name or shared name. Amounts of zero or less
        /// are skipped. A null item, a material outside BuildMaterials, an upgrader resource, an
        /// amount over 100 or more than 4 kinds throws.
        /// </summary>
        static Dictionary<string, int> PieceCostsMulti(Piece piece, bool byName)
        {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req.m_amount <= 0) continue;
                if (req.m_resItem == null || !BuildMaterials.Allowed(req.m_resItem.name) || req.m_upgraderResource || req.m_amount > 100) throw new InvalidOperationException(T("arch.err.rare_material"));
                string key = byName ? req.m_resItem.name : req.m_resItem.m_itemData.m_shared.m_name;
                int current;
                result[key] = (result.TryGetValue(key, out current) ? current : 0) + req.m_amount;
            }
            if (result.Count > 4) throw new InvalidOperationException(T("arch.err.too_many_costs"));
            return result;
        }

        Dictionary<string, int> CostsOf(Piece piece)
        {
            return plan == null || plan.Template != BuildingTemplate.Structure ? PieceCosts(piece) : PieceCostsMulti(piece, false);
        }

        /// <summary>
        /// Rebuilds the part's stored quote as a dictionary and merges a key that appears both as
        /// the main resource and in ExtraCosts.
        /// </summary>
        static Dictionary<string, int> QuoteOf(BuildingPart part)
        {
            Dictionary<string, int> quote = new Dictionary<string, int>(StringComparer.Ordinal);
            if (part.WoodAmount > 0 && part.ResourceName.Length > 0) quote[part.ResourceName] = part.WoodAmount;
            foreach (KeyValuePair<string, int> c in BuildingPlan.ParseExtraCosts(part.ExtraCosts))
            {
                int current;
                quote[c.Key] = (quote.TryGetValue(c.Key, out current) ? current : 0) + c.Value;
            }
            return quote;
        }

        /// <summary>
        /// Equal counts plus every actual key found with the same amount means the two key sets
        /// match exactly. An empty quote never matches.
        /// </summary>
        bool QuoteMatchesStructure(BuildingPart part, Piece prefab)
        {
            Dictionary<string, int> actual = PieceCostsMulti(prefab, false);
            Dictionary<string, int> quote = QuoteOf(part);
            return quote.Count > 0 && actual.Count == quote.Count && actual.All(c =>
            {
                int amount;
                return quote.TryGetValue(c.Key, out amount) && amount == c.Value;
            });
        }

        // The plan's parts, and every piece its session already stands.
        OwnDesign OwnDesignOf(BuildingPart part)
        {
            // Without a plan the design stays empty.
            OwnDesign own = new OwnDesign();
            if (plan == null) return own;
            own.PlanId = plan.Id;
            own.PartIndex = plan.Parts.IndexOf(part);
            own.PlannedPrefab = part.Prefab;
            foreach (BuildingPart p in plan.Parts)
                own.Batch.Add(new StructureObstacleOwnPart { Prefab = p.Prefab, ObjectId = p.ObjectId, X = p.X, Y = p.Y, Z = p.Z });
            if (session != null)
                for (int i = 0; i < session.Pieces.Count; i++)
                {
                    if (!session.Pieces[i].Done) continue;
                    ArchWorldPiece w = BuildSessionRules.World(session, i);
                    own.Design.Add(new StructureObstacleOwnPart { Prefab = w.Prefab, X = w.X, Y = w.Y, Z = w.Z, Standing = true });
                }
            return own;
        }

        bool IsOwnStructureObstacle(Collider obstacle, Piece existing, Vector3 point, OwnDesign own)
        {
            // Gathers facts for the rules: whether the collider belongs to this builder, and for a
            // piece its marker, uid, journal membership, prefab, position and distance to the
            // point.
            StructureObstacleFacts facts = new StructureObstacleFacts
            {
                IsBuilder = obstacle.GetComponentInParent<CompanionHumanoid>() == body,
                IsPiece = existing != null
            };
            if (existing != null)
            {
                ZNetView view = existing.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    facts.Marker = view.GetZDO().GetString(OperationKey, "");
                    facts.ObjectId = view.GetZDO().m_uid.ToString();
                    facts.InJournal = journalIds.Contains(facts.ObjectId);
                }
                Vector3 standing = existing.transform.position;
                facts.Prefab = StructureLiveWorld.PrefabName(existing.gameObject);
                facts.PlannedPrefab = own.PlannedPrefab;
                facts.X = standing.x; facts.Y = standing.y; facts.Z = standing.z;
                facts.DistanceToPoint = Vector3.Distance(standing, point);
            }
            return StructureObstacleRules.IsOwnDesignNeighbour(facts, own.PlanId, own.PartIndex, own.Batch, own.Design);
        }

        internal IBuildStructureDriver Driver
        {
            // The driver is created once, on first access.
            get { return driver ?? (driver = new StructureDriver(this)); }
        }

        /// <summary>
        /// An active search reports Idle while planning. With no session, a non-empty outcome text
        /// means Blocked. Paused and Blocked phases fall back to Interrupted and Other when no
        /// block kind is stored.
        /// </summary>
        BuildStructureProgress Progress()
        {
            BuildStructureProgress progress = new BuildStructureProgress { PlayerText = StructureSummary() };
            foreach (ArchMissing missing in lastMissing) progress.NeedMaterials.Add(missing);
            if (search != null) { progress.State = BuildStructureState.Idle; progress.Detail = "planning"; return progress; }
            if (session == null) { progress.State = outcomeText.Length > 0 ? BuildStructureState.Blocked : BuildStructureState.Idle; progress.Block = structureBlock; progress.Detail = outcomeText; return progress; }
            progress.Done = session.Done; progress.Total = session.Total; progress.Stage = session.CurrentStage;
            progress.StructureId = session.Id;
            progress.Detail = session.Phase + " " + session.Done + "/" + session.Total + (session.Reason.Length > 0 ? " " + session.Reason : "");
            switch (session.Phase)
            {
                case BuildSessionPhase.Proposed: progress.State = BuildStructureState.Proposed; progress.Question = "confirm the building plan"; break;
                case BuildSessionPhase.Building: progress.State = BuildStructureState.Building; break;
                case BuildSessionPhase.Verifying: progress.State = BuildStructureState.Verifying; break;
                case BuildSessionPhase.Paused: progress.State = BuildStructureState.Paused; progress.Block = structureBlock == BuildStructureBlock.None ? BuildStructureBlock.Interrupted : structureBlock; break;
                case BuildSessionPhase.Blocked: progress.State = BuildStructureState.Blocked; progress.Block = structureBlock == BuildStructureBlock.None ? BuildStructureBlock.Other : structureBlock; break;
                case BuildSessionPhase.Completed: progress.State = BuildStructureState.Completed; break;
                default: progress.State = BuildStructureState.Cancelled; break;
            }
            return progress;
        }
    }
}
