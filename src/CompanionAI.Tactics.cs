/*
 * Runs a fishing order and reclaims network ownership of a follower the game has released. It also
 * applies group-aware combat tactics. RefreshGroupScene fills groupFoes and groupChars, at most
 * every half second, with the nearby untamed hostile creatures. Pull refusal, target scoring,
 * chase holding, anchor choice, crowd anchoring and retreat headings all read that snapshot
 * through GroupIndex, and all fall back to neutral answers when a creature is not in it or tactics
 * are off. An anchor walk is started by StartAnchorWalk and then driven by GroupAnchorWalk on
 * later ticks until its time runs out or the point is reached.
 */
using System;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

public sealed partial class CompanionAI
{
    /// <summary>
    /// Looks up the CompanionFishing component lazily and caches it; while the object has none, the
    /// lookup is retried on every call.
    /// </summary>
    void FishingTick(float dt)
    {
        if (fishing == null)
        {
            fishing = GetComponent<CompanionFishing>();
        }

        if (fishing != null)
        {
            fishing.Tick(dt, realThreats);
        }
    }

    /// <summary>
    /// Returns true when fishing has taken this tick: the keeper is then moved or stopped and its
    /// status set from the fishing component's answer.
    /// </summary>
    bool TryFishingOrder(float dt, SurvivalNeeds needs)
    {
        if (fishing == null) fishing = GetComponent<CompanionFishing>();
        if (fishing == null || !fishing.Active) return false;
        if (AutoWorkYieldOwned() && !fishing.Active) return false;
        bool engaged = fishing.Drive(dt, needs, out Vector3 rodPoint, out float reach,
            out string status, out bool move, out bool faceRod, out Vector3 rod);
        // The navigation reset is consumed before the engaged check, so path failure counts, retry
        // delay and recovery flags are cleared even on a tick where fishing lets go, and the next
        // Go starts without old failures.
        if (fishing.TakeNavigationReset())
        {
            pathFailures = 0;
            retryDelay = 0f;
            moving = recoveryActive = navigationFailureReported = false;
        }

        if (!engaged) return false;
        body.Status = status;
        // Walks toward the rod point within the reach that fishing asked for; when fishing needs
        // no movement, any current walk is stopped instead.
        if (move) Go(dt, rodPoint, reach, true, null, false, GaitGoal.Task, false);
        else StopMoving();
        if (faceRod)
        {
            Vector3 toRod = rod - transform.position;
            // Only the horizontal direction counts for turning toward the rod; the 0.01 square
            // threshold (0.1 m) avoids turning toward a near-zero vector.
            toRod.y = 0f;
            if (toRod.sqrMagnitude > 0.01f) LookTowards(toRod);
        }

        return true;
    }

