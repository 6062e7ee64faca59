/*
 * Runs the companion's self-directed work each frame: forestry first, then the work chooser, then
 * the idle step. The chooser works only on the owning instance with auto-work enabled. It stamps
 * outside commands so the idle clock restarts, and it continues an active session before anything
 * else. Otherwise it gathers cheap facts at most every half second, evaluates no sooner than the
 * last decision's cooldown allows, and pays for the stock scan only when every cheap gate passes.
 * Any exception abandons the session and pushes the next evaluation 30 seconds out.
 */
using System;
using System.Linq;

using UnityEngine;

using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI
    {
        // Forestry first, then the work chooser and the idle step.
        // Returns true to end this frame with no movement.
        private bool TryAutonomousWork(float dt, Player commander)
        {
            // When forestry claims the frame, neither the chooser nor the idle step runs.
            if (ForestryStep(dt, commander))
            {
                return true;
            }
            // The chooser always runs before the idle step, which receives its answer. Both run
            // every frame that forestry does not claim, because neither result short-circuits the
            // other.
            bool idleChooser = TryAutonomousWorkChooser(dt, commander);
            bool holiday = IdleStep(dt, commander, idleChooser);
            return holiday || idleChooser;
        }

        // Reads the chooser's facts fresh each evaluation. True from here means this
        // frame's work is spent; false lets the ordinary walk code run underneath.
        private bool TryAutonomousWorkChooser(float dt, Player commander)
        {
            // Losing ownership or disabling auto-work abandons any active session or remembered
            // decision.
            if (!AutoWorkSettings.Enabled || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                if (autoSession.Active || autoHaveLast)
                {
                    AutoWorkAbandon(true);
                }
                return false;
            }
            double now = Time.timeAsDouble;
            try
            {
                long command = navigationCommand;
                if (command != autoSeenCommand)
                {
                    if (!autoSession.Active || command != autoSession.Stamp)
                    {
                        // The session's own commands come back through here:
                        // starting work and coming home both run GoTask and
                        // GoHome, and neither of them is anyone giving orders.
                        autoSeenCommand = command;
                        // Only commands the body does not mark as its own restart the
                        // since-command clock and clear the away-from-post flag.
                        if (!body.IsOwnCommand(command))
                        {
                            autoCommandAt = now;
                            autoAwayFromPost = false;
                        }
                    }
                }
                if (autoSession.Active)
                {
                    return AutoWorkContinue(dt, commander, now, command);
                }
                if (now < autoNextCheap)
                {
                    return false;
                }
                // The cheap fact pass runs at most twice a second.
                autoNextCheap = now + 0.5;
                bool onShip = AutoWorkOnShip(commander);
                // The companion counts as idle in its role while staying, guarding, or following
                // from a held position, and never while on a ship.
                bool role = !onShip && (body.Mode == CompanionMode.Stay || body.Mode == CompanionMode.Guard || (body.Mode == CompanionMode.Follow && holdingFollowPosition));
                var cheap = AutoWorkCheapFacts(commander, now, role, AutoWorkGranted());
                AutoWorkReason wait = AutonomousWorkChooser.Gate(cheap);
                // The idle tracker is told the companion is fresh when the gate passes or waits
                // only on idle time or a recent command. The tracker's answer becomes the idle
                // seconds in the facts.
                bool fresh = wait == AutoWorkReason.None || wait == AutoWorkReason.NotIdleYet || wait == AutoWorkReason.FreshCommand;
                cheap.IdleSeconds = autoIdleSeconds = autoIdle.Update(now, fresh);
                if (cheap.Hungry && !cheap.HasFood)
                {
                    // The food request is spoken once per hungry spell. The flag clears once the
                    // companion is fed or has food to eat.
                    if (fresh && !autoFoodSaid)
                    {
                        autoFoodSaid = true;
                        AutoWorkSayOnce(AutoFoodNeed(needs.EdibleUnits));
                    }
                }
                else
                {
                    autoFoodSaid = false;
                }
                if (now < autoNextEvaluate)
                {
                    return false;
                }
                // The cheap gates are tested first: a refused gate still records the chooser's answer,
                // and the stock scan below is the cost only a chooser that could actually pick something pays.
                if (AutonomousWorkChooser.Gate(cheap) != AutoWorkReason.None)
                {
                    AutoWorkDecision refused = AutonomousWorkChooser.Choose(cheap, autoLedger);
                    AutoWorkRemember(refused, false);
                    autoNextEvaluate = now + Math.Max(1f, Math.Min(refused.CooldownSeconds, 30f));
                    AutoWorkSettle();
                    return false;
                }
                long observeScan = PerfProbe.Begin(PerfCategory.ForageScan);
                using (PieceScanShare.Scope observeScanShare = PieceScanShare.Open())
                {
                    AutoWorkReadStock(ref cheap);
                }
                PerfProbe.End(PerfCategory.ForageScan, observeScan);
                AdvisorNoteFacts(cheap);
                AutoWorkLogRead(cheap);
                AutoWorkDecision decision = AutonomousWorkChooser.Choose(cheap, autoLedger);
                AutoWorkRemember(decision, true);
                // An accepted decision's cooldown has a 1-second floor but no upper cap.
                autoNextEvaluate = now + Math.Max(1f, decision.CooldownSeconds);
                if (decision.Kind == AutoWorkKind.None)
                {
                    AutoWorkSettle();
                    return false;
                }
                return AutoWorkBegin(dt, decision, cheap, now);
            }
            catch (Exception fault)
            {
                // Records the fault type and message before cleaning up, and the frame then falls
                // through to the ordinary walk code.
                CompanionDiagnostics.Record(body, "autowork-error", fault.GetType().Name + ": " + fault.Message);
                AutoWorkFault(now);
                return false;
            }
        }

        /// <summary>
        /// Each cleanup step has its own try block, so a failure in one step still lets the next
        /// run. If abandoning throws, the session is cleared directly, and failures while
        /// cancelling supply are swallowed.
        /// </summary>
        private void AutoWorkFault(double now)
        {
            try
            {
                AutoWorkAbandon(true);
            }
            catch (Exception)
            {
                autoSession.Clear();
            }
            try
            {
                autoSupplyStep?.Cancel("the chooser faulted");
                autoUpkeepSupplying = false;
            }
            catch (Exception)
            {
            }
            autoNextEvaluate = now + 30d;
        }
    }
}
