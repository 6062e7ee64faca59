/*
 * Turns bed-related requests into companion sleep actions and spoken replies. Spoken phrases, a
 * point-at command and a remote request all go through Order. Order collects facts from the
 * companion's bed sleep component, asks the Core rules for a decision, falls back to dozing in
 * place when no bed exists and none was named, and then attempts the real sleep order. Every reply
 * is a localized key resolved through Text. The point path only reaches this code after
 * UsePointCommand has installed PointHandler on PointCommandRuntime.
 */
using System;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.BedSleep;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // Bed dialogue glue: phrase intents (BedSleepDialogue.TryHandle), the Order ladder used
    // by phrases, the point command handler and the remote order. Words come only from
    // CompanionLocalization; the decisions live in the Core.
    internal static class BedSleepDialogue
    {
        // Registers the point command handler for beds.
        internal static void UsePointCommand()
        {
            PointCommandRuntime.BedHandler = PointHandler;
        }

        /// <summary>
        /// Resolves a key through CompanionLocalization and passes both flag variants of the Core
        /// BedSleepTexts entry for that same key as fallbacks.
        /// </summary>
        private static string Text(string key)
        {
            return CompanionLocalization.Text(
                key,
                global::Altarex.Valheim.LivingCompanion.Core.BedSleep.BedSleepTexts.Text(key, true),
                global::Altarex.Valheim.LivingCompanion.Core.BedSleep.BedSleepTexts.Text(key, false));
        }

        // Phrase intents over a cleaned phrase.
        internal static bool TryHandle(string phrase, CompanionHumanoid body, out string answer)
        {
            // The answer stays empty and false is returned when there is no body, no bed sleep
            // component, or the phrase parses to no sleep intent, which leaves the phrase
            // unhandled.
            answer = "";
            SleepIntent intent;
            if (body == null || body.BedSleep == null
                || !SleepPhrases.TryParse(phrase, out intent))
            {
                return false;
            }
            CompanionBedSleep sleep = body.BedSleep;
            switch (intent)
            {
                case SleepIntent.GoToSleep:
                {
                    bool accepted;
                    // Passes no bed and a non-remote order, so the rules choose the bed or allow a
                    // doze. The accepted flag is ignored because the reply text already tells the
                    // outcome.
                    answer = Order(body, null, false, out accepted);
                    return true;
                }
                case SleepIntent.WakeUp:
                    // WakeUp is called only when the companion holds a bed, has an active order or
                    // is guarding. Otherwise it replies that it is not sleeping and changes
                    // nothing.
                    if (sleep.HoldsBody || sleep.OrderActive || sleep.GuardActive)
                    {
                        sleep.WakeUp();
                        answer = Text("bed.order.wake");
                    }
                    else
                    {
                        answer = Text("bed.order.not_sleeping");
                    }
                    return true;
                // Every remaining intent is answered as a question about where its own bed is. The
                // search uses twice the configured radius, so the default 30 m becomes 60 m.
                default:
                {
                    Bed own = sleep.FindOwnBed(BedSleepSettings.SearchRadius * 2f);
                    // The distance is rounded to whole metres (12.6 becomes 13) and formatted with
                    // the invariant culture.
                    answer = own == null
                        ? Text("bed.order.where_none")
                        : string.Format(
                            CultureInfo.InvariantCulture,
                            Text("bed.order.where_has"),
                            Mathf.Round(Vector3.Distance(
                                body.transform.position, own.GetSpawnPoint())));
                    return true;
                }
            }
        }

        // The order ladder: an accepted bed is used, else with no bed requested the
        // companion dozes right here. Also used by the remote order and the point command.
        internal static string Order(
            CompanionHumanoid body, Bed bed, bool remote, out bool accepted)
        {
            accepted = false;
            CompanionBedSleep sleep = body.BedSleep;
            if (sleep == null)
            {
                return Text("bed.order.unavailable");
            }
            Bed observed;
            SleepOrderInput input = sleep.OrderFacts(bed, remote, out observed);
            SleepOrderDecision decision = SleepOrderRules.Evaluate(in input);
            // The doze fallback applies only when the rules rejected the order for NoBed and the
            // caller named no bed. If OrderDoze fails, control falls through to the NoBed
            // rejection text below.
            if (!decision.Accepted && decision.Reason == SleepOrderReason.NoBed && bed == null)
            {
                if (sleep.OrderDoze())
                {
                    accepted = true;
                    return Text("bed.order.doze");
                }
            }
            if (!decision.Accepted)
            {
                return Text(BedSleepTexts.OrderKey(decision.Reason));
            }
            string key;
            // The rules can accept a bed that OrderSleep still fails on. A failure key starting
            // with "taken" maps to the taken reply, and any other key maps to the no-bed reply.
            if (!sleep.OrderSleep(observed, out key))
            {
                return key.StartsWith("taken", StringComparison.Ordinal)
                    ? Text("bed.order.taken")
                    : Text("bed.order.nobed");
            }
            accepted = true;
            return Text("bed.order.ok");
        }

        // Remote sleep gate with the refusal reason.
        internal static bool CanSleepRemotely(CompanionHumanoid body, out string reason)
        {
            reason = "";
            if (body == null || body.BedSleep == null)
            {
                reason = Text("bed.order.unavailable");
                return false;
            }
            // Builds the same facts as a remote order with no bed. The bed that OrderFacts reports
            // back is discarded.
            SleepOrderInput input = body.BedSleep.OrderFacts(null, true, out _);
            SleepOrderDecision decision = SleepOrderRules.Evaluate(in input);
            // The reason is filled only when Evaluate rejects. The return value comes from a
            // separate rule, CanSleepRemotely, applied to the same input.
            if (!decision.Accepted)
            {
                reason = Text(BedSleepTexts.OrderKey(decision.Reason));
            }
            return SleepOrderRules.CanSleepRemotely(in input);
        }

        internal static string OrderRemotely(CompanionHumanoid body, out bool accepted)
        {
            return Order(body, null, true, out accepted);
        }

        // Point command: a bed at the aimed object -> Order.
        private static DialogueExecutionResult PointHandler(CompanionHumanoid body, PointAim aim)
        {
            // Looks for a Bed on the aimed root or its children first, then on its parents. A null
            // root yields no bed.
            Bed bed = aim.Root == null
                ? null
                : aim.Root.GetComponentInChildren<Bed>() ??
                  aim.Root.GetComponentInParent<Bed>();
            if (bed == null)
            {
                return DialogueExecutionResult.Rejected(Text("bed.order.not_bed"));
            }
            bool accepted;
            string reason = Order(body, bed, false, out accepted);
            return accepted
                ? DialogueExecutionResult.Accepted(reason)
                : DialogueExecutionResult.Rejected(reason);
        }
    }
}
