using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One observed thing about the work: what, about which, how loud it is,
    /// and a few numbers and labels that describe it. Facts are gathered by
    /// the game side and handed over as plain data — this type and the
    /// classes below perform no engine call and read no global state.
    /// </summary>
    public readonly struct WorkObservation
    {
        /// <summary>
        /// default(WorkObservation) skips this constructor, so its strings are null rather than "".
        /// </summary>
        public WorkObservation(WorkProblem problem, string subject, WorkSeverity severity,
                               int a = 0, int b = 0, int c = 0,
                               string label = null, string extra = null)
        {
            Problem = problem;
            // Subject is capped at 48 characters; Label and Extra at 64. Null becomes "".
            Subject = Clip(subject, 48);
            Severity = severity;
            A = a; B = b; C = c;
            Label = Clip(label, 64);
            Extra = Clip(extra, 64);
        }

        public WorkProblem Problem { get; }
        public string Subject { get; }
        public WorkSeverity Severity { get; }
        public int A { get; }
        public int B { get; }
        public int C { get; }
        public string Label { get; }
        public string Extra { get; }
        /// <summary>
        /// Two observations with the same problem and the same clipped subject share a key, even if
        /// their subjects differed after character 48.
        /// </summary>
        public string Key => ((int)Problem).ToString(CultureInfo.InvariantCulture) + ":" + Subject;

        private static string Clip(string value, int limit)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // Line breaks become blanks before trimming and clipping, so a value stays one row and
            // the limit counts what remains.
            string cleaned = value.Replace('\n', ' ').Replace('\r', ' ').Trim();
            return cleaned.Length > limit ? cleaned.Substring(0, limit) : cleaned;
        }
    }

    public readonly struct WorkBackoff
    {
        public WorkBackoff(AutoWorkKind kind, int failures, double waitSeconds)
        { Kind = kind; Failures = failures; WaitSeconds = waitSeconds; }
        public AutoWorkKind Kind { get; }
        public int Failures { get; }
        public double WaitSeconds { get; }
    }

    public sealed class WorkSmelterReading
    {
        public bool UsesFuel;
        public int Queued;
        public float Fuel;
        public string Prefab = "";
        public string Name = "";
        public string FuelName = "";
    }

    public sealed class WorkFireReading
    {
        public bool Refillable;
        public float Fuel;
        public string Name = "";
        public string FuelName = "";
    }

    /// <summary>Everything the advisor is allowed to know, in one plain
    /// snapshot. The game side fills it.</summary>
    public sealed class WorkAdvisorFacts
    {
        public WorkSources Read;
        public bool AutoEnabled;
        public AutoWorkRights Rights;
        public AutoWorkFacts Auto;
        /// <summary>
        /// Readonly only fixes the list instance; the game side fills it and cannot swap it.
        /// </summary>
        public readonly List<WorkBackoff> Backoffs = new List<WorkBackoff>();
        public bool Hungry;
        public bool CanEat;
        public int EdibleUnits;
        public string FoodShortInput = "";
        public readonly List<WorkSmelterReading> Smelters = new List<WorkSmelterReading>();
        public readonly List<WorkFireReading> Fires = new List<WorkFireReading>();
        public WorkFarmReading Farm;
        public WorkHusbandryReading Husbandry;
        /// <summary>
        /// Starts as NaN, not 0. NaN fails every comparison, so test it with float.IsNaN.
        /// </summary>
        public float PackFraction = float.NaN;
        public bool Stuck;
        public ActivityReason StuckReason;
        public ActivityCause StuckCause;
        public int StuckSeconds;
        public string StuckCode = "";
    }
}
