/*
 * Holds the bilingual spectator lines for the flying-boss fight. Each HuntBossText pairs a key
 * with a Russian and an English format string, and All yields the five of them in a fixed order.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Spectator texts for the Moder verb.</summary>
    public static class BossModerTexts
    {
        /// <summary>
        /// Yields each static text once, in declaration order. A new text must be added here as
        /// well as declared below, or it will not be enumerated.
        /// </summary>
        public static IEnumerable<HuntBossText> All()
        {
            yield return NeedRanged; yield return OutOfArrows; yield return Freezing; yield return Air; yield return Ground;
        }
        public static readonly HuntBossText NeedRanged = new HuntBossText("campaign.boss.moder.need_ranged",
            "«{0}» летает: без лука и хотя бы {1} стрел к ней не иду (стрел у меня {2})",
            "\"{0}\" flies: I do not go without a bow and at least {1} arrows (I have {2})");
        /// <summary>
        /// The placeholders do not follow reading order: the text names {2} as the boss's percent
        /// and {1} as the NPC's, and {3} is the list of what is needed.
        /// </summary>
        public static readonly HuntBossText OutOfArrows = new HuntBossText("campaign.boss.moder.out_of_arrows",
            "Стрелы кончились, а «{0}» летает: ухожу (у неё {2}%, у меня {1}%). Нужно: {3}",
            "Out of arrows and \"{0}\" flies: leaving (it has {2}%, I have {1}%). Needed: {3}");
        public static readonly HuntBossText Freezing = new HuntBossText("campaign.boss.moder.freezing",
            "Замерзаю без защиты от мороза: ухожу от «{0}» (у неё {2}%, у меня {1}%). Нужно: мёд от мороза или волчья броня",
            "Freezing with no frost protection: leaving \"{0}\" (it has {2}%, I have {1}%). Needed: a frost resistance mead or wolf armor");
        /// <summary>
        /// {3} is the arrow count and {4} the estimated need, so this text takes five arguments.
        /// </summary>
        public static readonly HuntBossText Air = new HuntBossText("campaign.boss.moder.air",
            "«{0}» в воздухе: стреляю, здоровье {1}%, у неё {2}%, стрел {3} (нужно ~{4})",
            "\"{0}\" is in the air: shooting, health {1}%, it has {2}%, arrows {3} (need ~{4})");
        public static readonly HuntBossText Ground = new HuntBossText("campaign.boss.moder.ground",
            "«{0}» на земле: бью сбоку, здоровье {1}%, у неё {2}%",
            "\"{0}\" is on the ground: striking from the side, health {1}%, it has {2}%");
    }
}
