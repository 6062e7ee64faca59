namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The timings PunishWindowRules plans a counter-attack from, all in seconds: the opponent's
    /// windup, recovery and cadence, and the companion's own swing.
    /// </summary>
    public struct PunishWindowInput
    {
        /// <summary>The opponent's shortest windup before a hit lands.</summary>
        public float Windup;
        /// <summary>The companion's own swing length.</summary>
        public float OwnSwing;
        /// <summary>At most this many swings; 0 or less leaves the rules' own cap.</summary>
        public int MaxSwings;
        /// <summary>Kept free before the earliest hit; 0 or less uses the roll-ready margin.</summary>
        public float Margin;
        /// <summary>The opponent is mid-attack; Recovery then counts.</summary>
        public bool AttackerBusy;
        public float Recovery;
        public float CooldownGap;
        public float MinAttackInterval;
        public float SinceAttackEnd;
        /// <summary>When the companion's swing and any dodge wait are over.</summary>
        public float OwnReadyIn;
    }
}
