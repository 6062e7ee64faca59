/*
 * Decides what an idle companion should do next, turning one snapshot of facts into a single
 * scored AutoWorkDecision or a refusal with a retry delay. Choose first runs Gate, which checks
 * the hard state guards in a fixed order. Then every need that applies offers a candidate: eat,
 * rest, deposit, tool repair, fire, cooking, smelter, gathering, base repair, collecting,
 * keep-stock rows and fishing. The highest score wins, and a job away from home is offered as a
 * walk home that carries the job as its follow-up. When nothing is offered, the first blocking
 * reason noted is returned. An optional ledger supplies per-kind and per-lane cooldowns.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Keeps no static state of its own; apart from the constants, every input arrives as an
    /// argument or through the optional ledger.
    /// </summary>
    public static class AutonomousWorkChooser
    {
        /// <summary>
        /// Idle wait bounds in seconds. ClampIdle turns any non-finite request into 120 and pulls
        /// finite requests into the range 30 to 1800.
        /// </summary>
        public const float DefaultIdleSeconds = 120f;
        public const float MinimumIdleSeconds = 30f;
        public const float MaximumIdleSeconds = 1800f;
        /// <summary>
        /// Seconds that must pass after the last command before the gate allows work; RetrySeconds
        /// counts the remainder down from this value.
        /// </summary>
        public const double CommandGraceSeconds = 90d;
        /// <summary>
        /// Day-fraction bounds of the work window, both inclusive in InWorkWindow.
        /// </summary>
        public const float WorkWindowStart = 0.32f;
        public const float WorkWindowEnd = 0.62f;
        public const float NotDaylightRetrySeconds = 45f;
        /// <summary>
        /// Within 8 m of home counts as arrived and lets a job start in place; within 60 m, home is
        /// near enough to plan home-based jobs at all.
        /// </summary>
        public const float HomeArrivalMeters = 8f;
        public const float MaximumHomeMeters = 60f;
        /// <summary>
        /// The commander counts as near home up to 40 m and as gone beyond 70 m, so a distance
        /// between the two passes neither test.
        /// </summary>
        public const float CommanderNearHomeMeters = 40f;
        public const float CommanderLeaveMeters = 70f;
        /// <summary>
        /// Fractions of full: below 0.4 health the gate refuses everything, below 0.7 health or 0.5
        /// stamina the rest need applies, and Recovered needs 0.9 health and 0.8 stamina together.
        /// </summary>
        public const float MinimumHealth = 0.4f;
        public const float RestBelowHealth = 0.7f;
        public const float RestBelowStamina = 0.5f;
        public const float RestUntilHealth = 0.9f;
        public const float RestUntilStamina = 0.8f;
        /// <summary>
        /// Share of a stock target at or above which gathering reports the stock as enough; see
        /// StartThreshold.
        /// </summary>
        public const float StartBelowTarget = 0.7f;
        /// <summary>
        /// Upper bound for a gathering or cooking portion and the default ceiling in OfferBase.
        /// </summary>
        public const int PortionMaximum = 20;
        public const int DefaultPortion = 20;
        public const int DefaultMaxJobsPerDay = 6;
        public const int DefaultWoodTarget = 100;
        public const int DefaultStoneTarget = 50;
        public const int DefaultDepositLine = 20;
        /// <summary>
        /// Base scores, where only the highest offer survives: eating at 100 beats resting at 90,
        /// depositing at 80 and tool repair at 70, while fishing at 20 wins only when nothing else
        /// is offered.
        /// </summary>
        public const float ScoreEat = 100f;
        public const float ScoreRest = 90f;
        public const float ScoreDeposit = 80f;
        public const float ScoreRepair = 70f;
        public const float ScoreWood = 40f;
        public const float ScoreStone = 35f;
        /// <summary>
        /// Gathering adds up to 20 times the missing share of its target, so wood scores between 40
        /// and 60 and stone between 35 and 55.
        /// </summary>
        public const float GatherBonus = 20f;
        public const float ScoreCook = 65f;
        public const float ScoreFish = 20f;
        /// <summary>
        /// Upkeep scores: an empty fire at 68 outranks cooking at 65, and a merely low fire at 33
        /// ranks below most gathering.
        /// </summary>
        public const float ScoreRefuelEmpty = 68f;
        public const float ScoreTendDry = 63f;
        public const float ScoreRefuelLow = 33f;
        public const float ScoreTendStart = 31f;
        public const float ScoreCoalStock = 29f;
        public const float ScoreCollect = 30f;
        public const float ScoreCollectFull = 62f;
        public const float ScoreRepairBase = 32f;
        /// <summary>
        /// Unit ceilings that let base repair, keep-stock and collecting go past the usual 20-unit
        /// portion.
        /// </summary>
        public const int RepairBaseMaximumUnits = 999;
        public const float ScoreKeepStock = 25f;
        public const int KeepStockMaximumUnits = 999;
        public const int CollectMaximumUnits = 999;
        public const int DefaultCookedFishTarget = 10;
        /// <summary>
        /// Equals the lane TendLane gives an urgent coal-ready job: 1 + 6 * 2 + 1.
        /// </summary>
        public const int CoalReadyLane = 14;

        /// <summary>
        /// A NaN, infinite or negative distance counts as not near.
        /// </summary>
        public static bool CommanderNearHome(float distance)
        {
            return Finite(distance) && distance >= 0f && distance <= AutonomousWorkChooser.CommanderNearHomeMeters;
        }

        /// <summary>
        /// Bad input falls the opposite way here: a non-finite or negative distance counts as
        /// having left.
        /// </summary>
        public static bool CommanderLeftHome(float distance)
        {
            return !Finite(distance) || distance < 0f || distance > AutonomousWorkChooser.CommanderLeaveMeters;
        }

        /// <summary>
        /// Maps keep-stock slots 0 to 4 onto lanes 1 to 5, so each row cools down apart from the
        /// others; any other slot shares lane 0.
        /// </summary>
        public static int KeepStockLane(int slot)
        {
            return slot >= 0 && slot < 5
                ? 1 + slot
                : 0;
        }

        /// <summary>
        /// Builds the cooldown lane for a smelter job from its station mode and urgency, so
        /// different station jobs keep separate cooldowns under the same kind.
        /// </summary>
        public static int TendLane(
            TendMode mode,
            bool urgent,
            bool coalJob,
            bool coalReady)
        {
            // A coal job overrides coal-ready, and coal-ready overrides the given mode, so a coal
            // job always uses station mode 5.
            int stationMode = coalJob
                ? 5
                : coalReady
                    ? 6
                    : (int)mode;
            // A mode cast outside 0 to 6 is folded to 0 rather than producing a lane outside the
            // range 1 to 14.
            if (stationMode < 0 || stationMode > 6)
            {
                stationMode = 0;
            }

            // Two lanes per station mode, odd for routine work and even for urgent work, and never
            // lane 0. Mode 2 urgent gives 1 + 4 + 1 = 6; a coal job gives 11 when routine and 12
            // when urgent.
            return 1 + stationMode * 2 + (urgent ? 1 : 0);
        }

        /// <summary>
        /// False for NaN and for both infinities; every distance, fraction and idle check in the
        /// chooser goes through it.
        /// </summary>
        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// For example, 10 becomes 30, 5000 becomes 1800 and NaN becomes 120.
        /// </summary>
        public static float ClampIdle(float seconds)
        {
            return Finite(seconds)
                ? Math.Max(
                      AutonomousWorkChooser.MinimumIdleSeconds,
                      Math.Min(
                          AutonomousWorkChooser.MaximumIdleSeconds,
                          seconds))
                : AutonomousWorkChooser.DefaultIdleSeconds;
        }

        /// <summary>
        /// Zero or negative becomes 1 and 50 becomes 20, so a job never asks for nothing or for
        /// more than the portion maximum.
        /// </summary>
        public static int ClampPortion(int units)
        {
            return Math.Max(
                1,
                Math.Min(
                    AutonomousWorkChooser.PortionMaximum,
                    units));
        }

        /// <summary>
        /// Stock refills when it falls to seventy percent of the target.
        /// </summary>
        public static int StartThreshold(int target)
        {
            // A negative target counts as 0, and the product is capped at int.MaxValue before the
            // cast. Because 0.7f widened to double is slightly under 0.7, a target of 100 gives
            // 69.9999988, which rounds to 70, while a target of 5 gives 3.49999994, which rounds
            // to 3, not 4.
            return (int)Math.Min(
                2147483647,
                Math.Round(
                    Math.Max(0, target) * (double)AutonomousWorkChooser.StartBelowTarget,
                    MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Uses only the distance, so a caller must already know a home exists; Choose checks
        /// HasHome and homeNear before acting on this result.
        /// </summary>
        public static bool AtHome(float distance)
        {
            return Finite(distance) &&
                   distance >= 0f &&
                   distance
                       <= AutonomousWorkChooser
                           .HomeArrivalMeters;
        }

        /// <summary>
        /// Rest ends recovered, not healed to full.
        /// </summary>
        public static bool Recovered(float health, float stamina)
        {
            // Both values must be finite and both thresholds met; for example, health 0.95 with
            // stamina 0.7 is not yet recovered.
            return Finite(health) && Finite(stamina) &&
                   health
                       >= AutonomousWorkChooser
                           .RestUntilHealth &&
                   stamina
                       >= AutonomousWorkChooser
                           .RestUntilStamina;
        }

        /// <summary>
        /// Work starts only inside the daily work window; while time is
        /// being skipped the day fraction is not trusted and the window
        /// is refused.
        /// </summary>
        public static bool InWorkWindow(
            float dayFraction,
            bool timeSkipping)
        {
            // Bounds are inclusive, so 0.32 and 0.62 are both inside the window and 0.63 is
            // outside.
            return !timeSkipping &&
                   Finite(dayFraction) &&
                   dayFraction
                       >= AutonomousWorkChooser
                           .WorkWindowStart &&
                   dayFraction
                       <= AutonomousWorkChooser
                           .WorkWindowEnd;
        }

        /// <summary>
        /// The right a decision kind consumes — the chooser does not stock
        /// an offer it holds no right for.
        /// </summary>
        public static AutoWorkRights RightFor(AutoWorkKind kind)
        {
            // Every gathering, fishing, collecting and depositing kind needs Economy, while
            // smelting and refuelling need BaseUpkeep.
            switch (kind)
            {
                case AutoWorkKind.Eat:
                    return AutoWorkRights.EatWhenHungry;
                case AutoWorkKind.Rest:
                    return AutoWorkRights.RestAtHome;
                case AutoWorkKind.Repair:
                    return AutoWorkRights.Repair;
                case AutoWorkKind.Deposit:
                case AutoWorkKind.GatherWood:
                case AutoWorkKind.GatherStone:
                case AutoWorkKind.Fish:
                case AutoWorkKind.Collect:
                    return AutoWorkRights.Economy;
                case AutoWorkKind.CookStock:
                    return AutoWorkRights.Cooking;
                case AutoWorkKind.Refuel:
                case AutoWorkKind.TendSmelter:
                    return AutoWorkRights.BaseUpkeep;
                // A combined mask, so Has and Covers need both bits granted.
                case AutoWorkKind.RepairBase:
                    return AutoWorkRights.Repair |
                           AutoWorkRights.BaseUpkeep;
                case AutoWorkKind.KeepStock:
                    return AutoWorkRights.Economy;
                default:
                    // Unknown kinds, including None and ReturnHome, need no named right, which
                    // makes Covers reject them below.
                    return AutoWorkRights.None;
            }
        }

        /// <summary>
        /// The rights granted cover the decision.
        /// </summary>
        public static bool Covers(
            AutoWorkRights granted,
            in AutoWorkDecision decision)
        {
            // A refusal starts no work, so any grant covers it.
            if (decision.Kind == AutoWorkKind.None)
            {
                return true;
            }

            // Looks up the right for the decision's Subject; a subject that maps to no right is
            // never covered, even when every right is granted.
            var needed = RightFor(decision.Subject);
            return needed != AutoWorkRights.None &&
                   (granted & needed) == needed;
        }

        /// <summary>
        /// The state gate — every guard ahead of the needs themselves. It
        /// does not consider hunger: hunger is a need, and a hungry blob
        /// must be able to decide to eat.
        /// </summary>
        public static AutoWorkReason Gate(in AutoWorkFacts f)
        {
            // Guards run in a fixed order and the first failure is the reason reported, so a
            // disabled companion reports Disabled even while it is also in danger.
            if (!f.Enabled)
            {
                return AutoWorkReason.Disabled;
            }
            if (double.IsNaN(f.Now) || double.IsInfinity(f.Now))
            {
                return AutoWorkReason.InvalidInput;
            }
            if (f.Rights == AutoWorkRights.None)
            {
                return AutoWorkReason.NoRights;
            }
            if (!f.Ready)
            {
                return AutoWorkReason.NotReady;
            }
            if (f.Conversation)
            {
                return AutoWorkReason.Conversation;
            }
            if (f.Sleeping)
            {
                return AutoWorkReason.Sleeping;
            }
            if (f.Danger)
            {
                return AutoWorkReason.Danger;
            }
            // Non-finite health or stamina is refused here, so the needs in Choose can compare
            // these fractions without finite checks.
            if (!Finite(f.HealthFraction)
                || !Finite(f.StaminaFraction)
                || f.HealthFraction < AutonomousWorkChooser.MinimumHealth)
            {
                return AutoWorkReason.Unwell;
            }
            if (f.InventoryLocked)
            {
                return AutoWorkReason.InventoryLocked;
            }
            if (f.OrderOpen)
            {
                return AutoWorkReason.Busy;
            }
            if (!f.RoleIdle)
            {
                return AutoWorkReason.RoleBusy;
            }
            // Written as a negated comparison so that a NaN duration fails the test and refuses
            // with FreshCommand instead of passing.
            if (!(f.SecondsSinceCommand
                >= AutonomousWorkChooser.CommandGraceSeconds))
            {
                return AutoWorkReason.FreshCommand;
            }
            // Same NaN handling against the clamped idle requirement; a required idle of 10
            // seconds still needs 30.
            if (!(f.IdleSeconds
                >= AutonomousWorkChooser.ClampIdle(f.RequiredIdleSeconds)))
            {
                return AutoWorkReason.NotIdleYet;
            }
            return AutoWorkReason.None;
        }

        /// <summary>
        /// How long before a refused poll is worth repeating: the idle wait
        /// and the command grace report their own remainder.
        /// </summary>
        private static float RetrySeconds(
            AutoWorkReason reason,
            in AutoWorkFacts f)
        {
            // For example, with a required idle of 120 seconds and 100 seconds already idle, the
            // retry is 20. A command given 89.5 seconds ago leaves 0.5, which the floor raises to
            // 1, and a NaN duration counts as 0, giving the full 90.
            switch (reason)
            {
                case AutoWorkReason.NotIdleYet:
                    // The gate compares against the clamped threshold, so
                    // the head start must be computed the same way.
                    return Math.Max(
                        1f,
                        AutonomousWorkChooser.ClampIdle(
                            f.RequiredIdleSeconds) -
                        (Finite(f.IdleSeconds) ? f.IdleSeconds : 0f));
                case AutoWorkReason.FreshCommand:
                    return Math.Max(
                        1f,
                        (float)AutonomousWorkChooser.CommandGraceSeconds -
                        (Finite(f.SecondsSinceCommand)
                            ? f.SecondsSinceCommand
                            : 0f));
                case AutoWorkReason.Danger:
                case AutoWorkReason.Unwell:
                case AutoWorkReason.Sleeping:
                case AutoWorkReason.Conversation:
                    // Short-lived states are polled again after 10 seconds, and switched-off or
                    // unrightful states after 30.
                    return 10f;
                case AutoWorkReason.Disabled:
                case AutoWorkReason.NoRights:
                    return 30f;
                case AutoWorkReason.StockEnough:
                case AutoWorkReason.NothingToDo:
                    return AutonomousWorkChooser.MaximumHomeMeters;
                case AutoWorkReason.NotDaylight:
                    return AutonomousWorkChooser.NotDaylightRetrySeconds;
                default:
                    return 15f;
            }
        }

        /// <summary>
        /// Every refusal has kind None, no units, score 0 and lane 0; only the reason and the retry
        /// delay vary.
        /// </summary>
        private static AutoWorkDecision Refuse(
            AutoWorkReason reason,
            in AutoWorkFacts f)
        {
            return new AutoWorkDecision(
                AutoWorkKind.None,
                reason,
                RetrySeconds(reason, in f),
                AutoWorkKind.None,
                0,
                0f,
                false,
                0);
        }

        /// <summary>
        /// True only when every bit of the requested mask is granted, which matters for combined
        /// masks such as the one for base repair.
        /// </summary>
        private static bool Has(
            AutoWorkRights granted,
            AutoWorkRights right)
        {
            return (granted & right) == right;
        }

        /// <summary>
        /// The decision. After the gate every need offers a scored
        /// candidate and the highest score wins; when nothing is offered,
        /// the first reason that blocked an option is reported.
        /// </summary>
        public static AutoWorkDecision Choose(
            in AutoWorkFacts f,
            AutoWorkLedger ledger = null)
        {
            // No need is looked at until every state guard passes.
            var gate = AutonomousWorkChooser.Gate(in f);
            if (gate != AutoWorkReason.None)
            {
                return Refuse(gate, in f);
            }

            var now = f.Now;
            // Kept apart from day so that an unreliable clock reports TimeUnknown and a known
            // clock outside the window reports NotDaylight.
            var timeKnown = !f.TimeSkipping && Finite(f.DayFraction);
            var day = AutonomousWorkChooser.InWorkWindow(
                f.DayFraction,
                f.TimeSkipping);
            // Home within 60 m; a NaN or negative distance, or no home at all, counts as far.
            var homeNear = f.HasHome &&
                           Finite(f.DistanceToHome) &&
                           f.DistanceToHome >= 0f &&
                           f.DistanceToHome <=
                               AutonomousWorkChooser.MaximumHomeMeters;
            // Measured on the same distance, so any position within 8 m counts as at home and also
            // satisfies homeNear.
            var atHome = AutonomousWorkChooser.AtHome(f.DistanceToHome);

            // The first real reason a poll found nothing.
            var blocker = AutoWorkReason.None;
            // The running winner; haveBest tells a real offer apart from the default struct.
            AutoWorkDecision best = default(AutoWorkDecision);
            var haveBest = false;

            // Hunger blocks gathering and fishing only when food is carried; a hungry companion
            // without food counts as fed, so it can still work.
            var fed = !f.Hungry || !f.HasFood;
            // A copy, because C# local functions cannot capture an in parameter; OfferBase and
            // MaintainStock read this copy.
            var facts = f;
            // Fire, smelter and pack-product work all require the BaseUpkeep right and known
            // upkeep facts together.
            var upkeep = Has(f.Rights, AutoWorkRights.BaseUpkeep) &&
                         f.UpkeepKnown;

            // Keeps only the first reason noted, so the order of the need checks below sets which
            // reason a refusal reports.
            void Note(AutoWorkReason reason)
            {
                if (blocker == AutoWorkReason.None)
                {
                    blocker = reason;
                }
            }

            // Without a ledger nothing is ever on cooldown.
            bool Backed(AutoWorkKind kind, int lane = 0)
            {
                return ledger != null &&
                       ledger.CooldownRemaining(kind, now, lane) > 0d;
            }

            // Needs a strictly higher score to replace the current winner, so on a tie the offer
            // made earlier in Choose wins.
            void Offer(in AutoWorkDecision candidate)
            {
                if (!haveBest || candidate.Score > best.Score)
                {
                    best = candidate;
                    haveBest = true;
                }
            }

            // Shared path for home-based jobs: it clamps units, checks home, distance, commander,
            // a caller-supplied missing reason and the cooldown in that order, then offers either
            // the job or a walk home.
            void OfferBase(
                AutoWorkKind kind,
                AutoWorkReason why,
                float score,
                int units,
                int ceiling = AutonomousWorkChooser.PortionMaximum,
                AutoWorkReason missing = AutoWorkReason.None,
                int lane = 0)
            {
                // Units are clamped to the range 1 to the ceiling; with the default ceiling, 0
                // becomes 1 and 35 becomes 20.
                units = Math.Max(1, Math.Min(ceiling, units));
                if (!facts.HasHome)
                {
                    Note(AutoWorkReason.NoHome);
                    return;
                }
                if (!homeNear)
                {
                    Note(AutoWorkReason.HomeTooFar);
                    return;
                }
                if (!AutonomousWorkChooser.CommanderNearHome(
                        facts.CommanderDistanceToHome))
                {
                    Note(AutoWorkReason.CommanderAway);
                    return;
                }
                // A missing prerequisite passed in by the caller is noted only after the home and
                // commander checks pass, so those reasons take precedence.
                if (missing != AutoWorkReason.None)
                {
                    Note(missing);
                    return;
                }
                if (Backed(kind, lane))
                {
                    Note(AutoWorkReason.Cooldown);
                    return;
                }

                // A walk home carries the job as its follow-up, with the same units, score and
                // lane, so walking competes at the job's own score.
                if (atHome)
                {
                    var start = new AutoWorkDecision(
                        kind,
                        why,
                        5d,
                        AutoWorkKind.None,
                        units,
                        score,
                        false,
                        lane);
                    Offer(start);
                }
                else
                {
                    var walk = new AutoWorkDecision(
                        AutoWorkKind.ReturnHome,
                        AutoWorkReason.GoingHome,
                        5d,
                        kind,
                        units,
                        score,
                        false,
                        lane);
                    Offer(walk);
                }
            }

            // Eat: one not granted eat at all falls through to the other
            // needs instead of ending the poll.
            if (f.Hungry && Has(f.Rights, AutoWorkRights.EatWhenHungry) &&
                f.HasFood)
            {
                // An eat offer needs no home or commander check; only its cooldown can hold it
                // back.
                if (Backed(AutoWorkKind.Eat))
                {
                    Note(AutoWorkReason.Cooldown);
                }
                else
                {
                    // Scored 100, the highest here, with a 15-second retry value and the flag set,
                    // as tool repair also does.
                    var eat = new AutoWorkDecision(
                        AutoWorkKind.Eat,
                        AutoWorkReason.Hungry,
                        15d,
                        AutoWorkKind.None,
                        0,
                        AutonomousWorkChooser.ScoreEat,
                        true,
                        0);
                    Offer(eat);
                }
            }

            // Rest: tired or hurt away from the camp walks home first.
            if ((f.HealthFraction < AutonomousWorkChooser.RestBelowHealth ||
                 f.StaminaFraction <
                     AutonomousWorkChooser.RestBelowStamina) &&
                Has(f.Rights, AutoWorkRights.RestAtHome))
            {
                // Fires when health is below 0.7 or stamina below 0.5. No home or a far home only
                // notes a reason, and other needs may still win.
                if (!f.HasHome)
                {
                    Note(AutoWorkReason.NoHome);
                }
                else if (!homeNear)
                {
                    Note(AutoWorkReason.HomeTooFar);
                }
                else if (Backed(AutoWorkKind.Rest))
                {
                    Note(AutoWorkReason.Cooldown);
                }
                else if (atHome)
                {
                    // Resting at home is offered without the commander test that the walk home
                    // below requires.
                    var rest = new AutoWorkDecision(
                        AutoWorkKind.Rest,
                        AutoWorkReason.LowVigor,
                        5d,
                        AutoWorkKind.None,
                        0,
                        AutonomousWorkChooser.ScoreRest,
                        false,
                        0);
                    Offer(rest);
                }
                else if (!AutonomousWorkChooser.CommanderNearHome(
                             f.CommanderDistanceToHome))
                {
                    Note(AutoWorkReason.CommanderAway);
                }
                else
                {
                    // Walks home with Rest as the follow-up, scored 90 like resting itself.
                    var back = new AutoWorkDecision(
                        AutoWorkKind.ReturnHome,
                        AutoWorkReason.LowVigor,
                        5d,
                        AutoWorkKind.Rest,
                        0,
                        AutonomousWorkChooser.ScoreRest,
                        false,
                        0);
                    Offer(back);
                }
            }

            // Negative counts are floored to 0 and the sum is taken in long, then capped at
            // int.MaxValue, so two large counts cannot wrap.
            var packMaterials = (int)Math.Min(
                2147483647L,
                (long)Math.Max(0, f.PackWood) +
                Math.Max(0, f.PackStone));
            var packFish = Math.Max(0, f.PackFish);
            // A deposit line of 0 or less counts as 1. With 15 wood, 7 stone and a line of 20, the
            // total of 22 triggers a deposit.
            var haulMaterials = packMaterials >=
                                Math.Max(1, f.DepositLine);
            // Live catch rides along when the catch rules say to store it.
            var haulFish = packFish > 0 &&
                           FishingLullRules.AfterCatch(
                               packFish,
                               f.Overweight,
                               false,
                               0,
                               1) ==
                           FishingCatchUse.Store;
            // Pack products are counted only with base upkeep granted and
            // known.
            var haulProducts = upkeep
                ? Math.Max(0, f.PackProducts)
                : 0;
            // Products alone trigger a deposit only when neither materials nor fish do.
            var haulProductsOnly =
                !haulMaterials && !haulFish && haulProducts > 0;
            if (Has(f.Rights, AutoWorkRights.Economy) &&
                (haulMaterials || haulFish || haulProductsOnly))
            {
                // A deposit needs a known clock, daylight and a deposit chest, but no home or
                // commander check.
                if (!timeKnown)
                {
                    Note(AutoWorkReason.TimeUnknown);
                }
                else if (!day)
                {
                    Note(AutoWorkReason.NotDaylight);
                }
                else if (!f.DepositChest)
                {
                    Note(AutoWorkReason.NoChest);
                }
                else if (Backed(AutoWorkKind.Deposit))
                {
                    Note(AutoWorkReason.Cooldown);
                }
                else
                {
                    // The reason favours materials, then fish, then products. The units are the
                    // whole matching load, for example 22, and are not clamped to the portion.
                    var deposit = new AutoWorkDecision(
                        AutoWorkKind.Deposit,
                        haulMaterials
                            ? AutoWorkReason.PackLoaded
                            : haulFish
                                ? AutoWorkReason.FishLoaded
                                : AutoWorkReason.ProductsLoaded,
                        5d,
                        AutoWorkKind.None,
                        haulMaterials
                            ? packMaterials
                            : haulFish ? packFish : haulProducts,
                        AutonomousWorkChooser.ScoreDeposit,
                        false,
                        0);
                    Offer(deposit);
                }
            }

            // Like eating, tool repair needs no home, daylight or commander check; it is scored
            // 70, the value of ScoreRepair.
            if (f.ToolWorn && Has(f.Rights, AutoWorkRights.Repair))
            {
                if (Backed(AutoWorkKind.Repair))
                {
                    Note(AutoWorkReason.Cooldown);
                }
                else
                {
                    var repair = new AutoWorkDecision(
                        AutoWorkKind.Repair,
                        AutoWorkReason.ToolWorn,
                        15d,
                        AutoWorkKind.None,
                        0,
                        70f,
                        true,
                        0);
                    Offer(repair);
                }
            }

            // Requires upkeep, units of fuel to bring, and at least one empty or low fire.
            var haveFireJob =
                upkeep &&
                f.FireUnits > 0 &&
                f.FireEmpty + f.FireLow > 0;
            // Only empty fires are offered at this early position with score 68; fires that are
            // only low are offered later at 33.
            if (haveFireJob && f.FireEmpty > 0)
            {
                OfferBase(
                    AutoWorkKind.Refuel,
                    AutoWorkReason.FireEmpty,
                    ScoreRefuelEmpty,
                    f.FireUnits);
            }
            else if (upkeep &&
                     !haveFireJob &&
                     f.FireShort > 0)
            {
                // Fires lack fuel but no refuel job could be formed, so the shortage itself is
                // reported.
                Note(AutoWorkReason.NoFuelStock);
            }

            // Cooking is skipped entirely unless the Cooking right is granted and the food facts
            // are known.
            if (Has(f.Rights, AutoWorkRights.Cooking) &&
                f.FoodKnown)
            {
                // Cooked fish is kept up to its default target.
                const int FishTarget =
                    AutonomousWorkChooser.DefaultCookedFishTarget;
                // Cooked fish is judged against a target of 10 by the catch rules, and only a Cook
                // verdict counts.
                var cookFish = f.FishCookMake > 0 &&
                    FishingLullRules.AfterCatch(
                        1,
                        f.Overweight,
                        true,
                        Math.Max(0, f.CookedFishStock),
                        FishTarget) ==
                        FishingCatchUse.Cook;
                // A food job needs both something wanted and something makeable; it takes priority
                // over cooking fish.
                var haveCookJob = f.FoodWant > 0 && f.FoodMake > 0;
                if (haveCookJob || cookFish)
                {
                    // For fish, the portion is what can be cooked, capped by the gap to 10: with 7
                    // cooked fish in stock and 5 cookable, the portion is 3.
                    var units = haveCookJob
                        ? f.FoodMake
                        : Math.Min(
                            f.FishCookMake,
                            FishTarget -
                                Math.Max(0, f.CookedFishStock));
                    // Raises a zero or negative gap to 1 and caps any portion at 20.
                    units = Math.Max(
                        1,
                        Math.Min(
                            AutonomousWorkChooser.PortionMaximum,
                            units));
                    var why = haveCookJob
                        ? AutoWorkReason.FoodLow
                        : AutoWorkReason.FishCatch;
                    // Same checks as OfferBase, except that the reason it reports depends on
                    // whether food or fish drove the job.
                    if (!f.HasHome)
                    {
                        Note(AutoWorkReason.NoHome);
                    }
                    else if (!homeNear)
                    {
                        Note(AutoWorkReason.HomeTooFar);
                    }
                    else if (!AutonomousWorkChooser.CommanderNearHome(
                                 f.CommanderDistanceToHome))
                    {
                        Note(AutoWorkReason.CommanderAway);
                    }
                    else if (Backed(AutoWorkKind.CookStock))
                    {
                        Note(AutoWorkReason.Cooldown);
                    }
                    else if (atHome)
                    {
                        var cook = new AutoWorkDecision(
                            AutoWorkKind.CookStock,
                            why,
                            5d,
                            AutoWorkKind.None,
                            units,
                            AutonomousWorkChooser.ScoreCook,
                            false,
                            0);
                        Offer(cook);
                    }
                    else
                    {
                        var back = new AutoWorkDecision(
                            AutoWorkKind.ReturnHome,
                            AutoWorkReason.GoingHome,
                            5d,
                            AutoWorkKind.CookStock,
                            units,
                            AutonomousWorkChooser.ScoreCook,
                            false,
                            0);
                        Offer(back);
                    }
                }
                else if (f.FoodWant > 0)
                {
                    // Food is wanted but nothing can be made: FoodShort when stations exist,
                    // NoStation when none do.
                    Note(f.FoodStations
                        ? AutoWorkReason.FoodShort
                        : AutoWorkReason.NoStation);
                }
            }

            // Urgent smelter needs are offered here, ahead of gathering, so they are noted and
            // scored before it.
            if (upkeep)
            {
                if (f.TendNeed == UpkeepNeed.Urgent &&
                    f.TendUnits > 0)
                {
                    // Ready coal that the ledger shows as fed recently; without a ledger this is
                    // always false.
                    var coalAboutToBurn =
                        f.TendCoalReady &&
                        ledger != null &&
                        ledger.CoalReadyFedRecently(now);
                    // Scored 31 instead of 63 when the ready coal was fed recently. The lane
                    // depends on the station mode and whether coal is ready; coal-ready lands on
                    // lane 14.
                    OfferBase(
                        AutoWorkKind.TendSmelter,
                        f.TendFuelOnly
                            ? AutoWorkReason.StationDryFuel
                            : f.TendCoalReady
                                ? AutoWorkReason.StationIdle
                                : AutoWorkReason.StationDry,
                        // Ready coal that was fed lately ranks as a start,
                        // otherwise the station counts as dry.
                        coalAboutToBurn
                            ? AutonomousWorkChooser.ScoreTendStart
                            : AutonomousWorkChooser.ScoreTendDry,
                        f.TendUnits,
                        lane: TendLane(
                            f.TendMode,
                            true,
                            false,
                            f.TendCoalReady));
                }
                // An urgent coal need scores 63 on lane 12. It ties with an urgent tend, and the
                // tend offered just before wins the tie.
                if (f.CoalNeed == UpkeepNeed.Urgent &&
                    f.CoalUnits > 0)
                {
                    OfferBase(
                        AutoWorkKind.TendSmelter,
                        AutoWorkReason.CoalNeeded,
                        AutonomousWorkChooser.ScoreTendDry,
                        f.CoalUnits,
                        lane: TendLane(
                            TendMode.Load,
                            true,
                            true,
                            false));
                }
            }

            // Materials are gathered only in daylight, with the stock
            // known and below its start threshold.
            void MaintainStock(
                AutoWorkKind kind,
                AutoWorkReason why,
                float baseScore,
                int stock,
                int target,
                bool known,
                bool chest,
                bool tool)
            {
                // A zero or negative target switches this stock off silently, without noting any
                // reason.
                if (target <= 0)
                {
                    return;
                }
                if (!timeKnown)
                {
                    Note(AutoWorkReason.TimeUnknown);
                    return;
                }
                if (!day)
                {
                    Note(AutoWorkReason.NotDaylight);
                    return;
                }
                if (!fed)
                {
                    Note(AutoWorkReason.NotFed);
                    return;
                }
                if (!known)
                {
                    Note(AutoWorkReason.StockUnknown);
                    return;
                }
                // With a wood target of 100, gathering starts only once stock falls to 69 or less;
                // at 70 it reports StockEnough.
                if (stock >= AutonomousWorkChooser.StartThreshold(target))
                {
                    Note(AutoWorkReason.StockEnough);
                    return;
                }
                if (!chest)
                {
                    Note(AutoWorkReason.NoChest);
                    return;
                }
                if (!tool)
                {
                    Note(AutoWorkReason.NoTool);
                    return;
                }
                // Jobs counted for today are capped by the facts' own maximum; a maximum of 0
                // blocks every gathering job.
                if (facts.JobsToday >= facts.MaxJobsPerDay)
                {
                    Note(AutoWorkReason.DailyLimit);
                    return;
                }
                if (!facts.HasHome)
                {
                    Note(AutoWorkReason.NoHome);
                    return;
                }
                if (!homeNear)
                {
                    Note(AutoWorkReason.HomeTooFar);
                    return;
                }
                if (!AutonomousWorkChooser.CommanderNearHome(
                        facts.CommanderDistanceToHome))
                {
                    Note(AutoWorkReason.CommanderAway);
                    return;
                }
                if (Backed(kind))
                {
                    Note(AutoWorkReason.Cooldown);
                    return;
                }

                // The deficit is never below 1. Wood with a target of 100, 40 in stock and a
                // portion of 20 gives a deficit of 60, 20 units, an urgency of 0.6 and a score of
                // 40 + 12 = 52.
                var deficit = Math.Max(1, target - Math.Max(0, stock));
                var units = Math.Min(
                    AutonomousWorkChooser.ClampPortion(facts.PortionUnits),
                    deficit);
                // target is positive here because of the first check, so the division is defined;
                // urgency reaches 1 when stock is 0 or negative.
                var urgency = Math.Min(
                    1f,
                    (float)deficit / (float)target);
                var score = baseScore + 20f * urgency;
                if (atHome)
                {
                    var start = new AutoWorkDecision(
                        kind,
                        why,
                        5d,
                        AutoWorkKind.None,
                        units,
                        score,
                        false,
                        0);
                    Offer(start);
                }
                else
                {
                    var walk = new AutoWorkDecision(
                        AutoWorkKind.ReturnHome,
                        AutoWorkReason.GoingHome,
                        5d,
                        kind,
                        units,
                        score,
                        false,
                        0);
                    Offer(walk);
                }
            }

            // Wood is tried before stone, so on an equal score wood wins.
            if (Has(f.Rights, AutoWorkRights.Economy))
            {
                // Passes 40 directly as the base score, the value of ScoreWood.
                MaintainStock(
                    AutoWorkKind.GatherWood,
                    AutoWorkReason.WoodLow,
                    40f,
                    f.WoodStock,
                    f.WoodTarget,
                    f.WoodStockKnown,
                    f.WoodChest,
                    f.WoodTool);
                MaintainStock(
                    AutoWorkKind.GatherStone,
                    AutoWorkReason.StoneLow,
                    AutonomousWorkChooser.ScoreStone,
                    f.StoneStock,
                    f.StoneTarget,
                    f.StoneStockKnown,
                    f.StoneChest,
                    f.StoneTool);
            }

            // The low-priority upkeep tier, offered after gathering, so its reasons are noted only
            // after the gathering reasons.
            if (upkeep)
            {
                // Fires that are only low, because no fire is empty.
                if (haveFireJob && f.FireEmpty == 0)
                {
                    OfferBase(
                        AutoWorkKind.Refuel,
                        AutoWorkReason.FireLow,
                        ScoreRefuelLow,
                        f.FireUnits);
                }

                // A routine tend on an odd lane set by its mode; the coal-ready flag is passed as
                // false here.
                if (f.TendNeed == UpkeepNeed.Low &&
                    f.TendUnits > 0)
                {
                    OfferBase(
                        AutoWorkKind.TendSmelter,
                        AutoWorkReason.StationIdle,
                        ScoreTendStart,
                        f.TendUnits,
                        lane: TendLane(
                            f.TendMode,
                            false,
                            false,
                            false));
                }
                else if (f.TendShort &&
                         f.TendNeed == UpkeepNeed.None)
                {
                    // Nothing is pending at the station, but supply is short, so it reports
                    // NoSupply.
                    Note(AutoWorkReason.NoSupply);
                }
                // A low coal need scores 29 on lane 11.
                if (f.CoalNeed == UpkeepNeed.Low &&
                    f.CoalUnits > 0)
                {
                    OfferBase(
                        AutoWorkKind.TendSmelter,
                        AutoWorkReason.CoalLow,
                        ScoreCoalStock,
                        f.CoalUnits,
                        lane: TendLane(
                            TendMode.Load,
                            false,
                            true,
                            false));
                }
                else if (f.CoalNeed == UpkeepNeed.None && f.CoalNoKiln)
                {
                    // With no coal need, a missing kiln is reported before missing wood.
                    Note(AutoWorkReason.NoKiln);
                }
                else if (f.CoalNeed == UpkeepNeed.None && f.CoalNoWood)
                {
                    Note(AutoWorkReason.NoWoodForCoal);
                }
            }

            // Base repair is daylight work and needs a hammer, carried or
            // in the hammer chest.
            if (Has(f.Rights, AutonomousWorkChooser.RightFor(
                    AutoWorkKind.RepairBase)) &&
                f.RepairKnown)
            {
                // Gated by both Repair and BaseUpkeep but not by UpkeepKnown; RepairKnown governs
                // instead.
                if (f.RepairPieces > 0)
                {
                    if (!timeKnown)
                    {
                        Note(AutoWorkReason.TimeUnknown);
                    }
                    else if (!day)
                    {
                        Note(AutoWorkReason.NotDaylight);
                    }
                    else if (!f.RepairHammer && !f.RepairHammerChest)
                    {
                        Note(AutoWorkReason.NoHammer);
                    }
                    else
                    {
                        // A hammer carried or in the hammer chest suffices. Units may reach 999
                        // pieces instead of 20.
                        OfferBase(
                            AutoWorkKind.RepairBase,
                            AutoWorkReason.BaseDamaged,
                            ScoreRepairBase,
                            f.RepairPieces,
                            AutonomousWorkChooser.
                                RepairBaseMaximumUnits);
                    }
                }
                else if (f.RepairNoStation > 0)
                {
                    // There was damage, but none near a build station.
                    Note(AutoWorkReason.NoBuildStation);
                }
            }

            // Collecting needs Economy and known collect facts; it offers only when both units and
            // targets are positive.
            if (Has(f.Rights, AutoWorkRights.Economy) && f.CollectKnown)
            {
                if (f.CollectUnits > 0 && f.CollectTargets > 0)
                {
                    // Collecting is daylight work.
                    if (!timeKnown)
                    {
                        Note(AutoWorkReason.TimeUnknown);
                    }
                    else if (!day)
                    {
                        Note(AutoWorkReason.NotDaylight);
                    }
                    else
                    {
                        // Scored 62 when any target is full, otherwise 30. A missing chest is
                        // passed as the missing reason, so it is noted only once home and
                        // commander pass.
                        OfferBase(
                            AutoWorkKind.Collect,
                            AutoWorkReason.CollectReady,
                            f.CollectFull > 0
                                ? AutonomousWorkChooser.ScoreCollectFull
                                : AutonomousWorkChooser.ScoreCollect,
                            f.CollectUnits,
                            AutonomousWorkChooser.CollectMaximumUnits,
                            f.CollectChest
                                ? AutoWorkReason.None
                                : AutoWorkReason.NoChest);
                    }
                }
                else if (f.CollectNoRoom)
                {
                    // Nothing to collect because there is no room, which is reported as
                    // Overweight.
                    Note(AutoWorkReason.Overweight);
                }
            }

            // Keep-stock rows need Economy, known facts and a non-null list.
            if (Has(f.Rights, AutonomousWorkChooser.RightFor(
                        AutoWorkKind.KeepStock)) &&
                f.KeepStockKnown && f.KeepStock != null)
            {
                // Rows are walked in the order KeepStockRules.Ordered returns them.
                foreach (var line in KeepStockRules.Ordered(f.KeepStock))
                {
                    // A full row is skipped without noting a reason.
                    if (line.Need == KeepStockNeed.Full)
                    {
                        continue;
                    }
                    // Any other unmet need is noted through KeepStockReason, and the walk moves on
                    // to the next row.
                    if (line.Need != KeepStockNeed.None)
                    {
                        Note(AutonomousWorkChooser.KeepStockReason(
                            line.Need));
                        continue;
                    }

                    // Each of the first five slots has its own lane, so one row's cooldown does
                    // not hold back the others.
                    var lane = AutonomousWorkChooser.KeepStockLane(
                        line.Slot);
                    if (Backed(AutoWorkKind.KeepStock, lane))
                    {
                        // This row waits out its cooldown; the next row
                        // may still be commissioned at once.
                        Note(AutoWorkReason.Cooldown);
                        continue;
                    }

                    // Breaks even when OfferBase declines; the only checks left in it are home,
                    // distance and commander, which would fail the same way for every later row.
                    OfferBase(
                        AutoWorkKind.KeepStock,
                        AutoWorkReason.KeepStockLow,
                        AutonomousWorkChooser.ScoreKeepStock,
                        line.Units,
                        AutonomousWorkChooser.KeepStockMaximumUnits,
                        lane: lane);
                    // The first row offered wins.
                    break;
                }
            }

            // Fishing is asked only with Economy granted and fishing enabled; an unknown clock
            // stops it before the lull rules run.
            if (Has(f.Rights, AutoWorkRights.Economy)
                && f.FishingEnabled)
            {
                if (!timeKnown)
                {
                    Note(AutoWorkReason.TimeUnknown);
                }
                else
                {
                    // The gate has already refused open orders and danger, so OtherWork and Threat
                    // are false on this path. The commander must be flagged near and also be
                    // within 40 m of home. Non-finite idle time or stamina is passed as NaN.
                    var lull = new FishingLullFacts
                    {
                        Enabled = true,
                        Granted = true,
                        OtherWork = f.OrderOpen,
                        Threat = f.Danger,
                        Night = !day,
                        DaylightOnly = true,
                        CommanderNear = f.FishCommanderNear &&
                                        AutonomousWorkChooser.
                                            CommanderNearHome(
                                                f.CommanderDistanceToHome),
                        RodReady = f.RodReady,
                        Overweight = f.Overweight,
                        WaterNear = f.WaterNear,
                        IdleSeconds = Finite(f.IdleSeconds)
                            ? f.IdleSeconds
                            : double.NaN,
                        StaminaFraction = Finite(f.StaminaFraction)
                            ? f.StaminaFraction
                            : double.NaN,
                        Bait = f.Bait,
                        FishStock = f.FishStock,
                    };
                    // The lull rules decide against the fish target; any verdict other than Fish
                    // is turned into a reason.
                    var verdict = FishingLullRules.Decide(
                        in lull,
                        f.FishTarget);
                    if (verdict != FishingLullVerdict.Fish)
                    {
                        // A verdict with no matching reason is not noted, which leaves room for a
                        // later reason to be reported.
                        var why = AutonomousWorkChooser.LullReason(verdict);
                        if (why != AutoWorkReason.None)
                        {
                            Note(why);
                        }
                    }
                    else if (!f.FishStockKnown)
                    {
                        Note(AutoWorkReason.StockUnknown);
                    }
                    else if (!fed)
                    {
                        Note(AutoWorkReason.NotFed);
                    }
                    else if (packFish >= 8)
                    {
                        // A pack of eight or more fish is reported as NoChest.
                        Note(AutoWorkReason.NoChest);
                    }
                    else if (f.JobsToday >= f.MaxJobsPerDay)
                    {
                        Note(AutoWorkReason.DailyLimit);
                    }
                    else if (!f.HasHome)
                    {
                        Note(AutoWorkReason.NoHome);
                    }
                    else if (!homeNear)
                    {
                        Note(AutoWorkReason.HomeTooFar);
                    }
                    else if (Backed(AutoWorkKind.Fish))
                    {
                        Note(AutoWorkReason.Cooldown);
                    }
                    else
                    {
                        // One bout fetches toward the target; eight fish
                        // in the pack are the ceiling.
                        var portion = FishingLullRules.CatchGoal(
                            f.FishStock,
                            f.FishTarget,
                            f.Bait,
                            f.MaxCatch);
                        // The catch goal is clamped to at least 1 and at most 20 or the room left
                        // under eight fish. With 5 fish in the pack and a goal of 6, the portion
                        // is 3. packFish is at most 7 here, so the room is at least 1.
                        portion = Math.Max(
                            1,
                            Math.Min(
                                portion,
                                Math.Min(
                                    AutonomousWorkChooser.PortionMaximum,
                                    8 - packFish)));

                        // Scored 20, the value of ScoreFish, so fishing wins only when nothing
                        // else is offered.
                        var catchJob = new AutoWorkDecision(
                            AutoWorkKind.Fish,
                            AutoWorkReason.FishLow,
                            5d,
                            AutoWorkKind.None,
                            portion,
                            20f,
                            false,
                            0);
                        Offer(catchJob);
                    }
                }
            }

            // With no offer, the first noted reason is returned, or NothingToDo when no need even
            // applied.
            return haveBest
                ? best
                : Refuse(
                    blocker == AutoWorkReason.None
                        ? AutoWorkReason.NothingToDo
                        : blocker,
                    in f);
        }

        /// <summary>
        /// Maps a keep-stock need to the reason the chooser reports.
        /// </summary>
        public static AutoWorkReason KeepStockReason(KeepStockNeed need)
        {
            // Full and None fall through to None; Choose handles both before calling this.
            switch (need)
            {
                case KeepStockNeed.Unknown:
                    return AutoWorkReason.StockUnknown;
                case KeepStockNeed.NoRecipe:
                    return AutoWorkReason.KeepStockNoRecipe;
                case KeepStockNeed.NoStation:
                    return AutoWorkReason.KeepStockNoStation;
                case KeepStockNeed.NoInput:
                    return AutoWorkReason.KeepStockNoInput;
                case KeepStockNeed.NoChest:
                    return AutoWorkReason.NoChest;
                case KeepStockNeed.NoCookRight:
                    return AutoWorkReason.KeepStockNoCookRight;
                default:
                    return AutoWorkReason.None;
            }
        }

        /// <summary>
        /// The reason the idle chooser records when the lull declines to
        /// fish.
        /// </summary>
        public static AutoWorkReason LullReason(FishingLullVerdict verdict)
        {
            // Fish and any verdict not listed map to None, which Choose then leaves unnoted.
            switch (verdict)
            {
                case FishingLullVerdict.Busy:
                    return AutoWorkReason.Busy;
                case FishingLullVerdict.Danger:
                    return AutoWorkReason.Danger;
                case FishingLullVerdict.NotIdle:
                    return AutoWorkReason.NotIdleYet;
                case FishingLullVerdict.Night:
                    return AutoWorkReason.NotDaylight;
                case FishingLullVerdict.CommanderAway:
                    return AutoWorkReason.CommanderAway;
                case FishingLullVerdict.NoRod:
                    return AutoWorkReason.NoRod;
                case FishingLullVerdict.NoBait:
                    return AutoWorkReason.NoBait;
                case FishingLullVerdict.LowStamina:
                    return AutoWorkReason.LowStamina;
                case FishingLullVerdict.Overweight:
                    return AutoWorkReason.Overweight;
                case FishingLullVerdict.StockFull:
                    return AutoWorkReason.StockEnough;
                case FishingLullVerdict.NoWater:
                    return AutoWorkReason.NoWater;
                default:
                    return AutoWorkReason.None;
            }
        }
    }
}
