namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The outcome of answering a campaign start request.
    /// </summary>
    public sealed class CampaignStartOutcome
    {
        /// <summary>The host's answer to the request.</summary>
        public CampaignStartCode Code;
        /// <summary>The plan result behind the answer.</summary>
        public CampaignPlanResult Result;

        /// <summary>The plan of the result; otherwise null.</summary>
        public CampaignPlan Plan => Result?.Plan;

        /// <summary>True when the answer is Accepted or Proposed.</summary>
        public bool Accepted =>
            Code == CampaignStartCode.Accepted || Code == CampaignStartCode.Proposed;
    }

    /// <summary>
    /// What the panel reads off a campaign at a tick.
    /// </summary>
    public sealed class CampaignStatusInfo
    {
        public CampaignStatus Status;

        public CampaignPause Pause;

        public CampaignBlock Block;
        public CampaignBlock Waiting;
        public int Done, Total;

        /// <summary>The current phase, for logs and prompts.</summary>
        public CampaignPhaseKind PhaseKind;
        public int PhaseAmount;
        public int PhaseDone;
        public float Fraction;
        public bool HasPhase;
        public CampaignAsk Ask;

        /// <summary>
        /// The text fields start empty rather than null, so a reader gets an empty string for any
        /// field that is never set.
        /// </summary>
        public string TargetName = "";
        public string PhaseSubject = "";
        public string PhaseItem = "";
        public string Detail = "";
    }
}