    /// <summary>
    /// Runs only on a peer that does not own the follower while its ZDO has no owner at all, and at
    /// most every half second. Cheap facts are gathered and evaluated first. The costlier checks
    /// (held body, leases, open work, portal) run only when that first pass already says Reclaim.
    /// Returns true only when ownership actually took after ClaimOwnership.
    /// </summary>
    bool FollowReclaimTick()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner()) return false;
        ZDO zdo = m_nview.GetZDO();
        if (zdo == null || zdo.HasOwner()) return false;
        float now = Time.time;
        // Throttle: with the last check at 10.0 s, a call at 10.2 s returns false and a call at
        // 10.5 s goes on.
        if (now - followReclaimCheckAt < 0.5f) return false;
        followReclaimCheckAt = now;
        try
        {
            ZNet net = ZNet.instance;
            Player commander = Player.m_localPlayer;
            if (net == null || commander == null || ZDOMan.instance == null) return false;
            Vector3 bodyPosition = zdo.GetPosition();
            Vector3 commanderPosition = commander.transform.position;
            long commanderId = commander.GetPlayerID();
            // HasOwner is false because the check above already returned on an owned ZDO; a zero
            // player id never counts as the commander.
            var facts = new FollowReclaimFacts
            {
                Enabled = RemoteKeeperSettings.CatchUp,
                FollowMode = zdo.GetInt("lc_mode", 0) == 0,
                CommandedByLocalPlayer = commanderId != 0L && zdo.GetLong("lc_commander", 0L) == commanderId,
                HasOwner = false,
                SessionKnown = ZDOMan.GetSessionID() != 0L,
                DedicatedServer = NetworkPark.Dedicated,
                PeerConnections = net.GetPeerConnections(),
                InsideActiveArea = ZNetScene.InActiveArea(bodyPosition, net.GetReferencePosition()),
                BodyY = bodyPosition.y,
                CommanderY = commanderPosition.y,
                DistanceToCommander = Vector3.Distance(bodyPosition, commanderPosition),
                SecondsSinceLastReclaim = now - followReclaimAt,
                CommanderAlive = !commander.IsDead(),
                CommanderTeleporting = commander.IsTeleporting(),
                CommanderAboard = commander.GetStandingOnShip() != null || commander.GetControlledShip() != null,
            };
            if (FollowReclaimRules.Evaluate(facts) != FollowReclaimReason.Reclaim) return false;
            // Any retained, archived, pending-ledger, dead or persistence-failed body is held, so
            // the second evaluation declines it.
            facts.BodyHeld = body.PersistenceError
                || zdo.GetBool("lc_dead_retained", false)
                || zdo.GetBool("lc_dead_archived_v1", false)
                || zdo.GetBool("lc_death_ledger_pending", false)
                || body.IsDead();
            // The count check skips the lease lookup entirely when no leases exist.
            facts.Leased = ActiveWorldKeepAlive.AllLeases.Count > 0 && ActiveWorldKeepAlive.Find(body) != null;
            facts.OpenWork = FollowReclaimOpenWork();
            facts.PortalHeld = CompanionPortalFollow.CatchUpHeldByPortal(
                zdo, bodyPosition, commanderId, commanderPosition);
            if (FollowReclaimRules.Evaluate(facts) != FollowReclaimReason.Reclaim) return false;
            // Stamped before claiming, so the next evaluation sees SecondsSinceLastReclaim
            // measured from this attempt.
            followReclaimAt = now;
            m_nview.ClaimOwnership();
            // The diagnostic is written at most once every 20 s however often reclaims happen.
            if (now - followReclaimLogAt >= 20f)
            {
                followReclaimLogAt = now;
                CompanionDiagnostics.Record(body, "follow-reclaim",
                    "the game released this follower (owner 0) " +
                    facts.DistanceToCommander.ToString("0", CultureInfo.InvariantCulture) +
                    " m from the commander, outside its active area: ownership claimed back");
            }

            return m_nview.IsOwner();
        }
        catch (Exception fault)
        {
            // A fault also stamps the reclaim time, so a failing attempt is spaced like a
            // successful one; its log shares the 20 s limit.
            followReclaimAt = now;
            if (now - followReclaimLogAt >= 20f)
            {
                followReclaimLogAt = now;
                CompanionDiagnostics.Record(body, "follow-reclaim",
                    "fault: " + fault.GetType().Name + ": " + fault.Message);
            }

            return false;
        }
    }

    /// <summary>
    /// True while any of these work components reports open or active work; a missing component
    /// counts as no work.
    /// </summary>
    bool FollowReclaimOpenWork()
        => (GetComponent<CompanionGoalLoop>()?.Open ?? false)
           || (GetComponent<CompanionHaul>()?.Active ?? false)
           || (GetComponent<CompanionFarm>()?.Active ?? false)
           || (GetComponent<CompanionChestSort>()?.Active ?? false)
           || (GetComponent<CompanionCampaign>()?.Open ?? false)
           || (GetComponent<CompanionScout>()?.HasActiveTask ?? false);

    /// <summary>
    /// True while a defence threat or enemy is set, or the last sighting or last attack lies within
    /// the given seconds; with seconds 5, a foe last seen 3 s ago counts.
    /// </summary>
    internal bool ThreatEngagedWithin(float seconds)
        => defenseThreat != null
           || enemy != null
           || Time.time - lastSeenAt <= seconds
           || Time.time - recentAttackTime <= seconds;

    // ── creature tactics ────
    //
    // Both combat settings must allow them, and they step aside while a
    // campaign owns the fight.

    bool GroupTacticsOn
        => CombatSettings.CreatureTactics && CombatSettings.TargetPriority
           && !CampaignOwnsFight(true);

    // The creatures around the keeper, read at most every half second so the
    // retreat, the chase and the target pick below share one picture.
    void RefreshGroupScene(Player commander)
    {
        // Callers within half a second of the last refresh reuse the same snapshot.
        if (Time.time - groupSceneAt < 0.5f) return;
        groupSceneAt = Time.time;
        // Clears old references so no Character from the previous snapshot stays held beyond the
        // new count.
        for (int i = 0; i < groupCount; i++) groupChars[i] = null;
        groupCount = 0;
        // With tactics off the snapshot stays empty, so every group method sees groupCount 0.
        if (!GroupTacticsOn) return;
        groupInterior = Character.InInterior(transform);
        Vector3 from = transform.position;
        foreach (Character c in Character.GetAllCharacters())
        {
            // The scene holds at most GroupFoeCapacity creatures; which ones are kept follows the
            // order GetAllCharacters yields them.
            if (groupCount >= GroupFoeCapacity) return;
            if (c == null || c == body || c.IsDead() || c.IsPlayer()) continue;
            if (c.IsTamed()) continue;
            Vector3 p = c.transform.position;
            float ground = Horizontal(from, p);
            // Creatures beyond GroupSceneMeters horizontally or more than 20 m above or below the
            // keeper are left out.
            if (ground > GroupSceneMeters || Math.Abs(p.y - from.y) > 20f) continue;
            if (!base.IsEnemy(c)) continue;
            var ai = c.GetBaseAI();
            var facts = ThreatReader.Read(
                body, c, false, body.Commander, recentAttacker,
                Time.time - recentAttackTime);
            bool canHarm = RealThreatRules.CanHarm(facts);
            float lingerRisk = 0f;
            // Only creatures within 12 m whose playbook has poison, cold or fire zones carry a
            // linger risk of 5.
            if (ground <= 12f)
            {
                var role = TacticPlan(c)?.Playbook?.Flags ?? default(PlaybookFlags);
                if ((role & (PlaybookFlags.PoisonCloud | PlaybookFlags.ColdZone | PlaybookFlags.FireZone)) != 0)
                {
                    lingerRisk = 5f;
                }
            }
            // A creature without a BaseAI is given 30 m view and hear ranges.
            float viewRange = ai != null ? ai.m_viewRange : 30f;
            // Indoors, a foe whose eye line to the keeper is blocked by solids gets view range 0
            // and so is treated as unable to see.
            if (groupInterior && c.m_eye != null && body.m_eye != null
                && Physics.Linecast(body.m_eye.position, c.m_eye.position, SolidsMask))
            {
                viewRange = 0f;
            }

            // A foe counts as melee when it does not use a ranged attack.
            groupFoes[groupCount] = new GroupFoe(
                p.x, p.z, GroupStateOf(c, ai, commander), !UsesRangedAttack(c), canHarm, viewRange,
                ai != null ? ai.m_hearRange : 30f, c.m_runSpeed,
                lingerRisk);
            groupChars[groupCount++] = c;
        }
    }

    /// <summary>
    /// States are checked in priority order: Engaged, then Sleeping, then Busy, then Idle, so a
    /// sleeping creature that recently struck the keeper is Engaged.
    /// </summary>
    FoeState GroupStateOf(Character c, BaseAI ai, Player commander)
    {
        Character target = ai?.GetTargetCreature();
        // A creature after the keeper or the commander, or one that struck
        // the keeper lately, is engaged.
        if (target == body || (commander != null && target == commander) || IsRecentAttacker(c))
        {
            return FoeState.Engaged;
        }

        if (ai != null && ai.IsSleeping())
        {
            return FoeState.Sleeping;
        }

        // A creature with another target, or one attacking a structure, is Busy rather than Idle.
        if (target != null || structureAttackers.ContainsKey(c))
        {
            return FoeState.Busy;
        }

        return FoeState.Idle;
    }

    /// <summary>
    /// Linear search of the snapshot; -1 for null or a creature not in it, which callers treat as
    /// having no group view.
    /// </summary>
    int GroupIndex(Character c)
    {
        if (c == null) return -1;
        for (int i = 0; i < groupCount; i++)
        {
            if (groupChars[i] == c) return i;
        }

        return -1;
    }

    // The fight's focus, a permitted hunt, a raid defence, or a creature
    // already after the commander is taken on whether or not anyone else is
    // close.
    bool GroupExempt(Character candidate, Player commander)
    {
        if (IsCombatFocus(candidate) || HuntPermits.Allows(body, candidate)
            || RaidDefends(candidate, commander))
        {
            return true;
        }

        // Otherwise exempt only when the candidate's AI is targeting the commander.
        Character target = candidate.GetBaseAI()?.GetTargetCreature();
        return commander != null && target == commander;
    }

    /// <summary>
    /// One shared 5 s gate for every group and anchor journal call, so one kind of entry can hold
    /// back another.
    /// </summary>
    void GroupJournal(string kind, string detail)
    {
        if (Time.time - groupJournalAt < 5f) return;
        groupJournalAt = Time.time;
        Journal(kind, detail);
    }

    // An idle creature is set aside when starting on it would wake more of
    // its group than `GroupPullRules` lets the keeper take on.
    bool GroupInitiativeRefused(Character candidate, Player commander)
    {
        if (!GroupTacticsOn) return false;
        int at = GroupIndex(candidate);
        // Only an idle, non-exempt creature in the snapshot can be refused.
        if (at < 0 || groupFoes[at].State != FoeState.Idle || GroupExempt(candidate, commander)) return false;
        Vector3 from = transform.position;
        bool ownRanged = OwnRanged();
        // Joiners counts the other creatures that starting on this one would wake, weighed by the
        // keeper's own ranged attack and whether it is indoors.
        int joiners = GroupPullRules.Joiners(groupFoes, groupCount, at, from.x, from.z, ownRanged, groupInterior);
        // The harmful foes already on the keeper count against the pull.
        int onUs = GroupWakeRules.EngagedHarmful(groupFoes, groupCount, at);
        // GroupPullRules.Refuse decides from foes already on the keeper, the joiners and whether
        // the candidate can harm.
        if (!GroupPullRules.Refuse(onUs, joiners, groupFoes[at].Harmful)) return false;
        // Repeats the journal's 5 s gate so NoteWhy is throttled together with the journal entry.
        if (Time.time - groupJournalAt >= 5f)
        {
            GroupJournal("group", "not starting a fight with " + candidate.m_name +
                ": it wakes " + joiners + " more; " + onUs +
                " already on me; crowd retreat at " + 4);
            NoteWhy(Altarex.Valheim.LivingCompanion.Core.CombatWhyKind.RouteBlocked, candidate,
                PluginText.Russian
                    ? Altarex.Valheim.LivingCompanion.Core.GroupFightTexts.PullRefusedRu(joiners)
                    : Altarex.Valheim.LivingCompanion.Core.GroupFightTexts.PullRefusedEn(joiners));
        }

        return true;
    }

    // What the creatures around a target cost to take it: the foes the walk
    // would cross and, for an idle target, the group it would wake.
    float GroupScore(Character candidate, bool onUs)
    {
        // Zero with tactics off or for a creature not in the snapshot, so such targets carry no
        // group cost.
        if (!GroupTacticsOn) return 0f;
        int at = GroupIndex(candidate);
        if (at < 0) return 0f;
        Vector3 from = transform.position;
        bool ownRanged = OwnRanged();
        // The crossing penalty covers foes on the walk to the target and depends on whether the
        // keeper fights at range.
        float penalty = GroupTargetRules.Penalty(GroupTargetRules.Crossing(
            groupFoes, groupCount, at, from.x, from.z), ownRanged);
        // The wake cost is added only for an idle target not already on the keeper.
        if (!onUs && groupFoes[at].State == FoeState.Idle)
        {
            penalty += GroupPullRules.Score(GroupPullRules.Joiners(
                groupFoes, groupCount, at, from.x, from.z, ownRanged, groupInterior));
        }

        return penalty;
    }

    // The walk to a target is held while it would wake idle creatures near
    // it; held long enough, the target is set aside.
    bool GroupChaseHolds(Character target, Player commander)
    {
        // Every release path resets groupHoldSince to -1 so the next hold starts its timer fresh.
        if (!GroupTacticsOn)
        {
            groupHoldSince = -1;
            return false;
        }
        int at = GroupIndex(target);
        // Never held for a target outside the snapshot, an exempt one, or an idle ranged one.
        if (at < 0 || GroupExempt(target, commander) || (groupFoes[at].State == FoeState.Idle && !groupFoes[at].Melee))
        {
            groupHoldSince = -1;
            return false;
        }
        Vector3 from = transform.position, to = target.transform.position;
        int count = GroupChaseRules.NewJoiners(
            groupFoes, groupCount, at, from.x, from.z, to.x, to.z, groupInterior);
        if (!GroupChaseRules.Holds(count, false))
        {
            groupHoldSince = -1;
            return false;
        }
        int id = target.GetInstanceID();
        // The hold timer restarts when the target changes or no hold is running.
        if (groupHoldId != id || groupHoldSince < 0)
        {
            groupHoldId = id;
            groupHoldSince = Time.time;
        }
        // After 8 s of holding, a non-idle target is ignored through the chase; an idle one is
        // only held, never set aside this way.
        if (Time.time - groupHoldSince >= 8f && groupFoes[at].State != FoeState.Idle)
        {
            // A long hold sets the foe aside instead of standing it out.
            chase.Ignore(id, Time.time);
            groupHoldSince = -1;
            Journal("group", "set aside " + target.m_name + ": it stays by a group of " + count +
                " I would wake");
        }

        // While holding, the keeper stands still facing the target; true tells the caller not to
        // walk this tick.
        StopMoving();
        LookTowards(to - from);
        body.NoteShot("holding: the walk to it would wake another group");
        body.Status = PluginText.Russian
            ? Altarex.Valheim.LivingCompanion.Core.GroupFightTexts.ChaseHoldRu(count)
            : Altarex.Valheim.LivingCompanion.Core.GroupFightTexts.ChaseHoldEn(count);
        GroupJournal("group", "not walking to " + target.m_name + ": " + count +
            " idle creature(s) near it would wake");
        return true;
    }

    // The open directions around a point: a direction is closed only when
    // both the low and the high ray hit something close.
    int OpenRaysAt(Vector3 point)
    {
        // Eight directions 45° apart, yaw 0 along +Z. Each casts a low ray at 1 m and a high ray
        // at 1.8 m, 1.6 m long. A low rock that blocks only the low ray leaves that direction
        // open, so a wall on three sides gives 5.
        int open = 0;
        for (int d = 0; d < 8; d++)
        {
            float yaw = d * 45f * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            if (Physics.Raycast(point + Vector3.up, dir, 1.6f, SolidsMask)
                && Physics.Raycast(point + Vector3.up * 1.8f, dir, 1.6f, SolidsMask))
            {
                continue;
            }

            open++;
        }

        return open;
    }

    int AnchorHereOpen()
    {
        // The cached count is reused for half a second while the keeper has moved less than 0.75 m
        // horizontally.
        if (Time.time - anchorHereAt < 0.5f && Horizontal(transform.position, anchorHerePos) < 0.75f)
        {
            return anchorHereOpen;
        }

        anchorHereAt = Time.time;
        anchorHerePos = transform.position;
        return anchorHereOpen = OpenRaysAt(transform.position);
    }

    // The anchor for the fight in hand: a spot a step off a nearby wall,
    // above water, level with the keeper and reachable, chosen by
    // `GroupAnchorRules` against the foes and the commander's position.
    // -1 when the ground offers none.
    int ChooseAnchor(Player commander, out int melee, out int exposure, out string reason)
    {
        Vector3 from = transform.position;
        Vector3 leader = commander != null ? commander.transform.position : default;
        // The engaged melee count is returned to callers for status text and exposure.
        melee = GroupAnchorRules.EngagedMelee(groupFoes, groupCount);
        int spots = 0;
        for (int d = 0; d < 8; d++)
        {
            float yaw = d * 45f * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            // A direction gives a candidate only with a wall between 1 m and 6 m away.
            if (!Physics.Raycast(
                    from + Vector3.up, dir, out RaycastHit wall,
                    6f, SolidsMask)
                || wall.distance < 1f)
            {
                continue;
            }

            // A step off the wall, its access judged at the spot itself:
            // walkable, and no wall between it and the keeper.
            Vector3 spot = from + dir * (wall.distance - 0.8f);
            // The spot lies 0.8 m short of the wall: a wall at 4 m gives a spot 3.2 m out. It
            // needs ground found there above 30.1 and within 1.5 m of the keeper's height.
            bool access = StandHeight(spot, out float anchorHeight)
                          && anchorHeight > 30.1f
                          && Math.Abs(anchorHeight - from.y) <= 1.5f;
            if (access)
            {
                spot.y = anchorHeight;
                // The spot must also be in line of sight from the keeper's centre to 1 m above it
                // and have a path.
                access = !Physics.Linecast(body.GetCenterPoint(), spot + Vector3.up, SolidsMask)
                         && HavePath(spot);
            }

            // Spots without access are still recorded, with all 8 rays and access false, so Choose
            // can see and pass over them; at most eight spots are filled.
            anchorSpots[spots++] = new AnchorSpot(
                spot.x, spot.z,
                access ? OpenRaysAt(spot) : 8,
                access);
        }

        // NaN coordinates stand for having no commander.
        float leaderX = float.NaN, leaderZ = float.NaN;
        if (commander != null)
        {
            leaderX = leader.x;
            leaderZ = leader.z;
        }

        int chosen = GroupAnchorRules.Choose(
            anchorSpots, spots, AnchorHereOpen(), from.x, from.z,
            groupFoes, groupCount, leaderX, leaderZ, groupInterior, out reason);
        // Exposure is judged at the chosen spot, or at the keeper's current ground when none was
        // chosen.
        exposure = chosen >= 0
            ? GroupAnchorRules.Exposure(melee, anchorSpots[chosen].OpenRays)
            : GroupAnchorRules.Exposure(melee, AnchorHereOpen());
        if (chosen >= 0)
        {
            // The anchor point starts at the keeper's height and is lowered or raised to the
            // ground found at the spot; it is left untouched when nothing is chosen.
            anchorPoint = new Vector3(anchorSpots[chosen].X, from.y, anchorSpots[chosen].Z);
        }

        if (chosen >= 0 && StandHeight(anchorPoint, out float groundHeight))
        {
            anchorPoint.y = groundHeight;
        }

        return chosen;
    }

    // Takes up an anchor when the engaged melee foes and the keeper's health
    // call for one. The walk is brief.
    bool GroupAnchorStep(float dt, Player commander)
    {
        // A walk already under way continues before any gate is checked.
        if (GroupAnchorWalk(dt)) return true;
        if (!GroupTacticsOn || Time.time < anchorNextAt
            || sideStepUntil >= 0f || evading || body.InAttack()
            || body.Evasion.Busy || ZoneSystem.instance == null)
        {
            return false;
        }

        // A new anchor decision is made at most once a second.
        anchorNextAt = Time.time + 1f;
        // Health is taken as a fraction with the maximum floored at 1: 60 of 200 gives 0.3.
        if (!GroupAnchorRules.Wanted(
                GroupAnchorRules.EngagedMelee(groupFoes, groupCount),
                body.GetHealth() / Math.Max(1f, body.GetMaxHealth())))
        {
            return false;
        }

        int spot = ChooseAnchor(commander, out int melee, out int exposure, out string reason);
        if (spot < 0)
        {
            GroupJournal("anchor", "staying: " + reason);
            return false;
        }

        return StartAnchorWalk(PluginText.Russian
            ? Altarex.Valheim.LivingCompanion.Core.GroupFightTexts.AnchorRu(exposure, melee)
            : Altarex.Valheim.LivingCompanion.Core.GroupFightTexts.AnchorEn(exposure, melee),
            "anchor: " + reason);
    }

    // The same anchor answering a crowd retreat the keeper cannot win by
    // running: only for a non-lethal crowd retreat, at half health or more,
    // against a pack that outruns the keeper.
    bool GroupAnchorInsteadOfRetreat(float dt, CombatPostureDecision tactic,
        bool disengaging, Player commander)
    {
        // When any condition fails, a running anchor walk is cancelled and the keeper stopped, so
        // the retreat can take over.
        if (!GroupTacticsOn
            || disengaging
            || tactic.Posture != CombatPosture.Retreat
            || tactic.Cause != RetreatCause.Crowd
            || tactic.Risk == SurvivalRisk.Lethal
            || body.GetHealth() / Math.Max(1f, body.GetMaxHealth()) < 0.5f
            || !GroupAnchorRules.PackOutruns(groupFoes, groupCount, body.m_runSpeed))
        {
            if (anchorUntil >= 0f)
            {
                anchorUntil = -1f;
                StopMoving();
            }

            return false;
        }

        // An ongoing walk continues; otherwise the same once-a-second gate as GroupAnchorStep
        // applies.
        if (GroupAnchorWalk(dt)) return true;
        if (Time.time < anchorNextAt || evading || body.InAttack()
            || body.Evasion.Busy || ZoneSystem.instance == null)
        {
            return false;
        }

        anchorNextAt = Time.time + 1f;
        int spot = ChooseAnchor(commander, out _, out int exposure, out string reason);
        if (spot < 0)
        {
            GroupJournal("anchor", "crowd retreat stands: " + reason);
            return false;
        }

        return StartAnchorWalk(
            (PluginText.Russian
                ? Altarex.Valheim.LivingCompanion.Core.GroupFightTexts.HoldAnchorRu(exposure)
                : Altarex.Valheim.LivingCompanion.Core.GroupFightTexts.HoldAnchorEn(exposure)),
            "crowd answered by an anchor instead of a retreat: " + reason);
    }

    // The tail both anchor walks share: time the walk, hold off the next
    // choice, note why, journal the spot and break off the fight.
    bool StartAnchorWalk(string status, string journal)
    {
        // The walk lasts at most 3 s, and no new anchor is chosen for 5 s, overriding the 1 s gate
        // set by the callers.
        anchorUntil = Time.time + 3f;
        anchorStatus = status;
        anchorNextAt = Time.time + 5f;
        NoteWhy(CombatWhyKind.Flank, null, status);
        Journal("anchor", journal + "; " + F1(Horizontal(transform.position, anchorPoint)) + " m");
        // Combat is stopped so the walk is not interrupted by attacks.
        body.StopCombat();
        return true;
    }

    // The anchor walk itself, released once its time is up, the point is
    // reached, tactics are off or an evasion takes over.
    bool GroupAnchorWalk(float dt)
    {
        // A negative anchorUntil means no walk is running.
        if (anchorUntil < 0f) return false;
        // Released when time is up, the point is within 0.5 m, tactics turn off or an evasion is
        // busy.
        if (!GroupTacticsOn || Time.time >= anchorUntil
            || Horizontal(transform.position, anchorPoint) <= 0.5f
            || body.Evasion.Busy)
        {
            anchorUntil = -1f;
            StopMoving();
            return false;
        }

        body.Status = anchorStatus;
        bool swim = false;
        // Beyond 2 m the walk heads straight; the 0.4 m reach lies inside the 0.5 m release
        // distance so arrival ends the walk.
        bool straight = Horizontal(transform.position, anchorPoint) > 2f;
        Go(dt, anchorPoint, 0.4f, swim, null, straight, GaitGoal.Flee, false);
        return true;
    }

    // Whether the fight wants an anchor and the keeper's own ground already
    // lets no more than three melee foes at once.
    bool GroupHoldsAnchor()
        => GroupTacticsOn
           && GroupAnchorRules.Wanted(
               GroupAnchorRules.EngagedMelee(groupFoes, groupCount),
               body.GetHealth() / Math.Max(1f, body.GetMaxHealth()))
           && GroupAnchorRules.Capacity(AnchorHereOpen()) <= 3;

    // At the keeper's ground the crowd that counts is what the open
    // directions let through (`GroupAnchorRules.AnchoredCrowd`).
    int AnchoredCrowd(int crowd)
    {
        // Crowds under four, or with tactics off or an empty snapshot, pass through unchanged.
        if (crowd < 4 || !GroupTacticsOn || groupCount == 0) return crowd;
        int open = AnchorHereOpen();
        int anchored = GroupAnchorRules.AnchoredCrowd(
            crowd,
            GroupAnchorRules.MeleeHarmful(groupFoes, groupCount, true),
            GroupAnchorRules.MeleeHarmful(groupFoes, groupCount, false),
            open,
            GroupAnchorRules.PackOutruns(groupFoes, groupCount, body.m_runSpeed));
        // Logged only when anchoring changed the count, with its own 5 s gate.
        if (anchored != crowd && Time.time - anchorCrowdJournalAt >= 5f)
        {
            anchorCrowdJournalAt = Time.time;
            Journal(
                "anchor",
                "crowd " + crowd + " -> " + anchored + ": " +
                open + " of " + 8 +
                " directions free here (at most " + GroupAnchorRules.Capacity(open) +
                " melee at once)");
        }

        return anchored;
    }

    // A retreat heading that runs into creatures is swapped for the first
    // safe ray among the preferred heading, straight away, and the side
    // banks of "away".
    Vector3 GroupRetreatHeading(Vector3 preferred, Vector3 away)
    {
        // With tactics off, no creatures or a near-zero preferred heading, the heading is returned
        // as given.
        if (!GroupTacticsOn || groupCount == 0 || preferred.sqrMagnitude < 0.01f)
        {
            return preferred;
        }

        away.y = 0f;
        if (away.sqrMagnitude < 0.01f) return preferred;
        away.Normalize();
        // Every candidate ray gets the same corridor length.
        float length = Altarex.Valheim.LivingCompanion.Core.ExplorationEvasionPolicy.RetreatCorridor(0);
        int rays = 0;
        // Candidate 0 is the preferred heading, 1 is straight away, and the rest are "away"
        // rotated by each GroupSideDegrees step.
        groupRouteX[rays] = preferred.x;
        groupRouteZ[rays] = preferred.z;
        groupRouteLength[rays++] = length;
        groupRouteX[rays] = away.x;
        groupRouteZ[rays] = away.z;
        groupRouteLength[rays++] = length;
        foreach (float step in GroupSideDegrees)
        {
            float yaw = step * Mathf.Deg2Rad;
            float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
            // A plain 2D rotation in the x/z plane.
            groupRouteX[rays] = away.x * cos - away.z * sin;
            groupRouteZ[rays] = away.x * sin + away.z * cos;
            groupRouteLength[rays++] = length;
        }

        Vector3 from = transform.position;
        int safe = GroupRetreatRules.FirstSafe(
            from.x, from.z, groupRouteX, groupRouteZ, groupRouteLength, rays,
            groupFoes, groupCount, groupInterior);
        // When FirstSafe returns 0 or less, the preferred heading is kept.
        if (safe <= 0) return preferred;
        JournalRetreat(
            "group-heading " + safe,
            "the preferred heading runs into creatures ahead or past an idle group; retreating away from another group, not through it");
        return new Vector3(groupRouteX[safe], 0f, groupRouteZ[safe]).normalized;
    }

    // On the first attempt, retreat goals whose routes clear every group
    // (`GroupRetreatRules.RouteSafe`) are ordered ahead of the rest.
    int GroupRetreatGoalIndex(
        int attempt,
        int count,
        float[] x,
        float[] z,
        float[] distance)
    {
        // Without group ordering, attempts rotate through the goals shifted by pathRetreatSkip.
        int index = (attempt + pathRetreatSkip) % count;
        if (!GroupTacticsOn || groupCount == 0 || count <= 1)
        {
            return index;
        }

        // The order is built only on the first attempt; later attempts reuse it. Pass 0 takes the
        // safe goals and pass 1 the rest, each in their own order. With three goals where only
        // goal 2 is safe, the order is 2, 0, 1 and attempt 0 with no skip picks 2.
        if (attempt == 0)
        {
            Vector3 from = transform.position;
            int ordered = 0;
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < count && i < groupGoalOrder.Length; i++)
                {
                    if (GroupRetreatRules.RouteSafe(from.x, from.z, x[i], z[i], distance[i], groupFoes, groupCount, groupInterior)
                        == (pass == 0))
                    {
                        groupGoalOrder[ordered++] = i;
                    }
                }
            }
        }

        return groupGoalOrder[(attempt + pathRetreatSkip) % count];
    }

    // How close the nearest melee foe on the keeper presses; a stationary
    // hitter that cannot reach the keeper does not count.
    float PressedMeleeDistance()
    {
        // Infinity when no melee foe is pressing.
        float nearest = float.PositiveInfinity;
        foreach (Character foe in visibleEnemies)
        {
            if (foe == null || foe.IsDead() || !base.IsEnemy(foe)) continue;
            if (UsesRangedAttack(foe)) continue;
            // Only foes targeting the keeper or that struck it recently count.
            if (foe.GetBaseAI()?.GetTargetCreature() != body && !IsRecentAttacker(foe)) continue;
            float distance = Vector3.Distance(transform.position, foe.transform.position);
            // A stationary hitter out of its hit range is skipped.
            if (StationaryHitter(foe, out float hitRange)
                && !StationaryHitterRules.CanHit(distance, hitRange)) continue;
            if (distance < nearest) nearest = distance;
        }

        return nearest;
    }

    /// <summary>
    /// Holds while the guarded creature is alive and attacking and the time since the guard began
    /// is still allowed.
    /// </summary>
    bool PackGuardHolds()
        => packGuardOn != null && !packGuardOn.IsDead()
            && packGuardOn.InAttack()
            && Altarex.Valheim.LivingCompanion.Core.PackGuardRules.HoldAllowed(Time.time - packGuardSince);

    /// <summary>
    /// Resets the guard; -1 for packGuardSince marks no guard running.
    /// </summary>
    void EndPackGuard()
    {
        packGuardOn = null;
        packGuardAttack = null;
        packGuardSince = -1f;
        packGuardCounted = false;
    }
}
