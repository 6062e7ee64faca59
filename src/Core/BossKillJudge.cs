namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The defeat detector, pure so it is tested.
    /// </summary>
    public sealed class BossKillJudge
    {
        /// <summary>The local death call, if it was seen.</summary>
        public bool DeathEvent { get; private set; }

        /// <summary>The raise we watched happen, not a raise that was already there.</summary>
        public bool DefeatKeyRaised { get; private set; }

        /// <summary>Whether we have seen what the boss carried after it stopped being seen.</summary>
        public bool DropsSeen { get; private set; }

        /// <summary>
        /// True from the first ObserveVanished until ObserveAlive or Reset, whatever else is
        /// observed in between.
        /// </summary>
        public bool Vanished { get; private set; }

        /// <summary>When it vanished, NaN while it has not.</summary>
        public double VanishedAt { get; private set; } = double.NaN;

        /// <summary>The key value at the time of judging, empty when it was never set.</summary>
        public string DefeatKey { get; private set; } = "";

        public CampaignPoint DeathPoint
        {
            // A seen death's point wins; otherwise this falls back to where the boss was last seen
            // when it vanished.
            get { return deathEventPoint.Known ? deathEventPoint : vanishPoint; }
        }

        private CampaignPoint deathEventPoint;
        private CampaignPoint vanishPoint;
        private bool keyWasSetAtStart;

        public void Reset()
        {
            // This also clears the baseline, so SetBaseline has to be called again after Reset for
            // each new fight.
            DefeatKeyRaised = DeathEvent = DropsSeen = Vanished = false;
            VanishedAt = double.NaN;
            deathEventPoint = vanishPoint = default(CampaignPoint);
            DefeatKey = "";
            keyWasSetAtStart = false;
        }

        /// <summary>The key value before the fight, so an already-raised key is not counted.</summary>
        public void SetBaseline(string defeatKey, bool alreadySet)
        {
            DefeatKey = defeatKey ?? "";
            keyWasSetAtStart = alreadySet;
        }

        /// <summary>
        /// Records a death we saw and where it happened, and the report's defeat
        /// key when none is known yet.
        /// </summary>
        public void ObserveDeath(in BossDeathReport report)
        {
            DeathEvent = true;
            deathEventPoint = report.Point;
            // A key from SetBaseline is kept; the report's key only fills in a key that is still
            // empty.
            if (!string.IsNullOrEmpty(report.DefeatKey) && DefeatKey.Length == 0)
            {
                DefeatKey = report.DefeatKey;
            }
        }

        /// <summary>A key that was not already set counts, one that already was is not our evidence.</summary>
        public void ObserveKey(bool setNow)
        {
            // Nothing counts while no key is known, so SetBaseline or a keyed death must come
            // first. Once raised, this stays true until Reset, even if a later call passes false.
            if (DefeatKey.Length > 0 && setNow && !keyWasSetAtStart)
            {
                DefeatKeyRaised = true;
            }
        }

        public void ObserveVanished(double now, CampaignPoint lastSeen)
        {
            // Repeated calls keep the first time and point, so VanishedAt measures from the first
            // loss of sight.
            if (Vanished)
            {
                return;
            }

            Vanished = true;
            VanishedAt = now;
            vanishPoint = lastSeen;
        }

        /// <summary>
        /// Seen alive again, so the vanish no longer counts.
        /// </summary>
        public void ObserveAlive()
        {
            Vanished = false;
            VanishedAt = double.NaN;
        }

        public void ObserveDrops()
        {
            DropsSeen = true;
        }

        /// <summary>
        /// bossCurrentlySeenAlive is the authority, every other input is history.
        /// </summary>
        public BossKillVerdict Judge(bool bossCurrentlySeenAlive)
        {
            if (bossCurrentlySeenAlive)
            {
                return BossKillVerdict.Alive;
            }

            // A death or a raised key is enough on its own; drops count only together with a
            // vanish.
            if (DeathEvent || DefeatKeyRaised)
            {
                return BossKillVerdict.Defeated;
            }

            if (Vanished && DropsSeen)
            {
                return BossKillVerdict.Defeated;
            }

            // A vanish with no drops stays Unconfirmed; a boss that is not seen and never vanished
            // reads as Alive.
            return Vanished ? BossKillVerdict.Unconfirmed : BossKillVerdict.Alive;
        }

        /// <summary>The strongest input that is true.</summary>
        public string Evidence
        {
            get
            {
                // This checks the same order as Judge but ignores whether the boss is seen now, so
                // it can name evidence while Judge answers Alive.
                if (DeathEvent)
                {
                    return "death event";
                }
                if (DefeatKeyRaised)
                {
                    return "defeat key raised";
                }
                return Vanished && DropsSeen ? "drops where it vanished" : "none";
            }
        }
    }
}
