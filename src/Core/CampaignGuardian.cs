using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Stateful front end. Keeps the hysteresis memory, packages the inputs the pure layer needs, and
    /// records why it last decided anything. The fields the host cannot supply from a `CampaignContext`
    /// (`Need`, food arithmetic, durability, worn armour) come in through an optional `extras` delegate,
    /// which is how the host fills them without this class ever touching Unity.
    /// </summary>
    public sealed class CampaignGuardian : ICampaignGuardian
    {
        /// <summary>
        /// The one-shot flags noted here are consumed and cleared by the next `Consult`, so each
        /// note affects exactly one decision.
        /// </summary>
        readonly GuardianPolicy policy;
        readonly Func<CampaignContext, GuardianExtras> extras;
        readonly IReadinessKnowledge knowledge;
        bool homeUnreachable;
        bool depositRefused;
        readonly GuardianState state = new GuardianState();

        /// <summary>When the companion left base this trip (NaN until the context says he is out).</summary>
        double tripStart = double.NaN;

        /// <summary>
        /// A null policy means the default `GuardianPolicy`. Null extras or knowledge leave those
        /// inputs at their defaults or derived from the context.
        /// </summary>
        public CampaignGuardian(GuardianPolicy policy = null, Func<CampaignContext, GuardianExtras> extras = null,
            IReadinessKnowledge knowledge = null)
        {
            this.policy = policy ?? new GuardianPolicy();
            this.extras = extras;
            this.knowledge = knowledge;
        }

        public GuardianMode Mode => state.Mode;
        public GuardianState State => state;
        /// <summary>The decision returned by the last `Consult`, or null if none yet.</summary>
        public GuardianDecision Last { get; private set; }

        /// <summary>
        /// This also drops any pending unreachable or refused note, so a note taken before a reset
        /// never reaches a later decision.
        /// </summary>
        public void Reset()
        {
            state.Reset();
            tripStart = double.NaN;
            Last = null;
            homeUnreachable = depositRefused = false;
        }

        public void Depart()
        {
            // Departing only counts from `AtHome`. A call in any other mode is ignored and keeps
            // that mode's clocks.
            if (state.Mode != GuardianMode.AtHome) return;
            state.Mode = GuardianMode.Out;
            state.ModeReason = GuardianReason.None;
            state.ModeSince = double.NaN;
            state.OutSince = double.NaN;
            tripStart = double.NaN;   // the next consult reads the trip off the live position
        }

        public void NoteHomeUnreachable() => homeUnreachable = true;
        public void NoteDepositRefused() => depositRefused = true;

        public string Save() => state.Encode();

        public bool Restore(string text)
        {
            // On a failed decode the current state is left as it was.
            if (!GuardianState.TryDecode(text, out var loaded)) return false;
            // Resetting first returns the fields not copied below, such as `ModeSince` and
            // `OutSince`, to their defaults instead of keeping the old trip's values.
            state.Reset();
            state.Mode = loaded.Mode;
            state.ModeReason = loaded.ModeReason;
            state.Returns = loaded.Returns;
            state.Deposits = loaded.Deposits;
            state.Eats = loaded.Eats;
            state.Reports = loaded.Reports;
            state.SameReason = loaded.SameReason;
            state.LastReason = loaded.LastReason;
            tripStart = double.NaN;
            return true;
        }

        /// <summary>Pure decision for one consideration. Mutates only the state the rules lay claim to.</summary>
        public GuardianDecision Consult(CampaignContext context, CampaignPhase phase)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            GuardianExtras more = null;
            if (extras != null)
            {
                // On a throw the defaults of an empty `GuardianExtras` stand in, the same as
                // having no extras at all.
                try { more = extras(context); }
                catch (Exception) { more = null; }   // a bad host probe must never stop a staying decision
            }
            var input = InputFrom(context, phase, more, ref tripStart, knowledge);
            // These notes only ever switch the input on, on top of whatever the extras reported,
            // and are then cleared.
            if (homeUnreachable) { input.HomeUnreachable = true; homeUnreachable = false; }
            if (depositRefused) { input.DepositRefused = true; depositRefused = false; }
            // `Decide` may change `state` (mode, counters, reasons). This is the only place the
            // guardian hands it over.
            var decision = GuardianRules.Decide(input, state, policy);
            Last = decision;
            return decision;
        }

        /// <summary>
        /// The input the pure decision reads, from a snapshot and the host's extras. Static so a test can
        /// build one without a guardian, and so the wiring is one auditable place.
        /// </summary>
        public static GuardianInput InputFrom(CampaignContext c, CampaignPhase phase,
            GuardianExtras more, ref double tripStart, IReadinessKnowledge knowledge = null)
        {
            // Every extras field then takes its default, and the negative "not supplied" markers
            // fall back to the context below.
            more = more ?? new GuardianExtras();
            float fromBase = c.DistanceFromBase;
            bool knew = c.Base.Known;
            // An unknown base or a non-finite distance becomes NaN, so no later comparison can
            // treat a garbage distance as near or far.
            if (!knew || float.IsNaN(fromBase) || float.IsInfinity(fromBase)) fromBase = float.NaN;

            // The trip clock: it starts when he is observed to leave (eight metres is past the home hole
            // but far short of any place worth being beyond), and forgets until then so an old trip cannot
            // double a new one's budget.
            if ((float.IsNaN(fromBase) || fromBase <= 8f) && knew) tripStart = double.NaN;
            else if (double.IsNaN(tripStart)) tripStart = c.NowSeconds;

            // A negative `FoodUnits` means the host did not count food, so the context's healing
            // food is used, floored at 0.
            int food = more.FoodUnits >= 0 ? more.FoodUnits : Math.Max(0, c.HealingFoodUnits);
            var phaseKind = phase?.Kind ?? CampaignPhaseKind.None;
            // A NaN health or stamina reads as full, so a missing reading alone never sends him
            // home. Eating is never allowed in combat. Threat is the OR of nearby threat, combat
            // and hazard. The commander counts as near only within 70 m with a real distance.
            // `MaxHealth` is clamped to 0..100000 and truncated, for example 123.7 becomes 123.
            // Trip and planned seconds are 0 when there is no clock or budget.
            var input = new GuardianInput
            {
                Now = c.NowSeconds,
                Activity = more.Activity
                    ?? ReadinessRequest.ActivityOf(phaseKind, phase?.Primary ?? "", knowledge),

                DayFraction = c.DayFraction,
                IsNight = c.IsNight,
                InDungeon = c.InDungeon,
                Weather = c.Weather,
                Freezing = c.Freezing,
                DayLengthSeconds = more.DayLengthSeconds,

                Dead = c.Dead,
                HealthRatio = float.IsNaN(c.HealthRatio) ? 1f : Math.Max(0f, Math.Min(1f, c.HealthRatio)),
                StaminaRatio = float.IsNaN(c.StaminaRatio) ? 1f : Math.Max(0f, Math.Min(1f, c.StaminaRatio)),
                Need = more.Need,
                ActiveFoods = more.ActiveFoods >= 0 ? more.ActiveFoods : (c.Fed ? 1 : 0),
                ActiveFoodSecondsLeft = more.ActiveFoodSecondsLeft,
                FoodUnits = food,
                HealingFoodCarried = more.HealingFoodCarried || food > 0,
                EatingPermitted = more.EatingPermitted,
                CanEatNow = more.CanEatNow && !c.InCombat,

                Arrows = Math.Max(0, c.AmmoUnits),
                RangedNeeded = more.RangedNeeded,
                HasMeleeFallback = more.HasMeleeFallback,
                ToolRequired = more.ToolRequired,
                ToolBroken = more.ToolBroken,
                ArmorBroken = more.ArmorBroken,
                WeaponBroken = more.WeaponBroken,

                FreeSlots = c.FreeSlots,
                WeightRatio = c.WeightRatio,
                Overloaded = more.Overloaded || c.WeightRatio > 1f,
                ThreatNear = c.ThreatNear || c.InCombat || c.Hazard,
                Enemies = more.Enemies,
                ExpectedHit = more.ExpectedHit,

                HomeKnown = knew,
                HomeChestKnown = more.HomeChestKnown,
                DistanceFromHome = fromBase,
                DepositRefused = more.DepositRefused,
                TripSeconds = double.IsNaN(tripStart) ? 0 : Math.Max(0d, c.NowSeconds - tripStart),
                PlannedSeconds = phase != null && phase.BudgetSeconds > 0 ? phase.BudgetSeconds : 0,

                DeathCount = c.DeathCount,
                Progress = phase != null ? phase.AmountDone : 0,
                ProgressText = phase?.Item ?? "",
                CommanderNear = c.CommanderPresent && !float.IsNaN(c.CommanderDistance)
                                && c.CommanderDistance <= 70f,
                MaxHealth = (int)Math.Max(0f, Math.Min(1e5f, c.MaxHealth)),
            };
            return input;
        }
    }
}
