/*
 * Builds the status, question and reason lines shown for hunting, boss summoning and boss fights,
 * from fixed entries that each hold a key, a Russian text and an English text. Every entry goes
 * through a CampaignTextTranslate callback that picks the template to show, and Format then fills
 * its numbered placeholders. HuntLine turns a HuntStatus snapshot into a single line: it tests
 * special situations in a fixed priority order before falling back to one line per stage. Reason
 * and Direction turn a retreat code or a compass eighth into a phrase that other lines embed. All
 * lists every entry from this class and then from four other classes, so the whole dictionary can
 * be enumerated. English and Russian are ready-made translators that ignore the key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core;

// Словарь строк охоты и боя с боссом: чистая логика без Unity. Перевод подаётся через CampaignTextTranslate;
// ключи формата campaign.hunt.* / campaign.boss.summon.* / campaign.boss.fight.* / campaign.boss.reason.*.
public static class HuntBossTexts
{
    // Шаги, при которых матрос уходит от опасной местности или воды.
    public static bool IsHazardStep(string why)
    {
        // True only for these four exact, case-sensitive codes, each of which has its own phrase
        // in Reason; the general "hazard" code and a null string both give false.
        return why is "leave_cloud" or "wait_cloud" or "wait_shore" or "out_of_water";
    }

    // Все строки словаря, включая строки других частей боя с боссом.
    public static IEnumerable<HuntBossText> All()
    {
        // Every static HuntBossText field in this class is yielded once, in this order, so a new
        // field must also be added here to be enumerated; being an iterator, nothing is read until
        // the caller enumerates.
        yield return HuntSearch;
        yield return HuntWalk;
        yield return HuntApproach;
        yield return HuntEngage;
        yield return HuntLoot;
        yield return HuntDone;
        yield return HuntBlocked;
        yield return QuestionNoGame;
        yield return HuntRoam;
        yield return HuntHaul;
        yield return HuntSenseSee;
        yield return HuntSenseKnow;
        yield return HuntBeyond;
        yield return HuntRest;
        yield return QuestionBeyond;
        yield return HuntDirections;
        yield return HuntCalm;
        yield return HuntLootHeld;
        yield return SummonTravel;
        yield return SummonSearch;
        yield return SummonApproach;
        yield return SummonOffer;
        yield return SummonConsume;
        yield return SummonWait;
        yield return SummonDone;
        yield return SummonBlocked;
        yield return FightLocate;
        yield return FightApproach;
        yield return FightEngage;
        yield return FightDisengage;
        yield return FightHeal;
        yield return FightConfirm;
        yield return FightLoot;
        yield return FightDone;
        yield return FightBlocked;
        yield return FightQuestion;
        yield return ReasonLowHp;
        yield return ReasonEmergency;
        yield return ReasonLowStamina;
        yield return ReasonHazard;
        yield return ReasonFollowed;
        yield return ReasonKeep;
        yield return ReasonOther;
        yield return ReasonNoSwing;
        yield return ReasonHurtApproach;
        yield return ReasonLowHpPoisoned;
        yield return ReasonLeaveCloud;
        yield return ReasonWaitCloud;
        yield return ReasonWaitShore;
        yield return ReasonOutOfWater;
        yield return FightHazard;

        // The other classes' entries follow this class's own, and their enumerations run lazily as
        // the caller reaches them.
        foreach (HuntBossText text in BossFightExecutor.GiveUpTexts()) { yield return text; }
        foreach (HuntBossText text in BossModerTexts.All()) { yield return text; }
        foreach (HuntBossText text in BossCampTexts.All()) { yield return text; }
        foreach (HuntBossText text in BossLateTexts.All()) { yield return text; }
    }

    /// <summary>
    /// Placeholders are positional, so callers pass arguments in the slot order each template
    /// expects; extra arguments are ignored by string.Format, while a placeholder index beyond the
    /// arguments throws FormatException.
    /// </summary>
    public static string Format(CampaignTextTranslate translate, in HuntBossText text, params object[] args)
    {
        // The translator gets all three parts, so it can look up the key and fall back to either
        // built-in text; English and Russian below just return one of them.
        string template = translate(text.Key, text.Ru, text.En);

        // The invariant culture keeps numbers free of locale-specific formatting whatever the
        // game's culture is.
        try { return string.Format(CultureInfo.InvariantCulture, template, args); }
        catch (FormatException)
        {
            // A translated template with malformed braces or a placeholder index past the
            // arguments falls back to the English template with the same arguments; an exception
            // from the English template itself is not caught here.
            return string.Format(CultureInfo.InvariantCulture, text.En, args);
        }
    }

    /// <summary>
    /// Maps a retreat or caution code to a short lowercase phrase with no placeholders, ready to be
    /// embedded in a longer line; "keep_retreating" and "out_of_reach" share one phrase, and any
    /// other code, including null, gets the "caution" phrase.
    /// </summary>
    public static string Reason(CampaignTextTranslate translate, string why)
    {
        return why switch
        {
            "low_hp" => translate(ReasonLowHp.Key, ReasonLowHp.Ru, ReasonLowHp.En),
            "emergency_damage" => translate(ReasonEmergency.Key, ReasonEmergency.Ru, ReasonEmergency.En),
            "low_stamina" => translate(ReasonLowStamina.Key, ReasonLowStamina.Ru, ReasonLowStamina.En),
            "hazard" => translate(ReasonHazard.Key, ReasonHazard.Ru, ReasonHazard.En),
            "boss_followed" => translate(ReasonFollowed.Key, ReasonFollowed.Ru, ReasonFollowed.En),
            "keep_retreating" or "out_of_reach" => translate(ReasonKeep.Key, ReasonKeep.Ru, ReasonKeep.En),
            "no_swing" => translate(ReasonNoSwing.Key, ReasonNoSwing.Ru, ReasonNoSwing.En),
            "hurt_in_approach" => translate(ReasonHurtApproach.Key, ReasonHurtApproach.Ru, ReasonHurtApproach.En),
            "low_hp_poisoned" => translate(ReasonLowHpPoisoned.Key, ReasonLowHpPoisoned.Ru, ReasonLowHpPoisoned.En),
            "leave_cloud" => translate(ReasonLeaveCloud.Key, ReasonLeaveCloud.Ru, ReasonLeaveCloud.En),
            "wait_cloud" => translate(ReasonWaitCloud.Key, ReasonWaitCloud.Ru, ReasonWaitCloud.En),
            "wait_shore" => translate(ReasonWaitShore.Key, ReasonWaitShore.Ru, ReasonWaitShore.En),
            "out_of_water" => translate(ReasonOutOfWater.Key, ReasonOutOfWater.Ru, ReasonOutOfWater.En),
            _ => translate(ReasonOther.Key, ReasonOther.Ru, ReasonOther.En),
        };
    }

    /// <summary>
    /// eighth counts clockwise from north in 45° steps, as listed in HuntDirections, so 0 is north
    /// and 2 is east; for example, with the English translator, 2 gives "to the east".
    /// </summary>
    public static string Direction(CampaignTextTranslate translate, int eighth)
    {
        // Out-of-range values give an empty string rather than throwing on the array index below.
        if (eighth < 0 || eighth > 7) { return ""; }

        // A null translation is treated as empty, which splits into one part and so takes the
        // English fallback.
        string line = translate(HuntDirections.Key, HuntDirections.Ru, HuntDirections.En) ?? "";
        // A translation with the wrong part count, for example "N|NE|E" (three parts), is ignored
        // entirely rather than half-used.
        string[] parts = line.Split('|');

        // Направление берётся из перевода, только если в нём ровно восемь частей и нужная не пуста.
        if (parts.Length == 8 && parts[eighth].Trim().Length > 0) { return parts[eighth].Trim(); }

        // Иначе — английское направление.
        return HuntDirections.En.Split('|')[eighth];
    }

    /// <summary>
    /// Conditions are tested in priority order and the first that matches wins: beyond the edge,
    /// resting prey, calming, loot held, sensed prey, and then the plain per-stage line.
    /// </summary>
    public static string HuntLine(in HuntStatus status, CampaignTextTranslate translate)
    {
        // Lines about a concrete target use TargetPrefab when it is non-empty; otherwise, and in
        // lines about the hunt as a whole, the hunt's Subject is shown.
        string target = status.TargetPrefab.Length > 0 ? status.TargetPrefab : status.Subject;
        // With a kill goal, progress is the companion's own kills out of KillGoal; otherwise it is
        // Done out of Done + Needed - Confirmed, e.g. Done 3, Needed 5, Confirmed 1 shows 3/7.
        int done = status.KillGoal > 0 ? status.OwnKills : status.Done;
        int needed = status.KillGoal > 0 ? status.KillGoal : status.Done + status.Needed - status.Confirmed;

        // Waiting at the edge of the allowed area outranks every other special line while walking,
        // searching or roaming; Math.Round uses banker's rounding, so 12.5 m shows as 12 and 13.5
        // as 14.
        if (status.BeyondDistance > 0f
                && (status.Stage == HuntStage.Walk || status.Stage == HuntStage.Search || status.Stage == HuntStage.Roam))
        {
            // HuntBeyond takes a fifth argument, the direction phrase, which already contains its
            // preposition ("to the north").
            return Format(translate, HuntBeyond, status.Subject, done, needed,
                (int)Math.Round(status.BeyondDistance), Direction(translate, status.BeyondDirection));
        }

        // Reached only when BeyondDistance is not positive, so the rest line never hides the edge
        // line.
        if (status.RestDistance > 0f
                && (status.Stage == HuntStage.Walk || status.Stage == HuntStage.Search || status.Stage == HuntStage.Roam))
        {
            return Format(translate, HuntRest, status.Subject, done, needed, (int)Math.Round(status.RestDistance));
        }

        // Unlike the two checks above, calming also applies to Approach, where the distance shown
        // is to the target itself rather than the sensed distance.
        if (status.Calming
                && (status.Stage == HuntStage.Approach || status.Stage == HuntStage.Walk || status.Stage == HuntStage.Search || status.Stage == HuntStage.Roam))
        {
            return Format(translate, HuntCalm, target, done, needed,
                (int)Math.Round(status.Stage == HuntStage.Approach ? status.TargetDistance : status.SenseDistance));
        }

        // Held loot is reported only while approaching or engaging; in Approach a calming pause
        // still takes precedence.
        if (status.LootHeld && (status.Stage == HuntStage.Approach || status.Stage == HuntStage.Engage))
        {
            return Format(translate, HuntLootHeld, target, done, needed, (int)Math.Round(status.TargetDistance));
        }

        // The is pattern binds tighter than &&, so this reads as a positive SenseDistance and a
        // stage of Walk, Search or Roam, the same stage set as the checks above.
        if (status.SenseDistance > 0f && status.Stage is HuntStage.Walk or HuntStage.Search or HuntStage.Roam)
        {
            return Format(translate, status.SenseVisible ? HuntSenseSee : HuntSenseKnow,
                status.Subject, done, needed, (int)Math.Round(status.SenseDistance));
        }

        // Without a special situation each stage has its own template; Search while Roaming shares
        // the roam line, and any stage not listed falls back to the search line.
        return status.Stage switch
        {
            HuntStage.Search => status.Roaming
                ? Format(translate, HuntRoam, status.Subject, status.Checked, done, needed)
                : Format(translate, HuntSearch, status.Subject, done, needed),
            HuntStage.Roam => Format(translate, HuntRoam, status.Subject, status.Checked, done, needed),
            HuntStage.Haul => Format(translate, HuntHaul, status.Subject, done, needed),
            HuntStage.Walk => Format(translate, HuntWalk, status.Subject, done, needed),
            HuntStage.Approach => Format(translate, HuntApproach, target, done, needed, (int)Math.Round(status.TargetDistance)),
            HuntStage.Engage => Format(translate, HuntEngage, target, done, needed),
            HuntStage.Loot => Format(translate, HuntLoot, target, done, needed),
            HuntStage.Finished => Format(translate, HuntDone, target, done, needed),
            _ => Format(translate, HuntSearch, status.Subject, done, needed),
        };
    }

    /// <summary>
    /// Gives the English text of every entry regardless of key, so Format with this translator
    /// always yields the built-in English line.
    /// </summary>
    public static readonly CampaignTextTranslate English = (key, ru, en) => en;

    // Тот же словарь без переводчика: русский текст.
    public static readonly CampaignTextTranslate Russian = (key, ru, en) => ru;

    /// <summary>
    /// In hunt templates built by HuntLine, {0} is the subject or target, {1}/{2} are progress and
    /// {3} is a rounded distance in metres; templates may skip slots, as HuntLoot and HuntDone skip
    /// {0}.
    /// </summary>
    public static readonly HuntBossText HuntSearch = new HuntBossText("campaign.hunt.search", "Охочусь на «{0}»: осматриваюсь ({1}/{2} шт.)", "Hunting \"{0}\": looking around ({1}/{2})");
    public static readonly HuntBossText HuntWalk = new HuntBossText("campaign.hunt.walk", "Иду туда, где недавно видел «{0}» ({1}/{2} шт.)", "Walking to where I saw \"{0}\" ({1}/{2})");
    public static readonly HuntBossText HuntApproach = new HuntBossText("campaign.hunt.approach", "Подбираюсь к «{0}» ({3} м), добыто {1}/{2}", "Closing in on \"{0}\" ({3} m), got {1}/{2}");
    public static readonly HuntBossText HuntEngage = new HuntBossText("campaign.hunt.engage", "Охочусь: бью «{0}», добыто {1}/{2}", "Hunting: fighting \"{0}\", got {1}/{2}");
    public static readonly HuntBossText HuntLoot = new HuntBossText("campaign.hunt.loot", "Подбираю добычу с охоты, добыто {1}/{2}", "Picking up the hunt's drops, got {1}/{2}");
    public static readonly HuntBossText HuntDone = new HuntBossText("campaign.hunt.done", "Охота закончена: {1}/{2}", "Hunt finished: {1}/{2}");
    public static readonly HuntBossText HuntBlocked = new HuntBossText("campaign.hunt.blocked", "Охота остановлена: {0}", "The hunt is stopped: {0}");
    /// <summary>
    /// Uses {1} for places checked and {2}/{3} for progress, matching the argument order in
    /// HuntLine.
    /// </summary>
    public static readonly HuntBossText HuntRoam = new HuntBossText("campaign.hunt.roam", "Ищу «{0}» по острову: осмотрел {1} мест, добыто {2}/{3}", "Searching the island for \"{0}\": checked {1} places, got {2}/{3}");
    /// <summary>
    /// Used for the Haul stage, with the subject at the end of the sentence.
    /// </summary>
    public static readonly HuntBossText HuntHaul = new HuntBossText("campaign.hunt.haul", "Несу добычу домой ({1}/{2}), потом вернусь к охоте на «{0}»", "Carrying the catch home ({1}/{2}), then back to hunting \"{0}\"");
    /// <summary>
    /// {3} is the rounded SenseDistance here.
    /// </summary>
    public static readonly HuntBossText HuntSenseSee = new HuntBossText("campaign.hunt.sense_see", "Вижу «{0}» в {3} м, иду к нему, добыто {1}/{2}", "I see \"{0}\" {3} m away, walking to it, got {1}/{2}");
    public static readonly HuntBossText HuntSenseKnow = new HuntBossText("campaign.hunt.sense_know", "Чую «{0}» в {3} м, иду к нему, добыто {1}/{2}", "I sense \"{0}\" {3} m away, walking to it, got {1}/{2}");

    // Пауза, пока добыча успокоится.
    public static readonly HuntBossText HuntCalm = new HuntBossText("campaign.hunt.calm", "Жду, пока «{0}» успокоится ({3} м): не гонюсь, стою тихо, добыто {1}/{2}", "Waiting for \"{0}\" to calm down ({3} m): no chase, standing still, got {1}/{2}");

    // Добыча под ногами: сначала подобрать, только потом добирать.
    public static readonly HuntBossText HuntLootHeld = new HuntBossText("campaign.hunt.loot_held", "Добыча пока лежит: сначала беру «{0}» ({3} м), добыто {1}/{2}", "The drops wait where they fell: taking \"{0}\" first ({3} m), got {1}/{2}");
    /// <summary>
    /// Takes only {0}, the prey name; HuntLine never builds this line.
    /// </summary>
    public static readonly HuntBossText QuestionNoGame = new HuntBossText("campaign.hunt.q.no_game", "Я не вижу «{0}» рядом и не знаю, где они водятся. Подскажешь место или пойдёшь со мной?", "I see no \"{0}\" around and do not know where they live. Will you point me to a place or come along?");
    /// <summary>
    /// {3} is the rounded distance to the nearest prey and {4} the phrase from Direction.
    /// </summary>
    public static readonly HuntBossText HuntBeyond = new HuntBossText("campaign.hunt.beyond", "«{0}» убежали за край, где я могу охотиться: ближайший ~{3} м {4}. Жду у края; подойди ближе или дай право на дальний поход ({1}/{2})", "\"{0}\" ran beyond the edge of where I may hunt: the nearest is ~{3} m {4}. Waiting at the edge; come closer or give me the far-travel right ({1}/{2})");
    /// <summary>
    /// {3} is the rounded RestDistance.
    /// </summary>
    public static readonly HuntBossText HuntRest = new HuntBossText("campaign.hunt.rest", "«{0}» затаились после погони: жду рядом ({3} м), потом подойду тихо, добыто {1}/{2}", "\"{0}\" are resting after the chase: waiting near them ({3} m), then I go in quietly, got {1}/{2}");
    /// <summary>
    /// Numbered differently from HuntBeyond: {1} is the distance and {2} the direction phrase, and
    /// HuntLine never builds this line.
    /// </summary>
    public static readonly HuntBossText QuestionBeyond = new HuntBossText("campaign.hunt.q.beyond", "Все «{0}», которых я чую, за краем, где я могу охотиться: ближайший ~{1} м {2}. Подойди ближе или дай право на дальний поход, и я пойду за ними.", "Every \"{0}\" I sense is beyond the edge of where I may hunt: the nearest is ~{1} m {2}. Come closer or give me the far-travel right and I will go after them.");

    // Все восемь направлений одной строкой через |: север, далее по часовой стрелке через 45°.
    public static readonly HuntBossText HuntDirections = new HuntBossText("campaign.hunt.directions",
        "на север|на северо-восток|на восток|на юго-восток|на юг|на юго-запад|на запад|на северо-запад",
        "to the north|to the north-east|to the east|to the south-east|to the south|to the south-west|to the west|to the north-west");

    /// <summary>
    /// In summon lines {0} is the boss or offering name and {1}, where present, the distance in
    /// metres.
    /// </summary>
    public static readonly HuntBossText SummonTravel = new HuntBossText("campaign.boss.summon.travel", "Иду к алтарю босса «{0}» ({1} м)", "Walking to the altar of boss \"{0}\" ({1} m)");
    public static readonly HuntBossText SummonSearch = new HuntBossText("campaign.boss.summon.search", "Ищу алтарь «{0}» на запомненном месте", "Looking for the altar of \"{0}\" at the remembered place");
    public static readonly HuntBossText SummonApproach = new HuntBossText("campaign.boss.summon.approach", "Подхожу к алтарю «{0}» ({1} м)", "Approaching the altar of \"{0}\" ({1} m)");
    /// <summary>
    /// Here {1} is the item count and {0} the offering's name.
    /// </summary>
    public static readonly HuntBossText SummonOffer = new HuntBossText("campaign.boss.summon.offer", "Кладу дар на алтарь: {1} × «{0}»", "Placing the offering on the altar: {1} x \"{0}\"");
    public static readonly HuntBossText SummonConsume = new HuntBossText("campaign.boss.summon.consume", "Жду, пока алтарь примет дар «{0}»", "Waiting for the altar to take the offering \"{0}\"");
    public static readonly HuntBossText SummonWait = new HuntBossText("campaign.boss.summon.wait", "Дар принят: жду появления босса «{0}»", "The offering is taken: waiting for boss \"{0}\" to appear");
    public static readonly HuntBossText SummonDone = new HuntBossText("campaign.boss.summon.done", "Босс «{0}» призван и замечен", "Boss \"{0}\" is summoned and seen");
    /// <summary>
    /// {0} receives the reason text for the stop.
    /// </summary>
    public static readonly HuntBossText SummonBlocked = new HuntBossText("campaign.boss.summon.blocked", "Призыв босса остановлен: {0}", "The boss summon is stopped: {0}");
    public static readonly HuntBossText FightLocate = new HuntBossText("campaign.boss.fight.locate", "Ищу босса «{0}»", "Looking for boss \"{0}\"");
    /// <summary>
    /// Health values are percentages; {1} is always the companion's own health.
    /// </summary>
    public static readonly HuntBossText FightApproach = new HuntBossText("campaign.boss.fight.approach", "Иду на босса «{0}», у меня {1}% здоровья", "Moving on boss \"{0}\", I have {1}% health");
    /// <summary>
    /// {2} is the boss's health and {1} the companion's, so the order in the sentence differs from
    /// the argument order.
    /// </summary>
    public static readonly HuntBossText FightEngage = new HuntBossText("campaign.boss.fight.engage", "Бой с боссом «{0}»: у него {2}%, у меня {1}% здоровья", "Fighting boss \"{0}\": it has {2}%, I have {1}% health");

    // {3} — причина отхода.
    public static readonly HuntBossText FightDisengage = new HuntBossText("campaign.boss.fight.disengage", "Отхожу от босса «{0}»: {3}; здоровье {1}%", "Breaking off from boss \"{0}\": {3}; health {1}%");
    /// <summary>
    /// Takes only the boss name and the companion's health.
    /// </summary>
    public static readonly HuntBossText FightHeal = new HuntBossText("campaign.boss.fight.heal", "Восстанавливаюсь вдали от босса «{0}»: здоровье {1}%", "Recovering away from boss \"{0}\": health {1}%");
    public static readonly HuntBossText FightConfirm = new HuntBossText("campaign.boss.fight.confirm", "Проверяю, что босс «{0}» действительно побеждён", "Checking that boss \"{0}\" is really defeated");
    /// <summary>
    /// {1} is the number of drops being collected.
    /// </summary>
    public static readonly HuntBossText FightLoot = new HuntBossText("campaign.boss.fight.loot", "Босс «{0}» побеждён: забираю добычу ({1} шт.)", "Boss \"{0}\" is defeated: collecting the drops ({1})");
    /// <summary>
    /// {1} is the drop that was taken.
    /// </summary>
    public static readonly HuntBossText FightDone = new HuntBossText("campaign.boss.fight.done", "Босс «{0}» побеждён, добыча взята: {1}", "Boss \"{0}\" is defeated and the drop is taken: {1}");
    public static readonly HuntBossText FightBlocked = new HuntBossText("campaign.boss.fight.blocked", "Бой с боссом остановлен: {0}", "The boss fight is stopped: {0}");
    /// <summary>
    /// {1} is the difficulty phrase, so this question uses a different slot from FightDisengage's
    /// {3}.
    /// </summary>
    public static readonly HuntBossText FightQuestion = new HuntBossText("campaign.boss.fight.q.help", "Бой с боссом «{0}» идёт тяжело: {1}. Помоги мне или скажи, как поступить.", "The fight with boss \"{0}\" is going badly: {1}. Help me or tell me what to do.");
    /// <summary>
    /// Reason phrases are lowercase and have no placeholders because they are embedded mid-sentence
    /// after a colon.
    /// </summary>
    public static readonly HuntBossText ReasonLowHp = new HuntBossText("campaign.boss.reason.low_hp", "мало здоровья", "low health");
    public static readonly HuntBossText ReasonEmergency = new HuntBossText("campaign.boss.reason.emergency_damage", "урон растёт слишком быстро", "damage is arriving too fast");
    public static readonly HuntBossText ReasonLowStamina = new HuntBossText("campaign.boss.reason.low_stamina", "не хватает сил", "out of stamina");
    public static readonly HuntBossText ReasonHazard = new HuntBossText("campaign.boss.reason.hazard", "рядом опасная местность", "dangerous ground nearby");
    public static readonly HuntBossText ReasonFollowed = new HuntBossText("campaign.boss.reason.boss_followed", "босс идёт за мной", "the boss follows me");
    /// <summary>
    /// Reason returns this phrase for both "keep_retreating" and "out_of_reach".
    /// </summary>
    public static readonly HuntBossText ReasonKeep = new HuntBossText("campaign.boss.reason.keep_retreating", "ухожу, пока не оторвусь", "retreating until I am clear");
    /// <summary>
    /// Reason's fallback for any unknown code.
    /// </summary>
    public static readonly HuntBossText ReasonOther = new HuntBossText("campaign.boss.reason.other", "осторожность", "caution");
    public static readonly HuntBossText ReasonNoSwing = new HuntBossText("campaign.boss.reason.no_swing", "не получается ударить, а урон идёт", "I land no blows while taking damage");
    public static readonly HuntBossText ReasonHurtApproach = new HuntBossText("campaign.boss.reason.hurt_in_approach", "ранен на подходе", "hurt on the way in");
    public static readonly HuntBossText ReasonLowHpPoisoned = new HuntBossText("campaign.boss.reason.low_hp_poisoned", "яд дотянет здоровье до опасного", "the poison will drain my health too low");
    /// <summary>
    /// This and the next three match the codes for which IsHazardStep is true.
    /// </summary>
    public static readonly HuntBossText ReasonLeaveCloud = new HuntBossText("campaign.boss.reason.leave_cloud", "выхожу из ядовитого облака", "stepping out of the poison cloud");
    public static readonly HuntBossText ReasonWaitCloud = new HuntBossText("campaign.boss.reason.wait_cloud", "жду у края облака, пока оно не рассеется", "waiting at the edge of the cloud until it clears");
    public static readonly HuntBossText ReasonWaitShore = new HuntBossText("campaign.boss.reason.wait_shore", "босс в воде — жду на берегу", "the boss is in the water - waiting on the shore");
    public static readonly HuntBossText ReasonOutOfWater = new HuntBossText("campaign.boss.reason.out_of_water", "выбираюсь из воды на сушу", "getting out of the water");
    /// <summary>
    /// Same slots as FightEngage plus {3} for the hazard phrase; this is the last of this class's
    /// own entries in All.
    /// </summary>
    public static readonly HuntBossText FightHazard = new HuntBossText("campaign.boss.fight.hazard", "Бой с боссом «{0}»: {3}; у него {2}%, у меня {1}% здоровья",
        "Fighting boss \"{0}\": {3}; it has {2}%, I have {1}% health");
}
