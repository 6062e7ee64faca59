using System;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The companion's sitting as world behaviour. Rest sitting is gentle: the intent waits until the
    /// body has been still for a moment, is on solid ground, and is not enraged, encumbered or hastening;
    /// threats (rim in the low zone, food run beyond the band, danger) stand it up and the sit resumes
    /// when the reason passes. Player waiting is different: sitting there is part of the command and
    /// NEVER switches on automatically. The stand verbs are immediate.
    /// </summary>
    internal sealed class CompanionSit
    {
        /// <summary>
        /// Also the speed threshold in Sample: a velocity magnitude of 0.1 or more counts as
        /// moving, so changing the poll interval changes what "still" means too.
        /// </summary>
        private const float PollSeconds = 0.1f;

        // Three postures. OnGround: animator Sit + emote_sit, ordinary physics. Seat: the attach-point
        // position and rotation are imposed after Humanoid.UpdateMotion and before the MoveAndAnimate at
        // the end of MonsterAI.UpdateAI, with the animator fed the seat's own attach_animation and the
        // body switched out of Sit (MonsterAI.IsSitting() reads the animator's "Sit" state which would
        // pin the body at the seat after the stand order). Everything real around it stays real: the
        // recovery nudge still climbs inside OnGround, the survival envelope paces every moment of it,
        // and HoldAfterStep pins the seat a second time right after the recovery steps the body.
        private enum Mount : byte
        {
            None = 0,
            Ground = 1,
            Seat = 2,
        }

        private readonly CompanionHumanoid body;
        private readonly SitSession session = new SitSession();
        private float poll;
        // The commander's command counter at the moment the intent became observed: a command raised
        // around any sit entry or re-entry reads as CommandChanged and stands the body.
        private long commandBaseline;
        /// <summary>
        /// False until the first read of the command counter, so the first sample always takes the
        /// current counter as its baseline.
        /// </summary>
        private bool baselineSet;
        /// <summary>
        /// Keeps the sampling running for the poll after the body stops sitting, so the machine
        /// still sees the stand.
        /// </summary>
        private bool wasSitting;
        private SitPhase reportedPhase;
        // The player-wait request: asked for through its verb, held open for a moment and refreshed every
        // player command. WaitSeated is what ownership consults, so it stays honest through the whole
        // posture: seated means the wait voice holds until the sit process stands the body up. When it
        // resolves to seat, the explicit choice travels with the request and is revalidated when mounting.
        private float waitUntil;
        private bool waitArrived;
        private Vector3 waitFace;
        private SitPurpose purpose;
        private CompanionSeats.SeatChoice? seatChoice;
        internal SitPurpose Purpose { get { return purpose; } }
        /// <summary>
        /// True for 0.6 s after the last RequestWait; each player command pushes the window
        /// forward.
        /// </summary>
        internal bool WaitRequested { get { return Time.time < waitUntil; } }
        internal bool WaitSeated { get { return Seated && purpose == SitPurpose.Wait; } }
        internal void RequestWait(bool arrived, Vector3 faceDirection)
        {
            // The window must be refreshed before it runs out, or the wait intent lapses: a
            // request at Time.time 10 holds WaitRequested until 10.6.
            waitUntil = Time.time + 0.6f;
            waitArrived = arrived;
            waitFace = faceDirection;
        }
        /// <summary>
        /// Stores the seat choice, then opens the same wait window facing along the seat's own
        /// direction.
        /// </summary>
        internal void RequestSeat(in CompanionSeats.SeatChoice choice, bool arrived)
        {
            seatChoice = choice;
            RequestWait(arrived, choice.FaceDirection);
        }
        private Mount mount;
        /// <summary>
        /// An empty string means no seat animation is held.
        /// </summary>
        private string mountAnimation = "";
        /// <summary>
        /// Outlives the mount so a later ground stand can still lower the seat flag; cleared only
        /// once the machine is neutral, off the seat and not sitting.
        /// </summary>
        private string lastSeatAnimation = "";
        // The seat being held (null when the body is not on one): the dismount re-checks its standing
        // point against live colliders, the pin is refreshed from it every tick, and a chair that is
        // gone or was destroyed lets the body come down on the approach point instead.
        private Chair mountedChair;
        private Vector3 mountApproach;
        /// <summary>
        /// Time.time at mount; its age is passed to SeatedConfirmed.
        /// </summary>
        private float mountedAt;
        internal bool MountedOnSeat { get { return mount == Mount.Seat; } }
        internal bool WaitEngaged
        {
            get
            {
                // Covers the sit-down transition as well, unlike WaitSeated, which is true only
                // once Seated.
                return purpose == SitPurpose.Wait && (session.Phase == SitPhase.SittingDown || session.Phase == SitPhase.Seated);
            }
        }
        internal SitPhase Phase { get { return session.Phase; } }
        internal SitStandReason LastStand { get { return session.LastStand; } }
        internal string SeatMountReason { get; private set; } = "";
        internal SitStandReason LastBlocker { get; private set; }
        internal SitStandReason PendingStand { get { return session.Pending; } }
        internal int Sits { get { return session.Sits; } }
        internal int Stands { get { return session.Stands; } }
        internal string Last { get; private set; } = "";
        internal bool Faulted { get { return session.RiseFaulted; } }
        internal bool HoldsBody { get { return session.HoldsBody; } }
        internal bool Seated { get { return session.Phase == SitPhase.Seated; } }
        internal double CooldownRemaining { get { return session.CooldownRemaining(Time.timeAsDouble); } }
        // A defect in the sit code must never take the survival system down with it (a faulted update
        // would stop the rest and the recovery loops both): trip a soft cooldown, release whatever the
        // body was held with, and keep ticking.
        private float faultUntil;
        internal CompanionSit(CompanionHumanoid body)
        {
            this.body = body;
        }

        internal string StatusLine
        {
            get
            {
                var survival = body.Survival;
                var phase = session.Phase;
                // The wait voice takes over while a wait is still requested or the wait sit has
                // not yet returned to neutral.
                if (purpose == SitPurpose.Wait && (phase != SitPhase.Neutral || WaitRequested))
                {
                    // The fallback key keeps its English speakable for dev-free builds: the full wording
                    // is the localization write-down under this key.
                    string key;
                    if (phase == SitPhase.Rising) key = SitTexts.StandKey(session.Pending);
                    else if (phase == SitPhase.Seated) key = mount == Mount.Seat ? "survival.seat.onseat" : "survival.seat.waiting";
                    else if (phase == SitPhase.Neutral) key = "survival.seat.going";
                    else key = SitSeatTexts.WaitStatusKey(phase, survival != null && survival.Environment.NearFire);
                    // An empty key reports an empty status rather than a lookup.
                    return key.Length == 0 ? "" : CompanionLocalization.Text(key, TextOf(key, true), TextOf(key, false));
                }
                // Warmth advice is shown only while not resting; a warm line, when there is one,
                // replaces the posture status.
                if (survival != null && !survival.RestingNow)
                {
                    string warm = WarmLine(survival, phase == SitPhase.Seated);
                    if (warm.Length > 0) return warm;
                }
                var posture = survival == null
                    ? SitPosture.None
                    : SitRules.Posture(survival.RestingNow, survival.RestingSeated, !survival.RestingSeated && survival.Environment.Shelter);
                // Seated with no resting posture reports nothing rather than a misleading sit
                // line.
                if (phase == SitPhase.Seated && posture == SitPosture.None) return "";
                string key2 = phase == SitPhase.Rising ? SitTexts.StandKey(session.Pending) : SitTexts.StatusKey(phase, posture);
                if (key2.Length == 0) return "";
                return CompanionLocalization.Text(key2, TextOf(key2, true), TextOf(key2, false));
            }
        }
        private static string WarmLine(CompanionSurvival survival, bool seated)
        {
            var environment = survival.Environment;
            if (!environment.Known || (!environment.Wet && !environment.Cold && !environment.Freezing)
                || (!environment.NearFire && !survival.RestPlaceChosen)) return "";
            string key = SitSeatTexts.Key(WarmRules.Plan(environment.Cold, environment.Freezing, environment.Wet, false,
                environment.NearFire, environment.Shelter, survival.RestPlaceChosen,
                survival.RestPlaceChosen && survival.RestPlaceSheltered, seated, false, false));
            return key.Length == 0 ? "" : CompanionLocalization.Text(key, TextOf(key, true), TextOf(key, false));
        }

        /// <summary>The English side of the canonical SitTexts and SitSeatTexts dictionaries: the
        /// speakable fallback wherever no write-down record is loaded (tools, dev-free builds).</summary>
        private static string TextOf(string key, bool ru)
        {
            // SitSeatTexts is searched first, so a key present in both tables takes its wording
            // from there.
            foreach (var entry in SitSeatTexts.All) if (entry.Key == key) return ru ? entry.Ru : entry.En;
            return SitTexts.Text(key, ru);
        }

        internal void Tick(float dt)
        {
            // Unscaled time, so the fault cooldown runs out even when the game's time scale is
            // zero; every tick in the cooldown is skipped.
            if (Time.unscaledTime < faultUntil) return;
            try { TickCore(dt); }
            catch (Exception ex) { Fault(ex); }
        }

        /// <summary>Right after the energy-band recovery has stepped the body: keep the seat pin.</summary>
        internal void HoldAfterStep()
        {
            // The same fault gate as Tick: no pinning during the cooldown.
            if (mount != Mount.Seat || Time.unscaledTime < faultUntil) return;
            try
            {
                var view = body.GetComponent<ZNetView>();
                PinSeated(view is object && view.IsValid() && view.IsOwner());
            }
            catch (Exception ex) { Fault(ex); }
        }

        private void Fault(Exception ex)
        {
            // 30 s of unscaled time before the sit code is tried again.
            faultUntil = Time.unscaledTime + 30f;
            // Errors while releasing are swallowed so Fault can never throw back into the caller.
            try { ReleaseAfterFault(); } catch (Exception) { /* still fail-safe: the next tick decides */ }
            try { CompanionDiagnostics.Record(body, "sit-error", ex.GetType().Name + ": " + ex.Message); } catch (Exception) { }
        }

        private void TickCore(float dt)
        {
            // A non-finite or non-positive dt is ignored so the poll accumulator never becomes
            // NaN.
            if (!SurvivalRules.Finite(dt) || dt <= 0f) return;
            var survival = body.Survival;
            if (survival == null) return;

            // Rest sitting is an account-wide option and the always-rested world option (sampled by every reader).
            SitPolicy.RestSitting = SitSettings.RestSitting;
            SitPolicy.AlwaysRested = SitSettings.AlwaysRested;
            bool owner;
            { var view = body.GetComponent<ZNetView>(); owner = view is object && view.IsValid() && view.IsOwner(); }
            bool animSitting = body.IsSitting(); // Character.InAttack checks Sit too: the attack guard, not a lie
            // The seat pin runs every tick, not only on poll ticks, so the pose is imposed between
            // decisions as well.
            if (mount == Mount.Seat) PinSeated(owner);
            // The animator's Sit state IS ground-sitting to everything around it: Character.InAttack and the
            // movement paths read it and MonsterAI.IsSitting returns it. While the body sits at a prefab's
            // authored pose that state is WRONG, so it is reconstructed from the actions the message comes
            // from: this mod's own flag up, a Sit transition underway.
            bool truth = mount == Mount.Seat
                ? SitMountRules.SeatedConfirmed(animSitting, body.SeatFlagRaised(mountAnimation), Time.time - mountedAt)
                : animSitting;
            // Another owner (a seat or a bed) already holds the body: this sit stays out of its way.
            if (session.Phase == SitPhase.Neutral && ((body.Seat?.HoldsBody ?? false) || (body.BedSleep?.HoldsBody ?? false))) { poll = 0f; wasSitting = false; return; }
            // Only the owner ever has intent; resting intent wins over a pending wait.
            bool hasIntent = owner && survival.IsRestingIntent;
            bool waiting = owner && !hasIntent && WaitRequested;
            bool intent = hasIntent || waiting;
            if (session.Phase == SitPhase.Neutral && !truth)
            {
                // The purpose changes only while neutral and not sitting, so a sit in progress
                // keeps the purpose it started with; with no intent at all the previous purpose
                // stays.
                purpose = hasIntent ? SitPurpose.Rest : waiting ? SitPurpose.Wait : purpose;
            }
            // Nothing to decide and the body is not down: skip the sample entirely.
            if (!intent && !truth && session.Phase == SitPhase.Neutral && !wasSitting) { poll = 0f; SyncBaseline(owner); return; }
            // Decisions run at most once per PollSeconds; with dt near 0.02 that is roughly every
            // fifth tick.
            poll += dt;
            if (poll < PollSeconds) return;
            poll = 0f;
            if (!owner)
            {
                // Mastery authority may also move to the local player. Rest the machine rather than trusting
                // a log-out or pairing edge to replay settlement-only exit owners.
                if (session.Phase != SitPhase.Neutral) session.Reset();
                // A non-owner keeps sampling while the body sits, so the machine is not left
                // mid-phase when ownership returns.
                wasSitting = truth;
                return;
            }

            SitInput input = Sample(survival, truth, intent);
            // The blocker is computed from the same input the session then updates from, so the
            // two always agree.
            LastBlocker = SitSession.Blocker(input);
            SitDecision decision = session.Update(input);
            Apply(decision, input);
            // Back to neutral and off any seat: the chair's colliders and the seat animation are released.
            if (session.Phase == SitPhase.Neutral && mount != Mount.Seat && !truth)
            { RestoreCollisions(); mount = Mount.None; lastSeatAnimation = ""; }
            // A broken animation transition must not keep this survival controller in a permanent seated
            // state. Reporting the body truthfully still leaves the neutral machine able to recover.
            wasSitting = truth || session.Phase != SitPhase.Neutral;
            // The journal is written only on phase changes, not on every poll.
            if (session.Phase != reportedPhase)
            {
                Journal(session.Phase, decision.Reason);
                reportedPhase = session.Phase;
            }
        }

        private void SyncBaseline(bool owner)
        {
            if (!owner) return;
            var view = body.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            // An absent counter reads as 0.
            commandBaseline = view.GetZDO().GetLong("lc_last_command", 0L);
            baselineSet = true;
        }

        private SitInput Sample(CompanionSurvival survival, bool animSitting, bool intent)
        {
            var env = survival.Environment;
            var view = body.GetComponent<ZNetView>();
            long command = view != null && view.IsValid() ? view.GetZDO().GetLong("lc_last_command", 0L) : 0L;
            // While neutral and not sitting, the baseline follows the counter every sample, so
            // only a command raised after the sit began reads as CommandChanged.
            if (!baselineSet || (session.Phase == SitPhase.Neutral && !animSitting)) { commandBaseline = command; baselineSet = true; }
            var input = new SitInput
            {
                Now = Time.timeAsDouble,
                Available = body.StateReady && !body.PersistenceError && !survival.Failed && body.SitAnimatorReady
                            && (purpose == SitPurpose.Wait ? SitSettings.WaitingSeat : SitSettings.RestSitting),
                Intent = intent,
                CanSit = env.CanSit,
                CanRest = env.CanRest,
                AnimSitting = animSitting,
                Purpose = purpose,
                Arrived = mount == Mount.Seat
                    ? !SitMountRules.Drifted(SeatDistance())
                    : purpose == SitPurpose.Wait ? waitArrived : survival.RestPlaceArrived || (!survival.RestPlaceChosen && env.NearFire && survival.HasPhysicalHeat),
                Moving = body.GetVelocity().magnitude >= PollSeconds || body.SitMoveDemand,
                MoveDemand = body.SitMoveDemand,
                FacingError = float.NaN,
                InAttackOrDodge = body.InAttack() || body.InDodge(),
                Swimming = body.IsSwimming() && mount != Mount.Seat,
                InWater = body.InWater() && mount != Mount.Seat,
                OnGround = body.IsOnGround() || mount == Mount.Seat,
                SlopeDegrees = float.NaN,
                Threat = survival.Threatened,
                Hazard = env.Hazard,
                Wet = env.Wet,
                Cold = env.Cold || env.Freezing,
                NearFire = env.NearFire,
                NeedsOther = purpose == SitPurpose.Rest && body.IsEncumbered(),
                CommandChanged = command != commandBaseline,
                RestComplete = purpose == SitPurpose.Rest && intent && survival.ReachedQualification,
            };
            // Speaking, CommanderNear and PoliteStand are filled after the initializer because
            // they need the player scan.
            PoliteFacts(ref input, survival);
            // Slope and facing are measured only when a sit is wanted or under way; otherwise they
            // stay NaN.
            if (intent || session.Phase != SitPhase.Neutral)
            {
                // A seat counts as level whatever the ground under it.
                input.SlopeDegrees = mount == Mount.Seat ? 0f : body.SitGroundSlope();
                if (purpose == SitPurpose.Wait)
                {
                    // A face direction shorter than 0.01 is treated as none, leaving FacingError
                    // NaN.
                    if (waitFace.sqrMagnitude > 0.0001f) input.FacingError = body.SitFacingError(waitFace);
                }
                else if (survival.TryRestFireDirection(out Vector3 toward)) input.FacingError = body.SitFacingError(toward);
            }
            return input;
        }

        /// <summary>
        /// The facts the policy's polite rank reads: a close commander always stands the body (the
        /// supervisor's standing discipline), a speaking player stands it when there is something the
        /// body must do, and speaking quietly keeps whatever else sits. Everything is
        /// real: the open conversation the interaction gate admits, this body's own survival situation.
        /// </summary>
        private void PoliteFacts(ref SitInput input, CompanionSurvival survival)
        {
            float distance = float.NaN;
            // The distance stays NaN when the commander is absent or dead; the first matching
            // player decides.
            foreach (var player in Player.GetAllPlayers()) if (player != null && player.GetPlayerID() == body.Commander && !player.IsDead()) { distance = Vector3.Distance(body.transform.position, player.transform.position); break; }
            input.Speaking = Plugin.IsConversationOpenFor(body);
            // CommanderNear is the wait-purpose stand rule evaluated with nobody speaking.
            input.CommanderNear = PoliteRules.Stand(true, distance, false, false);
            // Only a resting body has urgent business; a waiting body never takes urgentTalk.
            bool urgentTalk = purpose == SitPurpose.Rest && input.Speaking
                              && (survival.RecoveryInProgress || survival.Needs.RequiresRecovery);
            input.PoliteStand = PoliteRules.Stand(purpose == SitPurpose.Wait, distance, input.Speaking, urgentTalk);
        }

        private void Apply(in SitDecision decision, in SitInput input)
        {
            switch (decision.Action)
            {
                case SitAction.Face:
                    // The move direction is zeroed below so the body turns in place.
                    if (purpose == SitPurpose.Wait)
                    {
                        body.SitLookToward(waitFace);
                    }
                    else if (body.Survival.TryRestFireDirection(out Vector3 fireDirection)) body.SitLookToward(fireDirection);
                    body.SetMoveDir(Vector3.zero);
                    break;
                case SitAction.SitDown:
                    body.SetMoveDir(Vector3.zero);
                    // Player waiting prefers an established seat when the commander chose one: mount
                    // means CharacterAnimEvent's emote_sit flag up plus the seat's own attach_animation
                    // entering in the same instant, body held ON the point. A seat refused keeps a ground
                    // wait at whatever spot the body stood on.
                    if (purpose == SitPurpose.Wait && TryMount())
                    {
                        break; // last always records the seat admission, never a silent ground fallback
                    }
                    // The ground sit is also the fallback when a wait seat is refused.
                    body.SitBegin();
                    mount = Mount.Ground;
                    // The seat refusal reason, when there is one, is kept in the status so a
                    // ground sit after a refused seat stays explained.
                    Last = "sit requested on the ground (animator emote_sit); facing error "
                           + (SitRules.Finite(input.FacingError) ? input.FacingError.ToString("0") : "n/a")
                           + (SeatMountReason.Length > 0 ? "; seat not used: " + SeatMountReason : "");
                    break;
                case SitAction.StandUp:
                    // A seat stand goes through Dismount to place the body on a free standing
                    // point.
                    if (mount == Mount.Seat) Dismount();
                    else
                    {
                        body.SitEnd();
                        // A seat flag left from an earlier mount is lowered on a ground stand as
                        // well.
                        if (lastSeatAnimation.Length > 0) body.SeatLower(lastSeatAnimation);
                    }
                    Last = "stand requested: " + decision.Reason;
                    break;
            }
        }

        /// <summary>Body-to-seat distance for the arrival and drift checks.</summary>
        private float SeatDistance()
        {
            // `!mountedChair` catches a destroyed Unity object that is not yet null; NaN goes to
            // the drift check.
            if (mountedChair == null || !mountedChair || mountedChair.m_attachPoint == null) return float.NaN;
            Vector3 attach = mountedChair.m_attachPoint.position, position = body.transform.position;
            float dx = attach.x - position.x, dy = attach.y - position.y, dz = attach.z - position.z;
            // Full 3D distance, unlike the horizontal distance with separate height that admits
            // the mount.
            return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// The player-wait seat mount. The commander's explicit selection wins when valid, subject to
        /// the same use-space, occupancy, break and animator admissions as any seat.
        /// </summary>
        private bool TryMount()
        {
            // Reset on every attempt so a stale refusal is never reported.
            SeatMountReason = "";
            CompanionSeats.SeatChoice? selected = seatChoice;
            Chair chair = selected?.Chair;
            if (chair == null || !chair || chair.m_attachPoint == null)
            {
                SeatMountReason = selected == null ? "no seat was requested" : "the seat is gone";
                return false;
            }
            Transform attach = chair.m_attachPoint;
            string animation = SitMountRules.Animation(chair.m_attachAnimation);
            // The body's spot at mount time becomes the dismount and fault fallback.
            Vector3 approach = body.transform.position;
            float dx = attach.position.x - approach.x, dz = attach.position.z - approach.z;
            // Horizontal distance with height kept apart: attach 3 across and 4 ahead, 1 up gives
            // distance 5, height 1.
            float distance = Mathf.Sqrt(dx * dx + dz * dz);
            float height = attach.position.y - approach.y;
            bool usable = chair.isActiveAndEnabled && IntactSeat(chair);
            // A missing ZNet reads as not solo.
            bool solo = ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0;
            bool supported = body.SeatAnimatorReady(animation);
            bool occupied = CompanionSeats.Taken(chair, body);
            // RefusalOf is given the same arguments so the reason matches the decision.
            if (!SitMountRules.CanMount(distance, height, chair.m_useDistance, supported, occupied, usable, solo))
            {
                SeatMountReason = SitMountRules.RefusalOf(distance, height, chair.m_useDistance, supported, occupied, usable, solo);
                return false;
            }
            mountApproach = approach;
            mountedChair = chair;
            mountAnimation = animation;
            lastSeatAnimation = animation;
            // No ground Sit before the seat: the seat takes the body through its first frames.
            mountedAt = Time.time;
            // Collisions are ignored before the pin so the body is never pushed off the seat on
            // the first frame.
            IgnoreSeatCollisions(chair);
            body.SeatPin(attach.position, attach.rotation);
            body.SeatRaise(animation);
            mount = Mount.Seat;
            Last = "sit ON the seat " + chair.gameObject.name + " (animator " + animation + ", attach " + attach.position.ToString("F2") + ")";
            return true;
        }

        /// <summary>
        /// The chair still stands: a chair whose own WearNTear was destroyed is a deactivated prefab with
        /// its collider and attach point gone, which is indistinguishable from one that never had any, so
        /// damage has to be read from the Piece that owns it.
        /// </summary>
        private static bool IntactSeat(Chair chair)
        {
            var wear = chair.GetComponentInParent<WearNTear>();
            var view = chair.GetComponentInParent<ZNetView>();
            // A chair without WearNTear counts as intact; a missing or invalid ZNetView refuses
            // it.
            return view != null && view.IsValid() && (wear == null || wear.GetHealthPercentage() > 0f);
        }

        /// <summary>Owner-side: re-imposed after every UpdateMotion and at the HoldAfterStep point;
        /// the pose never drifts. A chair that went away while the body sat holds takes it down onto
        /// the approach point instead of pinning it to a spot that is no longer known.</summary>
        private void PinSeated(bool owner)
        {
            if (!owner) return;
            var chair = mountedChair;
            // A gone or disabled chair dismounts, which also ends the seat mount, so the pin stops
            // on its own.
            if (chair == null || !chair || chair.m_attachPoint == null || !chair.isActiveAndEnabled)
            {
                Dismount();
                return;
            }
            body.SeatPin(chair.m_attachPoint.position, chair.m_attachPoint.rotation);
        }

        private void Dismount()
        {
            var chair = mountedChair;
            // The seat animation is lowered before the body is released.
            body.SeatLower(mountAnimation);
            Vector3 chairApproach = mountApproach;
            // The same fallback as a ground rise: when the pre-mount point is filled by then (the commander
            // or another npc settled on it during the seated hold), the body gets the nearest free point of
            // the chair's own cluster instead of standing on top of them, whatever way the stand arrived. The
            // approach point and the chair orientation are the fallbacks when even that cluster is full.
            Vector3 point = chairApproach;
            Quaternion released = body.transform.rotation;
            bool freePoint;
            if (chair != null && chair && chair.m_attachPoint != null)
            {
                // The body stands up facing along the seat's own axis.
                Vector3 axis = chair.m_attachPoint.rotation.eulerAngles;
                // Only the seat's yaw is kept; pitch and roll are dropped so the body stands
                // upright.
                released = Quaternion.Euler(0f, axis.y, 0f);
                freePoint = CompanionSeats.TryStandPoint(chair, chairApproach, out point);
            }
            else freePoint = CompanionSeats.TryStandPoint(null, chairApproach, out point); // chair is gone: place around the approach point too
            if (!freePoint) point = chairApproach; // single fallback for both call paths: never seat-local on the ground
            body.SeatRelease(point, released);
            mount = Mount.None;
            // Collisions are restored later, by TickCore, once the machine is neutral and off the
            // seat.
            mountedChair = null;
            Last = "dismounted onto " + point.ToString("F2")
                   + (freePoint ? "" : " (the pre-mount point: no other free point)");
        }

        private void ReleaseAfterFault()
        {
            if (mount == Mount.Seat)
            {
                body.SeatLower(mountAnimation);
                // A fault skips the free-point search and drops the body straight onto the
                // approach point.
                body.SeatRelease(mountApproach, body.transform.rotation);
            }
            else if (mount == Mount.Ground) body.SitEnd();
            mount = Mount.None;
            mountedChair = null;
            RestoreCollisions();
            // The machine restarts from neutral after a fault.
            session.Reset();
        }

        /// <summary>
        /// Colliders never meet the seat: the body's own collider-to-collider decision is otherwise a puff
        /// with every surface refusing it, which is how a body flies off the seat to the side. The chair's
        /// whole piece is ignored for the mount's duration, generously sized or not: the body is pinned
        /// everywhere, passing through a whole small chair for a few seconds is invisible and far better
        /// than a launched body. Restored on rise, dismount and fault.
        /// </summary>
        private Collider[] bodyColliders, chairColliders;
        private bool collisionsIgnored;
        private void IgnoreSeatCollisions(Chair chair)
        {
            // Any earlier ignore pairs are undone first, so only one chair is ever ignored.
            RestoreCollisions();
            var piece = chair.GetComponentInParent<Piece>();
            bodyColliders = body.GetComponentsInChildren<Collider>();
            // The whole piece is preferred; without a Piece only the chair's own colliders are
            // ignored.
            chairColliders = piece != null ? piece.GetComponentsInChildren<Collider>() : chair.GetComponentsInChildren<Collider>();
            foreach (var bc in bodyColliders)
                foreach (var cc in chairColliders)
                    if (UsableCollider(bc) && UsableCollider(cc)) Physics.IgnoreCollision(bc, cc, true);
            collisionsIgnored = true;
        }
        private void RestoreCollisions()
        {
            if (!collisionsIgnored) return;
            if (bodyColliders != null && chairColliders != null)
                foreach (var bc in bodyColliders)
                    foreach (var cc in chairColliders)
                        if (UsableCollider(bc) && UsableCollider(cc)) Physics.IgnoreCollision(bc, cc, false);
            // Cleared so a second restore does nothing.
            bodyColliders = chairColliders = null;
            collisionsIgnored = false;
        }
        private static bool UsableCollider(Collider collider) => collider != null && collider.enabled && collider.gameObject.activeInHierarchy;

        /// <summary>
        /// The full authority picture in one line: what the body resolved (mount), what its transition
        /// machine believes (phase, last reason), the cycle counters, and the live facts a stand-up is
        /// judged from (reason, animSitting, resting posture).
        /// </summary>
        private void Journal(SitPhase phase, SitStandReason reason)
        {
            // One line per phase change for the diagnostics log.
            var line = "purpose=" + purpose + " mount=" + mount + " phase=" + phase + " sits=" + session.Sits
                       + " stands=" + session.Stands + (reason == SitStandReason.None ? "" : " reason=" + reason)
                       + " animSitting=" + body.IsSitting()
                       + " rest=" + body.Survival.RestingNow;
            CompanionDiagnostics.Record(body, "rest-sit", line);
        }
    }
}
