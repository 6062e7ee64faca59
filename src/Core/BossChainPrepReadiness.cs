using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Readiness verdict for a chain boss: unknown, already defeated, an earlier
    /// boss first, ready, or the prepare-first plan.
    /// </summary>
    public enum BossPrepStatus
    {
        UnknownBoss,
        Defeated,
        BossFirst,
        Ready,
        Prepare
    }

    /// <summary>
    /// What the player already has: world facts, skill levels by skill name, and
    /// the armor currently worn (NaN when unknown). Pure values, so the judge runs
    /// without the game.
    /// </summary>
    public sealed class BossPrepFacts
    {
        public WorldFacts World = new WorldFacts();
        /// <summary>
        /// Skill names match ignoring case.
        /// </summary>
        public Dictionary<string, float> Skills = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// NaN means unknown and skips the armor advice.
        /// </summary>
        public float WornArmor = float.NaN;
    }

    /// <summary>
    /// One shortlist line the player has not fully covered: how many units are
    /// held and how many are missing.
    /// </summary>
    public sealed class BossPrepGap
    {
        public BossPrepGap(BossPrepLine line, int have)
        {
            Line = line;
            // A negative count is treated as 0 held.
            Have = System.Math.Max(0, have);
            // line must not be null. Example: with 5 units, holding 2 gives Missing 3, and holding
            // 7 gives 0.
            Missing = System.Math.Max(0, line.Units - Have);
        }

        public BossPrepLine Line { get; }

        public int Have { get; }

        public int Missing { get; }

        /// <summary>
        /// True when the gap blocks this boss, false for "useful" lines the
        /// player can still win without.
        /// </summary>
        public bool Mandatory => Line.Mandatory;

        public override string ToString()
        {
            return Line.Slot + " " + Line.Item + ": " + Have + "/" + Line.Units + (Mandatory ? "" : " (useful)");
        }
    }

    /// <summary>
    /// One missing shortlist line as work to do: the verb, item, units and the
    /// station it needs.
    /// </summary>
    public sealed class BossPrepGoal
    {
        /// <summary>
        /// Stays CampKit until Judge copies the line's slot in, so only goals built by Judge carry
        /// their real slot.
        /// </summary>
        public BossPrepSlot Slot { get; internal set; } = BossPrepSlot.CampKit;

        public BossPrepGoal(string bossId, BossPrepVerb verb, string item, int units, bool mandatory, string station, int stationLevel, string why)
        {
            BossId = bossId ?? "";
            Verb = verb;
            Item = item ?? "";
            // Zero or negative units become 1.
            Units = System.Math.Max(1, units);
            Mandatory = mandatory;
            Station = station ?? "";
            StationLevel = stationLevel;
            Why = why ?? "";
        }

        public string BossId { get; }

        public BossPrepVerb Verb { get; }

        public string Item { get; }

        public int Units { get; }

        public bool Mandatory { get; }

        public string Station { get; }

        public int StationLevel { get; }

        public string Why { get; }

        public override string ToString()
        {
            // Example: Cook, 2 units, item X at station S level 2 gives "cook 2 X at S 2". A level
            // of 1 or below leaves the level out, and an empty station leaves out " at ..."
            // entirely.
            return Verb.ToString().ToLowerInvariant() + " " + Units.ToString(CultureInfo.InvariantCulture) + " " + Item +
                (Station.Length > 0 ? " at " + Station + (StationLevel > 1 ? " " + StationLevel.ToString(CultureInfo.InvariantCulture) : "") : "") + (Mandatory ? "" : " (useful)");
        }
    }

    /// <summary>
    /// What kind of shortfall an advice fact reports.
    /// </summary>
    public enum BossPrepAdviceKind
    {
        Skill,
        Bow,
        Armor
    }

    /// <summary>
    /// One shortfall behind an advice line. For Armor, Skill is "" and Want is the full
    /// ArmorTarget, not the 95% threshold the check used.
    /// </summary>
    public sealed class BossPrepAdvice
    {
        public BossPrepAdvice(BossPrepAdviceKind kind, string skill, float have, float want)
        {
            Kind = kind;
            Skill = skill ?? "";
            Have = have;
            Want = want;
        }

        public BossPrepAdviceKind Kind { get; }

        public string Skill { get; }

        public float Have { get; }

        public float Want { get; }
    }

    /// <summary>
    /// What the readiness judge says about one boss for one player: ready now, the
    /// short prepare-first plan (missing lines in shortlist order plus plain-text
    /// skill/armor advice), an earlier boss first, or already defeated.
    /// </summary>
    public sealed class BossPrepVerdict
    {
        internal BossPrepVerdict(BossPrepStatus status, BossChainStep boss, BossPrepEntry entry, BossChainStep first, List<BossPrepGap> gaps, List<BossPrepGoal> goals, List<string> advice, List<BossPrepAdvice> adviceFacts = null)
        {
            Status = status;
            Boss = boss;
            Entry = entry;
            First = first;
            // gaps, goals and advice must not be null. The verdict wraps the passed lists rather
            // than copying them.
            Gaps = gaps.AsReadOnly();
            Goals = goals.AsReadOnly();
            Advice = advice.AsReadOnly();
            AdviceFacts = (adviceFacts ?? new List<BossPrepAdvice>()).AsReadOnly();
        }

        public BossPrepStatus Status { get; }

        public BossChainStep Boss { get; }

        public BossPrepEntry Entry { get; }

        /// <summary>
        /// The chain boss to defeat first when <see cref="Status"/> is
        /// BossFirst; null otherwise.
        /// </summary>
        public BossChainStep First { get; }

        public IReadOnlyList<BossPrepGap> Gaps { get; }

        public IReadOnlyList<BossPrepGoal> Goals { get; }

        /// <summary>
        /// Plain-text skill or armor shortfall lines (may be empty).
        /// </summary>
        public IReadOnlyList<string> Advice { get; }

        /// <summary>
        /// The structured facts <see cref="Advice"/> was rendered from, in the same
        /// order.
        /// </summary>
        public IReadOnlyList<BossPrepAdvice> AdviceFacts { get; }

        public bool Ready => Status == BossPrepStatus.Ready;

        /// <summary>
        /// Nonzero exactly when Status is Prepare, because the earlier statuses carry no gaps and
        /// Ready has no mandatory ones.
        /// </summary>
        public int MandatoryGaps
        {
            get
            {
                int count = 0;
                foreach (BossPrepGap gap in Gaps)
                {
                    if (gap.Mandatory)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// The verdict, plan and advice as one sentence.
        /// </summary>
        public string Describe()
        {
            System.Text.StringBuilder line = new System.Text.StringBuilder();
            string name = Boss?.Id ?? "?";
            switch (Status)
            {
                // These three statuses carry no goals or advice, so they return before the lists
                // are read.
                case BossPrepStatus.UnknownBoss:
                    return "not a boss of the chain";
                case BossPrepStatus.Defeated:
                    return name + " is already defeated";
                case BossPrepStatus.BossFirst:
                    return "defeat " + (First?.Id ?? "?") + " first: " + name + "'s kit belongs to a tier that is not open yet";
                case BossPrepStatus.Ready:
                    line.Append("ready for ").Append(name);
                    break;
                default:
                    line.Append("prepare first for ").Append(name).Append(':');
                    break;
            }

            // first turns true after the first mandatory goal: " " goes before that goal and ", "
            // before the later ones.
            bool first = false;
            foreach (BossPrepGoal goal in Goals)
            {
                if (goal.Mandatory)
                {
                    line.Append(first ? ", " : " ").Append(goal);
                    first = true;
                }
            }

            // A Ready verdict has no mandatory goals but may still list useful goals and advice
            // here. Example: "prepare first for X: cook 2 Y; useful: brew 1 Z".
            bool usefulFirst = false;
            foreach (BossPrepGoal goal in Goals)
            {
                if (!goal.Mandatory)
                {
                    line.Append(usefulFirst ? ", " : "; useful: ").Append(goal);
                    usefulFirst = true;
                }
            }

            foreach (string advice in Advice)
            {
                line.Append("; ").Append(advice);
            }

            return line.ToString();
        }
    }

    /// <summary>
    /// The verdict rules behind "am I ready for the next boss", working on world
    /// facts, skill levels and armor values only. A boss is ready when no
    /// mandatory shortlist line is missing; otherwise the prepare plan lists every
    /// missing line, mandatory first, in plan order. Skill and armor shortfalls
    /// come back as plain-text advice.
    /// </summary>
    public static class BossChainPrepReadiness
    {
        /// <summary>
        /// Share of the tier's armor target the worn armor must reach.
        /// </summary>
        public const float ArmorShare = 0.95f;

        /// <summary>
        /// Shoulders, Potion, Shout and None are absent. Gaps in those slots still count, and can
        /// make the status Prepare, but they never become goals.
        /// </summary>
        private static readonly BossPrepSlot[] PlanOrder =
        {
            BossPrepSlot.Weapon, BossPrepSlot.Chest, BossPrepSlot.Legs, BossPrepSlot.Ranged, BossPrepSlot.Ammo,
            BossPrepSlot.Food, BossPrepSlot.ResistMead, BossPrepSlot.Mead, BossPrepSlot.Summon, BossPrepSlot.CampKit
        };

        public static BossPrepVerdict Judge(string boss, BossPrepFacts facts)
        {
            BossPrepFacts f = facts ?? new BossPrepFacts();
            WorldFacts world = f.World ?? new WorldFacts();
            List<BossPrepGap> gaps = new List<BossPrepGap>();
            List<BossPrepGoal> goals = new List<BossPrepGoal>();
            List<string> advice = new List<string>();
            BossChainStep step = BossChainData.Find(boss);
            BossPrepEntry entry = BossChainPrepTable.For(boss);
            if (step == null || entry == null)
            {
                // Unknown when the boss is missing from either the chain data or the prep table.
                return new BossPrepVerdict(BossPrepStatus.UnknownBoss, null, null, null, gaps, goals, advice);
            }

            // Defeated wins over every other check.
            if (world.Defeated(step.DefeatKey))
            {
                return new BossPrepVerdict(BossPrepStatus.Defeated, step, entry, null, gaps, goals, advice);
            }

            foreach (BossChainStep other in BossChainData.Steps)
            {
                // The first undefeated earlier boss in Steps order is named. This verdict carries
                // no gaps, goals or advice.
                if (other.Order < step.Order && !world.Defeated(other.DefeatKey))
                {
                    return new BossPrepVerdict(BossPrepStatus.BossFirst, step, entry, other, gaps, goals, advice);
                }
            }

            foreach (BossPrepLine line in entry.Lines)
            {
                int have = Have(line, world);
                // Only lines held short become gaps, in shortlist order.
                if (have < line.Units)
                {
                    BossPrepGap gap = new BossPrepGap(line, have);
                    gaps.Add(gap);
                }
            }

            // Mandatory goals come first, then useful ones. Within each group the order is
            // PlanOrder slot order, then shortlist order. Each goal asks only for the missing
            // units.
            foreach (bool mandatory in new[] { true, false })
            {
                foreach (BossPrepSlot slot in PlanOrder)
                {
                    foreach (BossPrepGap gap in gaps)
                    {
                        if (gap.Mandatory == mandatory && gap.Line.Slot == slot)
                        {
                            goals.Add(new BossPrepGoal(step.Id, gap.Line.Verb, gap.Line.Item, gap.Missing, mandatory, gap.Line.Station, gap.Line.StationLevel, gap.Line.Why)
                            {
                                Slot = gap.Line.Slot
                            });
                        }
                    }
                }
            }

            List<BossPrepAdvice> adviceFacts = new List<BossPrepAdvice>();
            float skill;
            // A skill absent from the facts gives no advice. The 1E-3 margin lets a level that is
            // equal up to float rounding pass.
            if (entry.WeaponSkill.Length > 0 && f.Skills != null && f.Skills.TryGetValue(entry.WeaponSkill, out skill) && skill + 1E-3f < entry.WeaponSkillLevel)
            {
                advice.Add(entry.WeaponSkill + " skill " + F(skill) + " < " + F(entry.WeaponSkillLevel) + " a player usually has by " + step.Id);
                adviceFacts.Add(new BossPrepAdvice(BossPrepAdviceKind.Skill, entry.WeaponSkill, skill, entry.WeaponSkillLevel));
            }

            float bowSkill;
            if (entry.BowSkillLevel > 0f && f.Skills != null && f.Skills.TryGetValue("Bows", out bowSkill) && bowSkill + 1E-3f < entry.BowSkillLevel)
            {
                advice.Add("Bows skill " + F(bowSkill) + " < " + F(entry.BowSkillLevel) + " for a flying boss");
                adviceFacts.Add(new BossPrepAdvice(BossPrepAdviceKind.Bow, "Bows", bowSkill, entry.BowSkillLevel));
            }

            // The threshold is 95% of the target, so a target of 40 needs 38: 37 gets advice and
            // 38 does not. NaN or infinite armor is skipped.
            if (!float.IsNaN(f.WornArmor) && !float.IsInfinity(f.WornArmor) && f.WornArmor + 1E-3f < entry.ArmorTarget * ArmorShare)
            {
                advice.Add("worn armor " + F(f.WornArmor) + " < " + F(entry.ArmorTarget) + " of the tier " + entry.GearTier + " chest and legs");
                adviceFacts.Add(new BossPrepAdvice(BossPrepAdviceKind.Armor, "", f.WornArmor, entry.ArmorTarget));
            }

            bool hasMandatoryGap = false;
            foreach (BossPrepGap gap in gaps)
            {
                if (gap.Mandatory)
                {
                    hasMandatoryGap = true;
                    break;
                }
            }

            // Advice never changes the status; only mandatory gaps do.
            BossPrepStatus status = hasMandatoryGap ? BossPrepStatus.Prepare : BossPrepStatus.Ready;
            return new BossPrepVerdict(status, step, entry, null, gaps, goals, advice, adviceFacts);
        }

        /// <summary>
        /// Units one player holds toward a shortlist line: for weapon, ranged,
        /// chest and legs lines and the hammer camp-kit line, the full unit count
        /// when any alternative is held and 0 otherwise; for every other line the
        /// summed count of its alternatives.
        /// </summary>
        public static int Have(BossPrepLine line, WorldFacts world)
        {
            if (line == null || world == null)
            {
                return 0;
            }

            // Gear lines and the hammer are all-or-nothing: holding any alternative covers every
            // unit. The hammer match is case-sensitive.
            if (line.Slot == BossPrepSlot.Weapon || line.Slot == BossPrepSlot.Ranged || line.Slot == BossPrepSlot.Chest || line.Slot == BossPrepSlot.Legs || (line.Slot == BossPrepSlot.CampKit && string.Equals(line.Item, "Hammer", StringComparison.Ordinal)))
            {
                foreach (string alternative in line.Alternatives)
                {
                    if (world.Holds(alternative))
                    {
                        return line.Units;
                    }
                }

                return 0;
            }

            // Counts are summed as long and clamped, so large stacks cannot overflow int. Example:
            // 12 of A plus 15 of B gives 27 toward the line.
            long have = 0L;
            foreach (string alternative in line.Alternatives)
            {
                have += world.Have(alternative);
            }

            return (int)Math.Min(int.MaxValue, have);
        }

        private static string F(float value)
        {
            // At most one decimal, in the invariant culture: 19.46 shows as "19.5" and 37 as "37".
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }
}
