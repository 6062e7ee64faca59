/*
 * Connects the pure goal resolver to live companion and world state, and turns any failure into an
 * empty string or null. The Resolver property rebuilds the atlas and resolver whenever the runtime
 * knowledge base object changes. The note methods build a GoalWorld from carry capacity, spendable
 * chest stock and sell permission, then hand it to the resolver or to bridge text helpers.
 * PieceAsCampaign and FromScratch route spoken structure orders. FromScratch attaches a
 * GoalStructureFollowUp that polls every two seconds, goes from design to material gathering, and
 * then orders the structure again. The resolver, atlas and chest cache are static and shared by
 * every companion.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Single live seam between pure resolver and Unity. Fail closed to empty.
    /// Source from GameKnowledgeProvider.Current.Base on capability change.
    /// </summary>
    internal static class GoalResolverRuntime
    {
        /// <summary>
        /// The knowledge base the current resolver was built from. It is compared by reference, so
        /// a new Base instance triggers a rebuild even if its contents are equal.
        /// </summary>
        private static LivingCompanion.Core.Knowledge.KnowledgeBase source;
        private static LivingCompanion.Core.GoalResolver resolver;

        /// <summary>
        /// Returns null when there is no provider, the mode is not Runtime, Base is null, or
        /// construction throws. Callers treat null as "no goal support".
        /// </summary>
        internal static LivingCompanion.Core.GoalResolver Resolver
        {
            get
            {
                try
                {
                    var knowledge = Knowledge.GameKnowledgeProvider.Current;
                    var b = knowledge != null && knowledge.Mode == LivingCompanion.Core.Knowledge.KnowledgeMode.Runtime
                        ? knowledge.Base
                        : null;
                    if (b == null) return null;
                    // The resolver is rebuilt only when Base has changed or no resolver exists
                    // yet. Otherwise the cached instance is reused across calls.
                    if (!ReferenceEquals(b, source) || resolver == null)
                    {
                        // The atlas is assigned first and source last. If the GoalResolver
                        // constructor throws, source keeps its old value and the next call retries
                        // the rebuild.
                        atlas = new LivingCompanion.Core.GoalSourceAtlas(b);
                        resolver = new LivingCompanion.Core.GoalResolver(atlas);
                        source = b;
                    }
                    return resolver;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The chest cache below holds one entry for the whole process, tagged with the instance id
        /// of the last companion that filled it. Companions asking in turn therefore re-read every
        /// time.
        /// </summary>
        private const float ChestSeconds = 10f;
        /// <summary>
        /// Negative infinity makes the first call read the containers, whatever chestOwner holds.
        /// </summary>
        private static float chestAt = float.NegativeInfinity;
        private static int chestOwner;
        private static Dictionary<string, int> chestCache =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private static LivingCompanion.Core.GoalSourceAtlas atlas;

        internal static IReadOnlyList<KeyValuePair<string, int>> BossTiers()
        {
            try
            {
                // Reading Resolver first refreshes the atlas for the current Base. When Resolver
                // is null, any older atlas left in the field is not used.
                return Resolver != null && atlas != null ? atlas.BossTiers() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves each request in order and returns the refusal text for the first Blocked plan.
        /// Plans with any other status are passed over, and "" means nothing blocks.
        /// </summary>
        internal static string PrepNote(CompanionHumanoid body,
            IReadOnlyList<LivingCompanion.Core.GoalRequest> requests,
            LivingCompanion.Core.CampaignContext ctx)
        {
            try
            {
                var r = Resolver;
                if (r == null || requests == null || requests.Count == 0) return "";
                var world = World(body, ctx);
                foreach (var q in requests)
                {
                    var p = r.Resolve(q, world);
                    if (p.Status == LivingCompanion.Core.GoalStatus.Blocked)
                        return LivingCompanion.Core.GoalTexts.Refusal(p, Name, CompanionLocalization.CurrentLanguage == "en");
                }
                return "";
            }
            catch (Exception e)
            {
                CompanionDiagnostics.Record(body, "goal-resolver", "bossprep " + e.GetType().Name);
                return "";
            }
        }

        /// <summary>
        /// Passed as a delegate to the core text helpers, which call it to turn item and structure
        /// ids into display names.
        /// </summary>
        private static string Name(string id)
        {
            return CompanionCampaign.Name(id);
        }

        /// <summary>
        /// Reserve-aware inventory across containers this crew may spend.
        /// Re-reads at most every ten seconds and only for the same companion.
        /// </summary>
        private static Dictionary<string, int> Chests(CompanionHumanoid body)
        {
            int owner = body.GetInstanceID();
            // Cache hit: for the same companion, a read at time 5 and another at 12 gives 7 < 10,
            // so the cached map is returned. A read at 16 gives 11, so the containers are read
            // again.
            if (owner == chestOwner && Time.time - chestAt < ChestSeconds) return chestCache;
            var held = new Dictionary<string, int>(StringComparer.Ordinal);
            try
            {
                var economy = body.GetComponent<CompanionEconomy>();
                if (economy != null)
                {
                    bool _;
                    foreach (var c in economy.ChainContainers(out _))
                        foreach (var kv in c.Items)
                        {
                            // Each container's reserve is kept back per item key, and a negative
                            // reserve counts as zero. For example, 25 items with reserve 10 give
                            // 15 spendable. 8 items with reserve 10 give 0 and are skipped.
                            int spendable = Math.Max(0, kv.Value - Math.Max(0, c.Reserve));
                            if (spendable > 0)
                                held[kv.Key] = (held.TryGetValue(kv.Key, out int had) ? had : 0) + spendable;
                        }
                }
            }
            // Unity destroy-as-null or an unloaded camp: an empty view, not a guess.
            catch (Exception) { }
            // Even after an exception, whatever was gathered so far, possibly nothing, is cached
            // for the next ten seconds.
            chestCache = held;
            chestAt = Time.time;
            chestOwner = owner;
            return held;
        }

        internal static LivingCompanion.Core.GoalWorld World(
            CompanionHumanoid body, LivingCompanion.Core.CampaignContext ctx)
        {
            // A throwing MaxCarryWeight leaves capacity at zero instead of failing the whole
            // world.
            float cap = 0f;
            try { cap = body.MaxCarryWeight(); }
            catch (Exception) { }
            var w = LivingCompanion.Core.GoalCampaignBridge.WorldOf(ctx, Chests(body), cap,
                LivingCompanion.Core.CompanionStationPolicy.NoRoof);
            try
            {
                var trade = body.GetComponent<CompanionTrade>();
                // Sellable goods are filled in only while the trade component exists and its sell
                // permission is granted. Otherwise w.Sellable is left as WorldOf built it.
                var right = trade?.SellPermission;
                if (right != null && right.Granted)
                {
                    // Owned = pack and reserve-respecting chest.
                    var owned = new Dictionary<string, int>(StringComparer.Ordinal);
                    foreach (var kv in LivingCompanion.Core.TradeValuables.All)
                    {
                        // Owned counts pack plus reserve-respecting chest stock for each listed
                        // valuable. Only positive totals are offered to the permission.
                        int here = w.InPack(kv.Key) + w.InChest(kv.Key);
                        if (here > 0) owned[kv.Key] = here;
                    }
                    // Each entry the permission returns overwrites that key in w.Sellable. If this
                    // throws part-way, the entries already written stay in the returned world.
                    foreach (var kv in right.Sellable(owned)) w.Sellable[kv.Key] = kv.Value;
                }
            }
            catch (Exception) { }
            return w;
        }

        /// <summary>
        /// Compared case-insensitively, so "EN" and "en" both count as English.
        /// </summary>
        private static bool English
        {
            get
            {
                return string.Equals(
                    CompanionLocalization.CurrentLanguage, "en", StringComparison.OrdinalIgnoreCase);
            }
        }

        internal static string OrderNote(CompanionHumanoid body,
            LivingCompanion.Core.CampaignPlan plan, LivingCompanion.Core.CampaignContext ctx)
        {
            try
            {
                var r = Resolver;
                // The resolver does the work inside the bridge. An unavailable resolver or a null
                // plan gives "", and an exception is recorded and also gives "".
                if (r == null || plan == null) return "";
                return LivingCompanion.Core.GoalCampaignBridge.OrderNote(
                    r, plan, World(body, ctx), Name, English);
            }
            catch (Exception e)
            {
                CompanionDiagnostics.Record(body, "goal-resolver", "order " + e.GetType().Name);
                return "";
            }
        }

        internal static string StatusNote(CompanionHumanoid body,
            LivingCompanion.Core.CampaignState state, LivingCompanion.Core.CampaignContext ctx)
        {
            try
            {
                var r = Resolver;
                // Status text is produced only for an open campaign state. A closed or null state
                // yields "".
                if (r == null || state == null || !state.Open) return "";
                return LivingCompanion.Core.GoalCampaignBridge.StatusNote(
                    r, state, World(body, ctx), Name, English);
            }
            catch (Exception e)
            {
                CompanionDiagnostics.Record(body, "goal-resolver", "status " + e.GetType().Name);
                return "";
            }
        }

        /// <summary>
        /// A finished piece or station level the player named, ordered as a build
        /// campaign through the existing dialogue adapter. Null when the word is a
        /// craftable item or resolves to no unique structure.
        /// </summary>
        internal static LivingCompanion.Core.DialogueExecutionResult? PieceAsCampaign(
            CompanionHumanoid body, LivingCompanion.Core.DialogueIntent intent)
        {
            try
            {
                string text = (intent.Resource ?? "").Trim();
                // Empty text and text longer than 80 characters are rejected before any catalog or
                // resolver lookup.
                if (text.Length == 0 || text.Length > 80) return null;
                var cat = ObjectDbRecipeCatalog.Current();
                // If the crafting catalog gives the text any status other than Unknown, this path
                // steps aside and returns null, leaving the word to item handling.
                if (cat != null && LivingCompanion.Core.CraftNameResolver.Resolve(text,
                        cat.CraftNameEntries()).Status != LivingCompanion.Core.CraftNameStatus.Unknown) return null;
                var adapter = CampaignKnowledgeSource.Adapter;
                if (adapter == null) return null;
                // The literal text is tried before its spoken variants. The first variant that
                // resolves to a unique Structure or StationLevel target wins.
                var variants = new List<string> { text };
                variants.AddRange(LivingCompanion.Core.GoalCampaignBridge.SpokenVariants(text));
                foreach (string v in variants)
                {
                    var target = LivingCompanion.Core.CampaignTargetResolver.Resolve(
                        new LivingCompanion.Core.CampaignOrderPacket
                        { Verb = LivingCompanion.Core.CampaignVerb.Build, Amount = 1, Text = v }, adapter);
                    if (!target.Unique) continue;
                    if (target.Kind != LivingCompanion.Core.CampaignKind.Structure
                        && target.Kind != LivingCompanion.Core.CampaignKind.StationLevel) continue;
                    // The matched variant is repacked as a Build campaign order intent, so the
                    // existing campaign dialogue adapter handles it like a typed order.
                    var asOrder = new LivingCompanion.Core.DialogueIntent(
                        LivingCompanion.Core.DialogueIntentKind.CampaignOrder, 0,
                        LivingCompanion.Core.CampaignOrderPacket.Pack(
                            LivingCompanion.Core.CampaignVerb.Build, false, 0, v),
                        null, 0f, false);
                    return CampaignDialogueAdapter.Handle(body, asOrder);
                }
                return null;
            }
            catch (Exception e)
            {
                CompanionDiagnostics.Record(body, "goal-resolver", "piece " + e.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// A structure order marked as built from scratch: the order starts as usual,
        /// and when materials are missing a follow-up watches the design and gathers them.
        /// Null is the ordinary path untouched.
        /// </summary>
        internal static LivingCompanion.Core.DialogueExecutionResult? FromScratch(
            CompanionHumanoid body, LivingCompanion.Core.DialogueIntent intent)
        {
            try
            {
                if (!IsFromScratch(intent.Resource)) return null;
                // The structure order always starts first. The builder status is read afterwards,
                // so ShouldWatch sees the block and material needs this order produced.
                var started = StructureDialogueAdapter.Order(body, intent);
                var status = body.GetComponent<CompanionBuilding>()?.Driver.Status();
                // When the rule declines, the started result is returned as is. Otherwise an
                // existing follow-up component is reused, and Watch replaces any order it was
                // tracking.
                if (!LivingCompanion.Core.GoalFollowUpRules.ShouldWatch(
                        started.Success,
                        true,
                        status != null ? status.Block : LivingCompanion.Core.BuildStructureBlock.None,
                        status != null ? status.NeedMaterials.Count : 0))
                    return started;
                (body.GetComponent<GoalStructureFollowUp>()
                    ?? body.gameObject.AddComponent<GoalStructureFollowUp>()).Watch(intent);
                // The start message, when non-empty, is followed by the from-scratch text.
                return LivingCompanion.Core.DialogueExecutionResult.Accepted(
                    (started.Message.Length > 0 ? started.Message + " " : "")
                    + CampaignLiveText.Get("cmp.goal.from_scratch"));
            }
            catch (Exception e)
            {
                CompanionDiagnostics.Record(body, "goal-resolver", "scratch " + e.GetType().Name);
                return null;
            }
        }

        internal static bool IsFromScratch(string resource)
        {
            if (string.IsNullOrEmpty(resource)) return false;
            string[] f = resource.Split(':');
            // Expects exactly six colon-separated fields with the last equal to "zero". For
            // example, "a:b:c:d:e:zero" is true, while a five-field string or a last field of
            // "Zero" is false.
            return f.Length == 6 && f[5] == "zero";
        }

        /// <summary>Goal summary for structure materials still missing after stock.</summary>
        internal static string BillNote(CompanionHumanoid body, string kind,
            IReadOnlyList<LivingCompanion.Core.ArchMissing> missing, LivingCompanion.Core.CampaignContext ctx)
        {
            try
            {
                var r = Resolver;
                // A null missing list throws and is caught below, giving "" like the other failure
                // paths.
                if (r == null || missing.Count == 0) return "";
                var want = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var m in missing)
                {
                    // Only positive Lack values count, summed per item. If every entry is zero or
                    // negative, the early return below gives "".
                    if (m.Lack <= 0) continue;
                    int had; want[m.Item] = (want.TryGetValue(m.Item, out had) ? had : 0) + m.Lack;
                }
                if (want.Count == 0) return "";
                var world = World(body, ctx);
                // The Build right is added to this world before resolving, so the plan is resolved
                // as if building is allowed.
                world.Rights |= LivingCompanion.Core.CampaignRights.Build;
                var plan = r.Resolve(LivingCompanion.Core.GoalRequest.ForStructure(kind, want), world);
                return LivingCompanion.Core.GoalTexts.Summary(plan, Name, English);
            }
            catch (Exception) { return ""; }
        }
    }

    /// <summary>
    /// Continues one spoken from-scratch structure task: design first, then
    /// gathering the missing materials, then ordering the structure again.
    /// </summary>
    internal sealed class GoalStructureFollowUp : MonoBehaviour
    {
        /// <summary>
        /// Update acts at most once per two seconds of game time.
        /// </summary>
        private const float StepSeconds = 2f;
        private enum Stage { Idle, Designing, Gathering }
        private CompanionHumanoid body;
        private LivingCompanion.Core.DialogueIntent order;
        private Stage stage;
        private float since;
        private float stepAt;
        /// <summary>
        /// Id of the gathering order this follow-up started. It is empty while designing or when no
        /// order id came back.
        /// </summary>
        private string campaignId = "";

        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
        }

        /// <summary>
        /// Resetting stepAt to zero lets the next Update act without waiting a full step. Since
        /// marks the start of the design stage for the elapsed-time rule.
        /// </summary>
        internal void Watch(LivingCompanion.Core.DialogueIntent intent)
        {
            order = intent;
            stage = Stage.Designing;
            since = Time.time;
            stepAt = 0f;
            campaignId = "";
        }

        private void Update()
        {
            if (stage == Stage.Idle || body == null || Time.time - stepAt < StepSeconds) return;
            stepAt = Time.time;
            try
            {
                if (stage == Stage.Designing) Designing();
                else if (stage == Stage.Gathering) Gathering();
            }
            catch (Exception e)
            {
                // Any exception ends the follow-up for good until Watch is called again.
                stage = Stage.Idle;
                CompanionDiagnostics.Record(body, "goal-structure", e.GetType().Name + " " + e.Message);
            }
        }

        private void Designing()
        {
            var b = GetComponent<CompanionBuilding>();
            if (b == null) { stage = Stage.Idle; return; }
            var status = b.Driver.Status();
            // The design rule sees builder state, block, material count and seconds spent in this
            // stage. None means keep waiting, and any action other than StartGathering ends the
            // follow-up.
            var next = LivingCompanion.Core.GoalFollowUpRules.Design(
                status.State, status.Detail, status.Block, status.NeedMaterials.Count,
                Time.time - since);
            if (next == LivingCompanion.Core.GoalFollowUpAction.None) return;
            if (next != LivingCompanion.Core.GoalFollowUpAction.StartGathering) { stage = Stage.Idle; return; }
            var campaign = GetComponent<CompanionCampaign>();
            if (campaign == null) { stage = Stage.Idle; return; }
            string kind;
            // The unpack result is not checked. Kind is whatever the unpack leaves for the stored
            // order's resource string.
            LivingCompanion.Core.StructurePhraseParser.TryUnpack(
                order.Resource, out kind, out int _, out int _, out string _, out bool _);
            var materials = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var m in status.NeedMaterials)
            {
                if (m.Need <= 0) continue;
                int have; materials[m.Item] = (materials.TryGetValue(m.Item, out have) ? have : 0) + m.Need;
            }
            // BillNote gets the full NeedMaterials list and filters it by Lack. The materials map
            // above is filtered by Need.
            string facts = GoalResolverRuntime.BillNote(
                body, kind, status.NeedMaterials, campaign.GoalFacts);
            var gather = campaign.OrderMaterials(Player.m_localPlayer,
                CampaignLiveText.Format("cmp.goal.materials_label",
                    new object[] { LivingCompanion.Core.GoalTexts.StructureName(kind, CompanionCampaign.Name) }), materials,
                out string orderId);
            body.TellCommander((facts.Length > 0 ? facts + " " : "") + gather.Message);
            campaignId = gather.Success ? orderId : "";
            // Gathering continues only when the order succeeded and returned an id. A failed order
            // sets the stage to Idle after its message is told.
            stage = campaignId.Length > 0 ? Stage.Gathering : Stage.Idle;
            // A successful order with no id is treated as already satisfied, so the structure is
            // ordered again at once.
            if (gather.Success && campaignId.Length == 0)
            {
                var retry = StructureDialogueAdapter.Order(body, order);
                body.TellCommander(retry.Message);
            }
            // Resets the stage clock so later timing counts from this step.
            since = Time.time;
        }

        private void Gathering()
        {
            var campaign = GetComponent<CompanionCampaign>();
            var state = campaign?.GoalState;
            if (campaign == null || state == null) { stage = Stage.Idle; return; }
            // The rule compares the id this follow-up stored with the plan id of the companion's
            // current goal state, along with whether that state is open or done.
            var next = LivingCompanion.Core.GoalFollowUpRules.Gathering(
                campaignId, state.Plan?.Id ?? "", state.Open,
                state.Status == LivingCompanion.Core.CampaignStatus.Done);
            if (next == LivingCompanion.Core.GoalFollowUpAction.None) return;
            // Any action other than None ends the follow-up. A reorder or failure report runs at
            // most once.
            stage = Stage.Idle;
            if (next == LivingCompanion.Core.GoalFollowUpAction.ReorderStructure)
            {
                var built = StructureDialogueAdapter.Order(body, order);
                body.TellCommander(CampaignLiveText.Get("cmp.goal.materials_ready") + " " + built.Message);
            }
            else if (next == LivingCompanion.Core.GoalFollowUpAction.ReportFailed)
            {
                body.TellCommander(CampaignLiveText.Get("cmp.goal.gather_unfinished"));
            }
        }
    }
}
