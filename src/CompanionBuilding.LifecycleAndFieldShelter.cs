/*
 * Keeps a companion's building work consistent with the world and with saved state. It checks
 * placed pieces against planned parts, moves the plan through blocked, suspended, resumed and
 * cancelled states, and settles half-finished parts after a cancel using inventory fingerprints.
 * It records each confirmed part as a memory event, retrying from Update until every event is
 * stored. It also runs the field-shelter flow, which plans and starts a roof session around a
 * crafting station, and answers rest-fire weather checks. Each state change is persisted with
 * Flush before anything depends on it, so a reload sees the same plan the companion acted on.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionBuilding : MonoBehaviour
    {
        /// <summary>
        /// Succeeds only when the piece matches the part and is still standing and supported. It
        /// must match the prefab name with "(Clone)" stripped, sit within 0.1 of the stored
        /// position, be within 2 degrees of the stored yaw, and have the commander as its creator.
        /// The local ZNetView must own it, its health must be above zero, and both support checks
        /// must pass. Each failure leaves a localized reason in the out parameter.
        /// </summary>
        private bool VerifyExisting(
            BuildingPart part,
            Piece piece,
            out string reason)
        {
            reason = "";
            // For example, a piece 0.05 off and turned 1.5 degrees passes this test, while one 0.2
            // off fails it as a part mismatch.
            if (piece.name.Replace("(Clone)", "") != part.Prefab
                || Vector3.Distance(piece.transform.position, Position(part)) > 0.1f
                || Quaternion.Angle(
                    piece.transform.rotation,
                    Quaternion.Euler(0f, part.Yaw, 0f)
                ) > 2f
                || piece.GetCreator() != body.Commander)
            {
                reason = BuildingLiveText.Get("bld.reason.part_mismatch");
                return false;
            }
            var wear = piece.GetComponent<WearNTear>();
            // Support can only be checked when a WearNTear is present and both support members are
            // available, so their absence counts as a destroyed part rather than an error.
            if (wear == null
                || !piece.GetComponent<ZNetView>().IsOwner()
                || wear.GetHealthPercentage() <= 0f
                || UpdateSupport == null
                || HaveSupport == null)
            {
                reason = BuildingLiveText.Get("bld.reason.part_destroyed");
                return false;
            }
            // The support state is refreshed first, so HaveSupport reports the piece's current
            // support rather than a value computed earlier.
            UpdateSupport.Invoke(wear, null);
            if (!(bool)HaveSupport.Invoke(wear, null))
            {
                reason = BuildingLiveText.Get("bld.reason.support_unconfirmed");
                return false;
            }
            string supportReason;
            // The last gate is keyed by the network object's uid, and StructureGuard supplies its
            // own reason on refusal.
            if (!StructureGuard.RealSupportAcceptable(
                wear,
                piece.GetComponent<ZNetView>().GetZDO().m_uid.ToString(),
                out supportReason))
            {
                reason = supportReason;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the world position from the part's stored X, Y and Z, with no ground snapping.
        /// </summary>
        private static Vector3 Position(BuildingPart part)
        {
            return new Vector3(part.X, part.Y, part.Z);
        }

        /// <summary>
        /// Reports false with height 0 when no ZoneSystem exists yet; otherwise it returns what
        /// GetGroundHeight returns.
        /// </summary>
        private static bool Ground(Vector3 position, out float height)
        {
            height = 0f;
            return ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(position, out height);
        }

        /// <summary>
        /// Fingerprint of the companion's current inventory. It is compared with the hashes stored
        /// before and after paying for a part, to tell whether materials were spent.
        /// </summary>
        private string InventoryHash()
        {
            return Hash(body.CaptureInventoryBytes());
        }

        /// <summary>
        /// Returns SHA-256 as 64 lowercase hex characters, or an empty string for null input.
        /// </summary>
        private static string Hash(byte[] value)
        {
            if (value == null)
            {
                return "";
            }
            using (var sha = SHA256.Create())
            {
                // BitConverter writes bytes as "AB-CD-…", so the dashes are removed and the case
                // lowered to give a compact, stable form for comparison.
                return BitConverter.ToString(sha.ComputeHash(value))
                    .Replace("-", "")
                    .ToLowerInvariant();
            }
        }

        /// <summary>
        /// Does nothing without a plan, or when the plan is terminal and has no unresolved
        /// operations. A terminal plan that still has pending operations can therefore still
        /// receive a blocking reason.
        /// </summary>
        public void MarkBlocked(string reason)
        {
            if (plan == null
                || plan.IsTerminal && !plan.HasUnresolvedOperations)
            {
                return;
            }
            // A cancelled plan keeps its Cancelled status, but still records the blocking reason
            // so unresolved parts stay explained.
            if (plan.Status != BuildingStatus.Cancelled)
            {
                plan.Status = BuildingStatus.Blocked;
            }
            // Reasons are cut to 256 characters before they are stored and logged.
            plan.Reason = Limit(reason);
            plan.Record("blocked " + plan.Reason);
            NoteStructureBlocked(plan.Reason);
            Flush();
        }

        /// <summary>
        /// Only an Active plan can be suspended; any other status, or no plan, is ignored.
        /// </summary>
        public void Suspend(string reason)
        {
            if (plan?.Status != BuildingStatus.Active)
            {
                return;
            }
            plan.Status = BuildingStatus.Suspended;
            plan.Reason = Limit(reason);
            plan.Record("suspended " + plan.Reason);
            NoteStructureSuspended(plan.Reason);
            Flush();
        }

        /// <summary>
        /// A resumable structure session takes priority and is resumed instead. Otherwise only an
        /// owned, loaded, locally interactable Blocked or Suspended plan resumes. It sets recovery
        /// and reverifyPending so parts are checked again before work continues, and it returns
        /// whether the state was persisted.
        /// </summary>
        public bool Resume()
        {
            if (StructureResumable)
            {
                return ResumeStructure(false);
            }
            // Because && binds tighter than ||, the last two clauses together reject any status
            // other than Blocked or Suspended.
            if (!Owned
                || !body.CanInteractLocally()
                || !EnsureLoaded()
                || PersistenceError
                || plan == null
                || plan.Status != BuildingStatus.Blocked
                && plan.Status != BuildingStatus.Suspended)
            {
                return false;
            }
            // A plan whose Elapsed exceeds 600, or that has any Lost part, stays stopped. Lost
            // parts come from a failed confirmation and are not retried.
            if (plan.Elapsed > 600f
                || plan.Parts.Any(p => p.Status == BuildingPartStatus.Lost))
            {
                return false;
            }
            plan.Status = BuildingStatus.Active;
            plan.Reason = "";
            recovery = true;
            reverifyPending = true;
            ResetStandingWatch();
            return Flush();
        }

        /// <summary>
        /// Unlike Resume, this needs no local-interaction check and accepts only Suspended plans
        /// that pass CanResume. It also notes the resume on the structure side.
        /// </summary>
        public bool ResumeAfterInterruption()
        {
            if (!Owned
                || !EnsureLoaded()
                || PersistenceError
                || plan?.Status != BuildingStatus.Suspended
                || !CanResume)
            {
                return false;
            }
            plan.Status = BuildingStatus.Active;
            plan.Reason = "";
            plan.Record("safe resume after interruption");
            recovery = true;
            reverifyPending = true;
            ResetStandingWatch();
            NoteStructureResumed();
            return Flush();
        }

        /// <summary>
        /// The structure session is cancelled first, whatever the ownership. The plan itself is
        /// only marked Cancelled when it is owned, interactable and not already terminal, and
        /// nothing already built is demolished or refunded.
        /// </summary>
        public void Cancel()
        {
            CancelStructure("cancelled by the commander");
            if (!Owned
                || !body.CanInteractLocally()
                || plan == null
                || plan.IsTerminal)
            {
                return;
            }
            plan.Status = BuildingStatus.Cancelled;
            plan.Reason = BuildingLiveText.Get("bld.reason.cancelled");
            plan.Record("cancelled; no demolition/refund");
            Flush();
        }

        /// <summary>
        /// Settles parts left in Prepared, Paid or Placed after a cancel, without placing or
        /// removing anything. Each part's stored inventory hashes, the current hash, and whether
        /// its piece exists (1 or 0) decide its fate. Unpaid intents revert to Planned, and
        /// existing pieces are verified and confirmed. Anything else leaves the plan's reason as
        /// cancelled-unresolved. An exception stores its message as the reason and still flushes.
        /// </summary>
        private void ResolveCancelledWithoutMutation()
        {
            try
            {
                for (int index = 0; index < plan.Parts.Count; index++)
                {
                    var part = plan.Parts[index];
                    if (part.Status != BuildingPartStatus.Prepared
                        && part.Status != BuildingPartStatus.Paid
                        && part.Status != BuildingPartStatus.Placed)
                    {
                        continue;
                    }
                    var piece = FindPiece(index);
                    var decision = BuildingRecovery.Decide(
                        part.Status,
                        part.BeforeInventoryHash,
                        part.AfterInventoryHash,
                        InventoryHash(),
                        piece != null ? 1 : 0
                    );
                    // Undoing an unpaid intent means clearing both hashes, so a later attempt
                    // starts from a fresh fingerprint.
                    if (decision == BuildingRecoveryDecision.RetryUnpaid)
                    {
                        part.Status = BuildingPartStatus.Planned;
                        part.BeforeInventoryHash = "";
                        part.AfterInventoryHash = "";
                        plan.Record("cancelled unpaid intent settled");
                        continue;
                    }
                    if (decision == BuildingRecoveryDecision.VerifyExisting
                        && piece != null)
                    {
                        // The found piece's network uid is saved first, so VerifyPart and the
                        // structure records refer to that exact object.
                        part.ObjectId = piece.GetComponent<ZNetView>()
                            .GetZDO().m_uid.ToString();
                        string reason;
                        // A Placed part must also be at least 2.5 after placedAt, measured in
                        // Time.time. For example, with placedAt at 10.0 a pass at 11.0 leaves the
                        // part unresolved, and a pass at 12.5 can confirm it.
                        if (VerifyPart(part, out reason)
                            && (part.Status != BuildingPartStatus.Placed
                                || Time.time - placedAt >= 2.5f))
                        {
                            ConfirmVerifiedPart(
                                index,
                                "cancelled existing placement verified "
                            );
                            continue;
                        }
                    }
                    // This is reached when the decision was neither case or verification failed.
                    // The part keeps its status, so a later pass can settle it.
                    plan.Reason = BuildingLiveText.Get(
                        "bld.reason.cancelled_unresolved"
                    );
                }
                Flush();
            }
            catch (Exception exception)
            {
                plan.Reason = Limit(BuildingLiveText.Format(
                    "bld.reason.cancel_reconcile",
                    exception.Message
                ));
                Flush();
            }
        }

        /// <summary>
        /// Keeps at most the first 256 characters; a 300-character reason loses its last 44.
        /// </summary>
        private static string Limit(string value)
        {
            return value.Length <= 256 ? value : value.Substring(0, 256);
        }

        /// <summary>
        /// Stamps the confirmation time and memory description once, and only for Confirmed parts.
        /// A nonzero ConfirmedUtcTicks is what later marks the part as owing a memory event, so
        /// calling this again changes nothing.
        /// </summary>
        private void CapturePartReceipt(int index)
        {
            var part = plan.Parts[index];
            if (part.Status != BuildingPartStatus.Confirmed
                || part.ConfirmedUtcTicks != 0L)
            {
                return;
            }
            part.ConfirmedUtcTicks = DateTime.UtcNow.Ticks;
            part.MemoryDescription = BuildingMemoryReceipt.PartDescription(
                plan,
                index
            );
        }

        /// <summary>
        /// Verifies once more before trusting the part. A failure marks it Lost and blocks the plan
        /// with a no-repeat note, and Resume then refuses. On success the part is confirmed,
        /// stamped and registered, and the operation id is logged. Memory delivery runs only if the
        /// Flush succeeded, because &amp;&amp; short-circuits.
        /// </summary>
        private bool ConfirmVerifiedPart(int index, string message)
        {
            var part = plan.Parts[index];
            string reason;
            if (!VerifyPart(part, out reason))
            {
                part.Status = BuildingPartStatus.Lost;
                MarkBlocked(reason + BuildingLiveText.Get("bld.reason.no_repeat"));
                return false;
            }
            part.Status = BuildingPartStatus.Confirmed;
            CapturePartReceipt(index);
            RecordStructure(index, part);
            plan.Record(message + plan.OperationId(index));
            return Flush() && TryDeliverMemory();
        }

        /// <summary>
        /// Best-effort bookkeeping after a confirmation. Parts without an object id, or whose piece
        /// has no WearNTear, are skipped. Any exception is swallowed so a registration or
        /// calibration problem cannot undo the confirmation.
        /// </summary>
        private void RecordStructure(int index, BuildingPart part)
        {
            try
            {
                if (part.ObjectId.Length == 0)
                {
                    return;
                }
                var piece = FindPiece(index);
                var wear = piece != null
                    ? piece.GetComponent<WearNTear>()
                    : null;
                if (wear == null)
                {
                    return;
                }
                // Registration happens only when a CompanionStructureCare component is attached;
                // the plan id groups the pieces of one build.
                GetComponent<CompanionStructureCare>()?.Register(
                    part.ObjectId,
                    part.Prefab,
                    Position(part),
                    plan.Id
                );
                // Calibration text is recorded only when StructureGuard returns something
                // non-empty.
                var calibration = StructureGuard.Calibrate(
                    wear,
                    part.ObjectId,
                    FindHammer(part)
                );
                if (calibration.Length > 0)
                {
                    plan.Record(calibration);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Structure templates settle memory through their own path. For other plans it returns
        /// true when nothing is pending, and false if ownership or persistence is lacking or a
        /// Flush fails. It also returns false at the first event that cannot be stored, leaving the
        /// rest for Update to retry.
        /// </summary>
        private bool TryDeliverMemory()
        {
            if (plan != null && plan.Template == BuildingTemplate.Structure)
            {
                return SettleStructureMemory();
            }
            if (plan == null || !plan.HasPendingMemory)
            {
                return true;
            }
            if (!Owned || PersistenceError)
            {
                return false;
            }
            // The confirmed state is saved before any event is sent, so an event never refers to a
            // part that a reload would not show as confirmed.
            if (!Flush())
            {
                return false;
            }
            var dialogue = GetComponent<CompanionDialogue>();
            if (dialogue == null)
            {
                return false;
            }
            for (int index = 0; index < plan.Parts.Count; index++)
            {
                var part = plan.Parts[index];
                // Zero ticks means the part was never confirmed; MemoryRecorded skips parts
                // already delivered.
                if (part.ConfirmedUtcTicks == 0L || part.MemoryRecorded)
                {
                    continue;
                }
                if (!BuildingMemoryReceipt.HasPartEvidence(part)
                    || !dialogue.EnsureVerifiedGameEvent(
                        BuildingMemoryReceipt.PartId(plan, index),
                        MemoryGameEvent.WorkCompleted,
                        plan.Commander,
                        part.MemoryDescription))
                {
                    return false;
                }
                // Each part is flagged and flushed one at a time. A failure partway through keeps
                // the progress already made, and EnsureVerifiedGameEvent is keyed by the part id.
                part.MemoryRecorded = true;
                if (!Flush())
                {
                    return false;
                }
            }
            // The completion event is sent only once CompletedUtcTicks is set, after all pending
            // part events have been delivered.
            if (plan.CompletedUtcTicks > 0L && !plan.CompletionMemoryRecorded)
            {
                if (!BuildingMemoryReceipt.HasCompletionEvidence(plan)
                    || !dialogue.EnsureVerifiedGameEvent(
                        BuildingMemoryReceipt.CompletionId(plan),
                        MemoryGameEvent.WorkCompleted,
                        plan.Commander,
                        plan.CompletionMemoryDescription))
                {
                    return false;
                }
                plan.CompletionMemoryRecorded = true;
                if (!Flush())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each frame it ticks only the subsystems whose state exists: camp handoff, camp idle,
        /// search, session watches and exit pickup. It then expires an owned preview. Pending
        /// memory events are retried every 2 seconds while the companion is owned, loaded,
        /// state-ready and free of persistence errors.
        /// </summary>
        private void Update()
        {
            if (campHandoff != null)
            {
                CampHandoffUpdate(Time.deltaTime);
            }
            if (campActive)
            {
                CampIdleWatch();
            }
            if (search != null)
            {
                StepSearch();
            }
            if (session != null)
            {
                TripWatchTick();
            }
            // Session is read again, so StructureRecheckTick is skipped if TripWatchTick left it
            // null.
            if (session != null)
            {
                StructureRecheckTick();
            }
            if (exitPickupLeft.Count > 0)
            {
                ExitPickupTick();
            }
            if (plan != null
                && plan.Status == BuildingStatus.Preview
                && loaded
                && !PersistenceError
                && Owned)
            {
                // Persists only when ExpirePreview reports that it changed the plan.
                if (plan.ExpirePreview(DateTime.UtcNow.Ticks))
                {
                    Flush();
                }
            }
            if (!Owned
                || !loaded
                || !body.StateReady
                || PersistenceError
                || plan?.HasPendingMemory != true)
            {
                return;
            }
            memoryRetryTimer -= Time.deltaTime;
            if (memoryRetryTimer <= 0f)
            {
                // The timer is reset before the attempt, so a failing delivery is tried again 2
                // seconds later rather than every frame.
                memoryRetryTimer = 2f;
                TryDeliverMemory();
            }
        }

        /// <summary>
        /// For an owned preview, draws a label 0.3 above each part, numbered from 1 with its
        /// prefab. Points with screen z at or below zero lie behind the camera and are skipped, as
        /// are points UiHudRules does not map into GUI space.
        /// </summary>
        private void OnGUI()
        {
            if (plan == null
                || plan.Status != BuildingStatus.Preview
                || !Owned
                || Camera.main == null)
            {
                return;
            }
            for (int index = 0; index < plan.Parts.Count; index++)
            {
                var camera = Camera.main;
                var screen = camera.WorldToScreenPoint(
                    Position(plan.Parts[index]) + Vector3.up * 0.3f
                );
                float x, y;
                if (screen.z > 0f
                    && UiHudRules.ScreenToGui(
                        screen.x,
                        screen.y,
                        camera.pixelWidth,
                        camera.pixelHeight,
                        Screen.width,
                        Screen.height,
                        out x,
                        out y))
                {
                    // The 160 by 24 box starts 60 to the left of the projected point.
                    GUI.Label(
                        new Rect(x - 60f, y, 160f, 24f),
                        "Preview " + (index + 1) + ": " + plan.Parts[index].Prefab
                    );
                }
            }
        }

        /// <summary>
        /// Saves one last time when the component goes away, but never over a state that failed to
        /// load or save.
        /// </summary>
        private void OnDestroy()
        {
            if (loaded && !PersistenceError)
            {
                Flush();
            }
        }

        /// <summary>
        /// Picks the localized text for the key, with Russian and English fallbacks, and formats
        /// the arguments with the invariant culture.
        /// </summary>
        private static string FieldShelterText(string key, params object[] args)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                CompanionLocalization.Text(
                    key,
                    FieldShelterTexts.Ru(key),
                    FieldShelterTexts.En(key)
                ),
                args
            );
        }

        /// <summary>
        /// The session belongs to this station only when it is the field-shelter campaign and its
        /// origin lies less than 6 from the station, measured on x and z.
        /// </summary>
        private bool FieldShelterSessionAt(CraftingStation station)
        {
            var position = station.transform.position;
            return session != null
                && session.CampaignId == FieldShelterCampaignId
                && session.OriginDistanceTo(position.x, position.z) < 6f;
        }

        /// <summary>
        /// Identical text is logged at most once every 30 seconds of Time.time; a logging failure
        /// is ignored.
        /// </summary>
        private void LogShelter(string text)
        {
            if (text == fieldShelterLogged
                && Time.time - fieldShelterLoggedAt < 30f)
            {
                return;
            }
            fieldShelterLogged = text;
            fieldShelterLoggedAt = Time.time;
            try
            {
                Debug.Log("LC_FIELD_SHELTER " + text);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The body status always shows the text, cut to 400 characters, and it is always offered
        /// to the log. The commander is told only when the text differs or 60 seconds have passed
        /// since the same text was told.
        /// </summary>
        private void SayFieldShelter(string text)
        {
            body.Status = text.Length > 400 ? text.Substring(0, 400) : text;
            LogShelter(text);
            if (text == fieldShelterTold
                && Time.time - fieldShelterToldAt < 60f)
            {
                return;
            }
            fieldShelterTold = text;
            fieldShelterToldAt = Time.time;
            try
            {
                body.TellCommander(text);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only a non-terminal field-shelter session is cancelled, so other campaigns are left
        /// running; errors are swallowed.
        /// </summary>
        internal void CancelFieldShelterIfOurs(string reason)
        {
            try
            {
                if (session != null
                    && session.CampaignId == FieldShelterCampaignId
                    && !session.IsTerminal)
                {
                    CancelStructure(reason);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Decides each call what the companion should do about a roofless crafting station,
        /// filling move, destination, stop distance and status. An active session here is driven
        /// through Evaluate. A station with a roof reports Done or NotNeeded. Otherwise it refuses
        /// when blocked, busy or out of attempts, or else plans a shelter and starts an approved
        /// session. Any exception becomes Refused with the exception named in the status.
        /// </summary>
        internal FieldShelterStep DriveFieldShelter(
            CraftingStation station,
            float dt,
            out bool move,
            out Vector3 destination,
            out float stopDistance,
            out string status)
        {
            // Defaults mean stand still at the current position with a 0.5 stop distance and no
            // status.
            move = false;
            destination = transform.position;
            stopDistance = 0.5f;
            status = "";
            try
            {
                if (!station)
                {
                    status = FieldShelterText("fieldshelter.unsupported", "?");
                    return FieldShelterStep.Refused;
                }
                var stationName = FieldShelterNative.StationName(station);
                var roofMissing = FieldShelterNative.RoofMissing(station);
                var current = FieldShelterSessionAt(station) ? session : null;
                if (!Owned
                    || !EnsureLoaded()
                    || PersistenceError
                    || SessionPersistenceError)
                {
                    status = Summary;
                    // When state cannot be used, a station that needs a roof is refused and any
                    // other station needs nothing.
                    return roofMissing
                        ? FieldShelterStep.Refused
                        : FieldShelterStep.NotNeeded;
                }
                if (current != null && current.IsActive)
                {
                    string evaluated;
                    // A non-positive dt is replaced by 0.02, so the session still advances.
                    move = Evaluate(
                        dt > 0f ? dt : 0.02f,
                        out destination,
                        out evaluated
                    );
                    status = evaluated;
                    if (current.IsTerminal)
                    {
                        return FieldShelterStep.Done;
                    }
                    if (current.Phase == BuildSessionPhase.Blocked)
                    {
                        status = FieldShelterText(
                            "fieldshelter.blocked",
                            current.Reason.Length > 0 ? current.Reason : evaluated
                        );
                        SayFieldShelter(status);
                        return FieldShelterStep.Refused;
                    }
                    status = FieldShelterText(
                        "fieldshelter.working",
                        stationName,
                        current.Done,
                        current.Total
                    );
                    body.Status = status;
                    return FieldShelterStep.Working;
                }
                // Built means a field-shelter session here has already completed; a roof still
                // missing after that counts against the attempt limit.
                var built = current != null
                    && current.Phase == BuildSessionPhase.Completed;
                if (!roofMissing)
                {
                    status = built ? FieldShelterText("fieldshelter.done", stationName) : "";
                    return built
                        ? FieldShelterStep.Done
                        : FieldShelterStep.NotNeeded;
                }
                // A station that crafts without a roof never needs a shelter, even when
                // RoofMissing reports none.
                if (!station.m_craftRequireRoof)
                {
                    return FieldShelterStep.NotNeeded;
                }
                // Attempts are counted per station object instance, and each started session adds
                // one.
                var stationId = station.GetInstanceID();
                int attempts;
                fieldShelterAttempts.TryGetValue(stationId, out attempts);
                // At two or more attempts, a station that stays roofless after a finished shelter
                // is reported as a failed build.
                if (built && attempts >= 2)
                {
                    status = FieldShelterText("fieldshelter.built_failed", stationName);
                    SayFieldShelter(status);
                    return FieldShelterStep.Refused;
                }
                if (current != null
                    && (current.Phase == BuildSessionPhase.Blocked
                        || current.Phase == BuildSessionPhase.Paused))
                {
                    status = FieldShelterText(
                        "fieldshelter.blocked",
                        current.Reason.Length > 0 ? current.Reason : Summary
                    );
                    SayFieldShelter(status);
                    return FieldShelterStep.Refused;
                }
                if (attempts >= 2)
                {
                    status = FieldShelterText("fieldshelter.built_failed", stationName);
                    SayFieldShelter(status);
                    return FieldShelterStep.Refused;
                }
                // Refuses while a search, another unfinished session, or a plan that cannot be
                // replaced is in progress; only the body status is updated, without telling the
                // commander.
                if (search != null
                    || session != null && !session.IsTerminal
                    || plan != null && !plan.CanReplace)
                {
                    status = FieldShelterText("fieldshelter.busy", stationName);
                    body.Status = status;
                    return FieldShelterStep.Refused;
                }
                var catalog = NativeArchCatalog.Current();
                if (catalog == null || catalog.All.Count == 0)
                {
                    status = FieldShelterText("fieldshelter.no_pieces");
                    SayFieldShelter(status);
                    return FieldShelterStep.Refused;
                }
                // The companion's build right is passed to the request and also logged, so a
                // refusal can be traced to it.
                var mayBuild = CampaignRightsAccess.Read(body)
                    .HasFlag(CampaignRights.Build);
                string refusal;
                var request = FieldShelterNative.Request(
                    body,
                    station,
                    catalog,
                    mayBuild,
                    out refusal
                );
                // A second try after a completed shelter reuses the old axis, cross, pitch, origin
                // and yaw, and asks for 0.86 cover, so the new design extends the same frame.
                if (request != null && built && current != null)
                {
                    request.RequiredCover = 0.86;
                    request.LockFrame = true;
                    request.LockAxis = current.Spec.Axis;
                    request.LockCross = current.Spec.Cross;
                    request.LockPitch = current.Spec.Pitch;
                    request.LockOriginX = current.OriginX;
                    request.LockOriginZ = current.OriginZ;
                    request.LockYawDegrees = current.YawDegrees;
                }
                if (request == null)
                {
                    status = FieldShelterText("fieldshelter.unsupported", stationName)
                        + " (" + refusal + ")";
                    CompanionDiagnostics.Record(
                        body,
                        "field-shelter",
                        "request refused: " + refusal
                    );
                    SayFieldShelter(status);
                    return FieldShelterStep.Refused;
                }
                var result = FieldShelterPlanner.Plan(request);
                CompanionDiagnostics.Record(
                    body,
                    "field-shelter",
                    result.Outcome + " " + result.Detail
                    + " generated=" + result.CandidatesGenerated
                    + " validated=" + result.CandidatesValidated
                );
                int wood;
                // One diagnostic line with the outcome, candidate counts, cost, station details,
                // wood, hammer readiness, catalog size and up to 12 excluded and 16 unknown
                // pieces.
                LogShelter(
                    "plan outcome=" + result.Outcome
                    + " detail=" + result.Detail
                    + " generated=" + result.CandidatesGenerated
                    + " validated=" + result.CandidatesValidated
                    + " cost=" + string.Join(
                        ",",
                        result.Cost.Select(c => c.Key + c.Value)
                    )
                    + " station=" + request.Station.Prefab
                    + " colliders=" + request.Station.Colliders.Count
                    + " use=" + request.UseDistance.ToString(
                        "0.0",
                        CultureInfo.InvariantCulture
                    )
                    + " wood=" + (request.Materials.TryGetValue("Wood", out wood) ? wood : 0)
                    + " hammer=" + request.HammerReady
                    + " right=" + mayBuild
                    + " known=" + (request.KnownPieces == null ? -1 : request.KnownPieces.Count)
                    + " catalog=" + catalog.All.Count
                    + " excluded=" + string.Join("|", catalog.Excluded.Take(12))
                    + " unknown=" + (request.KnownPieces == null
                        ? "-"
                        : string.Join(
                            "|",
                            catalog.All
                                .Where(spec => !request.KnownPieces.Contains(spec.Prefab))
                                .Select(spec => spec.Prefab)
                                .Take(16)
                        ))
                );
                if (result.Outcome == FieldShelterOutcome.NotNeeded)
                {
                    return FieldShelterStep.NotNeeded;
                }
                if (result.Outcome != FieldShelterOutcome.Ready)
                {
                    status = FieldShelterText(
                        FieldShelterTexts.KeyOf(result.Outcome),
                        FieldShelterTexts.ArgsOf(result, stationName, ItemName)
                    );
                    // For these outcomes the planner's detail is appended to the message.
                    if (result.Outcome == FieldShelterOutcome.NoPieces
                        || result.Outcome == FieldShelterOutcome.NoSite
                        || result.Outcome == FieldShelterOutcome.NoStableDesign
                        || result.Outcome == FieldShelterOutcome.AccessBlocked
                        || result.Outcome == FieldShelterOutcome.Unsupported)
                    {
                        status = status + " (" + result.Detail + ")";
                    }
                    // After a completed shelter, these outcomes are reported as a failed build
                    // that keeps the detail.
                    if (built
                        && (result.Outcome == FieldShelterOutcome.NoStableDesign
                            || result.Outcome == FieldShelterOutcome.NoSite
                            || result.Outcome == FieldShelterOutcome.AccessBlocked))
                    {
                        status = FieldShelterText("fieldshelter.built_failed", stationName)
                            + " (" + result.Detail + ")";
                    }
                    SayFieldShelter(status);
                    return FieldShelterStep.Refused;
                }
                // A non-empty refusal for the chosen frame stops the flow before any session is
                // created.
                var siteRefusal = FieldShelterNative.SiteRefusal(result.Frame);
                if (siteRefusal.Length > 0)
                {
                    status = FieldShelterText("fieldshelter.blocked", siteRefusal);
                    SayFieldShelter(status);
                    return FieldShelterStep.Refused;
                }
                try
                {
                    // The session is tied to the world uid, the commander and this companion's
                    // "lc_id" under the field-shelter campaign. Block and completion flags are
                    // reset for it. It must be saved before approval, and approval must succeed,
                    // or the session is dropped and the step refused.
                    session = BuildSessionRules.Create(
                        result.Blueprint,
                        result.Frame,
                        ZNet.instance.GetWorldUID(),
                        body.Commander,
                        view.GetZDO().GetString("lc_id", ""),
                        DateTime.UtcNow.Ticks,
                        true,
                        FieldShelterCampaignId
                    );
                    structureBlock = BuildStructureBlock.None;
                    completionTold = false;
                    Dirty();
                    if (!FlushSession())
                    {
                        status = body.Status;
                        return FieldShelterStep.Refused;
                    }
                    string approval;
                    if (!BuildSessionRules.Approve(
                        session,
                        DateTime.UtcNow.Ticks,
                        out approval))
                    {
                        session = null;
                        status = approval;
                        return FieldShelterStep.Refused;
                    }
                    Dirty();
                    // After approval the session is saved again, and this save's result is not
                    // checked.
                    FlushSession();
                }
                catch (ArgumentException exception)
                {
                    // An ArgumentException from creating or approving the session drops it and
                    // reports the message as a block.
                    session = null;
                    status = FieldShelterText("fieldshelter.blocked", exception.Message);
                    SayFieldShelter(status);
                    return FieldShelterStep.Refused;
                }
                // An attempt is counted only once a session has been created and approved.
                fieldShelterAttempts[stationId] = attempts + 1;
                status = FieldShelterText(
                    "fieldshelter.start",
                    FieldShelterTexts.ArgsOf(result, stationName, ItemName)
                );
                SayFieldShelter(status);
                return FieldShelterStep.Working;
            }
            catch (Exception exception)
            {
                // The outer catch records the exception for diagnostics and returns Refused;
                // unlike other refusals, the commander is not told.
                CompanionDiagnostics.Record(
                    body,
                    "field-shelter-error",
                    exception.GetType().Name + ": " + exception.Message
                );
                try
                {
                    Debug.LogWarning("LC_FIELD_SHELTER exception " + exception);
                }
                catch (Exception)
                {
                }
                status = FieldShelterText(
                    "fieldshelter.blocked",
                    exception.GetType().Name + ": " + exception.Message
                );
                return FieldShelterStep.Refused;
            }
        }

        /// <summary>
        /// True when the current session belongs to the rest-fire campaign, whatever its phase.
        /// </summary>
        private bool RestFireSessionOurs
        {
            get
            {
                return session != null
                    && session.CampaignId == RestFireCampaignId;
            }
        }

        /// <summary>
        /// Rest-fire counts as active only while that campaign's session is itself active.
        /// </summary>
        internal bool RestFireActive
        {
            get
            {
                return RestFireSessionOurs
                    && session != null
                    && session.IsActive;
            }
        }

        /// <summary>
        /// Cancels only a non-terminal rest-fire session, leaving other campaigns alone; errors are
        /// swallowed.
        /// </summary>
        internal void CancelRestFireIfOurs(string reason)
        {
            try
            {
                if (session != null
                    && session.CampaignId == RestFireCampaignId
                    && !session.IsTerminal)
                {
                    CancelStructure(reason);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// True only when rain is falling where the companion stands under open sky. The local
        /// player must be within 64 and an environment must exist, with the current biome matching
        /// the biome at the companion's position and the weather wet. The companion's centre must
        /// also not be under a roof according to Cover. Any missing piece or exception yields
        /// false.
        /// </summary>
        private bool RestFireRainOnOpenSky()
        {
            try
            {
                var environment = EnvMan.instance;
                var player = Player.m_localPlayer;
                if (environment == null
                    || player == null
                    || WorldGenerator.instance == null
                    || Vector3.Distance(player.transform.position, transform.position) > 64f
                    || environment.GetCurrentEnvironment() == null
                    || environment.GetCurrentBiome()
                    != WorldGenerator.instance.GetBiomeSector(transform.position, false).Biome
                    || !EnvMan.IsWet())
                {
                    return false;
                }
                float coverage;
                bool underRoof;
                Cover.GetCoverForPoint(
                    body.GetCenterPoint(),
                    out coverage,
                    out underRoof,
                    0.5f
                );
                return !underRoof;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
