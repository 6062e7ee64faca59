/*
 * Data shapes around the guardian: tunable policy thresholds, a snapshot of the companion's
 * situation, the decision the guardian returns, and its per-job state. GuardianDecision converts
 * itself into a phase progress or into report facts. GuardianState writes a subset of its fields
 * to a short pipe-separated text and reads it back with strict bounds checks.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Policy values live in the object, so thresholds can be changed by replacing it.
    public sealed class GuardianPolicy
    {
        public float CriticalHealth = 0.25f;
        public float LowHealth = 0.40f;
        // resume thresholds lie above the retreat thresholds so a job does not ping-pong
        public float ResumeHealth = 0.80f;
        public float ResumeStamina = 0.70f;
        public float RetreatHealthWithThreat = 0.30f;

        public float HealEatBelow = 0.50f;
        public double EatCooldownSeconds = 20d;
        public double FoodGraceSeconds = 90d;
        public double FoodMarginSeconds = 60d;
        public float EatRefreshSeconds = 90f;
        public int MaxEatRefusals = 3;
        public double EatRefusalPauseSeconds = 300d;

        public float WalkSpeed = 4f;
        public float HomeMargin = 1.3f;
        public float ArrivalMeters = 8f;
        public float NightReturnMaxMeters = 500f;
        public float ShelterReturnMaxMeters = 160f;
        public int DepositFreeSlots = 1;
        public int ResumeFreeSlots = 6;
        public float DepositWeight = 0.9f;
        public float ResumeWeight = 0.55f;
        public float TripTimeFactor = 1.5f;
        public float MorningFraction = 0.32f;
        public double ReportSeconds = 90d;
        public double ReportAwaySeconds = 180d;
        public double LoopWindowSeconds = 1800d;
        public int MaxReturnsInWindow = 3;
        public int MaxSameReason = 3;
        public int DeathsBeforeAsk = 3;
    }

    // Everything the situation consists of, already in the adapter's words.
    public sealed class GuardianInput
    {
        /// <summary>
        /// Defaults describe an unconstrained situation: full health and stamina, eating allowed,
        /// int.MaxValue free slots, and NaN for day and home distance values that are unknown.
        /// </summary>
        public double Now;
        // World and inventory
        public ReadinessActivity Activity;
        public float DayFraction = float.NaN;
        public float DayLengthSeconds = float.NaN;
        public bool IsNight;
        public bool InDungeon;
        public CampaignWeather Weather;
        public bool Freezing;
        public bool Dead;
        public SurvivalNeed Need;
        public float HealthRatio = 1f;
        public float StaminaRatio = 1f;
        public int ActiveFoods;
        public int FoodUnits;
        public bool HealingFoodCarried;
        public float ActiveFoodSecondsLeft = float.NaN;
        public bool EatingPermitted = true;
        public bool CanEatNow = true;
        public int Arrows;
        public bool RangedNeeded;
        public bool HasMeleeFallback = true;
        public bool ToolRequired;
        public bool ToolBroken;
        public bool ArmorBroken;
        public bool WeaponBroken;
        public float WeightRatio;
        public bool Overloaded;
        public int FreeSlots = int.MaxValue;
        // Threat
        public bool ThreatNear;
        public int Enemies;
        public float ExpectedHit;
        // Home
        public bool HomeKnown;
        public bool HomeChestKnown;
        public float DistanceFromHome = float.NaN;
        public bool DepositRefused;
        public bool HomeUnreachable;
        public double TripSeconds;
        public double PlannedSeconds;
        // Mission
        public int DeathCount;
        public int Progress;
        public string ProgressText = "";
        public bool CommanderNear;
        public int MaxHealth;
    }

    public sealed class GuardianDecision
    {
        /// <summary>
        /// A fresh decision is Continue, which neither interrupts nor converts to a progress.
        /// </summary>
        public GuardianAction Action = GuardianAction.Continue;
        public GuardianReason Reason = GuardianReason.None;
        public int Urgency;
        public CampaignBlock Block; // only meaningful next to Blocked/NeedHelp
        /// <summary>
        /// Copied into the Blocked progress that ToProgress builds.
        /// </summary>
        public bool Retryable = true;
        public string Detail = "";
        public string TextId = "";
        public object[] TextArgs = new object[0];
        public string ReportId = "";
        public object[] ReportArgs = new object[0];
        /// <summary>
        /// Speak and ReportDue only test whether a text key is set; Text and ReportText render
        /// through ReadinessTexts on each read.
        /// </summary>
        public bool Speak => TextId.Length > 0;
        public string Text => TextId.Length == 0 ? "" : ReadinessTexts.Get(TextId, TextArgs);
        public bool ReportDue => ReportId.Length > 0;
        public string ReportText => ReportId.Length == 0 ? "" : ReadinessTexts.Get(ReportId, ReportArgs);
        public bool Resumed;
        /// <summary>
        /// GuardedPhaseExecutor treats this as arrival during a trip home; elsewhere it makes the
        /// executor call Depart and consult again.
        /// </summary>
        public bool AtHome;
        /// <summary>Whether the decision interrupts the job's current step.</summary>
        public bool Interrupts => Action != GuardianAction.Continue && Action != GuardianAction.Report
                                  && Action != GuardianAction.Eat;
        /// <summary>The progress a decision amounts to, or null for the continue/eat/report band which never replaces one.</summary>
        public CampaignPhaseProgress? ToProgress(float fraction = 0f, int amountDone = 0)
        {
            // Every action other than Continue, Eat and Report yields a progress, and a None block
            // is reported as NotReady.
            switch (Action)
            {
                case GuardianAction.Continue:
                case GuardianAction.Eat:
                case GuardianAction.Report:
                    return null;
                case GuardianAction.AskPlayer:
                    return CampaignPhaseProgress.NeedHelp(Text.Length > 0 ? Text : Detail, Detail, fraction, amountDone);  // the rendered line for the player; Detail stays the internal fact
                default:
                    return CampaignPhaseProgress.Blocked(Block == CampaignBlock.None ? CampaignBlock.NotReady : Block,
                        Detail, Retryable, fraction, amountDone);   // every autonomous reaction is a blocker, not NeedHelp
            }
        }

        /// <summary>
        /// AskPlayer passes no progress string, with Detail in the third slot and the text in the
        /// first and fourth; Continue fills only text and progress; for other actions an empty text
        /// falls back to Detail, and Detail fills the third slot only when the action interrupts.
        /// </summary>
        public ReportFacts ToReportFacts(int done = -1, int total = -1)
        {
            switch (Action)
            {
                case GuardianAction.AskPlayer:
                    return new ReportFacts(Text, null, Detail, Text, done, total);
                default:
                    return Action == GuardianAction.Continue
                        ? new ReportFacts(Text, ProgressOf(done, total), null, null, done, total)
                        : new ReportFacts(Text.Length > 0 ? Text : Detail, ProgressOf(done, total),
                             Interrupts ? Detail : null, null, done, total);
            }
        }

        /// <summary>
        /// Example: done 3 and total 10 give "3/10"; a total of 0 or less, or a negative done,
        /// gives null.
        /// </summary>
        private static string ProgressOf(int done, int total)
            => total > 0 && done >= 0 ? done.ToString(CultureInfo.InvariantCulture) + "/" +
                total.ToString(CultureInfo.InvariantCulture) : null;

        public static GuardianDecision Keep()
            => new GuardianDecision { Action = GuardianAction.Continue };
    }

    // The guardian state around a job, encodable for persistence.
    public sealed class GuardianState
    {
        public GuardianMode Mode;
        public GuardianReason ModeReason;
        public double ModeSince = double.NaN;
        public int Returns;
        public int Deposits;
        public int Eats;
        public int EatRefusals;
        public int Reports;
        public int SameReason;
        public GuardianReason LastReason;
        public int ProgressAtLastReturn = -1;
        public double WindowStart = double.NaN;
        public double LastReportAt = double.NegativeInfinity;
        public double LastEatAt = double.NegativeInfinity;
        public double EatPausedUntil = double.NegativeInfinity;
        public int ActiveFoodsAtEat = -1;
        public double OutSince = double.NaN;
        public double NoFoodSince = double.NaN;

        /// <summary>
        /// Returns to Out with every counter at zero, since-times at NaN, last-event times at
        /// negative infinity, and -1 marks for progress and food counts.
        /// </summary>
        public void Reset()
        {
            Mode = GuardianMode.Out;
            ModeReason = GuardianReason.None;
            ModeSince = double.NaN;
            Returns = Deposits = Eats = EatRefusals = Reports = SameReason = 0;
            ProgressAtLastReturn = -1;
            LastReason = GuardianReason.None;
            WindowStart = double.NaN;
            LastReportAt = LastEatAt = EatPausedUntil = double.NegativeInfinity;
            ActiveFoodsAtEat = -1;
            OutSince = double.NaN;
            NoFoodSince = double.NaN;
        }

        /// <summary>
        /// Writes nine fields, for example "g1|1|0|2|0|0|0|0|0"; EatRefusals, timestamps and
        /// progress marks are not written, so decoding leaves them at their field defaults.
        /// </summary>
        public string Encode()
            => "g1|" + (int)Mode + "|" + (int)ModeReason + "|" + Returns + "|" + Deposits + "|" + Eats
               + "|" + Reports + "|" + SameReason + "|" + (int)LastReason;

        public static bool TryDecode(string text, out GuardianState state)
        {
            // Every failure path leaves state as this fresh default object.
            state = new GuardianState();
            // Empty text or text over 160 characters is rejected before splitting.
            if (string.IsNullOrEmpty(text) || text.Length > 160) return false;
            var p = text.Split('|');
            // Exactly nine fields are required, starting with the g1 tag.
            if (p.Length != 9 || p[0] != "g1") return false;
            var counts = new int[8];
            // NumberStyles.None refuses signs, spaces and separators, so only plain digits parse,
            // and each value must lie between 0 and 100000.
            for (var i = 0; i < 8; i++)
                if (!int.TryParse(p[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out counts[i])
                    || counts[i] < 0 || counts[i] > 100000)
                    return false;
            // Enum fields are capped at the highest member these checks name: Mode at Gone, and
            // both reasons at Report.
            if (counts[0] > (int)GuardianMode.Gone || counts[1] > (int)GuardianReason.Report || counts[7] > (int)GuardianReason.Report) return false;
            state = new GuardianState
            {
                Mode = (GuardianMode)counts[0],
                ModeReason = (GuardianReason)counts[1],
                Returns = counts[2],
                Deposits = counts[3],
                Eats = counts[4],
                Reports = counts[5],
                SameReason = counts[6],
                LastReason = (GuardianReason)counts[7],
            };
            return true;
        }
    }
}
