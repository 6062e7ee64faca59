/*
 * Implements the sap port on top of the game's native pieces, physics queries and the companion's
 * inventory. FindRoot picks the nearest resource root and caches it. RootAt reuses that cache
 * while its object is active and otherwise rescans around the spot, so reads, builds, extraction
 * and pickup all work from one root until Stop clears it. ReadRoot fills a tick snapshot from that
 * root, the nearest collector created by the commander, and the bills of the collector and
 * workbench pieces. BuildCollector and BuildWorkbench only choose a point and rotation; Place runs
 * every check, spawns the piece, then debits resources, stamina and tool wear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using Splatform;
using UnityEngine;
namespace Altarex.Valheim.LivingCompanion;
/// <summary>The native half of the Mistlands sap loop, behind <see cref="ISapTapPort"/>: which collector is the<para>companion's own, what it takes to buy and place one on the found root, its reserve and the extraction, all through</para><para>the native piece and inventory operations of the vanilla client. Owner-only; ownership and range facts stay native.</para></summary>
internal sealed class SapTapWorld : ISapTapPort
{
    private const string Collector = "piece_sapcollector";
    private const string Workbench = "piece_workbench";
    /// <summary>
    /// Radius in metres, around the root's nearest point, within which collectors are counted.
    /// </summary>
    private const float CollectorScan = 8;
    /// <summary>
    /// Radius around the spout, or the root point, in which dropped stacks are counted and picked
    /// up.
    /// </summary>
    private const float SpoutScan = 4;
    /// <summary>
    /// Used both as the downward ray length and as the largest chest distance allowed for placing
    /// or extracting.
    /// </summary>
    private const float PlaceReach = 5;
    /// <summary>
    /// Ring radius for the first workbench pass, and also the height above the root point at which
    /// OnRoot starts its rays.
    /// </summary>
    private const float BenchMin = 2.5f;
    private const float BenchMax = 4.5f;
    /// <summary>
    /// Unlike GroundMask and SolidMask, this leaves out the piece layer, so root probes are not
    /// stopped by placed pieces.
    /// </summary>
    private static readonly int RootMask = LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small", "terrain" });
    private static readonly int GroundMask = LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small", "piece", "terrain" });
    private static readonly int SolidMask = LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small", "piece", "vehicle" });
    private static readonly int ItemMask = LayerMask.GetMask("item");
    /// <summary>
    /// Reflected private members of SapCollector; either may be null, and Connected and Level fall
    /// back when they are.
    /// </summary>
    private static readonly FieldInfo CollectorRoot = typeof(SapCollector).GetField("m_root", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly MethodInfo CollectorLevel = typeof(SapCollector).GetMethod("GetLevel", BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
    /// <summary>
    /// Static and shared by every instance: a NonAlloc query returns at most 512 hits, and each
    /// query overwrites the previous contents.
    /// </summary>
    private static readonly Collider[] Overlap = new Collider[512];
    private readonly CompanionHumanoid body;
    /// <summary>
    /// Reused by OurCollector and cleared before each scan.
    /// </summary>
    private readonly List<Piece> pieces = new List<Piece>(32);
    // The root the companion's operation is aimed at; rederived from the spot when it is gone.
    private ResourceRoot root;

    internal SapTapWorld(CompanionHumanoid body) { this.body = body ?? throw new ArgumentNullException(nameof(body)); }

    private ZNetView View => body != null ? body.GetComponent<ZNetView>() : null;
    private static Vector3 Vec(CampaignPoint p) { return new Vector3(p.X, p.Y, p.Z); }
    private static CampaignPoint Pt(Vector3 v) { return new CampaignPoint(v.x, v.y, v.z); }
    /// <summary>
    /// All reach and nearest-point distances are measured from one metre above the body's pivot.
    /// </summary>
    private Vector3 Chest { get { return body.transform.position + Vector3.up; } }

    private static Piece Prefab(string name)
    {
        return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name)?.GetComponent<Piece>() : null;
    }

    /// <summary>
    /// Checks run in this order and the first failure names the reason. An empty reason means
    /// ready; for example, a dead owner gets "dead" even if its inventory is also locked.
    /// </summary>
    public bool Ready(out string reason)
    {
        var view = View;
        reason = view == null || !view.IsValid() || !view.IsOwner() ? "not the owner"
            : !body.StateReady ? "state not ready"
            : body.IsDead() ? "dead"
            : body.PersistenceError ? "persistence error"
            : body.Survival.Failed ? "survival failed"
            : body.InventoryMutationLocked ? "inventory locked" : "";
        return reason.Length == 0;
    }

    public bool FindRoot(CampaignPoint near, float radius, out CampaignPoint spot)
    {
        spot = CampaignPoint.Unknown;
        // The cache is cleared first, so a failed search leaves no stale root behind.
        root = null;
        // With an unknown point the body's own position is the centre, and the radius is never
        // below 1 m.
        int n = Physics.OverlapSphereNonAlloc(near.Known ? Vec(near) : body.transform.position, Math.Max(1f, radius), Overlap, RootMask, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var collider = Overlap[i];
            var candidate = collider != null ? collider.GetComponentInParent<ResourceRoot>() : null;
            if (candidate == null) continue;
            // Candidates are ranked by their collider's closest point to the chest. If one root is
            // hit by colliders at 3 m and 2 m, the spot becomes the 2 m point.
            var point = NativeHarvestAlternativeSources.ClosestPoint(collider, Chest);
            if (float.IsNaN(point.x)) continue;
            float d = Vector3.Distance(Chest, point);
            if (d >= best) continue;
            best = d;
            root = candidate;
            spot = Pt(point);
        }
        return root != null;
    }

    private ResourceRoot RootAt(CampaignPoint spot)
    {
        // A cached root is kept only while active. Otherwise the search runs 4 m around the spot,
        // or around the body when the spot is unknown.
        if (root != null && root.gameObject.activeInHierarchy) return root;
        FindRoot(spot, 4f, out _);
        return root;
    }

    // Distance to the root's nearest solid collider rather than its pivot.
    private float DistanceTo(ResourceRoot r, out Vector3 nearest)
    {
        // Returns positive infinity, with nearest left at the pivot, when no enabled non-trigger
        // collider gives a usable point; BuildWorkbench tests for this.
        float best = float.PositiveInfinity;
        nearest = r.transform.position;
        foreach (var collider in r.GetComponentsInChildren<Collider>())
        {
            if (collider == null || !collider.enabled || collider.isTrigger) continue;
            var point = NativeHarvestAlternativeSources.ClosestPoint(collider, Chest);
            if (float.IsNaN(point.x)) continue;
            float d = Vector3.Distance(Chest, point);
            if (d >= best) continue;
            best = d;
            nearest = point;
        }
        return best;
    }

    public void ReadRoot(CampaignPoint spot, ref SapTapTick t)
    {
        var r = RootAt(spot);
        // Only RootKnown is written on this path; the other fields keep whatever the caller's tick
        // held.
        if (r == null) { t.RootKnown = false; return; }
        t.DistanceToRoot = DistanceTo(r, out var nearest);
        // Collectors are looked up around the root's nearest point, so any reports a stranger's
        // collector even when none is ours.
        var mine = OurCollector(nearest, out bool any);
        t.CollectorHere = any;
        t.CollectorOurs = mine != null;
        if (mine != null)
        {
            t.CollectorConnected = Connected(mine, r);
            t.CollectorLevel = Level(mine);
            t.CollectorMax = mine.m_maxLevel;
            // Sap is counted at our collector's spout under its spawn item's name. Without a
            // collector of ours, it is counted at the root under "Sap".
            t.SapOnGround = OnGround(Spout(mine), mine.m_spawnItem != null ? mine.m_spawnItem.name : "Sap");
        }
        else
        {
            t.SapOnGround = OnGround(nearest, "Sap");
        }
        var prefab = Prefab(Collector);
        var need = prefab != null && prefab.m_craftingStation != null ? prefab.m_craftingStation.m_name : "";
        // A piece with no crafting station requirement counts as in range.
        t.WorkbenchInRange = need.Length == 0 || CraftingStation.HaveBuildStationInRange(need, nearest) != null;
        // A kit means the whole bill is held and a build tool with enough durability lists the
        // piece.
        t.KitInPack = prefab != null && BillHeld(prefab) && FindTool(Collector) != null;
        var bench = Prefab(Workbench);
        t.WorkbenchKitInPack = bench != null && BillHeld(bench) && FindTool(Workbench) != null;
        // Ward access is tested at the root point, with the same flags Place uses.
        t.WardAccess = PrivateArea.CheckAccess(nearest, 0f, false, false);
    }

    private SapCollector OurCollector(Vector3 around, out bool any)
    {
        any = false;
        SapCollector best = null;
        float bestDistance = float.MaxValue;
        pieces.Clear();
        Piece.GetAllPiecesInRadius(around, CollectorScan, pieces);
        foreach (var piece in pieces)
        {
            var collector = piece != null ? piece.GetComponent<SapCollector>() : null;
            if (collector == null) continue;
            any = true;
            // Only collectors whose creator is the commander count as ours; the nearest of those
            // to around wins.
            if (piece.GetCreator() != body.Commander) continue;
            float d = Vector3.Distance(around, piece.transform.position);
            if (d >= bestDistance) continue;
            bestDistance = d;
            best = collector;
        }
        return best;
    }

    /// <summary>
    /// Falls back to the collector's own position when it has no spawn point.
    /// </summary>
    private static Vector3 Spout(SapCollector c) { return c.m_spawnPoint != null ? c.m_spawnPoint.position : c.transform.position; }

    private static bool Connected(SapCollector c, ResourceRoot r)
    {
        try
        {
            // A non-null reflected root means connected, whichever root it holds; reflection
            // failures are swallowed and the overlap test decides.
            if (CollectorRoot != null && CollectorRoot.GetValue(c) is ResourceRoot collected && collected != null) return true;
        }
        catch (Exception) { }
        // Fallback: any root collider within 0.5 m of the collector that belongs to r.
        int n = Physics.OverlapSphereNonAlloc(c.transform.position, 0.5f, Overlap, RootMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            var collider = Overlap[i];
            if (collider != null && collider.GetComponentInParent<ResourceRoot>() == r) return true;
        }
        return false;
    }

    private static int Level(SapCollector c)
    {
        // Reports 0 when the reflected method is missing, throws or returns a non-int.
        try { if (CollectorLevel != null && CollectorLevel.Invoke(c, null) is int level) return level; }
        catch (Exception) { }
        return 0;
    }

    private static int OnGround(Vector3 at, string prefab)
    {
        int total = 0;
        // Trigger colliders are included, and each matching stack adds at least 1.
        foreach (var collider in Physics.OverlapSphere(at, SpoutScan, ItemMask, QueryTriggerInteraction.Collide))
        {
            var drop = collider != null ? collider.GetComponentInParent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || NameOf(drop) != prefab) continue;
            total += Math.Max(1, drop.m_itemData.m_stack);
        }
        return total;
    }
    private static string NameOf(ItemDrop drop)
    {
        var prefab = EconomyInventory.Prefab(drop.m_itemData);
        // Uses the economy's prefab name when it has one, else the object name with its clone
        // suffix removed.
        return prefab.Length > 0 ? prefab : drop.gameObject.name.Replace("(Clone)", "").Trim();
    }

    public int Held(string item)
    {
        int n = 0;
        foreach (var data in body.GetInventory().GetAllItems())
        {
            // Items the economy rules out and cheated items are not counted; matching is by prefab
            // name, not display name.
            if (data?.m_shared == null || !EconomyInventory.Eligible(data) || data.m_cheated) continue;
            if (EconomyInventory.Prefab(data) == item) n += data.m_stack;
        }
        return n;
    }

    private static List<KeyValuePair<string, int>> Bill(Piece prefab)
    {
        var bill = new List<KeyValuePair<string, int>>();
        if (prefab.m_resources != null)
        {
            foreach (var req in prefab.m_resources)
            {
                // Null lines and lines with an amount of zero or less are left out.
                if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
                bill.Add(new KeyValuePair<string, int>(req.m_resItem.name, req.m_amount));
            }
        }
        return bill;
    }
    /// <summary>
    /// An empty bill counts as not held, so a piece with no listed resources never shows as a kit.
    /// </summary>
    private bool BillHeld(Piece prefab) { var bill = Bill(prefab); return bill.Count > 0 && bill.All(line => Held(line.Key) >= line.Value); }
    private static string SharedName(string prefab)
    {
        // Maps a prefab name to the shared name that the inventory counts and removes by; empty
        // when the item database or prefab is missing.
        var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
        return item != null ? item.m_itemData.m_shared.m_name : "";
    }

    /// <summary>The own hammer (or whatever holds the piece) a build is made with: a weapon/tool item whose native build sheet lists the piece.</summary>
    private ItemDrop.ItemData FindTool(string piece)
    {
        foreach (var data in body.GetInventory().GetAllItems())
        {
            if (data?.m_shared == null || data.m_shared.m_questItem) continue;
            var sheet = data.m_shared.m_buildPieces;
            if (sheet == null || sheet.m_pieces == null) continue;
            if (!sheet.m_pieces.Any(p => p && p.name == piece)) continue;
            // The tool needs at least one placement's worth of wear left. With a drain of 1 and a
            // rate of 1, durability below 1 skips it; the floor is 0.01.
            if (data.m_shared.m_useDurability && data.m_durability < Math.Max(0.01f, data.m_shared.m_useDurabilityDrain * Game.m_durabilityRate)) continue;
            return data;
        }
        return null;
    }

    public bool BuildCollector(CampaignPoint spot, out string reason)
    {
        var r = RootAt(spot);
        if (r == null) { reason = "the root is gone"; return false; }
        DistanceTo(r, out var near);
        // Not the nearest collider's exact top: narrow disc pieces can make the support probe miss while their centre is still on the root.
        if (!OnRoot(r, near, out var point, out var normal)) { reason = "no point of the root to set the collector on within reach"; return false; }
        // Yaw faces the collector toward the body horizontally. Within 0.1 m horizontal distance
        // (squared length 0.01), the body's own yaw is used instead.
        var look = body.transform.position - point;
        look.y = 0;
        var rotation = Quaternion.Euler(0f, look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look).eulerAngles.y : body.transform.eulerAngles.y, 0f);
        return Place(Collector, point, rotation, out reason);
    }

    /// <summary>A point on the root, near the companion, for what it places: downward rays from above the nearest point and from rings around it, keeping the closest hit on the root that is not too steep.</summary>
    private bool OnRoot(ResourceRoot r, Vector3 near, out Vector3 point, out Vector3 normal)
    {
        point = near; normal = Vector3.up;
        float best = float.MaxValue; bool found = false;
        for (int lift = 0; lift <= 2; lift++)
        {
            // Lift 0 casts one ray straight above the nearest point; lifts 1 and 2 cast eight rays
            // on rings 0.6 m and 1.2 m out, 45° apart.
            for (int i = 0, n = lift == 0 ? 1 : 8; i < n; i++)
            {
                float a = i * Mathf.PI / 4f, r0 = lift * 0.6f;
                var origin = near + new Vector3(Mathf.Cos(a) * r0, BenchMin, Mathf.Sin(a) * r0);
                if (!Physics.Raycast(origin, Vector3.down, out var hit, PlaceReach, RootMask, QueryTriggerInteraction.Ignore)) continue;
                // Hits on anything other than this root are ignored, as are faces tilted more than
                // 50° from level.
                if (hit.collider == null || hit.collider.GetComponentInParent<ResourceRoot>() != r) continue;
                if (Vector3.Angle(hit.normal, Vector3.up) > 50f) continue;
                float d = Vector3.Distance(Chest, hit.point);
                // The chosen point must also be within reach of the chest, not just of the ray
                // origin.
                if (d > PlaceReach || d >= best) continue;
                best = d; point = hit.point; normal = hit.normal; found = true;
            }
        }
        return found;
    }

    public bool BuildWorkbench(CampaignPoint spot, out string reason)
    {
        var prefab = Prefab(Workbench);
        if (prefab == null) { reason = "the workbench piece is not loaded"; return false; }
        var eye = body.transform.position;
        var r = RootAt(spot);
        // This local point shadows the cached root field: the root's nearest point, or the spot
        // itself when the root is gone or has no usable collider.
        var root = r != null && !float.IsInfinity(DistanceTo(r, out var nearest)) ? nearest : Vec(spot);
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < 8; i++)
            {
                // The 2.5 m ring is tried before the 4.5 m ring, and the first candidate passing
                // every test is used.
                float a = i * Mathf.PI / 4f, radius = pass == 0 ? BenchMin : BenchMax;
                var origin = eye + new Vector3(Mathf.Cos(a) * radius, 2f, Mathf.Sin(a) * radius);
                if (!Physics.Raycast(origin, Vector3.down, out var hit, 6f, GroundMask, QueryTriggerInteraction.Ignore)) continue;
                // Ground that belongs to a root is rejected, so the bench is never set on the root
                // itself.
                if (hit.collider != null && hit.collider.GetComponentInParent<ResourceRoot>() != null) continue;
                if (Vector3.Angle(hit.normal, Vector3.up) > 20f) continue;
                var ground = hit.point;
                // The ground must lie within 1.2 m of the body's height, at least 1.5 m from the
                // root point, and above any liquid surface by more than 0.05 m.
                if (Mathf.Abs(ground.y - eye.y) > 1.2f) continue;
                if (Vector3.Distance(ground, root) < 1.5f) continue;
                if (Floating.GetLiquidLevel(ground, 0f, LiquidType.All) > ground.y - 0.05f) continue;
                // The yaw index matches the ray's direction around the body, in 45° steps.
                var rotation = Quaternion.Euler(0f, i * 45f, 0f);
                // Clearance box is 2 × 1.6 × 1.2 m, centred one metre above the ground, and it
                // counts pieces and vehicles as obstacles.
                if (Physics.CheckBox(ground + Vector3.up, new Vector3(1f, 0.8f, 0.6f), rotation, SolidMask, QueryTriggerInteraction.Ignore)) continue;
                if (!PrivateArea.CheckAccess(ground, 0f, false, false) || Location.IsInsideNoBuildLocation(ground)) continue;
                return Place(Workbench, ground, rotation, out reason);
            }
        }
        reason = "no level, clear ground beside the root for a workbench";
        return false;
    }

    private bool Place(string pieceName, Vector3 point, Quaternion rotation, out string reason)
    {
        reason = "";
        var prefab = Prefab(pieceName);
        if (prefab == null || ZNetScene.instance == null) { reason = "the piece is not loaded"; return false; }
        // Checked again right before anything is spent.
        if (!Ready(out reason)) return false;
        // Never build inside a ward the companion has no access to, nor in a no-build location.
        if (!PrivateArea.CheckAccess(point, 0f, false, false)) { reason = "a ward"; return false; }
        if (Location.IsInsideNoBuildLocation(point)) { reason = "a no-build place"; return false; }
        if (prefab.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(prefab.m_craftingStation.m_name, point) == null)
        {
            reason = "no " + prefab.m_craftingStation.m_name + " in range";
            return false;
        }
        var bill = Bill(prefab);
        var inventory = body.GetInventory();
        foreach (var line in bill)
        {
            var shared = SharedName(line.Key);
            // Any cheated stack of an ingredient blocks the build, as does a name the item
            // database cannot resolve.
            if (shared.Length == 0 || inventory.ItemCheated(shared) || inventory.CountItems(shared) < line.Value) { reason = "not enough " + line.Key; return false; }
        }
        var tool = FindTool(pieceName);
        // If the tool is not already held, it is equipped and the hold is checked again.
        if (tool == null || (!body.HoldsOwnRightHandItem(tool) && (!body.EquipItem(tool, false) || !body.HoldsOwnRightHandItem(tool)))) { reason = "no build tool in hand"; return false; }
        // All three stamina failures report "tired"; the quote must be affordable with a margin of
        // 5.
        if (!NativeStaminaPricing.TryBuildRaw(body, tool, out var raw) || !body.TryStaminaQuote(raw, out var quote) || !body.HaveQuotedStamina(quote, 5f)) { reason = "tired"; return false; }
        var spawned = UnityEngine.Object.Instantiate(prefab.gameObject, point, rotation);
        var spawnedPiece = spawned.GetComponent<Piece>();
        var view = spawned.GetComponent<ZNetView>();
        // A spawned object without a Piece or an owned, valid network view is removed, through the
        // network scene when its view is valid.
        if (spawnedPiece == null || view == null || !view.IsValid() || !view.IsOwner())
        {
            if (view != null && view.IsValid()) ZNetScene.instance.Destroy(spawned);
            else UnityEngine.Object.Destroy(spawned);
            reason = "the created piece has no valid owned ZDO";
            return false;
        }
        // The commander becomes the creator, which is what OurCollector later matches on.
        spawnedPiece.SetCreator(body.Commander, PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        spawned.GetComponent<WearNTear>()?.OnPlaced();
        foreach (var placed in spawned.GetComponents<MonoBehaviour>().OfType<IPlaced>())
            placed.OnPlaced();
        foreach (var line in bill)
        {
            var shared = SharedName(line.Key);
            int before = inventory.CountItems(shared);
            inventory.RemoveItem(shared, line.Value);
            // A debit that does not reduce the count by exactly the bill amount is only recorded;
            // the piece stays placed.
            if (inventory.CountItems(shared) != before - line.Value)
                CompanionDiagnostics.Record(body, "sap-tap", "resource debit postcondition failed for " + line.Key);
        }
        body.TrySpendStaminaQuote(quote);
        if (tool.m_shared.m_useDurability)
        {
            var drain = tool.m_shared.m_useDurabilityDrain;
            // The placement skill lessens the tool's wear by its native factor.
            if (tool.m_shared.m_placementDurabilitySkill != Skills.SkillType.None) drain *= 1f - tool.m_shared.m_placementDurabilityMax * body.GetSkillFactor(tool.m_shared.m_placementDurabilitySkill);
            // Durability is clamped at zero, and a negative drain never adds durability.
            tool.m_durability = Math.Max(0f, tool.m_durability - Math.Max(0f, drain) * Game.m_durabilityRate);
        }
        var localAnimator = body.GetComponent<ZSyncAnimation>();
        localAnimator?.SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
        prefab.m_placeEffect.Create(point, rotation, spawned.transform, 1f, -1, body.GetZDOID());
        body.AddNoise(50f);
        body.SaveState();
        CompanionDiagnostics.Record(body, "sap-tap", "placed " + pieceName + " id=" + view.GetZDO().m_uid + " at " + point.x.ToString("0.0") + "/" + point.y.ToString("0.0") + "/" + point.z.ToString("0.0"));
        return true;
    }

    public bool Extract(CampaignPoint spot, out string reason)
    {
        var r = RootAt(spot);
        if (r == null) { reason = "the root is gone"; return false; }
        DistanceTo(r, out var nearest);
        var c = OurCollector(nearest, out _);
        if (c == null) { reason = "no collector of ours on the root"; return false; }
        // Reach is measured to the collector's pivot, not to its spout.
        if (Vector3.Distance(Chest, c.transform.position) > PlaceReach) { reason = "the collector is out of reach"; return false; }
        // Ownership and state are rechecked only after the collector has been found and is within
        // reach.
        if (!Ready(out reason)) return false;
        // Success rests solely on the native interaction's result; the level is logged after the
        // attempt.
        bool done = c.Interact(body, false, false);
        reason = done ? "" : "the collector refused the interaction";
        CompanionDiagnostics.Record(body, "sap-tap", "extract " + (done ? "ok" : "refused") + " level=" + Level(c));
        return done;
    }

    public int PickUp(CampaignPoint spot, string item)
    {
        // The sap lands on the ground around the collector's spout and is taken through the native pickup.
        if (body.InventoryMutationLocked) return 0;
        var r = RootAt(spot);
        // Search centre order: our collector's spout, else the root's nearest point, else the spot
        // itself when the root is gone.
        Vector3 around = Vec(spot);
        if (r != null)
        {
            DistanceTo(r, out var nearest);
            var mine = OurCollector(nearest, out _);
            around = mine != null ? Spout(mine) : nearest;
        }
        int taken = 0;
        foreach (var collider in Physics.OverlapSphere(around, SpoutScan, ItemMask, QueryTriggerInteraction.Collide))
        {
            var drop = collider != null ? collider.GetComponentInParent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || NameOf(drop) != item) continue;
            // The stack size is read before pickup, and each stack taken counts as at least 1.
            int stack = drop.m_itemData.m_stack;
            if (body.Pickup(drop.gameObject, false, true)) taken += Math.Max(1, stack);
        }
        // State is saved only when something was actually taken.
        if (taken > 0) body.SaveState();
        return taken;
    }

    /// <summary>
    /// Clears the cached root, so the next call that needs it rescans around the spot.
    /// </summary>
    public void Stop() { root = null; }
}
