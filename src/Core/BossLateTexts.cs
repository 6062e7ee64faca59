using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Texts of the late bosses' gates: why the companion does not start such a fight.</summary>
    public static class BossLateTexts
    {
        public static IEnumerable<HuntBossText> All()
        {
            yield return FaderArena; yield return QueenSealed; yield return YagluthMelee; yield return YagluthOthers;
        }

        /// <summary>The gate's text with its arguments; an allowed verdict says nothing.</summary>
        public static string Say(CampaignTextTranslate translate, in BossLateGateVerdict verdict)
        {
            if (verdict.Allowed || verdict.Text.Key == null) return "";
            return HuntBossTexts.Format(translate ?? HuntBossTexts.English, verdict.Text, verdict.Args);
        }

        /// <summary>{0} the arena radius, {1} the distance to the altar.</summary>
        public static readonly HuntBossText FaderArena = new HuntBossText("campaign.boss.late.fader_arena",
            "С Прародителем бьюсь только у алтаря, в пределах {0} м (до алтаря {1} м)",
            "I fight the Fader only at the altar, within {0} m (the altar is {1} m away)");
        /// <summary>{0} the keys held.</summary>
        public static readonly HuntBossText QueenSealed = new HuntBossText("campaign.boss.late.queen_sealed",
            "Королева заперта в подземелье, а дорогу туда я не знаю (ключей у меня {0})",
            "The Queen is sealed in a dungeon and I do not know the way in (I hold {0} keys)");
        /// <summary>{0} and {1} the beam's range band.</summary>
        public static readonly HuntBossText YagluthMelee = new HuntBossText("campaign.boss.late.yagluth_melee",
            "К Яглуту без оружия ближнего боя не иду: его луч бьёт от {0} до {1} м",
            "I do not go to Yagluth without a melee weapon: his beam strikes from {0} to {1} m");
        /// <summary>{0} the other threats.</summary>
        public static readonly HuntBossText YagluthOthers = new HuntBossText("campaign.boss.late.yagluth_others",
            "У Яглута ещё {0} врагов: сначала надо их убрать",
            "There are {0} other enemies at Yagluth: they must be cleared first");
    }
}
