/*
 * Builds and takes down wooden portal pairs for a companion, and keeps a registry of the pairs it
 * built. An order flows from Order through Facts, which reads the live world and scores candidate
 * sites, to PortalBuildRules.Decide. The verdict then leads to a decline record, a materials
 * campaign, an immediate placement, or a walk that re-runs the same decision on arrival. Update
 * drives the stage machine once per second: Idle asks about missing home ends, GatherStart and
 * Gathering follow the campaign, Walk waits for arrival, and Pickup collects dropped materials
 * after a take-down. The stage, the remembered order and the registry are shared fields, and the
 * ZDO owner alone changes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Splatform;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Portal building, run on the companion that builds, on the machine that owns its inventory.
///
/// The registry of built pairs lives on the companion's own ZDO (PairsKey, read back after the write),
/// keyed to the portals by their ZDO uid, and every decision is made by PortalBuildRules over facts
/// read from the world here.
/// </summary>
public sealed class CompanionPortalBuilder : MonoBehaviour
{
    /// <summary>
    /// ZDO key for the encoded registry bytes. With a different key, existing saves are not found
    /// and the registry starts empty.
    /// </summary>
    internal const string PairsKey = "lc_portalpairs_v1";

    /// <summary>
    /// Update does work at most once per StepSeconds. AskStep also throttles itself to
    /// AskCheckSeconds, and pruning inside it runs at most once per PruneSeconds, all measured in
    /// local Time.time.
    /// </summary>
    private const float StepSeconds = 1f;
    private const float AskCheckSeconds = 5f;
    private const float PruneSeconds = 60f;
    /// <summary>
    /// A straight 3D distance: within this many meters of the target the companion places or
    /// dismantles at once instead of walking first.
    /// </summary>
    private const float PlaceReachMeters = 5f;
    /// <summary>
    /// A horizontal radius. WalkStep also requires the height difference to be at most 3 m before
    /// it counts as arrival.
    /// </summary>
    private const float WalkArriveMeters = 2.6f;
    /// <summary>
    /// Counted from stageSince, which StartWalk sets. When it runs out, the walk ends and the
    /// commander is told it failed.
    /// </summary>
    private const float WalkTimeoutSeconds = 150f;
    /// <summary>
    /// PickupStep stops after this many seconds even if some materials are still on the ground.
    /// </summary>
    private const float PickupSeconds = 10f;
    /// <summary>
    /// Radius of the item search around pickupAt, the point where the removed portal stood.
    /// </summary>
    private const float PickupMeters = 5f;
    /// <summary>
    /// Horizontal distance from orderSpot beyond which BuildAfterGathering asks the companion to
    /// come back instead of building.
    /// </summary>
    private const float ReturnSpotMeters = 15f;

    /// <summary>
    /// Includes terrain but not vehicles, because it is used to find the ground under a candidate
    /// and its four probe points.
    /// </summary>
    private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    /// <summary>
    /// Includes vehicles but not terrain, so the clearance box in Inspect is not blocked by the
    /// ground it sits on, while ships and pieces still block it.
    /// </summary>
    private static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
    /// <summary>
    /// Layer searched by PickupStep for dropped material stacks.
    /// </summary>
    private static readonly int ItemMask = LayerMask.GetMask("item");

    /// <summary>
    /// body and view are cached once in Awake. Owned checks view for null, while most methods use
    /// body directly.
    /// </summary>
    private CompanionHumanoid body;
    private ZNetView view;
    /// <summary>
    /// Set on the first load attempt that finds a valid view, even if the bytes are absent or
    /// cannot be decoded, so loading is tried only once.
    /// </summary>
    private bool registryLoaded;
    private PortalPairRegistry registry = new PortalPairRegistry();

    /// <summary>
    /// Selects which step Update runs. Idle and any unlisted value fall through to AskStep.
    /// </summary>
    private Stage stage;
    private float stepAt;
    private float askAt;
    private float pruneAt;
    private float stageSince;
    /// <summary>
    /// The remembered order. It lets WalkStep and BuildAfterGathering re-run OrderBuild after the
    /// walk or the gathering. orderSpot is set only when gathering starts.
    /// </summary>
    private Vector3 orderSpot;
    private PortalBuildMode orderMode;
    private bool orderTemporary;
    private string orderName = "";
    /// <summary>
    /// Id returned by CompanionCampaign.OrderMaterials. It is empty when no gathering campaign is
    /// tracked.
    /// </summary>
    private string campaignId = "";
    /// <summary>
    /// Prefab name to count for the gathering campaign. It holds the live bill, plus a "Hammer"
    /// entry of 1 when the decision needs one.
    /// </summary>
    private readonly Dictionary<string, int> gatherBill = new Dictionary<string, int>(StringComparer.Ordinal);

    private Vector3 walkTarget;
    /// <summary>
    /// Value of lc_last_command when the walk started. WalkStep and EndWalk treat any other current
    /// value as another order having taken over.
    /// </summary>
    private long walkToken;
    private bool walkDismantle;
    private string walkId = "";
    private string walkTag = "";

    /// <summary>
    /// Amount of each material still expected from a take-down. Whole stacks are picked up, so a
    /// value can go below zero.
    /// </summary>
    private readonly Dictionary<string, int> pickupLeft = new Dictionary<string, int>(StringComparer.Ordinal);
    private Vector3 pickupAt;

    private enum Stage : byte
    {
        Idle,
        GatherStart,
        Gathering,
        Walk,
        Pickup,
    }

    private void Awake()
    {
        body = GetComponent<CompanionHumanoid>();
        view = GetComponent<ZNetView>();
    }

    // ------------------------------------------------------------------ text and small helpers

    internal static bool English => string.Equals(
        CompanionLocalization.CurrentLanguage, "en", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Wraps the localization lookup in the delegate shape that PortalBuildTexts expects, so the
    /// same texts resolve in Russian or English.
    /// </summary>
    private static string Lookup(string key, string ru, string en)
        => CompanionLocalization.Text(key, ru, en);

    /// <summary>
    /// Localized message for a key. English decides which language PortalBuildTexts uses.
    /// </summary>
    internal static string Say(string key, params object[] args)
        => PortalBuildTexts.Say(key, English, Lookup, args);

    private static string ItemName(string id)
        => CompanionCampaign.Name(id);

    /// <summary>
    /// Only the owner of the companion's ZDO may write the registry, run the stage machine or
    /// accept orders.
    /// </summary>
    private bool Owned => view != null && view.IsValid() && view.IsOwner();

    /// <summary>
    /// Network time in seconds, or 0 without ZNet. Registry timestamps for declines, asks and
    /// records use it instead of the local Time.time.
    /// </summary>
    private static double WorldNow()
        => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

    /// <summary>
    /// Converts between Unity vectors and the engine-free PortalPoint that the rule classes work
    /// with.
    /// </summary>
    private static PortalPoint Pt(Vector3 v) => new PortalPoint(v.x, v.y, v.z);
    private static Vector3 Vec(PortalPoint p) => new Vector3(p.X, p.Y, p.Z);

    /// <summary>
    /// Horizontal distance that ignores height. For example, (0,10,0) and (3,0,4) are 5 apart even
    /// though their heights differ by 10.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Every outside read goes through here, so the registry is loaded before it is used.
    /// </summary>
    internal PortalPairRegistry Registry
    {
        get
        {
            EnsureLoaded();
            return registry;
        }
    }

    /// <summary>The bytes come back through the ZDO and a bad blob is ignored whole, never half-applied.</summary>
    private void EnsureLoaded()
    {
        // Returning without setting the flag when the view is invalid means a later call tries the
        // load again.
        if (registryLoaded || view == null || !view.IsValid())
        {
            return;
        }

        // Set before decoding, so a blob that fails to decode is logged once instead of every
        // second.
        registryLoaded = true;
        byte[] bytes = view.GetZDO().GetByteArray(PairsKey);
        if (bytes == null || bytes.Length == 0)
        {
            return;
        }

        // On failure the current registry is kept. At first load that is the empty one from the
        // field initializer.
        if (PortalPairCodec.TryDecode(bytes, out PortalPairRegistry loaded, out string error))
        {
            registry = loaded;
        }
        else
        {
            CompanionDiagnostics.Record(body, "portal-build", "registry ignored: " + error);
        }
    }

    /// <summary>
    /// True only when the ZDO gives back exactly the encoded bytes. Place and Dismantle report "NOT
    /// saved" otherwise. An InvalidDataException returns false, and other exceptions reach the
    /// catch blocks in Order or Update.
    /// </summary>
    private bool SaveRegistry()
    {
        try
        {
            if (!Owned)
            {
                return false;
            }

            byte[] bytes = PortalPairCodec.Encode(registry);
            ZDO zdo = view.GetZDO();
            zdo.Set(PairsKey, bytes);
            byte[] readBack = zdo.GetByteArray(PairsKey);
            // A byte-for-byte comparison of the read-back, so a truncated or altered value counts
            // as not saved.
            return readBack != null && readBack.AsSpan().SequenceEqual(bytes);
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    // ------------------------------------------------------------------ reading the live world

    private static List<ZDO> Portals()
    {
        // Copies the game's portal list and leaves out null entries. The list is empty when ZDOMan
        // is missing.
        var portals = new List<ZDO>();
        List<ZDO> all = ZDOMan.instance?.GetPortalList();
        if (all != null)
        {
            foreach (ZDO z in all)
            {
                if (z != null)
                {
                    portals.Add(z);
                }
            }
        }

        return portals;
    }

    private static List<string> WorldTags(List<ZDO> portals)
    {
        // Only non-empty tags are collected. Duplicates are kept, one per portal.
        var tags = new List<string>(portals.Count);
        foreach (ZDO z in portals)
        {
            string tag = z.GetString(ZDOVars.s_tag);
            if (tag.Length > 0)
            {
                tags.Add(tag);
            }
        }

        return tags;
    }

    /// <summary>Forgets registry entries whose portals are no longer present. Only runs when no peers are
    /// connected, so the portal list checked against is the whole world's.</summary>
    private void Prune()
    {
        // With any peer connected this returns without pruning, and it also returns when ZNet or
        // ZDOMan is missing.
        if (ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0 || ZDOMan.instance == null)
        {
            return;
        }

        // Uids are compared as ToString text because the registry stores ids that way (see Place).
        var present = new HashSet<string>(Portals().Select(z => z.m_uid.ToString()), StringComparer.Ordinal);
        // Prune returns how many entries it dropped, and the registry is written only when that is
        // more than zero.
        if (registry.Prune(present) > 0)
        {
            SaveRegistry();
        }
    }

    // ------------------------------------------------------------------ the order: a typed intent only

    private static PortalBuildMode ModeOf(string mode) => mode switch
    {
        "pbhome" => PortalBuildMode.BuildHome,
        "pbhere" => PortalBuildMode.BuildHere,
        "pbyes" => PortalBuildMode.HomeYes,
        "pbno" => PortalBuildMode.HomeNo,
        "pbdel" => PortalBuildMode.Dismantle,
        _ => PortalBuildMode.None,
    };

    /// <summary>The public door: an already-parsed intent, never prose. Structured error on every refusal.</summary>
    internal DialogueExecutionResult Order(string modeText, bool temporary, string name)
    {
        // Steps in order: ownership, lazy load, prune, then mode parsing. Anything thrown becomes
        // a "not ready" rejection plus a diagnostic.
        try
        {
            if (!Owned)
            {
                return DialogueExecutionResult.Rejected(Say("portal.build.refuse.notready"));
            }

            EnsureLoaded();
            Prune();
            PortalBuildMode mode = ModeOf(modeText);
            if (mode == PortalBuildMode.None)
            {
                return DialogueExecutionResult.Rejected(Say("portal.build.refuse.invalid"));
            }

            // Reached only with a valid mode. Any current walk, gathering or pickup is dropped
            // even if the new order is then refused.
            EndJob();
            return mode == PortalBuildMode.Dismantle
                ? OrderDismantle(temporary, name)
                : OrderBuild(mode, temporary, name, arrived: false);
        }
        catch (Exception exception)
        {
            CompanionDiagnostics.Record(body, "portal-build", "unexpected " + exception.GetType().Name + ": " + exception.Message);
            return DialogueExecutionResult.Rejected(Say("portal.build.refuse.notready"));
        }
    }

    /// <summary>
    /// arrived is false for a fresh order and true when WalkStep re-runs it. When true and still
    /// out of reach, the order is rejected instead of walking again, so walks cannot chain forever.
    /// </summary>
    private DialogueExecutionResult OrderBuild(PortalBuildMode mode, bool temporary, string name, bool arrived)
    {
        // Facts gives the rule inputs and also the chosen site. siteFound says whether a site was
        // picked at all.
        PortalBuildFacts facts = Facts(mode, temporary, name, out PortalSiteCandidate site, out bool siteFound);
        PortalBuildDecision d = PortalBuildRules.Decide(in facts, registry);
        CompanionDiagnostics.Record(body, "portal-build", "order " + mode + (temporary ? " temporary" : "") + (name.Length > 0 ? " name=" + name : "") + ": " + d);

        switch (d.Verdict)
        {
            case PortalBuildVerdict.Decline:
                // Records the decline against the pair with the current world time, then saves.
                PortalBuildRules.Decline(registry, d.PairIndex, WorldNow());
                SaveRegistry();
                return DialogueExecutionResult.Accepted(Say("portal.build.declined", d.Tag));

            // StartGather remembers the order so that building can resume after the campaign.
            case PortalBuildVerdict.Gather:
                return StartGather(d, mode, temporary, name);

            case PortalBuildVerdict.Build:
                if (!siteFound)
                {
                    return DialogueExecutionResult.Rejected(PortalBuildTexts.Refusal(
                        PortalBuildRefusal.NoSpot, d.Tag, English, Lookup, false));
                }

                // Reach here is measured in 3D, unlike the flat arrival test in WalkStep.
                Vector3 target = new Vector3(site.X, site.Y, site.Z);
                if (Vector3.Distance(transform.position, target) <= PlaceReachMeters)
                {
                    return Place(d, site);
                }

                if (arrived)
                {
                    return DialogueExecutionResult.Rejected(Say("portal.build.walk.failed", d.Tag));
                }

                if (!StartWalk(target, dismantle: false, id: "", tag: d.Tag))
                {
                    return DialogueExecutionResult.Rejected(Say("portal.build.refuse.notready"));
                }

                // Stored only after the walk has started, for WalkStep's re-run of this same
                // decision.
                orderMode = mode;
                orderTemporary = temporary;
                orderName = name;
                return DialogueExecutionResult.Accepted(Say("portal.build.walk", d.Tag));

            // Any other verdict is a refusal. The text names the decision's tag, or the spoken
            // name when the decision carries no tag.
            default:
                return DialogueExecutionResult.Rejected(PortalBuildTexts.Refusal(
                    d.Refusal, d.Tag.Length > 0 ? d.Tag : name, English, Lookup, false));
        }
    }

    // ------------------------------------------------------------------ placement (every check again, nothing trusted)

    private static Piece Prefab()
        => ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("portal_wood")?.GetComponent<Piece>() : null;

    /// <summary>
    /// Every condition must hold, including no inventory lock, because placement removes materials
    /// and equips the hammer.
    /// </summary>
    private bool Ready => Owned
        && body.StateReady && !body.IsDead() && !body.PersistenceError && !body.Survival.Failed
        && !body.InventoryMutationLocked;

    /// <summary>Any building task in progress or awaiting confirmation, or an active station build,
    /// keeps the builder busy.</summary>
    private bool BuilderBusy()
    {
        // Both components are optional, and a missing one counts as not busy.
        var building = GetComponent<CompanionBuilding>();
        if (building != null && (building.HasActiveTask || building.AwaitingConfirmation))
        {
            return true;
        }

        var stations = GetComponent<CompanionStationBuilder>();
        return stations != null && stations.Active;
    }

    private bool HomePoint(out Vector3 home)
    {
        // False when the companion is not owned, has no lc_has_home flag, or its stored home has a
        // non-finite coordinate. The NaN default makes a missing vector fail the finite check.
        home = default;
        if (!Owned)
        {
            return false;
        }

        ZDO zdo = view.GetZDO();
        if (!zdo.GetBool("lc_has_home", false))
        {
            return false;
        }

        home = zdo.GetVec3("lc_home", new Vector3(float.NaN, float.NaN, float.NaN));
        return BuildingPlan.FinitePosition(home.x, home.y, home.z);
    }

    /// <summary>
    /// Sums stack sizes per prefab id, counting only eligible, non-cheated items whose id is in the
    /// set. Ids with nothing held are absent, not zero.
    /// </summary>
    private Dictionary<string, int> Held(IEnumerable<string> items)
    {
        var wanted = new HashSet<string>(items, StringComparer.Ordinal);
        var held = new Dictionary<string, int>(StringComparer.Ordinal);
        List<ItemDrop.ItemData> all = body.GetInventory().GetAllItems();
        for (int i = 0; i < all.Count; i++)
        {
            ItemDrop.ItemData item = all[i];
            if (item?.m_shared == null || !EconomyInventory.Eligible(item) || item.m_cheated)
            {
                continue;
            }

            string id = EconomyInventory.Prefab(item);
            if (wanted.Contains(id))
            {
                held[id] = held.TryGetValue(id, out int v) ? v + item.m_stack : item.m_stack;
            }
        }

        return held;
    }

    /// <summary>The exact requirements - live off the piece when it can be read, the recorded list
    /// otherwise - never a substituted material.</summary>
    private static List<KeyValuePair<string, int>> LiveBill(Piece prefab)
    {
        // Keys are the resource prefabs' object names. Requirements that are null, have no item,
        // or need zero or less are skipped. When nothing usable is read, the recorded
        // PortalBuildData.Bill is used instead.
        var bill = new List<KeyValuePair<string, int>>();
        if (prefab != null && prefab.m_resources != null)
        {
            foreach (Piece.Requirement requirement in prefab.m_resources)
            {
                if (requirement != null && requirement.m_resItem != null && requirement.m_amount > 0)
                {
                    bill.Add(new KeyValuePair<string, int>(requirement.m_resItem.name, requirement.m_amount));
                }
            }
        }

        if (bill.Count == 0)
        {
            bill.AddRange(PortalBuildData.Bill);
        }

        return bill;
    }

    /// <summary>
    /// Collects every fact the rules need from the live world and chooses a site from a ring of
    /// candidates. The site is returned through out parameters for OrderBuild to place or walk to.
    /// </summary>
    private PortalBuildFacts Facts(PortalBuildMode mode, bool temporary, string name,
        out PortalSiteCandidate site, out bool siteFound)
    {
        site = default;
        siteFound = false;

        Piece prefab = Prefab();
        bool atBase = HomePoint(out Vector3 home);
        // Infinity without a home, so any distance test against it treats the companion as far
        // from home.
        float atHome = atBase ? Flat(transform.position, home) : float.PositiveInfinity;
        List<ZDO> portals = Portals();

        var facts = new PortalBuildFacts
        {
            Mode = mode,
            Temporary = temporary,
            SpokenName = name ?? "",
            PlaceWord = WorldGenerator.instance != null
                ? PortalPairNaming.BiomeWord(WorldGenerator.instance.GetBiome(transform.position).ToString())
                : "",
            Ready = Ready,
            Busy = BuilderBusy(),
            BuildRight = CampaignRightsAccess.Read(body).HasFlag(CampaignRights.Build),
            RecipeKnown = prefab != null && CompanionKnowledge.PieceKnown(prefab, Player.m_localPlayer),
            HammerReady = FieldShelterNative.HammerReady(body, "portal_wood"),
            HomeKnown = atBase,
            HomeMeters = atHome,
            Held = Held(LiveBill(prefab).Select(p => p.Key)),
            WorldTags = WorldTags(portals),
            WorkbenchInRange = true,
        };

        // Hub sites circle a point derived from home and the standing portals. Other sites circle
        // the companion itself.
        PortalSiteKind kind = PortalBuildRules.SiteKind(mode, PortalBuildRules.AtBase(atBase, atHome));

        var standing = portals.Select(z => z.GetPosition()).ToList();
        PortalPoint anchor;
        float openMeters;
        List<PortalSiteCandidate> candidates;
        // Twelve candidates per ring in both cases. The open-space value passed to Pick is 14 for
        // a hub and 5 otherwise.
        if (kind == PortalSiteKind.Hub)
        {
            anchor = PortalSiteRules.Hub(Pt(home), standing.Select(Pt).ToList());
            candidates = PortalSiteRules.Ring(anchor, PortalSiteRules.HubRings, 12);
            openMeters = 14f;
        }
        else
        {
            anchor = Pt(transform.position);
            candidates = PortalSiteRules.Ring(anchor, PortalSiteRules.HereRings, 12);
            openMeters = 5f;

            // The companion's own state: indoors, on a ship or in the water.
            facts.Interior = Character.InInterior(transform.position);
            facts.OnShip = body.GetStandingOnShip() != null;
            facts.InWater = body.InWater() || body.IsSwimming();
        }

        // A height test on the anchor can mark the site as interior even for a hub order.
        if (PortalFollowRules.InInterior(anchor.Y))
        {
            facts.Interior = true;
        }

        // An empty station name means no workbench is required. Inspect then treats the workbench
        // test as passed.
        string station = prefab != null && prefab.m_craftingStation != null ? prefab.m_craftingStation.m_name : "";
        for (int i = 0; i < candidates.Count; i++)
        {
            // The inspected record replaces the raw one in the list, so Pick and Blocker see the
            // results of every test.
            candidates[i] = Inspect(candidates[i], station, standing);
        }

        // Pick returns a negative index when no candidate qualifies. Blocker then names the
        // reason.
        int pick = PortalSiteRules.Pick(candidates, anchor, openMeters, hub: kind == PortalSiteKind.Hub);
        if (pick >= 0)
        {
            site = candidates[pick];
            siteFound = true;
            facts.SiteFound = true;
            facts.SiteRoofed = site.Roofed;
        }
        else
        {
            // Only these four blockers change the facts. Any other blocker leaves the facts as
            // they were, so the rules see no specific cause.
            PortalBuildRefusal blocker = PortalSiteRules.Blocker(candidates);
            switch (blocker)
            {
                case PortalBuildRefusal.NoBuildZone: facts.NoBuildZone = true; break;
                case PortalBuildRefusal.Ward: facts.WardBlocked = true; break;
                case PortalBuildRefusal.Water: facts.InWater = true; break;
                case PortalBuildRefusal.NoWorkbench: facts.WorkbenchInRange = false; break;
            }
        }

        return facts;
    }

    /// <summary>Grounds, levels, clears and asks about one candidate with the game's own primitives. Every
    /// answer lands in the candidate record so the decision logic owns only facts, never the world.</summary>
    private static PortalSiteCandidate Inspect(PortalSiteCandidate c, string station, List<Vector3> standing)
    {
        // All flags are reset first, so a candidate with no ground under it returns with every
        // test failed.
        c.Clear = c.Dry = c.Level = c.WardOk = c.Buildable = c.WorkbenchInRange = c.Roofed = false;
        c.NearestPortal = float.PositiveInfinity;

        // The ray starts 1.2 m above the candidate and is 6 m long, so ground is found from 1.2 m
        // above down to 4.8 m below the candidate point.
        if (!Physics.Raycast(new Vector3(c.X, c.Y + 1.2f, c.Z), Vector3.down, out RaycastHit hit, 6f, GroundMask,
                QueryTriggerInteraction.Ignore))
        {
            return c;
        }

        Vector3 g = hit.point;
        // The candidate's height is snapped to the ground that was hit. Later tests and placement
        // use that height.
        c.Y = g.y;
        // The surface may slope at most 15 degrees. Then four probes 1 m out, at yaw, +90, +180
        // and +270, must each find ground within 0.5 m of g.y. With g.y = 10, a probe hit at 10.4
        // passes and one at 10.6 stops the loop.
        bool level = Vector3.Angle(hit.normal, Vector3.up) <= 15f;
        for (int i = 0; i < 4 && level; i++)
        {
            Vector3 off = Quaternion.Euler(0f, c.Yaw + i * 90f, 0f) * Vector3.forward * 1f + Vector3.up * 1.2f;
            level = Physics.Raycast(g + off, Vector3.down, out RaycastHit probe, 3f, GroundMask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(probe.point.y - g.y) <= 0.5f;
        }

        c.Level = level;
        // Dry only when the liquid surface is at least 5 cm below the ground point.
        c.Dry = Floating.GetLiquidLevel(g, 0f, LiquidType.All) <= g.y - 0.05f;
        var rot = Quaternion.Euler(0f, c.Yaw, 0f);
        // The box is centred 1.7 m up with half-extents 1.15 × 1.5 × 0.45, turned by yaw. It
        // covers 0.2 m to 3.2 m above the ground, so a low edge of the ground itself does not fail
        // it.
        c.Clear = !Physics.CheckBox(g + Vector3.up * 1.7f, new Vector3(1.15f, 1.5f, 0.45f),
            rot, SolidMask, QueryTriggerInteraction.Ignore);
        c.WardOk = PrivateArea.CheckAccess(g, 0f, false, false);
        c.Buildable = !Location.IsInsideNoBuildLocation(g);
        c.WorkbenchInRange = station.Length == 0 || CraftingStation.HaveBuildStationInRange(station, g) != null;

        // Sampled 1 m above the ground. It counts as a roof only with the under-roof flag and a
        // cover fraction of at least 0.7.
        Cover.GetCoverForPoint(g + Vector3.up, out float cover, out bool underRoof, 0.5f);
        c.Roofed = underRoof && cover >= 0.7f;

        // Horizontal distance to the closest standing portal. It stays infinite when there are
        // none.
        foreach (Vector3 p in standing)
        {
            c.NearestPortal = Mathf.Min(c.NearestPortal, Flat(p, g));
        }

        return c;
    }

    private ItemDrop.ItemData Hammer()
    {
        // Returns the first item in inventory order that is not a quest item, lists portal_wood
        // among its build pieces, and, if it wears, has durability for at least one use (drain
        // times rate, floored at 0.01). Otherwise returns null.
        List<ItemDrop.ItemData> all = body.GetInventory().GetAllItems();
        for (int i = 0; i < all.Count; i++)
        {
            ItemDrop.ItemData item = all[i];
            if (item?.m_shared == null || item.m_shared.m_questItem)
            {
                continue;
            }

            if (item.m_shared.m_buildPieces?.m_pieces == null)
            {
                continue;
            }

            bool buildsPortal = item.m_shared.m_buildPieces.m_pieces
                .Any(p => p && p.name == "portal_wood");
            if (!buildsPortal)
            {
                continue;
            }

            if (item.m_shared.m_useDurability && item.m_durability < Math.Max(0.01f, item.m_shared.m_useDurabilityDrain * Game.m_durabilityRate))
            {
                continue;
            }

            return item;
        }

        return null;
    }

    private bool EquipHammer(out ItemDrop.ItemData hammer)
    {
        // Equips the hammer only if it is not already held, and then requires it to be held
        // afterward. A failed equip or a swap elsewhere returns false.
        hammer = Hammer();
        return hammer != null
            && (body.HoldsOwnRightHandItem(hammer) || body.EquipItem(hammer, triggerEquipEffects: false))
            && body.HoldsOwnRightHandItem(hammer);
    }

    /// <summary>The item's shared name, the one the inventory counts and removes by.</summary>
    private static string SharedName(string prefab)
    {
        // Empty when ObjectDB is missing or the prefab has no ItemDrop. Place then reports the
        // material as missing.
        ItemDrop item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
        return item != null ? item.m_itemData.m_shared.m_name : "";
    }

    /// <summary>
    /// Does nothing for hammers without durability. The result is clamped at zero.
    /// </summary>
    private void ChargeHammer(ItemDrop.ItemData hammer)
    {
        if (!hammer.m_shared.m_useDurability)
        {
            return;
        }

        // The per-build drain, reduced by the hammer's own durability-preservation skill.
        float drain = hammer.m_shared.m_useDurabilityDrain;
        if (hammer.m_shared.m_placementDurabilitySkill != Skills.SkillType.None)
        {
            // Example: drain 1, max reduction 0.5, skill factor 0.4 gives 1 × (1 − 0.2) = 0.8,
            // which is then multiplied by the game's durability rate.
            drain *= 1f - hammer.m_shared.m_placementDurabilityMax * body.GetSkillFactor(hammer.m_shared.m_placementDurabilitySkill);
        }

        hammer.m_durability = Math.Max(
            0f,
            hammer.m_durability - Math.Max(0f, drain) * Game.m_durabilityRate);
    }

    private DialogueExecutionResult Failed(string tag, string why, string detail)
    {
        // The detail goes only to diagnostics. The commander hears a localized reason looked up as
        // "portal.build.why." plus the short code.
        CompanionDiagnostics.Record(body, "portal-build", "'" + tag + "' refused: " + detail);
        return DialogueExecutionResult.Rejected(Say("portal.build.place.failed", Say("portal.build.why." + why)));
    }

    /// <summary>Checks the site, workbench, materials, hammer and stamina again, creates the piece the way
    /// a player build does, then debits the materials through the inventory and reads the debit back.</summary>
    private DialogueExecutionResult Place(PortalBuildDecision d, PortalSiteCandidate s)
    {
        // Nothing has been debited or spent until after the piece exists and its placement
        // callbacks have run. Every earlier return leaves the inventory, stamina and hammer
        // untouched.
        Piece prefab = Prefab();
        if (prefab == null || ZNetScene.instance == null)
        {
            return Failed(d.Tag, "game", "the portal piece is not loaded");
        }

        if (!Ready)
        {
            return Failed(d.Tag, "game", "not ready");
        }

        var at = new Vector3(s.X, s.Y, s.Z);
        var rot = Quaternion.Euler(0f, s.Yaw, 0f);

        // The site, read again this instant: the commander may have built over it since.
        PortalSiteCandidate check = Inspect(s, prefab.m_craftingStation != null ? prefab.m_craftingStation.m_name : "",
            Portals().Select(z => z.GetPosition()).ToList());
        // Level and roof are not required again here. Only clearance, ward, no-build, workbench
        // and water decide.
        if (!check.Clear || !check.WardOk || !check.Buildable || !check.WorkbenchInRange || !check.Dry)
        {
            return Failed(d.Tag, "site", "the site changed");
        }

        // A workbench must be in range of the companion as well as of the site.
        if (prefab.m_craftingStation != null
            && CraftingStation.HaveBuildStationInRange(prefab.m_craftingStation.m_name, transform.position) == null)
        {
            return Failed(d.Tag, "bench", "no workbench in reach of the companion");
        }

        // Materials and the tool: re-checked before anything is debited.
        List<KeyValuePair<string, int>> bill = LiveBill(prefab);
        // Checked by shared name, as RemoveItem expects. A cheated stack of any required item
        // refuses as well as a short count.
        Inventory inventory = body.GetInventory();
        foreach (KeyValuePair<string, int> need in bill)
        {
            string item = SharedName(need.Key);
            if (item.Length == 0 || inventory.ItemCheated(item, -1, true) || inventory.CountItems(item, -1, true) < need.Value)
            {
                return Failed(d.Tag, "materials", "not enough " + need.Key);
            }
        }

        if (!EquipHammer(out ItemDrop.ItemData hammer) || hammer == null)
        {
            return Failed(d.Tag, "hammer", "no hammer in hand");
        }

        // Only a quote is made here. The stamina is spent after placement, together with the
        // debit.
        if (!NativeStaminaPricing.TryBuildRaw(body, hammer, out RawStaminaCost buildCost)
            || !body.TryStaminaQuote(buildCost, out StaminaQuote buildQuote)
            || !body.HaveQuotedStamina(buildQuote, 5f))
        {
            return Failed(d.Tag, "tired", "no stamina quote");
        }

        // The world object: an instance of the game's own prefab, then its creator, placement
        // callbacks, effect and text.
        GameObject go = Instantiate(prefab.gameObject, at, rot);
        // If any of these components is missing or the new ZDO is not owned here, the object is
        // destroyed before anything is debited. Objects with a valid network view go through
        // ZNetScene so their ZDO goes with them.
        var placed = go.GetComponent<Piece>();
        var netView = go.GetComponent<ZNetView>();
        var portal = go.GetComponent<TeleportWorld>();
        if (placed == null || netView == null || !netView.IsValid() || !netView.IsOwner() || portal == null)
        {
            if (netView != null && netView.IsValid())
            {
                ZNetScene.instance.Destroy(go);
            }
            else
            {
                Destroy(go);
            }

            return Failed(d.Tag, "game", "the created portal has no valid owned ZDO");
        }

        // The commander's id is recorded as the piece's creator, with the local platform user id.
        placed.SetCreator(body.Commander, PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        go.GetComponent<WearNTear>()?.OnPlaced();
        // Every component that implements IPlaced is told the piece was placed, as a player
        // placement would do.
        foreach (IPlaced placedEvent in go.GetComponents<MonoBehaviour>().OfType<IPlaced>())
        {
            placedEvent.OnPlaced();
        }

        // Only now, after everything that can refuse has refused: the debit, read back.
        foreach (KeyValuePair<string, int> need in bill)
        {
            // Before and after counts are compared for each material. A mismatch is only logged,
            // and the portal stays in the world.
            string item = SharedName(need.Key);
            int before = inventory.CountItems(item, -1, true);
            inventory.RemoveItem(item, need.Value, -1, true);
            if (inventory.CountItems(item, -1, true) != before - need.Value)
            {
                CompanionDiagnostics.Record(body, "portal-build", "resource debit postcondition failed for " + need.Key);
            }
        }

        // Spend and effects come last: stamina, hammer wear, swing animation, place effect, noise,
        // then the portal's text set to the pair tag.
        body.TrySpendStaminaQuote(buildQuote);
        ChargeHammer(hammer);
        body.GetComponent<ZSyncAnimation>()?.SetTrigger(hammer.m_shared.m_attack.m_attackAnimation);
        prefab.m_placeEffect.Create(at, rot, go.transform, 1f, -1, body.GetZDOID());
        body.AddNoise(50f);
        portal.SetText(d.Tag);
        body.SaveState();

        // The registry keys this end by the new ZDO uid. saved is false if recording or writing
        // fails, and then the telegram gains a persistence warning.
        string id = netView.GetZDO().m_uid.ToString();
        bool saved = PortalBuildRules.Record(registry, d, id, Pt(at), WorldNow()) && SaveRegistry();
        CompanionDiagnostics.Record(body, "portal-build", "placed " + d.End + " end of '" + d.Tag
            + "' id=" + id + " at " + at.x.ToString("0") + "/" + at.y.ToString("0") + "/" + at.z.ToString("0")
            + (s.Roofed ? " under a roof" : " in the open") + "; registry " + (saved ? "saved" : "NOT saved"));

        string telegram = PortalBuildTexts.Built(d, English, Lookup);
        if (!saved)
        {
            telegram += " " + Say("portal.build.persist.failed", d.Tag);
        }

        return DialogueExecutionResult.Accepted(telegram);
    }

    // ------------------------------------------------------------------ dismantle (the verified ownership rule)

    private DialogueExecutionResult OrderDismantle(bool temporary, string name)
    {
        // Reads the world first so the rules can compare spoken names with tags that already
        // exist.
        List<ZDO> portals = Portals();
        List<string> tags = WorldTags(portals);
        // True when any portal within 8 m horizontally is not in the registry. That fact goes to
        // ChooseDismantle with the tags.
        bool unrecordedNear = portals.Any(z => registry.IndexOfId(z.m_uid.ToString(), out _) < 0
            && Flat(z.GetPosition(), transform.position) <= 8f);

        bool hasBuild = CampaignRightsAccess.Read(body).HasFlag(CampaignRights.Build);

        // Picks the pair and end to take down, or a refusal. The companion's own position is
        // passed as a point.
        PortalBuildRefusal refusal = PortalBuildRules.ChooseDismantle(
            registry, Pt(transform.position), name, temporary, hasBuild,
            tags, unrecordedNear, out int pairIndex, out PortalEnd end);

        CompanionDiagnostics.Record(body, "portal-build", "dismantle" + (temporary ? " temporary" : "")
            + (name.Length > 0 ? " tag=" + name : "") + ": " + refusal + (pairIndex >= 0 ? " pair=" + registry[pairIndex].Tag + " end=" + end : ""));

        if (refusal != PortalBuildRefusal.None)
        {
            return DialogueExecutionResult.Rejected(PortalBuildTexts.Refusal(refusal, name, English, Lookup, true));
        }

        // Readiness is checked only after the rule choice, so a rule refusal is reported even when
        // the companion is not ready.
        if (!Ready)
        {
            return DialogueExecutionResult.Rejected(Say("portal.build.refuse.notready"));
        }

        PortalPair pair = registry[pairIndex];
        Vector3 destination = Vec(pair.PointOf(end));
        // In reach, it dismantles now. Otherwise the uid and tag are carried through the walk, and
        // Dismantle looks the pair up again on arrival.
        if (Vector3.Distance(transform.position, destination) <= PlaceReachMeters)
        {
            return Dismantle(pair.IdOf(end), pair.Tag);
        }

        if (!StartWalk(destination, dismantle: true, id: pair.IdOf(end), tag: pair.Tag))
        {
            return DialogueExecutionResult.Rejected(Say("portal.build.refuse.notready"));
        }

        return DialogueExecutionResult.Accepted(Say("portal.build.dismantle.walk", pair.Tag));
    }

    /// <summary>The loaded portal with exactly this ZDO uid, near where the registry says it stands -
    /// never matched by tag or position alone, so nobody else's portal is taken down.</summary>
    private static TeleportWorld FindPortal(string id, Vector3 near)
    {
        // Scans every loaded portal. It matches only one within 3 m (3D) of the recorded point
        // whose ZDO uid equals the id.
        foreach (TeleportWorld portal in FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
        {
            if (portal == null || Vector3.Distance(portal.transform.position, near) > 3f)
            {
                continue;
            }

            ZNetView netView = portal.GetComponent<ZNetView>();
            if (netView != null && netView.IsValid() && netView.GetZDO().m_uid.ToString() == id)
            {
                return portal;
            }
        }

        return null;
    }

    /// <summary>Native removal: the piece's own IRemoved handler, then WearNTear.Remove, with the effect,
    /// animation, noise, stamina and hammer wear of a hammer removal. No-build areas, wards, a missing
    /// workbench and pieces that cannot be removed are refused. The dropped materials are then picked up.</summary>
    private DialogueExecutionResult Dismantle(string id, string tag)
    {
        // The index is looked up again by uid, because the registry may have changed during the
        // walk.
        int index = registry.IndexOfId(id, out PortalEnd end);
        if (index < 0)
        {
            return DialogueExecutionResult.Rejected(PortalBuildTexts.Refusal(
                PortalBuildRefusal.UnknownDestination, tag, English, Lookup, true));
        }

        PortalPair pair = registry[index];
        Vector3 standingAt = Vec(pair.PointOf(end));
        TeleportWorld portal = FindPortal(id, standingAt);

        if (portal == null)
        {
            // Not loaded: gone already clears the record; still there but out of reach is said plainly.
            List<ZDO> present = Portals();
            // The uid is absent from the whole portal list, so the end's record is cleared and
            // saved and the order counts as done.
            if (!present.Any(z => z.m_uid.ToString() == id))
            {
                registry.ClearEnd(index, end);
                SaveRegistry();
                return DialogueExecutionResult.Accepted(Say("portal.build.dismantle.gone", tag));
            }

            return DialogueExecutionResult.Rejected(PortalBuildTexts.Refusal(
                PortalBuildRefusal.NotInReach, tag, English, Lookup, true));
        }

        Piece piece = portal.GetComponent<Piece>();
        string station = piece != null && piece.m_craftingStation != null ? piece.m_craftingStation.m_name : "";
        // Workbench range is measured from the companion, while no-build and ward access are
        // measured at the portal.
        PortalBuildRefusal gate = PortalBuildRules.DismantleGate(
            Location.IsInsideNoBuildLocation(portal.transform.position),
            !PrivateArea.CheckAccess(portal.transform.position, 0f, false, false),
            station.Length == 0 || CraftingStation.HaveBuildStationInRange(station, transform.position) != null,
            piece != null && piece.m_canBeRemoved && piece.CanBeRemoved());
        if (gate != PortalBuildRefusal.None)
        {
            return DialogueExecutionResult.Rejected(PortalBuildTexts.Refusal(gate, tag, English, Lookup, true));
        }

        if (!EquipHammer(out ItemDrop.ItemData hammer) || hammer == null)
        {
            return DialogueExecutionResult.Rejected(Say("portal.build.refuse.nohammer"));
        }

        if (!NativeStaminaPricing.TryBuildRaw(body, hammer, out RawStaminaCost removeCost)
            || !body.TryStaminaQuote(removeCost, out StaminaQuote removeQuote)
            || !body.HaveQuotedStamina(removeQuote, 5f))
        {
            return Failed(tag, "tired", "no stamina quote for the removal");
        }

        Vector3 at = portal.transform.position;
        Quaternion rot = portal.transform.rotation;
        WearNTear wear = portal.GetComponent<WearNTear>();
        if (wear == null)
        {
            return Failed(tag, "game", "the portal has no WearNTear");
        }

        // The piece's place effect also serves as the removal effect.
        EffectList removeEffect = piece.m_placeEffect;
        // The bill is read from the piece before removal, because WearNTear.Remove takes the piece
        // away.
        List<KeyValuePair<string, int>> bill = LiveBill(piece);
        // The IRemoved handler runs first, then the removal, then effect, animation, noise,
        // stamina and hammer wear.
        portal.GetComponent<IRemoved>()?.OnRemoved();
        wear.Remove(false);
        removeEffect.Create(at, rot, null, 1f, -1, body.GetZDOID());
        body.GetComponent<ZSyncAnimation>()?.SetTrigger(hammer.m_shared.m_attack.m_attackAnimation);
        body.AddNoise(50f);
        body.TrySpendStaminaQuote(removeQuote);
        ChargeHammer(hammer);

        // Worked out before ClearEnd, which changes the record. Only the field end of a temporary
        // pair that still has a home end gets the "kept" message.
        bool wasTemporary = pair.Temporary && end == PortalEnd.Field && pair.HasHome;
        registry.ClearEnd(index, end);
        bool saved = SaveRegistry();
        CompanionDiagnostics.Record(body, "portal-build", "took down " + end + " end of '" + tag + "' id=" + id
            + "; registry " + (saved ? "saved" : "NOT saved"));

        // Each bill entry becomes a pickup target, and the Pickup stage starts timing now.
        pickupLeft.Clear();
        foreach (KeyValuePair<string, int> need in bill)
        {
            pickupLeft[need.Key] = need.Value;
        }

        pickupAt = at;
        stage = Stage.Pickup;
        stageSince = Time.time;
        return DialogueExecutionResult.Accepted(Say(wasTemporary ? "portal.build.dismantle.kept" : "portal.build.dismantle.done", tag));
    }

    // ------------------------------------------------------------------ walking to the work

    private bool StartWalk(Vector3 target, bool dismantle, string id, string tag)
    {
        // Queued orders are cleared even if the Retreat command is then refused, and in that case
        // no stage changes.
        CompanionOrderQueue.Clear(body);
        if (!body.Command(CompanionMode.Retreat))
        {
            return false;
        }

        // The command stamp is read back and becomes the walk's completion token, and the anchor points
        // at the target so the walk ends standing at it.
        ZDO zdo = view.GetZDO();
        walkToken = zdo.GetLong("lc_last_command");
        zdo.Set("lc_anchor", target);
        body.SaveState();

        walkTarget = target;
        walkDismantle = dismantle;
        walkId = id;
        walkTag = tag;
        stage = Stage.Walk;
        stageSince = Time.time;
        // Status shows the walk's purpose while it lasts.
        body.Status = Say(dismantle ? "portal.build.dismantle.walk" : "portal.build.walk", tag);
        return true;
    }

    private void EndWalk()
    {
        // Only a running walk is ended. The stage becomes Idle before the token check, so a walk
        // that another order took over just stops.
        if (stage != Stage.Walk)
        {
            return;
        }

        stage = Stage.Idle;
        // Follow or Stay is issued only while the walk's own command is still the latest, so a
        // newer order from elsewhere is not overridden.
        if (!Owned || view.GetZDO().GetLong("lc_last_command") != walkToken)
        {
            return;
        }

        // With the commander nearby the companion follows again; otherwise it stays where it worked.
        Player commander = Player.m_localPlayer;
        // Nearby means the local player is this companion's commander and within 30 m.
        bool memberNearby = commander != null
            && commander.GetPlayerID() == body.Commander
            && Vector3.Distance(commander.transform.position, transform.position) <= 30f;
        body.Command(memberNearby ? CompanionMode.Follow : CompanionMode.Stay);
    }

    private void EndJob()
    {
        // An active walk is ended properly. A pickup in progress is abandoned after saving state.
        if (stage == Stage.Walk)
        {
            EndWalk();
        }

        if (stage == Stage.Pickup)
        {
            body.SaveState();
        }

        stage = Stage.Idle;
        // Only the local campaign id is dropped. Nothing in this method touches the campaign
        // itself.
        campaignId = "";
    }

    // ------------------------------------------------------------------ gather, then continue

    private DialogueExecutionResult StartGather(PortalBuildDecision d, PortalBuildMode mode, bool temporary, string name)
    {
        var campaign = GetComponent<CompanionCampaign>();
        // The missing-items text comes from the decision and is used in both replies.
        string missing = PortalBuildTexts.MissingList(d, ItemName, English, Lookup);
        if (campaign == null)
        {
            return DialogueExecutionResult.Rejected(Say("portal.build.gather.none", missing));
        }

        gatherBill.Clear();
        // The full live bill is sent, not just the shortfall.
        foreach (KeyValuePair<string, int> need in LiveBill(Prefab()))
        {
            gatherBill[need.Key] = need.Value;
        }

        if (d.NeedHammer)
        {
            gatherBill["Hammer"] = 1;
        }

        // orderSpot is taken from the current position, and BuildAfterGathering measures the
        // return from it.
        orderMode = mode;
        orderTemporary = temporary;
        orderName = name;
        orderSpot = transform.position;
        // The campaign itself is ordered on the next Update tick by GatherStartStep.
        stage = Stage.GatherStart;
        stageSince = Time.time;
        return DialogueExecutionResult.Accepted(Say("portal.build.gather", missing));
    }

    /// <summary>After gathering, the companion must be back near where the portal was asked for (unless it
    /// is the home end), and the order is decided again against the current facts.</summary>
    private string BuildAfterGathering()
    {
        // A HomeYes order can finish anywhere. Any other order 20 m from orderSpot, for example,
        // exceeds 15 and gets only the return message.
        if (orderMode != PortalBuildMode.HomeYes && Flat(transform.position, orderSpot) > ReturnSpotMeters)
        {
            return Say("portal.build.gather.return");
        }

        // arrived is false, so a site out of reach starts a new walk instead of a rejection.
        return Say("portal.build.gather.done") + " "
            + OrderBuild(orderMode, orderTemporary, orderName, arrived: false).Message;
    }

    private string ResolverNote(CompanionCampaign campaign)
    {
        try
        {
            GoalResolver resolver = GoalResolverRuntime.Resolver;
            if (resolver == null)
            {
                return "";
            }

            GoalWorld world = GoalResolverRuntime.World(body, campaign.GoalFacts);
            world.Rights |= CampaignRights.Build; // this is the owner acting on their own companion
            // Asks for a "portal" structure built from gatherBill at a workbench.
            var result = resolver.Resolve(
                GoalRequest.ForStructure("portal", gatherBill,
                    "piece_workbench", 1, 0), world);
            return GoalTexts.Summary(result, ItemName, English);
        }
        catch (Exception)
        {
            return "";
        }
    }

    private void GatherStartStep()
    {
        var campaign = GetComponent<CompanionCampaign>();
        // Set to Idle first, so every early return leaves the builder idle.
        stage = Stage.Idle;
        if (campaign == null)
        {
            return;
        }

        string note = ResolverNote(campaign);
        // Ordered on behalf of the local player. The returned id is empty when nothing is missing.
        DialogueExecutionResult started = campaign.OrderMaterials(
            Player.m_localPlayer,
            English ? "portal materials" : "материалы портала",
            gatherBill,
            out string id);
        // The resolver note, if any, comes before the campaign's own reply.
        body.TellCommander((note.Length > 0 ? note + " " : "") + started.Message);
        if (!started.Success)
        {
            return;
        }

        if (id.Length == 0)
        {
            // Nothing missing after all.
            body.TellCommander(BuildAfterGathering());
            return;
        }

        // Only a started campaign with an id moves the builder to Gathering.
        campaignId = id;
        stage = Stage.Gathering;
        stageSince = Time.time;
    }

    private void GatheringStep()
    {
        var campaign = GetComponent<CompanionCampaign>();
        CampaignState state = campaign?.GoalState;
        if (campaign == null || state == null)
        {
            stage = Stage.Idle;
            return;
        }

        // The follow-up depends on the remembered id, the current plan's id, and whether the goal
        // is open or done. None means wait another tick.
        GoalFollowUpAction follow = GoalFollowUpRules.Gathering(
            campaignId, state.Plan?.Id ?? "", state.Open, state.Status == CampaignStatus.Done);
        if (follow == GoalFollowUpAction.None)
        {
            return;
        }

        // Any other action ends gathering. Only a reorder or a failure sends a message, and other
        // actions end silently.
        stage = Stage.Idle;
        campaignId = "";
        if (follow == GoalFollowUpAction.ReorderStructure)
        {
            body.TellCommander(BuildAfterGathering());
        }
        else if (follow == GoalFollowUpAction.ReportFailed)
        {
            body.TellCommander(Say("portal.build.gather.failed"));
        }
    }

    // ------------------------------------------------------------------ the state machine (1 Hz)

    private void Update()
    {
        // Step times use Time.time, so the machine runs once per StepSeconds no matter the frame
        // rate.
        if (Time.time < stepAt)
        {
            return;
        }

        stepAt = Time.time + StepSeconds;
        if (!Owned)
        {
            // Losing ownership drops the job without EndWalk, so no Follow or Stay command is
            // issued.
            stage = Stage.Idle;
            return;
        }

        try
        {
            EnsureLoaded();
            switch (stage)
            {
                case Stage.GatherStart: GatherStartStep(); break;
                case Stage.Gathering: GatheringStep(); break;
                case Stage.Walk: WalkStep(); break;
                case Stage.Pickup: PickupStep(); break;
                default: AskStep(); break;
            }
        }
        catch (Exception exception)
        {
            // Fail closed: an aborted step leaves the builder idle.
            stage = Stage.Idle;
            CompanionDiagnostics.Record(body, "portal-build", "unexpected " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Checked every step: if the token changed or the mode left Retreat, the walk stops with no
    /// message.
    /// </summary>
    private void WalkStep()
    {
        if (view.GetZDO().GetLong("lc_last_command") != walkToken || body.Mode != CompanionMode.Retreat)
        {
            stage = Stage.Idle; // pre-empted by another order: the companion no longer owns the walk
            return;
        }

        // Arrival needs both 2.6 m horizontally and 3 m vertically. A target on a ledge directly
        // above does not count.
        if (Flat(transform.position, walkTarget) <= WalkArriveMeters
            && Mathf.Abs(transform.position.y - walkTarget.y) <= 3f)
        {
            string message;
            if (walkDismantle)
            {
                // EndWalk runs first because Dismantle may set the stage to Pickup, and EndWalk
                // acts only while the stage is still Walk.
                EndWalk();
                message = Dismantle(walkId, walkTag).Message;
            }
            else
            {
                // The arrived step re-runs every precondition and only places from Build; anything else
                // is already its own telegram.
                DialogueExecutionResult placed = OrderBuild(orderMode, orderTemporary, orderName, arrived: true);
                EndWalk();
                message = placed.Message;
            }

            // Empty messages are not sent to the commander.
            if (message.Length > 0)
            {
                body.TellCommander(message);
            }

            return;
        }

        // Only while still walking. The timeout counts from StartWalk's stageSince.
        if (Time.time - stageSince > WalkTimeoutSeconds)
        {
            EndWalk();
            body.TellCommander(Say("portal.build.walk.failed", walkTag));
        }
    }

    private void PickupStep()
    {
        // Done after PickupSeconds or when no material is still expected. While the inventory is
        // locked the companion just waits, and the timeout keeps running.
        bool done = Time.time - stageSince > PickupSeconds || pickupLeft.Values.All(v => v <= 0);
        if (!done && !body.InventoryMutationLocked)
        {
            // Triggers are included in the search, and a collider's ItemDrop is looked up in its
            // parents.
            Collider[] hits = Physics.OverlapSphere(pickupAt, PickupMeters, ItemMask, QueryTriggerInteraction.Collide);
            foreach (Collider hit in hits)
            {
                ItemDrop drop = hit != null ? hit.GetComponentInParent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null)
                {
                    continue;
                }

                // When the inventory helper gives no id, the object name without "(Clone)" is
                // used.
                string id = EconomyInventory.Prefab(drop.m_itemData);
                if (id.Length == 0)
                {
                    id = drop.gameObject.name.Replace("(Clone)", "").Trim();
                }

                if (pickupLeft.TryGetValue(id, out int left) && left > 0)
                {
                    // Whole stacks are picked up. Needing 20 with a stack of 15 leaves 5; a later
                    // stack of 10 leaves −5, which counts as done.
                    int whole = drop.m_itemData.m_stack;
                    if (body.Pickup(drop.gameObject, playEffects: false, failIfFull: true))
                    {
                        pickupLeft[id] = left - whole;
                    }
                }
            }
        }

        // Ends the stage, saves state and logs anything still expected on the ground.
        if (done || pickupLeft.Values.All(v => v <= 0))
        {
            stage = Stage.Idle;
            body.SaveState();
            var leftover = pickupLeft.Where(p => p.Value > 0).Select(p => p.Key + " " + p.Value).ToList();
            CompanionDiagnostics.Record(body, "portal-build", "pickup after take-down "
                + (leftover.Count == 0 ? "complete" : "left on the ground: " + string.Join(", ", leftover)));
        }
    }

    private void AskStep()
    {
        if (Time.time < askAt)
        {
            return;
        }

        // Throttled to AskCheckSeconds. Nothing is asked with an empty registry or a companion
        // that is not ready.
        askAt = Time.time + AskCheckSeconds;
        if (registry.Count == 0 || !Ready)
        {
            return;
        }

        // pruneAt starts at zero, so the first check that gets this far prunes straight away.
        if (Time.time >= pruneAt)
        {
            pruneAt = Time.time + PruneSeconds;
            Prune();
            if (registry.Count == 0)
            {
                return;
            }
        }

        // Needs a finite home point and a distance the rules count as at base.
        bool atBase = HomePoint(out Vector3 home) && PortalBuildRules.AtBase(true, Flat(transform.position, home));
        Player local = Player.m_localPlayer;
        // The commander must be the local player, alive and within 30 m.
        bool memberNearby = local != null
            && local.GetPlayerID() == body.Commander
            && !local.IsDead()
            && Vector3.Distance(local.transform.position, transform.position) <= 30f;
        // No open goal of its own either.
        var campaignForAsk = GetComponent<CompanionCampaign>();
        // Only while following or staying, with no other build and no open goal of its own.
        bool notBusy = (body.Mode == CompanionMode.Follow || body.Mode == CompanionMode.Stay)
            && !BuilderBusy() && (campaignForAsk == null || campaignForAsk.GoalState?.Open != true);

        // The rules choose a pair or return a negative index. Marking the pair as asked and saving
        // keeps the same question from being asked again at once.
        int pairIndex = PortalBuildRules.PairToAsk(registry, atBase, memberNearby, notBusy, WorldNow());
        if (pairIndex < 0)
        {
            return;
        }

        body.TellCommander(Say("portal.build.ask", registry[pairIndex].Tag, PortalBuildTexts.BillList(ItemName)));
        PortalBuildRules.MarkAsked(registry, pairIndex, WorldNow());
        SaveRegistry();
        CompanionDiagnostics.Record(body, "portal-build", "asked about the home end of '" + registry[pairIndex].Tag + "'");
    }
}
