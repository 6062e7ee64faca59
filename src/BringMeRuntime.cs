/*
 * Keeps at most one voice-ordered "bring me" errand per companion body and advances it each tick
 * through Drive. Drive returns true with the errand's next destination, stop distance, status and
 * movement flag, or false when no errand is running. Begin stores a new errand only when none is
 * active, and Drive drops the entry once the errand reports it ended, its Step returns false, or
 * it throws. Apart from any errand, Drive at most once per second lets the economy settle deferred
 * takes and cancel a leftover take. NoteEnd and LastEnd keep the last self-ended reason per body
 * for later reporting.
 */
using System;
using System.Runtime.CompilerServices;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class BringMeRuntime
    {
        /// <summary>
        /// These are weak tables, so an entry never keeps a companion alive and disappears with it.
        /// Destroyed bodies need no explicit cleanup here.
        /// </summary>
        private static readonly ConditionalWeakTable<CompanionHumanoid, BringMeErrand> Errands = new ConditionalWeakTable<CompanionHumanoid, BringMeErrand>();
        private static readonly ConditionalWeakTable<CompanionHumanoid, StaleClock> StaleClocks = new ConditionalWeakTable<CompanionHumanoid, StaleClock>();
        private static readonly ConditionalWeakTable<CompanionHumanoid, EndNote> Ends = new ConditionalWeakTable<CompanionHumanoid, EndNote>();
        private const float StaleCheckSeconds = 1f;

        private sealed class StaleClock
        {
            /// <summary>
            /// Negative infinity makes the first check for a body due at once.
            /// </summary>
            internal float Next = float.NegativeInfinity;
        }

        private sealed class EndNote
        {
            internal string Text = "";
        }

        // The stale-take check runs at most once per second per companion.
        // Called from Drive.
        private static bool StaleCheckDue(CompanionHumanoid body)
        {
            StaleClock clock = StaleClocks.GetValue(body, _ => new StaleClock());
            float now = Time.time;
            // Skips only while the next slot lies ahead by no more than one second. If Time.time
            // went backwards so that Next is far ahead, the check runs and re-anchors. Example:
            // with Next at 10.0, now 9.5 skips; now 10.0 runs and sets Next to 11.0.
            if (now < clock.Next && clock.Next - now <= StaleCheckSeconds)
            {
                return false;
            }
            clock.Next = now + StaleCheckSeconds;
            return true;
        }

        internal static bool Active(CompanionHumanoid body)
        {
            return body != null && Errands.TryGetValue(body, out BringMeErrand errand) && !errand.Ended;
        }

        // How the errand on this body ended by itself. Never a throw.
        internal static void NoteEnd(CompanionHumanoid body, string text)
        {
            try
            {
                // A null body makes the weak table throw, and the catch swallows that so callers
                // never see an exception.
                Ends.GetValue(body, _ => new EndNote()).Text = text;
            }
            catch (Exception)
            {
            }
        }

        internal static string LastEnd(CompanionHumanoid body)
        {
            // Returns an empty string for a null body or a body with no recorded end.
            return body != null && Ends.TryGetValue(body, out EndNote note) ? note.Text : "";
        }

        internal static bool Begin(CompanionHumanoid body, BringMeErrand errand)
        {
            if (Active(body))
            {
                return false;
            }
            // Remove comes first because Add throws on an existing key, and an ended errand can
            // still sit in the table until Drive removes it.
            Errands.Remove(body);
            Errands.Add(body, errand);
            return true;
        }

        // A taking trip whose own order left the errand must never hold the
        // companion: deferred settling runs, and while no errand is active
        // the stale take is cancelled.
        internal static void ClearStale(CompanionHumanoid body)
        {
            try
            {
                CompanionEconomy economy = body.GetComponent<CompanionEconomy>();
                if (economy == null)
                {
                    return;
                }
                // Deferred settling runs even while an errand is active; only the cancel depends
                // on there being none.
                economy.ChainSettleDeferred();
                if (!Active(body))
                {
                    economy.ChainCancelStaleErrandTake("bring me: the errand that queued this take is gone");
                }
            }
            catch (Exception)
            {
            }
        }

        internal static bool Drive(CompanionHumanoid body, float dt, SurvivalNeeds needs, out Vector3 destination, out float stopDistance, out string status, out bool moves)
        {
            // These defaults are what the caller receives on every false return that happens
            // before Step runs.
            destination = body != null ? body.transform.position : Vector3.zero;
            stopDistance = 1.5f;
            status = "";
            moves = false;
            // Runs before the errand lookup, so a stale take is cleared even when this body has no
            // errand.
            if (body != null && StaleCheckDue(body))
            {
                ClearStale(body);
            }
            if (body == null || !Errands.TryGetValue(body, out BringMeErrand errand))
            {
                return false;
            }
            if (errand.Ended)
            {
                Errands.Remove(body);
                return false;
            }
            try
            {
                // A false Step means the errand is over, so its entry is dropped and the caller
                // gets false.
                if (errand.Step(body, dt, needs, out destination, out stopDistance, out status, out moves))
                {
                    return true;
                }
                Errands.Remove(body);
                return false;
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "bring-me-error", exception.GetType().Name);
                // Each cleanup step has its own try, so a failing close does not skip telling the
                // commander or removing the errand.
                try
                {
                    errand.Close(body, BringMeEnd.None, true);
                }
                catch (Exception)
                {
                }
                try
                {
                    body.TellCommander(BringMeText.Error(exception.GetType().Name));
                }
                catch (Exception)
                {
                }
                Errands.Remove(body);
                return false;
            }
        }
    }
}
