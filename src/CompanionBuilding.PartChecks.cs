/*
 * Decides whether a planned building part may be placed or worked on now, and keeps track of
 * pieces already standing in the world. CheckPlacement runs static site, prefab, collision,
 * structure and cost checks. When inventory matters it then calls CheckWorkingConditions for
 * reach, station range, visibility, body state, tools, materials and stamina. Cost quotes come
 * from the prefab's native recipe through PieceCosts and are compared with the wood amount stored
 * on each part. Standing pieces are found by operation marker, by object id or by an exact match
 * of prefab, pose and creator, and ReverifyStanding periodically re-checks confirmed and existing
 * parts against them. The shared nearby, obstacles and sightHits buffers are cleared or
 * overwritten on every call, so their results are only good until the next query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;
namespace Altarex.Valheim.LivingCompanion;
public sealed partial class CompanionBuilding : MonoBehaviour
{
    private bool CheckPlacement(BuildingPart part, bool requireInventory, out string reason)
    {
        // The refusedBy and refusedPenetration fields are cleared up front, so a refusal that
        // returns early leaves no stale collider from an earlier check.
        reason = ""; refusedBy = null; refusedPenetration = 0f; var p = Prefab(part); var pos = Position(part);
        // Only plain prefabs are accepted: a WearNTear, no terrain or station-extension component,
        // and none of the listed special placement rules, block radius, space requirement or
        // upgrade flag.
        if (p == null || !p.m_enabled || p.GetComponent<WearNTear>() == null || p.GetComponent<TerrainModifier>() != null || p.GetComponent<StationExtension>() != null || p.m_groundPiece || p.m_cultivatedGroundOnly || p.m_vegetationGroundOnly || p.m_waterPiece || p.m_notOnFloor || p.m_inCeilingOnly || p.m_onlyInTeleportArea || p.m_requireDeepSnow || p.m_mustConnectTo != null || p.m_repairPiece || p.m_removePiece || p.m_harvest || p.m_blockRadius > 0 || p.m_spaceRequirement > 0 || p.m_isUpgrade) { reason = "Prefab отсутствует или требует неподдерживаемого правила размещения"; return false; }
        // Both support members must be resolved and HaveSupport must return bool; otherwise the
        // part is refused rather than placed without a stability check.
        if (UpdateSupport == null || HaveSupport == null || HaveSupport.ReturnType != typeof(bool)) { reason = "Native API опоры изменён"; return false; }
        if (Character.InInterior(pos) || Location.IsInsideNoBuildLocation(pos) || !PrivateArea.CheckAccess(pos, 0f, false, false)) { reason = "Участок запрещён: dungeon/no-build/ward"; return false; }
        if (p.m_onlyInBiome != Heightmap.Biome.None && !BuildingBiomeRule.PieceAllowedIn((int)p.m_onlyInBiome, (int)Heightmap.FindBiome(pos))) { reason = "Эту часть игра разрешает ставить только в других биомах"; return false; }
        if (p.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(p.m_dlc)) { reason = "Требуемый DLC недоступен"; return false; }
        if (!CompanionKnowledge.PieceKnown(p, Player.m_localPlayer)) { reason = "Часть не известна командиру"; return false; }
        // The station must be in range of the part itself, and when inventory is required also of
        // the builder's current position.
        if (p.m_craftingStation != null && (CraftingStation.HaveBuildStationInRange(p.m_craftingStation.m_name, pos) == null || (requireInventory && CraftingStation.HaveBuildStationInRange(p.m_craftingStation.m_name, transform.position) == null))) { reason = "Нет требуемой рабочей станции у части/строителя"; return false; }
        var structure = plan != null && plan.Template == BuildingTemplate.Structure;
        // A non-structure part must sit within 0.3 m of real ground height, so planned y 10.0 over
        // ground 10.4 is refused. Liquid above ground minus 0.05 m, or lava, refuses in every
        // template.
        if (!Ground(pos, out var actual) || (!structure && Math.Abs(actual - pos.y) > 0.3f) || Floating.GetLiquidLevel(pos, 0f) > actual - 0.05f || ZoneSystem.instance.IsLava(pos)) { reason = "Нет сухой физической опоры; вода или участок изменился"; return false; }
        var offsets = new[] { new Vector3(-0.8f,0,-0.8f), new Vector3(0.8f,0,-0.8f), new Vector3(-0.8f,0,0.8f), new Vector3(0.8f,0,0.8f) };
        // Each of the four corners 0.8 m out on both axes is rotated by the part's yaw, and its
        // ground must lie within 0.25 m of the centre ground height.
        if (!structure) foreach (var offset in offsets) if (!Ground(pos + Quaternion.Euler(0, part.Yaw, 0) * offset, out var edge) || Math.Abs(edge - actual) > 0.25f) { reason = "Участок слишком неровный для шаблона без изменения рельефа"; return false; }
        var count = Physics.OverlapSphereNonAlloc(pos, 4f, obstacles, LayerMask.GetMask("Default", "piece", "static_solid", "character", "character_net", "character_ghost", "vehicle"));
        // A count above 256 is refused, so the pairwise penetration loop below stays bounded on
        // crowded sites.
        if (count > 256) { reason = "Слишком плотный участок для ограниченной проверки"; return false; }
        // For structure plans the collisions with the plan's own design are looked up so those
        // obstacles can be skipped.
        var owned = structure ? OwnDesignOf(part) : null;
        var colliders = p.GetComponentsInChildren<Collider>();
        for (var i = 0; i < colliders.Length; i++) {
            // Triggers, disabled colliders and non-convex mesh colliders are skipped;
            // ComputePenetration only accepts convex mesh colliders.
            var c = colliders[i]; if (c.isTrigger || !c.enabled || (c is MeshCollider m && !m.convex)) continue;
            var localPos = p.transform.InverseTransformPoint(c.transform.position);
            // The collider's offset from the prefab root is scaled by the root's lossy scale and
            // rotated by the part's yaw, giving its world position at the planned spot.
            var overlapPos = pos + Quaternion.Euler(0, part.Yaw, 0) * Vector3.Scale(localPos, p.transform.lossyScale);
            // Removing the prefab root's own rotation leaves only the collider's relative
            // rotation, which is then turned by the planned yaw.
            var overlapRot = Quaternion.Euler(0, part.Yaw, 0) * Quaternion.Inverse(p.transform.rotation) * c.transform.rotation;
            for (var j = 0; j < count; j++) {
                var other = obstacles[j]; if (other.isTrigger || !other.enabled || other.transform.IsChildOf(p.transform)) continue;
                var otherPiece = other.GetComponentInParent<Piece>();
                if (owned != null && IsOwnStructureObstacle(other, otherPiece, pos, owned)) continue;
                // Any piece whose root lies within 0.15 m of the planned position counts as
                // already occupying it, whether or not the colliders touch.
                if (otherPiece != null && Vector3.Distance(otherPiece.transform.position, pos) < 0.15f) { reason = "Место уже занято другой частью"; refusedBy = other; return false; }
                // Contacts up to 0.15 m deep are tolerated. Deeper penetration refuses and records
                // the collider and depth; structure plans name the obstacle through InWayReason.
                if (Physics.ComputePenetration(c, overlapPos, overlapRot, other, other.transform.position, other.transform.rotation, out _, out var distance) && distance > 0.15f) { reason = structure ? InWayReason(other) : "Стройка пересекает персонажа, постройку или препятствие"; refusedBy = other; refusedPenetration = distance; return false; }
            }
        }
        // A refusal from the structure guard stores its advice in structureAdvice, which
        // ExplainBlocked later shows for structure-class reasons.
        if (StructureGuard.Admit(plan, plan.Parts.IndexOf(part), FindHammer(part), out var guard) == StructureAdmission.Refused) { structureAdvice = guard; reason = "Опоры здесь не хватает: часть не устоит или запас прочности меньше допустимого"; return false; }
        // PieceCosts throws InvalidOperationException for any non-wood recipe, and that message
        // becomes the refusal reason.
        try { if (!QuoteMatches(part, p)) { reason = "Native стоимость части изменилась или не осмотрена; требуется новый preview"; return false; } } catch (InvalidOperationException failure) { reason = failure.Message; return false; }
        // Without requireInventory only the site is judged; the builder's own state is never
        // checked.
        return !requireInventory || CheckWorkingConditions(part, p, null, out reason);
    }
    private bool CheckWorkingConditions(BuildingPart part, Piece prefab, Piece existing, out string reason)
    {
        reason = ""; var pos = Position(part);
        // Only the owning instance may work, and only within ReachFor of the part.
        if (!Owned || Vector3.Distance(transform.position, pos) > ReachFor(part)) { reason = "Часть вне текущей дистанции физической работы"; return false; }
        if (!QuoteMatches(part, prefab)) { reason = "Согласованный бюджет отличается от нынешнего native рецепта; списание остановлено"; return false; }
        if (!PrivateArea.CheckAccess(pos, 0f, false, false) || Location.IsInsideNoBuildLocation(pos)) { reason = "Текущее разрешение участка изменилось"; return false; }
        // Unlike CheckPlacement, this always demands the station in range of both the part and the
        // builder.
        if (prefab.m_craftingStation != null && (CraftingStation.HaveBuildStationInRange(prefab.m_craftingStation.m_name, pos) == null || CraftingStation.HaveBuildStationInRange(prefab.m_craftingStation.m_name, transform.position) == null)) { reason = "Требуемая станция сейчас вне радиуса работы"; return false; }
        if (!CanSeePart(part, existing)) { reason = "Часть закрыта стеной, грунтом или препятствием"; return false; }
        var structure = plan?.Template == BuildingTemplate.Structure;
        // Besides dry ground, the body must be on the ground and not swimming, attacking or
        // dodging.
        if (!Ground(pos, out var ground) || (!structure && Math.Abs(ground - pos.y) > 0.3f) || Floating.GetLiquidLevel(pos, 0f) > ground - 0.05f || body.IsSwimming() || !body.IsOnGround() || body.InAttack() || body.InDodge()) { reason = "Нет текущей сухой устойчивой рабочей позиции"; return false; }
        var hammer = FindHammer(part); if (hammer == null) { reason = "Нет исправного собственного молотка для этой части"; return false; }
        // Cheated items are refused separately so the reason says why the materials cannot be
        // used, not that they ran out.
        if (CostsOf(prefab).Any(c => body.GetInventory().ItemCheated(c.Key))) { reason = "Материалы помечены игрой как cheated; их native метаданные не преобразуются в обычные материалы"; return false; }
        if (!HaveMaterials(prefab)) { reason = "Материалы NPC закончились"; return false; }
        // The raw build stamina is priced from the hammer and turned into a final quote, and the
        // body must hold that quote with the 5f argument passed.
        if (!NativeStaminaPricing.TryBuildRaw(body, hammer, out var buildStamina) || !body.TryStaminaQuote(buildStamina, out var quote) || !body.HaveQuotedStamina(quote, 5f)) { reason = "Нужен запас выносливости по final цене строительства"; return false; }
        return true;
    }
    private bool CanSeePart(BuildingPart part, Piece existing)
    {
        // The ray aims 0.25 m above the part's position, starting from the body's eye.
        var eye = body.m_eye.position; var target = Position(part) + Vector3.up * 0.25f - eye; var mask = LayerMask.GetMask("Default", "terrain", "piece", "static_solid");
        var total = Physics.RaycastNonAlloc(eye, target.normalized, sightHits, target.magnitude, mask, QueryTriggerInteraction.Ignore);
        // A hit count that fills the buffer may have dropped hits, so the view is treated as
        // blocked.
        if (total == sightHits.Length) return false;
        // Every hit must belong to the existing piece being worked on; with no existing piece, any
        // hit at all blocks sight.
        for (var i = 0; i < total; i++) if (existing == null || sightHits[i].collider.GetComponentInParent<Piece>() != existing) return false;
        return true;
    }
    private Piece Prefab(BuildingPart part) => ZNetScene.instance?.GetPrefab(part.Prefab)?.GetComponent<Piece>();
    /// <summary>
    /// The hammer is the first non-quest item whose build list holds this prefab name. With
    /// durability drain 1 and a rate of 0.5 it needs at least 0.5 durability, and never less than
    /// 0.01.
    /// </summary>
    private ItemDrop.ItemData FindHammer(BuildingPart part) => body.GetInventory().GetAllItems().FirstOrDefault(item => !item.m_shared.m_questItem && item.m_shared.m_buildPieces != null && item.m_shared.m_buildPieces.m_pieces.Any(p => p != null && p.name == part.Prefab) && (!item.m_shared.m_useDurability || item.m_durability >= Math.Max(0.01f, item.m_shared.m_useDurabilityDrain * Game.m_durabilityRate)));
    private bool HaveMaterials(Piece piece) => CostsOf(piece).All(cost => !body.GetInventory().ItemCheated(cost.Key) && body.GetInventory().CountItems(cost.Key) >= cost.Value);
    private static Dictionary<string, int> PieceCosts(Piece piece)
    {
        var costs = new Dictionary<string, int>();
        // Only wood requirements of at most 100 that are not upgrade-only are allowed; anything
        // else throws. Amounts under the same item name add up, so 2 and 3 give 5.
        foreach (var requirement in piece.m_resources.Where(r => r.m_amount > 0)) { if (requirement.m_resItem == null || requirement.m_resItem.name != "Wood" || requirement.m_upgraderResource || requirement.m_amount > 100) throw new InvalidOperationException(BuildingLiveText.Get("bld.error.wood_only")); var name = requirement.m_resItem.m_itemData.m_shared.m_name; costs[name] = costs.TryGetValue(name, out var old) ? old + requirement.m_amount : requirement.m_amount; }
        return costs;
    }
    /// <summary>
    /// Sums the stored wood of every still-planned part by resource name, and throws if any of them
    /// has no inspected amount or name.
    /// </summary>
    private Dictionary<string, int> Costs() { var costs = new Dictionary<string, int>(); foreach (var p in plan.Parts.Where(p => p.Status == BuildingPartStatus.Planned)) { if (p.WoodAmount < 1 || p.ResourceName.Length == 0) throw new InvalidOperationException(BuildingLiveText.Get("bld.error.not_inspected")); costs[p.ResourceName] = costs.TryGetValue(p.ResourceName, out var old) ? old + p.WoodAmount : p.WoodAmount; } return costs; }
    /// <summary>
    /// Outside structure plans the recipe must have exactly one resource, matching the part's name
    /// and its positive amount.
    /// </summary>
    private bool QuoteMatches(BuildingPart part, Piece prefab) { if (plan != null && plan.Template == BuildingTemplate.Structure) return QuoteMatchesStructure(part, prefab); var costs = PieceCosts(prefab); return part.WoodAmount > 0 && costs.Count == 1 && costs.TryGetValue(part.ResourceName, out var amount) && amount == part.WoodAmount; }
    /// <summary>
    /// Any failure while totalling falls back to the recheck text instead of showing a wrong total.
    /// </summary>
    private string MaterialSummary() { try { var costs = Costs(); return costs.Count == 0 ? BuildingLiveText.Get("bld.material.spent") : BuildingLiveText.Format("bld.material.left", string.Join(", ", costs.Select(c => MaterialName(c.Key) + " " + c.Value))); } catch { return BuildingLiveText.Get("bld.material.recheck"); } }
    /// <summary>
    /// Without a localization instance only "$item_wood" is translated; other keys are shown raw.
    /// </summary>
    private static string MaterialName(string name) => Localization.instance == null ? (name == "$item_wood" ? BuildingLiveText.Get("bld.material.wood") : name) : Localization.instance.Localize(name);
    /// <summary>
    /// Matches pieces within 1 m by the operation marker stored in their ZDO; two matches throw
    /// instead of picking one.
    /// </summary>
    private Piece FindPiece(int index) { nearby.Clear(); Piece.GetAllPiecesInRadius(Position(plan.Parts[index]), 1f, nearby); var matches = nearby.Where(piece => piece.GetComponent<ZNetView>()?.GetZDO()?.GetString(OperationKey) == plan.OperationId(index)).ToArray(); if (matches.Length > 1) throw new InvalidOperationException("Duplicate operation markers; automatic action stopped"); return matches.Length == 1 ? matches[0] : null; }
    private Piece FindStanding(int index, BuildingPart part)
    {
        // Returns null when the zone is not loaded, since pieces there cannot be listed.
        var pos = Position(part); if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(pos)) return null; nearby.Clear(); Piece.GetAllPiecesInRadius(pos, 0.6f, nearby); Piece newPiece = null;
        foreach (var piece in nearby)
        {
            var view = piece != null ? piece.GetComponent<ZNetView>() : null; if (view == null || !view.IsValid()) continue;
            // A piece already carrying this part's operation marker is the plan's own placement,
            // not one to adopt, so the search stops.
            if (view.GetZDO().GetString(OperationKey) == plan.OperationId(index)) return null;
            // A candidate needs the same prefab name without "(Clone)", a position within 0.1 m,
            // rotation within 2 degrees and the commander as creator.
            if (piece.name.Replace("(Clone)", "") != part.Prefab || Vector3.Distance(piece.transform.position, pos) > 0.1f || Quaternion.Angle(piece.transform.rotation, Quaternion.Euler(0, part.Yaw, 0)) > 2f || piece.GetCreator() != body.Commander) continue;
            // A piece already claimed by another part's object id is skipped, so one piece cannot
            // back two parts.
            var id = view.GetZDO().m_uid.ToString(); if (plan.Parts.Any(other => !ReferenceEquals(other, part) && other.ObjectId == id)) continue;
            // A second candidate makes the match ambiguous, and nothing is adopted.
            if (newPiece != null) return null; newPiece = piece;
        }
        // Any exception from VerifyExisting means no adoption rather than a failed check.
        try { return newPiece != null && VerifyExisting(part, newPiece, out _) ? newPiece : null; } catch (Exception) { return null; }
    }
    private Piece FindStandingById(BuildingPart part)
    {
        var pos = Position(part); nearby.Clear(); Piece.GetAllPiecesInRadius(pos, 1f, nearby);
        return nearby.FirstOrDefault(piece => { var view = piece.GetComponent<ZNetView>(); return view != null && view.IsValid() && view.GetZDO().m_uid.ToString() == part.ObjectId; });
    }
    private bool AdoptStanding(int index, BuildingPart part)
    {
        var piece = FindStanding(index, part); if (piece == null) return false;
        // Adoption only records the found piece as this part's object; no materials are spent and
        // nothing is placed.
        part.Status = BuildingPartStatus.Existing; part.ObjectId = piece.GetComponent<ZNetView>().GetZDO().m_uid.ToString(); plan.Record("adopted standing piece " + plan.OperationId(index) + " " + part.ObjectId + "; nothing spent or placed"); Flush(); return true;
    }
    /// <summary>
    /// A value of -1 marks a part as not currently missing.
    /// </summary>
    private void ResetStandingWatch() { for (var i = 0; i < standingMissSince.Length; i++) standingMissSince[i] = -1f; standingTimer = 0f; standingWaiting = false; transientRefusals = 0; }
    /// <summary>
    /// Returns 0 when every confirmed or existing part verified, 1 when some are remote or still in
    /// their grace period, and 2 after blocking the plan. watch receives the approach point of the
    /// first such waiting part.
    /// </summary>
    private int ReverifyStanding(out Vector3 watch)
    {
        watch = transform.position; var remote = false;
        for (var i = 0; i < plan.Parts.Count; i++)
        {
            var part = plan.Parts[i]; if (part.Status != BuildingPartStatus.Confirmed && part.Status != BuildingPartStatus.Existing) continue;
            // Parts in unloaded zones or more than 24 m away are not judged now; they only keep
            // the result at 1.
            var pos = Position(part); if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(pos) || Vector3.Distance(transform.position, pos) > 24f) { if (!remote) watch = ApproachPoint(part); remote = true; continue; }
            // An ambiguous lookup blocks the plan at once, since FindPiece found duplicate
            // markers.
            bool ok; string why; try { ok = VerifyPart(part, out why); } catch (InvalidOperationException ex) { MarkBlocked(BuildingLiveText.Format("bld.reason.part_ambiguous", i + 1, ex.Message)); return 2; }
            if (ok) { standingMissSince[i] = -1f; continue; }
            if (standingMissSince[i] < 0) standingMissSince[i] = Time.time;
            // A failing part gets 3 s before it is marked lost: first missed at 100 s, it is still
            // waited on at 102.9 s and lost at 103 s.
            if (Time.time - standingMissSince[i] < 3f) { if (!remote) watch = ApproachPoint(part); remote = true; continue; }
            part.Status = BuildingPartStatus.Lost; MarkBlocked(BuildingLiveText.Format("bld.reason.part_missing", i + 1, plan.Parts.Count, why, plan.StandingCount)); return 2;
        }
        // reverifyPending is cleared only once every part verified in this pass.
        if (remote) return 1; reverifyPending = false; return 0;
    }
    private Vector3 ApproachPoint(BuildingPart part) => ApproachFor(part);
    private bool TryReplanSite(string reason, out string refusal)
    {
        // Only active, non-structure plans whose part statuses and reason class permit it may
        // move.
        refusal = reason; if (plan == null || plan.Template == BuildingTemplate.Structure || plan.Status != BuildingStatus.Active || !BuildingSiteSearch.CanReplanAfterCommit(plan.Parts.Select(p => p.Status), BuildingSiteReasons.Classify(reason))) return false;
        // Part positions are kept as offsets from the old origin so the layout moves as a whole
        // and can be put back.
        var anchor = new Vector3(plan.OriginX, plan.OriginY, plan.OriginZ); var offsets = plan.Parts.Select(p => Position(p) - anchor).ToArray();
        var nativeZdo = view.GetZDO(); var owner = nativeZdo.GetOwner(); var command = nativeZdo.GetLong("lc_last_command"); var world = ZNet.instance.GetWorldUID();
        var tally = new BuildingSiteTally(); int attempt;
        // The search aborts once ownership, the view's ZDO, the last command or the world id
        // differ from this snapshot.
        attempt = FindSite(anchor, offsets, BuildingSiteSearch.AttemptLimit, () => Owned && view.GetZDO() == nativeZdo && nativeZdo.GetOwner() == owner && nativeZdo.GetLong("lc_last_command") == command && ZNet.instance.GetWorldUID() == world, tally, out var next);
        // Attempt 0 means the refusal cleared in place. After more than three such clears in a row
        // the plan gives up and returns the original reason.
        if (attempt == 0) { if (++transientRefusals > 3) { refusal = reason; return false; } plan.Record("site refusal cleared: " + BuildingSiteReasons.Label(BuildingSiteReasons.Classify(reason))); checkTimer = 1f; Flush(); return true; }
        // A moved site sends the plan back to preview with a fresh timestamp; the one-based site
        // number is attempt + 1.
        if (attempt > 0) { plan.Status = BuildingStatus.Preview; plan.CreatedUtcTicks = DateTime.UtcNow.Ticks; recovery = false; plan.Reason = Limit(BuildingSiteSearch.DescribeMoved(BuildingSiteSearch.Distance(attempt), next.x, next.z, tally, true) + StandingNote()); plan.Record("replanned after site refusal (" + BuildingSiteReasons.Label(BuildingSiteReasons.Classify(reason)) + "); site " + (attempt + 1) + "/" + BuildingSiteSearch.AttemptLimit + "; nothing spent"); Flush(); return true; }
        // On failure the original geometry is restored; -2 means the search was stopped rather
        // than exhausted.
        RestoreGeometry(anchor, offsets); refusal = attempt == -2 ? BuildingLiveText.Get("bld.preview.replace_stopped") : BuildingSiteSearch.DescribeFailure(tally); return false;
    }
    private string ExplainBlocked(string reason, string fallback)
    {
        var rejection = BuildingSiteReasons.Classify(reason);
        // Structure refusals show the guard's advice when there is any.
        if (rejection == BuildingSiteRejection.Structure && structureAdvice.Length > 0) { advice = structureAdvice; adviceFor = Limit(reason); return reason; }
        // Only the tool, material, cheated-material and station reasons are probed further; any
        // other reason returns the fallback.
        if (plan == null || (reason != "Нет исправного собственного молотка для этой части" && reason != "Материалы NPC закончились" && reason != "Материалы помечены игрой как cheated; их native метаданные не преобразуются в обычные материалы" && rejection != BuildingSiteRejection.Station)) return fallback;
        // The probe covers only parts still planned; when it finds them all ready the fallback
        // stands.
        var report = BuildingPrerequisiteProbe.Check(body, plan.Parts.Where(p => p.Status == BuildingPartStatus.Planned).ToList()); if (report.Ready) return fallback;
        advice = report.Detail; adviceFor = Limit(report.Short); return report.Short;
    }
    private bool VerifyPart(BuildingPart part, out string reason)
    {
        // Existing parts are found by object id and placed parts by operation marker; FindPiece
        // may throw on duplicate markers.
        reason = ""; var index = plan.Parts.IndexOf(part); var p = part.Status == BuildingPartStatus.Existing ? FindStandingById(part) : FindPiece(index);
        if (p == null || p.GetComponent<ZNetView>().GetZDO().m_uid.ToString() != part.ObjectId) { reason = BuildingLiveText.Get("bld.reason.physical_missing"); return false; }
        return VerifyExisting(part, p, out reason);
    }
}
