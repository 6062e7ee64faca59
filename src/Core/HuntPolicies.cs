using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Hunt inputs, decisions, and text mapping for target discovery.

    /// <summary>World caps derived from a live campaign: the commander's base point,
    /// how far a hunt may stray from it, the time budget, and the worst risk to accept.</summary>
    public struct HuntLimits
    {
        public CampaignPoint Base;
        public float MaxDistanceFromBase;
        public double SecondsLeft;
        public CampaignRisk RiskCeiling;
        public bool KeepInReach;

        /// <summary>
        /// KeepInReach is true only when the context lacks FarTravel. Admit then rejects
        /// unsimulated sightings.
        /// </summary>
        public static HuntLimits From(CampaignContext context) => new()
        {
            Base = context.Base,
            MaxDistanceFromBase = context.Budget.MaxDistanceFromBase,
            SecondsLeft = context.Budget.SecondsLeft,
            RiskCeiling = context.Budget.RiskCeiling,
            KeepInReach = !context.Has(CampaignRights.FarTravel),
        };
    }

    /// <summary>
    /// Risk is set both on accept and on danger rejects, so a rejected menace still reports its
    /// class.
    /// </summary>
    public readonly struct HuntVerdict
    {
        public bool Accepted { get; }

        public HuntReject Reason { get; }

        public HuntRiskClass Risk { get; }

        public HuntVerdict(bool accepted, HuntReject reason, HuntRiskClass risk)
        {
            Accepted = accepted;
            Reason = reason;
            Risk = risk;
        }

        /// <summary>
        /// Risk defaults to Harmless, so pass the classified risk when the rejection is about
        /// danger.
        /// </summary>
        public static HuntVerdict Reject(HuntReject reason, HuntRiskClass risk = HuntRiskClass.Harmless) => new(false, reason, risk);
        public static HuntVerdict Accept(HuntRiskClass risk) => new(true, HuntReject.None, risk);
    }

    public readonly struct HuntCandidate
    {
        public int Id { get; }

        public float Score { get; }

        public HuntRiskClass Risk { get; }

        public HuntCandidate(int id, float score, HuntRiskClass risk)
        {
            Id = id;
            Score = score;
            Risk = risk;
        }
    }

    /// <summary>Invariant-culture formatting for hunt reasons and status text.</summary>
    internal static class HuntText
    {
        /// <summary>
        /// Invariant culture keeps the decimal separator as '.' whatever the machine locale is. For
        /// example, F1(3.14f) gives "3.1".
        /// </summary>
        internal static string F0(float v) => v.ToString("0", CultureInfo.InvariantCulture);
        internal static string F1(float v) => v.ToString("0.0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Limit counts UTF-16 code units. A null text throws on Length.
        /// </summary>
        internal static string Clip(string text, int limit)
            => text.Length <= limit ? text : text.Substring(0, limit);

        // Bounded reason fragment.
        internal static string Detail(string text) => Clip(text, 160);
    }
}
