using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Whether a source counts as reachable, and what the trip there
    /// and back is worth. Pure: every distance in
    /// meters, every stamina in Valheim units.
    ///
    /// The rule the whole thing holds to: a source is reachable when
    /// the body can get there, gather, and get back with what it
    /// carries, at the cost movement says.
    /// </summary>
    public static class SwimReachRules
    {
        /// <summary>What a swim meter costs against a walk meter.
        /// Swimming is slower and hungrier than walking; this
        /// weight is only what compares the two routes against each
        /// other.</summary>
        public const float SwimCostWeight = 3f;

        /// <summary>What waiting on the bank instead of swimming adds to
        /// the trip. Swimming is what she does: waiting is the resort,
        /// paid only when the water is bad enough for it.</summary>
        public const float WaitPenaltyMeters = 20f;

        /// <summary>How long a refused way stays refused,
        /// so the same refusal is not worked again every few
        /// seconds.</summary>
        public const float RefusedSkipSeconds = 30f;

        /// <summary>How many ways a refused stand-swim is worked further
        /// into: a budget, not a guard.</summary>
        public const int StandPathBudget = 6;

        /// <summary>The same count for the dry alternatives.
        /// </summary>
        public const int DryAlternativeBudget = 4;

        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>Walked meters count once, swum meters SwimCostWeight
        /// times; the swum part never exceeds the route. Non-finite or
        /// negative input gives NaN.</summary>
        public static float Cost(float routeMeters, float swimMeters)
        {
            if (!Finite(routeMeters) || !Finite(swimMeters)
                || routeMeters < 0f || swimMeters < 0f)
            {
                return float.NaN;
            }
            // The swum part is capped at the route. Example: route 10 and swim 20 gives 0 + 3 × 10
            // = 30.
            float swam = Math.Min(swimMeters, routeMeters);
            // Example: route 50 with 10 swum gives 40 + 30 = 70.
            return routeMeters - swam
                + SwimCostWeight * swam;
        }

        /// <summary>What a crossing adds over walking: twice the swum
        /// distance, plus the wait penalty when she waits on the bank.
        /// </summary>
        public static float ExtraCost(float swimMeters, bool waitsOnBank)
        {
            // Twice the swum meters is what SwimCostWeight 3 adds over a walked meter. Example: 10
            // m while waiting on the bank gives 20 + 20 = 40.
            return Finite(swimMeters) && swimMeters >= 0f
                ? 2f * swimMeters
                    + (waitsOnBank ? WaitPenaltyMeters : 0f) : float.NaN;
        }

        /// <summary>Coming back with the harvest: true when
        /// the pack plus the remaining units would weigh more than may be
        /// carried. Unreadable input counts as encumbered.</summary>
        public static bool ReturnEncumbered(
            float packWeight, float maxCarry, float unitWeight, int remainingUnits)
        {
            // A negative unit count counts as none. Example: pack 280, unit 2 and 15 units give
            // 310 > 300, so she is encumbered.
            return !Finite(packWeight) || !Finite(maxCarry)
                || !Finite(unitWeight) || packWeight < 0f || maxCarry <= 0f
                || unitWeight < 0f
                || packWeight + unitWeight * Math.Max(0, remainingUnits)
                   > maxCarry;
        }

        /// <summary>One source, the trip there and the trip back with the
        /// harvest. The return is read at full stamina, with the load
        /// it brings back and without the danger fear.
        /// The cost is the route with each swum meter weighted by
        /// SwimCostWeight, plus the wait penalty when she waits on the
        /// bank.</summary>
        public static SwimReach Judge(in SwimReachFacts f)
        {
            SwimReach r = default(SwimReach);
            r.Kind = SwimReachKind.Unknown;
            r.There = SwimVerdict.None;
            r.Back = SwimVerdict.None;
            r.Cost = float.NaN;
            // A dry path wins before any water fact is read. Its cost is the plain route, or NaN
            // if the route is unreadable.
            if (f.DryPath)
            {
                r.Kind = SwimReachKind.Dry;
                r.Cost = Finite(f.RouteMeters) && f.RouteMeters >= 0f
                    ? f.RouteMeters : float.NaN;
                return r;
            }
            // With neither a dry nor a swim path, the reading stays Unknown with a NaN cost.
            if (!f.SwimPath)
            {
                return r;
            }
            // A source standing in water is refused before any swim is judged.
            if (f.SiteInWater)
            {
                r.Kind = SwimReachKind.Refused;
                r.Refusal = SwimReachRefusal.SiteInWater;
                return r;
            }
            SwimDecision there = SwimRules.Decide(f.There);
            r.There = there.Verdict;
            r.SwimMeters = f.There.SwimMeters;
            // An unreadable way there leaves the reading Unknown rather than Refused.
            if (there.Verdict == SwimVerdict.NotFinite)
            {
                return r;
            }
            if (there.Verdict != SwimVerdict.Swim
                && there.Verdict != SwimVerdict.WaitOnBank
                && there.Verdict != SwimVerdict.None)
            {
                r.Kind = SwimReachKind.Refused;
                r.Refusal = SwimReachRefusal.SwimThere;
                return r;
            }
            // No water on the way means no return judgement is needed. The reading counts as a
            // swim with zero swum meters.
            if (there.Verdict == SwimVerdict.None)
            {
                // No crossing at all: the cost is the route's own.
                r.Kind = SwimReachKind.Swim;
                r.SwimMeters = 0f;
                r.Cost = Cost(f.RouteMeters, 0f);
                return r;
            }
            // The return copies the way there and changes only stamina, load and danger. Distance,
            // serpents and open sea are judged again.
            SwimFacts back = f.There;
            back.Stamina = back.MaxStamina;
            back.Encumbered = f.ReturnEncumbered;
            back.Danger = false;
            SwimDecision ret = SwimRules.Decide(back);
            r.Back = ret.Verdict;
            // A return that would need a wait on the bank is refused. Only the way there may wait.
            bool backFine = ret.Verdict == SwimVerdict.Swim
                || ret.Verdict == SwimVerdict.None;
            if (!backFine)
            {
                r.Kind = SwimReachKind.Refused;
                r.Refusal = SwimReachRefusal.ReturnLoaded;
                return r;
            }
            r.Kind = SwimReachKind.Swim;
            r.WaitsOnBank = there.Verdict == SwimVerdict.WaitOnBank;
            // Example: route 60 with 15 swum, waiting on the bank, gives 45 + 45 + 20 = 110.
            r.Cost = Cost(f.RouteMeters, f.There.SwimMeters)
                + (r.WaitsOnBank ? WaitPenaltyMeters : 0f);
            return r;
        }

        /// <summary>Dry and swim readings admit the source; refused and
        /// unknown do not.</summary>
        public static bool Admitted(in SwimReach r)
        {
            return r.Kind == SwimReachKind.Dry || r.Kind == SwimReachKind.Swim;
        }

        /// <summary>Walk when the dry way costs no more than the swim, or
        /// the swim cost is unknown.</summary>
        public static bool PreferDry(float dryMeters, float swimCost)
        {
            // A tie goes to the dry way. An unreadable dry distance never wins.
            return Finite(dryMeters) && dryMeters >= 0f
                && (!Finite(swimCost) || dryMeters <= swimCost);
        }

        /// <summary>The sentence the swim is refused with; "" on every
        /// reading that is not a refusal. SiteInWater is the source's,
        /// ReturnLoaded is the return's, the others follow the verdict
        /// of the way there; everything else means the swim is not
        /// allowed.</summary>
        public static string DescribeRu(in SwimReach r)
        {
            if (r.Kind != SwimReachKind.Refused)
            {
                return "";
            }
            // Refusal kinds are checked first. Only a SwimThere refusal looks at the verdict of
            // the way there.
            if (r.Refusal == SwimReachRefusal.SiteInWater)
            {
                return CoreText.Text(SwimReachTexts.SiteInWater);
            }
            if (r.Refusal == SwimReachRefusal.ReturnLoaded)
            {
                return CoreText.Text(SwimReachTexts.ReturnLoaded);
            }
            return r.There == SwimVerdict.TooFar ? CoreText.Text(SwimReachTexts.TooFar)
                : r.There == SwimVerdict.DeepSea ? CoreText.Text(SwimReachTexts.DeepSea)
                : r.There == SwimVerdict.Serpent ? CoreText.Text(SwimReachTexts.Serpent)
                : r.There == SwimVerdict.Danger
                    ? CoreText.Text(SwimReachTexts.Danger)
                : r.There == SwimVerdict.CannotSwim
                    ? CoreText.Text(SwimReachTexts.CannotSwim)
                    : CoreText.Text(SwimReachTexts.NotAllowed);
        }
    }

    /// <summary>
    /// The sentences a refused swim is explained with
    /// (SwimReachRules.DescribeRu), in Russian and English.
    /// </summary>
    public static class SwimReachTexts
    {
        public static readonly CoreLine SiteInWater = new CoreLine(
            "core.swimreach.siteinwater",
            "источник стоит в глубокой воде: оттуда не работают",
            "the source stands in deep water: no one works from there");

        public static readonly CoreLine ReturnLoaded = new CoreLine(
            "core.swimreach.returnloaded",
            "обратно с грузом не доплыву даже с полной выносливостью",
            "I could not swim back with the load even at full stamina");

        public static readonly CoreLine TooFar = new CoreLine(
            "core.swimreach.toofar",
            "заплыв слишком длинный для моей выносливости",
            "the swim is too long for my stamina");

        public static readonly CoreLine DeepSea = new CoreLine(
            "core.swimreach.deepsea",
            "там открытое море",
            "that is the open sea");

        public static readonly CoreLine Serpent = new CoreLine(
            "core.swimreach.serpent",
            "рядом морской змей",
            "a sea serpent is near");

        public static readonly CoreLine Danger = new CoreLine(
            "core.swimreach.danger",
            "рядом опасность",
            "danger is near");

        public static readonly CoreLine CannotSwim = new CoreLine(
            "core.swimreach.cannotswim",
            "я не умею плавать",
            "I cannot swim");

        public static readonly CoreLine NotAllowed = new CoreLine(
            "core.swimreach.notallowed",
            "заплыв не разрешён",
            "swimming is not allowed");

        /// <summary>
        /// This stays below the lines. Static initializers run in textual order, so a line declared
        /// after it would still be null when Collect runs.
        /// </summary>
        public static readonly CoreLine[] All = CoreText.Collect(
            typeof(SwimReachTexts));
    }
}
