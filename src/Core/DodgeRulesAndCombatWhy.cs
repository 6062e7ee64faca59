using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Whether and how to get out of a boss attack: an area attack is escaped
    /// by moving away from its centre, a melee attack by leaving its reach, and
    /// a projectile by stepping sideways off the line it is aimed along.
    /// </summary>
    public static class BossDodgeRules
    {
        /// <summary>
        /// The area radius used when the attack reports no usable ray width or
        /// extra radius and its range is shorter than this.
        /// </summary>
        public const float FallbackAreaRadius = 3f;

        /// <summary>The margin on top of the counted area radius.</summary>
        public const float AreaMargin = 1.2f;

        /// <summary>The margin on top of a melee attack's reach and the attacker's radius.</summary>
        public const float MeleeMargin = 1f;

        /// <summary>The most a boss aim ray is honoured over.</summary>
        public const float ProjectileMaxDistance = 60f;

        /// <summary>
        /// How far ahead of a projectile's release the roll may start; a roll
        /// waits while the release is further away than this.
        /// </summary>
        public const float ProjectileRollLead = 0.2f;

        /// <summary>The step used when the distance to the area is unknown.</summary>
        public const float MaxStepMeters = 4f;

        /// <summary>
        /// Worked example: ray width 1.5 plus extra 2 gives 3.5. With both 0, negative or
        /// non-finite the range decides, never below 3: range 5 gives 5, range 2 gives 3.
        /// </summary>
        public static float AreaRadius(float rayWidth, float charExtra, float attackRange)
        {
            float total = (Finite(rayWidth) ? Math.Max(0f, rayWidth) : 0f)
                + (Finite(charExtra) ? Math.Max(0f, charExtra) : 0f);
            // A total of 0.1 or less counts as no width at all.
            return total > 0.1f ? total : Math.Max(FallbackAreaRadius, Finite(attackRange) ? attackRange : 0f);
        }

        /// <summary>
        /// Whether the attack threatens the NPC: an area attack when the NPC is
        /// inside its area plus margin, a melee attack when it is inside reach
        /// plus the attacker's radius plus margin, a projectile only while it is
        /// aimed at this NPC and within range.
        /// </summary>
        public static bool Threatened(BossAttackShape shape, float toAttacker, float toAreaCentre,
            float reach, float areaRadius, float attackerRadius, bool aimedAtNpc)
        {
            switch (shape)
            {
                // With a radius of 3 the NPC is threatened within 4.2 m of the centre.
                case BossAttackShape.Area:
                    return Finite(toAreaCentre) && Finite(areaRadius)
                        && toAreaCentre <= areaRadius + AreaMargin;
                // Reach 2 and attacker radius 1 threaten within 2 + 1 + 1 = 4 m; a negative reach
                // or radius counts as 0, a non-finite reach as no threat.
                case BossAttackShape.Melee:
                    return Finite(toAttacker) && Finite(reach)
                        && toAttacker <= Math.Max(0f, reach) + Math.Max(0f, Finite(attackerRadius) ? attackerRadius : 0f) + MeleeMargin;
                case BossAttackShape.Projectile:
                    // A projectile ignores reach and area; it needs the aim flag and at most 60 m.
                    return aimedAtNpc && Finite(toAttacker) && toAttacker <= ProjectileMaxDistance;
                default:
                    return false;
            }
        }

        /// <summary>
        /// How far to step straight away from a spot to clear its area plus the
        /// margin.
        /// </summary>
        public static float ExitMeters(float toAreaCentre, float areaRadius)
        {
            // Example: radius 3, 2 m from the centre, step 3 + 1.2 - 2 = 2.2 m; already outside
            // gives 0. Unknown distances give the 4 m default.
            return Finite(toAreaCentre) && Finite(areaRadius)
                ? Math.Max(0f, areaRadius + AreaMargin - toAreaCentre) : MaxStepMeters;
        }

        /// <summary>
        /// The unit direction to dodge an attack along, or false when there is no
        /// point to dodge from. An area attack is left straight away from where it
        /// is centred; a melee attack straight away from the attacker; a projectile
        /// sideways to the line from the attacker.
        /// </summary>
        public static bool EscapeDirection(BossAttackShape shape, float npcX, float npcZ,
            float attackerX, float attackerZ, float centreX, float centreZ, bool left,
            out float x, out float z)
        {
            // Both outputs stay zero on every false return.
            x = z = 0f;
            float ax, az;
            if (shape == BossAttackShape.Area)
            {
                ax = npcX - centreX;
                az = npcZ - centreZ;
                // Within 0.1 m of the centre the away-from-centre direction is unusable, so the
                // attacker's position is used instead.
                if (ax * ax + az * az < 0.01f)
                {
                    // Dead centre: fall back to moving away from the attacker.
                    ax = npcX - attackerX;
                    az = npcZ - attackerZ;
                }
            }
            else
            {
                ax = npcX - attackerX;
                az = npcZ - attackerZ;
            }

            float dist = (float)Math.Sqrt(ax * ax + az * az);
            // Written as !(dist > 0.001f) so NaN fails too; standing on the point to flee from
            // gives no direction.
            if (!(dist > 0.001f) || float.IsNaN(dist))
            {
                return false;
            }

            ax /= dist;
            az /= dist;
            // A projectile uses the line from the attacker, never the area centre.
            if (shape == BossAttackShape.Projectile)
            {
                // Sideways to the line of fire.
                x = left ? -az : az;
                // A quarter turn of the unit away vector, so the result stays unit length: away
                // (1, 0) gives (0, 1) when left and (0, -1) otherwise.
                z = left ? ax : -ax;
                return true;
            }

            x = ax;
            z = az;
            return true;
        }

        /// <summary>
        /// In a boss fight, a threatening attack is always dodged when the roll is
        /// usable and affordable, and stepped away from otherwise; outside that the
        /// formula's choice stands.
        /// </summary>
        public static DefenseChoice Override(DefenseChoice formula, bool bossFight, bool threatened,
            bool rollUsable, float stamina, float rollCost)
        {
            // Outside a boss fight, or with no threat, the formula's choice is kept untouched.
            if (!bossFight || !threatened)
            {
                return formula;
            }

            // Stamina must be strictly above the roll cost: 20 against 20 steps; NaN stamina or
            // cost also steps.
            return rollUsable && Finite(stamina) && Finite(rollCost) && stamina > rollCost
                ? DefenseChoice.Dodge : DefenseChoice.Step;
        }

        /// <summary>
        /// Whether a roll against a projectile should wait for the release to come
        /// closer than <see cref="ProjectileRollLead"/>.
        /// </summary>
        public static bool WaitForRelease(BossAttackShape shape, bool timingKnown, float secondsToRelease)
        {
            // Unknown timing rolls at once. A release 0.5 s away waits; at 0.2 s or less the roll
            // goes.
            return shape == BossAttackShape.Projectile && timingKnown
                && Finite(secondsToRelease) && secondsToRelease > ProjectileRollLead;
        }

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }

    /// <summary>
    /// Why the companion last chose what it chose in a fight, for the player to
    /// ask about: what it dodged, stepped from, blocked, took, retreated from,
    /// waited on, declined, flanked or gave up on.
    /// </summary>
    public static class CombatWhyText
    {
        /// <summary>An answer is about the recent fight, not the whole campaign.</summary>
        public const float FreshSeconds = 300f;

        public const string BossTactic = "boss";
        public const string DangerTactic = "danger";

        /// <summary>How long ago a decision was made: whole seconds under 90 s,
        /// whole minutes after that.</summary>
        public static string Ago(float seconds)
        {
            // NaN or negative elapsed time is shown as the minimum, 1 s.
            if (float.IsNaN(seconds) || seconds < 0f)
            {
                seconds = 0f;
            }

            // Example: 0.3 s shows as 1 s, 89.6 s as 90 s, 95 s as 2 min (never below 2), 200 s as
            // 3 min.
            return seconds < 90f
                ? CoreText.Format(CombatWhyTexts.AgoSeconds, Math.Max(1, (int)Math.Round(seconds)).ToString(System.Globalization.CultureInfo.InvariantCulture))
                : CoreText.Format(CombatWhyTexts.AgoMinutes, Math.Max(2, (int)Math.Round(seconds / 60f)).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Whole number with invariant digits; Math.Round rounds halves to even, so 2.5 shows as 2.
        /// NaN or infinity shows as "?".
        /// </summary>
        private static string N(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v)
                ? Math.Round(v).ToString("0", System.Globalization.CultureInfo.InvariantCulture) : "?";
        }

        /// <summary>
        /// One decision, as a sentence carrying the numbers the choice was made on.
        /// The opponent's name is passed through <paramref name="localize"/> when
        /// given, keeping the stored name if that fails.
        /// </summary>
        public static string Line(CombatWhyRecord r, float now, Func<string, string> localize = null)
        {
            // Empty for no record, no kind, NaN time, a decision over 300 s old, or one more than
            // 1 s ahead of now; a lead up to 1 s is tolerated.
            if (r == null || r.Kind == CombatWhyKind.None || float.IsNaN(now)
                || now - r.At > FreshSeconds || now < r.At - 1f)
            {
                return "";
            }

            string named = r.Threat ?? "";
            if (named.Length > 0 && localize != null)
            {
                // A localizer that throws or returns null leaves the stored name.
                try { named = localize(named) ?? named; } catch (Exception) { }
            }

            string who = named.Length == 0 ? CoreText.Text(CombatWhyTexts.WhoDefault) : named;
            // Example: health 37.4 of 80 gives "37/80 HP".
            string hp = N(r.Health) + "/" + N(r.MaxHealth) + " HP";
            string when = Ago(now - r.At) + " ";

            switch (r.Kind)
            {
                case CombatWhyKind.Dodge:
                {
                    // First match wins: boss tactic, danger tactic, any other non-empty tactic,
                    // memory, no usable shield, a hit above block power, else stamina cost.
                    // Tactics must not be null here.
                    string why = r.Tactics == BossTactic ? CoreText.Text(CombatWhyTexts.WhyBoss)
                        : r.Tactics == DangerTactic ? CoreText.Text(CombatWhyTexts.WhyDanger)
                        : r.Tactics.Length > 0 ? CoreText.Text(CombatWhyTexts.WhyArea)
                        : r.ByMemory ? CoreText.Text(CombatWhyTexts.WhyMemory)
                        : !r.ShieldHeld || r.BlockPower <= 0f ? CoreText.Text(CombatWhyTexts.WhyNoShield)
                        : r.RawHit > r.BlockPower ? CoreText.Format(CombatWhyTexts.WhyShieldWeak, N(r.BlockPower))
                        : CoreText.Text(CombatWhyTexts.WhyBlockCostly);
                    return when + CoreText.Format(CombatWhyTexts.Dodge, who, N(r.RawHit), hp, why)
                        + (r.Dangerous ? " " + CoreText.Text(CombatWhyTexts.DodgeDanger) : "");
                }
                case CombatWhyKind.Step:
                    return when + CoreText.Format(CombatWhyTexts.Step, who,
                        CoreText.Text(r.RollWorthless ? CombatWhyTexts.StepRollWorthless : CombatWhyTexts.StepRollUnavailable));
                case CombatWhyKind.Block:
                case CombatWhyKind.Parry:
                    return when + CoreText.Format(r.Kind == CombatWhyKind.Parry ? CombatWhyTexts.Parry : CombatWhyTexts.Block,
                        who, N(r.BlockPower), N(r.RawHit));
                case CombatWhyKind.Accept:
                    return when + CoreText.Format(CombatWhyTexts.Accept, who, N(r.RawHit), hp);
                case CombatWhyKind.Retreat:
                    // Detail has a fixed leading prefix removed before it fills the Retreat
                    // wording.
                    return when + CoreText.Format(CombatWhyTexts.Retreat, who,
                        Trim(r.Detail, "Отступаю: "));
                case CombatWhyKind.Counter:
                    return when + CoreText.Format(CombatWhyTexts.Counter, who, hp);
                case CombatWhyKind.Decline:
                    // Detail must not be null; an empty one falls back to DeclineDefault.
                    return when + CoreText.Format(CombatWhyTexts.Decline, who,
                        r.Detail.Length > 0 ? r.Detail : CoreText.Text(CombatWhyTexts.DeclineDefault));
                case CombatWhyKind.Flank:
                    return when + CoreText.Text(CombatWhyTexts.Flank);
                case CombatWhyKind.GiveUp:
                    return when + CoreText.Format(CombatWhyTexts.GiveUp, who);
                default:
                    return "";
            }
        }

        private static string Trim(string text, string prefix)
        {
            string t = text ?? "";
            // The prefix is removed at most once, with an ordinal match.
            if (t.StartsWith(prefix, StringComparison.Ordinal))
            {
                t = t.Substring(prefix.Length);
            }

            // Trailing dots and spaces go because the template adds its own full stop: "low
            // health. " becomes "low health".
            t = t.TrimEnd('.', ' ');
            return t.Length > 0 ? t : CoreText.Text(CombatWhyTexts.RetreatDefault);
        }

        /// <summary>
        /// The newest decisions, newest first, at most <paramref name="max"/> of
        /// them. Gated by the caller; this only formats.
        /// </summary>
        public static string Answer(CombatWhyRecord[] records, float now, int max, Func<string, string> localize = null)
        {
            if (records == null || max <= 0)
            {
                return "";
            }

            var live = new System.Collections.Generic.List<CombatWhyRecord>(records.Length);
            foreach (CombatWhyRecord r in records)
            {
                // Line runs here without the localizer purely as the same kind and freshness
                // filter, so localize is called only for lines actually shown.
                if (r != null && r.Kind != CombatWhyKind.None && Line(r, now, null).Length > 0)
                {
                    live.Add(r);
                }
            }

            // Newest first by At; List.Sort is not stable, so records with equal At have no fixed
            // order.
            live.Sort(delegate (CombatWhyRecord a, CombatWhyRecord b) { return b.At.CompareTo(a.At); });
            var lines = new System.Collections.Generic.List<string>(max);
            for (int i = 0; i < live.Count && lines.Count < max; i++)
            {
                lines.Add(Line(live[i], now, localize));
            }

            // Lines are joined with single spaces; each already ends in its own full stop.
            return lines.Count > 0 ? CoreText.Format(CombatWhyTexts.AnswerHead, string.Join(" ", lines.ToArray())) : "";
        }
    }

    public static class CombatWhyTexts
    {
        public static readonly CoreLine AgoSeconds = new CoreLine("core.combatwhy.ago.s", "{0} с назад", "{0} s ago");
        public static readonly CoreLine AgoMinutes = new CoreLine("core.combatwhy.ago.min", "{0} мин назад", "{0} min ago");
        public static readonly CoreLine WhoDefault = new CoreLine("core.combatwhy.who", "противника", "the opponent");
        public static readonly CoreLine WhyBoss = new CoreLine("core.combatwhy.why.boss", "это бой с боссом: любой его удар может стоить жизни, поэтому не принимаю его и не держу щитом, а ухожу из-под удара", "this is a boss fight: any hit of his can cost my life, so I neither take it nor hold it on a shield, I get out from under it");
        public static readonly CoreLine WhyDanger = new CoreLine("core.combatwhy.why.danger", "это опасный противник: его удар мне слишком дорого обойдётся, поэтому не принимаю его и не прячусь за щитом, если тот пропустит много, а ухожу из-под удара", "this is a dangerous opponent: his hit would cost me too much, so I do not take it and do not hide behind a shield that would let a lot through, I get out from under it");
        public static readonly CoreLine WhyArea = new CoreLine("core.combatwhy.why.area", "это удар по площади или снаряд, от него лучше уйти кувырком, чем держать щитом", "this is an area hit or a projectile; it is better to roll away from it than to hold it on a shield");
        public static readonly CoreLine WhyMemory = new CoreLine("core.combatwhy.why.memory", "по опыту прошлых схваток с таким противником кувырок обходится мне дешевле блока", "from my experience of past fights with such an opponent, a roll costs me less than a block");
        public static readonly CoreLine WhyNoShield = new CoreLine("core.combatwhy.why.noshield", "щита в руках нет, блокировать нечем", "I have no shield in my hand, nothing to block with");
        public static readonly CoreLine WhyShieldWeak = new CoreLine("core.combatwhy.why.shieldweak", "щит держит только {0}, остальное пробьёт: блок опасен", "my shield holds only {0}, the rest would get through: blocking is dangerous");
        public static readonly CoreLine WhyBlockCostly = new CoreLine("core.combatwhy.why.blockcostly", "блок обошёлся бы дороже по выносливости", "blocking would have cost more stamina");
        public static readonly CoreLine Dodge = new CoreLine("core.combatwhy.dodge", "уклонился кувырком от удара {0}: ожидаемый удар около {1} при моих {2}; {3}.", "I rolled away from {0}'s hit: the expected hit is about {1} against my {2}; {3}.");
        public static readonly CoreLine DodgeDanger = new CoreLine("core.combatwhy.dodge.danger", "Удар опасен для моего здоровья, поэтому выхожу из дистанции.", "The hit is dangerous for my health, so I leave the range.");
        public static readonly CoreLine Step = new CoreLine("core.combatwhy.step", "отошёл шагом от удара {0} вместо кувырка: {1}.", "I stepped away from {0}'s hit instead of rolling: {1}.");
        public static readonly CoreLine StepRollWorthless = new CoreLine("core.combatwhy.step.worthless", "кувырок не стоит выносливости при таком ударе", "a roll is not worth the stamina against such a hit");
        public static readonly CoreLine StepRollUnavailable = new CoreLine("core.combatwhy.step.unavailable", "кувырок в тот момент был недоступен (тело занято или не хватало сил)", "a roll was not available at that moment (my body was busy or I lacked strength)");
        public static readonly CoreLine Parry = new CoreLine("core.combatwhy.parry", "парировал щитом удар {0}: щит (блок {1}) держит ожидаемый удар около {2} дешевле кувырка.", "I parried {0}'s hit with my shield: the shield (block {1}) takes the expected hit of about {2} cheaper than a roll.");
        public static readonly CoreLine Block = new CoreLine("core.combatwhy.block", "встретил щитом удар {0}: щит (блок {1}) держит ожидаемый удар около {2} дешевле кувырка.", "I met {0}'s hit with my shield: the shield (block {1}) takes the expected hit of about {2} cheaper than a roll.");
        public static readonly CoreLine Accept = new CoreLine("core.combatwhy.accept", "принял удар {0} без кувырка и блока: около {1} при моих {2} терпимо, а выносливость нужна для ответного удара.", "I took {0}'s hit without a roll or a block: about {1} against my {2} is bearable, and I need the stamina for a counter-strike.");
        public static readonly CoreLine Retreat = new CoreLine("core.combatwhy.retreat", "отступил от {0}: {1}.", "I retreated from {0}: {1}.");
        public static readonly CoreLine RetreatDefault = new CoreLine("core.combatwhy.retreat.default", "порог здоровья, сил или опасный удар", "a health or stamina threshold, or a dangerous hit");
        public static readonly CoreLine Counter = new CoreLine("core.combatwhy.counter", "не бил первым по {0}: его удар тяжёлый для моего здоровья ({1}), а мой замах не успевал до его удара; ждал ответного окна.", "I did not strike {0} first: his hit is heavy for my health ({1}), and my swing would not land before his hit; I waited for a counter window.");
        public static readonly CoreLine Decline = new CoreLine("core.combatwhy.decline", "не стал начинать бой с {0}: {1}.", "I did not start a fight with {0}: {1}.");
        public static readonly CoreLine DeclineDefault = new CoreLine("core.combatwhy.decline.default", "он заметно сильнее меня", "he is clearly stronger than me");
        public static readonly CoreLine Flank = new CoreLine("core.combatwhy.flank", "сместился, чтобы противники не зашли мне за спину: держу их всех перед собой.", "I shifted so that the opponents cannot get behind me: I keep them all in front of me.");
        public static readonly CoreLine GiveUp = new CoreLine("core.combatwhy.giveup", "бросил догонять {0}: он не подпускал меня ближе, а гоняться бесконечно нельзя.", "I gave up chasing {0}: he would not let me closer, and one cannot chase forever.");
        public static readonly CoreLine AnswerHead = new CoreLine("core.combatwhy.answer", "Последние решения в бою: {0}", "Latest decisions in combat: {0}");
        /// <summary>
        /// Static fields initialise in declaration order, so All stays last: a line declared below
        /// it would still be null when Collect runs.
        /// </summary>
        public static readonly CoreLine[] All = CoreText.Collect(typeof(CombatWhyTexts));
    }

    /// <summary>
    /// Keeps enough stamina for a dodge while being hit: a swing the basic
    /// stamina gate allows becomes a retreat when what is left after it would
    /// not cover the dodge.
    /// </summary>
    public static class DodgeReserveRules
    {
        public static RuntimePolicyRules.AttackStaminaVerdict Verdict(float stamina, float nativeCost, float maximumStamina,
            float reserveFraction, bool beingHit, bool keepDodge, float dodgeCost)
        {
            return Apply(RuntimePolicyRules.AttackStamina(stamina, nativeCost, maximumStamina, reserveFraction, beingHit),
                stamina, nativeCost, beingHit, keepDodge, dodgeCost);
        }

        /// <summary>
        /// Only a Swing while being hit with keepDodge set is re-judged; any other verdict passes
        /// through.
        /// </summary>
        public static RuntimePolicyRules.AttackStaminaVerdict Apply(RuntimePolicyRules.AttackStaminaVerdict basic,
            float stamina, float nativeCost, bool beingHit, bool keepDodge, float dodgeCost)
        {
            if (!beingHit || !keepDodge || basic != RuntimePolicyRules.AttackStaminaVerdict.Swing)
            {
                return basic;
            }

            // A zero, negative or non-finite dodge cost, or NaN stamina or swing cost, leaves the
            // basic verdict.
            if (float.IsNaN(dodgeCost) || float.IsInfinity(dodgeCost) || dodgeCost <= 0f
                || float.IsNaN(stamina) || float.IsNaN(nativeCost))
            {
                return basic;
            }

            // Strictly more than swing plus dodge: stamina 50, swing 20, dodge 25 swings; with
            // dodge 30 it is 50 against 50 and retreats.
            return stamina > nativeCost + dodgeCost
                ? RuntimePolicyRules.AttackStaminaVerdict.Swing : RuntimePolicyRules.AttackStaminaVerdict.Retreat;
        }
    }

    public sealed class CombatWhyRecord
    {
        public CombatWhyKind Kind;
        /// <summary>The opponent's name at the time; localized again when it is
        /// formatted, falling back to this text.</summary>
        public string Threat = "";
        public float RawHit;
        public float BlockPower;
        public float Health;
        public float MaxHealth;
        public float Stamina;
        public float MaxStamina;
        public bool Dangerous;
        public bool ByMemory;
        public bool ShieldHeld;
        public bool RollWorthless;
        public string Tactics = "";
        public string Detail = "";
        /// <summary>
        /// At -1000 makes an untouched record stale for any now above -700.
        /// </summary>
        public float At = -1000f;
    }
}
