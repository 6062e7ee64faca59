namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Which boss-fight drink a prefab is. It reads the drink through the combat supply rules, so a
    /// mead and its stronger grades share one kind; anything that is no resist drink counts as a
    /// health drink and grants no resist status.
    /// </summary>
    public static class BossMeadRules
    {
        public static BossMeadKind KindOf(string prefab)
        {
            switch (CombatSupplyRules.KindOf(prefab))
            {
                case SupplyKind.PoisonResist: return BossMeadKind.PoisonResist;
                case SupplyKind.FrostResist: return BossMeadKind.FrostResist;
                case SupplyKind.FireResist: return BossMeadKind.FireResist;
                default: return BossMeadKind.Health;
            }
        }

        /// <summary>
        /// A drink's grade from its prefab name: Major 3, Medium and Lingering 2, Minor or an
        /// ungraded drink 1, no name 0.
        /// </summary>
        public static int Strength(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return 0;
            if (prefab.IndexOf("Major", System.StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            if (prefab.IndexOf("Medium", System.StringComparison.OrdinalIgnoreCase) >= 0
                || prefab.IndexOf("Lingering", System.StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            return 1;
        }

        /// <summary>
        /// The rank a drink is picked by, higher first: the strongest first when strongFirst, else
        /// the weakest first so the strong ones are kept for the fight.
        /// </summary>
        public static int Preference(string prefab, bool strongFirst)
            => strongFirst ? Strength(prefab) : -Strength(prefab);

        /// <summary>Seconds between two drinking attempts.</summary>
        public const double AttemptGapSeconds = 2d;

        /// <summary>A health mead is wanted at or under this mark: 0.15 above the retreat mark, at most 0.9.</summary>
        public static float HealthMark(float retreatAt) => System.Math.Min(0.9f, System.Math.Max(0f, retreatAt) + 0.15f);

        /// <summary>
        /// The resistances a boss calls for: those its playbook asks for (when the world knows
        /// playbooks), the poison of Bonemass, the frost of Moder, and the mead a late boss names.
        /// </summary>
        public static void ResistFor(string boss, out bool poison, out bool frost, out bool fire, IBossMeadNeedWorld needs)
        {
            poison = frost = fire = false;
            if (string.IsNullOrEmpty(boss)) return;
            if (needs != null)
            {
                poison = needs.PlaybookRequires(boss, BossMeadKind.PoisonResist);
                frost = needs.PlaybookRequires(boss, BossMeadKind.FrostResist);
                fire = needs.PlaybookRequires(boss, BossMeadKind.FireResist);
            }
            if (string.Equals(boss, "Bonemass", System.StringComparison.OrdinalIgnoreCase)) poison = true;
            if (string.Equals(boss, "Dragon", System.StringComparison.OrdinalIgnoreCase)) frost = true;
            BossLateProfile late = BossLateProfiles.For(boss);
            if (late != null && !string.IsNullOrEmpty(late.ResistMead))
            {
                switch (KindOf(late.ResistMead))
                {
                    case BossMeadKind.PoisonResist: poison = true; break;
                    case BossMeadKind.FrostResist: frost = true; break;
                    case BossMeadKind.FireResist: fire = true; break;
                }
            }
        }

        /// <summary>
        /// Whether to drink now and what. Never within the gap after the last attempt. Health comes
        /// first: in the fight, at or under the mark with the poison still to come, a health mead
        /// ready and none still working. Under fire, cornered or under the retreat mark it is urgent
        /// and the strongest goes first; otherwise a planned rest heals instead, and a lone strong
        /// mead is kept. Then the resistances the boss calls for, once he is seen or the fight is on.
        /// </summary>
        public static BossMeadDecision Decide(in BossMeadFacts f)
        {
            if (f.Now - f.LastAttemptAt < AttemptGapSeconds) return BossMeadDecision.No("attempt_gap");
            float hp = BossDot.Effective(f.Hp, f.DotLeft);
            if (f.InFight && hp <= HealthMark(f.RetreatAt) && f.HealthReady > 0 && f.Now >= f.HealthHotUntil)
            {
                bool urgent = f.UnderFire || f.Cornered || hp <= f.RetreatAt;
                if (urgent) return new BossMeadDecision { Drink = true, Kind = BossMeadKind.Health, StrongFirst = true, Why = "health_urgent" };
                if (!f.RestPlanned && !f.OnlyStrongHealth)
                    return new BossMeadDecision { Drink = true, Kind = BossMeadKind.Health, StrongFirst = false, Why = "health_low" };
            }
            if (f.BossSeen || f.InFight)
            {
                if (f.WantsPoisonResist && f.PoisonReady > 0)
                    return new BossMeadDecision { Drink = true, Kind = BossMeadKind.PoisonResist, Why = "poison_resist" };
                if (f.WantsFrostResist && f.FrostReady > 0)
                    return new BossMeadDecision { Drink = true, Kind = BossMeadKind.FrostResist, Why = "frost_resist" };
                if (f.WantsFireResist && f.FireReady > 0)
                    return new BossMeadDecision { Drink = true, Kind = BossMeadKind.FireResist, Why = "fire_resist" };
            }
            return BossMeadDecision.No("no_need");
        }

        /// <summary>A refusal that passes by itself: the body busy, not ready, or too soon after the last drink.</summary>
        public static bool IsTransientRefusal(string detail)
        {
            if (string.IsNullOrEmpty(detail)) return false;
            return detail.IndexOf("busy", System.StringComparison.OrdinalIgnoreCase) >= 0
                || detail.IndexOf("not ready", System.StringComparison.OrdinalIgnoreCase) >= 0
                || detail.IndexOf("too soon", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
