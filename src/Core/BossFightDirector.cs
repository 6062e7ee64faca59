/*
 * Runs a per-tick state machine that turns one snapshot of fight facts into a single movement,
 * attack and eating order for an NPC fighting a boss. Update is the only entry point. It checks
 * the clock, refreshes the hit, summon, hazard and sight trackers, and applies the abort guards.
 * It then dispatches on Mode to the Prepare, Approach, Engage, Disengage or Heal step. Mode is
 * only changed through Set (or Reset), which keeps breakoff counts, engaged time and the per-mode
 * windows consistent on every switch. Ring buffers of recent hits, boss health samples, engagement
 * entries and vanished summons feed the damage, progress and outmatched judgements, and Update
 * stops changing the mode once Abort or Victory is reached.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core;

public sealed class BossFightDirector
{
    /// <summary>
    /// Checked in the constructor and never replaced; every threshold, timer and reach below is
    /// read from it on each tick.
    /// </summary>
    private readonly BossFightPolicy policy;
    /// <summary>
    /// Write slot and fill count of the 32-slot hit ring in hitAt and hitSize; once full, each new
    /// hit overwrites the oldest.
    /// </summary>
    private int hitHead;
    private int hitCount;
    /// <summary>
    /// Retreat and eat lines as fractions of max health, recomputed on each Update from the largest
    /// known hit, so a harder-hitting boss raises both.
    /// </summary>
    private float retreatAt;
    private float eatAt;
    /// <summary>
    /// Largest single health drop booked by Update, as a fraction of max health; only grows until
    /// Reset.
    /// </summary>
    private float observedWorst;
    /// <summary>
    /// Time of the last mode change; Reset sets zero, which Update reads in Prepare as "dwell clock
    /// not started yet".
    /// </summary>
    private double modeSince;
    /// <summary>
    /// Size of the boss health sample ring; samples are spaced at least ProgressWindowSeconds / 100
    /// apart, so 400 of them reach back about four windows or more.
    /// </summary>
    private const int ProgressCapacity = 400;
    private int progressHead;
    private int progressCount;
    /// <summary>
    /// Boss health and NPC absolute health at the start of the current outmatched window.
    /// </summary>
    private float outWindowBossHp;
    private float outWindowNpcHp;
    /// <summary>
    /// Reported worst hit from the last Update, clamped to zero or more; SurvivalAt scales it.
    /// </summary>
    private float knownWorstHit;
    /// <summary>
    /// Consecutive outmatched windows judged futile; a window where the boss lost enough health
    /// clears it.
    /// </summary>
    private int outFutile;
    /// <summary>
    /// Fill count of entryBossHp, the sliding record of boss health at each entry into Engage.
    /// </summary>
    private int entryCount;
    /// <summary>
    /// Set by RecordEntry when the last OutmatchedCycles entries show too little boss health lost;
    /// Outmatched then answers true at once.
    /// </summary>
    private bool cycleTrendBad;
    /// <summary>
    /// Best NPC health seen in the current heal; a rise of 0.02 over it restarts the heal progress
    /// clock.
    /// </summary>
    private float healBestHp;
    /// <summary>
    /// Largest boss distance reached in the current chase; the chase counts as gaining only when
    /// the distance grows ChaseGainMeters beyond it.
    /// </summary>
    private float chaseBestDistance;
    private bool shotRest;
    /// <summary>
    /// Raised only around the Set call of a stamina breakoff in EngageStep, so Set does not count
    /// that breakoff as fruitless.
    /// </summary>
    private bool staminaBreakoff;
    /// <summary>
    /// True on ticks where RescueStep keeps the commander rescue running; cleared and recomputed on
    /// each RescueStep call.
    /// </summary>
    private bool rescueOn;
    /// <summary>
    /// Set while Update forces Engage for a rescue, so Set does not record that entry in the
    /// outmatched cycle window.
    /// </summary>
    private bool rescueEntry;
    /// <summary>
    /// Best commander health seen in the current rescue episode; the loss is measured from it.
    /// </summary>
    private float rescueCommanderHp;
    /// <summary>
    /// Melee permit latch: set within MeleeEngageReach, cleared beyond MeleeLeaveReach or when the
    /// boss is not seen.
    /// </summary>
    private bool meleePermit;
    /// <summary>
    /// True while a summon stay is running, which widens its keep distance to the leave reach.
    /// </summary>
    private bool summonHeld;
    private bool walkingIn;
    /// <summary>
    /// Current and previous-tick bow idle walk flags; comparing them counts each idle walk-in once.
    /// </summary>
    private bool idleWalking, wasIdleWalking;
    /// <summary>
    /// Summon hysteresis flag: set when a summon comes within SummonReach, kept until it is beyond
    /// SummonLeaveReach.
    /// </summary>
    private bool summonHot;
    /// <summary>
    /// Copied from FightThrough at the start of each Update; switches what SummonsHitting reports.
    /// </summary>
    private bool throughNow;
    /// <summary>
    /// A summon is within SummonHitReach on this tick.
    /// </summary>
    private bool rootsHit;
    /// <summary>
    /// Current-tick flags and their previous-tick copies; a flag that is set now but was clear
    /// before marks a new episode for CorneredHeals, HeldHeals and VolleyExits.
    /// </summary>
    private bool corneredNow, heldNow, volleyExitOn;
    private bool wasCornered, wasHeld, wasVolleyExit;
    private bool restVolleyHeld;
    private bool wasRestVolleyHeld;
    /// <summary>
    /// Hits landing within this many seconds after a summon was last in hit reach are left out when
    /// deciding whether a blocked volley exit may start.
    /// </summary>
    private const double RootDamageGrace = 0.5;
    /// <summary>
    /// Summon count from the previous tick; a lower count now records a drop in the vanished-summon
    /// ring.
    /// </summary>
    private int lastSummonCount;
    private int goneHead;
    /// <summary>
    /// Summon count at the last SummonNear call; a fall since then is what the local newcomer flag
    /// tests.
    /// </summary>
    private int strikeSeenCount;
    /// <summary>
    /// Seconds the summons were hot inside the current outmatched window.
    /// </summary>
    private double outHotSeconds;
    // Resting at the fire.
    private bool restFeasible;
    /// <summary>
    /// Rest flags that describe only the current tick: Update clears them first and RestOrder sets
    /// them again.
    /// </summary>
    private bool restWalking, restSitting, restAtFireWait;
    private bool restBuilding;
    private bool bowOpen;
    /// <summary>
    /// Cloud state recomputed by TrackHazards on each tick: whether the cloud is honoured, and
    /// whether the NPC or the boss stands in it.
    /// </summary>
    private bool cloudLive;
    private bool npcInCloud;
    private bool bossInCloud;
    /// <summary>
    /// Boss swimming while the NPC is on land, under the ShoreFight policy.
    /// </summary>
    private bool shoreWait;
    /// <summary>
    /// Previous-tick copies of the hazard flags, used to count each wait or escape episode once.
    /// </summary>
    private bool wasLeavingCloud, wasShoreWait, wasCloudWait;
    private bool wasWaterExit;
    private bool wasThroughStay;
    /// <summary>
    /// Retries granted per run of refusals in fight-through mode before MealRefused stops
    /// shortening the wait.
    /// </summary>
    public const int MaxMealRetries = 3;
    private int mealRefusals;
    /// <summary>
    /// True when a boss volley threatens and a hit landed within DamageWindow; RestPlanned reads
    /// it.
    /// </summary>
    private bool restUnderFire;
    /// <summary>
    /// Commander health at or above this mark lets mere danger, without an attack, count as needing
    /// defence.
    /// </summary>
    public const float CommanderHurtMark = 0.3f;
    /// <summary>
    /// An unsighted walk more than this many seconds after the previous one starts a new counted
    /// episode.
    /// </summary>
    private const double UnsightedEpisodeGap = 5;
    /// <summary>
    /// Boss sightings up to this many seconds old still count for stall tracking; after this long
    /// Engage falls back to Approach.
    /// </summary>
    private const double LostBossSeconds = 3;
    /// <summary>
    /// Hazard flags of the current tick, cleared by TrackHazards before HazardEscape and NoteHold
    /// set them.
    /// </summary>
    private bool leavingCloudNow, cloudWaitNow, shoreWaitNow, waterExitNow;

    public int RestVolleyHolds { get; private set; }
    public bool RestHeldByVolley => restVolleyHeld;
    public int CorneredHeals { get; private set; }
    public int HeldHeals { get; private set; }
    public int VolleyExits { get; private set; }
    public int CloudStepOuts { get; private set; }
    public int CloudWaits { get; private set; }
    public int ShoreWaits { get; private set; }
    public int WaterExits { get; private set; }
    public bool InCloud => npcInCloud;
    public BossMode Mode { get; private set; }
    public double CrowdSeconds { get; private set; }
    /// <summary>
    /// In fight-through mode only summons within hit reach count; otherwise any hot summon does.
    /// </summary>
    public bool SummonsHitting => throughNow ? rootsHit : summonHot;
    public bool FightingThrough => throughNow;
    public int ThroughStays { get; private set; }
    public int ThroughLethal { get; private set; }
    public int MealRetries { get; private set; }

    /// <summary>
    /// Lets fight-through retry a refused meal sooner than the eat cooldown would allow.
    /// </summary>
    public void MealRefused(double now)
    {
        // Only in fight-through mode, and only for the first MaxMealRetries refusals since the
        // last MealEaten; later refusals change nothing.
        if (!throughNow || ++mealRefusals > MaxMealRetries) return;
        // Setting lastEat to now + ThroughMealRetry − EatCooldown makes eatReady true at now +
        // ThroughMealRetry; for example now 100, retry 2 and cooldown 10 give lastEat 92, ready at
        // 102.
        double retryAt = now + policy.ThroughMealRetry - policy.EatCooldown;
        // lastEat only ever moves earlier here, so a retry cannot push a meal later than the
        // normal cooldown.
        if (retryAt < lastEat)
        {
            lastEat = retryAt;
            MealRetries++;
        }
    }

    public void MealEaten()
    {
        // A meal that went through resets the count, giving the next run of refusals its retries
        // again.
        mealRefusals = 0;
    }

    public bool Cornered => corneredNow;
    public bool HeldOutOfReach => heldNow;
    /// <summary>
    /// True on ticks where the NPC heals in place because summons corner it or it holds just out of
    /// their reach.
    /// </summary>
    public bool StuckHeal => corneredNow || heldNow;
    public bool VolleyExiting => volleyExitOn;
    public int SummonStays { get; private set; }
    public bool RescueActive => rescueOn;
    public int Rescues { get; private set; }
    public double RescueAwaySeconds { get; private set; }
    public bool ShotRest => shotRest;
    /// <summary>
    /// A rest counts as planned while sitting, or while walking to an existing fire rather than a
    /// build site, and not while under fire.
    /// </summary>
    public bool RestPlanned => (restSitting || (restWalking && !restBuilding)) && !restUnderFire;
    public bool RestUnderFire => restUnderFire;
    public bool RestSitting => restSitting;
    /// <summary>
    /// The build flag is reported only while a rest walk or sit is active on this tick.
    /// </summary>
    public bool RestBuilding => restBuilding && (restWalking || restSitting);
    public int RestBuilds { get; private set; }
    public double RestBlockedUntil => restBlockedUntil;
    public int Rests { get; private set; }
    public int BowWindows { get; private set; }
    public int MaintenanceMeals { get; private set; }
    public bool BowWindowOpen => bowOpen;
    /// <summary>
    /// Seconds without boss progress while approaching or engaging an unseen boss; reset when the
    /// boss loses StagnationBossGain.
    /// </summary>
    public double StallElapsed { get; private set; }
    public int UnsightedWalks { get; private set; }
    public int IdleWalkIns { get; private set; }
    public int Transitions { get; private set; }
    public int Disengages { get; private set; }
    public int FruitlessBreakoffs { get; private set; }
    public BossAbortCause AbortCause { get; private set; }
    public float ProgressGain { get; private set; }
    public float ProgressNeed { get; private set; }
    public double ProgressSpan { get; private set; }
    public bool ProgressHurt { get; private set; }
    public bool ProgressSaved { get; private set; }
    public bool ProgressNearKillJudged { get; private set; }
    public double EngagedSeconds { get; private set; }
    public float DamageTaken { get; private set; }
    public int EatOrders { get; private set; }
    public float RetreatAt => retreatAt;
    public float EatAt => eatAt;
    public float ObservedWorstHit => observedWorst;

    /// <summary>
    /// Hit ring: time and size of the last 32 health drops, indexed by hitHead and hitCount.
    /// </summary>
    private readonly double[] hitAt = new double[32];
    private readonly float[] hitSize = new float[32];
    /// <summary>
    /// NaN means no previous reading, so the first tick books no hit.
    /// </summary>
    private float lastHp = float.NaN;
    /// <summary>
    /// Negative infinity makes the first meal ready regardless of EatCooldown.
    /// </summary>
    private double lastEat = double.NegativeInfinity;
    private double engagedSince = double.NaN;
    private double lastTick = double.NaN;
    private double stagnationStart = double.NaN;
    /// <summary>
    /// Boss health reference for the Engage stagnation clock; starts as full health.
    /// </summary>
    private float stagnationBossHp = 1;
    /// <summary>
    /// Boss health sample ring, filled by TrackProgress while the boss is seen in Engage and
    /// emptied on every entry into Engage.
    /// </summary>
    private readonly double[] progressAt = new double[ProgressCapacity];
    private readonly float[] progressHp = new float[ProgressCapacity];
    private double hurtSince = double.NaN;
    private double outWindowStart = double.NaN;
    /// <summary>
    /// Boss health at the latest engagement entries; RecordEntry keeps the last OutmatchedCycles of
    /// them.
    /// </summary>
    private readonly float[] entryBossHp = new float[16];
    /// <summary>
    /// Boss health at the last breakoff from Engage, or at the first Engage entry; NaN until then.
    /// </summary>
    private float breakMarkBossHp = float.NaN;
    private float lastBossHpSeen = float.NaN;
    /// <summary>
    /// Highest boss health seen; NearKill measures the fall from it.
    /// </summary>
    private float bossPeakHp = float.NaN;
    private double healProgressAt = double.NaN;
    private double chaseSince = double.NaN;
    /// <summary>
    /// Until this time StandGuard keeps the NPC standing its ground after a chase it could not
    /// escape.
    /// </summary>
    private double standUntil = double.NegativeInfinity;
    /// <summary>
    /// Rescue episode start and the last time the boss was within engage reach; NaN outside an
    /// episode.
    /// </summary>
    private double rescueSince = double.NaN, rescueReachAt = double.NaN;
    /// <summary>
    /// Start of a lapse in the rescue conditions; the episode ends once the lapse lasts
    /// RescueGapSeconds.
    /// </summary>
    private double rescueGapSince = double.NaN;
    private double unsightedWalkAt = double.NegativeInfinity;
    private double unsightedSince = double.NaN;
    /// <summary>
    /// Boss health reference for StallElapsed, kept by TrackSight.
    /// </summary>
    private float stallRefHp = float.NaN;
    /// <summary>
    /// Start of the current summon stay and the end of the cooldown after one ran too long.
    /// </summary>
    private double summonSince = double.NaN, summonBlockedUntil = double.NegativeInfinity;
    private double hotSince = double.NaN;
    /// <summary>
    /// Last tick the boss was attacking; ThroughUpkeep waits ThroughEatQuiet after it.
    /// </summary>
    private double lastBossAttackAt = double.NegativeInfinity;
    /// <summary>
    /// Last tick food was present and edible; CanLiftInPlace remembers it for ThroughDietMemory.
    /// </summary>
    private double lastCouldEatAt = double.NegativeInfinity;
    private double volleyExitSince = double.NaN;
    private double volleyBlockedUntil = double.NegativeInfinity;
    /// <summary>
    /// Last tick a summon was within hit reach; VolleyExitOrder discounts hits shortly after it.
    /// </summary>
    private double rootReachAt = double.NegativeInfinity;
    /// <summary>
    /// Start of the current stretch with too many other enemies.
    /// </summary>
    private double excessSince = double.NaN;
    private double summonSeenAt = double.NegativeInfinity;
    private double summonGoneAt = double.NegativeInfinity;
    /// <summary>
    /// Ring of the last 8 summon count drops, with time and size; a zero count marks an empty slot.
    /// </summary>
    private readonly double[] goneAt = new double[8];
    private readonly int[] goneCount = new int[8];
    private double outLastTick = double.NaN;
    private double restSince = double.NaN;
    /// <summary>
    /// Until this time no rest at the fire is tried, after a rest or a walk ran out of time.
    /// </summary>
    private double restBlockedUntil = double.NegativeInfinity;
    private double restWalkSince = double.NaN;
    private double bowOpenSince = double.NaN;
    /// <summary>
    /// Until this time the bow window may not reopen.
    /// </summary>
    private double bowBlockedUntil = double.NegativeInfinity;
    /// <summary>
    /// When the current cloud was first seen; NaN while no cloud is live.
    /// </summary>
    private double cloudSince = double.NaN;

    public BossFightDirector(BossFightPolicy policy)
    {
        // A null policy or one reporting itself invalid is rejected before any field depends on
        // it.
        this.policy = policy ?? throw new ArgumentNullException(nameof(policy));
        if (!policy.Valid) throw new ArgumentException("Invalid boss fight policy.", nameof(policy));
        // Start from the policy's lines; Update recomputes both from the hits it sees.
        retreatAt = policy.RetreatHealth;
        eatAt = policy.EatHealth;
    }

    /// <summary>
    /// Returns to Prepare with the fight counters, timers, latches and trackers cleared and the
    /// thresholds back at the policy values. The hit, progress and entry rings are emptied by
    /// zeroing their counts, not their contents.
    /// </summary>
    public void Reset()
    {
        Mode = BossMode.Prepare;
        FruitlessBreakoffs = EatOrders = Disengages = Transitions = 0;
        breakMarkBossHp = lastBossHpSeen = float.NaN;
        healBestHp = 0;
        healProgressAt = double.NaN;
        AbortCause = BossAbortCause.None; EngagedSeconds = 0; DamageTaken = 0; hitCount = hitHead = 0; observedWorst = 0;
        retreatAt = policy.RetreatHealth; eatAt = policy.EatHealth; lastHp = float.NaN; modeSince = 0;
        lastEat = double.NegativeInfinity; engagedSince = double.NaN; stagnationStart = double.NaN; stagnationBossHp = 1;
        lastTick = double.NaN; progressCount = progressHead = 0; hurtSince = double.NaN;
        ProgressGain = ProgressNeed = 0; ProgressSpan = 0; ProgressHurt = ProgressSaved = ProgressNearKillJudged = false;
        bossPeakHp = float.NaN; chaseSince = double.NaN; chaseBestDistance = 0;
        standUntil = double.NegativeInfinity;
        shotRest = staminaBreakoff = false;
        rescueOn = rescueEntry = false; rescueSince = rescueReachAt = rescueGapSince = double.NaN;
        rescueCommanderHp = 0; Rescues = 0; RescueAwaySeconds = 0;
        outWindowStart = double.NaN; outWindowBossHp = outWindowNpcHp = knownWorstHit = 0; outFutile = 0;
        entryCount = 0; cycleTrendBad = false;
        meleePermit = summonHeld = walkingIn = false;
        summonSince = double.NaN; summonBlockedUntil = double.NegativeInfinity;
        SummonStays = 0; summonHot = false; hotSince = double.NaN;
        corneredNow = heldNow = volleyExitOn = wasCornered = wasHeld = wasVolleyExit = false;
        VolleyExits = HeldHeals = CorneredHeals = 0;
        volleyExitSince = double.NaN; volleyBlockedUntil = rootReachAt = double.NegativeInfinity;
        restVolleyHeld = wasRestVolleyHeld = false; RestVolleyHolds = 0;
        idleWalking = wasIdleWalking = false;
        unsightedWalkAt = double.NegativeInfinity; unsightedSince = double.NaN; stallRefHp = float.NaN;
        StallElapsed = 0;
        IdleWalkIns = UnsightedWalks = 0;
        StallAbort = false;
        excessSince = double.NaN; summonSeenAt = summonGoneAt = double.NegativeInfinity;
        lastSummonCount = goneHead = strikeSeenCount = 0;
        // SummonsGone skips slots with a zero count, so clearing the counts empties the ring even
        // though goneAt keeps old times.
        Array.Clear(goneCount, 0, goneCount.Length);
        outHotSeconds = 0; outLastTick = double.NaN;
        CrowdSeconds = 0;
        restSince = restWalkSince = double.NaN;
        restBlockedUntil = double.NegativeInfinity;
        restFeasible = restWalking = restSitting = restAtFireWait = restBuilding = false;
        MaintenanceMeals = RestBuilds = 0;
        BowWindows = Rests = 0; bowOpen = false;
        bowOpenSince = double.NaN; bowBlockedUntil = double.NegativeInfinity;
        cloudSince = double.NaN;
        cloudLive = npcInCloud = bossInCloud = shoreWait = wasLeavingCloud = wasShoreWait = wasCloudWait = wasWaterExit = leavingCloudNow = cloudWaitNow = shoreWaitNow = waterExitNow = false;
        ShoreWaits = WaterExits = CloudWaits = CloudStepOuts = 0;
        throughNow = rootsHit = wasThroughStay = false;
        lastBossAttackAt = lastCouldEatAt = double.NegativeInfinity;
        MealRetries = mealRefusals = 0;
        ThroughLethal = ThroughStays = 0;
    }

    public void MarkVictory(double now)
    {
        // Goes through Set so engaged time is closed and the transition counted; a second call
        // does nothing.
        if (Mode != BossMode.Victory) Set(BossMode.Victory, now);
    }
    /// <summary>What the boss has landed on the NPC in the last window, in health.</summary>
    public float RecentDamage(double now)
    {
        // Uses the policy's DamageWindow; DamagePerSecond divides this by the same window.
        return RecentDamage(now, policy.DamageWindow);
    }

    /// <summary>
    /// Walks the hit ring newest first and sums every hit no older than window seconds; only the 32
    /// most recent hits can count, even if more fall inside the window.
    /// </summary>
    public float RecentDamage(double now, double window)
    {
        float damage = 0;
        for (int index = 0; index < hitCount; index++)
        {
            // For example hitHead 0 and index 0 give (0 − 1 + 64) % 32 = 31, the slot written
            // last; adding twice the length keeps the operand positive.
            int item = (hitHead - 1 - index + hitAt.Length * 2) % hitAt.Length;
            if (now - hitAt[item] <= window) damage += hitSize[item];
        }
        return damage;
    }
    /// <summary>
    /// Like RecentDamage over DamageWindow, but a hit also has to be at or after since.
    /// </summary>
    private float DamageSince(double now, double since)
    {
        float damage = 0;
        for (int index = 0; index < hitCount; index++)
        {
            int item = (hitHead - 1 - index + hitAt.Length * 2) % hitAt.Length;
            if (now - hitAt[item] <= policy.DamageWindow && hitAt[item] >= since)
                damage += hitSize[item];
        }
        return damage;
    }

    public int NoSwingReapproaches { get; private set; }

    /// <summary>
    /// Average absolute damage per second over DamageWindow, for example 30 health in a 5 s window
    /// gives 6.
    /// </summary>
    public float DamagePerSecond(double now) => RecentDamage(now) / policy.DamageWindow;

    /// <summary>
    /// Every mode change passes here: it counts disengages and fruitless breakoffs, drops state
    /// that belongs to the mode being left, accumulates EngagedSeconds, and on entry to Engage
    /// restarts the stagnation, progress and outmatched windows.
    /// </summary>
    private void Set(BossMode next, double now)
    {
        // Repeating the current mode is a no-op, so modeSince and dwell keep running.
        if (next == Mode) return;
        if (next == BossMode.Disengage)
        {
            Disengages++;
            if (Mode == BossMode.Engage)
            {
                // A breakoff that won nothing against the boss since
                // the last mark counts as fruitless, unless it was a
                // stamina breakoff.
                float now_hp = float.IsNaN(lastBossHpSeen) ? 1 : lastBossHpSeen;
                // For example a mark of 0.80 and boss health now 0.79, with a gain threshold of
                // 0.02, is a gain of 0.01 and so fruitless; without a mark the gain is measured
                // from full health.
                if (float.IsNaN(breakMarkBossHp)
                    ? 1 - now_hp < Math.Max(policy.StagnationBossGain, 0.005f)
                    : breakMarkBossHp - now_hp < Math.Max(policy.StagnationBossGain, 0.005f))
                {
                    if (!staminaBreakoff) FruitlessBreakoffs++;
                }
                // The mark moves to the current boss health after every breakoff from Engage, so
                // the next breakoff is judged only on its own gain.
                breakMarkBossHp = now_hp;
            }
        }
        // Leaving Engage drops every engage-only latch and closes an open bow window with its
        // reopen delay.
        if (next != BossMode.Engage)
        {
            shotRest = false;
            meleePermit = summonHeld = walkingIn = idleWalking = wasThroughStay = false;
            summonSince = double.NaN;
            CloseBow(now);
        }
        // Leaving Heal ends any rest walk or sit and any volley exit, so a later heal starts them
        // afresh.
        if (Mode == BossMode.Heal && next != BossMode.Heal)
        {
            restSince = restWalkSince = double.NaN;
            restWalking = restSitting = restBuilding = false;
            volleyExitOn = false;
            volleyExitSince = double.NaN;
        }
        // NaN makes HealStep start the heal progress clock on its first tick.
        if (next == BossMode.Heal) healProgressAt = double.NaN;
        if (next == BossMode.Disengage) chaseSince = double.NaN;
        // The first entry into Engage sets the breakoff mark; unseen boss health counts as full.
        if (next == BossMode.Engage && float.IsNaN(breakMarkBossHp))
            breakMarkBossHp = float.IsNaN(lastBossHpSeen) ? 1 : lastBossHpSeen;
        // Engaged time is added on every exit from Engage, clamped at zero.
        if (Mode == BossMode.Engage && !double.IsNaN(engagedSince))
        {
            EngagedSeconds += Math.Max(0, now - engagedSince);
            engagedSince = double.NaN;
        }
        // Entering Engage restarts stagnation, empties the progress ring, clears the hurt timer
        // and the outmatched window, and records the boss health in the cycle window unless this
        // is a rescue entry.
        if (next == BossMode.Engage) { engagedSince = now; stagnationStart = now; progressCount = progressHead = 0; hurtSince = double.NaN; outWindowStart = double.NaN; if (!rescueEntry) RecordEntry(float.IsNaN(lastBossHpSeen) ? 1 : lastBossHpSeen); }
        Mode = next;
        modeSince = now;
        // Transitions counts real switches only, since repeats returned early.
        Transitions++;
    }
    /// <summary>
    /// Keeps the boss health of the last OutmatchedCycles entries into Engage, oldest first.
    /// </summary>
    private void RecordEntry(float bossHp)
    {
        int window = policy.OutmatchedCycles;
        if (entryCount < window) entryBossHp[entryCount++] = bossHp;
        else
        {
            // Window full: shift every entry down one slot and append the newest at the end.
            for (int index = 0; index < window - 1; index++) entryBossHp[index] = entryBossHp[index + 1];
            entryBossHp[window - 1] = bossHp;
        }
        // For example a window of 3 with entries 0.90, 0.88 and 0.87 and OutmatchedCycleGain 0.05
        // loses only 0.03, so the trend turns bad and Outmatched aborts at its next check.
        cycleTrendBad = entryCount >= window && entryBossHp[0] - entryBossHp[window - 1] < policy.OutmatchedCycleGain;
    }

    /// <summary>
    /// Records one health drop in the hit ring and adds it to the running DamageTaken total.
    /// </summary>
    private void AddHit(double now, float size)
    {
        hitAt[hitHead] = now;
        hitSize[hitHead] = size;
        hitHead = (hitHead + 1) % hitAt.Length;
        if (hitCount < hitAt.Length) hitCount++;
        DamageTaken += size;
    }

    /// <summary>
    /// One tick: clock check, per-tick flag reset, terminal modes, hit and threshold update, death,
    /// boss health and trackers, rescue and commander guards, crowd and breakoff budgets, then the
    /// step for the current mode.
    /// </summary>
    public BossFightOrder Update(in BossFightFacts f)
    {
        double now = f.Now;
        // A NaN, infinite or backwards clock yields a hold order in the current mode without
        // touching lastTick or any tracker.
        if (double.IsNaN(now) || double.IsInfinity(now) || (!double.IsNaN(lastTick) && now < lastTick))
            return Order(Mode, false, BossMove.None, false, false, BossAbortCause.None, "bad_clock");
        // Seconds since the previous valid tick, clamped to [0, 2]; the first tick after Reset
        // counts as zero. A 10 s pause therefore adds at most 2 s to StallElapsed.
        double gap = double.IsNaN(lastTick) ? 0 : Math.Min(2, Math.Max(0, now - lastTick));
        lastTick = now;
        // Per-tick flags are cleared before any early return, so the properties reading them
        // describe only this tick; the previous values stay for once-per-episode counting.
        restFeasible = restWalking = restSitting = restAtFireWait = restUnderFire = false;
        wasCornered = corneredNow; wasHeld = heldNow;
        corneredNow = heldNow = false;
        wasRestVolleyHeld = restVolleyHeld; restVolleyHeld = false;
        throughNow = f.FightThrough;
        // These two stamps are kept even in terminal modes, since they are taken before the return
        // below.
        if (f.BossInAttack) lastBossAttackAt = now;
        if (f.FoodUnits > 0 && f.CanEat) lastCouldEatAt = now;
        // Once in Abort or Victory, Update only returns a hold order in that mode; Reset, or
        // MarkVictory from Abort, is what changes the mode again.
        if (Mode == BossMode.Abort || Mode == BossMode.Victory)
            return Order(Mode, false, BossMove.None, false, false, AbortCause, Mode == BossMode.Victory ? "victory" : "aborted");

        // Absolute health; a drop of more than 0.05 health points since the previous tick is
        // booked as one hit, so smaller fluctuations are ignored.
        float hp = f.Hp * f.MaxHealth;
        if (!float.IsNaN(lastHp) && hp < lastHp - 0.05f)
        {
            AddHit(now, lastHp - hp);
            if (f.MaxHealth > 0) observedWorst = Math.Max(observedWorst, (lastHp - hp) / f.MaxHealth);
        }
        // A missing or negative reported worst hit counts as zero, leaving the observed hits and
        // the policy floors in charge.
        float worst = float.IsNaN(f.WorstHit) || f.WorstHit < 0 ? 0 : f.WorstHit;
        knownWorstHit = worst;
        // For example RetreatHealth 0.3, a worst hit of 0.25 and HitReserve 1.5 give max(0.3,
        // 0.375) = 0.375, capped at ResumeHealth − 0.15.
        retreatAt = Math.Min(policy.ResumeHealth - 0.15f, Math.Max(policy.RetreatHealth, Math.Max(worst, observedWorst) * policy.HitReserve));
        // The eat line sits at least 0.1 above the retreat line: with retreatAt 0.375 and
        // EatHealth 0.45 it is 0.475, capped at ResumeHealth − 0.05.
        eatAt = Math.Min(policy.ResumeHealth - 0.05f, Math.Max(policy.EatHealth, retreatAt + 0.1f));
        lastHp = hp;
        // Reset leaves modeSince at zero; the first Prepare tick starts the dwell clock here
        // instead of measuring from time zero.
        if (Mode == BossMode.Prepare && modeSince == 0) modeSince = now;
        double dwell = now - modeSince;
        // Death aborts before every other check, including the rescue.
        if (f.NpcDead) return Abort(now, BossAbortCause.Dead, "dead");
        if (f.BossSeen && !float.IsNaN(f.BossHp))
        {
            // lastBossHpSeen keeps the last reading while the boss is out of sight; Set uses it
            // for breakoff marks and entry records.
            lastBossHpSeen = f.BossHp;
            if (float.IsNaN(bossPeakHp) || f.BossHp > bossPeakHp) bossPeakHp = f.BossHp;
        }
        // The trackers run before the guards because CrowdCallsOff, HazardHold and the rest and
        // eating checks read their results.
        TrackSummons(f, now);
        TrackHazards(f, now);
        restFeasible = RestFeasible(f, now);
        restUnderFire = BossVolley.Threat(in f) && RecentDamage(now) > 0;
        // True when the commander is present, in danger and farther than CommanderFarDistance, and
        // either follow style is set, the boss targets him, or he is not known to be outside
        // CommanderBossRadius (a NaN distance passes the negated test).
        bool commanderNear = f.CommanderPresent && f.CommanderInDanger
            && f.CommanderDistance > policy.CommanderFarDistance
            && (policy.FollowStyle || f.BossTargetsCommander
                || !(f.CommanderBossDistance > policy.CommanderBossRadius));
        // RescueStep runs first so rescueOn is current for the guards below; a non-null reason
        // means the rescue failed.
        string? ride = RescueStep(in f, now);
        if (ride != null) return Abort(now, BossAbortCause.CommanderDanger, ride);
        // The NPC may stay in to rescue only mid-fight, without follow style, while the boss is on
        // the NPC and not on the commander, and with health above the retreat line.
        bool rescuable = policy.Rescue && !policy.FollowStyle
            && Mode != BossMode.Prepare
            && f.BossTargetsNpc && !f.BossTargetsCommander
            && f.Hp > retreatAt;
        // A far commander in danger aborts the fight unless a rescue is running or possible.
        if (commanderNear && !rescueOn && !rescuable)
            return Abort(now, BossAbortCause.CommanderDanger, "commander_danger_far");
        // Needs defending: attacked, or in danger with health at CommanderHurtMark or more, while
        // the boss is not seen or not on him, and he is not known to be within CommanderBossRadius
        // of the boss.
        bool defending = f.CommanderPresent && (f.CommanderAttacked
            || (f.CommanderInDanger && f.CommanderHp >= CommanderHurtMark))
            && (!f.BossSeen || !f.BossTargetsCommander)
            && !(f.CommanderBossDistance <= policy.CommanderBossRadius);
        // Outside Engage and without a rescue, defending aborts the fight unless the boss is seen
        // within SafeFor.
        if (policy.DefendCommander && defending && !rescueOn && Mode != BossMode.Engage
            && !(f.BossSeen && f.BossDistance < SafeFor(f)))
            return Abort(now, BossAbortCause.CommanderDanger, "commander_attacked");
        if (CrowdCallsOff(f, now)) return Abort(now, BossAbortCause.TooManyEnemies, "too_many_enemies");
        // FruitlessBudget halves the allowance once food and meads are gone; the total disengage
        // count has its own cap.
        if (FruitlessBreakoffs >= FruitlessBudget(f)) return Abort(now, BossAbortCause.TooCostly, "too_many_breakoffs");
        if (Disengages >= policy.MaxTotalDisengages) return Abort(now, BossAbortCause.TooCostly, "too_many_breakoffs_total");

        float dps = DamagePerSecond(now);
        // canEatNow ignores the cooldown; eatReady also needs EatCooldown since lastEat and is
        // what the steps receive as their eating permission.
        bool canEatNow = f.FoodUnits > 0 && f.CanEat;
        bool eatReady = canEatNow && now - lastEat >= policy.EatCooldown;
        TrackSight(f, now, gap);
        // A running rescue pulls the NPC into Engage from any other live mode, without recording
        // an entry, and runs EngageStep at once with zero dwell.
        if (rescueOn && Mode != BossMode.Engage)
        {
            rescueEntry = true;
            Set(BossMode.Engage, now);
            rescueEntry = false;
            return EngageStep(f, now, dps, eatReady, 0);
        }
        switch (Mode)
        {
            case BossMode.Prepare:
                // Prepare goes straight to Approach once effective health reaches GoHealth and
                // stamina reaches ResumeStamina; otherwise it heals first.
                if (EffectiveHealth(f) >= GoHealth(f) && f.Sp >= policy.ResumeStamina)
                {
                    Set(BossMode.Approach, now);
                    // Under a hazard hold the Approach order stands still instead of walking
                    // toward the boss.
                    var prepared = Order(Mode, false, HazardHold ? BossMove.None : BossMove.TowardBoss, false, false, BossAbortCause.None, "prepared");
                    prepared.IntoSight = SightWalk(f);
                    return prepared;
                }
                Set(BossMode.Heal, now);
                return HealOrder(f, eatReady, now, "prepare_heal");
            case BossMode.Approach:
                {
                    bool meleeIn = f.MeleeFirst;
                    // A melee-first NPC may start nearer its retreat line: with retreatAt 0.375
                    // and ResumeHealth 0.8 it goes in at 0.475 instead of 0.8; stamina is lowered
                    // the same way.
                    float goHealth = meleeIn ? Math.Min(policy.ResumeHealth, retreatAt + 0.1f) : policy.ResumeHealth;
                    float goStamina = meleeIn ? Math.Min(policy.ResumeStamina, policy.RetreatStamina + 0.1f) : policy.ResumeStamina;
                    float approachHp = EffectiveHealth(f);
                    // Dropping below the retreat lines before contact returns to Heal without a
                    // Disengage, so it does not count as a breakoff.
                    if (approachHp < retreatAt || f.Sp < policy.RetreatStamina)
                    {
                        Set(BossMode.Heal, now);
                        return HealOrder(f, eatReady, now, "weak_before_fight");
                    }
                    // Hurt and already targeted inside SafeFor: break off, which counts as a
                    // disengage.
                    if (f.BossSeen && f.BossDistance <= SafeFor(f) && f.BossTargetsNpc && approachHp < goHealth)
                    {
                        Set(BossMode.Disengage, now);
                        return DisengageOrder(f, false, "hurt_in_approach");
                    }
                    if (StallExpired()) return AbortStalled(now);
                    BossFightOrder? escape = HazardEscape(BossMode.Approach, in f);
                    if (escape != null) return escape.Value;
                    // Top-up meals before contact only while the boss is unseen or at least
                    // max(SafeFor, engage reach + 3) away.
                    if (MaintenanceEat(f, eatReady, !f.BossSeen || f.BossDistance
                        >= Math.Max(SafeFor(f), EngageReachFor(f) + 3)))
                    {
                        lastEat = now;
                        EatOrders++;
                        MaintenanceMeals++;
                        var meal = Order(Mode, false, BossMove.None, false, true, BossAbortCause.None, "eat_before_fight");
                        meal.Upkeep = true;
                        return meal;
                    }
                    // Engaging needs a seen boss within engage reach and health and stamina at the
                    // go lines.
                    if (f.BossSeen && approachHp >= goHealth && f.Sp >= goStamina && ShouldEngage(f))
                    {
                        Set(BossMode.Engage, now);
                        // A ranged NPC without a hazard hold gets a plain attack order;
                        // melee-first or held NPCs run EngageStep at once with zero dwell.
                        return !meleeIn && !HazardHold
                            ? Order(Mode, true, BossMove.None, false, false, BossAbortCause.None, "engage")
                            : EngageStep(f, now, dps, eatReady, 0);
                    }
                    if (HazardHold) return HoldOrder(BossMode.Approach, f, false);
                    // A melee-first NPC beyond EngageReach closes in, otherwise it walks toward
                    // the boss; it runs only with MeleeRunStamina.
                    var move = meleeIn && f.BossSeen && f.BossDistance > policy.EngageReach ? BossMove.CloseIn : BossMove.TowardBoss;
                    var result = Order(Mode, false, move, meleeIn && f.Sp >= policy.MeleeRunStamina, false, BossAbortCause.None, f.BossSeen ? "closing_in" : "boss_unseen");
                    result.IntoSight = SightWalk(f);
                    // Only walks that go into sight of an unseen boss count as unsighted walks.
                    if (result.IntoSight) NoteUnsightedWalk(now);
                    return result;
                }
            case BossMode.Engage:
                return EngageStep(f, now, dps, eatReady, dwell);
            case BossMode.Disengage:
                return DisengageStep(f, now, eatReady, dwell, dps);
            case BossMode.Heal:
                return HealStep(f, now, canEatNow, eatReady, dwell);
            default:
                return Order(Mode, false, BossMove.None, false, false, AbortCause, "idle");
        }
    }
    /// <summary>
    /// For example MaxDisengages 6 gives 3, and 3 gives 2; the result never exceeds MaxDisengages,
    /// so 1 stays 1.
    /// </summary>
    int FruitlessBudget(in BossFightFacts f)
    {
        // Nothing left to heal with: half the breakoff budget.
        if (f.FoodUnits <= 0 && f.HealMeads <= 0)
            return Math.Min(policy.MaxDisengages, Math.Max(2, policy.MaxDisengages / 2));
        return policy.MaxDisengages;
    }

    // The commander rescue. Returns an abort reason, or null to fight on.
    private string? RescueStep(in BossFightFacts f, double now)
    {
        // wasOn makes both the distance test and the health floor sticky once a rescue has
        // started.
        bool wasOn = rescueOn;
        bool inFight = Mode == BossMode.Approach || Mode == BossMode.Engage
            || Mode == BossMode.Disengage || Mode == BossMode.Heal;
        // Urgent when the boss is on the commander and not on the NPC and the commander is beyond
        // CommanderGuardDistance, or a rescue is already running.
        bool urgent = policy.Rescue && !policy.FollowStyle && f.CommanderPresent
            && f.BossTargetsCommander && !f.BossTargetsNpc
            && (f.CommanderDistance > policy.CommanderGuardDistance || wasOn);
        // Starting needs health above the retreat line; keeping it only needs health above
        // CommanderGuardFloor.
        bool held = f.Hp > (wasOn ? policy.CommanderGuardFloor : retreatAt);
        // Cleared here and set again only if the rescue holds on this tick.
        rescueOn = false;
        RescueAwaySeconds = 0;
        // On a lapse the episode survives for RescueGapSeconds, so a short interruption resumes
        // the same rescue without counting another one or restarting its clocks.
        if (!(urgent && inFight && held))
        {
            if (!double.IsNaN(rescueSince))
            {
                if (double.IsNaN(rescueGapSince)) rescueGapSince = now;
                else if (now - rescueGapSince >= policy.RescueGapSeconds)
                {
                    rescueSince = rescueReachAt = rescueGapSince = double.NaN;
                    rescueCommanderHp = 0;
                }
            }
            return null;
        }
        rescueGapSince = double.NaN;
        // A new episode starts both clocks now and takes the commander's health as the best so
        // far.
        if (double.IsNaN(rescueSince))
        {
            rescueSince = rescueReachAt = now;
            rescueCommanderHp = f.CommanderHp;
            Rescues++;
        }
        else if (f.CommanderHp > rescueCommanderHp) rescueCommanderHp = f.CommanderHp;
        // Being within engage reach restarts the away clock; an infinite distance never counts as
        // in reach.
        if (!float.IsInfinity(f.BossDistance) && f.BossDistance <= EngageReachFor(f))
            rescueReachAt = now;
        rescueOn = true;
        RescueAwaySeconds = now - rescueReachAt;
        // Losing compares the commander's health with his best this episode, for example best 0.7
        // and now 0.45 with RescueCommanderLoss 0.2; a zero reading falls back to the danger flag.
        bool losing = f.CommanderHp > 0
            ? rescueCommanderHp - f.CommanderHp >= policy.RescueCommanderLoss
            : f.CommanderInDanger;
        // Abort once losing and away for RescueSeconds, or away for RescueGiveUpSeconds whatever
        // the commander's health.
        if ((losing && RescueAwaySeconds >= policy.RescueSeconds)
            || RescueAwaySeconds >= policy.RescueGiveUpSeconds)
            return "commander_unreachable";
        return null;
    }
    /// <summary>
    /// A ready bow on a ranged NPC engages from the larger of EngageReach and BowEngageReach.
    /// </summary>
    private float EngageReachFor(in BossFightFacts f)
        => f.BowReady && !f.MeleeFirst
            ? Math.Max(policy.EngageReach, policy.BowEngageReach) : policy.EngageReach;

    private bool WalkIn(in BossFightFacts f)
    {
        // Ranged with a bow: walk only beyond engage reach + 3, or while the bow idle rule asks
        // for it; the melee latch is dropped.
        if (f.BowReady && !f.MeleeFirst)
        {
            walkingIn = false;
            bool idle = BowIdleWalk(f);
            return f.BossDistance > EngageReachFor(f) + 3 || idle;
        }
        // Otherwise a latch starts walking beyond EngageReach and stops within WalkInStop.
        idleWalking = false;
        if (walkingIn)
        {
            if (f.BossDistance <= policy.WalkInStop) walkingIn = false;
        }
        else if (f.BossDistance > policy.EngageReach) walkingIn = true;
        return walkingIn;
    }

    /// <summary>
    /// Walks in a bow user whose attack permit has idled BowIdleSeconds, starting beyond
    /// EngageReach and stopping within WalkInStop or once no longer idle.
    /// </summary>
    private bool BowIdleWalk(in BossFightFacts f)
    {
        if (!policy.BowIdleWalkIn || float.IsNaN(f.BossDistance) || float.IsInfinity(f.BossDistance))
        {
            idleWalking = false;
            return false;
        }
        // An unknown distance and a disabled policy both clear the latch above.
        bool idle = f.PermitIdleSeconds >= policy.BowIdleSeconds;
        if (idleWalking)
        {
            if (!idle || f.BossDistance <= policy.WalkInStop) idleWalking = false;
        }
        else if (idle && f.BossDistance > policy.EngageReach) idleWalking = true;
        return idleWalking;
    }

    /// <summary>
    /// Keeps the unsighted clock and StallElapsed.
    /// </summary>
    private void TrackSight(in BossFightFacts f, double now, double gap)
    {
        if (f.BossSeen) unsightedSince = double.NaN;
        else if (double.IsNaN(unsightedSince)) unsightedSince = now;
        // Boss health readings up to LostBossSeconds old still count toward progress.
        if (!float.IsNaN(f.BossHp) && (f.BossSeen || f.BossSeenAgo <= LostBossSeconds))
        {
            // A drop of StagnationBossGain below the reference zeroes StallElapsed; a rise of the
            // same size only lifts the reference, so later progress is measured from the healed
            // value.
            if (float.IsNaN(stallRefHp) || f.BossHp <= stallRefHp - policy.StagnationBossGain)
            {
                stallRefHp = f.BossHp;
                StallElapsed = 0;
            }
            else if (f.BossHp >= stallRefHp + policy.StagnationBossGain) stallRefHp = f.BossHp;
        }
        // Stall time grows while approaching, or engaging an unseen boss, except while clearing
        // adds or rescuing.
        if ((Mode == BossMode.Approach || (Mode == BossMode.Engage && !f.BossSeen))
            && !f.ClearingAdds && !rescueOn) StallElapsed += gap;
    }
    private bool SightWalk(in BossFightFacts f)
        => policy.UnsightedApproach && !f.BossSeen;
    /// <summary>
    /// For example walks at 10 s and 13 s count once; another at 19 s, more than 5 s later, counts
    /// again.
    /// </summary>
    private void NoteUnsightedWalk(double now)
    {
        if (now - unsightedWalkAt > UnsightedEpisodeGap) UnsightedWalks++;
        unsightedWalkAt = now;
    }
    private double UnsightedFor(double now)
        => double.IsNaN(unsightedSince) ? 0 : Math.Max(0, now - unsightedSince);

    /// <summary>
    /// StallCallsOff turns on the stall abort; StallElapsed reaching StallSeconds fires it.
    /// </summary>
    private bool StallExpired()
        => policy.StallCallsOff && StallElapsed >= policy.StallSeconds;
    private BossFightOrder AbortStalled(double now)
    {
        // Marks the abort as a stall so callers can tell it from a NoProgress abort after
        // stagnation.
        StallAbort = true;
        return Abort(now, BossAbortCause.NoProgress, "no_progress");
    }
    /// <summary>The abort was the boss-stall guard rather than a game reason.</summary>
    public bool StallAbort { get; private set; }
    /// <summary>
    /// For a melee-first NPC with a positive standoff: for example SafeDistance 20, standoff 8 and
    /// EatMinBossDistance 10 give min(20, max(8, 12)) = 12.
    /// </summary>
    private float SafeFor(in BossFightFacts f)
        => !f.MeleeFirst || !(f.Standoff > 0) ? policy.SafeDistance
            : Math.Min(policy.SafeDistance, Math.Max(f.Standoff, policy.EatMinBossDistance + 2));

    /// <summary>
    /// Fight-through resumes lower, for example retreatAt 0.375 and ThroughResumeHealth 0.5 give
    /// 0.5, never above ResumeHealth.
    /// </summary>
    private float GoHealth(in BossFightFacts f)
        => f.FightThrough
            ? Math.Min(policy.ResumeHealth, Math.Max(policy.ThroughResumeHealth, retreatAt + 0.1f))
            : policy.ResumeHealth;

    /// <summary>
    /// With DotAware, health is judged after the damage over time still to come.
    /// </summary>
    private float EffectiveHealth(in BossFightFacts f)
        => policy.DotAware ? BossDot.Effective(f.Hp, f.DotLeft) : f.Hp;

    /// <summary>
    /// Eating and resting both keep at least the boss's melee reach plus margin away.
    /// </summary>
    private float EatMin(in BossFightFacts f)
        => Math.Max(policy.EatMinBossDistance, Reach(in f));
    private float RestMin(in BossFightFacts f)
        => Math.Max(policy.RestMinBossDistance, Reach(in f));

    // The boss's melee reach plus the policy's margin; zero when unknown.
    private float Reach(in BossFightFacts f)
        => f.BossMeleeReach > 0 && !float.IsNaN(f.BossMeleeReach) && !float.IsInfinity(f.BossMeleeReach)
            ? f.BossMeleeReach + policy.ReachMargin : 0;

    /// <summary>
    /// Recomputes cloud and shore state for this tick after saving last tick's flags for episode
    /// counting.
    /// </summary>
    private void TrackHazards(in BossFightFacts f, double now)
    {
        wasLeavingCloud = leavingCloudNow;
        wasCloudWait = cloudWaitNow;
        wasShoreWait = shoreWaitNow;
        wasWaterExit = waterExitNow;
        leavingCloudNow = cloudWaitNow = shoreWaitNow = waterExitNow = false;
        // A cloud counts only under CloudStepOut, while active, with a finite positive radius and
        // a known distance.
        bool cloudLiveNow = policy.CloudStepOut && f.CloudActive && f.CloudRadius > 0
            && !float.IsNaN(f.CloudRadius) && !float.IsInfinity(f.CloudRadius)
            && !float.IsNaN(f.CloudDistance);
        // A cloud is honoured for at most CloudHoldMaxSeconds after it was first seen; after that
        // it is ignored until it clears, which resets cloudSince.
        if (!cloudLiveNow) cloudSince = double.NaN;
        else if (double.IsNaN(cloudSince)) cloudSince = now;
        cloudLive = cloudLiveNow && now - cloudSince <= policy.CloudHoldMaxSeconds;
        // The NPC counts as inside with CloudMargin added; the boss only inside the bare radius.
        npcInCloud = cloudLive && f.CloudDistance < f.CloudRadius + policy.CloudMargin;
        bossInCloud = cloudLive && f.BossSeen
            && !float.IsNaN(f.CloudBossDistance) && f.CloudBossDistance < f.CloudRadius;
        shoreWait = policy.ShoreFight && f.BossSeen && f.BossSwimming && !f.NpcSwimming;
    }
    /// <summary>
    /// Hold back while the boss is in a cloud the NPC is outside, or swims off shore; a rescue
    /// overrides both.
    /// </summary>
    private bool HazardHold
        => !rescueOn && ((bossInCloud && !npcInCloud) || shoreWait);
    /// <summary>
    /// Leaving water comes before leaving a cloud; each escape runs and is counted once per
    /// episode.
    /// </summary>
    private BossFightOrder? HazardEscape(BossMode mode, in BossFightFacts f)
    {
        if (policy.ShoreFight && f.NpcSwimming)
        {
            waterExitNow = true;
            if (!wasWaterExit) WaterExits++;
            return Order(mode, false, BossMove.ToDryGround, true, false, BossAbortCause.None, "out_of_water");
        }
        if (npcInCloud)
        {
            leavingCloudNow = true;
            if (!wasLeavingCloud) CloudStepOuts++;
            return Order(mode, false, BossMove.OutOfCloud, true, false, BossAbortCause.None, "leave_cloud");
        }
        return null;
    }

    private BossFightOrder HoldOrder(BossMode mode, in BossFightFacts f, bool bowShoots)
    {
        string why = NoteHold();
        return Order(mode, bowShoots && f.BowReady, BossMove.None, false, false, BossAbortCause.None, why);
    }

    /// <summary>
    /// Callers reach this only under HazardHold, so a hold that is not a boss-in-cloud wait is a
    /// shore wait.
    /// </summary>
    private string NoteHold()
    {
        if (bossInCloud && !npcInCloud)
        {
            cloudWaitNow = true;
            if (!wasCloudWait) CloudWaits++;
            return "wait_cloud";
        }
        shoreWaitNow = true;
        if (!wasShoreWait) ShoreWaits++;
        return "wait_shore";
    }

    /// <summary>
    /// Melee permit with hysteresis between MeleeEngageReach and MeleeLeaveReach; an unseen boss
    /// clears it.
    /// </summary>
    private bool MeleePermitHeld(in BossFightFacts f)
    {
        if (!f.BossSeen) { meleePermit = false; return false; }
        if (meleePermit)
        {
            if (f.BossDistance > policy.MeleeLeaveReach) meleePermit = false;
        }
        else if (f.BossDistance <= policy.MeleeEngageReach) meleePermit = true;
        return meleePermit;
    }

    /// <summary>
    /// Decides whether to stay and kill a nearby summon, bounded in time with a cooldown; strike
    /// mode, for a permitted melee NPC, uses its own reaches and time limit.
    /// </summary>
    private bool SummonNear(in BossFightFacts f, double now, bool strike = false)
    {
        float reach = strike ? policy.SummonStrikeReach : policy.SummonReach;
        float leave = strike ? policy.SummonStrikeLeaveReach : policy.SummonLeaveReach;
        // True when the summon count fell since the previous call; in strike mode a running stay
        // then measures against reach instead of leave.
        bool newcomer = f.SummonCount < strikeSeenCount;
        strikeSeenCount = f.SummonCount;
        // A stay also needs the cooldown over and, in strike mode, health not too low by
        // RootStayHurt.
        bool near = f.SummonCount > 0
            && f.SummonNearest <= ((summonHeld && !(strike && newcomer)) ? leave : reach)
            && now >= summonBlockedUntil
            && (!strike || !RootStayHurt(f));
        if (!near)
        {
            summonHeld = false;
            summonSince = double.NaN;
            return false;
        }
        // The first tick of a stay starts its clock and counts it.
        if (double.IsNaN(summonSince))
        {
            summonSince = now;
            SummonStays++;
        }
        else if (now - summonSince >= (strike && !f.SummonsBoxedIn
            ? policy.SummonStrikeMaxSeconds : policy.SummonMaxSeconds))
        {
            // A stay longer than its limit ends and blocks new stays for SummonCooldownSeconds;
            // strike mode uses SummonStrikeMaxSeconds unless boxed in.
            summonBlockedUntil = now + policy.SummonCooldownSeconds;
            summonHeld = false;
            summonSince = double.NaN;
            return false;
        }
        summonHeld = true;
        return true;
    }

    /// <summary>
    /// For example SummonStayHealth 0.4 and SummonStayResume 0.1: a new stay needs health 0.5 or
    /// more, a running one lasts down to 0.4; boxed in, health does not matter.
    /// </summary>
    private bool RootStayHurt(in BossFightFacts f)
        => !f.SummonsBoxedIn
            && f.Hp < policy.SummonStayHealth + (summonHeld ? 0 : policy.SummonStayResume);

    private void TrackSummons(in BossFightFacts f, double now)
    {
        // summonHot latches within SummonReach and clears beyond SummonLeaveReach.
        if (f.SummonCount > 0 && f.SummonNearest <= (summonHot ? policy.SummonLeaveReach : policy.SummonReach))
        {
            if (!summonHot) { summonHot = true; hotSince = now; }
        }
        else { summonHot = false; hotSince = double.NaN; }
        rootsHit = f.SummonCount > 0 && f.SummonNearest <= policy.SummonHitReach;
        if (rootsHit) rootReachAt = now;
        if (f.SummonCount > 0) summonSeenAt = now;
        // A fall in the count is stored with its size; with 8 slots the oldest drop is
        // overwritten.
        if (f.SummonCount < lastSummonCount)
        {
            goneAt[goneHead] = now;
            goneCount[goneHead] = lastSummonCount - f.SummonCount;
            goneHead = (goneHead + 1) % goneAt.Length;
            summonGoneAt = now;
        }
        lastSummonCount = f.SummonCount;
    }
    /// <summary>
    /// Sums the summon drops within SummonGoneSeconds.
    /// </summary>
    private int SummonsGone(double now)
    {
        int total = 0;
        for (int index = 0; index < goneAt.Length; index++)
            if (goneCount[index] > 0 && now - goneAt[index] <= policy.SummonGoneSeconds)
                total += goneCount[index];
        return total;
    }

    private bool CrowdCallsOff(in BossFightFacts f, double now)
    {
        // Recently vanished summons are subtracted from the other enemies; the crowd clock does
        // not run in Heal.
        if (f.OtherEnemies - SummonsGone(now) <= policy.MaxOtherEnemies || Mode == BossMode.Heal)
        {
            excessSince = double.NaN;
            CrowdSeconds = 0;
            return false;
        }
        if (double.IsNaN(excessSince)) excessSince = now;
        CrowdSeconds = now - excessSince;
        // Summons count as attached while any exist or for SummonGoneSeconds after one was last
        // seen or vanished.
        bool attached = f.SummonCount > 0
            || now - Math.Max(summonSeenAt, summonGoneAt) <= policy.SummonGoneSeconds;
        // Attached summons and health above retreatAt + OtherEnemiesHealthy switch to the summon
        // clock, for example 30 s instead of 10 s if those are the policy values.
        double clock = attached && f.Hp > retreatAt + policy.OtherEnemiesHealthy
            ? policy.OtherEnemiesSummonSeconds : policy.OtherEnemiesSeconds;
        return CrowdSeconds >= clock;
    }

    private bool ShouldEngage(in BossFightFacts f)
        => f.BossDistance <= EngageReachFor(f);

    /// <summary>
    /// Resting between shots in place needs a ranged NPC with a ready bow and a seen boss at least
    /// RestMin away.
    /// </summary>
    private bool CanRestInPlace(in BossFightFacts f)
        => policy.PaceShots && f.BowReady && !f.MeleeFirst && f.BossSeen
            && f.BossDistance >= RestMin(in f);

    /// <summary>
    /// Shot pacing latch: starts when stamina falls below ShootStamina between attacks, ends at
    /// ShootResumeStamina.
    /// </summary>
    private bool PaceShot(in BossFightFacts f)
    {
        if (!CanRestInPlace(in f)) { shotRest = false; return false; }
        if (shotRest)
        {
            if (f.Sp >= policy.ShootResumeStamina) shotRest = false;
        }
        else if (f.Sp < policy.ShootStamina && !f.AttackBusy) shotRest = true;
        return shotRest;
    }

    /// <summary>
    /// Engage decision chain: aborts and breakoffs first, then hazards, no-swing, outmatched and
    /// stagnation checks, lost sight, eating, movement, then the attack order. canEatNow here
    /// receives Update's eatReady, so meals respect the cooldown.
    /// </summary>
    private BossFightOrder EngageStep(in BossFightFacts f, double now, float dps, bool canEatNow, double dwell)
    {
        // Absolute health, to compare with damage per second.
        float hp = f.Hp * f.MaxHealth;
        if (SurvivalBreach(f, canEatNow)) return Abort(now, BossAbortCause.Survival, "survival_floor");
        // A guard reason keeps the NPC in: it suppresses the emergency, low-health, low-stamina
        // and no-swing breakoffs and becomes the order's reason when health or stamina is at the
        // retreat line.
        string? guard = CommanderGuard(f) ?? StandGuard(f, now);
        bool throughNow = f.FightThrough;
        // Emergency when the recent damage rate would kill within DeathHorizon seconds, for
        // example 60 health against 15 per second with a horizon of 4.
        bool emergency = guard == null && dps > 0 && hp <= dps * policy.DeathHorizon;
        bool low = guard == null && EffectiveHealth(f) <= retreatAt;
        // In fight-through mode an emergency or low health is met by eating or drinking in place
        // when CanLiftInPlace allows; ThroughStays counts each stretch once.
        bool lifting = throughNow && (emergency || low) && CanLiftInPlace(f, now);
        if (lifting && !wasThroughStay) ThroughStays++;
        wasThroughStay = lifting;
        // ThroughLethal counts breakoffs forced while fight-through was on.
        if (emergency && !lifting)
        {
            if (throughNow) ThroughLethal++;
            Set(BossMode.Disengage, now);
            return DisengageOrder(f, canEatNow, "emergency_damage");
        }
        // low_hp_poisoned means raw health is still above the line and only the damage over time
        // puts it below.
        if (low && !lifting)
        {
            if (throughNow) ThroughLethal++;
            Set(BossMode.Disengage, now);
            return DisengageOrder(f, canEatNow, f.Hp <= retreatAt ? "low_hp" : "low_hp_poisoned");
        }
        // A ranged NPC that can rest in place paces shots instead of breaking off for stamina.
        if (guard == null && !throughNow && f.Sp <= policy.RetreatStamina && !CanRestInPlace(in f))
        {
            staminaBreakoff = true;
            Set(BossMode.Disengage, now);
            staminaBreakoff = false;
            return DisengageOrder(f, canEatNow, "low_stamina");
        }
        // An escape closes the bow window with the reopen delay.
        var escape = HazardEscape(BossMode.Engage, in f);
        if (escape != null)
        {
            CloseBow(now);
            return escape.Value;
        }
        // A nearby hazard breaks off without eating.
        if (f.HazardNear)
        {
            Set(BossMode.Disengage, now);
            return DisengageOrder(f, false, "hazard");
        }
        // Breaks off when the NPC has not swung for NoSwingSeconds, is below NoSwingBelowHealth
        // and took at least NoSwingDamage of its max health over the longer of the two windows.
        if (guard == null && !throughNow && policy.NoSwingBreakoff && !rescueOn
            && f.IdleSeconds >= policy.NoSwingSeconds && f.Hp < policy.NoSwingBelowHealth
            && RecentDamage(now, Math.Max(policy.DamageWindow, policy.NoSwingSeconds)) >= policy.NoSwingDamage * f.MaxHealth)
        {
            Set(BossMode.Disengage, now);
            return DisengageOrder(f, canEatNow, "no_swing");
        }
        // Otherwise a melee-first NPC idle too long walks back toward the boss; the counter rises
        // on each tick this applies.
        if (guard == null && policy.NoSwingBreakoff && policy.NoSwingReapproach && !rescueOn && f.MeleeFirst
            && f.BossSeen && f.IdleSeconds >= policy.NoSwingSeconds)
        {
            NoSwingReapproaches++;
            return Order(BossMode.Engage, false, BossMove.TowardBoss, false, false, BossAbortCause.None, "no_swing_reapproach");
        }
        // Clearing adds suspends the outmatched judgement by closing its window.
        if (f.ClearingAdds)
        {
            outWindowStart = double.NaN;
            outLastTick = double.NaN;
        }
        else if (f.BossSeen && Outmatched(f, now)) return Abort(now, BossAbortCause.Outmatched, "outmatched");

        // While clearing adds the stagnation clock is held at now with the current boss health.
        if (f.ClearingAdds)
        {
            stagnationStart = now;
            if (!float.IsNaN(f.BossHp)) stagnationBossHp = f.BossHp;
        }
        else if (f.BossSeen)
        {
            TrackProgress(f, now);
            // A loss of StagnationBossGain restarts the stagnation clock; after StagnationSeconds
            // without it, the fight aborts unless the progress ring shows enough gain.
            if (f.BossHp < stagnationBossHp - policy.StagnationBossGain || double.IsNaN(stagnationStart))
            {
                stagnationBossHp = f.BossHp; stagnationStart = now;
            }
            else if (now - stagnationStart >= policy.StagnationSeconds && !ProgressContinues(f, now)) return Abort(now, BossAbortCause.NoProgress, "no_progress");
        }
        if (!f.BossSeen && !rescueOn && StallExpired()) return AbortStalled(now);
        // Boss lost for a while: walk back toward him in Approach.
        if (!f.BossSeen && f.BossSeenAgo > LostBossSeconds)
        {
            // During a rescue the NPC keeps running toward the boss instead of falling back to
            // Approach.
            if (rescueOn) return Order(BossMode.Engage, false, BossMove.TowardBoss, true, false, BossAbortCause.None, "rescue_commander");
            Set(BossMode.Approach, now);
            var unseen = Order(Mode, false, BossMove.TowardBoss, false, false, BossAbortCause.None, "boss_unseen");
            unseen.IntoSight = SightWalk(f);
            if (unseen.IntoSight) NoteUnsightedWalk(now);
            return unseen;
        }
        // Unseen for UnsightedSeconds: walk toward the boss, unless a due meal comes first; hot
        // summons override the meal.
        if (policy.UnsightedApproach && !f.BossSeen && !rescueOn
            && UnsightedFor(now) >= policy.UnsightedSeconds
            && (!canEatNow || !(f.Hp <= eatAt) || summonHot))
        {
            NoteUnsightedWalk(now);
            var walk = Order(BossMode.Engage, false, BossMove.TowardBoss,
                f.MeleeFirst && f.Sp >= policy.MeleeRunStamina, false, BossAbortCause.None, "boss_unseen");
            walk.IntoSight = true;
            return walk;
        }

        // Eat at the eat line when the boss is unseen, beyond EatMin or not attacking, and nothing
        // is hitting: summons in hit reach or a volley in fight-through mode, hot summons
        // otherwise.
        bool eatNow = canEatNow && f.Hp <= eatAt
            && (!f.BossSeen || f.BossDistance >= EatMin(in f) || !f.BossInAttack)
            && !(throughNow ? rootsHit || BossVolley.Threat(in f) : summonHot);
        // Fight-through may also top up food between boss attacks.
        bool upkeep = !eatNow && throughNow && ThroughUpkeep(f, now, canEatNow);
        bool eat = eatNow || upkeep;
        if (eat)
        {
            lastEat = now;
            EatOrders++;
            if (upkeep) MaintenanceMeals++;
        }
        // Make room when the commander is within YieldDistance and the boss targets him.
        BossMove move = f.CommanderPresent && f.CommanderDistance <= policy.YieldDistance && f.BossTargetsCommander ? BossMove.YieldToCommander : BossMove.None;
        bool idleWalk = false;
        bool meleeFirst = f.MeleeFirst;
        bool meleePermit = meleeFirst && MeleePermitHeld(in f);
        // Melee permit switches SummonNear into strike mode.
        bool kill = SummonNear(in f, now, meleePermit);
        // Fight-through with summons boxed in and in hit reach is a cornered heal.
        if (throughNow && f.SummonsBoxedIn && rootsHit)
        {
            corneredNow = true;
            if (!wasCornered) CorneredHeals++;
        }
        // A permitted melee NPC steps out of the summon ring when a summon is in strike reach but
        // no stay is allowed, either during cooldown or when too hurt.
        bool strikeMove = meleePermit && !kill
            && f.SummonCount > 0 && f.SummonNearest <= policy.SummonStrikeReach
            && (now < summonBlockedUntil || RootStayHurt(f));
        if (meleeFirst)
        {
            // Without permit a melee-first NPC closes in, unless within MeleeStop or the boss is
            // mid-attack within MeleeLeaveReach; CloseIn beyond EngageReach, TowardBoss nearer.
            if (move == BossMove.None && (f.BossSeen || rescueOn) && !meleePermit && !kill
                && f.BossDistance > policy.MeleeStop && !(f.BossInAttack && f.BossDistance <= policy.MeleeLeaveReach))
                move = f.BossDistance > policy.EngageReach ? BossMove.CloseIn : BossMove.TowardBoss;
        }
        else if (move == BossMove.None && (f.BossSeen || rescueOn) && WalkIn(in f))
        {
            move = BossMove.TowardBoss;
            idleWalk = idleWalking;
        }
        // Counts each idle walk-in once, comparing with the previous tick.
        if (idleWalk && !wasIdleWalking) IdleWalkIns++;
        wasIdleWalking = idleWalk;
        // During a rescue, press in when behind the boss, or when farther from the boss than
        // PressInStop and than the commander's distance to it less PressInMargin.
        if (move == BossMove.None && rescueOn && f.BossSeen && f.BossTargetsCommander
            && (f.NpcBehindBoss || (f.BossDistance > policy.PressInStop
                && f.BossDistance > f.CommanderBossDistance - policy.PressInMargin)))
            move = BossMove.PressIn;
        if (move == BossMove.None && strikeMove) move = BossMove.AwayFromSummons;
        bool rest = PaceShot(f);
        // Attacks are allowed when not eating or pacing and either ranged, melee-permitted or
        // killing a summon.
        bool stayAndShoot = !eat && !rest && (!meleeFirst || meleePermit || kill);
        string? hazardWhy = null;
        // A hazard hold cancels forward moves and, unless killing a summon, suppresses attacks
        // without a ready bow.
        if (HazardHold)
        {
            if (move is BossMove.TowardBoss or BossMove.CloseIn or BossMove.PressIn)
                move = BossMove.None;
            if (!kill && !f.BowReady) stayAndShoot = false;
            if (!kill && !eat) hazardWhy = NoteHold();
        }

        // Runs toward the boss during a rescue; a melee-first NPC runs its close or escape moves
        // only with MeleeRunStamina.
        bool run = (rescueOn && move is BossMove.TowardBoss or BossMove.PressIn)
            || (meleeFirst && move is BossMove.TowardBoss or BossMove.CloseIn or BossMove.AwayFromSummons
                && f.Sp >= policy.MeleeRunStamina);
        // The bow window is only for a melee-first NPC that is not rescuing or eating; otherwise
        // it is closed.
        bool bowWindow = meleeFirst && !rescueOn && !eat && BowWindowStep(f, now);
        if (!meleeFirst || rescueOn || eat) CloseBow(now);

        // Reason precedence: guard at the retreat line, eating, rescue, hazard hold, shot pacing,
        // summon kill, leaving the root ring, bow window, closing in, then plain fight.
        var result = Order(BossMode.Engage, stayAndShoot, move, run,
            eat, BossAbortCause.None,
            guard != null && (f.Hp <= retreatAt || f.Sp <= policy.RetreatStamina) ? guard
            : eat ? (upkeep ? "upkeep_in_fight" : "eat_in_fight")
            : rescueOn ? "rescue_commander"
            : hazardWhy ?? (rest ? "rest_for_shot"
            : kill ? (meleePermit ? "kill_root_in_reach" : "kill_summon")
            : strikeMove && move == BossMove.AwayFromSummons ? "leave_root_ring"
            : bowWindow ? "bow_window"
            : meleeFirst && !meleePermit ? "close_in"
            : "fight"));
        if (kill) result.Target = BossTarget.Summon;
        result.Upkeep = upkeep;
        result.BowWindow = bowWindow;
        // Only a TowardBoss move from the bow idle rule walks into sight, and it renames a plain
        // fight.
        result.IntoSight = idleWalk && move == BossMove.TowardBoss;
        if (result.IntoSight && result.Why == "fight") result.Why = "idle_walk_in";
        return result;
    }
    // The bow window: opens inside [BowEnter..BowMax], holds inside
    // [BowLeaveMin..BowStay], never with summons close.
    private bool BowWindowStep(in BossFightFacts f, double now)
    {
        // Any missing precondition, including hot summons, closes an open window with the reopen
        // delay.
        if (!policy.BowWindow || !f.BowReady || !f.BossSeen || float.IsNaN(f.BossDistance) || summonHot)
        {
            CloseBow(now);
            return false;
        }
        float distance = f.BossDistance;
        // Opens within [BowEnter, BowMax] and holds within [BowLeaveMin, BowStay].
        bool distanceOk = bowOpen ? distance >= policy.BowLeaveMin && distance <= policy.BowStay
            : distance >= policy.BowEnter && distance <= policy.BowMax;
        // Stamina must reach BowStamina to open and BowStayStamina to hold; health must stay above
        // retreatAt + BowHealthMargin.
        bool staminaOk = f.Sp >= (bowOpen ? policy.BowStayStamina : policy.BowStamina) && f.Hp > retreatAt + policy.BowHealthMargin;
        if (!distanceOk || !staminaOk) { CloseBow(now); return false; }
        if (bowOpen)
        {
            // A window held for BowMaxSeconds closes as spent, with the longer cooldown.
            if (now - bowOpenSince >= policy.BowMaxSeconds)
            {
                CloseBow(now, spent: true);
                return false;
            }
            return true;
        }
        // Opening also needs the block over and a known boss speed.
        if (now < bowBlockedUntil || !f.BossSpeedKnown || float.IsNaN(f.BossSpeed)) return false;
        float speed = Math.Max(0, f.BossSpeed);
        // For example 25 away, BowReachMargin 5 and speed 4 give 5 s before the boss arrives;
        // below BowMinSpeed the time is infinite.
        double eta = speed < policy.BowMinSpeed ? double.PositiveInfinity
            : Math.Max(0, distance - policy.BowReachMargin) / speed;
        // The window opens only when that time is at least BowLullSeconds.
        if (eta < policy.BowLullSeconds) return false;
        bowOpen = true;
        bowOpenSince = now;
        BowWindows++;
        return true;
    }

    private void CloseBow(double now, bool spent = false)
    {
        if (!bowOpen) return;
        bowOpen = false;
        bowOpenSince = double.NaN;
        // Max keeps a longer block in place, so a reopen delay cannot shorten a pending cooldown.
        bowBlockedUntil = Math.Max(bowBlockedUntil, now + (spent ? policy.BowCooldownSeconds : policy.BowReopenSeconds));
    }

    /// <summary>
    /// Top-up meals only when the diet wants one, eating is ready, the caller's lull holds, and no
    /// summons, cloud or volley threaten.
    /// </summary>
    private bool MaintenanceEat(in BossFightFacts f, bool canEatNow, bool lull)
        => policy.MaintainFood && f.DietWants && canEatNow && lull && !summonHot && !npcInCloud && !BossVolley.Threat(in f);

    /// <summary>
    /// Fight-through heals in place with meads, or with food that can be eaten now or could be
    /// within ThroughDietMemory seconds.
    /// </summary>
    private bool CanLiftInPlace(in BossFightFacts f, double now)
        => f.HealMeads > 0
            || (f.FoodUnits > 0 && (f.CanEat
                || now - lastCouldEatAt <= policy.ThroughDietMemory));

    /// <summary>
    /// Fight-through top-ups also need a seen boss, no adds being cleared, ThroughEatQuiet since
    /// the boss's last attack and no hazard hold.
    /// </summary>
    private bool ThroughUpkeep(in BossFightFacts f, double now, bool canEatNow)
        => policy.MaintainFood && f.DietWants && canEatNow && !rescueOn && f.BossSeen
            && !f.ClearingAdds
            && now - lastBossAttackAt >= policy.ThroughEatQuiet && !summonHot && !npcInCloud
            && !BossVolley.Threat(in f) && !HazardHold;

    /// <summary>
    /// For example a known worst hit of 0.25 gives 0.3, then clamped between SurvivalFloor and
    /// SurvivalCeiling.
    /// </summary>
    private float SurvivalAt()
        => Math.Min(policy.SurvivalCeiling, Math.Max(policy.SurvivalFloor, knownWorstHit * 1.2f));
    private bool SurvivalBreach(in BossFightFacts f, bool canEatNow)
    {
        // A breach needs a seen boss inside SafeFor and effective health at or below SurvivalAt;
        // meads or a ready meal beyond EatMin avert it.
        if (!f.BossSeen || f.BossDistance >= SafeFor(f) || EffectiveHealth(f) > SurvivalAt()) return false;
        if (f.HealMeads > 0) return false;
        return !(canEatNow && f.BossDistance >= EatMin(in f));
    }

    /// <summary>
    /// Judges the fight in windows of OutmatchedWindowSeconds and aborts after OutmatchedFutile
    /// futile windows in a row.
    /// </summary>
    private bool Outmatched(in BossFightFacts f, double now)
    {
        // A bad cycle trend, from RecordEntry, aborts at once.
        if (cycleTrendBad) return true;
        // The first call only opens a window.
        if (double.IsNaN(outWindowStart)) { OpenWindow(f, now); return false; }
        // Time with hot summons accrues in steps clamped to 2 s.
        double gap = double.IsNaN(outLastTick) ? 0 : Math.Min(2, Math.Max(0, now - outLastTick));
        outLastTick = now;
        if (summonHot) outHotSeconds += gap;
        if (now - outWindowStart < policy.OutmatchedWindowSeconds) return false;
        // For example the boss losing 0.01 against OutmatchedBossGain 0.03 while the NPC lost 0.2
        // of max health against OutmatchedMinLoss 0.15 makes the window futile.
        float bossGained = outWindowBossHp - f.BossHp;
        float npcLost = f.MaxHealth > 0 ? (outWindowNpcHp - f.Hp * f.MaxHealth) / f.MaxHealth : 0;
        // A window with summons hot for OutmatchedSummonShare of its length neither counts as
        // futile nor clears the run, unless the boss lost enough.
        bool horde = policy.OutmatchedSummonShare > 0
            && outHotSeconds >= policy.OutmatchedSummonShare * (now - outWindowStart);
        if (bossGained >= policy.OutmatchedBossGain) outFutile = 0;
        else if (!horde)
        {
            if (npcLost >= policy.OutmatchedMinLoss) outFutile++;
            else outFutile = 0;
        }
        // Each judged window is followed at once by the next.
        OpenWindow(f, now);
        return outFutile >= policy.OutmatchedFutile;
    }

    private void TrackProgress(in BossFightFacts f, double now)
    {
        // hurtSince marks when health fell below ProgressHealthy; recovery clears it.
        if (f.Hp >= policy.ProgressHealthy || float.IsNaN(f.Hp)) hurtSince = double.NaN;
        else if (double.IsNaN(hurtSince)) hurtSince = now;
        if (float.IsNaN(f.BossHp)) return;
        // Samples are at least a hundredth of the window apart, for example 0.6 s for a 60 s
        // window, which bounds how fast the ring fills.
        if (progressCount > 0 && now - progressAt[(progressHead - 1 + ProgressCapacity) % ProgressCapacity] < policy.ProgressWindowSeconds / 100.0) return;
        progressAt[progressHead] = now; progressHp[progressHead] = f.BossHp;
        progressHead = (progressHead + 1) % ProgressCapacity;
        if (progressCount < ProgressCapacity) progressCount++;
    }

    // The newest sample at least a window old is the baseline.
    private bool ProgressContinues(in BossFightFacts f, double now)
    {
        // The reported progress values are cleared first so they describe only this check.
        ProgressGain = ProgressNeed = 0; ProgressSpan = 0; ProgressNearKillJudged = false;
        // Health below ProgressHealthy for ProgressHurtSeconds vetoes the progress rescue.
        ProgressHurt = !double.IsNaN(hurtSince) && now - hurtSince >= policy.ProgressHurtSeconds;
        if (progressCount == 0 || float.IsNaN(f.BossHp)) return false;
        ProgressNearKillJudged = NearKill(f);
        double window = ProgressNearKillJudged ? policy.ProgressNearKillWindowSeconds : policy.ProgressWindowSeconds;
        // Oldest sample slot in the ring, with the capacity added to keep the index positive.
        int oldestIndex = (progressHead - progressCount + ProgressCapacity) % ProgressCapacity;
        int baseline = oldestIndex;
        // Scans oldest to newest, keeping the last sample at least a window old; if none is that
        // old the oldest sample is the baseline.
        for (int index = 0; index < progressCount; index++)
        {
            int sample = (oldestIndex + index) % ProgressCapacity;
            if (now - progressAt[sample] < window) break;
            baseline = sample;
        }
        ProgressGain = progressHp[baseline] - f.BossHp;
        ProgressSpan = now - progressAt[baseline];
        // Need scales with span, floored at a quarter: window 30 s, span 15 s and ProgressMinGain
        // 0.04 give 0.02; spans under 7.5 s need 0.01.
        ProgressNeed = policy.ProgressMinGain * (float)Math.Max(0.25, Math.Min(1, ProgressSpan / window));
        bool saved = !ProgressHurt && ProgressGain > 0 && ProgressGain >= ProgressNeed;
        // ProgressSaved stays true until Reset once any check passes.
        if (saved) ProgressSaved = true;
        return saved;
    }
    // The boss is low after having been well.
    private bool NearKill(in BossFightFacts f)
        => !float.IsNaN(bossPeakHp) && !float.IsNaN(f.BossHp)
            && f.BossHp <= policy.ProgressNearKill
            && bossPeakHp - f.BossHp >= policy.ProgressNearKillLoss;
    /// <summary>
    /// Starts a new outmatched window from the current boss and NPC health, with the summon time
    /// cleared.
    /// </summary>
    private void OpenWindow(in BossFightFacts f, double now)
    {
        outWindowStart = now; outWindowBossHp = f.BossHp;
        outWindowNpcHp = f.Hp * f.MaxHealth; outHotSeconds = 0; outLastTick = now;
    }

    /// <summary>
    /// Reasons to hold in Engage for the commander: a running rescue, drawing aggro while the boss
    /// is on him alone, or holding because he blocks the retreat.
    /// </summary>
    private string? CommanderGuard(in BossFightFacts f)
    {
        if (rescueOn && f.CommanderPresent && f.Hp > policy.CommanderGuardFloor) return "rescue_commander";
        // The other two need the commander within CommanderGuardDistance, a seen boss and NPC
        // health above CommanderGuardFloor.
        if (!f.CommanderPresent || !f.BossSeen || f.Hp <= policy.CommanderGuardFloor
            || f.CommanderDistance > policy.CommanderGuardDistance)
            return null;
        if (f.BossTargetsCommander && !f.BossTargetsNpc)
            return "draw_aggro";
        if (f.RetreatBlocked)
            return "hold_commander_in_the_way";
        return null;
    }

    /// <summary>
    /// Reasons to stand: at the area edge, or within the stand-ground time after a failed chase
    /// while above CommanderGuardFloor.
    /// </summary>
    private string? StandGuard(in BossFightFacts f, double now)
    {
        if (!f.BossSeen) return null;
        if (f.RetreatAtEdge) return "hold_area_edge";
        if (now < standUntil && f.Hp > policy.CommanderGuardFloor)
            return "stand_ground";
        return null;
    }

    /// <summary>
    /// Detects a retreat that is not opening distance: no ChaseGainMeters gained over the best
    /// distance for ChaseGiveUpSeconds.
    /// </summary>
    private bool ChaseStalled(in BossFightFacts f, double now)
    {
        if (!f.BossSeen) { chaseSince = double.NaN; return false; }
        // A gain resets the best distance and the clock; losing sight cancels the chase.
        if (double.IsNaN(chaseSince) || f.BossDistance >= chaseBestDistance + policy.ChaseGainMeters)
        {
            chaseBestDistance = f.BossDistance; chaseSince = now; return false;
        }
        return now - chaseSince >= policy.ChaseGiveUpSeconds;
    }

    private BossFightOrder DisengageOrder(in BossFightFacts f, bool canEatNow, string why)
    {
        // Eating in retreat needs the eat line, distance beyond EatMin and no hot summons or
        // cloud.
        bool eatNow = canEatNow && f.Hp <= eatAt && (!f.BossSeen || f.BossDistance >= EatMin(in f))
            && !summonHot && !npcInCloud;
        bool maintenance = !eatNow && MaintenanceEat(in f, canEatNow,
            !f.BossSeen || f.BossDistance >= SafeFor(f));
        bool eat = eatNow || maintenance;
        if (eat) { lastEat = f.Now; EatOrders++; if (maintenance) MaintenanceMeals++; }
        // Inside SafeFor, or a melee-first NPC beyond its standoff, retreats away from the boss
        // rather than toward a commander within 60.
        bool safeHoldsChase = f.BossSeen && f.BossDistance < SafeFor(f);
        bool insideStandoff = f.MeleeFirst && f.Standoff > 0 && f.BossSeen && f.BossDistance >= f.Standoff;
        BossMove move = f.CommanderPresent && f.CommanderDistance <= 60f && !safeHoldsChase && !insideStandoff
            ? BossMove.TowardCommander : BossMove.AwayFromBoss;
        // Eating stands still; running is skipped while eating or for a low_stamina breakoff.
        var result = Order(BossMode.Disengage, false, eat ? BossMove.None : move, !eat && why != "low_stamina", eat, BossAbortCause.None, why);
        result.Upkeep = maintenance;
        return result;
    }

    /// <summary>
    /// Disengage chain: survival abort, move to Heal once safe, guard re-engage, chase failure,
    /// time limit, then keep retreating. canEatNow receives Update's eatReady.
    /// </summary>
    private BossFightOrder DisengageStep(in BossFightFacts f, double now, bool canEatNow, double dwell, float dps)
    {
        // Safe means the boss is unseen or at least SafeFor away.
        bool safe = !f.BossSeen || f.BossDistance >= SafeFor(f);
        if (!safe && SurvivalBreach(f, canEatNow)) return Abort(now, BossAbortCause.Survival, "survival_floor");
        // After MinDwell in a safe spot the NPC switches to healing.
        if (safe && dwell >= policy.MinDwell) { Set(BossMode.Heal, now); return HealOrder(f, canEatNow, now, "out_of_reach"); }
        string? guard = safe ? null : CommanderGuard(in f);
        // A guard reason sends the NPC back in after MinDwell; a melee-first NPC runs EngageStep
        // with the guard as reason, a ranged one attacks and walks in if WalkIn says so.
        if (guard != null && dwell >= policy.MinDwell)
        {
            Set(BossMode.Engage, now);
            if (f.MeleeFirst)
            {
                var back = EngageStep(f, now, dps, canEatNow, 0);
                if (back.Mode == BossMode.Engage) back.Why = guard;
                return back;
            }
            return Order(BossMode.Engage, true, WalkIn(in f) ? BossMove.TowardBoss : BossMove.None, false, false, BossAbortCause.None, guard);
        }
        if (!safe)
        {
            // Cannot get away: at the area edge, or the chase stalled.
            string? chase = f.RetreatAtEdge ? "area_edge"
                : ChaseStalled(f, now) ? "chase_no_gain" : null;
            if (chase != null)
            {
                // Below the retreat line with no way to heal and not at the edge, the NPC aborts
                // instead of standing.
                if (!f.RetreatAtEdge && !f.CanEat && f.HealMeads == 0 && f.Hp < retreatAt)
                    return Abort(now, f.FoodUnits == 0 ? BossAbortCause.OutOfFood : BossAbortCause.Exhausted,
                        f.FoodUnits == 0 ? "chased_without_food" : "chased_and_weak");
                // Cannot get away: stand and fight where we are.
                standUntil = now + policy.StandGroundSeconds;
                // The chase clock restarts so the next retreat measures a fresh chase.
                chaseSince = double.NaN;
                Set(BossMode.Engage, now);
                var back = EngageStep(f, now, dps, canEatNow, 0);
                if (back.Mode == BossMode.Engage) back.Why = chase;
                return back;
            }
        }
        // After DisengageMaxSeconds the retreat aborts only when health is still below the retreat
        // line.
        if (dwell >= policy.DisengageMaxSeconds)
        {
            if (f.FoodUnits == 0 && f.Hp < retreatAt) return Abort(now, BossAbortCause.OutOfFood, "chased_without_food");
            if (f.Hp < retreatAt) return Abort(now, BossAbortCause.Exhausted, "chased_and_weak");
        }
        return DisengageOrder(f, canEatNow, "keep_retreating");
    }

    /// <summary>
    /// Resting is clear with no rest threat or volley and the boss unseen, beyond RestChaseClear,
    /// or beyond RestBossClear while not on the NPC.
    /// </summary>
    private bool RestClear(in BossFightFacts f)
        => !f.RestThreatened && !BossVolley.Threat(in f)
            && (!f.BossSeen || f.BossDistance >= policy.RestChaseClear
                || (f.BossDistance >= policy.RestBossClear && !f.BossTargetsNpc));

    /// <summary>
    /// Whether a rest at the fire could go ahead this tick, using the same gates as RestOrder.
    /// </summary>
    private bool RestFeasible(in BossFightFacts f, double now)
    {
        if (!policy.RestAtFire || f.FightThrough || !f.RestFire || f.RestUnavailable || summonHot
            || now < restBlockedUntil) return false;
        // Walking to the fire is also vetoed when a volley blocks the walk.
        if (!f.AtRestFire && !f.RestRunning && BossVolley.RestWalkBlocked(policy, in f)) return false;
        // Before reaching the fire only the walk matters; at the fire or with the rest running,
        // RestClear decides.
        bool stable = !f.AtRestFire && !f.RestRunning || RestClear(in f);
        // A rest already sitting needs only stability; a new one needs health below
        // RestBelowHealth and budget left.
        if (!double.IsNaN(restSince)) return stable;
        return f.Hp < policy.RestBelowHealth && RestBudget(f) && stable;
    }

    /// <summary>
    /// Builds and plain rests have separate budgets: for example 4 rests with 1 build leave 3 plain
    /// rests against MaxRests.
    /// </summary>
    private bool RestBudget(in BossFightFacts f)
        => f.RestBuild ? RestBuilds < policy.MaxRestBuilds : Rests - RestBuilds < policy.MaxRests;

    // Every healing order tries the rest at the fire first.
    private BossFightOrder HealOrder(in BossFightFacts f, bool canEatNow, double now, string why)
        => RestOrder(in f, canEatNow, now, out var order) ? order
            : PlainHealOrder(in f, canEatNow, now, why);

    /// <summary>
    /// Heal order that eats below ResumeHealth when ready, otherwise tops up under MaintenanceEat.
    /// </summary>
    private BossFightOrder PlainHealOrder(in BossFightFacts f, bool canEatNow, double now,
        string why, bool rootsOutOfReach = false)
    {
        // rootsOutOfReach lets the held-out-of-reach heal eat despite hot summons.
        bool eatNow = canEatNow && f.Hp < policy.ResumeHealth && (!summonHot || rootsOutOfReach)
            && !npcInCloud;
        bool maintenance = !eatNow && MaintenanceEat(in f, canEatNow,
            !f.BossSeen || f.BossDistance >= SafeFor(f));
        bool eat = eatNow || maintenance;
        if (eat) { lastEat = now; EatOrders++; if (maintenance) MaintenanceMeals++; }
        var result = Order(BossMode.Heal, false, BossMove.None, false, eat, BossAbortCause.None, why);
        result.Upkeep = maintenance;
        return result;
    }

    // Walk to the fire, then sit at it until healed. False when no
    // rest is possible; the caller then heals by food alone.
    private bool RestOrder(in BossFightFacts f, bool canEatNow, double now, out BossFightOrder order)
    {
        order = default;
        // Disabled, fight-through, no fire, unavailable, hot summons or a pending block all leave
        // the caller to heal with food.
        if (!policy.RestAtFire || f.FightThrough || !f.RestFire || f.RestUnavailable || summonHot
            || now < restBlockedUntil) return false;
        bool sitting = !double.IsNaN(restSince);
        // restBuilding follows the facts until sitting starts, then stays set once a build was
        // seen, so the build budget and retry delay cover the whole rest.
        if (!sitting) restBuilding = f.RestBuild;
        else if (f.RestBuild) restBuilding = true;
        if (sitting)
        {
            // A sit that runs out of its budget ends and blocks resting for the matching retry
            // time.
            double budget = restBuilding
                ? policy.RestBuildMaxSeconds : policy.RestMaxSeconds;
            if (now - restSince >= budget)
            {
                restBlockedUntil = now + (restBuilding
                    ? policy.RestBuildRetrySeconds : policy.RestRetrySeconds);
                restSince = double.NaN; restFeasible = restBuilding = false;
                return false;
            }
            // A sit ends once health reaches the larger of RestHealthFloor and ResumeHealth and
            // stamina reaches RestStaminaFloor.
            if (f.Hp >= Math.Max(policy.RestHealthFloor, policy.ResumeHealth)
                && f.Sp >= policy.RestStaminaFloor)
            { restSince = double.NaN; restFeasible = restBuilding = false; return false; }
        }
        else if (f.Hp >= policy.RestBelowHealth || !RestBudget(in f)) return false;
        // Not yet at the fire: walk to it.
        if (!f.AtRestFire && !f.RestRunning)
        {
            // A volley blocking the walk holds it off without a block timer; each hold episode is
            // counted once.
            if (BossVolley.RestWalkBlocked(policy, in f))
            {
                restWalkSince = double.NaN;
                restVolleyHeld = true;
                if (!wasRestVolleyHeld) RestVolleyHolds++;
                return false;
            }
            // A walk longer than RestWalkMaxSeconds gives up and blocks resting for the retry
            // time.
            if (double.IsNaN(restWalkSince)) restWalkSince = now;
            else if (now - restWalkSince >= policy.RestWalkMaxSeconds)
            {
                restBlockedUntil = now + (restBuilding
                    ? policy.RestBuildRetrySeconds : policy.RestRetrySeconds);
                restWalkSince = double.NaN;
                restFeasible = false;
                restBuilding = false;
                return false;
            }
            restWalking = true;
            order = Order(BossMode.Heal, false, BossMove.ToRestFire, true, false,
                BossAbortCause.None, BossVolley.Threat(in f)
                    ? "walk_to_fire_under_volley"
                    : restBuilding ? "walk_to_rest_site" : "walk_to_fire");
            return true;
        }
        // At the fire but not clear: wait, and let the caller heal with food; HealStep reports
        // this as healing_at_fire.
        if (!RestClear(in f)) { restAtFireWait = true; return false; }
        // The first sitting tick starts the rest clock and counts the rest, and the build if any.
        if (double.IsNaN(restSince))
        {
            restSince = now;
            restWalkSince = double.NaN;
            Rests++;
            if (restBuilding) RestBuilds++;
        }
        restSitting = true;
        // While sitting, eat whenever ready and below ResumeHealth.
        bool eatNow = canEatNow && f.Hp < policy.ResumeHealth;
        bool maintenance = !eatNow && MaintenanceEat(in f, canEatNow, true);
        bool eat = eatNow || maintenance;
        if (eat) { lastEat = now; EatOrders++; if (maintenance) MaintenanceMeals++; }
        order = Order(BossMode.Heal, false, BossMove.None, false, eat, BossAbortCause.None,
            f.RestBuild ? "build_rest_fire" : "rest_at_fire");
        order.Rest = true;
        order.Upkeep = maintenance;
        return true;
    }

    /// <summary>
    /// Heal chain: boss follows, progress tracking, hazard escapes, rest, resume, summon handling,
    /// volley exit, timeouts, then food. canEatNow receives Update's eatReady.
    /// </summary>
    private BossFightOrder HealStep(in BossFightFacts f, double now, bool foodAvailable, bool canEatNow, double dwell)
    {
        // A boss inside 0.6 of SafeFor that targets the NPC turns healing back into a retreat.
        if (f.BossSeen && f.BossDistance < SafeFor(f) * 0.6f && f.BossTargetsNpc)
        {
            Set(BossMode.Disengage, now);
            return DisengageOrder(f, canEatNow, "boss_followed");
        }
        // The heal clock restarts only when health climbs 0.02 above the best seen, so stalled
        // healing trips HealMaxSeconds.
        if (double.IsNaN(healProgressAt) || f.Hp >= healBestHp + 0.02f) { healBestHp = f.Hp; healProgressAt = now; }
        // DoT aware: ticks show up as a falling floor below recovered hp.
        if (policy.DotAware && f.DotLeft > 0) { healBestHp = Math.Min(healBestHp, f.Hp); healProgressAt = now; }
        // Hazard escapes precede every healing order.
        var escape = HazardEscape(BossMode.Heal, in f);
        // Escapes, rests and summon handling all restart the heal clock, so they do not count as
        // slow healing.
        if (escape != null) { healProgressAt = now; return escape.Value; }
        if (RestOrder(in f, canEatNow, now, out var restOrder))
        {
            healProgressAt = now;
            return restOrder;
        }
        // Healed: back to Approach once effective health reaches GoHealth, stamina ResumeStamina
        // and MinDwell has passed.
        if (EffectiveHealth(f) >= GoHealth(f) && f.Sp >= policy.ResumeStamina && dwell >= policy.MinDwell)
        {
            Set(BossMode.Approach, now);
            var healed = Order(Mode, false, HazardHold ? BossMove.None : BossMove.TowardBoss,
                    false, false, BossAbortCause.None, "healed");
            healed.IntoSight = SightWalk(f);
            return healed;
        }
        if (summonHot)
        {
            healProgressAt = now;
            bool rootAttached = f.SummonCount > 0 && f.SummonNearest <= policy.SummonHitReach;
            // A running volley exit takes priority while summons are hot.
            if (volleyExitOn)
            {
                var step = VolleyExitOrder(in f, now, false);
                if (step != null) return step.Value;
            }
            // Under HoldOutOfReach, with no summon in hit reach, the NPC heals in place and may
            // start a volley exit.
            if (policy.HoldOutOfReach && !rootAttached)
            {
                heldNow = true;
                if (!wasHeld) HeldHeals++;
                var step = VolleyExitOrder(in f, now, true);
                if (step != null) return step.Value;
                return PlainHealOrder(in f, canEatNow, now, "held_out_of_reach", true);
            }
            // Otherwise it tries to get away from the summons for SummonEscapeSeconds after they
            // turned hot, unless boxed in.
            if (!f.SummonsBoxedIn && now - hotSince < policy.SummonEscapeSeconds)
                return Order(BossMode.Heal, false, BossMove.AwayFromSummons, true, false, BossAbortCause.None, "leave_summons");
            // Then it fights from where it stands: the boss when within MeleeLeaveReach, the
            // summons otherwise.
            corneredNow = true;
            if (!wasCornered) CorneredHeals++;
            var reach = Order(BossMode.Heal, true, BossMove.None, false, false, BossAbortCause.None, "cornered_by_summons");
            reach.Target = f.BossSeen && f.BossDistance <= policy.MeleeLeaveReach
                ? BossTarget.Boss : BossTarget.Summon;
            return reach;
        }
        var volley = VolleyExitOrder(in f, now, true);
        if (volley != null)
        {
            healProgressAt = now;
            return volley.Value;
        }
        // A ranged NPC with stamina may keep shooting while healing if the boss is between 0.6 of
        // SafeDistance and KiteMaxDistance and health is above retreatAt + 0.05.
        bool kite = policy.KiteShots && f.BowReady && !f.MeleeFirst && f.BossSeen
            && f.BossDistance >= policy.SafeDistance * 0.6f
            && f.BossDistance <= policy.KiteMaxDistance
            && f.Hp > retreatAt + 0.05f && f.Sp >= policy.ShootResumeStamina;
        // Healing aborts after HealCeilingSeconds in Heal or HealMaxSeconds without progress; the
        // cause depends on whether food is left.
        if (dwell >= policy.HealCeilingSeconds || now - healProgressAt >= policy.HealMaxSeconds)
            return Abort(now, f.FoodUnits == 0 ? BossAbortCause.OutOfFood : BossAbortCause.Exhausted,
                f.FoodUnits == 0 ? "no_food_to_heal" : "healing_too_slow");
        var order = PlainHealOrder(in f, canEatNow, now, kite ? "healing_kite" : restAtFireWait ? "healing_at_fire" : "healing");
        if (kite) order.AllowAttack = true;
        return order;
    }

    // Step out of the boss's ranged band into his blind zone, bounded
    // in time with a cooldown after a give-up.
    private BossFightOrder? VolleyExitOrder(in BossFightFacts f, double now, bool mayBegin)
    {
        // Only for a melee-first NPC facing a boss with a positive standoff and ranged minimum at
        // a known distance; otherwise any exit is cleared.
        if (!policy.VolleyExit || !f.MeleeFirst || !(f.Standoff > 0) || !(f.BossRangedMin > 0)
            || !f.BossSeen || float.IsNaN(f.BossDistance) || float.IsInfinity(f.BossDistance))
        {
            volleyExitOn = wasVolleyExit = false;
            volleyExitSince = double.NaN;
            return null;
        }
        // Beyond the standoff plus slack the NPC stands in the boss's ranged band.
        float clear = f.Standoff + policy.VolleyExitSlack;
        if (volleyExitOn)
        {
            // An exit ends once inside the clear distance, or when the boss stops targeting the
            // NPC or is not visible.
            if (f.BossDistance <= clear || !f.BossTargetsNpc || !f.BossVisible)
            {
                volleyExitOn = false;
                volleyExitSince = double.NaN;
            }
            else if (now - volleyExitSince >= policy.VolleyExitMaxSeconds)
            {
                // An exit that runs VolleyExitMaxSeconds gives up and blocks new exits for the
                // cooldown.
                volleyExitOn = false;
                volleyExitSince = double.NaN;
                volleyBlockedUntil = now + policy.VolleyExitCooldownSeconds;
            }
        }
        else if (mayBegin && now >= volleyBlockedUntil
            && f.BossDistance > clear && f.BossDistance <= policy.VolleyExitReach
            && BossVolley.Threat(f))
        {
            // When the path is blocked, an exit still starts if damage landed in the current
            // window more than RootDamageGrace after a summon was last in hit reach.
            if (!f.VolleyPathBlocked || DamageSince(now,
                Math.Max(now - policy.DamageWindow, rootReachAt + RootDamageGrace)) > 0)
            {
                volleyExitOn = true;
                volleyExitSince = now;
            }
        }
        // Each exit episode is counted once on its first tick.
        if (!volleyExitOn) { wasVolleyExit = false; return null; }
        if (!wasVolleyExit) VolleyExits++;
        wasVolleyExit = true;
        return Order(BossMode.Heal, false, BossMove.ToBlindZone, true, false,
            BossAbortCause.None, "leave_volley");
    }

    /// <summary>
    /// The cause is stored before Set so the order and AbortCause agree; Set closes engaged time
    /// and counts the transition.
    /// </summary>
    private BossFightOrder Abort(double now, BossAbortCause cause, string why)
    {
        AbortCause = cause;
        Set(BossMode.Abort, now);
        return Order(BossMode.Abort, false, BossMove.None, false, false, cause, why);
    }

    /// <summary>
    /// Fills the seven core order fields; callers set Target, Upkeep, BowWindow, IntoSight and Rest
    /// afterwards where needed.
    /// </summary>
    private static BossFightOrder Order
        (BossMode mode, bool attack, BossMove move, bool run, bool eat, BossAbortCause abort, string why)
        => new() {Mode = mode, AllowAttack = attack, Move = move, Run = run, Eat = eat, Abort = abort, Why = why};
}
