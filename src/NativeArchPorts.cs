/*
 * Adapters that let the building architect read the live game: quantized terrain, water and
 * obstacle probes around a site, a material budget taken from the companion's inventory, carry and
 * reach answers for the ledger, and a structural support guard. NativeArchWorld is built once per
 * companion and hands out a fresh NativeArchTerrain for each site frame and center, so terrain
 * answers are cached per site. StructureGuard predicts support for unplaced plan parts with the
 * structure validator, caches the last report briefly, and checks real WearNTear support after
 * placement. Failed game queries are turned into neutral answers (false, zero, empty or "estimate
 * unavailable") rather than exceptions.
 */
namespace Altarex.Valheim.LivingCompanion
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using Altarex.Valheim.LivingCompanion.Core;
    using UnityEngine;

    // Engine ports for the architect. One thin adapter per interface; everything
    // that touches the game lives here.

    internal sealed class NativeArchTerrain : IArchWaterTerrain
    {
        private readonly ArchSiteFrame frame;
        private readonly int centerXQ;
        private readonly int centerZQ;
        private readonly bool ignoreStations;
        private readonly CompanionHumanoid own;
        /// <summary>
        /// Per-cell caches keyed by Key(x, z); a ground miss is stored as int.MinValue so an
        /// unloaded or non-finite cell is not queried again for the life of this object.
        /// </summary>
        private Dictionary<long, int> ground = new Dictionary<long, int>();
        private Dictionary<long, bool> water = new Dictionary<long, bool>();
        private Dictionary<long, bool> blocked = new Dictionary<long, bool>();

        public NativeArchTerrain(ArchSiteFrame frame, int centerXQ, int centerZQ, bool ignoreStations,
            CompanionHumanoid own = null)
        {
            this.frame = frame; this.centerXQ = centerXQ; this.centerZQ = centerZQ;
            this.ignoreStations = ignoreStations; this.own = own;
        }
        /// <summary>
        /// Packs two ints into one long; the uint cast keeps a negative z from sign-extending over
        /// x, so x=1, z=-1 gives 0x00000001FFFFFFFF.
        /// </summary>
        private static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        /// <summary>
        /// Converts a quantized cell offset from the center into a world point at y=0 and reports
        /// the ground height there; false when the zone is not loaded, the height query fails or
        /// the height is not finite.
        /// </summary>
        private bool World(int xq, int zq, out Vector3 point, out float height)
        {
            float wx, wy, wz;
            frame.ToWorld(centerXQ, centerZQ, xq, 0, zq, out wx, out wy, out wz);
            point = new Vector3(wx, 0f, wz);
            height = 0f;
            return ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(point)
                && ZoneSystem.instance.GetGroundHeight(point, out height)
                && BuildingPlan.Finite(height);
        }

        public bool TryGroundQ(int xq, int zq, out int groundQ)
        {
            long key = Key(xq, zq);
            if (ground.TryGetValue(key, out groundQ))
                return groundQ != int.MinValue;
            float height; Vector3 point;
            // Ground is stored in quarter-metre steps above the frame origin: height 12.6 with
            // OriginY 10 gives round(2.6 / 0.25) = round(10.4) = 10.
            groundQ = World(xq, zq, out point, out height) ? (int)Math.Round((height - frame.OriginY) / 0.25f) : int.MinValue;
            ground[key] = groundQ;
            return groundQ != int.MinValue;
        }

        public bool IsWater(int xq, int zq)
        {
            long key = Key(xq, zq);
            bool cached;
            if (water.TryGetValue(key, out cached)) return cached;
            Vector3 point; float height;
            // A cell counts as water when the liquid level is above a point 5 cm under the ground,
            // so a surface just below the ground still counts; an unloaded cell is cached as dry.
            cached = World(xq, zq, out point, out height)
                && Floating.GetLiquidLevel(new Vector3(point.x, height, point.z), 0f, LiquidType.All) > height - 0.05f;
            water[key] = cached;
            return cached;
        }

        /// <summary>
        /// Unlike the other probes this one is not cached and recomputes on every call; it uses the
        /// same 5 cm rule as IsWater and returns the liquid level in quarter-metre steps.
        /// </summary>
        public bool TryWaterSurfaceQ(int xq, int zq, out int levelQ)
        {
            levelQ = 0;
            Vector3 point; float height;
            if (!World(xq, zq, out point, out height)) return false;
            float level = Floating.GetLiquidLevel(new Vector3(point.x, height, point.z), 0f, LiquidType.All);
            if (level <= height - 0.05f) return false;
            levelQ = (int)Math.Round((level - frame.OriginY) / 0.25f);
            return true;
        }

        /// <summary>
        /// Probes a 0.9 m sphere centred 1.1 m above the ground for colliders on ObstacleMask,
        /// ignoring triggers; an unloaded cell is cached as not blocked.
        /// </summary>
        public bool IsBlocked(int xq, int zq)
        {
            long key = Key(xq, zq);
            bool cached;
            if (blocked.TryGetValue(key, out cached)) return cached;
            bool obstacle = false;
            Vector3 point; float height;
            int count;
            if (World(xq, zq, out point, out height)) {
                // The shared buffer holds eight colliders, so at most eight hits are examined per
                // cell.
                count = Physics.OverlapSphereNonAlloc(new Vector3(point.x, height + 1.1f, point.z), 0.9f, buffer, ObstacleMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count && !obstacle; i++) {
                    // The companion's own colliders never block its own site.
                    if (own != null && buffer[i].GetComponentInParent<CompanionHumanoid>() == own) continue;
                    Piece piece = buffer[i].GetComponentInParent<Piece>();
                    // With ignoreStations set, a crafting-station piece is passed over, while any
                    // other collider, piece or not, marks the cell blocked.
                    if (piece != null && ignoreStations && piece.GetComponent<CraftingStation>() != null) continue;
                    obstacle = true;
                }
            }
            blocked[key] = obstacle;
            return obstacle;
        }
        private static readonly int ObstacleMask = LayerMask.GetMask("Default", "static_solid", "piece",
            "vehicle", "character", "character_net", "character_ghost");
        private static readonly Collider[] buffer = new Collider[8];
    }

    /// <summary>
    /// Site world for one companion: the constructor snapshots the inventory into Budget, and
    /// SiteRefusal later refreshes the stations seen from a candidate site.
    /// </summary>
    internal sealed class NativeArchWorld : IArchSiteWorld
    {
        private readonly CompanionHumanoid body;
        private readonly NativeArchCatalog catalog;
        private readonly bool ignoreStations;
        /// <summary>
        /// Have maps drop-prefab name to usable count; KnownPieces and StationsNearby are filled by
        /// the constructor and SiteRefusal respectively.
        /// </summary>
        public ArchBudget Budget { get; private set; }
        private readonly IStructureValidator validator = new StructureValidator();

        /// <summary>
        /// allowed, when given, is a per-prefab quota that both filters and caps what the budget
        /// may spend.
        /// </summary>
        public NativeArchWorld(CompanionHumanoid body, NativeArchCatalog catalog, bool ignoreStations,
            Dictionary<string, int> allowed = null)
        {
            this.body = body;
            this.catalog = catalog;
            this.ignoreStations = ignoreStations;
            Budget = new ArchBudget();
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems()) {
                // Quest items, items without a drop prefab and empty stacks are never counted as
                // building material.
                if (item == null || item.m_shared == null || item.m_shared.m_questItem || !item.m_dropPrefab || item.m_stack <= 0)
                    continue;
                string prefab = item.m_dropPrefab.name;
                if (!BuildMaterials.Allowed(prefab) || body.GetInventory().ItemCheated(item.m_shared.m_name))
                    continue;
                int held;
                // Stacks of the same prefab are summed, so two stacks of 50 and 30 Wood give
                // Have["Wood"] = 80.
                Budget.Have[prefab] = (Budget.Have.TryGetValue(prefab, out held) ? held : 0) + item.m_stack;
            }
            // Keys are copied with ToList because entries are removed or rewritten while
            // iterating; with 80 Wood and a quota of 50 the budget keeps 50, and a missing or
            // non-positive quota drops the material.
            if (allowed != null) {
                foreach (string item in Budget.Have.Keys.ToList()) {
                    int quota;
                    if (!allowed.TryGetValue(item, out quota) || quota <= 0) Budget.Have.Remove(item);
                    else Budget.Have[item] = Math.Min(Budget.Have[item], quota);
                }
            }
            // A catalog piece is known only when its prefab resolves in ZNetScene to a Piece that
            // CompanionKnowledge accepts for the local player; pieces that do not resolve are left
            // out.
            HashSet<string> known = new HashSet<string>(StringComparer.Ordinal);
            Player player = Player.m_localPlayer;
            foreach (ArchPieceSpec spec in catalog.All) {
                GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(spec.Prefab) : null;
                Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
                if (piece != null && CompanionKnowledge.PieceKnown(piece, player)) known.Add(spec.Prefab);
            }
            Budget.KnownPieces = known;
        }

        public IArchPieceCatalog Catalog { get { return catalog; } }
        public IStructureValidator Validator { get { return validator; } }

        /// <summary>
        /// Same loaded-zone and finite-height test as NativeArchTerrain, but on raw world
        /// coordinates.
        /// </summary>
        public bool TryGround(float x, float z, out float y)
        {
            y = 0f;
            return ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(new Vector3(x, 0f, z))
                && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out y)
                && BuildingPlan.Finite(y);
        }

        /// <summary>
        /// Each call returns a new terrain object, so its caches start empty for every frame and
        /// center.
        /// </summary>
        public IArchTerrain TerrainFor(ArchSiteFrame frame, int centerXQ, int centerZQ)
        {
            return new NativeArchTerrain(frame, centerXQ, centerZQ, ignoreStations, body);
        }

        /// <summary>
        /// Returns an empty string when the site is acceptable, otherwise a player-facing refusal
        /// message; when the checks pass it also rebuilds Budget.StationsNearby, so it must run
        /// before anything reads that set.
        /// </summary>
        public string SiteRefusal(ArchSiteFrame frame)
        {
            Vector3 origin = new Vector3(frame.OriginX, frame.OriginY, frame.OriginZ);
            // The load check comes first because the interior, no-build and ward tests need the
            // zone present; the ward test uses a 6 m radius around the origin.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(origin))
                return "Preview недоступен: текущий участок не загружен";
            if (Character.InInterior(origin) || Location.IsInsideNoBuildLocation(origin) || !PrivateArea.CheckAccess(origin, 6f, false, false))
                return "Участок запрещён: dungeon/no-build/ward";
            // Only distinct, non-empty station names from the catalog are tested, each against the
            // site origin rather than the companion's position.
            Budget.StationsNearby.Clear();
            foreach (string station in catalog.All.Select(spec => spec.Station).Where(s => s.Length > 0).Distinct()) {
                if (CraftingStation.HaveBuildStationInRange(station, origin) != null)
                    Budget.StationsNearby.Add(station);
            }
            return "";
        }
    }

    // Carry arithmetic as the ledger needs it. Read-only game queries.
    internal static class StructureCarry
    {
        internal static void Fill(ArchBudget budget, CompanionHumanoid body)
        {
            // Any failure leaves the budget with no carry limit, no pack weight and null weight
            // and obtain delegates, so callers must handle those nulls.
            try {
                budget.CarryLimitKg = body.MaxCarryWeight();
                budget.PackKg = body.GetInventory().GetTotalWeight();
                budget.UnitWeightKg = UnitWeightOf;
                budget.CanObtain = Obtainer(body);
            } catch (Exception) { budget.CarryLimitKg = 0f; budget.PackKg = 0f; budget.UnitWeightKg = null; budget.CanObtain = null; }
        }

        /// <summary>
        /// Weight of a single unit of the item prefab; an unknown prefab, a missing ObjectDB or an
        /// error all give 0.
        /// </summary>
        internal static float UnitWeightOf(string prefab)
        {
            try {
                ItemDrop drop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
                return drop != null ? drop.m_itemData.GetWeight(1) : 0f;
            } catch (Exception) { return 0f; }
        }

        // "Can obtain" asks the gatherers first; each answer is remembered by the
        // returned delegate. Where no legacy route exists, reach is asked once more
        // against the knowledge base, the biome at the site and the tool tiers held,
        // so an unreachable resource is refused by name before anyone walks.
        internal static Func<string, bool> Obtainer(CompanionHumanoid body, Vector3? site = null)
        {
            // Captured by the delegate: the memo of answers per item, plus biome and tool tiers
            // that are looked up lazily on the first item needing them and reused afterwards.
            Dictionary<string, bool> known = new Dictionary<string, bool>(StringComparer.Ordinal);
            string biome = null;
            int axe = -1, pickaxe = -1;
            return delegate(string item) {
                bool got;
                if (known.TryGetValue(item, out got)) return got;
                got = CampGatherRunner.CanGather(body, item);
                if (!got) ArchitectLog.Line("LC_ARCHITECT reach " + item + ": the gatherers have no way to bring it");
                NativeResourceRoute gatherRoute; NativeToolSkill tool;
                // Only a gatherer "yes" for an item without a legacy route is rechecked; a
                // gatherer "no" is final, and a reach verdict can only turn yes into no.
                if (got && !NativeLegacyRoutes.TryRoute(item, out gatherRoute, out tool)) {
                    IReadOnlyList<NativeKnowledgeRow> rows = StructureReachLive.RowsFor(item);
                    if (rows != null) {
                        // site defaults to the companion's position at the moment of that first
                        // lookup, not when Obtainer was called.
                        if (biome == null) { biome = StructureReachLive.BiomeAt(site ?? body.transform.position); StructureReachLive.HeldTiers(body, out axe, out pickaxe); }
                        ArchReachVerdict verdict = ArchReach.Judge(rows, biome, axe, pickaxe);
                        string why = ArchReach.Describe(item, verdict, rows, biome) + " (axe tier " + axe + ", pickaxe tier " + pickaxe + ")";
                        if (!ArchReach.Allows(verdict)) { got = false; CompanionDiagnostics.Record(body, "structure-reach", why); }
                        ArchitectLog.Line("LC_ARCHITECT reach " + why);
                    }
                    else ArchitectLog.Line("LC_ARCHITECT reach " + item + ": no knowledge-base rows, the gatherers' answer stands");
                }
                // Both outcomes are memoized, so a refused item is logged and recorded in
                // diagnostics once per delegate.
                known[item] = got;
                return got;
            };
        }

        /// <summary>
        /// Counts held items by the shared item name of the prefab; a negative count is clamped to
        /// 0 and any failure gives 0.
        /// </summary>
        internal static int HeldOf(CompanionHumanoid body, string prefab)
        {
            try {
                ItemDrop drop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
                return drop == null ? 0 : Math.Max(0, body.GetInventory().CountItems(drop.m_itemData.m_shared.m_name));
            } catch (Exception) { return 0; }
        }
    }
    /// <summary>
    /// Logger for architect traces; the log source is created on first use and logging errors are
    /// swallowed.
    /// </summary>
    internal static class ArchitectLog
    {
        private static ManualLogSource source;
        internal static void Line(string text)
        {
            try { (source ?? (source = BepInEx.Logging.Logger.CreateLogSource("Living Companion architect"))).LogInfo(text); }
            catch (Exception) { }
        }
    }
    /// <summary>
    /// Structural checks around building: a prediction before a plan part is placed and a check of
    /// real support after it is placed.
    /// </summary>
    internal static class StructureGuard
    {
        internal const int ModelRadius = 10;
        internal const long CacheMilliseconds = 1000L;
        private static ConfigEntry<float> margin;
        private static ConfigEntry<bool> precheck;
        private static StructureReport cachedReport;
        private static StructureLiveCatalog cachedCatalog;
        private static PieceTable cachedHammerTable;

        /// <summary>
        /// Must run before the settings are read; until then SafetyMargin falls back to 1.3 and the
        /// precheck counts as enabled.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            margin = config.Bind("Building", "StructuralSafetyMargin", 1.3f,
                new ConfigDescription("A planned or built piece counts as safe only with support at least this many times the game's own minimum support (WearNTear). 1.0 = exactly what the game tolerates; higher is safer.",
                    new AcceptableValueRange<float>(1f, 3f)));
            precheck = config.Bind("Building", "StructuralPrecheck", true,
                "Before each part is placed the companion predicts its support with the game's own support rules and refuses a part that would collapse or has too little reserve. The real WearNTear check after placement stays on either way.");
        }

        internal static float SafetyMargin { get { return StructureValidator.NormalizeMargin(margin != null ? margin.Value : 1.3f); } }
        internal static bool PrecheckEnabled { get { return precheck == null || precheck.Value; } }

        /// <summary>
        /// Localized text for a StructureTexts key, or the key itself when no entry exists.
        /// </summary>
        internal static string Say(string key)
        {
            StructureTexts.Entry entry;
            return StructureTexts.TryGet(key, out entry) ? CompanionLocalization.Text(key, entry.Ru, entry.En) : key;
        }

        /// <summary>
        /// Verdict for placing one plan part; on refusal, advice holds the reason followed by up to
        /// two suggestions.
        /// </summary>
        internal static StructureAdmission Admit(BuildingPlan plan, int partIndex, ItemDrop.ItemData hammer, out string advice)
        {
            advice = "";
            // A disabled precheck, a missing plan or an index outside the parts list yields
            // "estimate unavailable" rather than a refusal.
            if (!PrecheckEnabled || plan == null || partIndex < 0 || partIndex >= plan.Parts.Count)
                return StructureAdmission.EstimateUnavailable;
            try {
                BuildingPart part = plan.Parts[partIndex];
                // Parts already in the world or confirmed need no prediction.
                if (part.Status == BuildingPartStatus.Existing || part.Status == BuildingPartStatus.Confirmed || part.Status == BuildingPartStatus.Placed)
                    return StructureAdmission.Allowed;
                string reportKey;
                StructureReport report = Report(plan, hammer, out reportKey);
                if (report == null) return StructureAdmission.EstimateUnavailable;
                // Plan parts appear in the model under the id "plan:" plus their index in the
                // plan, e.g. "plan:3".
                StructurePieceResult result = report.Result("plan:" + partIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (result == null || result.Verdict == StructureVerdict.Unknown) return StructureAdmission.EstimateUnavailable;
                if (result.Verdict == StructureVerdict.Stable) return StructureAdmission.Allowed;
                advice = StructureTexts.Reason(result, report.SafetyMargin, Say);
                // The report may carry three suggestions but advice gets only the first two:
                // offered is 0 and then 1 for those, and the third pass breaks.
                int offered = 0;
                foreach (StructureSuggestion suggestion in report.Suggestions) {
                    if (offered++ >= 2) break;
                    advice += " " + StructureTexts.Suggestion(suggestion, report, Say);
                }
                return StructureAdmission.Refused;
            } catch (Exception) { return StructureAdmission.EstimateUnavailable; }
        }

        /// <summary>
        /// Builds or reuses the validation report for the whole plan; null when the nearby
        /// structure is too large to model.
        /// </summary>
        private static StructureReport Report(BuildingPlan plan, ItemDrop.ItemData hammer, out string key)
        {
            // The cache key covers the plan id and every part's position, yaw and status, so
            // moving a part or changing its status forces a new report.
            System.Text.StringBuilder material = new System.Text.StringBuilder(plan.Id);
            foreach (BuildingPart part in plan.Parts)
                material.Append('|').Append(part.X.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(',').Append(part.Y.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(',').Append(part.Z.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(',').Append(part.Yaw.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(',').Append((int)part.Status);
            key = material.ToString();
            // A report with the same key is reused for under one second of game time.
            if (cachedReport != null && cachedKey == key && Time.time - cachedAt < 1f)
                return cachedReport;

            PieceTable table = hammer != null && hammer.m_shared != null ? hammer.m_shared.m_buildPieces : null;
            // The live catalog is rebuilt only when the hammer's piece table is a different
            // object.
            StructureLiveCatalog catalog = cachedCatalog != null && object.ReferenceEquals(cachedHammerTable, table) ? cachedCatalog : new StructureLiveCatalog(table);
            cachedCatalog = catalog;
            cachedHammerTable = table;
            Vector3 origin = new Vector3(plan.OriginX, plan.OriginY, plan.OriginZ);
            // Object ids of parts still in the default status are passed to the capture alongside
            // the world pieces.
            HashSet<string> planned = new HashSet<string>(StringComparer.Ordinal);
            foreach (BuildingPart part in plan.Parts)
                if (part.Status == default(BuildingPartStatus) && part.ObjectId.Length > 0) planned.Add(part.ObjectId);
            StructureModel model = StructureLiveWorld.Capture(origin, ModelRadius, catalog, planned);
            // A capture of 160 or more pieces gives no report, which Admit turns into "estimate
            // unavailable".
            if (model.Pieces.Count >= 160) return null;
            // Only parts in the default status are added as planned pieces, positioned with their
            // plan yaw.
            for (int i = 0; i < plan.Parts.Count; i++) {
                BuildingPart part = plan.Parts[i];
                if (part.Status != default(BuildingPartStatus)) continue;
                model.Pieces.Add(new StructurePiece("plan:" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), part.Prefab,
                    new StructureVec3(part.X, part.Y, part.Z), StructureQuat.Yaw(part.Yaw)));
            }
            // Validation is capped at 40 ms with rain and functional facts left out; suggestions
            // are requested for the refusal advice.
            StructureOptions options = new StructureOptions { SafetyMargin = SafetyMargin, Suggest = true,
                MaximumSuggestions = 3, MaximumMilliseconds = 40, IncludeRainModel = false, IncludeFunctionalFacts = false };
            StructureReport report = new StructureValidator().Validate(model, options);
            // The new report, its key and the time replace the previous cache entry.
            cachedReport = report; cachedKey = key; cachedAt = Time.time;
            return report;
        }

        /// <summary>
        /// Checks a placed piece's real support against the game's minimum times the safety margin;
        /// if the piece cannot be observed it is accepted.
        /// </summary>
        internal static bool RealSupportAcceptable(WearNTear wear, string id, out string reason)
        {
            reason = "";
            StructureObservation observation;
            // No observation means nothing to judge, so the piece is let through with an empty
            // reason.
            if (!StructureLiveWorld.TryObserve(wear, id, out observation)) return true;
            if (StructureComparer.Judge(observation, SafetyMargin) == StructureVerdict.Stable) return true;
            reason = string.Format(System.Globalization.CultureInfo.InvariantCulture, Say("structure.check.real_unsafe"),
                observation.Support.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), PrefabName(wear),
                observation.MinSupport.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                SafetyMargin.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            return false;
        }

        private static string PrefabName(WearNTear wear) { return StructureLiveWorld.PrefabName(wear.gameObject); }
        private static string cachedKey = "";
        private static float cachedAt = float.NegativeInfinity;

        /// <summary>
        /// Compares the validator's prediction for a placed piece with the game's observed support
        /// and returns a one-line summary, or an empty string when nothing can be compared or an
        /// error occurs.
        /// </summary>
        internal static string Calibrate(WearNTear wear, string id, ItemDrop.ItemData hammer)
        {
            try {
                StructureObservation real;
                if (!StructureLiveWorld.TryObserve(wear, id, out real)) return "";
                StructureLiveCatalog catalog = new StructureLiveCatalog(hammer != null ? hammer.m_shared?.m_buildPieces : null);
                StructureModel model = StructureLiveWorld.Capture(wear.transform.position, ModelRadius, catalog, null);
                // Every captured piece has its Existing flag cleared and its observed support set
                // to NaN before validation, so the model computes support itself and the only
                // observation in the comparison is the real one.
                foreach (StructurePiece candidate in model.Pieces) { candidate.Existing = false; candidate.ObservedSupport = float.NaN; }
                StructureComparison comparison = StructureComparer.Compare(
                    new StructureValidator().Validate(model, new StructureOptions { SafetyMargin = SafetyMargin, Suggest = false,
                        IncludeRainModel = false, IncludeFunctionalFacts = false }), new[] { real }, 0.05f, 0.5f);
                // Only the first comparison entry is reported.
                if (comparison.Entries.Count == 0) return "";
                StructureComparisonEntry entry = comparison.Entries[0];
                return "structure model " + entry.Outcome.ToString() + ": predicted " + entry.ModelSupport.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                    + ", game " + entry.GameSupport.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            } catch (Exception) { return ""; }
        }
    }
}
