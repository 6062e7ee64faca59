/*
 * Runs one companion's night. Each pass it picks or claims a bed, walks her to it, pins her lying
 * on it and stands her up again, or it holds a night guard or doze post instead, and afterwards it
 * gives a morning report. Tick is the entry point: it limits work to a 0.1 s poll, gathers world
 * facts into input structs, hands them to BedSleepSession, NightGuardSession and the rules
 * classes, then applies their decisions to the body. Two holds on a bed are kept apart. One is the
 * ownership loan in leaseBed, which writes her as owner over the network and later restores the
 * earlier owner. The other is a short entry in the shared static lease table, which keeps two
 * companions off the same bed. Claims are asynchronous: TryClaim sends the owner write, and
 * ResolveClaim confirms it on later passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.BedSleep;
using Altarex.Valheim.LivingCompanion.Core.Death;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Tonight, then: find a bed by intent, walk to it, and rest.
///
/// A companion never claims a bed a player put there and never takes the bed of the player's spawn point.
/// She rests in a bed she claimed for herself, or in a free one she may take, or not at all.
/// </summary>
internal sealed class CompanionBedSleep
{
    /// <summary>
    /// Decision work runs at most once per 0.1 s of accumulated frame time; only the pin at the top
    /// of TickCore runs every frame.
    /// </summary>
    private const float PollSeconds = 0.1f;
    /// <summary>
    /// Shortest gap between two bed searches in TickCore; ChooseBed pushes the next search out to
    /// five seconds when it finds nothing.
    /// </summary>
    private const double ScanSeconds = 1.0;
    /// <summary>
    /// Gap between the searches around her home made by EvaluateRoutine, so the routine check does
    /// not scan for pieces on every poll.
    /// </summary>
    private const double HomeScanSeconds = 5.0;
    /// <summary>
    /// How long a SetOwner write may take to show in the bed's owner field before ResolveClaim
    /// gives up; KeepLease also waits this long after claimAskedAt before dropping a table lease.
    /// </summary>
    private const double ClaimLandSeconds = 4.0;
    /// <summary>
    /// Cap on beds handed to BedChoiceRules in one search; PickBed stops listing once sixteen are
    /// in, and NearestOtherBed sizes its list with it.
    /// </summary>
    private const int MaximumBeds = 16;

    private readonly CompanionHumanoid body;
    private readonly BedSleepSession session = new BedSleepSession();
    private readonly NightGuardSession guard = new NightGuardSession();
    private readonly GuardWarnings warnings = new GuardWarnings();
    /// <summary>
    /// Reused buffers. PickBed clears and refills pieces, candidates and beds on each call, and a
    /// candidate's Id is its index in beds.
    /// </summary>
    private readonly List<Piece> pieces = new List<Piece>(64);
    private readonly List<BedCandidate> candidates = new List<BedCandidate>(16);
    private readonly List<Bed> beds = new List<Bed>(16);
    /// <summary>
    /// Filled by the death watch's threat scan in TickGuard; the distance of its first entry is
    /// read as the nearest threat.
    /// </summary>
    private readonly List<DeathThreat> threats = new List<DeathThreat>(8);
    /// <summary>
    /// Static, so every companion in the process shares one table. Entries are keyed by a bed's
    /// instance id, held by a body's instance id (Holder) and taken for 45 seconds at a time. This
    /// is separate from the ownership loan in leaseBed.
    /// </summary>
    internal static readonly BedLeaseTable Leases = new BedLeaseTable();
    private ZNetView cachedView;
    private CompanionAI ai;
    /// <summary>
    /// The bed she is using or claiming. ChosenUsable decides whether it still counts: the object
    /// is alive, intact and owned by her owner id.
    /// </summary>
    private Bed chosen;
    /// <summary>
    /// A bed whose SetOwner write has been sent but not yet seen in its owner field; ResolveClaim
    /// settles it one way or the other.
    /// </summary>
    private Bed pendingClaim;
    private double claimAskedAt;
    private double nextScan;
    private double nextHomeScan;
    private double nextGuardScan;
    private double reportAt;
    /// <summary>
    /// The last-command value taken as the reference while she is awake and off guard; a different
    /// value later means a command came in during the night.
    /// </summary>
    private long commandBaseline;
    private bool baselineSet;
    /// <summary>
    /// poll is reset at each decision pass; accumulated sums the same frames and is handed on as
    /// elapsed.
    /// </summary>
    private float poll;
    private float accumulated;
    private bool fixtureInBed;
    /// <summary>
    /// True while the per-frame pin holds her on lieAnchor; StandUp clears it after one last
    /// placement.
    /// </summary>
    private bool pinned;
    private bool collisionsIgnored;
    private bool routineDriven;
    private bool leaseHeld;
    private bool wasThreat;
    private bool reportPending;
    private bool damagedTonight;
    private bool breakfastAsked;
    private Vector3 lieAnchor;
    private Vector3 guardPost;
    private Quaternion lieRotation;
    private BedSleepPhase reportedPhase;
    private Collider[] bodyColliders;
    private Collider[] bedColliders;
    private readonly RaycastHit[] reachHits = new RaycastHit[24];
    /// <summary>
    /// Cache of the colliders of the bed last measured by SampleReach, rebuilt when the walk target
    /// changes.
    /// </summary>
    private Bed reachBed;
    private Collider[] reachColliders;
    /// <summary>
    /// Instance id of the bed held in the shared lease table; together with leaseHeld it tracks the
    /// table entry, not the ownership loan.
    /// </summary>
    private int leasedBed;
    private int threatEvents;
    private double sleptSeconds;
    private double guardSeconds;
    private RoutineSleepReason routineReason;
    private bool ordered;
    private bool forceWake;
    /// <summary>
    /// NaN means no other bed was found near the commander. It is refreshed at most twice a second
    /// and reset when a loan begins.
    /// </summary>
    private float otherBedDistance = float.NaN;
    /// <summary>
    /// Unscaled time until which Tick does nothing after a failure.
    /// </summary>
    private float faultUntil;
    /// <summary>
    /// Starts far in the past, so RecentDamage, which needs a health drop within 3 s, stays false
    /// until she is really hurt.
    /// </summary>
    private double lastDamageAt = -100.0;
    /// <summary>
    /// -1 marks that no sample has been taken, so the first reading can never count as damage.
    /// </summary>
    private float lastHealth = -1f;
    private string arrivalNote = "";

    // A bed she claimed is a loan: it is given back when the visit is over. `leaseAt` is when it was taken.
    private Bed leaseBed;
    private Bed routineBed;
    private BedClaimRecord leaseRecord;
    private double leaseAt;
    private double nextSweep;
    private double nextOtherBedScan;
    /// <summary>
    /// Whether the commander was already in bed when the loan began, passed to the loan rules on
    /// each pass.
    /// </summary>
    private bool leaseCommanderInBed;
    private bool wasHolding;
    private bool dozeAvailable;
    private bool dozing;
    private bool lastPlayerBedNearby;
    private Vector3 dozePos;
    private Vector3 lastPlayerBedPos;
    /// <summary>
    /// Time the player bed for a doze was last seen; TickGuard accepts it for ten seconds.
    /// </summary>
    private double dozeSeen;
    private double orderedAt = double.NegativeInfinity;
    /// <summary>
    /// Negative infinity means no suppression: any current time is past it.
    /// </summary>
    private double suppressUntil = double.NegativeInfinity;

    internal string Last { get; private set; } = "";

    internal BedSleepPhase Phase => session.Phase;
    internal BedStandReason LastStand => session.LastStand;
    internal int Sleeps => session.Sleeps;
    internal int Stands => session.Stands;
    /// <summary>
    /// True while the session has her body in a bed phase; TickCore compares it across passes to
    /// notice when a sleep ends.
    /// </summary>
    internal bool HoldsBody => session.HoldsBody;
    internal bool GuardActive => guard.Active;
    /// <summary>
    /// Dozing counts only while the guard session is active; the flag alone can outlive the duty.
    /// </summary>
    internal bool Dozing => dozing && guard.Active;
    /// <summary>
    /// The second test uses the engine's own boolean, which is false for a destroyed object even
    /// when the C# reference is not null.
    /// </summary>
    internal bool LeaseHeld => leaseBed != null && !(!leaseBed);
    internal GuardPhase GuardPhase => guard.Phase;
    internal int GuardDuties => guard.Duties;
    internal RoutineSleepReason RoutineReason => routineReason;
    internal bool RoutineDriven => routineDriven;
    internal bool OrderActive => ordered;
    internal bool Lying => body.BedFlagRaised;
    internal bool AnimatorReady => body.BedAnimatorReady;

    /// <summary>
    /// Null unless the chosen bed is alive, intact and still owned by her id.
    /// </summary>
    internal Bed ClaimedBed => chosen != null && !(!chosen) && ChosenUsable() ? chosen : null;

    internal CompanionBedSleep(CompanionHumanoid body)
    {
        this.body = body;
    }

    /// <summary>
    /// Test hook: while set, the commander counts as in bed and the night counts as sleepable.
    /// </summary>
    internal void FixtureSetCommanderInBed(bool inBed)
    {
        fixtureInBed = inBed;
    }

    internal static Vector3 BedLieAnchor(Bed bed)
    {
        return bed.GetSpawnPoint();
    }

    /// <summary>
    /// Returns 0 when the bed has no valid network view; 0 is also the value of a free bed, so such
    /// a bed reads as free.
    /// </summary>
    internal static long ReadOwner(Bed bed)
    {
        ZNetView view = bed != null ? bed.GetComponent<ZNetView>() : null;
        if (view == null || !view.IsValid())
        {
            return 0;
        }

        return view.GetZDO().GetLong(ZDOVars.s_owner, 0L);
    }

    internal static string ReadOwnerName(Bed bed)
    {
        ZNetView view = bed != null ? bed.GetComponent<ZNetView>() : null;
        if (view == null || !view.IsValid())
        {
            return "";
        }

        return view.GetZDO().GetString(ZDOVars.s_ownerName, "");
    }

    /// <summary>
    /// A bed is intact when it is active and enabled, has a valid network view, and has either no
    /// WearNTear or health above zero.
    /// </summary>
    internal static bool Intact(Bed bed)
    {
        if (bed == null || !bed.isActiveAndEnabled)
        {
            return false;
        }

        ZNetView view = bed.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            return false;
        }

        WearNTear wear = bed.GetComponent<WearNTear>();
        return wear == null || wear.GetHealthPercentage() > 0f;
    }

    // Runtime language, with the Russian and the English text of the key as the two choices.
    private static string Text(string key)
    {
        return CompanionLocalization.Text(key, BedSleepTexts.Text(key, true), BedSleepTexts.Text(key, false));
    }

    // What the status line should read, in the runtime language.
    internal string StatusLine
    {
        get
        {
            // The guard or doze line comes first while a duty runs; otherwise the key follows the
            // session phase.
            if (guard.Active)
            {
                return Text(dozing ? "bed.doze.stand" : "bed.guard.start");
            }

            BedSleepPhase p = session.Phase;
            // A walk started by her own routine gets its own text; a phase with no status key
            // gives an empty line.
            string key = p == BedSleepPhase.Walking && routineDriven ? "bed.routine.going" : BedSleepTexts.StatusKey(p);
            return key.Length > 0 ? Text(key) : "";
        }
    }

    /// <summary>
    /// Where she is walking: the spawn point of the chosen bed.
    /// </summary>
    internal bool TryGetWalkTarget(out Vector3 target)
    {
        target = default(Vector3);
        // Only while walking and while the chosen bed object exists; in every other case the
        // caller gets false and a zero vector.
        if (session.Phase != BedSleepPhase.Walking || chosen == null || !chosen)
        {
            return false;
        }

        target = chosen.GetSpawnPoint();
        return true;
    }

    internal bool TryGetGuardPost(out Vector3 post, out bool walk)
    {
        // The post is handed out even when no duty runs; only the return value says whether it is
        // in use, and walk is true only in the ToPost phase.
        post = guardPost;
        walk = guard.Phase == GuardPhase.ToPost;
        return guard.Active;
    }

    /// <summary>
    /// Take a bed for her own, as BedClaimRules.Decide allows. Never the bed of the player's spawn point.
    /// </summary>
    internal bool TryClaim(Bed bed, out string reason)
    {
        reason = "";
        if (bed == null)
        {
            reason = "no bed";
            return false;
        }

        ZNetView view = bed.GetComponent<ZNetView>();
        long commander = body.Commander;
        // An invalid view or a commander id of 0 rejects the claim before any ownership is read.
        if (view == null || !view.IsValid() || commander == 0)
        {
            reason = "bed object or commander is not valid";
            return false;
        }

        // Her owner id is derived from the commander's id, so every comparison with a bed's owner
        // uses this value.
        long companionId = BedClaimRules.NpcOwnerId(commander);
        long owner = ReadOwner(bed);
        // The bed of the player's spawn point is never claimed; checked before the owner-free path.
        if (IsPlayerSpawnBed(bed))
        {
            reason = "that is the bed of your spawn point; I never claim it";
            return false;
        }

        // Decide gets the current owner, her id, the claim-free setting and whether the bed is
        // intact. Any decision not handled here falls through to the claim path below.
        switch (BedClaimRules.Decide(owner, companionId, BedSleepSettings.ClaimFreeBed, Intact(bed)))
        {
            case BedClaimDecision.AlreadyMine:
                if (leaseBed != bed)
                {
                    // She is using a different bed: the old loan goes back and this one becomes the loan.
                    if (leaseBed != null)
                    {
                        ReleaseClaimLease(LeaseEnd.Superseded);
                    }

                    // A bed that is already hers gets a loan whose record has owner 0 and no name,
                    // since there is no earlier owner to note.
                    BeginLease(bed, new BedClaimRecord(0, ""), UnityEngine.Time.timeAsDouble);
                }
                chosen = bed;
                reason = "already mine";
                return true;
            case BedClaimDecision.TakenByOther:
                reason = "taken by owner " + owner;
                return false;
            case BedClaimDecision.Disabled:
                reason = "claiming is switched off";
                return false;
            case BedClaimDecision.Invalid:
                reason = "bed is not usable";
                return false;
            default:
                break;
        }

        if (leaseBed != null && leaseBed != bed)
        {
            // Taking another bed frees the loan on the old one.
            ReleaseClaimLease(LeaseEnd.Superseded);
        }

        // The record of the previous owner is put down before the write.
        BeginLease(bed, new BedClaimRecord(owner, ReadOwnerName(bed)), UnityEngine.Time.timeAsDouble);

        // SetOwner takes the owner and its name.
        view.InvokeRPC("SetOwner", new object[] { companionId, BedClaimRules.BedName(body.GetHoverName()) });
        // The write is only requested here. True is returned at once, and ResolveClaim later
        // checks whether the owner field turned into her id within ClaimLandSeconds.
        pendingClaim = bed;
        claimAskedAt = UnityEngine.Time.timeAsDouble;
        chosen = bed;
        reason = "claim requested";
        return true;
    }

    /// <summary>
    /// Hands back every bed within the radius that is owned by the commander's companion; returns how many.
    /// </summary>
    internal static int Release(long commander, Vector3 center, float radius)
    {
        // Sets owner 0 and an empty name straight away. It does not touch any companion's loan or
        // lease-table entry, and a bed without a valid view is skipped and not counted.
        List<Piece> found = new List<Piece>(32);
        int released = 0;
        Piece.GetAllPiecesInRadius(center, radius, found);
        long companionId = BedClaimRules.NpcOwnerId(commander);
        foreach (Piece p in found)
        {
            Bed b = p != null ? p.GetComponent<Bed>() : null;
            if (b == null || ReadOwner(b) != companionId)
            {
                continue;
            }

            ZNetView view = b.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                view.InvokeRPC("SetOwner", new object[] { 0L, "" });
                released++;
            }
        }

        return released;
    }

    /// <summary>
    /// Whether her commander is in a bed right now; the fixture flag counts as in bed.
    /// </summary>
    private bool CommanderInBedNow()
    {
        // The fixture flag short-cuts the check; otherwise only the live local commander's InBed
        // counts.
        if (!fixtureInBed)
        {
            Player p = Commander();
            return p != null && p.InBed();
        }

        return true;
    }

    /// <summary>
    /// Start a loan from now, noting whether the commander was in bed when it was taken.
    /// </summary>
    private void BeginLease(Bed bed, BedClaimRecord record, double now)
    {
        leaseBed = bed;
        leaseRecord = record;
        leaseAt = now;
        // The commander's state at the moment of the claim is kept, so the loan rules can tell
        // going to bed later from being in bed already.
        leaseCommanderInBed = CommanderInBedNow();
        // Forgets the previous loan's other-bed reading, so the first TickClaimLease pass measures
        // afresh.
        otherBedDistance = float.NaN;
        nextOtherBedScan = 0;
    }

    private static bool TryPlayerSpawn(out Vector3 spawn)
    {
        spawn = default(Vector3);
        // Without a game instance, a profile or a custom spawn point there is no spawn to protect,
        // and false comes back.
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile == null || !profile.HaveCustomSpawnPoint())
        {
            return false;
        }

        spawn = profile.GetCustomSpawnPoint();
        return true;
    }

    private static bool IsPlayerSpawnBed(Bed bed)
    {
        Vector3 spawn;
        // A bed is the spawn bed when its spawn point lies within 1 m, in 3D, of the profile's
        // custom spawn point. For example 0.6 m away matches and 1.2 m does not.
        return bed != null && TryPlayerSpawn(out spawn) && Vector3.Distance(bed.GetSpawnPoint(), spawn) < 1f;
    }

    private void TickClaimLease(double now, bool endedNow, Player commander)
    {
        if (leaseBed == null)
        {
            return;
        }

        if (!leaseBed)
        {
            // Destroyed or gone with its object: nothing of hers is there to give back.
            leaseBed = null;
            return;
        }

        // The loan is judged against her id, whether the bed is now owned by her, free, or owned
        // by someone else.
        long companionId = BedClaimRules.NpcOwnerId(body.Commander);
        long owner = ReadOwner(leaseBed);

        // Where the player is and where they are heading feed the give-back decision.
        Vector3 bedSurface = leaseBed.GetSpawnPoint();
        // Horizontal distance from the commander to the bed; NaN without a commander, which also
        // keeps the heading and nearer-bed checks off.
        float commanderFlat = commander != null ? Flat(commander.transform.position, bedSurface) : float.NaN;
        bool headingToBed = false;
        bool otherBedCloser = false;
        // Heading and nearer-bed checks are made only when the commander is within 3 m of the bed
        // surface; farther out both stay false.
        if (commander != null && commanderFlat <= 3f)
        {
            Vector3 velocity = commander.GetVelocity();
            headingToBed = BedClaimLeaseRules.HeadingToBed(velocity.x, velocity.z,
                bedSurface.x - commander.transform.position.x,
                bedSurface.z - commander.transform.position.z);

            // Another bed near the commander is looked for twice a second.
            if (now >= nextOtherBedScan)
            {
                nextOtherBedScan = now + 0.5;
                // The reading is cached in otherBedDistance between scans, so OtherBedCloser works
                // on a value up to half a second old.
                otherBedDistance = NearestOtherBed(commander.transform.position, leaseBed);
            }

            otherBedCloser = BedClaimLeaseRules.OtherBedCloser(commanderFlat, otherBedDistance);
        }

        // Owner is passed as true because TickCore returns before this call when this client does
        // not own her view; Fault is false because the fault path ends the loan on its own.
        BedClaimLeaseInput input = new BedClaimLeaseInput
        {
            Now = now,
            ClaimedAt = leaseAt,
            Pending = pendingClaim != null,
            Holding = session.HoldsBody,
            SessionEndedNow = endedNow,
            Dead = body.IsDead(),
            IdleMode = IdleMode,
            Owner = true,
            Fault = false,
            OwnerIsNpc = owner == companionId,
            OwnerIsFree = owner == 0,
            CommanderToBed = commanderFlat,
            CommanderHeadingToBed = headingToBed,
            CommanderNearerOtherBed = otherBedCloser,
            CommanderInBed = commander != null && commander.InBed(),
            CommanderInBedAtClaim = leaseCommanderInBed,
        };
        // Any result other than None ends the loan at once with that reason.
        LeaseEnd why = BedClaimLeaseRules.Evaluate(in input);

        if (why != LeaseEnd.None)
        {
            ReleaseClaimLease(why);
        }
    }

    /// <summary>
    /// The distance, across the ground, from 'from' to the nearest intact bed within four metres that is
    /// not the leased one; NaN when there is none.
    /// </summary>
    private static float NearestOtherBed(Vector3 from, Bed leased)
    {
        // A fresh list is made on each call, so this scan does not disturb the buffers PickBed
        // shares.
        List<Piece> found = new List<Piece>(MaximumBeds);
        Piece.GetAllPiecesInRadius(from, 4f, found);
        float distance = float.NaN;
        foreach (Piece p in found)
        {
            Bed b = p != null ? p.GetComponent<Bed>() : null;
            if (b == null || b == leased || !Intact(b))
            {
                continue;
            }

            // Only horizontal distance counts; a bed on the floor above at the same x and z gives
            // 0.
            float d = Flat(from, b.GetSpawnPoint());
            if (float.IsNaN(distance) || d < distance)
            {
                distance = d;
            }
        }

        return distance;
    }

    /// <summary>
    /// Give the leased bed back to the owner it had before she claimed it.
    /// </summary>
    private void ReleaseClaimLease(LeaseEnd why)
    {
        // leaseBed is cleared first, so the loan counts as ended even when the owner write below
        // cannot be made.
        Bed bed = leaseBed;
        leaseBed = null;

        // Whether she was in bed when the lease ended decides whether she says so.
        bool releasing = session.HoldsBody;

        // Only a live bed gets an owner written back; for a destroyed one the loan just ends.
        if (bed != null && bed)
        {
            ZNetView view = bed.GetComponent<ZNetView>();
            long companionId = BedClaimRules.NpcOwnerId(body.Commander);
            long restore;
            string restoreName;
            if (view != null && view.IsValid()
                && BedClaimLeaseRules.TryRestore(leaseRecord, ReadOwner(bed), companionId, out restore, out restoreName))
            {
                view.InvokeRPC("SetOwner", new object[] { restore, restoreName });
            }
            else
            {
                // The write could not be made now: the sweep tries again soon.
                nextSweep = Math.Min(nextSweep, UnityEngine.Time.timeAsDouble + 3.0);
            }

            // A chosen or pending claim on this bed must go too, or ChosenUsable and ResolveClaim
            // would keep working on a bed she has given back.
            if (chosen == bed)
            {
                chosen = null;
            }

            if (pendingClaim == bed)
            {
                pendingClaim = null;
            }
        }

        // The shared lease-table entry goes with the loan.
        ReleaseLease();

        if (why == LeaseEnd.Idle)
        {
            // Back to idle: no new search for at least thirty seconds.
            nextScan = Math.Max(nextScan, UnityEngine.Time.timeAsDouble + 30.0);
        }

        Last = "lease released: " + why.ToString();
        // She speaks only if she was in bed, and only for the two reasons that involve the player.
        if (releasing)
        {
            if (why == LeaseEnd.PlayerNear || why == LeaseEnd.PlayerInBed)
            {
                Say("bed.lease.player", Last);
            }
        }

        try
        {
            // Diagnostics must not break the release, so any exception is swallowed.
            CompanionDiagnostics.Record(body, "bed-lease", "released: " + why.ToString());
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The visit is over for good (the companion died or is being released): the guard stops and a loan
    /// taken in this visit is given back now.
    /// </summary>
    internal void ReleaseOnEnd(bool died)
    {
        try
        {
            // The guard and doze end first, so no duty outlives the visit even when there is no
            // loan.
            guard.Reset();
            dozing = false;

            if (leaseBed != null)
            {
                ReleaseClaimLease(died ? LeaseEnd.Died : LeaseEnd.NotOwner);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Every fifteen seconds, beds nearby that still carry a stale claim of hers are handed back, unless a
    /// loan or claim of hers is live.
    /// </summary>
    private void SweepStale(double now)
    {
        // nextSweep starts at 0, so the first enabled pass sweeps at once; ReleaseClaimLease can
        // pull the next sweep forward to within 3 s.
        if (now < nextSweep)
        {
            return;
        }

        nextSweep = now + 15.0;
        if (leaseBed != null || pendingClaim != null || session.HoldsBody || body.Commander == 0)
        {
            // A live loan is released by its own clock.
            return;
        }

        List<Piece> found = new List<Piece>(32);
        // Only beds within 40 m of her body are checked, and they are set free rather than given
        // back to any earlier owner.
        Piece.GetAllPiecesInRadius(body.transform.position, 40f, found);
        long companionId = BedClaimRules.NpcOwnerId(body.Commander);
        foreach (Piece p in found)
        {
            Bed b = p != null ? p.GetComponent<Bed>() : null;
            if (b == null)
            {
                continue;
            }

            // BedClaimLeaseRules.IsStale judges each bed's owner against her id; beds it does not
            // call stale are left alone.
            if (!BedClaimLeaseRules.IsStale(ReadOwner(b), companionId, false))
            {
                continue;
            }

            ZNetView view = b.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                view.InvokeRPC("SetOwner", new object[] { (long)0, "" });
                try
                {
                    CompanionDiagnostics.Record(body, "bed-lease", "stale claim handed back");
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// The commander said to sleep and there is no bed to take, but a player bed is close by: she stands
    /// near it instead.
    /// </summary>
    internal bool OrderDoze()
    {
        double now = UnityEngine.Time.timeAsDouble;
        BedChoice chose;
        // PickBed also refreshes lastPlayerBedNearby, so the second test reads the result of this
        // same search. A bed she can use or claim makes this return false, and the caller is left
        // to order a real sleep.
        if (PickBed(body.transform.position, true, now, out chose) != null || !lastPlayerBedNearby)
        {
            return false;
        }

        // The doze is set up as an order: it starts now, clears any wake suppression and allows a
        // search on the next pass.
        ordered = true;
        orderedAt = now;
        suppressUntil = double.NegativeInfinity;
        nextScan = 0;
        dozeAvailable = true;
        dozePos = lastPlayerBedPos;
        dozeSeen = now;
        return true;
    }

    /// <summary>
    /// After a build, she looks for a bed of her own around her home, unless she already has one.
    /// </summary>
    internal void ClaimAfterBuild()
    {
        // A claim in flight or a usable bed already chosen means there is nothing to do.
        if (pendingClaim != null || ChosenUsable())
        {
            return;
        }

        // Searches around her stored home, or around her when there is none, with claiming
        // allowed.
        ChooseBed(HomeOrSelf(), true);
    }

    internal void Tick(float dt)
    {
        // After a failure the whole component stays idle for 30 s of unscaled time.
        if (UnityEngine.Time.unscaledTime < faultUntil)
        {
            return;
        }

        try
        {
            TickCore(dt);
        }
        catch (Exception exception)
        {
            // The cooldown is set before the clean-up, so an exception during clean-up still keeps
            // Tick idle.
            faultUntil = UnityEngine.Time.unscaledTime + 30f;
            try
            {
                // Fail down to the vanilla body, not to a half-done sleep.
                pinned = false;
                body.BedLieLower();
                RestoreCollisions();
                session.Reset();
                guard.Reset();
                // The loan is given back with reason Fault, and then the table lease is released.
                ReleaseClaimLease(LeaseEnd.Fault);
                ReleaseLease();
                pendingClaim = null;
                ordered = false;
            }
            catch (Exception)
            {
            }

            try
            {
                CompanionDiagnostics.Record(body, "bed-sleep-error", exception.GetType().Name + ": " + exception.Message);
            }
            catch (Exception)
            {
            }
        }
    }

    private void TickCore(float dt)
    {
        // A zero, negative or non-finite frame time is ignored, so neither timer moves.
        if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f)
        {
            return;
        }

        if (cachedView == null)
        {
            cachedView = body.GetComponent<ZNetView>();
        }

        ZNetView view = cachedView;

        // While she lies, the owner holds the body in place every frame. Everything else below waits for
        // the poll timer.
        if (pinned && chosen != null && chosen && view != null && view.IsValid() && view.IsOwner())
        {
            body.BedPin(lieAnchor, lieRotation);
        }

        poll += dt;
        accumulated += dt;
        if (poll < PollSeconds)
        {
            return;
        }

        // elapsed is the whole time since the last pass; for example six frames of 0.02 s give
        // 0.12 s. It feeds the sleep and guard clocks.
        float elapsed = accumulated;
        poll = 0f;
        accumulated = 0f;

        // Only the client that owns her view runs the night. Elsewhere any sleep, loan or duty is
        // taken down, and nothing more is done.
        if (view == null || !(view.IsValid() && view.IsOwner()))
        {
            if (session.Phase != BedSleepPhase.Awake)
            {
                session.Reset();
                pinned = false;
                RestoreCollisions();
                ReleaseLease();
            }
            if (leaseBed != null)
            {
                // She is no longer the owner of the companion.
                ReleaseClaimLease(LeaseEnd.NotOwner);
            }

            if (guard.Active)
            {
                guard.Reset();
                dozing = false;
            }
            return;
        }

        bool enabled = BedSleepSettings.Enabled;
        double now = UnityEngine.Time.timeAsDouble;
        Player commander = Commander();
        // With bed sleep disabled the commander never counts as in bed, so neither the guard nor
        // the fallback search can start.
        bool commanderInBed = enabled && (fixtureInBed || (commander != null && commander.InBed()));
        // wasHolding comes from the previous pass before its session update, so this is true on
        // the first pass after the session let go of her body.
        bool endedNow = wasHolding && !session.HoldsBody;
        wasHolding = session.HoldsBody;
        TickClaimLease(now, endedNow, commander);

        // Stale claims are swept only while bed sleep is enabled.
        if (enabled)
        {
            SweepStale(now);
        }

        bool wantsGuard = commanderInBed && BedSleepSettings.NightGuard;
        // Set for 120 s by WakeUp; while it runs no fallback, routine or order can start a sleep.
        bool suppressed = now < suppressUntil;

        // The fallback search runs when the commander is in bed, no night guard is wanted and she was not
        // just woken.
        bool fallback = commanderInBed && !wantsGuard && !suppressed;

        if (ordered)
        {
            // An order lapses when she was just woken or when the order rules say it is over.
            EnvMan env = EnvMan.instance;
            float day = env != null ? env.GetDayFraction() : float.NaN;
            bool skipping = env != null && env.IsTimeSkipping();
            // Without an environment the day fraction passes as NaN and time-skipping as false;
            // SleepOrderRules.Active decides what that means.
            if (suppressed || !SleepOrderRules.Active(orderedAt, now, day, skipping))
            {
                ordered = false;
            }
        }

        // A routine sleep needs bed sleep enabled, no guard wanted or active, no suppression, and
        // either a live order or the routine setting with a positive EvaluateRoutine.
        bool routine = enabled && !wantsGuard && !guard.Active && !suppressed
            && (ordered || (BedSleepSettings.RoutineSleep && EvaluateRoutine(commander, now)));
        // Nothing to do: no bed is wanted, nothing is in progress, no claim is waiting and no
        // report is owed. Clearing baselineSet makes the next active pass take a fresh command
        // baseline.
        if (!commanderInBed && !routine && session.Phase == BedSleepPhase.Awake && !body.BedFlagRaised
            && pendingClaim == null && !guard.Active && !reportPending)
        {
            baselineSet = false;
            SampleHealth(now);
            return;
        }

        SampleHealth(now);

        // A pending claim is settled before the search below, which does not run while one is
        // pending.
        ResolveClaim(now);

        long command = ReadCommand(view);
        // The baseline follows the command while she is awake and off guard, so only a command
        // that arrives while she walks, lies or guards counts as a change.
        if (!baselineSet || (session.Phase == BedSleepPhase.Awake && !guard.Active))
        {
            commandBaseline = command;
            baselineSet = true;
        }

        // forceWake, set by WakeUp, counts as a change once and is cleared straight away.
        bool commandChanged = command != commandBaseline || forceWake;
        forceWake = false;
        if (ordered && commandChanged)
        {
            ordered = false;
        }

        TickGuard(now, elapsed, commander, commanderInBed, enabled, commandChanged);

        // A search runs only when she is awake with no claim in flight, the scan time has passed,
        // she has no usable bed and the session's cooldown is over.
        if ((fallback || routine)
            && session.Phase == BedSleepPhase.Awake
            && pendingClaim == null
            && now >= nextScan
            && !ChosenUsable()
            && session.CooldownRemaining(now) <= 0)
        {
            nextScan = now + ScanSeconds;
            // An order searches around her, the commander's bedtime around the commander, and her
            // routine around her home or herself.
            Vector3 center = ordered
                ? body.transform.position
                : (fallback && commander != null ? commander.transform.position : HomeOrSelf());
            ChooseBed(center, fallback || ordered || routine);
        }

        BedSleepInput input = Sample(now, enabled, fallback, routine, commander, commandChanged);
        BedSleepPhase before = session.Phase;
        BedSleepDecision decision = session.Update(input);
        // When she starts walking, note whether the walk is her own routine rather than the commander's sleep.
        if (before == BedSleepPhase.Awake && session.Phase == BedSleepPhase.Walking)
        {
            // The walk is her own routine unless it came from the commander's bedtime at a time
            // when sleep is possible.
            routineDriven = !fallback || !input.CanSleep;
        }

        // How she arrived is noted when the walk turns into lying down.
        if (before == BedSleepPhase.Walking && decision.Action == BedSleepAction.LieDown)
        {
            arrivalNote = "; arrived " + input.DistanceToBed.ToString("0.00", CultureInfo.InvariantCulture)
                + " m from the point, " + input.DistanceToBedEdge.ToString("0.00", CultureInfo.InvariantCulture)
                + " m from the bed surface, way clear " + input.ReachClear + ", moving " + input.Moving;
        }
        // A walk that the session ends with the Watchdog reason is taken as stuck, and she tells
        // the commander.
        if (before == BedSleepPhase.Walking && session.Phase == BedSleepPhase.Awake && decision.Reason == BedStandReason.Watchdog)
        {
            Say("bed.walk.stuck", "walk given up: no way to the bed");
        }

        // The goodnight line is spoken only at the first fall-asleep of a night; CountNight adds
        // sleep time only after this check, so sleptSeconds is still 0 at that moment.
        if (before == BedSleepPhase.LyingDown && session.Phase == BedSleepPhase.Asleep && sleptSeconds <= 0)
        {
            breakfastAsked = false; // a new night owes a breakfast question
            try
            {
                body.TellCommander(Text("bed.sleep.goodnight"));
            }
            catch (Exception)
            {
            }
        }

        // Order matters: the decision moves the body, KeepLease then renews or drops the table
        // lease for the new phase, and CountNight sees the phase change made by this pass.
        Apply(decision);
        KeepLease(now);
        CountNight(now, elapsed, input, before);
        // Collisions are given back once she is awake and the lying flag is down, including after
        // stands that did not go through StandUp.
        if (session.Phase == BedSleepPhase.Awake && collisionsIgnored && !body.BedFlagRaised)
        {
            RestoreCollisions();
        }

        // One line whenever the public phase moves.
        if (session.Phase != reportedPhase)
        {
            CompanionDiagnostics.Record(body, "bed-sleep", "phase=" + session.Phase + " sleeps=" + session.Sleeps
                + " stands=" + session.Stands + (decision.Reason != BedStandReason.None ? " reason=" + decision.Reason : "")
                + " lying=" + body.BedFlagRaised + (routineDriven ? " routine" : ""));
            reportedPhase = session.Phase;
        }

        // The report waits until she is awake and off duty and its 2 s delay has passed.
        if (reportPending && now >= reportAt && session.Phase == BedSleepPhase.Awake && !guard.Active)
        {
            DeliverMorning(commander);
        }
    }

    // One line to the commander, with a note kept as the last state.
    private void Say(string key, string note)
    {
        Last = note;
        try
        {
            body.TellCommander(Text(key));
        }
        catch (Exception)
        {
        }
    }

    private Player Commander()
    {
        // Only the local player can be her commander here: a player who is dead, a different id,
        // or a commander id of 0 gives null.
        Player local = Player.m_localPlayer;
        if (!(local != null && !local.IsDead() && body.Commander != 0 && local.GetPlayerID() == body.Commander))
        {
            return null;
        }

        return local;
    }

    private static long ReadCommand(ZNetView view)
    {
        if (!(view != null && view.IsValid()))
        {
            return 0;
        }

        // The last-command field on her own ZDO; 0 when the view is invalid or the field is
        // missing.
        return view.GetZDO().GetLong("lc_last_command", 0L);
    }

    private bool ChosenUsable()
    {
        // Usable means alive, intact and owned by her id; a bed given back or taken over by
        // someone else stops counting at once.
        return chosen != null && !(!chosen) && Intact(chosen)
            && ReadOwner(chosen) == BedClaimRules.NpcOwnerId(body.Commander);
    }

    // The lease is held by this companion's body.
    private long Holder
    {
        // Her body's instance id marks her entries in the shared table, so two companions never
        // hold under the same holder.
        get { return body.GetInstanceID(); }
    }

    // She sleeps only in the follow, stay and guard modes.
    private bool IdleMode
    {
        get
        {
            CompanionMode mode = body.Mode;
            return mode == CompanionMode.Follow || mode == CompanionMode.Stay || mode == CompanionMode.Guard;
        }
    }

    private bool AvailableBase(bool enabled)
    {
        CompanionSurvival survival = body.Survival;
        // Any one failed check makes her unavailable: setting off, state not ready, a persistence
        // error, a failed survival state, death, no commander, or a mode other than follow, stay
        // or guard.
        if (!(enabled && body.StateReady && body.PersistenceError == false
            && survival != null && !survival.Failed && !body.IsDead()
            && body.Commander != 0 && IdleMode))
        {
            return false;
        }

        CompanionAI ai = this.ai ?? (this.ai = body.GetComponent<CompanionAI>());
        if (ai != null && ai.OrderOwnsBody)
        {
            return false; // a move or follow order owns her body
        }

        // Only without online peers.
        if (ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0)
        {
            return false;
        }

        return true;
    }

    // Her stored home when it is a finite position, otherwise where she stands.
    private Vector3 HomeOrSelf()
    {
        // Her home is used only when the flag is set and all three coordinates are finite;
        // otherwise her own position stands in.
        ZDO z = cachedView != null && cachedView.IsValid() ? cachedView.GetZDO() : null;
        if (z != null && z.GetBool("lc_has_home", false))
        {
            Vector3 home = z.GetVec3("lc_home", new Vector3(float.NaN, float.NaN, float.NaN));
            if (BuildingPlan.FinitePosition(home.x, home.y, home.z))
            {
                return home;
            }
        }

        return body.transform.position;
    }

    // A drop in health marks the time of the last damage.
    private void SampleHealth(double now)
    {
        float health = body.GetHealth();
        // A drop of more than 0.01 counts as damage. For example 100 to 99.995 is ignored, while
        // 100 to 99 sets lastDamageAt.
        if (lastHealth >= 0f && health < lastHealth - 0.01f)
        {
            lastDamageAt = now;
        }

        lastHealth = health;
    }

    private bool EvaluateRoutine(Player commander, double now)
    {
        // Each early return also records why, for RoutineReason.
        if ((body.RoutineRights & RoutinePermissions.RestAtHome) == 0)
        {
            routineReason = RoutineSleepReason.NoPermission;
            return false;
        }

        EnvMan env = EnvMan.instance;
        if (env == null || cachedView == null || !cachedView.IsValid())
        {
            routineReason = RoutineSleepReason.TimeUnknown;
            return false;
        }

        float day = env.GetDayFraction();
        bool sleeping = session.HoldsBody;
        // Once she holds the body the start window no longer matters, so a rest begun inside it
        // can go on past the window's end.
        if (!sleeping && !DailyRoutineRules.InRestStart(day))
        {
            routineReason = RoutineSleepReason.NotNight;
            return false;
        }

        ZDO z = cachedView.GetZDO();
        Vector3 home = z.GetVec3("lc_home", new Vector3(float.NaN, float.NaN, float.NaN));
        bool hasHome = z.GetBool("lc_has_home", false) && BuildingPlan.FinitePosition(home.x, home.y, home.z);
        // The home scan keeps routineBed current every five seconds while she has a home and no
        // usable bed; the rules then see whether any own bed exists.
        if (hasHome && !ChosenUsable() && now >= nextHomeScan
            && session.Phase == BedSleepPhase.Awake && pendingClaim == null)
        {
            nextHomeScan = now + HomeScanSeconds;
            BedChoice ignored;
            routineBed = PickBed(home, BedSleepSettings.ClaimFreeBed, now, out ignored);
        }

        if (ai == null)
        {
            ai = body.GetComponent<CompanionAI>();
        }

        // Enabled and Permitted are true because TickCore has checked the settings and the
        // permission bit was checked above.
        RoutineSleepInput input = new RoutineSleepInput
        {
            Enabled = true,
            Permitted = true,
            DayFraction = day,
            TimeSkipping = env.IsTimeSkipping(),
            Sleeping = sleeping,
            HasHome = hasHome,
            DistanceToHome = hasHome ? Vector3.Distance(body.transform.position, home) : float.NaN,
            CommanderDistanceToHome = hasHome && commander != null
                ? Vector3.Distance(commander.transform.position, home) : float.NaN,
            HasOwnBed = ChosenUsable() || (routineBed != null && !(!routineBed) && Intact(routineBed)),
            BedToHome = float.NaN,
            IdleRole = IdleMode && !(ai != null && ai.OrderOwnsBody),
            SecondsSincePlayerCommand = ai != null ? ai.BedSecondsSinceCommand : 0f,
        };

        // BedToHome is the horizontal distance from her bed to her home, taken from the chosen bed
        // when usable and otherwise from routineBed.
        if (input.HasOwnBed && hasHome)
        {
            Bed own = ChosenUsable() ? chosen : routineBed;
            input.BedToHome = Flat(own.GetSpawnPoint(), home);
        }

        return RoutineSleepRules.Decide(input, out routineReason);
    }

    private BedSleepInput Sample(double now, bool enabled, bool sleepDriven, bool routine, Player commander, bool commandChanged)
    {
        CompanionSurvival survival = body.Survival;
        bool bedValid = ChosenUsable();

        // Available adds the bed animator's readiness to AvailableBase; CommanderInBed carries the
        // fallback flag, not the raw bed state.
        BedSleepInput input = new BedSleepInput
        {
            Now = now,
            Available = AvailableBase(enabled) && body.BedAnimatorReady,
            CommanderInBed = sleepDriven,
            RoutineSleep = routine,
            CanSleep = fixtureInBed || EnvMan.CanSleep(),
            BedValid = bedValid,
            DistanceToBed = float.NaN,
            CommanderToBed = float.NaN,
            Moving = body.GetVelocity().magnitude >= PollSeconds,
            AnimLying = body.BedFlagRaised,
            Threat = survival != null && survival.Threatened,
            RecentDamage = now - lastDamageAt < 3.0,
            CommandChanged = commandChanged,
            InWater = body.InWater(),
        };

        // Every distance stays NaN unless the chosen bed is usable.
        if (bedValid)
        {
            Vector3 target = chosen.GetSpawnPoint();
            Vector3 here = body.transform.position;
            input.DistanceToBed = Flat(here, target);
            // Under an order the commander's distance to the bed is left as NaN.
            if (commander != null && !ordered)
            {
                input.CommanderToBed = Flat(commander.transform.position, target);
            }

            // Close to the bed while walking, the bed's own colliders and the way to them are measured.
            if (session.Phase == BedSleepPhase.Walking && input.DistanceToBed <= 6.2f)
            {
                SampleReach(chosen, ref input);
            }
        }

        return input;
    }

    private void SampleReach(Bed bed, ref BedSleepInput input)
    {
        input.BodyRadius = body.GetRadius();

        // The bed's own colliders are cached per bed.
        if (reachBed != bed || reachColliders == null)
        {
            reachBed = bed;
            reachColliders = bed.GetComponentsInChildren<Collider>();
        }

        bool found = false;
        Bounds box = default(Bounds);
        foreach (Collider c in reachColliders)
        {
            // Only enabled, solid, active colliders shape the box; triggers are left out.
            if (c == null || !c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy)
            {
                continue;
            }

            if (!found)
            {
                box = c.bounds;
                found = true;
            }
            else
            {
                box.Encapsulate(c.bounds);
            }
        }

        // Without any usable collider, DistanceToBedEdge and ReachClear keep whatever the input
        // struct held.
        if (!found)
        {
            return; // no usable colliders: the distance to the point stands on its own
        }

        Vector3 here = body.transform.position;
        // Horizontal distance to the box. For a box from x 2 to 4 and z 0 to 1, standing at x 1, z
        // 0.5 gives dx 1 and dz 0, so 1 m; standing inside the box gives 0.
        float dx = Math.Max(0f, Math.Max(box.min.x - here.x, here.x - box.max.x));
        float dz = Math.Max(0f, Math.Max(box.min.z - here.z, here.z - box.max.z));
        input.DistanceToBedEdge = Mathf.Sqrt(dx * dx + dz * dz);

        // She must be at roughly the bed's own height for the way to count as clear.
        bool level = here.y >= box.min.y - 1.2f && here.y <= box.max.y + 1.2f;
        input.ReachClear = level && OpenWayToBed(bed, box);
    }

    /// <summary>
    /// A ray from the body's centre to the nearest point of the bed's box stops at the first wall or
    /// foreign piece in between. The companion's own colliders and the bed's are skipped.
    /// </summary>
    private bool OpenWayToBed(Bed bed, Bounds box)
    {
        Vector3 from = body.GetCenterPoint();
        // The ray aims at the box point nearest her centre; within 5 cm of the box the way counts
        // as clear without a cast.
        Vector3 toward = box.ClosestPoint(from) - from;
        float distance = toward.magnitude;
        if (distance < 0.05f)
        {
            return true;
        }

        // Only these layers can block the way, and triggers are ignored by the cast.
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        int hits = Physics.RaycastNonAlloc(from, toward / distance, reachHits, distance, mask,
            QueryTriggerInteraction.Ignore);
        // Hits come in no set order, but any hit that is not part of the bed or of her body
        // blocks, so order does not matter. At most 24 hits fit in reachHits.
        for (int i = 0; i < hits; i++)
        {
            Collider hit = reachHits[i].collider;
            if (hit == null || hit.transform.IsChildOf(bed.transform) || hit.transform.IsChildOf(body.transform))
            {
                continue;
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Distance on the ground plane: (0, 5, 0) to (3, 0, 4) gives 5, and height is ignored.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    // The night guard, or standing near a player bed when she has none; threats are scanned twice a second.
    private void TickGuard(double now, float elapsed, Player commander, bool lying, bool enabled, bool commandChanged)
    {
        bool wanted = BedSleepSettings.NightGuard;
        // A doze needs a player bed seen within the last ten seconds, the commander in bed or an
        // order, no usable bed of hers, and her awake.
        bool doze = dozeAvailable && now - dozeSeen < 10.0 && (lying || ordered) && !ChosenUsable()
            && session.Phase == BedSleepPhase.Awake;
        if (!wanted && !doze && !guard.Active)
        {
            return;
        }

        bool wasActive = guard.Active;
        Vector3 at = body.transform.position;
        // The post is placed only while no duty is active; an active duty keeps the post it
        // started with.
        if (!wasActive)
        {
            // When the night guard setting is on, the guard branch is taken even when a doze is
            // possible.
            if (doze && !wanted)
            {
                // No bed of hers, but a player bed is within reach: she stands near it.
                float px;
                float pz;
                BedFallbackRules.Post(at.x, at.z, dozePos.x, dozePos.z, out px, out pz);
                guardPost = new Vector3(px, at.y, pz);
                dozing = true;
            }
            else if (commander != null)
            {
                Vector3 p = commander.transform.position;
                float x;
                float z;
                NightGuardRules.Post(at.x, at.z, p.x, p.z, out x, out z);
                guardPost = new Vector3(x, at.y, z);
                dozing = false;
            }
        }

        // The guard session sees an order as the commander being in bed and as a sleepable time.
        GuardInput input = new GuardInput
        {
            Now = now,
            Enabled = enabled && (wanted || doze),
            Available = AvailableBase(enabled),
            CommanderInBed = lying || ordered,
            CanSleep = fixtureInBed || ordered || EnvMan.CanSleep(),
            CommandChanged = commandChanged,
            DistanceToPost = Flat(at, guardPost),
        };

        GuardDecision decision = guard.Update(input);
        // At the start of a real guard duty the night's counters and warnings begin again; a doze
        // leaves them as they are.
        if (!wasActive && guard.Active)
        {
            if (!dozing)
            {
                warnings.Reset();
                threatEvents = 0;
                damagedTonight = false;
                guardSeconds = 0;
                sleptSeconds = 0;
                breakfastAsked = false;
            }

            body.Status = Text(dozing ? "bed.doze.stand" : "bed.guard.start");

            // One line when the duty starts, with the post.
            CompanionDiagnostics.Record(body, dozing ? "bed-doze" : "bed-guard", "started; post " + guardPost.ToString("0.0"));
        }

        // Guard time counts only for a real duty, and the threat scan runs at most every half
        // second within 25 m.
        if (guard.Active)
        {
            if (!dozing)
            {
                guardSeconds += elapsed;
            }

            if (now >= nextGuardScan && !dozing)
            {
                nextGuardScan = now + 0.5;
                int hunting = body.GetComponent<CompanionDeathWatch>()?.ScanThreats(25f, threats) ?? 0;
                float nearest = threats.Count > 0 ? threats[0].DistanceMeters : float.NaN;
                // warnings.Next decides from the time, the number of hunters and the nearest
                // distance whether a warning is due.
                if (warnings.Next(now, hunting, nearest))
                {
                    // The warning text is filled with the hunter count and the distance rounded to
                    // whole metres, or 0 when no distance is known.
                    body.TellCommander(string.Format(CultureInfo.InvariantCulture,
                        Text("bed.guard.warn"), hunting, Mathf.Round(float.IsNaN(nearest) ? 0f : nearest)));
                }
            }
        }

        // Every duty end is logged; a morning report follows only a guard duty that ended because
        // the commander left bed or day came.
        if (decision.Ended != GuardEnd.None)
        {
            CompanionDiagnostics.Record(body, "bed-guard", "duty ended: " + decision.Ended
                + "; warnings " + warnings.Spoken);

            // Only a guard duty, not a doze, owes a morning report.
            if (!dozing && (decision.Ended == GuardEnd.CommanderLeftBed
                || decision.Ended == GuardEnd.DayCame))
            {
                reportPending = true;
                reportAt = now + 2.0;
            }

            dozing = false;
        }
    }

    /// <summary>
    /// Whether she slept at all, and whether anything happened, is counted while the night runs. The
    /// morning lines themselves wait for the wake.
    /// </summary>
    private void CountNight(double now, float elapsed, BedSleepInput input, BedSleepPhase before)
    {
        // Threats and damage count while she is lying down or asleep or guarding, but sleep time
        // grows only while she is asleep.
        bool sleeping = session.Phase == BedSleepPhase.Asleep || session.Phase == BedSleepPhase.LyingDown;
        if (session.Phase == BedSleepPhase.Asleep)
        {
            sleptSeconds += elapsed;
        }

        if (sleeping || guard.Active)
        {
            // Threats are counted on their rising edge, so one threat that lasts the whole night
            // counts once.
            if (input.Threat && !wasThreat)
            {
                threatEvents++;
            }

            if (input.RecentDamage)
            {
                damagedTonight = true;
            }
        }

        // Updated on every pass, in or out of the night, so a threat already present when the
        // night starts is not counted as a new event.
        wasThreat = input.Threat;

        // Day, the routine's end, or the commander leaving bed when it is no longer night end the night
        // with a report; any other stand ends it without one.
        if (before != BedSleepPhase.Awake && session.Phase == BedSleepPhase.Awake && sleptSeconds > 0)
        {
            // Leaving bed counts as a good end only when EnvMan says it is no longer night.
            BedStandReason done = session.LastStand;
            if (done == BedStandReason.DayCame || done == BedStandReason.RoutineEnded
                || (done == BedStandReason.CommanderLeftBed && !EnvMan.IsNight()))
            {
                reportPending = true;
                reportAt = now + 2.0;
            }
            else
            {
                // A broken sleep owes no report, and its counts must not carry into the next night.
                sleptSeconds = 0;
                threatEvents = 0;
                damagedTonight = false;
            }
        }
    }

    // Breakfast is looked for in a chest only when she is hungry, may eat, carries nothing edible and the
    // chest option is on.
    private BreakfastPlan BreakfastNow(Player commander, out CompanionEconomy economy, out ZDOID container, out string prefab)
    {
        economy = null;
        container = default(ZDOID);
        prefab = "";
        // Hungry means she has no active food.
        SurvivalNeeds needs = body.Survival.Needs;
        RoutinePermissions rights = body.RoutineRights;
        BreakfastInput input = new BreakfastInput
        {
            Hungry = needs.ActiveFoods == 0,
            EatPermitted = (rights & RoutinePermissions.EatWhenHungry) != 0,
            EdibleUnits = needs.EdibleUnits,
            ChestOption = BedSleepSettings.BreakfastFromChest,
            ChestDistance = float.NaN,
            Threat = body.Survival.Threatened,
        };

        // The chest search runs only when all four conditions hold and the economy component is
        // free for a breakfast errand.
        if (input.Hungry && input.EatPermitted && input.EdibleUnits == 0 && input.ChestOption)
        {
            economy = body.GetComponent<CompanionEconomy>();
            if (economy != null && economy.BreakfastIdle
                && economy.TryFindBreakfast(body.transform.position, out container, out prefab, out float distance))
            {
                input.ChestKnown = true;
                input.ChestDistance = distance;
            }
        }

        // When the chest search is skipped, ChestKnown stays unset and ChestDistance stays NaN for
        // BreakfastRules.
        return BreakfastRules.Decide(input);
    }

    // The morning report, and a breakfast errand when a chest holds food.
    private void DeliverMorning(Player commander)
    {
        // The flag is cleared before anything else, so an exception below does not bring the
        // report back on the next pass.
        reportPending = false;
        try
        {
            // The reported length is the longer of the sleep and guard clocks.
            double slept = Math.Max(sleptSeconds, guardSeconds);
            BreakfastPlan plan = BreakfastNow(commander, out CompanionEconomy economy, out ZDOID container, out string prefab);
            // breakfastAsked limits the errand to once per night; it is cleared at goodnight and
            // at the start of a guard duty.
            if (plan == BreakfastPlan.FromChest && !breakfastAsked && commander != null && economy != null)
            {
                breakfastAsked = true;
                // The errand counts as queued only when the take order is accepted and she
                // switches to the economy mode; otherwise the plan becomes asking for food.
                bool queued = economy.QueueTake(commander, container, prefab, 2) && body.Command(CompanionMode.Economy);
                if (queued)
                {
                    body.NoteOwnCommand(body.CampaignCommandStamp); // her own errand's marker is not a player command
                }

                CompanionDiagnostics.Record(body, "bed-breakfast", "errand " + prefab + " queued=" + queued);
                if (!queued)
                {
                    plan = BreakfastPlan.AskForFood;
                }
            }

            // Guarded is true when she spent longer on guard than asleep.
            MorningFacts facts = new MorningFacts
            {
                Slept = sleptSeconds > 0,
                SleptSeconds = slept,
                ThreatEvents = threatEvents,
                Damaged = damagedTonight,
                Guarded = guardSeconds > sleptSeconds,
                Warnings = warnings.Spoken,
                Breakfast = plan,
            };
            if (BedSleepSettings.MorningReport && MorningReportRules.ShouldReport(facts))
            {
                string text = MorningReportRules.Compose(facts,
                    (key, ru, en) => CompanionLocalization.Text(key, ru, en));
                body.TellCommander(text);
                Last = "morning report: " + text;
            }
        }
        catch (Exception exception)
        {
            CompanionDiagnostics.Record(body, "bed-morning-error", exception.GetType().Name + ": " + exception.Message);
        }

        // The counters are cleared even when the report failed, so the next night starts from
        // zero.
        sleptSeconds = 0;
        guardSeconds = 0;
        threatEvents = 0;
        damagedTonight = false;
        warnings.Reset();
    }

    private void ResolveClaim(double now)
    {
        if (pendingClaim == null)
        {
            return;
        }

        // A destroyed bed drops the claim and the choice at once.
        if (!pendingClaim)
        {
            pendingClaim = null;
            chosen = null;
            return;
        }

        long companionId = BedClaimRules.NpcOwnerId(body.Commander);
        long owner = ReadOwner(pendingClaim);
        // The owner field now holds her id, so the claim has landed: the bed is confirmed,
        // remembered and announced.
        if (owner == companionId)
        {
            chosen = pendingClaim;
            pendingClaim = null;
            RememberBed(chosen);

            Last = "claimed bed (owner " + owner + ", name " + ReadOwnerName(chosen) + ")";
            CompanionDiagnostics.Record(body, "bed-claim", Last);
            try
            {
                body.TellCommander(Text("bed.claim.done"));
            }
            catch (Exception)
            {
            }
        }
        else if (owner != 0)
        {
            Last = "lost the claim race: owner " + owner + " kept the bed";
            pendingClaim = null;
            chosen = null;
        }
        else if (now - claimAskedAt > ClaimLandSeconds)
        {
            Last = "claim did not land in time; bed left alone";
            pendingClaim = null;
            chosen = null;
        }
    }

    /// <summary>
    /// Her memory of the beds she has claimed, kept per world in the commander's custom data, with each bed
    /// classified by its distance to her home.
    /// </summary>
    private void RememberBed(Bed bed)
    {
        // Memory needs the local commander, a network instance and the commander's custom data;
        // without any of them nothing is stored.
        Player commander = Commander();
        if (commander == null || ZNet.instance == null || commander.m_customData == null)
        {
            return;
        }

        Vector3 spot = bed.GetSpawnPoint();
        // One entry per world, keyed by the world's id; a missing entry is decoded from null.
        string key = BedRecordCodec.Key(ZNet.instance.GetWorldUID());
        bool has = commander.m_customData.TryGetValue(key, out string raw);
        List<BedRecord> records;
        BedMemory.TryDecode(has ? raw : null, out records);

        ZDO z = cachedView != null && cachedView.IsValid() ? cachedView.GetZDO() : null;
        Vector3 home = z != null ? z.GetVec3("lc_home", new Vector3(float.NaN, float.NaN, float.NaN)) : new Vector3(float.NaN, float.NaN, float.NaN);
        bool hasHome = z != null && z.GetBool("lc_has_home", false) && BuildingPlan.FinitePosition(home.x, home.y, home.z);
        // Without a valid home the distance passes as NaN and Classify decides the kind from that
        // alone.
        BedKind kind = BedMemory.Classify(hasHome, hasHome ? Vector3.Distance(spot, home) : float.NaN);

        // The new record is merged by BedMemory.Remember and the whole list is written back under
        // the same key.
        commander.m_customData[key] = BedMemory.Encode(BedMemory.Remember(records,
            new BedRecord(spot.x, spot.y, spot.z, kind)));
    }

    // The facts a sleep order is decided on.
    internal SleepOrderInput OrderFacts(Bed target, bool remote, out Bed bed)
    {
        CompanionSurvival survival = body.Survival;
        double now = UnityEngine.Time.timeAsDouble;
        Player commander = Commander();
        BedChoice ignored;
        // A given, live bed is used as is; otherwise a claim-allowing search runs around her,
        // which also refills the shared search buffers and lastPlayerBedNearby.
        bed = target != null && !(!target) ? target : PickBed(body.transform.position, true, now, out ignored);
        // Available repeats most of AvailableBase without the mode check and adds the animator and
        // ownership of her view; the mode goes to TaskActive. Threat reads as threatened or
        // damaged within the last 3 s.
        return new SleepOrderInput
        {
            Enabled = BedSleepSettings.Enabled,
            Remote = remote,
            CommanderAlive = commander != null,

            Available = body.StateReady && body.PersistenceError == false
                && survival != null && !survival.Failed && body.IsDead() == false
                && body.Commander != 0 && body.BedAnimatorReady
                && ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0
                && OwnerHere(),
            TaskActive = !IdleMode,
            Threat = survival != null && survival.Threatened || now - lastDamageAt < 3.0,
            Sleeping = session.HoldsBody,
            HasBed = bed != null,
            BedDistance = bed != null ? Flat(body.transform.position, bed.GetSpawnPoint()) : float.NaN,
        };
    }

    private bool OwnerHere()
    {
        // The view is fetched here when TickCore has not run yet.
        if (cachedView == null)
        {
            cachedView = body.GetComponent<ZNetView>();
        }

        return cachedView != null && cachedView.IsValid() && cachedView.IsOwner();
    }

    internal bool OrderSleep(Bed bed, out string reason)
    {
        reason = "";
        if (bed == null || !bed)
        {
            reason = "no bed";
            return false;
        }

        // The claim comes first; a refused claim leaves any earlier order untouched.
        if (!TryClaim(bed, out reason))
        {
            return false;
        }

        ordered = true;
        orderedAt = UnityEngine.Time.timeAsDouble;
        suppressUntil = double.NegativeInfinity;
        nextScan = 0;
        // The table lease is requested for 45 s, and the bed is marked as held straight after.
        Leases.TryAcquire(bed.GetInstanceID(), Holder, orderedAt, 45.0);
        leasedBed = bed.GetInstanceID();
        leaseHeld = true;
        return true;
    }

    internal void WakeUp()
    {
        // The order ends at once, and forceWake makes the next pass report a command change to the
        // session.
        ordered = false;
        forceWake = true;

        // Getting up must not lie straight back down on the next pass.
        suppressUntil = UnityEngine.Time.timeAsDouble + 120.0;
    }

    internal Bed FindOwnBed(float radius)
    {
        // Finds the nearest intact bed owned by her id by horizontal distance; null when there is
        // none within the radius.
        List<Piece> found = new List<Piece>(32);
        Piece.GetAllPiecesInRadius(body.transform.position, radius, found);
        long companionId = BedClaimRules.NpcOwnerId(body.Commander);
        Bed best = null;
        float bestDistance = float.MaxValue;
        foreach (Piece p in found)
        {
            Bed b = p != null ? p.GetComponent<Bed>() : null;
            if (b == null || ReadOwner(b) != companionId || !Intact(b))
            {
                continue;
            }

            float d = Flat(body.transform.position, b.GetSpawnPoint());
            if (d < bestDistance)
            {
                bestDistance = d;
                best = b;
            }
        }

        return best;
    }

    private void KeepLease(double now)
    {
        // While she holds the body the table lease is renewed on each pass, and a lease on a
        // different bed is released first.
        if (session.HoldsBody && chosen != null && !(!chosen))
        {
            int instance = chosen.GetInstanceID();
            if (leaseHeld && leasedBed != instance)
            {
                Leases.Release(leasedBed, Holder);
            }

            Leases.TryAcquire(instance, Holder, now, 45.0);
            leasedBed = instance;
            leaseHeld = true;
            return;
        }

        // Awake with no claim pending and the claim time long past: the bed goes back.
        if (leaseHeld && session.Phase == BedSleepPhase.Awake && pendingClaim == null
            && now - claimAskedAt > ClaimLandSeconds)
        {
            ReleaseLease();
        }
    }

    private void ReleaseLease()
    {
        // Releasing twice does nothing, so callers can call this freely.
        if (!leaseHeld)
        {
            return;
        }

        Leases.Release(leasedBed, Holder);
        leaseHeld = false;
    }

    private void Apply(BedSleepDecision decision)
    {
        // Every action refreshes the status line; with no action it is refreshed only while she is
        // asleep.
        switch (decision.Action)
        {
            case BedSleepAction.WalkToBed:
            {
                body.Status = StatusLine;
                return;
            }
            case BedSleepAction.LieDown:
                LieDown();
                body.Status = StatusLine;
                return;
            case BedSleepAction.StandUp:
                StandUp(decision.Reason);
                body.Status = StatusLine;
                return;
            default:
                if (session.Phase == BedSleepPhase.Asleep)
                {
                    body.Status = StatusLine;
                }
                return;
        }
    }

    private void LieDown()
    {
        // Without a live chosen bed, nothing happens.
        if (chosen == null || !chosen)
        {
            return;
        }

        // She lies on the bed's spawn point when it has one, otherwise on the bed's own transform.
        Transform surface = chosen.m_spawnPoint != null ? chosen.m_spawnPoint : chosen.transform;
        lieAnchor = surface.position;
        lieRotation = surface.rotation;
        // Collisions with the bed are switched off before the pin, so the bed's colliders do not
        // push her away from the anchor.
        IgnoreCollisions(chosen);

        // The body is stopped first, then pinned to the bed and the lying flag raised.
        body.SetMoveDir(Vector3.zero);
        body.BedPin(lieAnchor, lieRotation);
        pinned = true;
        body.BedLieRaise();
        Last = "lie requested (animator attach_bed) at " + lieAnchor.ToString("0.0") + arrivalNote;
    }

    private void StandUp(BedStandReason reason)
    {
        // The flag goes down whether or not she was pinned.
        body.BedLieLower();

        // She is set half a metre above where she lay.
        if (pinned)
        {
            // The half metre is along the bed's own up: with no rotation she is placed 0.5 m
            // straight above the anchor.
            Vector3 up = lieAnchor + lieRotation * new Vector3(0f, 0.5f, 0f);
            pinned = false;
            body.BedPin(up, lieRotation);
        }
        Last = "stand requested: " + reason;
    }

    // Collisions between her colliders and the bed's are switched off while she lies, and restored later.
    private void IgnoreCollisions(Bed bed)
    {
        // Any earlier bed's pairs are restored first, so only one set of ignored pairs is ever
        // outstanding.
        RestoreCollisions();
        bodyColliders = body.GetComponentsInChildren<Collider>();
        bedColliders = bed.GetComponentsInChildren<Collider>();
        foreach (Collider bodyCollider in bodyColliders)
        {
            foreach (Collider bedCollider in bedColliders)
            {
                if (Usable(bodyCollider) && Usable(bedCollider))
                {
                    // Each usable body collider is paired with each usable bed collider; the
                    // arrays are kept so the same pairs can be restored.
                    Physics.IgnoreCollision(bodyCollider, bedCollider, true);
                }
            }
        }

        collisionsIgnored = true;
    }

    private void RestoreCollisions()
    {
        if (!collisionsIgnored)
        {
            return;
        }

        // Colliders disabled or destroyed since are skipped; the arrays are dropped either way.
        if (bodyColliders != null && bedColliders != null)
        {
            foreach (Collider bodyCollider in bodyColliders)
            {
                foreach (Collider bedCollider in bedColliders)
                {
                    if (Usable(bodyCollider) && Usable(bedCollider))
                    {
                        Physics.IgnoreCollision(bodyCollider, bedCollider, false);
                    }
                }
            }
        }

        bodyColliders = null;
        bedColliders = null;
        collisionsIgnored = false;
    }

    private static bool Usable(Collider collider)
    {
        // A collider counts when it exists, is enabled and its object is active.
        return collider != null && collider.enabled && collider.gameObject.activeInHierarchy;
    }

    private void ChooseBed(Vector3 center, bool allowClaim)
    {
        double now = UnityEngine.Time.timeAsDouble;
        BedChoice choice;
        Bed bed = PickBed(center, allowClaim, now, out choice);
        // No bed: the choice is cleared and the next search waits five seconds, and a player bed
        // seen in the search may still allow a doze.
        if (bed == null)
        {
            chosen = null;
            nextScan = now + 5.0;
            Last = Text("bed.claim.none");
            dozeAvailable = BedFallbackRules.Decide(false, lastPlayerBedNearby) == SleepFallback.StandNearPlayerBed;
            if (dozeAvailable)
            {
                dozePos = lastPlayerBedPos;
                dozeSeen = now;
            }
            return;
        }

        dozeAvailable = false;

        // A bed another companion holds in the table is left alone, and chosen keeps its previous
        // value.
        if (!Leases.TryAcquire(bed.GetInstanceID(), Holder, now, 45.0))
        {
            Last = "the bed is leased by another companion";
            return;
        }

        leasedBed = bed.GetInstanceID();
        leaseHeld = true;
        // Her own bed needs no claim; a free one goes through TryClaim, and a refusal leaves its
        // reason in Last.
        if (choice.Mine)
        {
            chosen = bed;
            Last = "using my bed " + choice;
        }
        else if (TryClaim(bed, out string reason))
        {
            Last = "claiming a free bed: " + reason;
        }
        else
        {
            Last = reason;
        }
    }

    private Bed PickBed(Vector3 center, bool allowClaim, double now, out BedChoice choice)
    {
        Vector3 from = body.transform.position;
        float radius = BedSleepSettings.SearchRadius;
        // The shared buffers and the player-bed flag are cleared on each call, so they describe
        // only this search.
        pieces.Clear();
        candidates.Clear();
        beds.Clear();
        lastPlayerBedNearby = false;
        Piece.GetAllPiecesInRadius(center, radius, pieces);
        foreach (Piece piece in pieces)
        {
            // At most sixteen beds are listed; pieces beyond that are not looked at.
            if (beds.Count >= MaximumBeds)
            {
                break;
            }

            Bed bed = piece != null ? piece.GetComponent<Bed>() : null;
            if (bed == null)
            {
                continue;
            }

            Vector3 spot = bed.GetSpawnPoint();
            long owner = ReadOwner(bed);
            bool spawnBed = IsPlayerSpawnBed(bed);

            // An intact bed of the player's spawn point or of her commander is remembered as somewhere she
            // may stand near when she has no bed of her own.
            if (Intact(bed) && (spawnBed || (owner != 0 && owner == body.Commander)))
            {
                // When more than one such bed is in range, the last one listed gives the position.
                lastPlayerBedNearby = true;
                lastPlayerBedPos = spot;
            }

            // Id is the bed's index in beds, which lets the chosen Id index straight back into
            // beds at the end.
            candidates.Add(new BedCandidate
            {
                Id = beds.Count,
                X = spot.x,
                Y = spot.y,
                Z = spot.z,
                OwnerId = owner,
                Valid = Intact(bed),
                Reserved = Leases.HeldByOther(bed.GetInstanceID(), Holder, now),
                PlayerSpawn = spawnBed,
            });
            beds.Add(bed);
        }

        long companionId = BedClaimRules.NpcOwnerId(body.Commander);
        // Without a custom spawn the position stays at zero and the flag tells the rules to ignore
        // it.
        bool hasPlayerSpawn = TryPlayerSpawn(out Vector3 playerSpawn);
        choice = BedChoiceRules.Choose(candidates, center.x, center.z, from.x, from.z, companionId,
            allowClaim && BedSleepSettings.ClaimFreeBed, radius, hasPlayerSpawn, playerSpawn.x, playerSpawn.z);
        // Nothing found gives null, and the choice says so in Found.
        return choice.Found ? beds[choice.Id] : null;
    }
}
