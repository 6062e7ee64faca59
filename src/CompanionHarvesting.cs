using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Companion-owned execution of confirmed wood/stone harvesting. Target and tool are selected by the companion.
    /// Observation follows the companion's body; stock exactly-once drops remain authoritative.
    /// </summary>
    public sealed class CompanionHarvesting : MonoBehaviour
    {
        /// <summary>
        /// Counts aim moves made by TryFocusWeakerStone; neither ResetAreaFocus nor ResetExecution
        /// clears it, so it totals over the component's life.
        /// </summary>
        internal int FocusSwitches => focusSwitches;
        /// <summary>
        /// Swing count at which the weaker-stone search last ran, or -1 before any run;
        /// TryFocusWeakerStone compares it with focusSwings so the search runs at most once per
        /// landed swing.
        /// </summary>
        private int focusChecked = -1;

        // Workable areas focus: when the swings spread over several small stones, the aim goes to a weaker stone.
        private int focusSwings, focusLogged, focusSwitches;
        /// <summary>
        /// Unscaled time before which no new switch is considered; it is set one second after each
        /// switch.
        /// </summary>
        private float focusAfter;

        /// <summary>
        /// Runs on every new target, in AbandonTarget and in ResetExecution; focusSwitches is left
        /// as it is.
        /// </summary>
        private void ResetAreaFocus() { focusSwings = 0; focusLogged = 0; focusAfter = 0f; focusChecked = -1; }
        /// <summary>
        /// Called from Evaluate each time the body's accepted-trigger counter has changed.
        /// </summary>
        private void NoteFocusSwing() => focusSwings++;

        /// <summary>
        /// Returns true only when the aim moved to another stone. Evaluate calls it every frame
        /// after the tool is equipped and ignores the result, since a move only swaps the target
        /// and restarts its watches.
        /// </summary>
        private bool TryFocusWeakerStone(ItemDrop.ItemData tool)
        {
            // Only pile targets are refocused, so trees, logs and single sources keep their aim
            // here.
            if (target == null || !NativeHarvestTargets.IsPile(target)) return false;
            // A diagnostic line every eight landed swings: with focusLogged at 0 the line is
            // written at swing 8, focusLogged becomes 8 and the next line waits for swing 16.
            if (focusSwings - focusLogged >= 8)
            {
                focusLogged = focusSwings;
                CompanionDiagnostics.Record(body, "harvest-areas", "swings=" + focusSwings + " switches=" + focusSwitches + " " + NativeHarvestTargets.PileSummary(target));
            }
            // No search during the one-second hold after a switch, before the first landed swing,
            // or while an attack animation runs.
            if (Time.unscaledTime < focusAfter || focusSwings < 1 || body.InAttack()) return false;
            // The count changes only on a landed swing, so an unchanged count means this swing was
            // already checked.
            if (focusSwings == focusChecked) return false;
            focusChecked = focusSwings;
            // Probe origin at the companion plus the attack height, never lower than 0.5 m: an
            // attack height of 0.3 still probes from 0.5 m.
            Vector3 reach = body.transform.position + Vector3.up * Mathf.Max(0.5f, tool.m_shared.m_attack.m_attackHeight);
            // The attack range and the swing count go to FocusWeaker; a null result keeps the
            // current stone.
            var better = NativeHarvestTargets.FocusWeaker(target, reach, tool.m_shared.m_attack.m_attackRange, focusSwings);
            if (better == null) return false;
            CompanionDiagnostics.Record(body, "harvest-focus", "the swings spread over the pile: aim moves to a weaker stone " + better.HitCollider.name + " (was " + target.HitCollider.name + ") " + NativeHarvestTargets.PileSummary(better));
            // The new stone takes the old one's place without blocking it, so the old stone stays
            // selectable by later scans.
            target = better;
            focusSwitches++;
            // The swing counters and the focus check start over so counts made on the old stone do
            // not carry over; focusAfter stops a second switch within one second.
            focusSwings = 0;
            focusLogged = 0;
            focusChecked = -1;
            focusAfter = Time.unscaledTime + 1f;
            // hasLastPosition false makes the next approach frame report zero movement instead of
            // a jump, and the watches restart so progress or stalls measured on the old stone are
            // not held against the new one.
            hasLastPosition = false;
            watch.Reset();
            effect.Reset();
            return true;
        }

        // Stand search found nothing: the in-place pass may start within this window.
        private float standExhaustedAt = -100f;
        /// <summary>
        /// Seconds after a stand search is exhausted during which a walking frame may still open
        /// the in-place pass.
        /// </summary>
        private const float StandExhaustedWindow = 3.5f;
        /// <summary>
        /// Minimum gap between TryEnterInPlace attempts for every trigger except BlockedByLogs,
        /// which has its own one-second probe timer.
        /// </summary>
        private const float EnterRetrySeconds = 0.5f;
        /// <summary>
        /// Cap on the per-source stand memory; MemoryOf clears the whole dictionary when it holds
        /// this many entries rather than evicting one.
        /// </summary>
        private const int MemorySources = 16;
        /// <summary>
        /// Sidestep state: the stand to walk to, the source key it was chosen for, and its expiry
        /// in unscaled time. WaitForCharacter, RepositionForObstacle, RepositionStandStalled and
        /// TakeTreeStand all write it.
        /// </summary>
        private float sidestepUntil;
        private Vector3 sidestepStand;
        private HarvestSourceKey sidestepKey;
        /// <summary>
        /// Holds only while unexpired, for the current targetKey and with a target present, so
        /// picking another source makes an old sidestep inert without clearing it.
        /// </summary>
        internal bool SidestepActive => sidestepUntil > Time.unscaledTime && sidestepKey.Equals(targetKey) && target != null;
        /// <summary>
        /// Seconds a character has blocked the swing path, growing by at most 0.2 s per frame and
        /// cleared on every landed or started strike.
        /// </summary>
        private float characterWait;
        internal float CharacterWaitSeconds => characterWait;
        /// <summary>
        /// Height above a candidate stand from which StrikeLineClear casts its rays toward the
        /// source.
        /// </summary>
        private const float StandChestHeight = 1.3f;
        /// <summary>
        /// Zeroing sidestepUntil ends any active sidestep together with the wait and its status.
        /// </summary>
        private void ResetCharacterWait() { characterWait = 0f; sidestepUntil = 0f; lastBlocker = ""; }

        // One line per source and phase is enough to reconstruct the geometry afterwards.
        private HarvestSourceKey journalledApproach;
        private HarvestSourceKey journalledArrival;

        /// <summary>
        /// Both are set in Awake from the same GameObject; Evaluate returns early while either is
        /// missing.
        /// </summary>
        private CompanionHumanoid body;
        private ZNetView view;
        /// <summary>
        /// The native target being worked, or null while scanning; targetKey is its key and stays
        /// set after the target is dropped.
        /// </summary>
        private NativeHarvestTarget target;
        private HarvestSourceKey targetKey;
        /// <summary>
        /// Command id this state is bound to; zero after ResetExecution, so the next Evaluate
        /// rebinds unless the command itself is zero.
        /// </summary>
        private long task;
        /// <summary>
        /// Unscaled time before which Evaluate does not scan for a new target.
        /// </summary>
        private float scanAfter;
        /// <summary>
        /// Unscaled time before which no new strike starts; the stand path, the trial path and the
        /// in-place path each set it 0.8 s after a started strike.
        /// </summary>
        private float attackAfter;
        /// <summary>
        /// Time the current target was picked; a target that turns invalid within two seconds of it
        /// without a landed swing is blocked as unusable.
        /// </summary>
        private float selectedAt;
        /// <summary>
        /// Companion position from the previous approach frame; while hasLastPosition is false the
        /// next frame counts zero movement.
        /// </summary>
        private Vector3 lastPosition;
        private bool hasLastPosition;
        /// <summary>
        /// Landed swings on the current target; zero means an invalid target was never worked, so
        /// its disappearance is not counted as a felled tree or broken stone.
        /// </summary>
        private int swingsOnTarget;
        /// <summary>
        /// Snapshots of the body's accepted and refused trigger counters; Evaluate treats any
        /// difference as a new event and then copies the current value.
        /// </summary>
        private int seenAccepted;
        private int seenRefused;
        /// <summary>
        /// Next time the weather-denied diagnostic may be written; each write pushes it ten seconds
        /// ahead.
        /// </summary>
        private float standDeniedLogAt;
        /// <summary>
        /// Set by a terminal stop; Evaluate then keeps returning lastTerminal until ResetExecution
        /// or a new command binding clears it.
        /// </summary>
        private bool terminalLatched;

        /// <summary>
        /// Timed memory of sources that failed, keyed by source, with a reason and a total budget;
        /// AbandonTarget leaves it untouched.
        /// </summary>
        private readonly HarvestSourceBlockList blocks = new HarvestSourceBlockList();
        /// <summary>
        /// watch judges approach stalls and repeated swing refusals; effect judges runs of landed
        /// swings that did not lower the source's health.
        /// </summary>
        private readonly HarvestProgressWatch watch = new HarvestProgressWatch();
        private readonly HarvestEffectWatch effect = new HarvestEffectWatch();

        /// <summary>
        /// Static, so every companion instance shares these buffers; each is filled and read within
        /// a single call.
        /// </summary>
        private static readonly RaycastHit[] feetHits = new RaycastHit[16];
        private static readonly RaycastHit[] lineHits = new RaycastHit[32];
        private static readonly Collider[] logBuffer = new Collider[256];
        /// <summary>
        /// Instance ids of logs already checked in the current AnyLogMoving pass, so a log with
        /// several colliders is judged once.
        /// </summary>
        private static readonly HashSet<int> logSeen = new HashSet<int>();

        /// <summary>
        /// Writes at most one harvest-approach and one harvest-arrived line per source key;
        /// Evaluate calls it on every walk frame.
        /// </summary>
        private void JournalApproach(Vector3 stand, float distance)
        {
            if (target == null) return;
            // Arrival uses the same 0.55 m as Evaluate's arrival test, so the journal and the
            // strike logic agree on the phase.
            bool arrived = distance <= InteractionStopDistance;
            // Each phase keeps only the last key, so after another source is journalled in that
            // phase, returning to this one writes its line again.
            if ((arrived ? journalledArrival : journalledApproach).Equals(targetKey)) return;
            if (arrived) journalledArrival = targetKey;
            else journalledApproach = targetKey;
            CompanionDiagnostics.Record(body, arrived ? "harvest-arrived" : "harvest-approach", "stand=(" + stand.x.ToString("0.0", CultureInfo.InvariantCulture) + "," + stand.z.ToString("0.0", CultureInfo.InvariantCulture) + ") toStand=" + distance.ToString("0.00", CultureInfo.InvariantCulture) + " " + body.DescribeHarvestGeometry(target));
        }

        /// <summary>
        /// Called for each landed swing and each started strike: the character wait and its status
        /// end, a stand reached by repositioning is remembered as good, and an active sidestep is
        /// extended to seven seconds from now so the companion keeps the stand that worked.
        /// </summary>
        private void NoteSwingProgress()
        {
            characterWait = 0f;
            lastBlocker = "";
            NoteStrikeProgress();
            if (SidestepActive) sidestepUntil = Time.unscaledTime + 7f;
        }

        /// <summary>
        /// With an active sidestep its stand replaces the computed one; otherwise PreferredStand
        /// may swap in a stand remembered as good for this source.
        /// </summary>
        private Vector3 SidestepStand(Vector3 defaultStand)
        {
            if (!SidestepActive) return PreferredStand(defaultStand);
            return sidestepStand;
        }

        /// <summary>A character stands in the swing path: wait, step aside, or give the source up after a while.</summary>
        private bool WaitForCharacter(float dt, Vector3 point, float standOff, out Vector3 destination, out string status, out bool block)
        {
            destination = body.transform.position;
            block = false;
            // The clamp keeps a frame hitch from jumping the clock: a one-second frame adds only
            // 0.2 s.
            characterWait += Mathf.Clamp(dt, 0f, 0.2f);
            // An empty blocker label from the body falls back to a generic character text.
            string who = body.HarvestSwingBlockerLabel.Length > 0 ? body.HarvestSwingBlockerLabel : PluginText.T("boss.character");
            // Once the wait passes the expiry rule the source is given up, whatever sidestep
            // options remain.
            if (HarvestStandRules.CharacterWaitExpired(characterWait))
            {
                status = PluginText.F("harvest.the_swing_path_has_been_occupied_for_s_already", who, characterWait.ToString("0"));
                block = true;
                return false;
            }
            Vector3 aside;
            // A sidestep is searched only when ShouldSidestep allows it for the current wait and
            // sidestep state; a failed search falls through to plain waiting.
            if (HarvestStandRules.ShouldSidestep(characterWait, SidestepActive) && TryPickSidestep(point, standOff, body.HarvestSwingBlockerPosition, out aside))
            {
                // The sidestep stand is tied to this target and holds for seven seconds; any
                // queued attack is cleared and the approach watch restarts so the walk is not
                // judged against earlier stall data.
                sidestepStand = aside;
                sidestepKey = targetKey;
                sidestepUntil = Time.unscaledTime + 7f;
                body.ClearHarvestAttack();
                hasLastPosition = false;
                watch.Reset();
                destination = aside;
                status = PluginText.F("harvest.stepping_aside_stands_in_the_swing_path_i_am_not", who);
                lastBlocker = status;
                return true;
            }
            status = PluginText.F("harvest.waiting_stands_in_the_swing_path_s_i_am_not", who, characterWait.ToString("0"));
            lastBlocker = status;
            return false;
        }

        /// <summary>
        /// Tries stands on a circle of radius standOff around the strike point, at bearings turned
        /// from the direction toward the companion in the order HarvestStandRules.SidestepOffsets
        /// gives. The first with a dry path wins, and the first reachable only by swimming is the
        /// fallback.
        /// </summary>
        private bool TryPickSidestep(Vector3 point, float standOff, Vector3 blocker, out Vector3 stand)
        {
            stand = default(Vector3);
            if (Pathfinding.instance == null || !Finite(point) || !Finite(blocker)) return false;
            // Horizontal direction from the strike point to the companion; when the companion
            // stands on the point, the reverse of its facing is used.
            Vector3 away = body.transform.position - point;
            away.y = 0f;
            if (away.sqrMagnitude < 0.001f) away = -body.transform.forward;
            away.y = 0f;
            away.Normalize();
            // Atan2(x, z) measures from +z toward +x, matching the Sin/Cos pair below: a companion
            // due +x of the point gives 90 degrees.
            float bearing0 = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
            bool hasWater = false;
            Vector3 water = default(Vector3);
            foreach (float offset in HarvestStandRules.SidestepOffsets)
            {
                float bearing = HarvestStandRules.TurnBearing(bearing0, offset) * Mathf.Deg2Rad;
                Vector3 candidate = point + new Vector3(Mathf.Sin(bearing), 0f, Mathf.Cos(bearing)) * standOff;
                float groundY;
                // Candidates take the terrain height, or the companion's own height when the zone
                // system has none.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(candidate, out groundY)) candidate.y = groundY;
                else candidate.y = body.transform.position.y;
                // Non-finite candidates are skipped, as are those ClearOfCharacter rejects against
                // the blocker's position with 3.2 as its distance argument.
                if (!Finite(candidate) || !HarvestStandRules.ClearOfCharacter(candidate.x, candidate.z, blocker.x, blocker.z, 3.2f)) continue;
                // Path checks use the non-swimming agent; a candidate with no dry path is kept
                // only if SwimStand accepts it and no earlier one was kept.
                if (!Pathfinding.instance.HavePath(body.transform.position, candidate, Pathfinding.AgentType.HumanoidNoSwim))
                {
                    if (!hasWater && SwimStand(candidate)) { hasWater = true; water = candidate; }
                    continue;
                }
                stand = candidate;
                return true;
            }
            // A swim stand is returned only when no candidate had a dry path.
            if (hasWater)
            {
                stand = water;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Distance to the stand at or under which the companion counts as arrived and may strike.
        /// </summary>
        internal float InteractionStopDistance => 0.55f;

        // Blocked-source memory: no single source may be retried without a genuine reason.
        internal int UnavailableSources => blocks.ActiveCount(Time.unscaledTime);
        internal int TotalUnavailableEvents => blocks.TotalBlocks;

        /// <summary>
        /// The head always lists the no-path, stalled-approach and swing-denied counts; the
        /// unusable and futile parts are appended only when non-zero.
        /// </summary>
        private string DescribeBlocks(float now)
        {
            int unusable = blocks.ActiveCount(now, HarvestBlockReason.Unusable);
            int futile = blocks.ActiveCount(now, HarvestBlockReason.Futile);
            return PluginText.F("harvest.blocks_head", blocks.ActiveCount(now, HarvestBlockReason.NoPath), blocks.ActiveCount(now, HarvestBlockReason.ApproachStalled), blocks.ActiveCount(now, HarvestBlockReason.SwingDenied))
                + (unusable > 0 ? PluginText.F("harvest.blocks_unusable", unusable) : "")
                + (futile > 0 ? PluginText.F("harvest.blocks_futile", futile) : "");
        }
        /// <summary>
        /// Status of the last terminal stop, readable from outside this class.
        /// </summary>
        internal string LastTerminalStatus => lastTerminal;
        /// <summary>
        /// lastBlocker holds the current character-wait status, lastTerminal the terminal stop
        /// message, lastRefusal the last reason shown while no target is held.
        /// </summary>
        private string lastBlocker = "";
        private string lastTerminal = "";
        private string lastRefusal = "";

        /// <summary>
        /// Restore phase: drop every reference to a native target and the retry memory. Saved plans are
        /// re-validated, so the collected count never resets.
        /// </summary>
        internal void ResetExecution()
        {
            target = null;
            task = 0L;
            scanAfter = attackAfter = 0f;
            swingsOnTarget = 0;
            hasLastPosition = false;
            lastTerminal = "";
            terminalLatched = false;
            blocks.Clear();
            watch.Reset();
            effect.Reset();
            lastRefusal = "";
            ResetRoleOutcome();
            ResetCharacterWait();
            ResetObstacleMemory();
            ResetSwingChoice();
            ResetTreeSafety();
            ResetAreaFocus();
            ResetSwimReach();
            ResetInPlace();
            if (body != null)
            {
                // Copying the counters now means the next Evaluate reacts only to triggers that
                // happen after this reset.
                seenAccepted = body.HarvestTriggersAccepted;
                seenRefused = body.HarvestTriggersRefused;
            }
            body?.ClearHarvestAttack();
        }

        /// <summary>
        /// Caches the companion body and net view found on the same GameObject; nothing else is set
        /// up here.
        /// </summary>
        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Drops the current target and everything measured against it, then delays the next scan
        /// by rescanDelay seconds. Block entries, stand memory, in-place state and tree skips
        /// survive, so the next scan still avoids what failed.
        /// </summary>
        private void AbandonTarget(float rescanDelay)
        {
            body.ClearHarvestAttack();
            target = null;
            swingsOnTarget = 0;
            hasLastPosition = false;
            watch.Reset();
            effect.Reset();
            ResetCharacterWait();
            ResetObstacleWalk();
            ResetAreaFocus();
            // A delay of 0, as TryEnterInPlace and the tree gates use, lets the very next Evaluate
            // scan again.
            scanAfter = Time.unscaledTime + rescanDelay;
            // The AI's forage navigation is reset for a new search.
            GetComponent<CompanionAI>()?.ResetForageNavigationForSearch();
        }

        /// <summary>
        /// Blocks the current source for the time the block list returns, abandons it and reports
        /// the reason. It always returns false, so Evaluate can end with return BlockTarget(...)
        /// and report no walk.
        /// </summary>
        private bool BlockTarget(HarvestBlockReason reason, string why, out string status)
        {
            // The name is read before AbandonTarget nulls the target.
            string name = target?.NativeIdentity ?? PluginText.T("harvest.source");
            // Must run while target and targetKey are still set, so an in-place pick lands in the
            // episode's refused list.
            NoteInPlaceBlocked();
            if (reason == HarvestBlockReason.SwingDenied && LyingTarget()) why = PluginText.F("harvest.i_cannot_reach_the_log_going_to_the_next_one", why);
            // Returns the block length in seconds for the status text; the length comes from the
            // block list's own rules for this reason.
            float seconds = blocks.Block(targetKey, reason, Time.unscaledTime);
            SourceMemoryHooks.HarvestBlocked(this, reason);
            // The next scan may run after half a second.
            AbandonTarget(0.5f);
            status = PluginText.F("harvest.source_is_temporarily_unavailable_for_s_choosing", name, seconds.ToString("0"), why);
            lastRefusal = status;
            CompanionStatusReporter.Note(this, ActivityHintKind.StrikeObstructed, status);
            return false;
        }

        /// <summary>
        /// Finds the next target for a scan: the nearest source first, then an alternative through
        /// the same filters, otherwise one of several terminal or waiting statuses. Returns true
        /// only with a target in found.
        /// </summary>
        private bool SelectTarget(ForageHarvestPlan plan, Vector3 anchor, int collected, out NativeHarvestTarget found, out string status)
        {
            float now = Time.unscaledTime;
            // packVetoed counts vetoes within this scan only; PackTerminal reads it after the
            // alternative search.
            packVetoed = 0;
            // Refreshes the cargo figures and the four-call swim veto budget before any swim check
            // below.
            SwimCargo(plan, collected);
            if (NativeHarvestTargets.Find(body, plan.Prefab, anchor, plan.Radius, out found, out status))
            {
                // A source exists, so the no-source clock stops even if the source is vetoed
                // below.
                NoteNoSource(false, "");
                // The checks short-circuit in order: a blocked source is never tier-checked, a
                // pack veto skips the tree check, and SwimChoice runs last and may swap found for
                // a dry source.
                if (!Blocked(NativeHarvestAlternativeSources.KeyOf(found), now) && !PackVetoes(found) && !TreeVeto(found) && SwimChoice(plan, anchor, ref found)) return true;
                int vetoed;
                // The alternative search skips blocked keys, ranks by TreeRankKey and vetoes by
                // pack tier, tree rules and swim refusal; each veto that fires records itself,
                // PackVetoes in packVetoed, TreeVeto in treeSkips and SwimVeto in swimSkips.
                if (NativeHarvestAlternativeSources.TryFind(body, plan.Prefab, anchor, plan.Radius, key => Blocked(key, now), out found, out vetoed, out status, (candidate, distanceSqr) => TreeRankKey(candidate, distanceSqr, plan.Prefab), PackAndTreeVeto)) return true;
                found = null;
                // With nothing left, tree refusals are reported first, then a pack shortfall, then
                // an exhausted block budget; the first that applies ends this scan.
                if (TreeNothingEligible(now, collected, plan, ref status)) return false;
                if (PackTerminal(now, collected, plan, ref status)) return false;
                // When the block list has spent its whole budget the task latches as stopped until
                // a new command.
                if (blocks.BudgetExhausted)
                {
                    terminalLatched = true;
                    status = lastTerminal = PluginText.F("harvest.harvesting_stopped_all_suitable_sources_in_the", DescribeBlocks(now), blocks.TotalBlocks, collected, plan.Limit);
                    return false;
                }
                // Names the earliest block expiry when one exists, so the status says when sources
                // come back.
                string retry = blocks.TryEarliestExpiry(now, out float delay) ? PluginText.F("harvest.the_next_recheck_in_s", delay.ToString("0")) : "";
                status = PluginText.F("harvest.all_suitable_sources_in_the_area_are_temporarily", DescribeBlocks(now), retry, collected, plan.Limit);
                // A temporary block stretches Evaluate's one-second rescan to three seconds.
                scanAfter = now + 3f;
                return false;
            }
            // No source of this kind in the area at all: the scan is reported to source memory and
            // the count picked up so far is appended.
            SourceMemoryHooks.HarvestScanEmpty(this, plan.Prefab, anchor, plan.Radius, status);
            status = status + PluginText.F("harvest.picked_up_2", collected, plan.Limit);
            // A kind without a working pass says so; a retrying scan adds no hint
            if (!NativeHarvestTargets.LastScanRetry) status += TreeSafetyTranslationDefaults.Hint(plan.Prefab);
            if (!NativeHarvestTargets.LastScanRetry) status += MiningRuntime.SearchHint(plan.Prefab);
            // Starts or continues the absence clock that ReadRoleOutcome turns into NothingFound.
            NoteNoSource(true, status);
            if (!NativeHarvestTargets.LastScanRetry) CompanionStatusReporter.Note(this, ActivityHintKind.NoPath, status);
            return false;
        }

        /// <summary>
        /// One frame of the confirmed harvesting task: validates the command, picks a source and a tool,
        /// walks to a stand and starts the stock strike. Returns true while the companion should walk to
        /// <paramref name="destination"/>.
        /// </summary>
        public bool Evaluate(float dt, out Vector3 destination, out string status)
        {
            // Defaults, so any gate that fails below reports a suspended task and keeps the
            // companion where it is.
            destination = transform.position;
            status = PluginText.T("harvest.harvesting_suspended_no_confirmed_task");
            // Runs only on the net owner while state and skills are loaded, the inventory is not
            // locked, survival has not failed, the companion is alive and in forage mode, there
            // are no peer connections, and the local player is alive and is the companion's
            // commander.
            if (body == null || view == null || !view.IsValid() || !view.IsOwner() || !body.StateReady || !body.SkillStateReady || body.InventoryMutationLocked
                || body.PersistenceError || body.Survival.Failed || body.IsDead() || body.Mode != CompanionMode.Forage
                || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0
                || Player.m_localPlayer == null || Player.m_localPlayer.GetPlayerID() != body.Commander || Player.m_localPlayer.IsDead())
            {
                body?.ClearHarvestAttack();
                return false;
            }
            // The requested command id is read from the ZDO; TryReadHarvestPlan turns it into a
            // plan or a status.
            ZDO zdo = view.GetZDO();
            long command = zdo.GetLong("lc_forage_requested_command", 0L);
            ForageHarvestPlan plan;
            if (!body.TryReadHarvestPlan(command, out plan, out status))
            {
                body.ClearHarvestAttack();
                return false;
            }
            // A readable command that carries no harvesting plan needs an explicit harvesting
            // order.
            if (plan == null)
            {
                body.ClearHarvestAttack();
                status = PluginText.T("harvest.chopping_and_mining_need_an_explicit_harvesting");
                return false;
            }
            Vector3 anchor;
            // The area counts as confirmed only with schema 1, scope 0, the same command under
            // lc_forage_command as was requested, and a finite anchor stored.
            if (zdo.GetInt("lc_forage_schema", 0) != 1 || zdo.GetInt("lc_forage_scope", 0) != 0 || zdo.GetLong("lc_forage_command", 0L) != command
                || !zdo.GetVec3("lc_forage_anchor", out anchor) || !Finite(anchor))
            {
                body.ClearHarvestAttack();
                status = PluginText.T("harvest.the_harvesting_area_is_not_yet_confirmed_by_the");
                return false;
            }
            // -1 marks a missing count; a negative count or one above the limit means the stored
            // progress disagrees with the plan.
            int collected = zdo.GetInt("lc_forage_collected", -1);
            if (collected < 0 || collected > plan.Limit)
            {
                body.ClearHarvestAttack();
                status = PluginText.T("harvest.the_harvesting_progress_needs_reconciling");
                return false;
            }
            // Reported before the limit check, so the rise that reaches the limit is still passed
            // to source memory.
            NoteSourceYield(command, collected);
            if (collected == plan.Limit)
            {
                body.ClearHarvestAttack();
                status = PluginText.F("harvest.harvesting_finished_physically_picked_up", collected, plan.Limit);
                CompanionStatusReporter.Note(this, ActivityHintKind.Finished, status);
                return false;
            }
            var foraging = GetComponent<CompanionForaging>();
            bool settleWalk;
            // The settle hold outranks everything below it, the foraging gate included; Evaluate
            // then returns true only while walking to a retreat point.
            if (TreeSettleHold(dt, ref destination, out status, out settleWalk))
            {
                body.ClearHarvestAttack();
                return settleWalk;
            }
            // The foraging component has the last word on whether native harvesting may continue.
            if (foraging == null || !foraging.CanContinueNativeHarvest(out status))
            {
                body.ClearHarvestAttack();
                return false;
            }
            // Rebinds when the command changed or blocks.Bind returns true for this command, owner
            // and last command; the rebind drops the target and clears every per-task memory.
            if (task != command || blocks.Bind(command, zdo.GetOwner(), zdo.GetLong("lc_last_command", 0L)))
            {
                body.ClearHarvestAttack();
                target = null;
                task = command;
                scanAfter = 0f;
                swingsOnTarget = 0;
                hasLastPosition = false;
                watch.Reset();
                effect.Reset();
                lastTerminal = "";
                terminalLatched = false;
                lastRefusal = "";
                ResetObstacleMemory();
                ResetSwingChoice();
                ResetTreeSafety();
                ResetSwimReach();
                ResetInPlace();
                blocks.Bind(command, zdo.GetOwner(), zdo.GetLong("lc_last_command", 0L));
                // New snapshots mean trigger events from the previous task are not counted against
                // this one.
                seenAccepted = body.HarvestTriggersAccepted;
                seenRefused = body.HarvestTriggersRefused;
            }
            // A latched stop repeats its message every frame until a new binding clears it in the
            // branch above.
            if (terminalLatched)
            {
                body.ClearHarvestAttack();
                status = lastTerminal;
                CompanionStatusReporter.Note(this, ActivityHintKind.StrikeObstructed, status);
                return false;
            }
            // One landed swing per observed change, however far the counter moved; it feeds the
            // focus count, the approach watch, the stand memory and the health-run watch.
            if (body.HarvestTriggersAccepted != seenAccepted)
            {
                seenAccepted = body.HarvestTriggersAccepted;
                swingsOnTarget++;
                NoteFocusSwing();
                watch.ObserveSwingLanded();
                NoteSwingProgress();
                float health;
                // effect.ObserveLandedSwing decides from the health reading whether the run of
                // strikes without damage is long enough to call the source futile.
                if (target != null && NativeHarvestAlternativeSources.TryHealth(target, out health) && effect.ObserveLandedSwing(health))
                {
                    return BlockTarget(HarvestBlockReason.Futile, PluginText.F("harvest.stock_strikes_in_a_row_did_not_lower_the_source", effect.Run), out status);
                }
                // Judges a pending trial strike and may remember the secondary attack for this
                // source.
                NoteLandedSwing();
            }
            // A strike refused at its trigger goes to watch, which decides when such refusals add
            // up to a block.
            if (body.HarvestTriggersRefused != seenRefused)
            {
                seenRefused = body.HarvestTriggersRefused;
                if (target != null && watch.ObserveSwingRefusedAtTrigger())
                {
                    return BlockTarget(HarvestBlockReason.SwingDenied, PluginText.T("harvest.the_stock_swing_path_keeps_being_rejected"), out status);
                }
            }
            // An invalid target was either never usable or has been worked away: without a landed
            // swing within two seconds of selection it is blocked as unusable; otherwise the
            // forestry, settle and in-place notes run, and a worked source is also reported to
            // mining.
            if (target != null && !NativeHarvestTargets.Valid(target, plan.Prefab, anchor, plan.Radius, out status))
            {
                bool worked = swingsOnTarget > 0;
                if (!worked && Time.unscaledTime - selectedAt < 2f)
                {
                    return BlockTarget(HarvestBlockReason.Unusable, PluginText.F("harvest.the_target_is_not_confirmed_by_the_check_right", status), out status);
                }
                // These notes read target and targetKey, so they must run before AbandonTarget
                // clears the target.
                NoteForestryFelled(worked);
                NoteTreeGone(worked);
                NoteInPlaceGone(worked);
                if (worked) MiningRuntime.NoteBrokenStone(foraging, target);
                AbandonTarget(0.8f);
                // A worked source that is gone asks the foraging component to rescan the changed
                // area.
                if (worked) foraging.RequestHarvestRescan();
            }
            // While the attack animation runs nothing moves or retargets; the strike's result
            // arrives through the trigger counters on later frames.
            if (body.InAttack())
            {
                status = PluginText.T("harvest.a_stock_tool_strike_is_in_progress_the_result");
                return false;
            }
            if (target == null)
            {
                // Between scans the last refusal stays on show instead of a generic checking text.
                if (Time.unscaledTime < scanAfter)
                {
                    status = lastRefusal.Length > 0 ? lastRefusal : PluginText.T("harvest.checking_debris");
                    return false;
                }
                // At most one scan per second; SelectTarget may stretch this to three seconds.
                scanAfter = Time.unscaledTime + 1f;
                NativeHarvestTarget picked = null;
                NativeHarvestTarget inPlacePick;
                string inPlaceStatus;
                // An active in-place episode supplies its own pick before any normal scan.
                if (InPlaceSelect(plan, anchor, collected, out inPlacePick, out inPlaceStatus)) picked = inPlacePick;
                else if (InPlaceActive)
                {
                    lastRefusal = status = inPlaceStatus;
                    return false;
                }
                // A failed scan gets the tree-safety and swim refusals prepended when its status
                // begins with the all-suitable text.
                if (picked == null && !SelectTarget(plan, anchor, collected, out picked, out status))
                {
                    lastRefusal = status = SwimStatus(TreeSafetyStatus(status));
                    return false;
                }
                // A successful scan without a target is reported as still checking.
                if (picked == null)
                {
                    status = PluginText.T("harvest.checking_debris");
                    return false;
                }
                // A new target starts clean: swing count, both watches, focus state and the
                // two-second unusable window all restart.
                lastRefusal = "";
                SourceMemoryHooks.HarvestTarget(this, picked);
                target = picked;
                targetKey = NativeHarvestAlternativeSources.KeyOf(picked);
                swingsOnTarget = 0;
                hasLastPosition = false;
                watch.Reset();
                effect.Reset();
                selectedAt = Time.unscaledTime;
                ResetAreaFocus();
            }
            // Re-runs the species and near-building veto on a standing tree every frame before any
            // strike.
            if (TreeGate(out status)) return false;
            ItemDrop.ItemData tool;
            // Without a suitable tool the repair component may start fetching or fixing one;
            // otherwise the chain advice explains what is missing.
            if (!body.TryEquipHarvestTool(target, out tool, out status))
            {
                var repair = GetComponent<CompanionRepair>();
                if (repair != null && repair.TryBeginForHarvest(target.RequiredSkill, target.ToolTier, plan.Task, ref status))
                {
                    if (!repair.Active) CompanionStatusReporter.Note(this, ActivityHintKind.NoTool, status);
                    return false;
                }
                status = HarvestChainAdvice.Explain(this, body, target, plan, status);
                return false;
            }
            // A proactive repair on the equipped tool also stops the strike for this frame.
            if (GetComponent<CompanionRepair>()?.TryBeginProactive(tool, target.RequiredSkill, target.ToolTier, plan.Task, ref status) ?? false) return false;
            TryFocusWeakerStone(tool);
            // During an in-place episode InPlaceTick drives the strike and the companion never
            // walks.
            if (InPlaceActive) return InPlaceTick(dt, plan, anchor, tool, collected, out status);

            // The strike point is the spot on the hit collider closest to the companion's attack
            // height.
            Vector3 point = NativeHarvestAlternativeSources.ClosestPoint(target.HitCollider, body.transform.position + Vector3.up * tool.m_shared.m_attack.m_attackHeight);
            if (!Finite(point))
            {
                AbandonTarget(1f);
                status = PluginText.T("harvest.the_physical_strike_point_is_not_confirmed");
                return false;
            }
            // Stored on the target for PreferSecondary, the swim checks and the forestry note.
            target.HitPoint = point;
            // The stand lies on the line from the strike point toward the companion; a companion
            // standing on the point uses the reverse of its facing.
            Vector3 flat = body.transform.position - point;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.001f) flat = -body.transform.forward;
            // Stand-off of 55 % of the attack range, kept between 0.7 and 1.25 m: range 1.5 gives
            // 0.825 m, range 3 gives 1.25 m, range 1 gives 0.7 m.
            float standOff = Mathf.Clamp(tool.m_shared.m_attack.m_attackRange * 0.55f, 0.7f, 1.25f);
            destination = point + flat.normalized * standOff;
            // The stand keeps the companion's own height; only horizontal distance matters for
            // arrival.
            destination.y = body.transform.position.y;
            // Stand adjustments in order: step out of a lying log's ring, take an active sidestep
            // or a remembered good stand, then move off swimming depth; each may replace the
            // previous result.
            destination = StepOutFromLyingSource(destination, point, flat, standOff);
            destination = SidestepStand(destination);
            destination = SwimSideStand(destination, point, flat, standOff);
            // Tree and log safety may move the stand once more, or stop the frame while people are
            // in the way.
            if (TreeStand(ref destination, tool, dt, out status)) return false;
            float toStand = Vector3.Distance(body.transform.position, destination);
            JournalApproach(destination, toStand);
            // Movement since the last frame, zero right after a reset, lets watch tell walking
            // from standing still.
            float moved = hasLastPosition ? Vector3.Distance(body.transform.position, lastPosition) : 0f;
            lastPosition = body.transform.position;
            hasLastPosition = true;
            // Arrival tells watch and source memory that the stand was reached.
            if (toStand <= InteractionStopDistance)
            {
                watch.ObserveArrived();
                SourceMemoryHooks.HarvestReached(this);
            }
            else if (!SwimHoldsApproach() && watch.ObserveApproach(dt, toStand, moved))
            {
                if (RepositionStandStalled(tool, out status)) return false;
                if (TryEnterInPlace(HarvestInPlaceTrigger.ApproachStalled, plan, anchor, tool, collected, ref status)) return false;
                string jump = GetComponent<CompanionAI>()?.JumpLinkNoteFor(destination) ?? "";
                return BlockTarget(HarvestBlockReason.ApproachStalled, PluginText.F("harvest.no_progress_toward_the_source_or_the_path", jump.Length > 0 ? "; " + jump : ""), out status);
            }
            // The companion keeps facing the strike point while it walks and while it strikes.
            body.SetLookDir(point - body.m_eye.position, 0f);
            if (toStand > InteractionStopDistance)
            {
                // While still walking, three routes into in-place work are tried: a recently
                // exhausted stand search, exhausted path attempts, and standing still for too
                // long.
                if (InPlaceAfterStandSearch(plan, anchor, tool, collected, ref status)
                    || InPlaceWhenWalkFails(plan, anchor, tool, collected, ref status)
                    || InPlaceWhenWalkHeld(dt, moved, plan, anchor, tool, collected, ref status)) return false;
            }
            // Still too far: keep walking, with the repositioning and tree notes prepended to the
            // status.
            if (toStand > InteractionStopDistance)
            {
                status = PluginText.F("harvest.walking_to_source_physically_picked_up", plan.Prefab, collected, plan.Limit);
                NoteRepositionWalk(ref status);
                TreeWalkNote(ref status);
                return true;
            }

            // Weather and spot safety are judged at the strike point; the denial diagnostic is
            // written at most once every ten seconds.
            var home = GetComponent<CompanionAI>();
            var decision = home != null ? home.EvaluateHarvestWeather(point) : default(ForageWeatherDecision);
            if (home == null || !decision.Allowed)
            {
                body.ClearHarvestAttack();
                string reason = home == null ? PluginText.T("harvest.the_ai_helper_is_unavailable") : decision.Reason;
                status = PluginText.F("harvest.the_weather_or_the_safety_of_the_spot_does_not", reason);
                if (Time.unscaledTime >= standDeniedLogAt)
                {
                    standDeniedLogAt = Time.unscaledTime + 10f;
                    CompanionDiagnostics.Record(body, "harvest-weather-denied", (home == null ? "NoAi" : decision.Verdict.ToString()) + ": " + reason + " " + body.DescribeHarvestGeometry(target));
                }
                return false;
            }
            // Waits out the 0.8 s after the last started strike.
            if (Time.unscaledTime < attackAfter)
            {
                status = PluginText.T("harvest.checking_the_physical_drops_after_the_strike");
                return false;
            }
            // The plain stand strike; the trial and in-place calls pass different trailing flags.
            if (body.TryHarvestAttack(target, plan, anchor, out status, PreferSecondary(tool), false, false))
            {
                attackAfter = Time.unscaledTime + 0.8f;
                watch.ObserveSwingStarted();
                NoteSwingProgress();
                return false;
            }
            // A character in the swing path: wait, sidestep, or block once the wait expires.
            if (body.HarvestSwingGeometryDenied && body.HarvestSwingBlockedByCharacter)
            {
                Vector3 aside;
                string waitStatus;
                bool block;
                bool stepping = WaitForCharacter(dt, point, standOff, out aside, out waitStatus, out block);
                if (block)
                {
                    return BlockTarget(HarvestBlockReason.SwingDenied, PluginText.F("harvest.the_stock_strike_is_not_allowed", waitStatus), out status);
                }
                status = waitStatus;
                if (stepping)
                {
                    destination = aside;
                    return true;
                }
                return false;
            }
            // For other refusals a trial strike may test whether the source loses health anyway.
            if (body.HarvestSwingGeometryDenied && TrySwingTrial(plan, anchor, tool, ref status)) return false;
            if (body.HarvestSwingGeometryDenied)
            {
                // Then in order: in-place work if the refusal keeps repeating, a stand reposition
                // around obstacles, and in-place work once the stand search is exhausted.
                if (InPlaceWhenHeldByLogs(dt, plan, anchor, tool, collected, ref status)) return false;
                Vector3 obstacleStand;
                ObstacleStep step = RepositionForObstacle(dt, destination, tool, ref status, out obstacleStand);
                if (step == ObstacleStep.Walk)
                {
                    destination = obstacleStand;
                    return true;
                }
                if (step == ObstacleStep.Wait) return false;
                if (TryEnterInPlace(HarvestInPlaceTrigger.StandSearchExhausted, plan, anchor, tool, collected, ref status)) return false;
            }
            // Last, watch decides whether the denial has lasted long enough to block; when the
            // swing was not denied, the attack's own status is reported and nothing moves.
            return body.HarvestSwingGeometryDenied && watch.ObserveSwingDenied(dt)
                && BlockTarget(HarvestBlockReason.SwingDenied, PluginText.F("harvest.the_stock_strike_is_not_allowed", status), out status);
        }

        /// <summary>
        /// Key and expiry of the one step-out window a source key gets.
        /// </summary>
        private HarvestSourceKey stepOutKey;
        private float stepOutUntil;

        /// <summary>
        /// When the companion stands inside the stand ring of a lying log, it steps outward once, for a short
        /// time, along the line from the strike point.
        /// </summary>
        private Vector3 StepOutFromLyingSource(Vector3 stand, Vector3 point, Vector3 flat, float standOff)
        {
            if (target == null) return stand;
            if (!LyingTarget() || target.RequiredSkill != Skills.SkillType.Axes || SidestepActive || repositioning) return stand;
            float now = Time.unscaledTime;
            // tooClose compares the companion's horizontal distance from the strike point with the
            // stand ring.
            bool tooClose = HarvestStandRules.TooCloseToSource(flat.magnitude, standOff);
            // The first too-close frame for a new key opens a three-second window and writes one
            // diagnostic line; while the key stays the same no second window opens.
            if (!stepOutKey.Equals(targetKey))
            {
                if (!tooClose) return stand;
                stepOutKey = targetKey;
                stepOutUntil = now + 3f;
                CompanionDiagnostics.Record(body, "harvest-stepout", "inside the stand ring: flat=" + flat.magnitude.ToString("0.00", CultureInfo.InvariantCulture) + " ring=" + standOff.ToString("0.00", CultureInfo.InvariantCulture) + " " + body.DescribeHarvestGeometry(target));
            }
            if (!tooClose || now >= stepOutUntil) return stand;
            // The step-out point lies along the same line, at the distance StepOutDistance derives
            // from the ring and the arrival distance.
            var stepOut = point + flat.normalized * HarvestStandRules.StepOutDistance(standOff, InteractionStopDistance);
            stepOut.y = body.transform.position.y;
            return stepOut;
        }

        /// <summary>
        /// True only when all three components pass SurvivalRules.Finite.
        /// </summary>
        private static bool Finite(Vector3 value)
        {
            return SurvivalRules.Finite(value.x) && SurvivalRules.Finite(value.y) && SurvivalRules.Finite(value.z);
        }

        #region in-place work

        /// <summary>
        /// True during an in-place episode; set only by TryEnterInPlace and cleared by ExitInPlace
        /// and ResetInPlace.
        /// </summary>
        private bool inPlace;
        private HarvestInPlaceTrigger inPlaceTrigger;
        /// <summary>
        /// Key of the source picked in this episode; InPlaceTick, NoteInPlaceGone and
        /// NoteInPlaceBlocked compare targetKey with it.
        /// </summary>
        private HarvestSourceKey inPlaceKey;
        /// <summary>
        /// Episode timers: start time, futile cooldown, seconds of swing refusal, seconds spent
        /// turning, entry throttle, one-second probe throttle, ten-second note throttle, and the
        /// last-time and streak pairs used by the two held probes.
        /// </summary>
        private float inPlaceSince, inPlaceCooldownUntil, inPlaceDenied, inPlaceFacing, inPlaceEnterAt, inPlaceProbeAt, inPlaceNoteAt, inPlaceLastDenied, inPlaceDeniedStreak, inPlaceStill, inPlaceStillAt;
        /// <summary>
        /// Logs freed and strikes started in the current episode; the counters below total them
        /// over the task.
        /// </summary>
        private int inPlaceFreed, inPlaceStrikes;
        /// <summary>
        /// Sources refused during this episode; cleared when an episode starts or ends.
        /// </summary>
        private readonly List<HarvestSourceKey> inPlaceRefused = new List<HarvestSourceKey>();
        /// <summary>
        /// Parallel lists filled by ScanInPlace: entry i of inPlaceFacts and inPlaceTargets
        /// describes entry i of inPlaceNear, and a target is null when the source is not confirmed
        /// or is held by another companion.
        /// </summary>
        private readonly List<NativeHarvestAlternativeSources.NearSource> inPlaceNear = new List<NativeHarvestAlternativeSources.NearSource>();
        private readonly List<HarvestInPlaceCandidate> inPlaceFacts = new List<HarvestInPlaceCandidate>();
        private readonly List<NativeHarvestTarget> inPlaceTargets = new List<NativeHarvestTarget>();

        /// <summary>
        /// Work from where the companion stands: lying logs around it are in reach, so it cuts them in place
        /// instead of walking to a stand.
        /// </summary>
        internal bool InPlaceActive { get { return inPlace; } }

        internal int InPlaceEpisodes { get; private set; }
        internal int InPlaceLogsFreed { get; private set; }
        internal int InPlaceStrikesStarted { get; private set; }
        /// <summary>
        /// Read by other companions through WorkedByAnotherCompanion; the Unity truth test returns
        /// null for a destroyed source.
        /// </summary>
        internal Component CurrentSource { get { return target != null && target.Source ? target.Source : null; } }

        /// <summary>
        /// Also closes the stand-search window again and zeroes the task totals.
        /// </summary>
        private void ResetInPlace()
        {
            inPlace = false;
            inPlaceTrigger = HarvestInPlaceTrigger.None;
            inPlaceKey = default(HarvestSourceKey);
            inPlaceRefused.Clear();
            inPlaceNear.Clear();
            inPlaceFacts.Clear();
            inPlaceTargets.Clear();
            inPlaceSince = inPlaceCooldownUntil = inPlaceDenied = inPlaceFacing = inPlaceEnterAt = inPlaceProbeAt = inPlaceNoteAt = inPlaceLastDenied = inPlaceDeniedStreak = 0f;
            inPlaceStill = inPlaceStillAt = 0f;
            standExhaustedAt = -100f;
            inPlaceFreed = inPlaceStrikes = 0;
            InPlaceEpisodes = InPlaceLogsFreed = InPlaceStrikesStarted = 0;
        }

        /// <summary>
        /// An axe whose primary attack is the pickaxe-special kind does not count.
        /// </summary>
        private static bool AxeTool(ItemDrop.ItemData tool)
        {
            return tool != null && tool.m_shared?.m_attack != null && tool.m_shared.m_skillType == Skills.SkillType.Axes
                && !tool.m_shared.m_attack.m_pickaxeSpecial;
        }

        /// <summary>The wider of the two reaches.</summary>
        private static float InPlaceReach(ItemDrop.ItemData tool)
        {
            float reach = tool.m_shared.m_attack.m_attackRange;
            var second = TreeSafetySettings.SwingFallbacks ? CompanionHumanoid.InPlaceSecondaryOf(tool) : null;
            if (second != null && second.m_attackRange > reach) reach = second.m_attackRange;
            return reach;
        }

        /// <summary>
        /// True when another living companion is currently working the given object. A failure reads as held.
        /// </summary>
        internal static bool WorkedByAnotherCompanion(GameObject hitObject, CompanionHumanoid self)
        {
            if (!hitObject) return false;
            try
            {
                foreach (var other in Character.GetAllCharacters())
                {
                    var mate = other as CompanionHumanoid;
                    // Skips non-companions, destroyed objects, this companion and dead ones.
                    if (mate == null || !mate || mate == self || mate.IsDead()) continue;
                    var task = mate.GetComponent<CompanionHarvesting>();
                    var source = task != null ? task.CurrentSource : null;
                    if (source && source.gameObject == hitObject) return true;
                }
            }
            catch (Exception) { return true; }
            return false;
        }

        /// <summary>The lying log or destructible the companion is standing on, or null.</summary>
        private Component SourceUnderFeet()
        {
            try
            {
                int hits = Physics.SphereCastNonAlloc(body.transform.position + Vector3.up * 0.6f, 0.25f, Vector3.down,
                    feetHits, 0.85f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"), QueryTriggerInteraction.Ignore);
                float best = float.PositiveInfinity;
                Collider surface = null;
                // Math.Min guards against a count larger than the buffer.
                for (int i = 0; i < Math.Min(hits, feetHits.Length); i++)
                {
                    var c = feetHits[i].collider;
                    if (!c || c.GetComponentInParent<CompanionHumanoid>() == body) continue;
                    if (feetHits[i].distance < best) { best = feetHits[i].distance; surface = c; }
                }
                // Cleared so the shared buffer keeps no colliders from this cast.
                Array.Clear(feetHits, 0, feetHits.Length);
                if (surface == null) return null;
                var hitObject = Projectile.FindHitObject(surface);
                if (!hitObject) return null;
                // A tree log is preferred; a destructible is the fallback.
                Component result = (Component)hitObject.GetComponent<TreeLog>() ?? hitObject.GetComponent<Destructible>();
                return NativeHarvestTargets.LyingKind(result) ? result : null;
            }
            catch (Exception) { Array.Clear(feetHits, 0, feetHits.Length); return null; }
        }

        /// <summary>What the native attack does when aimed at a confirmed source, before spending a blow.</summary>
        private HarvestInPlacePrediction PredictInPlace(NativeHarvestTarget candidate, ItemDrop.ItemData tool, Vector3 anchor, float radius, out CompanionHumanoid.SwingPrediction primary, out CompanionHumanoid.SwingPrediction secondary)
        {
            primary = body.PredictInPlaceSwing(candidate, tool.m_shared.m_attack, anchor, radius);
            var second = TreeSafetySettings.SwingFallbacks ? CompanionHumanoid.InPlaceSecondaryOf(tool) : null;
            secondary = second != null ? body.PredictInPlaceSwing(candidate, second, anchor, radius) : CompanionHumanoid.SwingPrediction.Blocked;
            if (primary == CompanionHumanoid.SwingPrediction.Clear || secondary == CompanionHumanoid.SwingPrediction.Clear) return HarvestInPlacePrediction.Clear;
            if (primary == CompanionHumanoid.SwingPrediction.Blocked && secondary == CompanionHumanoid.SwingPrediction.Blocked) return HarvestInPlacePrediction.Blocked;
            return HarvestInPlacePrediction.Unknown;
        }

        /// <summary>
        /// Gathers every confirmed source within reach, fills the sector picture, and returns the number of candidates.
        /// </summary>
        private int ScanInPlace(ForageHarvestPlan plan, Vector3 anchor, ItemDrop.ItemData tool, bool predict, out bool standingOn, out int sectors, out int usable, out float reach)
        {
            inPlaceFacts.Clear();
            inPlaceTargets.Clear();
            standingOn = false;
            sectors = 0;
            usable = 0;
            reach = InPlaceReach(tool);
            Vector3 origin;
            // Without a strike origin the lists stay empty and the reach still holds the tool's
            // value.
            if (!body.TryHarvestOrigin(tool.m_shared.m_attack, out origin)) return 0;
            float now = Time.unscaledTime;
            // Fills inPlaceNear with confirmed sources within reach of the origin, minus those
            // InPlaceExcluded rejects.
            NativeHarvestAlternativeSources.WithinReach(body, plan.Prefab, anchor, plan.Radius, origin, reach, key => InPlaceExcluded(key, now), inPlaceNear);
            var under = SourceUnderFeet();
            Vector3 feet = body.transform.position;
            foreach (var near in inPlaceNear)
            {
                Vector3 flat = near.Point - feet;
                flat.y = 0f;
                // A source right at the feet gets bearing 0.
                float bearing = flat.sqrMagnitude > 0.000001f ? Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg : 0f;
                bool isUnderFeet = under != null && near.Source == under;
                // a source another companion is already cutting never counts as reachable
                var order = near.Order != null && !WorkedByAnotherCompanion(near.Source.gameObject, body) ? near.Order : null;
                // A source refused earlier in the episode stays in the picture but is never
                // predicted.
                bool refused = order != null && inPlaceRefused.Contains(NativeHarvestAlternativeSources.KeyOf(order));
                HarvestInPlacePrediction prediction;
                CompanionHumanoid.SwingPrediction primary, secondary;
                if (predict && order != null && !refused) prediction = PredictInPlace(order, tool, anchor, plan.Radius, out primary, out secondary);
                else prediction = HarvestInPlacePrediction.Unknown;
                // TopY is NaN when the source has no live collider.
                inPlaceFacts.Add(new HarvestInPlaceCandidate(near.Distance, bearing, near.Collider ? near.Collider.bounds.max.y : float.NaN, isUnderFeet, order != null, refused, prediction));
                inPlaceTargets.Add(order);
            }
            // StandingOnLog, SectorsCovered and UsableCount summarise the facts for the entry and
            // step rules.
            standingOn = HarvestInPlaceRules.StandingOnLog(inPlaceFacts);
            sectors = HarvestInPlaceRules.SectorsCovered(inPlaceFacts, reach);
            usable = HarvestInPlaceRules.UsableCount(inPlaceFacts, reach);
            return inPlaceFacts.Count;
        }

        /// <summary>A source the in-place pass will not take: refused, skipped, or blocked.</summary>
        private bool InPlaceExcluded(HarvestSourceKey key, float now)
        {
            HarvestBlockReason reason;
            return inPlaceRefused.Contains(key) || TreeSkipped(key, now) || SwimSkipped(key, now)
                || (blocks.TryGetReason(key, now, out reason) && HarvestInPlaceRules.BlockExcludes(reason));
        }

        /// <summary>
        /// Called from BlockTarget, so a blocked in-place pick is not picked again in the same
        /// episode.
        /// </summary>
        private void NoteInPlaceBlocked()
        {
            if (inPlace && target != null && targetKey.Equals(inPlaceKey) && !inPlaceRefused.Contains(targetKey))
            {
                inPlaceRefused.Add(targetKey);
            }
        }

        /// <summary>
        /// Counts how long the companion has stood still while it should be walking; past the
        /// WalkHeld threshold it probes in-place entry at most once a second.
        /// </summary>
        private bool InPlaceWhenWalkHeld(float dt, float moved, ForageHarvestPlan plan, Vector3 anchor, ItemDrop.ItemData tool, int collected, ref string status)
        {
            float now = Time.unscaledTime;
            // A gap over 0.5 s since the last call restarts the clock, so only consecutive walking
            // frames add up.
            if (now - inPlaceStillAt > 0.5f) inPlaceStill = 0f;
            inPlaceStillAt = now;
            inPlaceStill = HarvestInPlaceRules.StillClock(inPlaceStill, moved, dt);
            if (!HarvestInPlaceRules.WalkHeld(inPlaceStill) || now < inPlaceProbeAt) return false;
            inPlaceProbeAt = now + 1f;
            return TryEnterInPlace(HarvestInPlaceTrigger.BlockedByLogs, plan, anchor, tool, collected, ref status);
        }

        /// <summary>The stock swing keeps being refused at the stand: probe the in-place pass.</summary>
        private bool InPlaceWhenHeldByLogs(float dt, ForageHarvestPlan plan, Vector3 anchor, ItemDrop.ItemData tool, int collected, ref string status)
        {
            float now = Time.unscaledTime;
            if (now - inPlaceLastDenied > 0.5f) inPlaceDeniedStreak = 0f;
            inPlaceLastDenied = now;
            inPlaceDeniedStreak += Mathf.Clamp(dt, 0f, 0.2f);
            if (!HarvestStandRules.RefusalConfirmed(inPlaceDeniedStreak) || now < inPlaceProbeAt) return false;
            inPlaceProbeAt = now + 1f;
            return TryEnterInPlace(HarvestInPlaceTrigger.SwingRefused, plan, anchor, tool, collected, ref status);
        }

        /// <summary>The stand search was exhausted a moment ago.</summary>
        private bool InPlaceAfterStandSearch(ForageHarvestPlan plan, Vector3 anchor, ItemDrop.ItemData tool, int collected, ref string status)
        {
            return Time.unscaledTime - standExhaustedAt < StandExhaustedWindow
                && TryEnterInPlace(HarvestInPlaceTrigger.StandSearchExhausted, plan, anchor, tool, collected, ref status);
        }

        /// <summary>The walk to the stand ended in a path failure.</summary>
        private bool InPlaceWhenWalkFails(ForageHarvestPlan plan, Vector3 anchor, ItemDrop.ItemData tool, int collected, ref string status)
        {
            var home = GetComponent<CompanionAI>();
            return home != null && home.PathAttemptsExhausted
                && TryEnterInPlace(HarvestInPlaceTrigger.PathFailed, plan, anchor, tool, collected, ref status);
        }

        /// <summary>
        /// Opens an in-place episode when the trigger's rules allow it: swing fallbacks on, an axe
        /// in hand for axe work or no target, no cooldown, and a scan in which ShouldEnter finds
        /// enough. Returns true only on entry, which also drops the walk target.
        /// </summary>
        private bool TryEnterInPlace(HarvestInPlaceTrigger trigger, ForageHarvestPlan plan, Vector3 anchor, ItemDrop.ItemData tool, int collected, ref string status)
        {
            float now = Time.unscaledTime;
            // An episode already running is never entered again.
            if (inPlace) return false;
            // BlockedByLogs has its own probe throttle, so only the other triggers are held to
            // EnterRetrySeconds.
            if (trigger != HarvestInPlaceTrigger.BlockedByLogs && now < inPlaceEnterAt) return false;
            if (trigger != HarvestInPlaceTrigger.BlockedByLogs) inPlaceEnterAt = now + EnterRetrySeconds;
            bool refusedTriggers = TreeSafetySettings.SwingFallbacks;
            bool toolWork = AxeTool(tool)
                && (target == null || target.RequiredSkill == Skills.SkillType.Axes);
            bool coolingDown = HarvestInPlaceRules.CoolingDown(now, inPlaceCooldownUntil);
            if (!refusedTriggers || !toolWork || coolingDown)
            {
                return false;
            }
            bool standingOn;
            int sectors, usable;
            float reach;
            // A cheap scan without predictions; BlockedByLogs then reads whether logs underfoot or
            // around the companion hold it.
            ScanInPlace(plan, anchor, tool, false, out standingOn, out sectors, out usable, out reach);
            bool held = HarvestInPlaceRules.BlockedByLogs(standingOn, sectors);
            if (!HarvestInPlaceRules.ShouldEnter(trigger, refusedTriggers, toolWork, held, usable, coolingDown))
            {
                // Not entering is logged at most every ten seconds, and a BlockedByLogs probe with
                // no usable source is not logged at all.
                if (now >= inPlaceNoteAt)
                {
                    if (usable > 0 || trigger != HarvestInPlaceTrigger.BlockedByLogs)
                    {
                        inPlaceNoteAt = now + 10f;
                        CompanionDiagnostics.Record(body, "harvest-inplace", "not entered trigger=" + trigger + " usable=" + usable + " logs=" + inPlaceNear.Count + " standingOn=" + standingOn + " sectors=" + sectors + " reach=" + F2(reach) + " npc=" + Vec(body.transform.position));
                    }
                }
                return false;
            }
            string from = target != null ? target.NativeIdentity : "-";
            // Episode start: counters, refusals and the picked key start over and the episode
            // total rises.
            inPlace = true;
            inPlaceTrigger = trigger;
            inPlaceSince = now;
            inPlaceStrikes = inPlaceFreed = 0;
            inPlaceRefused.Clear();
            inPlaceKey = default(HarvestSourceKey);
            inPlaceDenied = inPlaceFacing = 0f;
            inPlaceDeniedStreak = inPlaceStill = 0f;
            InPlaceEpisodes++;
            CompanionDiagnostics.Record(body, "harvest-inplace", "enter trigger=" + trigger + " usable=" + usable + " logs=" + inPlaceNear.Count + " standingOn=" + standingOn + " sectors=" + sectors + " reach=" + F2(reach) + " from=" + from + " episode=" + InPlaceEpisodes + " npc=" + Vec(body.transform.position));
            // Obstruction and terrain hints from the stand approach are cleared before in-place
            // work starts.
            CompanionStatusReporter.Clear(this, ActivityHintKind.StrikeObstructed);
            CompanionStatusReporter.Clear(this, ActivityHintKind.StrikeObstructed);
            CompanionStatusReporter.Clear(this, ActivityHintKind.StrikeOnTerrain);
            // Rescan delay 0, so the next Evaluate goes straight to InPlaceSelect.
            AbandonTarget(0f);
            status = InPlaceText("", collected, plan.Limit);
            return true;
        }

        /// <summary>Picks the next in-place source, or ends the episode when none is left.</summary>
        private bool InPlaceSelect(ForageHarvestPlan plan, Vector3 anchor, int collected, out NativeHarvestTarget found, out string status)
        {
            found = null;
            status = "";
            if (!inPlace) return false;
            float now = Time.unscaledTime;
            ItemDrop.ItemData tool = body.GetCurrentWeapon();
            // Without fallbacks or an axe the episode ends, as LimitReached after some strikes and
            // as Futile otherwise; Futile starts the 20 s cooldown.
            if (!TreeSafetySettings.SwingFallbacks || !AxeTool(tool))
            {
                ExitInPlace(inPlaceStrikes > 0 ? HarvestInPlaceStep.LimitReached : HarvestInPlaceStep.Futile, "no axe in hand");
                return false;
            }
            bool standingOn;
            int sectors, usable;
            float reach;
            ScanInPlace(plan, anchor, tool, true, out standingOn, out sectors, out usable, out reach);
            bool held = HarvestInPlaceRules.BlockedByLogs(standingOn, sectors);
            // Next decides from logs freed, strikes, usable count, elapsed time and refusals
            // whether to strike again or to end.
            HarvestInPlaceStep step = HarvestInPlaceRules.Next(inPlaceFreed, inPlaceStrikes, usable, now - inPlaceSince, inPlaceRefused.Count);
            if (step != HarvestInPlaceStep.Strike)
            {
                ExitInPlace(step, "held=" + held + " usable=" + usable + " sectors=" + sectors + " standingOn=" + standingOn);
                return false;
            }
            // Pick returns an index into the parallel lists, or -1.
            int pick = HarvestInPlaceRules.Pick(inPlaceFacts, reach);
            NativeHarvestTarget picked = pick >= 0 ? inPlaceTargets[pick] : null;
            if (picked == null)
            {
                // No pickable source: after strikes the companion walks again, before any strike
                // the episode is futile.
                ExitInPlace(inPlaceStrikes > 0 ? HarvestInPlaceStep.WalkAgain : HarvestInPlaceStep.Futile, "no pick");
                return false;
            }
            found = picked;
            // Evaluate sets target and targetKey from found, so they then match inPlaceKey; the
            // refusal and facing clocks restart for the new pick.
            inPlaceKey = NativeHarvestAlternativeSources.KeyOf(found);
            inPlaceDenied = inPlaceFacing = 0f;
            HarvestInPlaceCandidate fact = inPlaceFacts[pick];
            CompanionDiagnostics.Record(body, "harvest-inplace", "target " + found.NativeIdentity + " dist=" + F2(fact.Distance) + " predicted=" + fact.Prediction + " standingOn=" + fact.StandingOn + " below=" + HarvestInPlaceRules.BelowChest(fact.TopY, body.transform.position.y) + " usable=" + usable + " sectors=" + sectors + " freed=" + inPlaceFreed + " npc=" + Vec(body.transform.position));
            status = InPlaceText(found.NativeIdentity, collected, plan.Limit);
            return true;
        }

        /// <summary>Ends the episode; a futile one cools down before the next.</summary>
        private void ExitInPlace(HarvestInPlaceStep step, string why)
        {
            if (!inPlace) return;
            float now = Time.unscaledTime;
            inPlace = false;
            if (step == HarvestInPlaceStep.Futile) inPlaceCooldownUntil = now + 20f;
            CompanionDiagnostics.Record(body, "harvest-inplace", "exit " + step + " freed=" + inPlaceFreed + " strikes=" + inPlaceStrikes + " refused=" + inPlaceRefused.Count + " after=" + (now - inPlaceSince).ToString("0.0", CultureInfo.InvariantCulture) + "s trigger=" + inPlaceTrigger + " (" + why + ")");
            // Freed logs void stand memory and cached predictions for every source.
            if (inPlaceFreed > 0)
            {
                // cleared logs change the geometry, so verdicts against the old geometry go
                standMemory.Clear();
                predictCache.Clear();
            }
            // Obstacle state, picked key, refusals and both clocks reset, and the AI's forage
            // navigation restarts its search.
            ResetObstacleWalk();
            inPlaceKey = default(HarvestSourceKey);
            inPlaceRefused.Clear();
            inPlaceStill = inPlaceDeniedStreak = 0f;
            GetComponent<CompanionAI>()?.ResetForageNavigationForSearch();
        }

        /// <summary>
        /// Counts a freed log only for a worked source that was this episode's pick.
        /// </summary>
        private void NoteInPlaceGone(bool worked)
        {
            if (!inPlace || !worked || target == null || !targetKey.Equals(inPlaceKey)) return;
            inPlaceFreed++;
            InPlaceLogsFreed++;
            CompanionDiagnostics.Record(body, "harvest-inplace", "freed #" + inPlaceFreed + " " + target.NativeIdentity + " strikes=" + inPlaceStrikes + " npc=" + Vec(body.transform.position));
        }

        /// <summary>
        /// Refuses the current in-place pick for the rest of the episode and drops it with a 0.2 s
        /// rescan; the diagnostic line is cut to 240 characters.
        /// </summary>
        private void RefuseInPlace(string why)
        {
            if (target == null) return;
            if (!inPlaceRefused.Contains(targetKey)) inPlaceRefused.Add(targetKey);
            var line = "refused " + target.NativeIdentity + " #" + inPlaceRefused.Count + ": " + why;
            CompanionDiagnostics.Record(body, "harvest-inplace", line.Length > 240 ? line.Substring(0, 240) : line);
            AbandonTarget(0.2f);
        }

        /// <summary>
        /// One frame of an in-place episode. The position is held still and every strike goes through the
        /// normal attack machinery.
        /// </summary>
        private bool InPlaceTick(float dt, ForageHarvestPlan plan, Vector3 anchor, ItemDrop.ItemData tool, int collected, out string status)
        {
            float now = Time.unscaledTime;
            status = InPlaceText(target != null ? target.NativeIdentity : "", collected, plan.Limit);
            // A target whose collider is gone is left for Evaluate's validity check.
            if (target == null || !target.HitCollider) return false;
            if (!AxeTool(tool) || target.RequiredSkill != Skills.SkillType.Axes)
            {
                ExitInPlace(inPlaceStrikes > 0 ? HarvestInPlaceStep.LimitReached : HarvestInPlaceStep.Futile, "not axe work");
                AbandonTarget(0.3f);
                return false;
            }
            // An episode ends after 90 s, as LimitReached when it struck anything and as Futile
            // otherwise.
            if (now - inPlaceSince >= 90f)
            {
                ExitInPlace(inPlaceStrikes > 0 ? HarvestInPlaceStep.LimitReached : HarvestInPlaceStep.Futile, "episode time");
                AbandonTarget(0.3f);
                return false;
            }
            Attack attack = tool.m_shared.m_attack;
            Vector3 origin;
            if (!body.TryHarvestOrigin(attack, out origin))
            {
                RefuseInPlace("no strike origin");
                return false;
            }
            Collider collider = target.HitCollider;
            // The surface point nearest the strike origin.
            Vector3 point = NativeHarvestTargets.SurfacePoint(collider, origin, true);
            float reach = InPlaceReach(tool);
            // A non-finite surface point gives a NaN distance, which goes to WithinReach as it is.
            float distance = Finite(point) ? Vector3.Distance(origin, point) : float.NaN;
            if (!HarvestInPlaceRules.WithinReach(distance, reach))
            {
                RefuseInPlace("out of reach " + F2(distance) + " > " + F2(reach));
                return false;
            }
            target.HitPoint = point;
            string reason;
            bool person;
            // A roll-path hazard refuses the log at once; a person in the log's zone makes the
            // companion wait until RefusalConfirmed passes, then refuses it.
            if (InPlaceLogUnsafe(out reason, out person))
            {
                if (!person)
                {
                    RefuseInPlace(reason);
                    return false;
                }
                status = reason;
                inPlaceDenied += Mathf.Clamp(dt, 0f, 0.2f);
                if (HarvestInPlaceRules.RefusalConfirmed(inPlaceDenied, true)) RefuseInPlace("a person in the zone of the log");
                return false;
            }
            Vector3 feet = body.transform.position;
            // The aim moves off the log when the companion stands on top of it.
            Vector3 aim = InPlaceAim(collider, origin, point, feet, reach);
            Vector3 toward = aim - feet;
            toward.y = 0f;
            // Turns only when the aim is more than 0.1 m away horizontally.
            if (toward.sqrMagnitude > 0.01f) body.SetLookDir(aim - body.m_eye.position, 0f);
            Vector3 facing = body.transform.forward;
            facing.y = 0f;
            // Angle between facing and aim direction, 0 when either is near zero length.
            float angle = toward.sqrMagnitude > 0.0001f && facing.sqrMagnitude > 0.0001f
                ? Vector3.Angle(facing, toward) : 0f;
            // The facing clock grows each frame and restarts on each new pick; Facing uses angle,
            // distance and this clock to decide when to strike.
            inPlaceFacing += Mathf.Clamp(dt, 0f, 0.2f);
            if (!HarvestInPlaceRules.Facing(angle, toward.magnitude, inPlaceFacing)) return false;

            var home = GetComponent<CompanionAI>();
            var decision = home != null ? home.EvaluateHarvestWeather(point) : default(ForageWeatherDecision);
            // The same weather and spot gate as the stand path, without its diagnostic line.
            if (home == null || !decision.Allowed)
            {
                body.ClearHarvestAttack();
                status = PluginText.F("harvest.the_weather_or_the_safety_of_the_spot_does_not", home == null ? PluginText.T("harvest.the_ai_helper_is_unavailable") : decision.Reason);
                return false;
            }

            // attackAfter is shared with the stand path, so the 0.8 s spacing holds across both.
            if (now < attackAfter) return false;

            HarvestInPlaceSwingWhy why;
            string facts;
            // Chooses the primary or secondary attack; preferSecondary passes the choice to the
            // attack.
            var swing = InPlaceSwing(tool, anchor, plan.Radius, aim, feet, out why, out facts);
            bool preferSecondary = swing == HarvestSwingKind.Secondary;
            string message;
            // The last flag marks this as an in-place strike.
            if (body.TryHarvestAttack(target, plan, anchor, out message, preferSecondary, false, true))
            {
                attackAfter = now + 0.8f;
                watch.ObserveSwingStarted();
                NoteSwingProgress();
                // A started strike resets the refusal clock and adds to both the episode and the
                // task strike counts.
                inPlaceStrikes++;
                InPlaceStrikesStarted++;
                inPlaceDenied = 0f;
                CompanionDiagnostics.Record(body, "harvest-inplace", "strike #" + inPlaceStrikes + " " + target.NativeIdentity + " " + body.LastHarvestSwing + " rule=" + swing + "/" + why + " " + facts + " dist=" + F2(distance) + " angle=" + angle.ToString("0", CultureInfo.InvariantCulture));
                return false;
            }
            // Refusal seconds grow at most 0.2 per frame; RefusalConfirmed also gets whether a
            // character is the cause.
            if (body.HarvestSwingGeometryDenied)
            {
                inPlaceDenied += Mathf.Clamp(dt, 0f, 0.2f);
                // only a confirmed refusal closes the log; a hold behind someone else keeps waiting
                if (HarvestInPlaceRules.RefusalConfirmed(inPlaceDenied, body.HarvestSwingBlockedByCharacter)) RefuseInPlace(message + " | " + body.HarvestSwingDenyDetail);
                else status = InPlaceText(target.NativeIdentity, collected, plan.Limit) + ": " + message;
                return false;
            }
            // Other failures only report the attack's message and try again next frame.
            status = message;
            return false;
        }

        /// <summary>
        /// The aim point: the surface point itself, or, when standing on top of the source, a reachable
        /// point further out along its side.
        /// </summary>
        private static Vector3 InPlaceAim(Collider collider, Vector3 origin, Vector3 point, Vector3 feet, float reach)
        {
            Vector3 flat = point - feet;
            flat.y = 0f;
            float stand = flat.magnitude;
            if (stand >= 0.35f) return point;
            Vector3 best = point;
            for (int i = 0; i < 8; i++)
            {
                float bearing = i * 45f * Mathf.Deg2Rad;
                var sample = NativeHarvestTargets.SurfacePoint(collider, origin + new Vector3(Mathf.Sin(bearing), 0f, Mathf.Cos(bearing)) * 0.9f, true);
                if (!Finite(sample) || Vector3.Distance(origin, sample) > reach) continue;
                Vector3 delta = sample - feet;
                delta.y = 0f;
                float outside = delta.magnitude;
                // Only a sample farther out than the current best replaces it, so the loop keeps
                // the largest qualifying distance.
                if (outside > stand && outside <= 1.5f) { stand = outside; best = sample; }
            }
            return best;
        }

        /// <summary>
        /// Chooses the primary or secondary attack for an in-place blow from whether each fan touches the
        /// source's vertical extent and from the native prediction.
        /// </summary>
        private HarvestSwingKind InPlaceSwing(ItemDrop.ItemData tool, Vector3 anchor, float radius, Vector3 aim, Vector3 feet, out HarvestInPlaceSwingWhy why, out string facts)
        {
            Attack primary = tool.m_shared.m_attack;
            Attack secondary = TreeSafetySettings.SwingFallbacks ? CompanionHumanoid.InPlaceSecondaryOf(tool) : null;
            var bounds = target.HitCollider.bounds;
            Vector3 delta = aim - feet;
            delta.y = 0f;
            float distance = delta.magnitude;
            bool primaryTouches = Touches(primary, aim, feet, distance, bounds);
            // Without a secondary attack its touch is false and its prediction Blocked.
            bool secondaryTouches = secondary != null && Touches(secondary, aim, feet, distance, bounds);
            var primaryPrediction = body.PredictInPlaceSwing(target, primary, anchor, radius);
            var secondaryPrediction = secondary != null ? body.PredictInPlaceSwing(target, secondary, anchor, radius) : CompanionHumanoid.SwingPrediction.Blocked;
            bool primaryPossible = primaryPrediction != CompanionHumanoid.SwingPrediction.Blocked
                && (primaryTouches || primaryPrediction == CompanionHumanoid.SwingPrediction.Clear);
            bool secondaryPossible = secondary != null && secondaryPrediction != CompanionHumanoid.SwingPrediction.Blocked
                && (secondaryTouches || secondaryPrediction == CompanionHumanoid.SwingPrediction.Clear);
            bool below = HarvestInPlaceRules.BelowChest(bounds.max.y, feet.y);
            facts = "pTouch=" + primaryTouches + " sTouch=" + secondaryTouches + " pPred=" + primaryPrediction + " sPred=" + secondaryPrediction + " below=" + below;
            return HarvestInPlaceRules.Swing(secondary != null, primaryPossible, secondaryPossible, below, out why);
        }

        /// <summary>
        /// Elevation from the attack's height above the feet to the aim, with the horizontal
        /// distance floored at 0.05 m: an aim 0.5 m below attack height at 1 m gives about -26.6
        /// degrees.
        /// </summary>
        private static bool Touches(Attack action, Vector3 aim, Vector3 feet, float distance, Bounds bounds)
        {
            float attackY = feet.y + action.m_attackHeight;
            float elevation = Mathf.Atan2(aim.y - attackY, Mathf.Max(0.05f, distance)) * Mathf.Rad2Deg;
            var fan = CompanionHumanoid.FanOf(action);
            return HarvestSwingChoiceRules.FanTouches(in fan, elevation, distance, attackY, bounds.min.y, bounds.max.y);
        }

        /// <summary>The companion in the log's roll path, or a person in the log's zone.</summary>
        private bool InPlaceLogUnsafe(out string why, out bool person)
        {
            why = "";
            person = false;
            if (!LogApplies()) return false;
            TreeFacts f = LogFactsOf();
            if (f == null) return false;
            Vector3 feet = body.transform.position;
            if (TreeSafetySettings.FallSafety
                && TreeLogRules.InRollPath(f.Stump.x, f.Stump.z, f.AxisX, f.AxisZ, f.Length, f.DownX, f.DownZ, f.Slope, feet.x, feet.z))
            {
                why = "the NPC stands in the roll path of the log";
                return true;
            }
            if (!TreeSafetySettings.ProtectPeople) return false;
            LoadCharacters(f);
            if (!LogPersonInZone(f, feet.x, feet.z)) return false;
            person = true;
            why = TreeSafetyTranslationDefaults.Text("tree.safety.log_person");
            return true;
        }

        private static string InPlaceText(string log, int collected, int limit)
        {
            return PluginText.F("harvest.chopping_the_logs_around_me", log.Length > 0 ? " (" + log + ")" : "", collected, limit);
        }

        private static string F2(float value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        #endregion

        #region stands refused by obstacles

        /// <summary>
        /// obstacleDenied counts refusal seconds at the current stand; repositioning marks a walk
        /// to a stand picked by the obstacle search.
        /// </summary>
        private float obstacleDenied;
        private bool repositioning;
        /// <summary>
        /// Per-source stand memory, capped at MemorySources, and prediction verdicts keyed by
        /// source and quantised stand, capped at PredictCacheMax.
        /// </summary>
        private readonly Dictionary<HarvestSourceKey, StandMemory> standMemory = new Dictionary<HarvestSourceKey, StandMemory>();
        private readonly Dictionary<long, PredictEntry> predictCache = new Dictionary<long, PredictEntry>();

        /// <summary>How many stands the current target has refused.</summary>
        internal int RefusedStandCount
        {
            // Zero without a target or without memory for it.
            get { StandMemory memory; return target != null && standMemory.TryGetValue(targetKey, out memory) ? memory.RefusedX.Count : 0; }
        }

        /// <summary>
        /// True only while a reposition walk has a live sidestep for the current target.
        /// </summary>
        internal bool Repositioning => repositioning && SidestepActive;

        /// <summary>
        /// The native prediction of the swing from a stand, cached per source and quantised stand, with a
        /// bounded number of fresh probes per call.
        /// </summary>
        private CompanionHumanoid.SwingPrediction PredictedSwing(Vector3 stand, ItemDrop.ItemData tool, ref int budget)
        {
            if (target == null || !SurvivalRules.Finite(stand.x) || !SurvivalRules.Finite(stand.z)) return CompanionHumanoid.SwingPrediction.Unknown;
            float now = Time.unscaledTime;
            long sid = IdOf(targetKey);
            // Stands are quantised to a 0.25 m grid: x = 10.13 becomes round(40.52) = 41.
            int qx = Mathf.RoundToInt(stand.x * 4f);
            int qz = Mathf.RoundToInt(stand.z * 4f);
            // Mixes the source id and grid cell into one dictionary key; the entry's own id and
            // cell are checked again, so a shared key leads to a fresh probe instead of a wrong
            // verdict.
            long key = sid * 1000003L + qx * 7919L + qz;
            PredictEntry cached;
            // Cached verdicts last PredictSeconds.
            if (predictCache.TryGetValue(key, out cached) && cached.Id == sid && cached.Qx == qx && cached.Qz == qz && now < cached.Until)
                return cached.Verdict;
            if (budget <= 0) return CompanionHumanoid.SwingPrediction.Unknown;
            budget--;
            var verdict = body.PredictHarvestSwing(target, tool, stand);
            // The whole cache is dropped when it reaches PredictCacheMax entries.
            if (predictCache.Count >= PredictCacheMax) predictCache.Clear();
            predictCache[key] = new PredictEntry { Id = sid, Qx = qx, Qz = qz, Until = now + PredictSeconds, Verdict = verdict };
            return verdict;
        }

        /// <summary>
        /// Used when a new task is bound and by ResetExecution.
        /// </summary>
        private void ResetObstacleMemory()
        {
            standMemory.Clear();
            predictCache.Clear();
            ResetObstacleWalk();
        }

        private void ResetObstacleWalk()
        {
            obstacleDenied = 0f;
            repositioning = false;
        }

        /// <summary>
        /// Returns the memory for the key, creating it; when MemorySources entries exist all are
        /// dropped first, so older sources lose their refused stands.
        /// </summary>
        private StandMemory MemoryOf(HarvestSourceKey key)
        {
            StandMemory memory;
            if (standMemory.TryGetValue(key, out memory)) return memory;
            if (standMemory.Count >= MemorySources) standMemory.Clear();
            memory = new StandMemory();
            standMemory[key] = memory;
            return memory;
        }

        /// <summary>A strike started: the stand walked to for a reposition is remembered as good.</summary>
        private void NoteStrikeProgress()
        {
            obstacleDenied = 0f;
            if (repositioning && target != null)
            {
                var memory = MemoryOf(targetKey);
                memory.HasGood = true;
                memory.GoodStand = body.transform.position;
            }
            repositioning = false;
            CompanionStatusReporter.Clear(this, ActivityHintKind.StrikeOnTerrain);
            CompanionStatusReporter.Clear(this, ActivityHintKind.StrikeObstructed);
        }

        /// <summary>Prefers the verified stand when the default one was refused before.</summary>
        private Vector3 PreferredStand(Vector3 defaultStand)
        {
            StandMemory memory;
            if (target == null || !standMemory.TryGetValue(targetKey, out memory) || !memory.HasGood) return defaultStand;
            if (!HarvestStandRules.NearRefusedStand(defaultStand.x, defaultStand.z, memory.RefusedX, memory.RefusedZ)) return defaultStand;
            return memory.GoodStand;
        }

        /// <summary>
        /// Terrain wins over reach, and reach over a general obstacle.
        /// </summary>
        private string ObstacleText(bool terrain, bool reach)
        {
            return terrain ? PluginText.T("harvest.obstacle_ground")
                : reach ? PluginText.T("harvest.obstacle_reach")
                : PluginText.T("harvest.obstacle_blocked");
        }

        /// <summary>
        /// A spot near an existing refusal is not added again; NearRefusedStand decides what counts
        /// as near.
        /// </summary>
        private static void Refuse(StandMemory memory, Vector3 where)
        {
            if (HarvestStandRules.NearRefusedStand(where.x, where.z, memory.RefusedX, memory.RefusedZ)) return;
            memory.RefusedX.Add(where.x);
            memory.RefusedZ.Add(where.z);
            // never walk back into a stand this target already refused
            if (memory.HasGood && HarvestStandRules.NearRefusedStand(memory.GoodStand.x, memory.GoodStand.z, memory.RefusedX, memory.RefusedZ))
                memory.HasGood = false;
        }

        /// <summary>
        /// Since is when the first refusal was handled and bounds the search time; Walks counts
        /// reposition walks; ExhaustedUntil and ExhaustedStatus hold the exhausted answer for three
        /// seconds; RefusedX and RefusedZ are parallel.
        /// </summary>
        private sealed class StandMemory
        {
            internal float Since;
            internal int Walks;
            internal bool HasGood;
            internal Vector3 GoodStand;
            internal float ExhaustedUntil;
            internal readonly List<float> RefusedX = new List<float>();
            internal readonly List<float> RefusedZ = new List<float>();
            internal string ExhaustedStatus = "";
        }

        internal enum ObstacleStep { Walk, Wait, Exhausted }

        /// <summary>
        /// The stock swing is refused at this stand by terrain or an obstacle. After the refusal is confirmed
        /// the stand is refused and the next one is picked, within a bounded budget.
        /// </summary>
        private ObstacleStep RepositionForObstacle(float dt, Vector3 stand, ItemDrop.ItemData tool, ref string status, out Vector3 destination)
        {
            destination = stand;
            if (target == null || !target.HitCollider || Pathfinding.instance == null || ZoneSystem.instance == null) return ObstacleStep.Exhausted;
            float now = Time.unscaledTime;
            var memory = MemoryOf(targetKey);
            // Zero marks a fresh memory; the clock starts at the first call and is not restarted
            // while the memory lives.
            if (memory.Since <= 0f) memory.Since = now;
            bool terrain = body.HarvestSwingTerrainBlocked;
            bool reach = body.HarvestSwingObstacle == CompanionHumanoid.OutOfReachObstacle;
            string note = ObstacleText(terrain, reach);
            CompanionStatusReporter.Note(this, terrain ? ActivityHintKind.StrikeOnTerrain : ActivityHintKind.StrikeObstructed, note);

            // Inside the three-second hold the stored status is returned without a new search.
            if (now < memory.ExhaustedUntil)
            {
                status = memory.ExhaustedStatus;
                return ObstacleStep.Exhausted;
            }
            // Refusal seconds, at most 0.2 per frame, must pass RefusalConfirmed before the stand
            // counts as refused.
            obstacleDenied += Mathf.Clamp(dt, 0f, 0.2f);
            if (!HarvestStandRules.RefusalConfirmed(obstacleDenied))
            {
                status = PluginText.F("harvest.checking_the_position", note);
                return ObstacleStep.Wait;
            }
            Refuse(memory, body.transform.position);
            obstacleDenied = 0f;
            repositioning = false;

            // Both the refused-stand count against the elapsed time and the number of walks are
            // budgeted.
            if (!HarvestStandRules.ObstacleBudgetLeft(memory.RefusedX.Count, now - memory.Since) || !HarvestStandRules.ObstacleWalksLeft(memory.Walks))
            {
                status = memory.ExhaustedStatus = Exhausted(memory, PluginText.T("harvest.attempt_limit"));
                memory.ExhaustedUntil = now + 3f;
                // watch learns of the exhausted search; Exhausted has already opened the in-place
                // window.
                watch.ObserveStandSearchExhausted();
                return ObstacleStep.Exhausted;
            }
            Vector3 pick;
            if (!PickObstacleStand(tool, memory, out pick))
            {
                status = memory.ExhaustedStatus = Exhausted(memory, PluginText.T("harvest.no_suitable_positions"));
                memory.ExhaustedUntil = now + 3f;
                watch.ObserveStandSearchExhausted();
                return ObstacleStep.Exhausted;
            }
            // The new stand is walked to as a 20-second sidestep tied to this source.
            sidestepStand = pick;
            sidestepKey = targetKey;
            sidestepUntil = now + 20f;
            repositioning = true;
            memory.Walks++;
            body.ClearHarvestAttack();
            hasLastPosition = false;
            watch.Reset();
            destination = pick;
            status = PluginText.F("harvest.position_rejected", note, memory.Walks, memory.RefusedX.Count);
            CompanionDiagnostics.Record(body, "harvest-stand", "terrain=" + terrain + " obstacle=" + body.HarvestSwingObstacle + " refused=" + memory.RefusedX.Count + " walks=" + memory.Walks + " from=" + Vec(body.transform.position) + " to=" + Vec(pick) + " " + body.DescribeHarvestGeometry(target));
            return ObstacleStep.Walk;
        }

        /// <summary>
        /// Stamps the time that opens InPlaceAfterStandSearch's 3.5 s window and returns the
        /// exhausted status.
        /// </summary>
        private string Exhausted(StandMemory memory, string why)
        {
            standExhaustedAt = Time.unscaledTime;
            CompanionDiagnostics.Record(body, "harvest-stand", "exhausted (" + why + ") refused=" + memory.RefusedX.Count + " walks=" + memory.Walks + " " + body.DescribeHarvestGeometry(target));
            return PluginText.F("harvest.obstacle_all_refused", memory.RefusedX.Count, why);
        }

        /// <summary>
        /// Called when an approach stalls: a reposition stand that cannot be reached is refused and
        /// the next one is tried within the same budgets. Returns false only when no reposition
        /// walk was running, so the caller goes on with its other stall handling.
        /// </summary>
        private bool RepositionStandStalled(ItemDrop.ItemData tool, out string status)
        {
            status = "";
            if (!repositioning || !SidestepActive || target == null) return false;
            var memory = MemoryOf(targetKey);
            Refuse(memory, sidestepStand);
            repositioning = false;
            sidestepUntil = 0f;
            hasLastPosition = false;
            watch.Reset();
            obstacleDenied = 0f;
            Vector3 next;
            if (HarvestStandRules.ObstacleBudgetLeft(memory.RefusedX.Count, Time.unscaledTime - memory.Since) && HarvestStandRules.ObstacleWalksLeft(memory.Walks) && PickObstacleStand(tool, memory, out next))
            {
                sidestepStand = next;
                sidestepKey = targetKey;
                sidestepUntil = Time.unscaledTime + 20f;
                repositioning = true;
                memory.Walks++;
                status = PluginText.F("harvest.the_position_is_unreachable_trying_another", memory.Walks);
                return true;
            }
            status = Exhausted(memory, PluginText.T("harvest.positions_are_unreachable"));
            return true;
        }

        /// <summary>
        /// During a reposition walk the obstruction hint stays up and the status names the walk.
        /// </summary>
        private void NoteRepositionWalk(ref string status)
        {
            if (!repositioning || !SidestepActive) return;
            bool terrain = body.HarvestSwingTerrainBlocked;
            var note = ObstacleText(terrain, body.HarvestSwingObstacle == CompanionHumanoid.OutOfReachObstacle);
            CompanionStatusReporter.Note(this, terrain ? ActivityHintKind.StrikeOnTerrain : ActivityHintKind.StrikeObstructed, note);
            status = PluginText.F("harvest.walking_to_another_position_around_the_source", note);
        }

        /// <summary>
        /// Candidate stands on a ring around the source at two backoff distances, ordered by the stand rules,
        /// and accepted on a clear or unknown-but-open native prediction and a dry path. A blocked prediction
        /// with a clear strike line is kept as an unconfirmed fallback; a stand across water comes last.
        /// </summary>
        private bool PickObstacleStand(ItemDrop.ItemData tool, StandMemory memory, out Vector3 stand)
        {
            stand = default(Vector3);
            var collider = target != null ? target.HitCollider : null;
            if (target == null || !collider || tool?.m_shared?.m_attack == null) return false;
            var attack = tool.m_shared.m_attack;
            var bounds = collider.bounds;
            Vector3 hit = bounds.center;
            // Source size is capped at 12 m, so probe rays start at most 14 m from the centre.
            float extent = Mathf.Min(bounds.extents.magnitude, 12f);
            float dryDistance = Mathf.Clamp(attack.m_attackRange * 0.55f, 0.7f, 1.25f);
            // Far ring at 90 % of range, at least 0.35 m beyond the near ring and at most 2.2 m:
            // range 2 gives 1.1 m near and 1.8 m far.
            float wetDistance = Mathf.Clamp(attack.m_attackRange * 0.9f, dryDistance + 0.35f, 2.2f);
            float[] backoff = { dryDistance, wetDistance };
            int bearings = 12;
            int total = bearings * backoff.Length;
            float[] sx = new float[total], gr = new float[total];
            bool[] usable = new bool[total];
            Vector3[] point = new Vector3[total];

            Vector3 toNpc = body.transform.position - hit;
            toNpc.y = 0f;
            float bearing0 = Mathf.Atan2(toNpc.x, toNpc.z) * Mathf.Rad2Deg;
            // Bearing of the companion from the source centre, in [0, 360).
            if (bearing0 < 0f) bearing0 += 360f;
            // The bottom of the bounds is the default reference height.
            float heightFrom = hit.y - bounds.extents.y;
            // Probe rays run between 0.4 and 2 m above the bottom of the source, at its centre
            // height when that lies between.
            float probeY = Mathf.Clamp(hit.y, bounds.min.y + 0.4f, bounds.min.y + 2f);

            // the source's own terrain height is the reference for the stand heights
            float treeGround;
            if (target.Source && ZoneSystem.instance.GetGroundHeight(target.Source.transform.position, out treeGround)) heightFrom = treeGround;

            for (int i = 0; i < bearings; i++)
            {
                float bearingDeg = i * 30f;
                float bearing = bearingDeg * Mathf.Deg2Rad;
                Vector3 away = new Vector3(Mathf.Sin(bearing), 0f, Mathf.Cos(bearing));
                Vector3 towardStump = hit + away * (extent + 2f);
                towardStump.y = probeY;
                RaycastHit surface;
                // A ray from outside toward the centre finds the surface on this bearing; bearings
                // whose ray misses are skipped and stay unusable.
                if (!collider.Raycast(new Ray(towardStump, -away), out surface, extent * 2f + 4f)) continue;
                if (!SurvivalRules.Finite(surface.point.x) || !SurvivalRules.Finite(surface.point.z))
                {
                    continue;
                }
                for (int b = 0; b < backoff.Length; b++)
                {
                    int index = b * bearings + i;
                    sx[index] = bearingDeg;
                    Vector3 candidate = surface.point + away * backoff[b];
                    float groundY;
                    // Solid height first, terrain height second; a candidate with neither stays
                    // unusable.
                    if (!ZoneSystem.instance.GetSolidHeight(candidate, out groundY, 1000) && !ZoneSystem.instance.GetGroundHeight(candidate, out groundY)) continue;
                    gr[index] = groundY;
                    point[index] = new Vector3(candidate.x, groundY, candidate.z);
                    // Usable needs a stand height the rules accept against the surface point and
                    // no nearby refusal.
                    usable[index] = HarvestStandRules.StandHeightOk(groundY, surface.point.y)
                        && !HarvestStandRules.NearRefusedStand(candidate.x, candidate.z, memory.RefusedX, memory.RefusedZ);
                }
            }

            Vector3 feet = body.transform.position;
            // Up to PredictBudgetPick fresh predictions for this pick.
            int budget = PredictBudgetPick;
            int clear = 0, blocked = 0, unknown = 0;
            bool hasFallback = false;
            Vector3 fallback = default(Vector3);
            bool hasWater = false;
            Vector3 water = default(Vector3);
            foreach (int pick in HarvestStandRules.OrderObstacleStands(bearing0, heightFrom, sx, gr, usable))
            {
                var candidate = point[pick];
                if (!SurvivalRules.Finite(candidate.x) || !SurvivalRules.Finite(candidate.y) || !SurvivalRules.Finite(candidate.z))
                {
                    continue;
                }
                // Stands too close to the feet to be worth a walk are skipped.
                if (!HarvestStandRules.WorthAWalk(candidate.x, candidate.z, feet.x, feet.z)) continue;
                // The capsule from 0.45 to 1.4 m above the ground with a 0.35 m radius must be
                // free, so the body fits; the terrain layer is not checked.
                if (Physics.CheckCapsule(candidate + Vector3.up * 0.45f, candidate + Vector3.up * 1.4f, 0.35f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid"), QueryTriggerInteraction.Ignore)) continue;
                var verdict = PredictedSwing(candidate, tool, ref budget);
                // A blocked prediction is counted, and the first such stand with a clear strike
                // line becomes the fallback.
                if (verdict == CompanionHumanoid.SwingPrediction.Blocked)
                {
                    blocked++;
                    if (!hasFallback && StrikeLineClear(candidate, attack)) { hasFallback = true; fallback = candidate; }
                    continue;
                }
                // A Clear prediction is accepted; an Unknown one also needs a clear strike line.
                if (verdict == CompanionHumanoid.SwingPrediction.Clear) clear++;
                else
                {
                    unknown++;
                    if (!StrikeLineClear(candidate, attack)) continue;
                }
                // Needs a dry path; the first stand reachable only by swimming is kept for last.
                if (!Pathfinding.instance.HavePath(body.transform.position, candidate, Pathfinding.AgentType.HumanoidNoSwim))
                {
                    if (!hasWater && SwimStand(candidate)) { hasWater = true; water = candidate; }
                    continue;
                }
                CompanionDiagnostics.Record(body, "harvest-stand-predict", "picked " + Vec(candidate) + " predicted=" + verdict + " clear=" + clear + " blocked=" + blocked + " unknown=" + unknown + " budgetLeft=" + budget);
                stand = candidate;
                return true;
            }
            CompanionDiagnostics.Record(body, "harvest-stand-predict", "no predicted-clear stand: clear=" + clear + " blocked=" + blocked + " unknown=" + unknown + " fallback=" + hasFallback + " walks=" + memory.Walks);
            // The unconfirmed fallback is used only while the walk count allows it and a dry path
            // exists.
            if (hasFallback && HarvestStandRules.UnconfirmedWalkAllowed(memory.Walks) && Pathfinding.instance.HavePath(body.transform.position, fallback, Pathfinding.AgentType.HumanoidNoSwim))
            {
                stand = fallback;
                return true;
            }
            if (hasWater)
            {
                CompanionDiagnostics.Record(body, "harvest-stand-predict", "picked " + Vec(water) + " across water (no dry stand)");
                stand = water;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Whether the attack's fan from the given stand meets the source before anything else. Rays are cast
        /// across the fan's spread from chest height toward the source's surface point.
        /// </summary>
        private bool StrikeLineClear(Vector3 stand, Attack attack)
        {
            var collider = target != null ? target.HitCollider : null;
            if (target == null || !collider) return false;
            Vector3 origin = stand + Vector3.up * StandChestHeight;
            Vector3 point = NativeHarvestTargets.SurfacePoint(collider, origin, true);
            if (!SurvivalRules.Finite(point.x) || !SurvivalRules.Finite(point.y) || !SurvivalRules.Finite(point.z))
            {
                return false;
            }
            var toward = point - origin;
            float distance = toward.magnitude;
            // Within 5 cm the source is as good as touched.
            if (distance < 0.05f) return true;
            var axis = toward / distance;
            float spread = Mathf.Clamp(attack.m_attackAngle, 0f, 180f);
            // Side rays reach at least 0.3 m past the point and at least the attack range, counted
            // up to 3 m.
            float reach = Mathf.Max(distance + 0.3f, Mathf.Min(attack.m_attackRange, 3f));
            float[] bearings = { 0f, -0.33f, 0.33f, -0.66f, 0.66f, -0.95f, 0.95f };
            foreach (float b in bearings)
            {
                Vector3 direction = Quaternion.AngleAxis(spread * 0.5f * b, Vector3.up) * axis;
                // The centre ray must hit something within the point distance plus 0.3 m; side
                // rays may miss.
                if (!FirstSolidIsSource(origin, direction, b == 0f ? distance + 0.3f : reach, b == 0f, attack.m_pickaxeSpecial)) return false;
            }
            return true;
        }

        /// <summary>
        /// True when the first solid the ray meets is the source itself, or, for an axe, terrain the source is
        /// embedded in so closely that the hit is harmless. With <paramref name="requireHit"/> an empty ray fails.
        /// </summary>
        private bool FirstSolidIsSource(Vector3 origin, Vector3 direction, float distance, bool requireHit, bool pickaxeSpecial)
        {
            int count;
            int cap = lineHits.Length;
            count = Physics.RaycastNonAlloc(origin, direction, lineHits, distance, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle"), QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so the nearest solid is unknown and the line
            // counts as not clear.
            if (count >= cap) return false;
            float best = float.PositiveInfinity;
            Collider first = null;
            Vector3 firstPoint = default(Vector3);
            for (int i = 0; i < count; i++)
            {
                var hit = lineHits[i];
                // The companion's own colliders are ignored.
                if (!hit.collider || hit.collider.GetComponentInParent<CompanionHumanoid>() == body) continue;
                if (hit.distance < best) { best = hit.distance; first = hit.collider; firstPoint = hit.point; }
            }
            Array.Clear(lineHits, 0, lineHits.Length);
            if (first == null) return !requireHit;
            // AllowsSwing decides whether the first solid counts as the source itself.
            if (NativeHarvestTargets.AllowsSwing(target, first)) return true;
            var hitObject = Projectile.FindHitObject(first);
            Collider targetCol = this.target.HitCollider;
            // The terrain exception applies only to axe work without a pickaxe-special attack,
            // when the first solid belongs to a heightmap and the target still has a collider.
            if (pickaxeSpecial || this.target.RequiredSkill != Skills.SkillType.Axes || hitObject == null || hitObject.GetComponent<Heightmap>() == null
                || !targetCol) return false;
            Bounds b = targetCol.bounds;
            MeshCollider mc = targetCol as MeshCollider;
            // ClosestPoint supports only convex mesh colliders, so a concave mesh uses the
            // distance to its bounds instead.
            float gap = mc != null && !mc.convex ? Mathf.Sqrt(b.SqrDistance(firstPoint)) : Vector3.Distance(firstPoint, targetCol.ClosestPoint(firstPoint));
            // The gap is compared with a tolerance derived from the smaller horizontal extent of
            // the source.
            return HarvestSwingGuardRules.EmbeddedTerrainHarmless(false, true, gap, HarvestSwingGuardRules.Epsilon(Mathf.Min(b.extents.x, b.extents.z)));
        }

        private static string Vec(Vector3 value)
        {
            return "(" + value.x.ToString("0.0", CultureInfo.InvariantCulture) + "," + value.y.ToString("0.0", CultureInfo.InvariantCulture) + "," + value.z.ToString("0.0", CultureInfo.InvariantCulture) + ")";
        }

        #endregion

        #region tool tier

        /// <summary>
        /// packVetoed counts tier vetoes in the current scan; packSkill, packTier and packName
        /// describe the lowest refused tier.
        /// </summary>
        private int packVetoed;
        private string packName = "";
        private readonly List<int> packTiers = new List<int>(8);

        /// <summary>True when the candidate needs a higher tier than the pack holds.</summary>
        private bool ToolTierBeyondPack(NativeHarvestTarget candidate)
        {
            var inventory = body != null ? body.GetInventory() : null;
            if (candidate == null || inventory == null) return false;
            packTiers.Clear();
            foreach (var item in inventory.GetAllItems())
            {
                if (item != null && item.m_shared != null && item.m_shared.m_skillType == candidate.RequiredSkill) packTiers.Add(item.m_shared.m_toolTier);
            }
            return NativeToolGate.TierBeyondAll(candidate.ToolTier, packTiers);
        }

        /// <summary>True when nothing in the pack reaches the candidate; the lowest refused tier is remembered.</summary>
        private bool PackVetoes(NativeHarvestTarget candidate)
        {
            if (candidate == null || !ToolTierBeyondPack(candidate)) return false;
            packVetoed++;
            // the reported shortfall is the closest one, which is the message the player acts on
            if (packVetoed == 1 || candidate.ToolTier < packTier)
            {
                // Any skill other than axes is reported as pickaxes.
                packSkill = candidate.RequiredSkill == Skills.SkillType.Axes ? NativeToolSkill.Axes : NativeToolSkill.Pickaxes;
                packTier = candidate.ToolTier;
                packName = candidate.NativeIdentity;
            }
            return true;
        }

        /// <summary>
        /// Short-circuits: a pack veto skips the tree check, and the swim veto, with its small
        /// budget, runs only for candidates that passed both.
        /// </summary>
        private bool PackAndTreeVeto(NativeHarvestTarget candidate)
        {
            return PackVetoes(candidate) || TreeVeto(candidate) || SwimVeto(candidate);
        }

        private NativeToolSkill packSkill;
        private int packTier;

        /// <summary>
        /// Finishes the task when the only candidates left are ones the pack cannot work.
        /// </summary>
        private bool PackTerminal(float now, int collected, ForageHarvestPlan plan, ref string status)
        {
            if (packVetoed == 0 || blocks.ActiveCount(now) != 0 || TreeSkipCount != 0) return false;
            string gate = NativeToolGate.Check(packSkill, packTier, NativeResourceLive.HeldTools(body.GetInventory())).Message;
            // Without a gate message the plain need message is used.
            if (gate.Length == 0) gate = NativeToolGate.NeedMessage(packSkill, packTier);
            string need = NativeToolGate.NeedMessage(packSkill, packTier);
            // For a tree kind the axe message for that tree replaces the generic need prefix, and
            // any text after the prefix is kept.
            if (packSkill == NativeToolSkill.Axes && TreeKindRules.KindOf(packName) != TreeKind.None)
                gate = TreeKindRules.NeedAxe(packName, packTier) + (gate.StartsWith(need, StringComparison.Ordinal) ? gate.Substring(need.Length) : "");
            string done = PluginText.F("harvest.pack_terminal", gate, packName, collected, plan.Limit);
            terminalLatched = true;
            status = lastTerminal = done;
            CompanionStatusReporter.Note(this, ActivityHintKind.NoTool, done);
            CompanionDiagnostics.Record(body, "harvest-tool-tier", "nothing in reach of the pack: skill=" + packSkill + " tier=" + packTier + " source=" + packName + " vetoed=" + packVetoed);
            return true;
        }

        #endregion

        #region role outcome

        /// <summary>
        /// Counts continuous seconds without a reachable source. An entry older than a few seconds starts
        /// a new absence.
        /// </summary>
        private void NoteNoSource(bool absent, string status)
        {
            if (!absent)
            {
                noSourceSince = 0f;
                noSourceLast = 0f;
                noSourceStatus = "";
                return;
            }
            float now = Time.unscaledTime;
            if (noSourceSince <= 0f || now - noSourceLast > 6f) noSourceSince = now;
            noSourceLast = now;
            noSourceStatus = status;
        }

        /// <summary>
        /// Seconds of continuous absence after which ReadRoleOutcome reports NothingFound.
        /// </summary>
        internal const float NoSourceSeconds = 15f;
        internal const float NoSourceFreshSeconds = 3f;

        private float noSourceSince;
        private float noSourceLast;
        private string noSourceStatus = "";

        private void ResetRoleOutcome()
        {
            noSourceSince = 0f;
            noSourceLast = 0f;
            noSourceStatus = "";
        }

        /// <summary>
        /// The role's own terminal verdict for the current forage task, or Running: a latched terminal stop
        /// is Refused, a long fresh absence of sources is NothingFound.
        /// </summary>
        internal MissionOutcome ReadRoleOutcome(out string detail)
        {
            detail = "";
            if (body == null || view == null || !view.IsValid() || !view.IsOwner() || body.Mode != CompanionMode.Forage) return MissionOutcome.Running;
            if (terminalLatched)
            {
                detail = lastTerminal;
                return MissionOutcome.Refused;
            }
            float now = Time.unscaledTime;
            if (noSourceSince > 0f && now - noSourceLast <= 3f && now - noSourceSince >= NoSourceSeconds)
            {
                detail = noSourceStatus;
                return MissionOutcome.NothingFound;
            }
            return MissionOutcome.Running;
        }

        /// <summary>
        /// Lets other components ask whether a key is blocked right now.
        /// </summary>
        internal bool IsSourceBlocked(HarvestSourceKey key)
        {
            return blocks.IsBlocked(key, Time.unscaledTime);
        }

        private long yieldTask;
        private int yieldSeen = -1;

        /// <summary>Reports each rise of the collected count within the same task.</summary>
        private void NoteSourceYield(long taskKey, int collected)
        {
            if (yieldTask != taskKey)
            {
                yieldTask = taskKey;
                yieldSeen = collected;
                return;
            }
            if (collected > yieldSeen) SourceMemoryHooks.HarvestYield(this);
            yieldSeen = collected;
        }

        private Vector3 workSite;
        private float workSiteAt = -1000f;

        /// <summary>Where the current harvest task is working; stale after 45 seconds without a live target.</summary>
        internal bool TryGetWorkSite(out Vector3 site)
        {
            if (target != null && target.Source != null) { workSite = target.Source.transform.position; workSiteAt = Time.unscaledTime; }
            site = workSite;
            return Time.unscaledTime - workSiteAt <= 45f;
        }

        #endregion

        #region swimming

        /// <summary>
        /// swimSkips maps a source key to the end of its swim skip; swimPoints maps it to the
        /// cached swim point and the source position it was computed from.
        /// </summary>
        private readonly Dictionary<HarvestSourceKey, float> swimSkips = new Dictionary<HarvestSourceKey, float>();
        private readonly Dictionary<HarvestSourceKey, KeyValuePair<Vector3, Vector3>> swimPoints = new Dictionary<HarvestSourceKey, KeyValuePair<Vector3, Vector3>>();
        private string swimRefusal = "";
        private float swimRefusalUntil;
        /// <summary>
        /// Weight of one unit of the plan's output, cached per prefab name; NaN until an item
        /// prefab is found.
        /// </summary>
        private string swimUnitPrefab = "";
        private float swimUnitWeight = float.NaN;
        /// <summary>
        /// Swim route cost that a dry alternative must stay within in SwimChoice.
        /// </summary>
        private float swimDryCost;
        private int swimRemaining;
        /// <summary>
        /// Budgets: four swim vetoes per scan, four dry path checks per SwimChoice, and six swim
        /// stand checks per frame shared by SwimStand and SwimPoint.
        /// </summary>
        private int swimVetoBudget;
        private int swimDryBudget;
        private int swimStandBudget;
        private int swimStandFrame = -1;

        /// <summary>
        /// The unit weight cache is kept.
        /// </summary>
        private void ResetSwimReach()
        {
            swimSkips.Clear();
            swimPoints.Clear();
            swimRefusal = "";
            swimRefusalUntil = 0f;
        }

        /// <summary>
        /// Expired skips are removed when read.
        /// </summary>
        private bool SwimSkipped(HarvestSourceKey key, float now)
        {
            float until;
            if (!swimSkips.TryGetValue(key, out until)) return false;
            if (now < until) return true;
            swimSkips.Remove(key);
            return false;
        }

        /// <summary>The cargo still to carry back: remaining units and the weight of one.</summary>
        private void SwimCargo(ForageHarvestPlan plan, int collected)
        {
            swimRemaining = Math.Max(0, plan.Limit - collected);
            swimVetoBudget = 4;
            if (swimUnitPrefab == plan.Prefab && !float.IsNaN(swimUnitWeight)) return;
            swimUnitWeight = float.NaN;
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(plan.Prefab) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData?.m_shared != null)
            {
                swimUnitWeight = drop.m_itemData.m_shared.m_weight;
                swimUnitPrefab = plan.Prefab;
            }
        }

        /// <summary>A point one metre outside the source's strike point, cached while the source stays put.</summary>
        private Vector3 SwimPointOf(NativeHarvestTarget candidate)
        {
            HarvestSourceKey key = NativeHarvestAlternativeSources.KeyOf(candidate);
            Vector3 site = SwimSiteOf(candidate);
            KeyValuePair<Vector3, Vector3> cached;
            if (swimPoints.TryGetValue(key, out cached) && Vector3.Distance(cached.Value, site) <= 2f) return cached.Key;
            Vector3 outward = candidate.HitPoint - site;
            outward.y = 0f;
            Vector3 point = outward.sqrMagnitude > 0.0001f ? candidate.HitPoint + outward.normalized : candidate.HitPoint;
            float solid;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(point, out solid, 1000)) point.y = solid;
            // The cache is dropped whole at 32 entries.
            if (swimPoints.Count >= 32) swimPoints.Clear();
            swimPoints[key] = new KeyValuePair<Vector3, Vector3>(point, site);
            return point;
        }

        /// <summary>
        /// Without a live source the strike point stands in for its position.
        /// </summary>
        private static Vector3 SwimSiteOf(NativeHarvestTarget candidate)
        {
            if (!candidate.Source) return candidate.HitPoint;
            return candidate.Source.transform.position;
        }

        /// <summary>
        /// Without the AI component the default reach is returned.
        /// </summary>
        private SwimReach ReachOf(NativeHarvestTarget candidate)
        {
            var home = GetComponent<CompanionAI>();
            if (home != null && candidate != null)
                return home.SwimReachTo(SwimPointOf(candidate), SwimSiteOf(candidate), swimUnitWeight, swimRemaining);
            return default(SwimReach);
        }

        /// <summary>A stand in swimming depth moves to the opposite side of the source when that side is dry.</summary>
        private Vector3 SwimSideStand(Vector3 stand, Vector3 point, Vector3 flat, float standOff)
        {
            if (target == null || flat.sqrMagnitude < 0.0001f) return stand;
            var home = GetComponent<CompanionAI>();
            if (home == null || !home.InSwimDepth(stand, true) || ReachOf(target).Kind != SwimReachKind.Swim) return stand;
            Vector3 other = point - flat.normalized * standOff;
            other.y = body.transform.position.y;
            if (!home.InSwimDepth(other, true)) return other;
            return stand;
        }

        /// <summary>
        /// Empty for every reach kind except Refused.
        /// </summary>
        private static string DescribeSwimReach(in SwimReach r)
        {
            if (r.Kind != SwimReachKind.Refused) return "";
            switch (r.Refusal)
            {
                case SwimReachRefusal.SiteInWater:
                    return PluginText.T("harvest.swim_site_in_water");
                case SwimReachRefusal.ReturnLoaded:
                    return PluginText.T("harvest.swim_return_loaded");
                default:
                    if (r.There == SwimVerdict.TooFar) return PluginText.T("harvest.swim_too_far");
                    if (r.There == SwimVerdict.DeepSea) return PluginText.T("harvest.swim_deep_sea");
                    if (r.There == SwimVerdict.Serpent) return PluginText.T("harvest.swim_serpent");
                    if (r.There == SwimVerdict.Danger) return PluginText.T("harvest.swim_danger");
                    if (r.There == SwimVerdict.CannotSwim) return PluginText.T("harvest.swim_cannot");
                    return PluginText.T("harvest.swim_not_allowed");
            }
        }

        /// <summary>
        /// A refused swim skips the source for 30 s and keeps its reason on show for as long; the
        /// table is cleared at 32 entries.
        /// </summary>
        private void SkipSwim(NativeHarvestTarget candidate, in SwimReach reach)
        {
            float now = Time.unscaledTime;
            if (swimSkips.Count >= 32) swimSkips.Clear();
            swimSkips[NativeHarvestAlternativeSources.KeyOf(candidate)] = now + 30f;
            swimRefusal = PluginText.F("harvest.source_is_across_water", candidate.NativeIdentity, DescribeSwimReach(in reach));
            swimRefusalUntil = now + 30f;
            CompanionDiagnostics.Record(body, "harvest-swim", "skip " + candidate.NativeIdentity + " for " + 30f.ToString("0", CultureInfo.InvariantCulture) + " s: " + reach.Refusal + " there=" + reach.There + " back=" + reach.Back);
        }

        /// <summary>
        /// A source across water is skipped when the swim is refused; when it needs swimming, a dry source
        /// within the same cost is preferred.
        /// </summary>
        private bool SwimChoice(ForageHarvestPlan plan, Vector3 anchor, ref NativeHarvestTarget found)
        {
            SwimReach reach = ReachOf(found);
            if (reach.Kind == SwimReachKind.Refused)
            {
                SkipSwim(found, in reach);
                return false;
            }
            if (reach.Kind != SwimReachKind.Swim || reach.SwimMeters <= 0f) return true;
            float now = Time.unscaledTime;
            HarvestSourceKey swimKey = NativeHarvestAlternativeSources.KeyOf(found);
            swimDryCost = reach.Cost;
            swimDryBudget = 4;
            NativeHarvestTarget dry;
            int vetoed;
            string dryStatus;
            if (NativeHarvestAlternativeSources.TryFind(body, plan.Prefab, anchor, plan.Radius, key => key.Equals(swimKey) || Blocked(key, now), out dry, out vetoed, out dryStatus,
                (candidate, distanceSqr) => TreeRankKey(candidate, distanceSqr, plan.Prefab),
                candidate => PackVetoes(candidate) || TreeVeto(candidate) || !DryWithinSwimCost(candidate)) && dry != null)
            {
                CompanionDiagnostics.Record(body, "harvest-swim", "dry " + dry.NativeIdentity + " preferred over " + found.NativeIdentity + " across " + reach.SwimMeters.ToString("0.0", CultureInfo.InvariantCulture) + " m of water (swim cost " + reach.Cost.ToString("0.0", CultureInfo.InvariantCulture) + ")");
                found = dry;
                return true;
            }
            CompanionDiagnostics.Record(body, "harvest-swim", "chose " + found.NativeIdentity + " across " + reach.SwimMeters.ToString("0.0", CultureInfo.InvariantCulture) + " m of water; cost " + reach.Cost.ToString("0.0", CultureInfo.InvariantCulture) + (reach.WaitsOnBank ? "; waits on the bank for the stamina first" : ""));
            return true;
        }

        /// <summary>
        /// PreferDry compares the straight distance with the swim cost first; only then does a path
        /// check spend the budget, so at most four path checks run per SwimChoice.
        /// </summary>
        private bool DryWithinSwimCost(NativeHarvestTarget candidate)
        {
            if (Pathfinding.instance == null) return false;
            Vector3 from = body.transform.position;
            Vector3 to = SwimPointOf(candidate);
            if (!SwimReachRules.PreferDry(Vector3.Distance(from, to), swimDryCost) || swimDryBudget-- <= 0) return false;
            return Pathfinding.instance.HavePath(from, to, Pathfinding.AgentType.HumanoidNoSwim);
        }

        /// <summary>
        /// Only the first four candidates per scan that reach this veto are swim-checked; later
        /// ones pass.
        /// </summary>
        private bool SwimVeto(NativeHarvestTarget candidate)
        {
            if (swimVetoBudget <= 0) return false;
            swimVetoBudget--;
            SwimReach reach = ReachOf(candidate);
            if (reach.Kind != SwimReachKind.Refused) return false;
            SkipSwim(candidate, in reach);
            return true;
        }

        /// <summary>A stand reachable only by swimming, checked within a small per-frame budget.</summary>
        private bool SwimStand(Vector3 stand)
        {
            if (target == null) return false;
            if (swimStandFrame != Time.frameCount)
            {
                swimStandFrame = Time.frameCount;
                swimStandBudget = 6;
            }
            if (swimStandBudget <= 0) return false;
            var home = GetComponent<CompanionAI>();
            if (home == null || ReachOf(target).Kind != SwimReachKind.Swim) return false;
            swimStandBudget--;
            return home.SwimStandOk(stand);
        }

        /// <summary>
        /// Like SwimStand, but judges the swim to the point itself and needs no target.
        /// </summary>
        private bool SwimPoint(Vector3 point)
        {
            if (swimStandFrame != Time.frameCount)
            {
                swimStandFrame = Time.frameCount;
                swimStandBudget = 6;
            }
            if (swimStandBudget <= 0) return false;
            var home = GetComponent<CompanionAI>();
            if (home == null) return false;
            swimStandBudget--;
            return home.SwimReachTo(point, point, swimUnitWeight, swimRemaining).Kind == SwimReachKind.Swim && home.SwimStandOk(point);
        }

        /// <summary>
        /// True while the AI holds the task for a swim; approach stalls are then not counted.
        /// </summary>
        private bool SwimHoldsApproach()
        {
            return GetComponent<CompanionAI>()?.TaskSwimHolds ?? false;
        }

        /// <summary>
        /// Prefixes the swim refusal to an all-suitable status while that refusal is under 30 s
        /// old.
        /// </summary>
        private string SwimStatus(string status)
        {
            if (swimRefusalUntil <= Time.unscaledTime || swimRefusal.Length <= 0 || !status.StartsWith(PluginText.T("harvest.all_suitable"), StringComparison.Ordinal)) return status;
            return swimRefusal + ". " + status;
        }

        #endregion

        #region swing choice and trial

        /// <summary>
        /// Trial state for trialKey: trials used, whether any or the last trial lowered health,
        /// whether one awaits its result, and whether the spent note was written.
        /// </summary>
        private int trialsUsed;
        private bool trialLoss, trialLastLoss, trialPending, trialSpentNoted;
        private HarvestSourceKey trialKey;

        internal int TrialSwings => trialsUsed;
        internal bool TrialLoss => trialLoss;
        internal bool TrialLastLoss => trialLastLoss;
        /// <summary>
        /// True when the current target is in the secondary-attack memory.
        /// </summary>
        internal bool SecondaryRemembered => target != null && secondaryMemory.Contains(IdOf(targetKey));

        /// <summary>
        /// Source ids for which the secondary attack was chosen or found needed;
        /// HarvestSwingChoiceRules.Remember adds to it.
        /// </summary>
        private readonly List<long> secondaryMemory = new List<long>();
        /// <summary>
        /// Health read right before a trial strike; NaN when none was read.
        /// </summary>
        private float trialHealth = float.NaN;

        /// <summary>
        /// Folds the key's user and id into one long, used by secondaryMemory and the prediction
        /// cache.
        /// </summary>
        private static long IdOf(HarvestSourceKey key)
        {
            return (key.User << 17) ^ key.Id;
        }

        private void ResetSwingChoice()
        {
            secondaryMemory.Clear();
            trialsUsed = 0;
            trialLoss = trialLastLoss = trialPending = trialSpentNoted = false;
            trialHealth = float.NaN;
            trialKey = default(HarvestSourceKey);
        }

        /// <summary>
        /// Logs and tree destructibles count as lying sources.
        /// </summary>
        private bool LyingTarget()
        {
            return target != null
                && (target.SourceKind == NativeHarvestSourceKind.Log || target.SourceKind == NativeHarvestSourceKind.TreeDestructible);
        }

        /// <summary>
        /// Whether the secondary attack should be used on a lying source, from whether each fan touches it.
        /// </summary>
        private bool PreferSecondary(ItemDrop.ItemData tool)
        {
            if (!TreeSafetySettings.SwingFallbacks || target == null || tool?.m_shared?.m_secondaryAttack == null || !tool.HaveSecondaryAttack() || !LyingTarget()) return false;
            long id = IdOf(targetKey);
            var fan1 = CompanionHumanoid.FanOf(tool.m_shared.m_attack);
            var fan2 = CompanionHumanoid.FanOf(tool.m_shared.m_secondaryAttack);
            bool touchesPrimary = true, touchesSecondary = true;
            Collider col = target.HitCollider;
            if (col)
            {
                Bounds b = col.bounds;
                Vector3 flat = target.HitPoint - body.transform.position;
                flat.y = 0f;
                float dist = flat.magnitude;
                float attackY = body.transform.position.y + tool.m_shared.m_attack.m_attackHeight;
                float elev = Mathf.Atan2(target.HitPoint.y - attackY, Mathf.Max(0.05f, dist)) * Mathf.Rad2Deg;
                touchesPrimary = HarvestSwingChoiceRules.FanTouches(in fan1, elev, dist, attackY, b.min.y, b.max.y);
                float secY = body.transform.position.y + tool.m_shared.m_secondaryAttack.m_attackHeight;
                float secElev = Mathf.Atan2(target.HitPoint.y - secY, Mathf.Max(0.05f, dist)) * Mathf.Rad2Deg;
                touchesSecondary = HarvestSwingChoiceRules.FanTouches(in fan2, secElev, dist, secY, b.min.y, b.max.y);
            }
            HarvestSwingWhy why;
            HarvestSwingKind kind = HarvestSwingChoiceRules.Choose(true, true, touchesPrimary, touchesSecondary, effect.Run, secondaryMemory.Contains(id), out why);
            if (kind == HarvestSwingKind.Secondary) HarvestSwingChoiceRules.Remember(secondaryMemory, id);
            return kind == HarvestSwingKind.Secondary;
        }

        /// <summary>
        /// Judges a pending trial strike by the source's health, and remembers the secondary fan for a lying
        /// source after a run of ineffective primary strikes.
        /// </summary>
        private void NoteLandedSwing()
        {
            // A trial is judged at the next landed swing on the same source; a loss needs health
            // below the pre-trial reading by more than 0.0001.
            if (target == null) return;
            if (trialPending && trialKey.Equals(targetKey))
            {
                trialPending = false;
                float hp;
                trialLastLoss = NativeHarvestAlternativeSources.TryHealth(target, out hp) && !float.IsNaN(trialHealth) && hp < trialHealth - 0.0001f;
                if (trialLastLoss) trialLoss = true;
                CompanionDiagnostics.Record(body, "harvest-trial", "swing=" + trialsUsed + " healthLoss=" + trialLastLoss + " anyLoss=" + trialLoss + " " + body.LastHarvestSwing);
            }
            // When effect's run reaches two on a lying source and the last landed swing was
            // primary, the secondary attack becomes the remembered choice.
            if (LyingTarget() && effect.Run >= 2 && body.LastHarvestSwingKind == HarvestSwingKind.Primary)
            {
                HarvestSwingChoiceRules.Remember(secondaryMemory, IdOf(targetKey));
            }
        }

        /// <summary>
        /// When the stock check refuses the swing for an explainable reason, a few trial strikes show whether the
        /// source actually loses health.
        /// </summary>
        private bool TrySwingTrial(ForageHarvestPlan plan, Vector3 anchor, ItemDrop.ItemData tool, ref string status)
        {
            if (!TreeSafetySettings.SwingFallbacks || target == null || !target.HitCollider || body.HarvestSwingBlockedByCharacter) return false;
            if (tool.m_shared.m_attack.m_pickaxeSpecial || target.RequiredSkill != Skills.SkillType.Axes) return false;
            if (!trialKey.Equals(targetKey))
            {
                trialKey = targetKey;
                trialsUsed = 0;
                trialLoss = trialLastLoss = false;
                trialPending = false;
                trialSpentNoted = false;
                trialHealth = float.NaN;
            }
            string obstacle = body.HarvestSwingObstacle;
            bool explained = obstacle == CompanionHumanoid.TerrainObstacle || obstacle == CompanionHumanoid.OutOfReachObstacle || body.HarvestSwingObstacleHarmless;
            Vector3 origin = body.transform.position + Vector3.up * Mathf.Max(0.5f, tool.m_shared.m_attack.m_attackHeight);
            float distance = Vector3.Distance(origin, NativeHarvestTargets.SurfacePoint(target.HitCollider, origin, true));
            // trialLastLoss counts only once its trial is no longer pending.
            var verdict = HarvestSwingTrialRules.Decide(true, explained, distance, tool.m_shared.m_attack.m_attackRange, trialsUsed, trialLastLoss && !trialPending);
            if (verdict == HarvestTrialVerdict.BudgetSpent)
            {
                // The spent note is written once, when the budget is reported spent at three
                // trials.
                if (trialsUsed == 3 && !trialSpentNoted)
                {
                    trialSpentNoted = true;
                    CompanionDiagnostics.Record(body, "harvest-trial", "spent " + trialsUsed + " trials without health loss; the stand ladder continues");
                }
                return false;
            }
            if (verdict != HarvestTrialVerdict.Allowed) return false;

            // Health before the strike, compared in NoteLandedSwing.
            NativeHarvestAlternativeSources.TryHealth(target, out trialHealth);
            string message;
            // The trial flag is set on this attack; a refused attack spends no trial.
            if (!body.TryHarvestAttack(target, plan, anchor, out message, PreferSecondary(tool), true, false)) return false;
            trialsUsed++;
            trialPending = true;
            trialLastLoss = false;
            attackAfter = Time.unscaledTime + 0.8f;
            watch.ObserveSwingStarted();
            status = PluginText.F("harvest.trial_strike_the_stock_check_found_no_clear_path", trialsUsed, 3);
            CompanionDiagnostics.Record(body, "harvest-trial", "start " + trialsUsed + " obstacle=" + obstacle + " dist=" + distance.ToString("0.00", CultureInfo.InvariantCulture) + " " + body.LastHarvestSwing);
            return true;
        }

        #endregion

        #region tree safety

        /// <summary>The axe is waiting for a felled tree to land.</summary>
        internal bool TreeSettling { get { return settleActive; } }
        /// <summary>
        /// Settle state for the last felled tree: start time, calm seconds, next scan time, whether
        /// logs still move, an optional retreat point, and copies of the stump, fall direction,
        /// length, downhill direction, slope and ground taken at the fall.
        /// </summary>
        private bool settleActive;
        private float settleStart, settleCalm, settleScanAt;
        private bool settleMoving, settleHasRetreat;
        private Vector3 settleStump, settleRetreat;
        private float settleDirX, settleDirZ;
        private float settleLength, settleDownX, settleDownZ, settleSlope, settleGround;
        private string settleStatus = "";

        /// <summary>
        /// treeFacts for the standing tree and logFacts for the lying log being worked, each tied
        /// to a source key.
        /// </summary>
        private TreeFacts treeFacts;
        private TreeFacts logFacts;
        private float nextSelectionJournal;
        /// <summary>
        /// treeCharWait counts seconds people block the current tree or log; treeAltAt throttles
        /// the search for another side to once a second.
        /// </summary>
        private float treeCharWait, treeAltAt;
        /// <summary>
        /// charWaitKey ties treeCharWait to a source; blowHeldKey names the source whose blow was
        /// last held at the trigger.
        /// </summary>
        private HarvestSourceKey charWaitKey, blowHeldKey;
        private float treeRefusalUntil;
        /// <summary>
        /// Stump and time of the last fall; TreeRankKey flags logs near it as fallBack for 120 s.
        /// </summary>
        private Vector3 lastFelledStump;
        private float lastFelledAt = -999f;
        /// <summary>
        /// Reused list of stands with a blocked prediction but a clear strike line, tried after the
        /// others in FirstReachable.
        /// </summary>
        private readonly List<int> fallbacks = new List<int>();

        /// <summary>
        /// TreeSettleCount and the last-fall record are not reset here.
        /// </summary>
        private void ResetTreeSafety()
        {
            treeFacts = null;
            logFacts = null;
            treeCharWait = treeAltAt = 0f;
            treeSkips.Clear();
            TreeRefusalCount = 0;
            nextSelectionJournal = 0f;
            treeRefusal = treeWalkNote = "";
            treeRefusalUntil = 0f;
            settleActive = false;
            settleHasRetreat = false;
            settleStatus = "";
            charWaitKey = blowHeldKey = default(HarvestSourceKey);
            blowHeldAt = peopleNoteAt = -100f;
            PeopleBlowsHeld = 0;
        }

        /// <summary>
        /// A key is blocked by the block list or skipped by the tree or swim tables.
        /// </summary>
        private bool Blocked(HarvestSourceKey key, float now)
        {
            return blocks.IsBlocked(key, now) || TreeSkipped(key, now) || SwimSkipped(key, now);
        }

        /// <summary>Candidates refused by the tree safety rules, with the instant each refusal ends.</summary>
        private readonly Dictionary<HarvestSourceKey, KeyValuePair<float, TreeRefusalKind>> treeSkips
            = new Dictionary<HarvestSourceKey, KeyValuePair<float, TreeRefusalKind>>();
        /// <summary>
        /// Counts entries, expired ones included until TreeSkipped removes them.
        /// </summary>
        internal int TreeSkipCount { get { return treeSkips.Count; } }
        internal int TreeRefusalCount { get; private set; }
        internal string TreeSafetyLastRefusal { get { return treeRefusal; } }
        internal int TreeSettleCount { get; private set; }
        /// <summary>Blows held for a person since the task began.</summary>
        internal int PeopleBlowsHeld { get; private set; }
        private float blowHeldAt = -100f;
        private float peopleNoteAt = -100f;
        private string treeRefusal = "";
        private string treeWalkNote = "";

        /// <summary>
        /// Expired skips are removed when read.
        /// </summary>
        private bool TreeSkipped(HarvestSourceKey key, float now)
        {
            KeyValuePair<float, TreeRefusalKind> entry;
            if (!treeSkips.TryGetValue(key, out entry)) return false;
            if (now < entry.Key) return true;
            treeSkips.Remove(key);
            return false;
        }

        /// <summary>Prefixes the last tree refusal to an "all suitable sources" status.</summary>
        private string TreeSafetyStatus(string status)
        {
            if (treeRefusalUntil <= Time.unscaledTime || treeRefusal.Length <= 0) return status;
            if (!status.StartsWith(PluginText.T("harvest.all_suitable"), StringComparison.Ordinal)) return status;
            return treeRefusal + ". " + status;
        }

        /// <summary>Measured attributes of the tree or log this task is cutting.</summary>
        private sealed class TreeFacts
        {
            internal HarvestSourceKey Key;
            internal Vector3 Stump;
            internal Vector3 LastNpc;
            internal float Ground;
            internal float Length;
            internal float DownX, DownZ;
            internal float Slope;
            internal float AxisX, AxisZ;
            internal bool NoStandNoted;
            internal float Radius;
            internal float WatchRadius;
            internal float SlopeZ;
            internal bool ZoneNoted;
            internal string Prefab = "";
            internal readonly List<float> PieceX = new List<float>();
            internal readonly List<float> PieceZ = new List<float>();
            internal readonly List<float> PieceR = new List<float>();
            internal readonly List<float> CharX = new List<float>();
            internal readonly List<float> CharZ = new List<float>();
            internal float CharsAt = -100f;
            internal float PiecesAt = -100f;
            internal float SlopeX = float.NaN;
        }

        /// <summary>
        /// The Unity truth test rules out a destroyed tree.
        /// </summary>
        private bool TreeApplies()
        {
            return target != null && target.SourceKind == NativeHarvestSourceKind.Tree
                && target.Source is TreeBase && target.Source;
        }

        /// <summary>
        /// Cached per target key; each call updates LastNpc, which later sets the predicted fall
        /// direction.
        /// </summary>
        private TreeFacts FactsOf()
        {
            TreeBase tree = TreeApplies() ? target.Source as TreeBase : null;
            if (tree == null) return null;
            if (treeFacts != null && treeFacts.Key.Equals(targetKey))
            {
                treeFacts.LastNpc = body.transform.position;
                return treeFacts;
            }
            var facts = new TreeFacts { Key = targetKey, Stump = tree.transform.position, Prefab = target.NativeIdentity, LastNpc = body.transform.position };
            // Fall length from the log prefab's measured length and the tree's vertical scale.
            facts.Length = TreeSafetyRules.FallLength(MeasuredTreeLength(tree), tree.transform.localScale.y);
            float ground;
            facts.Ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(facts.Stump, out ground) ? ground : facts.Stump.y;
            MeasureSlope(facts);
            treeFacts = facts;
            return facts;
        }

        /// <summary>
        /// Longest dimension over the log prefab's colliders in world scale: a capsule's height
        /// times its largest scale, a box or mesh's largest scaled side. Other collider kinds are
        /// ignored, and an exception gives 0.
        /// </summary>
        private float MeasuredTreeLength(TreeBase tree)
        {
            float length = 0f;
            try
            {
                GameObject log = tree.m_logPrefab;
                if (log)
                {
                    foreach (var collider in log.GetComponentsInChildren<Collider>(true))
                    {
                        Vector3 scale = collider.transform.lossyScale;
                        float factor = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                        float along;
                        if (collider is CapsuleCollider)
                        {
                            along = ((CapsuleCollider)collider).height * factor;
                        }
                        else if (collider is BoxCollider)
                        {
                            BoxCollider box = (BoxCollider)collider;
                            along = Mathf.Max(box.size.x * Mathf.Abs(scale.x), box.size.y * Mathf.Abs(scale.y), box.size.z * Mathf.Abs(scale.z));
                        }
                        else if (collider is MeshCollider && ((MeshCollider)collider).sharedMesh)
                        {
                            Vector3 size = ((MeshCollider)collider).sharedMesh.bounds.size;
                            along = Mathf.Max(size.x * Mathf.Abs(scale.x), size.y * Mathf.Abs(scale.y), size.z * Mathf.Abs(scale.z));
                        }
                        else continue;
                        length = Mathf.Max(length, along);
                    }
                }
            }
            catch (Exception) { length = 0f; }
            // without a usable log measure, the source's own collider height stands in
            if (length <= 0.5f && target != null && target.HitCollider) length = target.HitCollider.bounds.size.y;
            return length;
        }

        /// <summary>Terrain slope around the stump, and its downhill direction.</summary>
        private static void MeasureSlope(TreeFacts facts)
        {
            facts.Slope = 0f;
            facts.DownX = facts.DownZ = 0f;
            if (ZoneSystem.instance == null) return;
            Vector3 ground = facts.Stump;
            float east, west, north, south;
            if (!ZoneSystem.instance.GetGroundHeight(ground + Vector3.right * 1.5f, out east) || !ZoneSystem.instance.GetGroundHeight(ground - Vector3.right * 1.5f, out west)
                || !ZoneSystem.instance.GetGroundHeight(ground + Vector3.forward * 1.5f, out north) || !ZoneSystem.instance.GetGroundHeight(ground - Vector3.forward * 1.5f, out south)) return;
            float gradientX = (east - west) / 3f, gradientZ = (north - south) / 3f;
            float magnitude = Mathf.Sqrt(gradientX * gradientX + gradientZ * gradientZ);
            if (magnitude <= 0.0001f) return;
            facts.Slope = TreeSafetyRules.SlopeDegrees(magnitude, 1f);
            facts.DownX = -gradientX / magnitude;
            facts.DownZ = -gradientZ / magnitude;
        }

        /// <summary>
        /// Reloads at most every four seconds; the lists are emptied even when base protection is
        /// off.
        /// </summary>
        private void LoadPieces(TreeFacts facts, float protect)
        {
            if (Time.unscaledTime - facts.PiecesAt < 4f) return;
            facts.PiecesAt = Time.unscaledTime;
            facts.PieceX.Clear();
            facts.PieceZ.Clear();
            facts.PieceR.Clear();
            if (!TreeBaseProtectRules.Enabled(protect)) return;
            ReadPlayerPieces(facts.Stump, TreeBaseProtectRules.QueryRadius(protect, facts.Length), facts.PieceX, facts.PieceZ, facts.PieceR, null);
        }

        /// <summary>
        /// Only pieces with a creator count, at most 192 of them; each gets a radius from the
        /// horizontal extents of its enabled solid colliders, kept between 0.5 and 4 m. An
        /// exception from the piece query leaves the lists as they were.
        /// </summary>
        private static void ReadPlayerPieces(Vector3 center, float radius, List<float> xs, List<float> zs, List<float> radii, List<string> names)
        {
            var buffer = new List<Piece>(64);
            try
            {
                Piece.GetAllPiecesInRadius(center, radius, buffer);
            }
            catch (Exception) { return; }
            foreach (var piece in buffer)
            {
                if (!piece || piece.GetCreator() == 0L || xs.Count >= 192) continue;
                Vector3 p = piece.transform.position;
                float half = 0.5f;
                bool measured = false;
                Bounds bounds = default(Bounds);
                foreach (var collider in piece.GetComponentsInChildren<Collider>())
                {
                    if (!collider || collider.isTrigger || !collider.enabled) continue;
                    if (!measured) { bounds = collider.bounds; measured = true; }
                    else bounds.Encapsulate(collider.bounds);
                }
                if (measured) half = Mathf.Clamp(Mathf.Sqrt(bounds.extents.x * bounds.extents.x + bounds.extents.z * bounds.extents.z), 0.5f, 4f);
                xs.Add(p.x);
                zs.Add(p.z);
                radii.Add(half);
                names?.Add(Utils.GetPrefabName(piece.gameObject) + "@" + Mathf.Sqrt((p.x - center.x) * (p.x - center.x) + (p.z - center.z) * (p.z - center.z)).ToString("0.0", CultureInfo.InvariantCulture) + "m");
            }
        }

        /// <summary>
        /// Skips the key for the given seconds and shows the text for as long; the table is dropped
        /// whole at 32 entries.
        /// </summary>
        private void SkipTree(HarvestSourceKey key, float seconds, string text, TreeRefusalKind kind, string name = "", string detail = "")
        {
            if (treeSkips.Count >= 32) treeSkips.Clear();
            treeSkips[key] = new KeyValuePair<float, TreeRefusalKind>(Time.unscaledTime + seconds, kind);
            treeRefusal = text;
            treeRefusalUntil = Time.unscaledTime + seconds;
            TreeRefusalCount++;
            CompanionDiagnostics.Record(body, "tree-safety", "skip " + (name.Length > 0 ? name : target?.NativeIdentity) + " " + key + " (" + kind + ") for " + seconds.ToString("0", CultureInfo.InvariantCulture) + " s: " + text + (detail.Length > 0 ? " [" + detail + "]" : ""));
        }

        /// <summary>
        /// Refuses a standing tree of a denied species or one near a player's building, for a while.
        /// </summary>
        private bool TreeVeto(NativeHarvestTarget candidate)
        {
            TreeBase tree = candidate != null && candidate.SourceKind == NativeHarvestSourceKind.Tree
                ? candidate.Source as TreeBase : null;
            if (tree == null || !tree) return false;
            HarvestSourceKey key = NativeHarvestAlternativeSources.KeyOf(candidate);
            string prefab = candidate.NativeIdentity;
            if (TreeSpeciesRules.IsDenied(prefab, TreeSafetySettings.DeniedSpecies))
            {
                SkipTree(key, TreeSelectionRules.SkipSeconds(TreeRefusalKind.Species), TreeSafetyTranslationDefaults.Species(TreeSpeciesRules.Describe(prefab)), TreeRefusalKind.Species, prefab);
                return true;
            }
            float protect = TreeSafetySettings.BaseProtectRadius;
            if (!TreeBaseProtectRules.Enabled(protect)) return false;
            Vector3 c = tree.transform.position;
            var xs = new List<float>();
            var zs = new List<float>();
            var rs = new List<float>();
            var names = new List<string>();
            ReadPlayerPieces(c, protect + 5f, xs, zs, rs, names);
            int near = TreeBaseProtectRules.NearBase(c.x, c.z, protect, xs, zs, rs);
            if (near < 0) return false;
            SkipTree(key, TreeSelectionRules.SkipSeconds(TreeRefusalKind.NearBase), TreeSafetyTranslationDefaults.Text("tree.safety.base.near"), TreeRefusalKind.NearBase, prefab,
                "piece " + names[near] + " radius " + rs[near].ToString("0.0", CultureInfo.InvariantCulture) + " vs protect " + protect.ToString("0.#", CultureInfo.InvariantCulture) + " m; tree at (" + c.x.ToString("0.0", CultureInfo.InvariantCulture) + "," + c.z.ToString("0.0", CultureInfo.InvariantCulture) + ")");
            return true;
        }

        /// <summary>
        /// When every candidate is held by a tree refusal, reports why; a permanent outcome latches the task.
        /// </summary>
        private bool TreeNothingEligible(float now, int collected, ForageHarvestPlan plan, ref string status)
        {
            int vetoed = 0, skipped = 0, expiring = 0;
            foreach (var entry in treeSkips)
            {
                if (now >= entry.Value.Key) continue;
                if (entry.Value.Value == TreeRefusalKind.NearBase) vetoed++;
                else if (entry.Value.Value == TreeRefusalKind.Species) skipped++;
                else expiring++;
            }
            if (vetoed + skipped + expiring == 0) return false;
            // Finish judges from permanent and temporary refusals and the active blocks whether to
            // stop for good.
            var outcome = TreeSelectionRules.Finish(vetoed + skipped, expiring, blocks.ActiveCount(now));
            string gateCause = NativeHarvestAlternativeSources.LastRefusal;
            // With only temporary refusals the last refusal text is shown; otherwise the counts
            // are.
            string vetoNote = vetoed + skipped == 0 && treeRefusal.Length > 0 ? treeRefusal : TreeSafetyTranslationDefaults.NoneEligible(vetoed, skipped);
            string terminal = PluginText.F("harvest.picked_up", vetoNote, gateCause.Length > 0 ? "; " + TreeSafetyTranslationDefaults.NoneEligibleWhy(gateCause) : "", collected, plan.Limit);
            // The diagnostic is written at most once every ten seconds.
            if (now >= nextSelectionJournal)
            {
                nextSelectionJournal = now + 10f;
                CompanionDiagnostics.Record(body, "tree-safety", "no eligible tree: " + outcome + " near-building=" + vetoed + " species=" + skipped + " temporary=" + expiring + " blocks=" + blocks.ActiveCount(now) + " gateValidated=" + NativeHarvestAlternativeSources.LastValidated + " vetoed=" + NativeHarvestAlternativeSources.LastVetoed + " productionRefusal=[" + gateCause + "]");
            }
            status = terminal;
            lastRefusal = terminal;
            // A permanent outcome latches the task; anything else rescans in three seconds.
            if (outcome == TreeSelectionOutcome.StopPermanent)
            {
                terminalLatched = true;
                lastTerminal = PluginText.F("harvest.a_new_command_or_another_spot_will_bring_back", terminal);
                status = lastTerminal;
            }
            else scanAfter = now + 3f;
            return true;
        }

        /// <summary>Stops before any swing when this tree is refused.</summary>
        private bool TreeGate(out string status)
        {
            status = "";
            if (!TreeApplies()) return false;
            if (!TreeVeto(target)) return false;
            status = treeRefusal;
            AbandonTarget(0f);
            lastRefusal = status;
            return true;
        }

        /// <summary>
        /// Moves the companion to a safe stand before felling a tree, and waits, steps aside or gives up while
        /// a person stands in the fall zone. Returns true while the task must not proceed.
        /// </summary>
        private bool TreeStand(ref Vector3 stand, ItemDrop.ItemData tool, float dt, out string status)
        {
            status = "";
            treeWalkNote = "";
            // The wait restarts for each new source.
            if (!charWaitKey.Equals(targetKey)) { charWaitKey = targetKey; treeCharWait = 0f; }

            if (LogApplies()) return LogStand(ref stand, tool, dt, out status);
            bool fallSafety = TreeSafetySettings.FallSafety;
            bool protect = TreeSafetySettings.ProtectPeople;
            float baseRadius = TreeSafetySettings.BaseProtectRadius;
            bool baseProtect = TreeBaseProtectRules.Enabled(baseRadius);
            if (!fallSafety && !baseProtect && !protect) return false;
            TreeFacts facts = FactsOf();
            if (facts == null) return false;
            if (baseProtect) LoadPieces(facts, baseRadius);
            if (protect) LoadCharacters(facts);

            // People count only within 5 m of the stump, or while a blow was held at the trigger
            // in the last 1.5 s.
            bool people = protect && Vector3.Distance(body.transform.position, facts.Stump) <= 5f && (PeopleInZone(facts, stand) || BlowHeldNow());
            treeCharWait = TreeCharacterRules.Waited(treeCharWait, people, dt);

            // An active sidestep to a safe stand is accepted as it is.
            if (!StandIsSafe(facts, stand, baseProtect) && !(SidestepActive && StandIsSafe(facts, sidestepStand, baseProtect)))
            {
                Vector3 safe;
                TreeStandRefusal refusal;
                bool uphill;
                if (PickTreeStand(facts, tool, baseProtect, protect, out safe, out refusal, out uphill))
                {
                    // The uphill text is used for an uphill stand on a slope of 6 degrees or more;
                    // otherwise the step-aside text.
                    TakeTreeStand(facts, safe, uphill ? facts.Slope >= 6f ? "tree.safety.uphill" : "tree.safety.step_aside" : "tree.safety.step_aside", ref stand);
                    return false;
                }
                // no safe stand: a building in the fall gives the tree up, anything else works from the default stand
                float radX, radZ;
                // Without a safe stand, a building in every cone, or in the cone or roll path seen
                // from the current stand, gives the tree up.
                if (baseProtect && (refusal == TreeStandRefusal.BaseInEveryCone
                    || TreeSafetyRules.FallDirection(stand.x, stand.z, facts.Stump.x, facts.Stump.z, out radX, out radZ)
                       && (TreeSafetyRules.BaseInCone(facts.Stump.x, facts.Stump.z, radX, radZ, facts.Length, facts.PieceX, facts.PieceZ, facts.PieceR)
                           || TreeSafetyRules.BaseInRoll(facts.Stump.x, facts.Stump.z, radX, radZ, facts.Length, facts.DownX, facts.DownZ, facts.Slope, facts.PieceX, facts.PieceZ, facts.PieceR))))
                {
                    status = TreeSafetyTranslationDefaults.Text(TreeSafetyTexts.KeyOf(TreeStandRefusal.BaseInEveryCone));
                    SkipTree(targetKey, TreeSelectionRules.SkipSeconds(TreeRefusalKind.NoStand), status, TreeRefusalKind.NoStand);
                    AbandonTarget(0f);
                    lastRefusal = status;
                    return true;
                }
                if (!facts.NoStandNoted)
                {
                    facts.NoStandNoted = true;
                    CompanionDiagnostics.Record(body, "tree-safety", "no safer stand for " + facts.Prefab + " slope=" + facts.Slope.ToString("0", CultureInfo.InvariantCulture) + ": working from the default one");
                }
            }

            if (!people) return false;
            // someone blocks the swing: after a while try the other side, then give up with a clear status
            bool found = false;
            Vector3 candidate = default(Vector3);
            bool candidateUphill = false;
            // After four seconds of waiting, another side is searched at most once a second.
            if (treeCharWait >= 4f && Time.unscaledTime >= treeAltAt)
            {
                treeAltAt = Time.unscaledTime + 1f;
                TreeStandRefusal skipped;
                found = PickTreeStand(facts, tool, baseProtect, true, out candidate, out skipped, out candidateUphill);
            }
            // From the wait time and whether another side was found, the rules either move the
            // stand, give the tree up for 30 s, or hold the strike and tell the commander.
            switch (TreeCharacterRules.Decide(true, treeCharWait, found))
            {
                case TreeCharacterDecision.Reposition:
                    TakeTreeStand(facts, candidate, "tree.safety.step_aside", ref stand);
                    treeCharWait = 0f;
                    return false;
                case TreeCharacterDecision.GiveUp:
                    status = TreeSafetyTranslationDefaults.Text("tree.safety.character_skip");
                    SkipTree(targetKey, 30f, status, TreeRefusalKind.Person);
                    AbandonTarget(0f);
                    lastRefusal = status;
                    treeCharWait = 0f;
                    return true;
                default:
                    body.ClearHarvestAttack();
                    status = TreeSafetyTranslationDefaults.Text("tree.safety.character");
                    TellPeople(status, treeCharWait);
                    return true;
            }
        }

        /// <summary>
        /// A blow held at the trigger for this source in the last 1.5 s counts as people in the
        /// zone.
        /// </summary>
        private bool BlowHeldNow() { return blowHeldKey.Equals(targetKey) && Time.unscaledTime - blowHeldAt < 1.5f; }

        /// <summary>Tells the commander about waiting for people, at most every 12 seconds.</summary>
        private void TellPeople(string text, float waited)
        {
            if (waited < 1f || Time.unscaledTime - peopleNoteAt < 12f || text.Length == 0) return;
            peopleNoteAt = Time.unscaledTime;
            try { body.TellCommander(text); }
            catch (Exception) { }
        }

        /// <summary>
        /// The safe stand becomes a seven-second sidestep; the queued attack is cleared and the
        /// approach watch restarts.
        /// </summary>
        private void TakeTreeStand(TreeFacts facts, Vector3 safe, string noteKey, ref Vector3 stand)
        {
            sidestepStand = safe;
            sidestepKey = targetKey;
            sidestepUntil = Time.unscaledTime + 7f;
            body.ClearHarvestAttack();
            hasLastPosition = false;
            watch.Reset();
            stand = safe;
            treeWalkNote = TreeSafetyTranslationDefaults.Text(noteKey);
        }

        /// <summary>
        /// A stand on the stump has no fall direction and counts as safe; otherwise it fails on an
        /// unsafe fall verdict or, with base protection, a building in the cone or roll path.
        /// </summary>
        private bool StandIsSafe(TreeFacts facts, Vector3 stand, bool baseProtect)
        {
            float radX, radZ;
            if (!TreeSafetyRules.FallDirection(stand.x, stand.z, facts.Stump.x, facts.Stump.z, out radX, out radZ)) return true;
            if (TreeSafetySettings.FallSafety && TreeSafetyRules.AssessPoint(facts.Stump.x, facts.Stump.z, radX, radZ, facts.Length, facts.DownX, facts.DownZ, facts.Slope, stand.x, stand.z) != TreeStandVerdict.Safe) return false;
            return !baseProtect
                || !TreeSafetyRules.BaseInCone(facts.Stump.x, facts.Stump.z, radX, radZ, facts.Length, facts.PieceX, facts.PieceZ, facts.PieceR)
                && !TreeSafetyRules.BaseInRoll(facts.Stump.x, facts.Stump.z, radX, radZ, facts.Length, facts.DownX, facts.DownZ, facts.Slope, facts.PieceX, facts.PieceZ, facts.PieceR);
        }

        private static bool PeopleInZone(TreeFacts facts, Vector3 stand)
        {
            float radX, radZ;
            return TreeSafetyRules.FallDirection(stand.x, stand.z, facts.Stump.x, facts.Stump.z, out radX, out radZ)
                && TreeCharacterRules.FirstInZone(facts.Stump.x, facts.Stump.z, radX, radZ, facts.Length, facts.CharX, facts.CharZ) >= 0;
        }

        /// <summary>
        /// Reloads at most every 0.4 s. Only players, companions and tamed creatures count, at most
        /// 32, within the watch radius or, for a tree, the fall length plus 5.5 m; an exception
        /// leaves the lists empty.
        /// </summary>
        private void LoadCharacters(TreeFacts facts)
        {
            if (Time.unscaledTime - facts.CharsAt < 0.4f) return;
            facts.CharsAt = Time.unscaledTime;
            facts.CharX.Clear();
            facts.CharZ.Clear();
            float reach = facts.WatchRadius > 0f ? facts.WatchRadius : facts.Length + 2.5f + 3f;
            try
            {
                foreach (var character in Character.GetAllCharacters())
                {
                    if (!character || character == body || character.IsDead() || facts.CharX.Count >= 32) continue;
                    if (!(character is Player) && !(character is CompanionHumanoid) && !character.IsTamed()) continue;
                    Vector3 at = character.transform.position;
                    float dx = at.x - facts.Stump.x, dz = at.z - facts.Stump.z;
                    if (dx * dx + dz * dz > reach * reach) continue;
                    facts.CharX.Add(at.x);
                    facts.CharZ.Add(at.z);
                }
            }
            catch (Exception) { facts.CharX.Clear(); facts.CharZ.Clear(); }
        }

        /// <summary>
        /// Candidate stands on a ring around the source at two backoff distances, with their ground height and
        /// whether they are usable.
        /// </summary>
        private bool RingStands(Attack attack, out float[] sx, out float[] sz, out float[] gr, out bool[] usable, out Vector3[] points)
        {
            sx = sz = gr = new float[0];
            usable = new bool[0];
            points = new Vector3[0];
            var collider = target != null ? target.HitCollider : null;
            if (target == null || !collider || ZoneSystem.instance == null) return false;
            var memory = MemoryOf(targetKey);
            Bounds bounds = collider.bounds;
            Vector3 hit = bounds.center;
            float extent = Mathf.Min(bounds.extents.magnitude, 12f);
            float dryDistance = Mathf.Clamp(attack.m_attackRange * 0.55f, 0.7f, 1.25f);
            float wetDistance = Mathf.Clamp(attack.m_attackRange * 0.9f, dryDistance + 0.35f, 2.2f);
            float[] backoff = { dryDistance, wetDistance };
            int bearings = 12;
            int total = bearings * backoff.Length;
            sx = new float[total]; sz = new float[total]; gr = new float[total]; usable = new bool[total]; points = new Vector3[total];
            float heightFrom = Mathf.Clamp(hit.y, bounds.min.y + 0.4f, bounds.min.y + 2f);
            for (int i = 0; i < bearings; i++)
            {
                float bearing = i * 30f * Mathf.Deg2Rad;
                Vector3 away = new Vector3(Mathf.Sin(bearing), 0f, Mathf.Cos(bearing));
                Vector3 towardStump = hit + away * (extent + 2f);
                towardStump.y = heightFrom;
                RaycastHit surface;
                if (!collider.Raycast(new Ray(towardStump, -away), out surface, extent * 2f + 4f)) continue;
                if (!SurvivalRules.Finite(surface.point.x) || !SurvivalRules.Finite(surface.point.z))
                {
                    continue;
                }
                for (int b = 0; b < backoff.Length; b++)
                {
                    int index = b * bearings + i;
                    Vector3 candidate = surface.point + away * backoff[b];
                    float groundY;
                    if (!ZoneSystem.instance.GetSolidHeight(candidate, out groundY, 1000) && !ZoneSystem.instance.GetGroundHeight(candidate, out groundY)) continue;
                    sx[index] = candidate.x; sz[index] = candidate.z;
                    gr[index] = groundY;
                    points[index] = new Vector3(candidate.x, groundY, candidate.z);
                    usable[index] = HarvestStandRules.StandHeightOk(groundY, surface.point.y)
                        && !HarvestStandRules.NearRefusedStand(candidate.x, candidate.z, memory.RefusedX, memory.RefusedZ);
                }
            }
            return true;
        }

        /// <summary>
        /// The first stand in the given order whose body fits, whose swing is predicted clear or whose strike
        /// line is clear, and which has a dry path. Stands with a blocked prediction but a clear strike line are
        /// tried next, and a stand reachable by swimming last.
        /// </summary>
        private bool FirstReachable(IEnumerable<int> order, Vector3[] points, ItemDrop.ItemData tool,
            out Vector3 stand, out int index)
        {
            stand = default(Vector3);
            index = -1;
            Attack attack = tool.m_shared.m_attack;
            int budget = PredictBudgetTick;
            fallbacks.Clear();
            int water = -1;
            foreach (int i in order)
            {
                Vector3 candidate = points[i];
                if (Physics.CheckCapsule(candidate + Vector3.up * 0.45f, candidate + Vector3.up * 1.4f, 0.35f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid"), QueryTriggerInteraction.Ignore)) continue;
                var verdict = PredictedSwing(candidate, tool, ref budget);
                if (verdict != CompanionHumanoid.SwingPrediction.Clear && !StrikeLineClear(candidate, attack)) continue;
                if (verdict == CompanionHumanoid.SwingPrediction.Blocked)
                {
                    fallbacks.Add(i);
                    continue;
                }
                if (!Pathfinding.instance.HavePath(body.transform.position, candidate, Pathfinding.AgentType.HumanoidNoSwim))
                {
                    if (water < 0 && SwimStand(candidate)) water = i;
                    continue;
                }
                stand = candidate;
                index = i;
                return true;
            }
            foreach (int i in fallbacks)
            {
                if (!Pathfinding.instance.HavePath(body.transform.position, points[i], Pathfinding.AgentType.HumanoidNoSwim)) continue;
                stand = points[i];
                index = i;
                return true;
            }
            if (water >= 0)
            {
                stand = points[water];
                index = water;
                return true;
            }
            return false;
        }

        /// <summary>A stand outside the fall zone, ordered by the tree safety rules.</summary>
        private bool PickTreeStand(TreeFacts facts, ItemDrop.ItemData tool, bool baseProtect, bool people, out Vector3 stand, out TreeStandRefusal refusal, out bool uphill)
        {
            stand = default(Vector3);
            refusal = TreeStandRefusal.NoSafeStand;
            uphill = false;
            float[] sx, sz, gr;
            bool[] usable;
            Vector3[] points;
            if (tool?.m_shared?.m_attack == null || Pathfinding.instance == null || !RingStands(tool.m_shared.m_attack, out sx, out sz, out gr, out usable, out points)) return false;
            float bearingToNpc = TreeSafetyRules.BearingOf(facts.Stump.x, facts.Stump.z, body.transform.position.x, body.transform.position.z);
            // Bystander positions are passed to the ordering only when people is true.
            var order = TreeSafetyRules.OrderStands(facts.Stump.x, facts.Stump.z, facts.Ground, facts.Length, facts.DownX, facts.DownZ, facts.Slope, bearingToNpc, sx, sz, gr, usable,
                baseProtect, facts.PieceX, facts.PieceZ, facts.PieceR, people ? facts.CharX : null, people ? facts.CharZ : null, out refusal);
            int picked;
            if (FirstReachable(order, points, tool, out stand, out picked))
            {
                uphill = gr[picked] >= facts.Ground - 0.15f;
                refusal = TreeStandRefusal.None;
                return true;
            }
            if (refusal == TreeStandRefusal.None) refusal = TreeStandRefusal.NoSafeStand;
            return false;
        }

        /// <summary>
        /// Needs a live TreeLog source with a live collider.
        /// </summary>
        private bool LogApplies()
        {
            return target != null && target.SourceKind == NativeHarvestSourceKind.Log
                && target.Source is TreeLog && target.Source && target.HitCollider;
        }

        /// <summary>
        /// Rebuilt on every call from the live collider, since a log can move; only the slope is
        /// kept until the centre moves more than 1 m from where it was measured.
        /// </summary>
        private TreeFacts LogFactsOf()
        {
            if (!LogApplies()) return null;
            TreeFacts facts = logFacts;
            if (facts == null || !facts.Key.Equals(targetKey))
            {
                facts = new TreeFacts { Key = targetKey, Prefab = target.NativeIdentity };
                logFacts = facts;
            }
            Collider col = target.HitCollider;
            Bounds bounds = col.bounds;
            facts.Stump = bounds.center;
            Vector3 up = target.Source.transform.up;
            CapsuleCollider capsule = col as CapsuleCollider;
            // CapsuleCollider.direction is 0 for x, 1 for y and 2 for z.
            if (capsule != null) up = capsule.transform.TransformDirection(capsule.direction == 0 ? Vector3.right : capsule.direction == 1 ? Vector3.up : Vector3.forward);
            // Horizontal length of the axis; 0.25 or less means the axis is nearly vertical and
            // the box decides instead.
            float factor = Mathf.Sqrt(up.x * up.x + up.z * up.z);
            float extentX = bounds.extents.x, extentZ = bounds.extents.z;
            // when the axis disagrees with a clearly elongated box, the box's long side is the log's axis
            bool xIsLong = extentX >= extentZ;
            bool useCapsule = factor > 0.25f;
            if (useCapsule)
            {
                float along = Mathf.Abs(xIsLong ? up.x : up.z) / factor;
                // Example: extents 2 by 0.5 and an axis of (0.3, y, 0.95) give a horizontal part
                // of 0.996 and 0.301 along x; the box is four times longer in x, so the x axis is
                // used and Length becomes 2.
                if (Mathf.Max(extentX, extentZ) > 1.8f * Mathf.Min(extentX, extentZ) && along < 0.5f) useCapsule = false;
            }
            if (useCapsule)
            {
                facts.AxisX = up.x / factor;
                facts.AxisZ = up.z / factor;
            }
            else
            {
                facts.AxisX = xIsLong ? 1f : 0f;
                facts.AxisZ = xIsLong ? 0f : 1f;
            }
            // Length is a half-extent projected on the axis, kept between 0.3 and 10 m; Radius is
            // the vertical half-extent, kept between 0.3 and 2 m.
            facts.Length = Mathf.Clamp(Mathf.Abs(facts.AxisX) * extentX + Mathf.Abs(facts.AxisZ) * extentZ, 0.3f, 10f);
            facts.Radius = Mathf.Clamp(bounds.extents.y, 0.3f, 2f);
            if (float.IsNaN(facts.SlopeX) || (facts.Stump.x - facts.SlopeX) * (facts.Stump.x - facts.SlopeX) + (facts.Stump.z - facts.SlopeZ) * (facts.Stump.z - facts.SlopeZ) > 1f)
            {
                float ground;
                facts.Ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(facts.Stump, out ground) ? ground : bounds.min.y;
                MeasureSlope(facts);
                facts.SlopeX = facts.Stump.x;
                facts.SlopeZ = facts.Stump.z;
            }
            // Character watch radius for a log: its half-length, radius, fixed margins and the
            // slope's roll margin.
            facts.WatchRadius = facts.Length + facts.Radius + 1f + 2.5f + 0.6f + TreeSafetyRules.RollMargin(facts.Slope) + 1.6f + 3f;
            return facts;
        }

        private static bool LogPersonInZone(TreeFacts f, float strikeX, float strikeZ)
        {
            return TreeLogRules.FirstPersonInZone(f.Stump.x, f.Stump.z, f.AxisX, f.AxisZ, f.Length, f.Radius, f.DownX, f.DownZ, f.Slope, strikeX, strikeZ, f.CharX, f.CharZ) >= 0;
        }

        /// <summary>
        /// At a log: a stand in the roll path moves uphill, and a person in the log's zone makes the companion
        /// wait, move to the other side, or give the log up.
        /// </summary>
        private bool LogStand(ref Vector3 stand, ItemDrop.ItemData tool, float dt, out string status)
        {
            status = "";
            bool fallSafety = TreeSafetySettings.FallSafety;
            bool protect = TreeSafetySettings.ProtectPeople;
            if (!fallSafety && !protect) return false;
            TreeFacts facts = LogFactsOf();
            if (facts == null) return false;
            bool pickExists = tool?.m_shared?.m_attack != null && Pathfinding.instance != null;

            float[] sx, sz, gr;
            bool[] usable;
            Vector3[] points;
            if (fallSafety && pickExists
                && TreeLogRules.InRollPath(facts.Stump.x, facts.Stump.z, facts.AxisX, facts.AxisZ, facts.Length, facts.DownX, facts.DownZ, facts.Slope, stand.x, stand.z)
                && RingStands(tool.m_shared.m_attack, out sx, out sz, out gr, out usable, out points))
            {
                float fromStump = TreeSafetyRules.BearingOf(facts.Stump.x, facts.Stump.z, body.transform.position.x, body.transform.position.z);
                var order = TreeLogRules.OrderStands(facts.Stump.x, facts.Stump.z, facts.AxisX, facts.AxisZ, facts.Length, facts.Ground, facts.DownX, facts.DownZ, facts.Slope,
                    fromStump, sx, sz, gr, usable);
                Vector3 uphillStand;
                int uphillIndex;
                if (FirstReachable(order, points, tool, out uphillStand, out uphillIndex)) TakeTreeStand(facts, uphillStand, "tree.safety.log_uphill", ref stand);
            }
            if (!protect) return false;
            LoadCharacters(facts);
            // The log zone is logged once per facts object, when people are first seen.
            if (!facts.ZoneNoted && facts.CharX.Count > 0)
            {
                facts.ZoneNoted = true;
                CompanionDiagnostics.Record(body, "tree-safety", "log zone " + facts.Prefab + ": centre=(" + facts.Stump.x.ToString("0.0", CultureInfo.InvariantCulture) + "," + facts.Stump.z.ToString("0.0", CultureInfo.InvariantCulture)
                    + ") axis=(" + facts.AxisX.ToString("0.00", CultureInfo.InvariantCulture) + "," + facts.AxisZ.ToString("0.00", CultureInfo.InvariantCulture) + ") half=" + facts.Length.ToString("0.0", CultureInfo.InvariantCulture)
                    + " radius=" + facts.Radius.ToString("0.0", CultureInfo.InvariantCulture) + " slope=" + facts.Slope.ToString("0", CultureInfo.InvariantCulture) + " people=" + facts.CharX.Count);
            }
            Vector3 npc = body.transform.position;
            // People count only within the log radius plus 6 m of its axis.
            bool people = TreeLogRules.DistanceToAxis(facts.Stump.x, facts.Stump.z, facts.AxisX, facts.AxisZ, facts.Length, npc.x, npc.z) <= facts.Radius + 6f
                && (LogPersonInZone(facts, stand.x, stand.z) || BlowHeldNow());
            treeCharWait = TreeCharacterRules.Waited(treeCharWait, people, dt);
            if (!people) return false;
            bool found = false;
            Vector3 candidate = default(Vector3);
            if (treeCharWait >= 4f && Time.unscaledTime >= treeAltAt)
            {
                treeAltAt = Time.unscaledTime + 1f;
                found = pickExists && PickLogStandFree(facts, tool, out candidate);
            }
            switch (TreeCharacterRules.Decide(true, treeCharWait, found))
            {
                case TreeCharacterDecision.Reposition:
                    TakeTreeStand(facts, candidate, "tree.safety.log_other_side", ref stand);
                    treeCharWait = 0f;
                    return false;
                case TreeCharacterDecision.GiveUp:
                    status = TreeSafetyTranslationDefaults.Text("tree.safety.log_person_skip");
                    SkipTree(targetKey, 30f, status, TreeRefusalKind.Person);
                    AbandonTarget(0f);
                    lastRefusal = status;
                    treeCharWait = 0f;
                    return true;
                default:
                    body.ClearHarvestAttack();
                    status = TreeSafetyTranslationDefaults.Text("tree.safety.log_person");
                    TellPeople(status, treeCharWait);
                    return true;
            }
        }

        /// <summary>
        /// Passes the log radius and the people's positions to the ordering, unlike the roll-path
        /// search in LogStand.
        /// </summary>
        private bool PickLogStandFree(TreeFacts facts, ItemDrop.ItemData tool, out Vector3 stand)
        {
            stand = default(Vector3);
            float[] sx, sz, gr;
            bool[] usable;
            Vector3[] points;
            if (!RingStands(tool.m_shared.m_attack, out sx, out sz, out gr, out usable, out points)) return false;
            float bearing = TreeSafetyRules.BearingOf(facts.Stump.x, facts.Stump.z, body.transform.position.x, body.transform.position.z);
            var order = TreeLogRules.OrderStands(facts.Stump.x, facts.Stump.z, facts.AxisX, facts.AxisZ, facts.Length, facts.Ground, facts.DownX, facts.DownZ, facts.Slope,
                bearing, sx, sz, gr, usable, facts.Radius, facts.CharX, facts.CharZ);
            int index;
            return FirstReachable(order, points, tool, out stand, out index);
        }

        /// <summary>
        /// Checked at the strike trigger: true while a person stands in the fall cone of the tree or in the
        /// zone of the log, so the blow is held.
        /// </summary>
        internal bool PeopleHoldTheBlow(out string reason)
        {
            reason = "";
            if (!TreeSafetySettings.ProtectPeople || target == null || body == null) return false;
            bool toward;
            TreeFacts facts;
            try
            {
                toward = TreeApplies();
                facts = toward ? FactsOf() : LogFactsOf();
                if (facts == null) return false;
                // Resetting CharsAt skips the 0.4 s reload throttle.
                facts.CharsAt = -100f;
                LoadCharacters(facts);
                Vector3 at = body.transform.position;
                bool inZone = toward ? PeopleInZone(facts, at) : LogPersonInZone(facts, at.x, at.z);
                if (!inZone) return false;
                blowHeldKey = targetKey;
                blowHeldAt = Time.unscaledTime;
                PeopleBlowsHeld++;
                reason = TreeSafetyTranslationDefaults.Text(toward ? "tree.safety.character" : "tree.safety.log_person");
                if (PeopleBlowsHeld <= 5 || PeopleBlowsHeld % 10 == 0)
                {
                    CompanionDiagnostics.Record(body, "tree-safety", "blow held at the trigger (#" + PeopleBlowsHeld + "): a person stands in the " + (toward ? "fall cone of " : "zone of the log ") + facts.Prefab + " npc=(" + at.x.ToString("0.0", CultureInfo.InvariantCulture) + "," + at.z.ToString("0.0", CultureInfo.InvariantCulture) + ") people=" + facts.CharX.Count);
                }
                // A wait of 1 s passes TellPeople's own threshold, so only its 12 s spacing
                // applies.
                TellPeople(reason, 1f);
                return true;
            }
            catch (Exception exception)
            {
                reason = "";
                CompanionDiagnostics.Record(body, "tree-safety", "blow check failed: " + exception.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Slope in degrees from central differences over 3 m; 0 when the ground is unreadable.
        /// </summary>
        private static float SlopeAt(Vector3 p)
        {
            if (ZoneSystem.instance == null) return 0f;
            float e, w, n, s;
            if (!ZoneSystem.instance.GetGroundHeight(p + Vector3.right * 1.5f, out e) || !ZoneSystem.instance.GetGroundHeight(p - Vector3.right * 1.5f, out w)
                || !ZoneSystem.instance.GetGroundHeight(p + Vector3.forward * 1.5f, out n) || !ZoneSystem.instance.GetGroundHeight(p - Vector3.forward * 1.5f, out s)) return 0f;
            float gx = (e - w) / 3f, gz = (n - s) / 3f;
            return TreeSafetyRules.SlopeDegrees(Mathf.Sqrt(gx * gx + gz * gz), 1f);
        }

        /// <summary>
        /// Non-tree sources get half of float.MaxValue. A log within 30 m of the last stump, 900
        /// being 30 squared, counts as fallBack for 120 s after the fall.
        /// </summary>
        private float TreeRankKey(Component source, float distanceSqr, string output)
        {
            if (!source || !(source is TreeBase || source is TreeLog || source is Destructible)) return float.MaxValue / 2f;
            Vector3 lies = source.transform.position;
            bool denied = source is TreeBase && TreeSpeciesRules.IsDenied(Utils.GetPrefabName(source.gameObject.name), TreeSafetySettings.DeniedSpecies);
            bool fallBack = source is TreeLog && Time.unscaledTime - lastFelledAt < 120f && (lies - lastFelledStump).sqrMagnitude < 900f;
            var candidate = new TreeCandidate(source.GetInstanceID(), Mathf.Sqrt(Mathf.Max(0f, distanceSqr)),
                TreeYieldReader.ExpectedUnits(source, output), SlopeAt(lies), denied, false, fallBack);
            return TreeChoiceRules.SortKey(in candidate);
        }

        private void TreeWalkNote(ref string status)
        {
            if (treeWalkNote.Length > 0) status = treeWalkNote + ": " + status;
        }

        /// <summary>A felled tree starts the settle hold while its log comes down.</summary>
        private void NoteTreeGone(bool worked)
        {
            if (!worked || treeFacts == null || target == null || !treeFacts.Key.Equals(targetKey) || target.SourceKind != NativeHarvestSourceKind.Tree)
                return;
            float health;
            if (target.Source && target.Source.gameObject.activeInHierarchy && !(NativeHarvestAlternativeSources.TryHealth(target, out health) && health <= 0f))
                return;
            if (!TreeSafetySettings.FallSafety) return;
            TreeFacts facts = treeFacts;
            settleStump = facts.Stump;
            settleLength = facts.Length;
            settleDownX = facts.DownX;
            settleDownZ = facts.DownZ;
            settleSlope = facts.Slope;
            settleGround = facts.Ground;
            // the fall direction is taken from the companion's last side of the stump
            float fallX, fallZ;
            // The tree is taken to fall away from the companion's last side of the stump; on the
            // stump itself, +z is assumed.
            if (!TreeSafetyRules.FallDirection(facts.LastNpc.x, facts.LastNpc.z, facts.Stump.x, facts.Stump.z, out fallX, out fallZ))
            {
                fallX = 0f;
                fallZ = 1f;
            }
            settleDirX = fallX;
            settleDirZ = fallZ;
            settleActive = true;
            settleStart = Time.unscaledTime;
            settleCalm = 0f;
            settleScanAt = 0f;
            settleMoving = false;
            settleHasRetreat = false;
            settleStatus = TreeSafetyTranslationDefaults.Text("tree.safety.settle.falling");
            TreeSettleCount++;
            lastFelledAt = Time.unscaledTime;
            lastFelledStump = facts.Stump;
            CompanionDiagnostics.Record(body, "tree-safety", "felled " + facts.Prefab + " length=" + facts.Length.ToString("0.0", CultureInfo.InvariantCulture) + " slope=" + facts.Slope.ToString("0", CultureInfo.InvariantCulture)
                + " fall=(" + settleDirX.ToString("0.00", CultureInfo.InvariantCulture) + "," + settleDirZ.ToString("0.00", CultureInfo.InvariantCulture) + ")");
        }

        /// <summary>True while the felled tree is still settling; ends after 11 seconds at most.</summary>
        internal bool TreeSettleHolds(out string status)
        {
            status = settleStatus;
            if (settleActive && Time.unscaledTime - settleStart > 11f) settleActive = false;
            return settleActive;
        }

        /// <summary>
        /// Scans for moving logs every 0.4 s and lets TreeSettleRules decide from elapsed time and
        /// calm seconds. While it holds, a companion in the fall zone retreats to a point picked
        /// once per settle, and walk is true only beyond 0.6 m from it.
        /// </summary>
        private bool TreeSettleHold(float dt, ref Vector3 destination, out string status, out bool walk)
        {
            status = "";
            walk = false;
            if (!settleActive) return false;
            float now = Time.unscaledTime;
            if (now >= settleScanAt)
            {
                settleScanAt = now + 0.4f;
                settleMoving = AnyLogMoving();
            }
            settleCalm = TreeSettleRules.Calm(settleCalm, settleMoving, dt);
            var decision = TreeSettleRules.Decide(now - settleStart, settleCalm, settleMoving);
            if (!TreeSettleRules.Holds(decision))
            {
                settleActive = false;
                settleStatus = "";
                CompanionDiagnostics.Record(body, "tree-safety", "settled " + decision + " after " + (now - settleStart).ToString("0.0", CultureInfo.InvariantCulture) + " s; " + FallEvidence());
                return false;
            }
            status = settleStatus = TreeSafetyTranslationDefaults.Text(TreeSafetyTexts.KeyOf(decision));
            Vector3 npc = body.transform.position;
            if (TreeSafetyRules.AssessPoint(settleStump.x, settleStump.z, settleDirX, settleDirZ, settleLength, settleDownX, settleDownZ, settleSlope, npc.x, npc.z) != TreeStandVerdict.Safe)
            {
                if (!settleHasRetreat) settleHasRetreat = PickRetreat(out settleRetreat);
                if (settleHasRetreat)
                {
                    destination = settleRetreat;
                    walk = Vector3.Distance(npc, settleRetreat) > 0.6f;
                    status = TreeSafetyTranslationDefaults.Text("tree.safety.step_aside");
                }
            }
            return true;
        }

        /// <summary>Where the nearest log came to rest compared with the predicted fall direction.</summary>
        private string FallEvidence()
        {
            try
            {
                int count = Physics.OverlapSphereNonAlloc(settleStump, settleLength + 2.5f + 6f,
                    logBuffer, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece_nonsolid"), QueryTriggerInteraction.Ignore);
                TreeLog nearest = null;
                float nearestSqr = float.MaxValue;
                for (int i = 0; i < Math.Min(count, logBuffer.Length); i++)
                {
                    TreeLog log = logBuffer[i] ? logBuffer[i].GetComponentInParent<TreeLog>() : null;
                    if (!log) continue;
                    Vector3 delta = log.transform.position - settleStump;
                    float sqr = delta.sqrMagnitude;
                    if (sqr < nearestSqr) { nearestSqr = sqr; nearest = log; }
                }
                if (nearest == null) return "no log found near the stump";
                // the first collider's centre is where the log lies
                Vector3 lies = nearest.transform.position;
                Collider[] colliders = nearest.GetComponentsInChildren<Collider>();
                if (colliders.Length > 0) lies = colliders[0].bounds.center;
                float npx, npz;
                if (!TreeSafetyRules.FallDirection(settleStump.x, settleStump.z, lies.x, lies.z, out npx, out npz)) return "the log lies at the stump";
                double dot = Math.Max(-1d, Math.Min(1d, settleDirX * npx + settleDirZ * npz));
                return "predicted fall=(" + settleDirX.ToString("0.00", CultureInfo.InvariantCulture) + "," + settleDirZ.ToString("0.00", CultureInfo.InvariantCulture) + ") log " + nearest.name + " at angle "
                    + (Math.Acos(dot) * 180.0 / Math.PI).ToString("0", CultureInfo.InvariantCulture) + " degrees from it";
            }
            catch (Exception) { return "fall evidence unreadable"; }
            finally { Array.Clear(logBuffer, 0, logBuffer.Length); }
        }

        /// <summary>True while any log rigidbody near the stump is still moving.</summary>
        private bool AnyLogMoving()
        {
            bool moving = false;
            try
            {
                float reach = settleLength + 2.5f + 6f;
                int count = Physics.OverlapSphereNonAlloc(settleStump, reach, logBuffer, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece_nonsolid"), QueryTriggerInteraction.Ignore);
                logSeen.Clear();
                for (int i = 0; i < Math.Min(count, logBuffer.Length) && !moving; i++)
                {
                    TreeLog log = logBuffer[i] ? logBuffer[i].GetComponentInParent<TreeLog>() : null;
                    if (!log || !logSeen.Add(log.GetInstanceID())) continue;
                    Rigidbody rigidbody = log.GetComponent<Rigidbody>();
                    if (!rigidbody) continue;
                    if (TreeSettleRules.IsMoving(rigidbody.IsSleeping(), rigidbody.linearVelocity.magnitude, rigidbody.angularVelocity.magnitude)) moving = true;
                }
            }
            catch (Exception) { moving = false; }
            finally { Array.Clear(logBuffer, 0, logBuffer.Length); }
            return moving;
        }

        /// <summary>
        /// A retreat point on two rings around the stump, ordered by the fall rules, with a dry path; one
        /// reachable only by swimming is the last resort.
        /// </summary>
        private bool PickRetreat(out Vector3 point)
        {
            point = default(Vector3);
            if (ZoneSystem.instance == null || Pathfinding.instance == null) return false;
            float[] distances = { 4f, 6.5f };
            int bearings = 12;
            int total = distances.Length * bearings;
            float[] sx = new float[total], sz = new float[total], gr = new float[total];
            bool[] usable = new bool[total];
            Vector3[] candidates = new Vector3[total];
            for (int d = 0; d < distances.Length; d++)
            {
                for (int i = 0; i < bearings; i++)
                {
                    int index = d * bearings + i;
                    float bearing = i * (360f / bearings) * Mathf.Deg2Rad;
                    Vector3 near = settleStump + new Vector3(Mathf.Sin(bearing), 0f, Mathf.Cos(bearing)) * distances[d];
                    float groundY;
                    if (!ZoneSystem.instance.GetGroundHeight(near, out groundY)) continue;
                    sx[index] = near.x;
                    sz[index] = near.z;
                    gr[index] = groundY;
                    candidates[index] = new Vector3(near.x, groundY, near.z);
                    usable[index] = true;
                }
            }

            Vector3 npc = body.transform.position;
            var order = TreeSafetyRules.OrderRetreats(settleStump.x, settleStump.z, settleGround, settleDirX, settleDirZ, settleLength, settleDownX, settleDownZ, settleSlope, npc.x, npc.z, sx, sz, gr, usable);
            int swamp = -1;
            foreach (var ordered in order)
            {
                Vector3 orderedPoint = candidates[ordered];
                if (Physics.CheckCapsule(orderedPoint + Vector3.up * 0.45f, orderedPoint + Vector3.up * 1.4f, 0.35f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid"), QueryTriggerInteraction.Ignore)) continue;
                if (Pathfinding.instance.HavePath(npc, orderedPoint, Pathfinding.AgentType.HumanoidNoSwim))
                {
                    point = orderedPoint;
                    return true;
                }
                // The first point reachable only by swimming is kept as the last resort.
                if (swamp < 0 && SwimPoint(orderedPoint)) swamp = ordered;
            }
            if (swamp >= 0) { point = candidates[swamp]; return true; }
            return false;
        }

        /// <summary>Reports a felled standing tree to the forestry bookkeeping.</summary>
        private void NoteForestryFelled(bool worked)
        {
            try
            {
                if (!worked || target == null || target.SourceKind != NativeHarvestSourceKind.Tree || ForestryRules.ForStandingTree(target.NativeIdentity) == null)
                    return;
                float health;
                if (target.Source && target.Source.gameObject.activeInHierarchy && !(NativeHarvestAlternativeSources.TryHealth(target, out health) && health <= 0f))
                    return;
                Vector3 stumpPosition = treeFacts != null && treeFacts.Key.Equals(targetKey) ? treeFacts.Stump : target.HitPoint;
                GetComponent<CompanionAI>()?.ForestryNoteFelled(target.NativeIdentity, stumpPosition);
            }
            catch (Exception) { }
        }
        #endregion

        /// <summary>
        /// One cached verdict with its source id, grid cell and expiry.
        /// </summary>
        private sealed class PredictEntry
        {
            internal long Id;
            internal int Qx, Qz;
            internal float Until;
            internal CompanionHumanoid.SwingPrediction Verdict;
        }
        /// <summary>
        /// Prediction lifetime in seconds, cache size cap, and the fresh-probe budgets for
        /// PickObstacleStand and FirstReachable.
        /// </summary>
        private const float PredictSeconds = 4f;
        private const int PredictCacheMax = 96;
        private const int PredictBudgetPick = 24;
        private const int PredictBudgetTick = 12;
    }
}
