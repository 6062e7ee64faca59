using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // What happens around a build session's material trips: this component
    // asks the building what is actually buildable, and asks the pack what
    // it actually still holds, at the moments those answers are true.
    //
    // A slow tick, no coroutine, state read from the companion's components.
    internal sealed class StructureTripFollowUp : MonoBehaviour
    {
        /// <summary>
        /// Rest means no materials campaign is being minded. Gathering means campaignId names one
        /// that was ordered.
        /// </summary>
        private enum Stage { Rest, Gathering }

        private CompanionHumanoid body;
        private CompanionBuilding builder;
        private Stage stage;

        // The materials campaign this component is minding, so its cleanup
        // knows whom to release.
        private string campaignId = "";

        // Marks belonging to one session. A new session recounts the trips.
        private string sessionId = "";
        private float stepAt;
        private float retryAt;
        private int trips;
        private int tripsWithoutProgress;
        /// <summary>
        /// -1 means no trip or resume yet, so the first progress check has no baseline.
        /// </summary>
        private int doneAtLastTrip = -1;
        private int refusals;
        private int doneAtLastResume = -1;
        private int staleResumes;
        private int resumeRefusals;
        private StructureTripFail told = StructureTripFail.None;

        // The bill the last trip was ordered for.
        private readonly Dictionary<string, int> bill = new Dictionary<string, int>(StringComparer.Ordinal);

        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            builder = GetComponent<CompanionBuilding>();
        }

        private void Update()
        {
            // Step runs at most once every 2 s.
            if (body == null || builder == null || Time.time - stepAt < 2f)
            {
                return;
            }
            stepAt = Time.time;
            try
            {
                Step();
            }
            catch (Exception ex)
            {
                // A throw that escaped Update would disable the component for
                // the whole session.
                stage = Stage.Rest;
                // The state returns to Rest so the next tick starts from fresh facts instead of
                // repeating the failing step.
                campaignId = "";
                builder?.TripEnd();
                CompanionDiagnostics.Record(body, "structure-trip", ex.GetType().Name + " " + ex.Message);
            }
        }

        private void Step()
        {
            var b = builder;
            // Once the session no longer takes trips, all marks are dropped and the component
            // switches itself off.
            if (!b.SessionOpenForTrips)
            {
                Forget();
                b.TripEnd();
                enabled = false;
                return;
            }
            var id = b.Session?.Id ?? "";
            // A different session id means a different build, so its trip counts start over.
            if (id != sessionId)
            {
                Forget();
                sessionId = id;
            }

            if (stage == Stage.Gathering)
            {
                Gathering(b);
                return;
            }

            // After a refused order or resume, no new decision is taken until retryAt has passed.
            if (Time.time < retryAt || !b.TripFacts(out var facts, out var stages))
            {
                return;
            }
            // Any result not listed below falls through to ordering the next trip.
            switch (StructureTripRules.Rest(facts, StructureTripRules.TripsWithoutProgress(tripsWithoutProgress, doneAtLastTrip, b.SessionDone), out var why))
            {
                case StructureTripAction.Wait:
                    told = StructureTripFail.None;
                    return;
                case StructureTripAction.Stop:
                    base.enabled = false;
                    return;
                case StructureTripAction.Resume:
                    Resume(b);
                    return;
                case StructureTripAction.Fail:
                    Fail(b, why, "", stages);
                    return;
            }

            StartTrip(b, stages);
        }

        // The last trip's marks belong to the session that just ended.
        private void Forget()
        {
            stage = Stage.Rest;
            if (campaignId.Length > 0)
            {
                GetComponent<CompanionCampaign>()?.ReleaseMaterials(campaignId);
            }
            campaignId = "";
            sessionId = "";
            trips = 0;
            tripsWithoutProgress = 0;
            doneAtLastTrip = -1;
            refusals = 0;
            resumeRefusals = 0;
            staleResumes = 0;
            doneAtLastResume = -1;
            bill.Clear();
            told = StructureTripFail.None;
            retryAt = 0f;
        }

        private void StartTrip(CompanionBuilding b, ArchStagePlan stages)
        {
            var next = stages.Next;
            if (next == null)
            {
                return;
            }
            var campaign = GetComponent<CompanionCampaign>();
            if (campaign == null)
            {
                Fail(b, StructureTripFail.Refused, "campaign", stages);
                return;
            }

            var items = next.Bill();
            var billText = b.TripBillText(items);
            // The number is only provisional: trips advances only once the order succeeds.
            var number = trips + 1;
            var goText = b.TripGoText(number, billText);
            var result = campaign.OrderMaterials(Player.m_localPlayer, b.TripDisplay(number), items, out var id);
            if (!result.Success)
            {
                refusals++;
                if (!StructureTripRules.MayRetry(refusals))
                {
                    Fail(b, StructureTripFail.Refused, result.Message, stages);
                    return;
                }
                // No trip went out, so no trip is counted: a refusal is
                // retried instead of surfacing as a failure.
                retryAt = Time.time + 20f;
                if (told != StructureTripFail.Refused)
                {
                    told = StructureTripFail.Refused;
                    body.TellCommander(b.TripFailedText(number, StructureTripFail.Refused, result.Message, stages));
                }
                return;
            }

            refusals = 0;
            told = StructureTripFail.None;
            // Progress is measured against the done count recorded at the previous trip, before
            // doneAtLastTrip moves on.
            tripsWithoutProgress = StructureTripRules.TripsWithoutProgress(tripsWithoutProgress, doneAtLastTrip, b.SessionDone);
            doneAtLastTrip = b.SessionDone;
            trips = number;
            b.TripBegin(number, billText);
            // The ordered bill is copied so Gathering can later check the pack against exactly
            // what was ordered.
            bill.Clear();
            foreach (var line in items)
            {
                bill[line.Key] = line.Value;
            }
            body.TellCommander(goText);

            // An empty id means no campaign was opened, so there is nothing to wait for.
            if (id.Length == 0)
            {
                // The load was already there: out the door immediately.
                Resume(b);
                return;
            }
            campaignId = id;
            stage = Stage.Gathering;
        }

        private void Gathering(CompanionBuilding b)
        {
            var campaign = GetComponent<CompanionCampaign>();
            // If the stage is no longer blocked for materials, the campaign no
            // longer matters and is released.
            if (b.SessionOpenForTrips && b.TripFacts(out var facts, out var tripStages) && facts.Open && facts.Staged)
            {
                if (!facts.BlockedForMaterials)
                {
                    campaign?.ReleaseMaterials(campaignId);
                    stage = Stage.Rest;
                    campaignId = "";
                    b.TripEnd();
                    return;
                }
                // Blocked, but the ordered bill is on board: walk with it.
                if (b.HoldsBill(bill))
                {
                    campaign?.ReleaseMaterials(campaignId);
                    Resume(b);
                    return;
                }
            }
            var state = campaign?.GoalState;
            switch (StructureTripRules.Gathering(
                b.SessionOpenForTrips,
                campaignId,
                state?.Plan?.Id ?? "",
                state != null && state.Open,
                state != null && state.Status == CampaignStatus.Done,
                out var why))
            {
                case StructureTripAction.Wait:
                    return;
                case StructureTripAction.Resume:
                    Resume(b);
                    return;
                case StructureTripAction.Fail:
                    // The pack still pays for the next stage: resume anyway.
                    if (b.TripFacts(out var short_, out _) && short_.BlockedForMaterials && short_.PackPaysNext)
                    {
                        Resume(b);
                        return;
                    }
                    Fail(b, why, "", new ArchStagePlan());
                    return;
            }
            // Any other result ends the wait quietly, without a report.
            stage = Stage.Rest;
            campaignId = "";
            b.TripEnd();
        }

        private void Resume(CompanionBuilding b)
        {
            stage = Stage.Rest;
            campaignId = "";
            // A resume that built nothing leaves this count where it was, so
            // a run of those gives up instead of spinning forever.
            staleResumes = StructureTripRules.TripsWithoutProgress(staleResumes, doneAtLastResume, b.SessionDone);
            // For example, three resumes in a row that each leave the count at 5/20 end in a
            // NoProgress failure. New trips are then held off for 120 s.
            if (staleResumes >= 3)
            {
                CompanionDiagnostics.Record(body, "structure-trip",
                    "resume given up: " + staleResumes + " resumes in a row built no piece (" + b.SessionDone + "/" + b.SessionTotal + ")");
                retryAt = Time.time + 120f;
                Fail(b, StructureTripFail.NoProgress, "", new ArchStagePlan());
                return;
            }
            b.TripResumePending();
            if (b.ResumeForTrip(out var reason))
            {
                // This sets the baseline against which the next resume is judged stale.
                doneAtLastResume = b.SessionDone;
                b.TripEnd();
                told = StructureTripFail.None;
                resumeRefusals = 0;
                CompanionDiagnostics.Record(body, "structure-trip",
                    "resumed at " + b.SessionDone + "/" + b.SessionTotal + " after trip " + trips);
                // A resume without any trip so far sends no "back" message.
                if (trips > 0)
                {
                    body.TellCommander(b.TripBackText(trips));
                }
                return;
            }
            // The resume was refused: wait and try again.
            retryAt = Time.time + 20f;
            CompanionDiagnostics.Record(body, "structure-trip", "resume refused (" + (resumeRefusals + 1) + "): " + reason);
            // On the third consecutive refusal a failure is reported. The count is not reset here,
            // so later refusals fail again, and the told check mutes repeats of the same reason.
            if (++resumeRefusals >= 3)
            {
                Fail(b, StructureTripFail.Refused, reason, new ArchStagePlan());
            }
        }

        private void Fail(CompanionBuilding b, StructureTripFail why, string detail, ArchStagePlan stages)
        {
            stage = Stage.Rest;
            campaignId = "";
            b.TripEnd();
            // told goes back to None on a waiting rest, a successful order and a successful
            // resume. Only then can the same failure be reported again.
            if (told == why)
            {
                // One report per failure, not one per tick.
                return;
            }
            told = why;
            // A failure before any trip went out is reported as trip 1.
            body.TellCommander(b.TripFailedText(Math.Max(1, trips), why, detail, stages));
        }
    }
}
