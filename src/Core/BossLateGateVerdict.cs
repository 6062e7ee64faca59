namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A late boss's gate before the fight: allowed, or refused with the campaign block, whether a
    /// retry may help, a short code, and the text with its arguments. Pass lets the fight go on.
    /// </summary>
    public readonly struct BossLateGateVerdict
    {
        public BossLateGateVerdict(bool allowed, CampaignBlock block, bool retry, string code, HuntBossText text,
            params object[] args)
        {
            Allowed = allowed;
            Block = block;
            Retry = retry;
            Code = code ?? "";
            Text = text;
            Args = args ?? System.Array.Empty<object>();
        }

        public bool Allowed { get; }
        public CampaignBlock Block { get; }
        public bool Retry { get; }
        public string Code { get; }
        public HuntBossText Text { get; }
        public object[] Args { get; }

        public static BossLateGateVerdict Pass => new BossLateGateVerdict(true, CampaignBlock.None, false, "", default);
    }
}
