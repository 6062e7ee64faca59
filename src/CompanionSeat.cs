/*
 * Runs a companion's evening seat routine. Every 0.2 s the network owner decides whether it wants
 * to sit by a burning fire near its stored home. It then scans for chairs around that fire and
 * feeds a BedSleepInput snapshot into a BedSleepSession, whose LieDown and StandUp actions become
 * pinning, collision suppression and an attach animation on the body. The chosen chair is held
 * through a shared lease keyed by chair and body instance IDs, and the lease is dropped when the
 * session goes Inactive or ownership is lost. Tick wraps TickCore so that any exception undoes the
 * body work and suspends the routine for 30 seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.BedSleep;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Все осязаемые части сидения, кроме чистого кода и внешних границ. Чтение мира и
    /// анимации здесь грубые; каждая запись в сеть/мир/анимацию идёт только владельцу ZDO и
    /// только после того, как чистый телодержатель, пространственное правило и лизинг
    /// приняли решение. Любое исключение превращается в короткий аварийный карантин: скин
    /// и коллизии возвращаются, чужого трона не держится.
    /// </summary>
    internal sealed class CompanionSeat
    {
        /// <summary>
        /// TickCore re-evaluates at most once per 0.2 s of accumulated dt, while the pin is
        /// reapplied on every tick.
        /// </summary>
        private const float PollSeconds = 0.2f;
        /// <summary>
        /// Minimum interval between chair scans, which only run while the session is Inactive and
        /// no usable chair is held.
        /// </summary>
        private const double ScanSeconds = 3.0;
        /// <summary>
        /// Cap on chairs gathered per scan; a candidate's Id is its index in chairs, so both lists
        /// are filled in the same order.
        /// </summary>
        private const int MaximumSeats = 16;

        private readonly BedSleepSession session = new BedSleepSession();
        private readonly CompanionHumanoid body;
        private readonly List<Piece> pieces = new List<Piece>(64);
        private readonly List<SeatCandidate> candidates = new List<SeatCandidate>(16);
        private readonly List<Chair> chairs = new List<Chair>(16);
        /// <summary>
        /// Chair from the last successful scan; every use checks both null and Unity's
        /// destroyed-object test because the chair can be removed while held.
        /// </summary>
        private Chair chosen;
        private ZNetView view;
        private float poll;
        private double nextScan;
        /// <summary>
        /// Until this time EvaluateWish reuses cachedHasFire and cachedFire, so a fire that goes
        /// out is noticed up to 2 s late.
        /// </summary>
        private double nextFireScan;
        private bool cachedHasFire;
        private Vector3 cachedFire;
        /// <summary>
        /// lc_last_command as captured while the session is Inactive; a later different value sets
        /// CommandChanged.
        /// </summary>
        private long commandBaseline;
        private bool baselineSet;
        /// <summary>
        /// True from SitDown until StandUp, a fault or loss of ownership; while set, every owner
        /// tick re-pins the body to anchor and rotation.
        /// </summary>
        private bool pinned;
        /// <summary>
        /// Marks that IgnoreCollision is active for every usable pair of bodyColliders and
        /// chairColliders, which RestoreCollisions must reverse.
        /// </summary>
        private bool collisionsIgnored;
        private bool leaseHeld;
        /// <summary>
        /// Unscaled time until which Tick does nothing after an exception.
        /// </summary>
        private float faultUntil;
        /// <summary>
        /// Instance ID of the leased chair, kept so ReleaseLease can return it even after chosen
        /// changes.
        /// </summary>
        private int leasedChair;
        private Vector3 anchor;
        private Vector3 fire;
        private Quaternion rotation;
        private Collider[] bodyColliders;
        private Collider[] chairColliders;
        /// <summary>
        /// Starts at -1 so the first reading only seeds the value and never counts as damage.
        /// </summary>
        private float lastHealth = -1f;
        /// <summary>
        /// Starts far in the past so RecentDamage, a 3 s window, stays false until a real health
        /// drop is seen.
        /// </summary>
        private double lastDamageAt = -100.0;
        /// <summary>
        /// Attach animation of the chosen chair; while empty, AnimLying reads as false and no
        /// attach flag is raised.
        /// </summary>
        private string animatorName = "";

        internal BedSleepPhase Phase { get { return session.Phase; } }
        internal bool HoldsBody { get { return session.HoldsBody; } }
        internal int Sits { get { return session.Sleeps; } }
        internal BedStandReason LastStand { get { return session.LastStand; } }
        /// <summary>
        /// Short note of the latest seat decision, written by ChooseSeat, SitDown and StandUp.
        /// </summary>
        internal string Last { get; private set; } = "";

        internal CompanionSeat(CompanionHumanoid body) { this.body = body; }

        internal string StatusLine
        {
            get
            {
                // LyingDown and Asleep share the sitting text; any other phase gives an empty
                // string, which TickCore uses to skip setting body.Status.
                switch (session.Phase)
                {
                    case BedSleepPhase.Walking: return Text("bed.seat.going");
                    case BedSleepPhase.LyingDown:
                    case BedSleepPhase.Asleep: return Text("bed.seat.sitting");
                    case BedSleepPhase.GettingUp: return Text("bed.seat.rising");
                    default: return "";
                }
            }
        }
        private static string Text(string key)
        {
            // Same call shape as CompanionLocalization.Text(key, ru, en) in the tombstone code;
            // the two BedSleepTexts lookups supply the fallback texts.
            return CompanionLocalization.Text(key,
                BedSleepTexts.Text(key, true), BedSleepTexts.Text(key, false));
        }

        internal bool TryGetWalkTarget(out Vector3 target)
        {
            // A target exists only while Walking toward a live chair with an attach point; the
            // caller walks toward that point's world position.
            target = default;
            if (session.Phase != BedSleepPhase.Walking || chosen == null
                || !chosen || chosen.m_attachPoint == null) return false;
            target = chosen.m_attachPoint.position;
            return true;
        }

        private static bool Intact(Chair chair)
        {
            // A chair is intact only if it is active, has an attach point and sits under a valid
            // network view, taken from its Piece when there is one, else from any parent.
            if (chair == null || !chair.isActiveAndEnabled || chair.m_attachPoint == null) return false;
            var piece = chair.GetComponentInParent<Piece>();
            var pieceView = piece != null
                ? piece.GetComponent<ZNetView>() : chair.GetComponentInParent<ZNetView>();
            if (pieceView == null || !pieceView.IsValid()) return false;
            var wear = chair.GetComponentInParent<WearNTear>();
            // A chair with no WearNTear counts as unbroken; otherwise its health must be above
            // zero.
            return wear == null || wear.GetHealthPercentage() > 0f;
        }

        internal void Tick(float dt)
        {
            if (Time.unscaledTime < faultUntil) return;
            try { TickCore(dt); }
            catch (Exception error)
            {
                // Quarantine length: no ticks run for 30 unscaled seconds.
                faultUntil = Time.unscaledTime + 30f;
                try
                {
                    pinned = false;
                    body.AttachLower(animatorName);
                    RestoreCollisions();
                    session.Reset();
                    ReleaseLease();
                }
                catch (Exception) { /* already faulted; the retry closes the window */ }
                try
                {
                    CompanionDiagnostics.Record(body, "seat-error",
                        error.GetType().Name + ": " + error.Message);
                }
                catch (Exception) { }
            }
        }

        private void TickCore(float dt)
        {
            // A NaN, infinite or non-positive dt would corrupt the poll accumulator, so such ticks
            // are skipped entirely.
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f) return;
            if (view == null) view = body.GetComponent<ZNetView>();
            // The pin alone holds physically, even without the session (recall, transfer):
            // the humanoid skin no longer fights a stale anchor.
            if (pinned && chosen != null && chosen && chosen.m_attachPoint != null
                && view != null && view.IsValid() && view.IsOwner())
                body.BedPin(anchor, rotation);
            // At 60 fps (dt ≈ 0.0167) the decision below runs about every 12 ticks.
            poll += dt;
            if (poll < PollSeconds) return;
            poll = 0f;
            bool owner = view != null && view.IsValid() && view.IsOwner();
            // Non-owners must not write the world. When ownership moves away mid-session, the
            // local session, pin, collisions and lease are all dropped.
            if (!owner)
            {
                if (session.Phase != BedSleepPhase.Inactive)
                {
                    session.Reset();
                    pinned = false;
                    RestoreCollisions();
                    ReleaseLease();
                }
                return;
            }
            double now = Time.timeAsDouble;
            bool eveningSeatEnabled = BedSleepSettings.Enabled && BedSleepSettings.EveningSeat;
            var sleepForFlags = body.BedSleep;
            bool guardHolds = sleepForFlags != null && (sleepForFlags.HoldsBody || sleepForFlags.GuardActive);
            // Because of short-circuiting, fire keeps its previous value whenever EvaluateWish is
            // not called.
            bool routineSleep = eveningSeatEnabled && !guardHolds && EvaluateWish(now, out fire);
            // The animator can still report the attach flag after the wish and session have ended,
            // so the body is not treated as idle while it is raised.
            bool animLying = !string.IsNullOrEmpty(animatorName) && body.AttachFlagRaised(animatorName);
            float health = body.GetHealth();
            // A drop of more than 0.01 since the last poll counts as damage: for example, 50 →
            // 49.5 sets lastDamageAt, and RecentDamage stays true for 3 s.
            if (lastHealth >= 0f && health < lastHealth - 0.01f) lastDamageAt = now;
            lastHealth = health;
            bool idle = !routineSleep && session.Phase == BedSleepPhase.Inactive && !animLying;
            // Idle polls clear the baseline so the next session recaptures it; both cleanup calls
            // do nothing when nothing is held.
            if (idle) { baselineSet = false; RestoreCollisions(); ReleaseLease(); return; }
            long command = view != null && view.IsValid() ? view.GetZDO().GetLong("lc_last_command", 0L) : 0L;
            // The baseline is retaken on every poll while Inactive, so only a command issued after
            // the session left Inactive counts as CommandChanged.
            if (!baselineSet || session.Phase == BedSleepPhase.Inactive)
            { commandBaseline = command; baselineSet = true; }
            // A scan runs only when the current chair is unusable, so a chair that still works
            // from a previous evening is reused without rescanning.
            if (routineSleep && session.Phase == BedSleepPhase.Inactive && now >= nextScan && !ChosenUsable())
            { nextScan = now + ScanSeconds; ChooseSeat(now); }
            var survival = body.Survival;
            bool usable = ChosenUsable();
            Transform attach = usable ? chosen.m_attachPoint : null;
            // The commander and bed fields are fixed to false or NaN. Available also requires zero
            // peer connections, the body's state and survival to be sound, and the animator to
            // know the chair's attach parameter. Moving means at least 0.1 m/s.
            var input = new BedSleepInput
            {
                Now = now,
                RoutineSleep = routineSleep,
                CommanderInBed = false,
                CanSleep = false,
                BedValid = usable,
                Available = eveningSeatEnabled && !guardHolds && body.StateReady
                    && !body.PersistenceError
                    && survival != null && !survival.Failed
                    && !body.IsDead() && usable && body.AttachParameterReady(animatorName)
                    && ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0,
                DistanceToBed = attach != null ? Flat(body.transform.position, attach.position) : float.NaN,
                CommanderToBed = float.NaN,
                Moving = body.GetVelocity().magnitude >= 0.1f,
                AnimLying = animLying,
                Threat = survival != null && survival.Threatened,
                RecentDamage = now - lastDamageAt < 3.0,
                CommandChanged = command != commandBaseline,
                InWater = body.InWater(),
            };
            // Only LieDown and StandUp cause body work here; any other action is left to the
            // session.
            var decision = session.Update(in input);
            switch (decision.Action)
            {
                case BedSleepAction.LieDown: SitDown(); break;
                case BedSleepAction.StandUp: StandUp(); break;
            }
            // The 45 s lease is renewed on every 0.2 s poll while the body is held on a usable
            // chair, so it cannot lapse mid-sit.
            if (session.HoldsBody && usable)
            {
                CompanionBedSleep.Leases.TryAcquire(chosen.GetInstanceID(), body.GetInstanceID(), now, 45d);
                leasedChair = chosen.GetInstanceID();
                leaseHeld = true;
            }
            else if (session.Phase == BedSleepPhase.Inactive) ReleaseLease();
            // Collisions return only after the animator's attach flag has dropped.
            if (session.Phase == BedSleepPhase.Inactive && collisionsIgnored && !animLying)
                RestoreCollisions();
            // The status is written only on ticks that produced an action and only when the phase
            // has text.
            if (decision.Action != BedSleepAction.None && StatusLine.Length > 0)
                body.Status = StatusLine;
        }

        /// <summary>
        /// Horizontal distance that ignores height: (0,5,0) to (3,0,4) gives 5.
        /// </summary>
        private static float Flat(Vector3 from, Vector3 to)
        {
            float dx = from.x - to.x;
            float dz = from.z - to.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private bool ChosenUsable()
        {
            // A chair someone else sits on (IsInUse) is unusable too, which can trigger a rescan
            // or a stand-up.
            return chosen != null && chosen && Intact(chosen) && !chosen.IsInUse();
        }

        // --------------------------------- wish -------------------------------- //

        private bool EvaluateWish(double now, out Vector3 firePosition)
        {
            // The wish needs the RestAtHome right, a valid view, an evening time (or the body
            // already seated) and a finite stored home. SeatRules.Wanted then weighs fire, time,
            // role and commander data.
            firePosition = default;
            if ((body.RoutineRights & RoutinePermissions.RestAtHome) == 0) return false;
            var env = EnvMan.instance;
            if (env == null || view == null || !view.IsValid()) return false;
            float dayFraction = env.GetDayFraction();
            bool sitting = session.HoldsBody;
            // At dayFraction 0.5, a body that is not seated gets false unless InRestStart says
            // otherwise; a seated body skips this gate and leaves the decision to SeatRules.
            if (!sitting && dayFraction < 0.62f && !DailyRoutineRules.InRestStart(dayFraction)) return false;
            var zdo = view.GetZDO();
            // The NaN default makes a missing home fail FinitePosition.
            Vector3 home = zdo.GetVec3("lc_home", new Vector3(float.NaN, float.NaN, float.NaN));
            if (!zdo.GetBool("lc_has_home", false)
                || !BuildingPlan.FinitePosition(home.x, home.y, home.z)) return false;
            var commander = Player.m_localPlayer;
            // Commander distance is measured only when the local player is alive and is this
            // companion's commander; otherwise it is NaN.
            bool commanderHome = commander != null && !commander.IsDead()
                && commander.GetPlayerID() == body.Commander;
            if (now >= nextFireScan)
            {
                nextFireScan = now + 2.0;
                cachedHasFire = TryBurningFire(home, out cachedFire);
            }
            bool hasFire = cachedHasFire;
            firePosition = cachedFire;
            var mode = body.Mode;
            var ai = body.GetComponent<CompanionAI>();
            // Enabled and Permitted are fixed true because the feature flags and rights are
            // checked before this point. IdleRole needs Follow, Stay or Guard with no order owning
            // the body, and SecondsSincePlayerCommand is 0 without a CompanionAI.
            var settings = new SeatWishInput
            {
                Enabled = true,
                Permitted = true,
                DayFraction = dayFraction,
                TimeSkipping = env.IsTimeSkipping(),
                HasFire = hasFire,
                HasOwnBed = body.BedSleep != null && body.BedSleep.ClaimedBed != null,
                IdleRole = (mode == CompanionMode.Follow || mode == CompanionMode.Stay || mode == CompanionMode.Guard)
                    && (ai == null || !ai.OrderOwnsBody),
                BedSessionHolds = false,
                Sitting = sitting,
                CommanderDistanceToHome = commanderHome
                    ? Vector3.Distance(commander.transform.position, home) : float.NaN,
                SecondsSincePlayerCommand = ai != null ? ai.BedSecondsSinceCommand : 0f,
            };
            return SeatRules.Wanted(in settings);
        }

        private bool TryBurningFire(Vector3 home, out Vector3 position)
        {
            // Shares the pieces buffer with ChooseSeat, so each clears it first. Among burning
            // fireplaces within 20 m of home, it picks the one nearest the body: with fires 5 m
            // and 12 m away, the 5 m one wins.
            position = default;
            pieces.Clear();
            Piece.GetAllPiecesInRadius(home, 20f, pieces);
            float best = float.MaxValue;
            bool found = false;
            foreach (var piece in pieces)
            {
                if (piece == null) continue;
                var fireplace = piece.GetComponent<Fireplace>();
                if (fireplace == null || !fireplace.IsBurning()) continue;
                float distance = Vector3.Distance(piece.transform.position, body.transform.position);
                if (distance < best)
                { best = distance; position = piece.transform.position; found = true; }
            }
            return found;
        }

        private void ChooseSeat(double now)
        {
            // Gathers chairs within 7 m of the last fire position, marking each as valid, in use
            // or leased to another body, then lets SeatRules.Choose pick one.
            candidates.Clear();
            chairs.Clear();
            pieces.Clear();
            Piece.GetAllPiecesInRadius(fire, 7f, pieces);
            foreach (var piece in pieces)
            {
                if (piece == null) continue;
                foreach (var candidate in piece.GetComponentsInChildren<Chair>())
                {
                    if (chairs.Count >= MaximumSeats) break;
                    if (candidate == null || candidate.m_attachPoint == null) continue;
                    var point = candidate.m_attachPoint.position;
                    candidates.Add(new SeatCandidate
                    {
                        Id = chairs.Count,
                        X = point.x,
                        Y = point.y,
                        Z = point.z,
                        Valid = Intact(candidate),
                        InUse = candidate.IsInUse(),
                        Reserved = CompanionBedSleep.Leases.HeldByOther(candidate.GetInstanceID(),
                            body.GetInstanceID(), now),
                    });
                    chairs.Add(candidate);
                }
            }
            var here = body.transform.position;
            var decision = SeatRules.Choose(candidates, fire.x, fire.z, here.x, here.z);
            if (!decision.Found)
            {
                // With no candidate, chosen is cleared and the next scan waits ScanSeconds.
                chosen = null;
                Last = "no free seat by the fire";
                return;
            }
            var selected = chairs[decision.Id];
            // If another body wins the lease, chosen stays as it was (already unusable) and the
            // next scan still waits ScanSeconds.
            if (!CompanionBedSleep.Leases.TryAcquire(selected.GetInstanceID(), body.GetInstanceID(), now, 45d))
            {
                Last = "the seat is leased by another companion";
                return;
            }
            chosen = selected;
            animatorName = selected.m_attachAnimation ?? "";
            leasedChair = selected.GetInstanceID();
            leaseHeld = true;
            Last = "seat chosen: " + decision;
        }

        // ---------------------------- body work ---------------------------- //

        private void SitDown()
        {
            // Anchor and rotation are captured once here and reused by every re-pin until StandUp.
            if (chosen == null || !chosen || chosen.m_attachPoint == null) return;
            anchor = chosen.m_attachPoint.position;
            rotation = chosen.m_attachPoint.rotation;
            // Any earlier ignored pairs are undone before the collider arrays are overwritten;
            // otherwise they could never be restored.
            RestoreCollisions();
            bodyColliders = body.GetComponentsInChildren<Collider>();
            // All colliders of the chair's whole Piece are taken when there is one, so the body
            // can overlap the entire seat structure.
            chairColliders = chosen.GetComponentInParent<Piece>() != null
                ? chosen.GetComponentInParent<Piece>().GetComponentsInChildren<Collider>()
                : chosen.GetComponentsInChildren<Collider>();
            foreach (var bodyCollider in bodyColliders)
                foreach (var chairCollider in chairColliders)
                    if (Usable(bodyCollider) && Usable(chairCollider))
                        Physics.IgnoreCollision(bodyCollider, chairCollider, true);
            collisionsIgnored = true;
            // Movement is zeroed and the body pinned before the attach flag is raised, so the
            // animation starts from the anchor.
            body.SetMoveDir(Vector3.zero);
            body.BedPin(anchor, rotation);
            pinned = true;
            body.AttachRaise(animatorName);
            Last = "sit requested (animator " + animatorName + ")";
        }

        private void StandUp()
        {
            // Lowering the flag starts the animator's get-up; collisions stay ignored until
            // TickCore sees the flag drop.
            body.AttachLower(animatorName);
            if (pinned)
            {
                pinned = false;
                // While GettingUp, the animator owns the skin; the pin releases only now.
                if (chosen != null && chosen && chosen.m_attachPoint != null)
                    body.BedPin(chosen.m_attachPoint.TransformPoint(chosen.m_detachOffset), rotation);
            }
            Last = "stand requested: " + session.LastStand;
        }

        private void RestoreCollisions()
        {
            // Colliders that were disabled or deactivated since SitDown are skipped; the arrays
            // are cleared either way.
            if (!collisionsIgnored) return;
            if (bodyColliders != null && chairColliders != null)
                foreach (var bodyCollider in bodyColliders)
                    foreach (var chairCollider in chairColliders)
                        if (Usable(bodyCollider) && Usable(chairCollider))
                            Physics.IgnoreCollision(bodyCollider, chairCollider, false);
            bodyColliders = null;
            chairColliders = null;
            collisionsIgnored = false;
        }

        private static bool Usable(Collider collider)
        {
            return collider != null && collider.enabled && collider.gameObject.activeInHierarchy;
        }

        private void ReleaseLease()
        {
            // Safe to call repeatedly: it releases only when a lease is recorded, by this body's
            // ID.
            if (!leaseHeld) return;
            CompanionBedSleep.Leases.Release(leasedChair, body.GetInstanceID());
            leaseHeld = false;
        }
    }
}
