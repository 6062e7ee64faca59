/*
 * Connects a companion's hunt, boss-summon and boss-fight executors to the game. HuntSettings
 * binds one config switch the first time it is needed. HuntHaulPort adapts the companion's body,
 * AI, inventory and haul/economy components to the port that HuntHaulMachine drives. HuntBossSet
 * builds the three executors around shared world adapters and a clock, then registers itself in
 * HuntBossStatus under the body's instance ID. Other code then asks HuntBossStatus, by body, to
 * pump ticks, read status lines and learn whether a hunt or boss stage owns combat. Dispose
 * cancels the executors, clears permits and removes the registry entry.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

internal static class HuntSettings
{
    /// <summary>
    /// Stays null until Initialize binds it, and no code here resets it to null.
    /// </summary>
    private static ConfigEntry<bool> senseAllPrey;
    internal static void Initialize(ConfigFile config)
    {
        // Only the first call binds the entry, so a later call with another ConfigFile keeps the
        // first binding.
        if (senseAllPrey is not null) return;
        senseAllPrey = config.Bind("Hunt", "SenseAllPrey", true,
            "OWN FUNCTION, ON by default (the game has no such mechanic). A hunt (or kill)" +
            " order, and a plan that needs a creature's drop, makes the companion KNOW where" +
            " every living, wild instance of the hunted creature stands in the world the game" +
            " has loaded around you (any creature the order names: deer, boar, neck," +
            " greydwarf, troll, wolf, lox, ...), not only the ones it perceives (28 m, line" +
            " of sight): it goes straight to the one with the shortest WALKING path and then" +
            " stalks and shoots as usual. Every ordinary rule still applies to such an animal:" +
            " star level, risk class (a creature too dangerous for the companion is never" +
            " walked to), water, the distance leash from the base, and, without the" +
            " autonomous-trip right, the area the game simulates around you (it never walks" +
            " into unloaded ground). When no such creature is loaded the island-wide search" +
            " runs as before. false = the companion only hunts what it perceives and" +
            " searches the island.");
    }
    /// <summary>
    /// Lets SenseAllPrey be read before Initialize by binding through the plugin's own config. Any
    /// exception is swallowed, so the getter never throws and the entry just stays unbound.
    /// </summary>
    private static void EnsureInitialized()
    {
        if (senseAllPrey is not null) return;
        try
        {
            var plugin = Plugin.Instance;
            if (plugin != null) Initialize(plugin.Config);
        }
        catch (Exception)
        {
        }
    }
    internal static bool SenseAllPrey
    {
        get
        {
            EnsureInitialized();
            // If binding failed or no plugin instance exists yet, the answer is true, which
            // matches the configured default.
            return senseAllPrey is null ? true : senseAllPrey.Value;
        }
    }
}

internal sealed class HuntHaulPort : IHuntHaulPort
{
    private readonly CompanionHumanoid body;
    private readonly CompanionAI ai;
    /// <summary>
    /// Maps a creature prefab name to the item names it can drop, compared ordinally. DropItems
    /// fills it and limits its size.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> dropCache =
        new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
    /// <summary>
    /// Set only by Available. Probe, StartDeposit and PollDeposit report Unknown or failure while
    /// it is null, so Available must run before them.
    /// </summary>
    private CompanionHaul haul;
    internal HuntHaulPort(CompanionHumanoid body, CompanionAI ai)
    {
        this.body = body ?? throw new ArgumentNullException("body");
        this.ai = ai ?? throw new ArgumentNullException("ai");
    }
    public double Now => Time.time;
    public CampaignPoint Position
    {
        get
        {
            Vector3 p = body.transform.position;
            return new CampaignPoint(p.x, p.y, p.z);
        }
    }
    /// <summary>
    /// The companion counts as free only when the AI is neither defending nor flagged as being in
    /// an unsafe environment.
    /// </summary>
    public bool Free => !ai.HuntBossDefending && !ai.HuntBossUnsafeEnvironment;
    /// <summary>
    /// Running is allowed only at 45% stamina or more. Max stamina is floored at 1 so the division
    /// cannot blow up. For example, 40 of 100 gives 0.40, which is false.
    /// </summary>
    public bool MayRun => body.Stamina / Mathf.Max(1f, body.GetMaxStamina()) >= 0.45f;
    public bool Available(out string why)
    {
        why = "";
        // Looked up again on every call, so a removed component turns the cached field back to
        // null.
        haul = body.GetComponent<CompanionHaul>();
        if (haul == null) { why = "the haul module is not available"; return false; }
        var economy = body.GetComponent<CompanionEconomy>();
        if (economy == null) { why = "the economy module is not available"; return false; }
        string reason;
        if (!economy.HaulReady(out reason))
        {
            // Falls back to a generic message when the economy gives no reason.
            why = string.IsNullOrEmpty(reason) ? "the economy is not ready for a haul" : reason;
            return false;
        }
        return true;
    }
    public bool TryHome(out CampaignPoint home)
    {
        home = CampaignPoint.Unknown;
        var view = body.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return false;
        Vector3 point;
        bool declared;
        if (!CampaignBaseAccess.TryGet(view.GetZDO(), out point, out declared)) return false;
        home = new CampaignPoint(point.x, point.y, point.z);
        // Returns false unless the stored base point is known, even if the lookup itself
        // succeeded.
        return home.Known;
    }
    public void ReadPack(Dictionary<string, int> into)
    {
        // Adds to the counts already in the caller's dictionary, keyed by drop-prefab name. For
        // example, stacks of 20 and 7 of one item raise its entry by 27. Null entries, entries
        // without a drop prefab, empty stacks, equipped items and quest items are skipped.
        foreach (ItemDrop.ItemData entry in body.GetInventory().GetAllItems())
        {
            if (entry is null || entry.m_shared is null || !entry.m_dropPrefab ||
                entry.m_stack <= 0 || entry.m_equipped || entry.m_shared.m_questItem) continue;
            string prefab = entry.m_dropPrefab.name;
            int held;
            into[prefab] = (into.TryGetValue(prefab, out held) ? held : 0) + entry.m_stack;
        }
    }
    public IReadOnlyCollection<string> DropItems(string creature)
    {
        // A null or empty name returns an empty, uncached collection.
        if (string.IsNullOrEmpty(creature)) return Array.Empty<string>();
        HashSet<string> cached;
        if (dropCache.TryGetValue(creature, out cached)) return cached;
        HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
        GameObject prefab = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab(creature) : null;
        if (prefab != null)
        {
            foreach (HuntDropRow row in HuntBossReads.DropRows(prefab))
            {
                if (!string.IsNullOrEmpty(row.Item)) result.Add(row.Item);
            }
        }
        // Only non-empty results are cached, and only while fewer than 16 creatures are cached. A
        // lookup made while ZNetScene has no instance yields nothing, so it is retried on the next
        // call. Once 16 creatures are cached, any new creature is recomputed on every call.
        if (result.Count > 0 && dropCache.Count < 16) dropCache[creature] = result;
        return result;
    }
    public HuntChestState Probe(string item, int units, CampaignPoint home)
    {
        if (haul == null) return HuntChestState.Unknown;
        string reason;
        // Units are floored at 1, so a request for 0 probes for a single unit.
        GoalContainerState state = haul.ProbeGoalContainer(item, Math.Max(1, units), "",
            new Vector3(home.X, home.Y, home.Z), out _, out reason);
        switch (state)
        {
            case GoalContainerState.Available: return HuntChestState.Available;
            case GoalContainerState.Full: return HuntChestState.Full;
            // Having no container in range and having none at all both count as None for the hunt
            // logic.
            case GoalContainerState.NoneInRange:
            case GoalContainerState.Missing: return HuntChestState.None;
            default: return HuntChestState.Unknown;
        }
    }
    public bool StartDeposit(string item, int units, CampaignPoint home, out string refusal)
    {
        refusal = "";
        if (haul == null) { refusal = "the haul module is not available"; return false; }
        string detail;
        int start;
        int maximum;
        HaulRefusal why;
        if (haul.TryStartGoalTrip(item, units, "", new Vector3(home.X, home.Y, home.Z),
            out why, out detail, out start, out maximum))
        {
            return true;
        }
        // The refusal text is the enum member's name.
        refusal = why.ToString();
        return false;
    }
    /// <summary>
    /// While the trip runs, each poll advances it by one Drive step. Once it stops, the result is
    /// read. The deposit is Done only for Delivered or Partial with at least one unit moved. For
    /// example, Partial with 0 moved is reported as Failed, with the outcome in the detail.
    /// </summary>
    public HuntDepositState PollDeposit(float dt, out int moved, out string detail)
    {
        moved = 0;
        detail = "";
        if (haul == null) { detail = "the haul module is gone"; return HuntDepositState.Failed; }
        if (haul.GoalTripRunning)
        {
            Drive(dt);
            // The trip can finish during this very Drive step. It then falls through, and the
            // result is read in the same poll.
            if (haul.GoalTripRunning) return HuntDepositState.Running;
        }
        CompanionHaul.GoalTripResult result;
        // A finished trip that yields no result is treated as a failure rather than as still
        // running.
        if (!haul.TryTakeGoalResult(out result) || result is null)
        {
            detail = "the deposit trip ended without a result";
            return HuntDepositState.Failed;
        }
        moved = result.Moved;
        bool done = (result.Outcome == HaulOutcome.Delivered ||
            result.Outcome == HaulOutcome.Partial) && result.Moved > 0;
        detail = done ? "" : "the deposit trip ended: " + result.Outcome +
            (string.IsNullOrEmpty(result.Reason) ? "" : " (" + result.Reason + ")");
        return done ? HuntDepositState.Done : HuntDepositState.Failed;
    }
    public void CancelDeposit() => haul?.AbortGoalTrip();
    private void Drive(float dt)
    {
        // Clamps the frame time to between 5 ms and 250 ms. For example, a 1 s hitch is treated as
        // 0.25 s.
        float safe = Mathf.Clamp(dt, 0.005f, 0.25f);
        bool keepWalking = haul.Drive(safe, body.Survival.Needs,
            out Vector3 destination, out float stop, out string status,
            out bool running, out CompanionMode? _);
        // A navigation reset stops the AI before anything else, even when the haul says walking
        // should not continue.
        if (haul.TakeNavigationReset()) ai.HuntBossStop();
        if (!keepWalking) return;
        if (status.Length > 0) body.Status = status;
        // The haul's running flag decides whether the AI moves toward the destination, always at a
        // run, or halts. The stop distance is floored at 0.3 m.
        if (running) ai.HuntBossGo(safe, destination, Mathf.Max(0.3f, stop), true);
        else ai.HuntBossStop();
    }
    public void Walk(float dt, CampaignPoint to, float stop, bool run)
    {
        // An unknown target stops the AI instead of walking toward a meaningless point.
        if (!to.Known) { ai.HuntBossStop(); return; }
        ai.HuntBossGo(Mathf.Clamp(dt, 0.005f, 0.25f), new Vector3(to.X, to.Y, to.Z),
            Mathf.Max(0.3f, stop), run);
    }
    public void StopWalking() => ai.HuntBossStop();
}

/// <summary>
/// Owns one companion's three executors, which share a clock, a localization delegate and world
/// adapters.
/// </summary>
internal sealed class HuntBossSet
{
    internal readonly HuntExecutor Hunt;
    internal readonly BossSummonExecutor Summon;
    internal readonly BossFightExecutor Fight;
    internal readonly CompanionHumanoid Body;
    internal HuntBossSet(CompanionHumanoid body, CompanionAI ai, IHuntScoutSink scout,
        ICampaignReadinessRules readiness, IHuntKnowledge huntKnowledge,
        IBossKnowledge bossKnowledge)
    {
        Body = body;
        CampaignTextTranslate text = (key, ru, en) => CompanionLocalization.Text(key, ru, en);
        Func<double> clock = () => Time.time;
        HuntWorld huntWorld = new HuntWorld(body, ai);
        // The status delegate reads Hunt only when it is invoked, because Hunt is assigned on the
        // next statement.
        HuntHaulMachine haul = new HuntHaulMachine(new HuntHaulPort(body, ai),
            () => Hunt.Status);
        Hunt = new HuntExecutor(huntWorld, null, huntKnowledge, scout, text, clock,
            huntWorld, haul);
        BossWorld bossWorld = new BossWorld(body, ai);
        Summon = new BossSummonExecutor(bossWorld, null, bossKnowledge, readiness, text, clock);
        Fight = new BossFightExecutor(bossWorld, null, null, bossKnowledge, readiness, text,
            clock);
        // Registered only once all three executors exist, so registry lookups never see a
        // half-built set.
        HuntBossStatus.Attach(body, this);
    }
    internal bool AnyActive => Hunt.Active || Summon.Active || Fight.Active;
    internal void PumpCombat(float dt)
    {
        double now = Time.time;
        // Each executor is ticked on its own, gated by ShouldPump on its active flag, the current
        // time and its last tick time.
        if (HuntPermitRules.ShouldPump(Hunt.Active, now, Hunt.LastTickAt)) Hunt.Tick(dt);
        if (HuntPermitRules.ShouldPump(Summon.Active, now, Summon.LastTickAt)) Summon.Tick(dt);
        if (HuntPermitRules.ShouldPump(Fight.Active, now, Fight.LastTickAt)) Fight.Tick(dt);
    }
    /// <summary>
    /// Priority is hunt, then boss fight, then summon. Only the stages listed here produce a line.
    /// </summary>
    internal string StatusLine()
    {
        if (Hunt.Stage == HuntStage.Search || Hunt.Stage == HuntStage.Walk ||
            Hunt.Stage == HuntStage.Approach || Hunt.Stage == HuntStage.Engage ||
            Hunt.Stage == HuntStage.Loot || Hunt.Stage == HuntStage.Roam ||
            Hunt.Stage == HuntStage.Haul)
        {
            HuntStatus status = Hunt.Status;
            return HuntBossTexts.HuntLine(in status, (key, ru, en) => CompanionLocalization.Text(key, ru, en));
        }
        if (Fight.Stage == BossFightStage.Locate || Fight.Stage == BossFightStage.Fight ||
            Fight.Stage == BossFightStage.Confirm || Fight.Stage == BossFightStage.Loot) return Fight.StatusLine();
        if (Summon.Stage == BossSummonStage.Travel || Summon.Stage == BossSummonStage.Search ||
            Summon.Stage == BossSummonStage.Approach || Summon.Stage == BossSummonStage.Stands ||
            Summon.Stage == BossSummonStage.Offering || Summon.Stage == BossSummonStage.Consuming ||
            Summon.Stage == BossSummonStage.AwaitBoss ||
            Summon.Stage == BossSummonStage.StageCamp || Summon.Stage == BossSummonStage.RestBeforeSummon) return Summon.StatusLine();
        // No listed stage is active, so there is nothing to show.
        return "";
    }
    /// <summary>
    /// Cancels all three executors with the reason "release" and clears this body's hunt permits.
    /// The set stays registered in HuntBossStatus.
    /// </summary>
    internal void ReleaseAll()
    {
        Hunt.Cancel("release");
        Summon.Cancel("release");
        Fight.Cancel("release");
        HuntPermits.Clear(Body);
    }
    /// <summary>
    /// Unlike ReleaseAll, this also removes the set from HuntBossStatus, so later lookups for this
    /// body find nothing.
    /// </summary>
    internal void Dispose()
    {
        ReleaseAll();
        HuntBossStatus.Detach(Body);
    }
    internal void Register(CampaignExecutorRegistry registry)
    {
        // Each executor is registered separately, and a null registry throws.
        if (registry is null) throw new ArgumentNullException("registry");
        registry.Register(Hunt);
        registry.Register(Summon);
        registry.Register(Fight);
    }
}

internal static class HuntBossStatus
{
    /// <summary>
    /// Keyed by the body's Unity instance ID, holding one set per body. A second Attach for the
    /// same body replaces the first.
    /// </summary>
    private static readonly Dictionary<int, HuntBossSet> sets = new Dictionary<int, HuntBossSet>();
    internal static void Attach(CompanionHumanoid body, HuntBossSet set)
    {
        if (body != null && set is not null) sets[body.GetInstanceID()] = set;
    }
    internal static void Detach(CompanionHumanoid body)
    {
        if (body != null) sets.Remove(body.GetInstanceID());
    }
    /// <summary>
    /// Drops every entry without cancelling any executor.
    /// </summary>
    internal static void Clear() => sets.Clear();
    internal static bool AnyActive(CompanionHumanoid body)
    {
        return body != null && sets.TryGetValue(body.GetInstanceID(), out HuntBossSet set) && set.AnyActive;
    }
    /// <summary>
    /// True during boss Fight or Withdraw, or while a summon awaits the boss. A hunt's Engage stage
    /// counts only when huntCounts is true.
    /// </summary>
    internal static bool OwnsFight(CompanionHumanoid body, bool huntCounts)
    {
        return body != null && sets.TryGetValue(body.GetInstanceID(), out HuntBossSet set) &&
            (set.Fight.Stage == BossFightStage.Fight || set.Fight.Stage == BossFightStage.Withdraw ||
             set.Summon.Stage == BossSummonStage.AwaitBoss ||
             (huntCounts && set.Hunt.Stage == HuntStage.Engage));
    }
    internal static bool BossFightStaminaCombat(CompanionHumanoid body)
    {
        return body != null && sets.TryGetValue(body.GetInstanceID(), out HuntBossSet set) &&
            set.Fight.StaminaCombat;
    }
    internal static bool MeleeFirstFight(CompanionHumanoid body)
    {
        return body != null && sets.TryGetValue(body.GetInstanceID(), out HuntBossSet set) &&
            set.Fight.Active && set.Fight.Posture.MeleeFirst;
    }
    internal static string FightBoss(CompanionHumanoid body)
    {
        HuntBossSet set;
        // The whole conjunction is the condition of the conditional, so the result is empty when
        // there is no set or the boss is not named.
        return body != null && sets.TryGetValue(body.GetInstanceID(), out set) &&
            set.Fight.Named ? set.Fight.BossId : "";
    }
    internal static void Pump(CompanionHumanoid body, float dt)
    {
        HuntBossSet set;
        if (body != null && sets.TryGetValue(body.GetInstanceID(), out set)) set.PumpCombat(dt);
    }
    /// <summary>
    /// Uses the same hunt, fight, summon priority as StatusLine. It returns true only when that
    /// line is non-empty. The companion owns combat during hunt Engage or Loot, during any listed
    /// fight stage except Locate, and while a summon awaits the boss.
    /// </summary>
    internal static bool TryDescribe(CompanionHumanoid body, out ActivityTask task,
        out string line, out bool ownsCombat)
    {
        task = ActivityTask.None;
        line = "";
        ownsCombat = false;
        HuntBossSet set;
        if (body == null || !sets.TryGetValue(body.GetInstanceID(), out set)) return false;
        HuntStage hunt = set.Hunt.Stage;
        if (hunt == HuntStage.Search || hunt == HuntStage.Walk || hunt == HuntStage.Approach ||
            hunt == HuntStage.Engage || hunt == HuntStage.Loot || hunt == HuntStage.Roam ||
            hunt == HuntStage.Haul)
        {
            task = ActivityTask.Other;
            line = set.StatusLine();
            ownsCombat = hunt == HuntStage.Engage || hunt == HuntStage.Loot;
            return line.Length > 0;
        }
        BossFightStage fight = set.Fight.Stage;
        if (fight == BossFightStage.Locate || fight == BossFightStage.Fight ||
            fight == BossFightStage.Confirm || fight == BossFightStage.Loot)
        {
            task = ActivityTask.Other;
            line = set.StatusLine();
            ownsCombat = fight != BossFightStage.Locate;
            return line.Length > 0;
        }
        BossSummonStage summon = set.Summon.Stage;
        if (summon == BossSummonStage.Travel || summon == BossSummonStage.Search ||
            summon == BossSummonStage.Approach || summon == BossSummonStage.Offering ||
            summon == BossSummonStage.Consuming || summon == BossSummonStage.AwaitBoss ||
            summon == BossSummonStage.StageCamp ||
            summon == BossSummonStage.RestBeforeSummon)
        {
            task = ActivityTask.Other;
            line = set.StatusLine();
            ownsCombat = summon == BossSummonStage.AwaitBoss;
            return line.Length > 0;
        }
        return false;
    }
}

/// <summary>
/// The optional collaborators default to null and are passed through unchanged.
/// </summary>
internal static class HuntBossRuntime
{
    internal static HuntBossSet Create(CompanionHumanoid body, CompanionAI ai,
        IHuntScoutSink scout = null, ICampaignReadinessRules readiness = null,
        IHuntKnowledge huntKnowledge = null, IBossKnowledge bossKnowledge = null)
    {
        return new HuntBossSet(body, ai, scout, readiness, huntKnowledge, bossKnowledge);
    }
}
