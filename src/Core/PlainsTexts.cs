/*
 * Holds the fixed wording table for the plains sites and turns verdicts into display text. Each
 * Row pairs a key with a Russian and an English text. Format finds a row by key, asks the caller's
 * translate delegate which text to use, and falls back to the Russian text when there is no
 * delegate or it returns null. It then fills the placeholders with the invariant culture. Raid,
 * Field and Haul each map one verdict reason or haul state to a row key plus its arguments, and
 * route every float through N so numbers print as whole values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The table of the plains site wording: every string this area shows or logs, with its key, English
    /// text, and Russian text; the caller's translate function picks the text for a key at run time.
    /// </summary>
    public static class PlainsTexts
    {
        /// <summary>
        /// One table entry; all three values are set once in the constructor and never change.
        /// </summary>
        public sealed class Row
        {
            /// <summary>
            /// TryGet matches this with plain string equality, so a lookup key must agree exactly,
            /// casing and dots included.
            /// </summary>
            public string Key { get; }
            public string Ru { get; }
            public string En { get; }

            /// <summary>
            /// The Russian text comes before the English one, the same order in which Format hands
            /// them to translate as (key, ru, en).
            /// </summary>
            public Row(string key, string ru, string en)
            {
                Key = key;
                Ru = ru;
                En = en;
            }
        }

        /// <summary>
        /// Yields the shared Rows array itself, in table order.
        /// </summary>
        public static IEnumerable<Row> All()
        {
            return Rows;
        }

        /// <summary>
        /// Scans the rows in order and stops at the first match, so a later row reusing a key would
        /// never be found. A key with no row gives false and a null row.
        /// </summary>
        public static bool TryGet(string key, out Row row)
        {
            foreach (Row candidate in Rows)
            {
                if (candidate.Key == key)
                {
                    row = candidate;
                    return true;
                }
            }

            row = null;
            return false;
        }

        /// <summary>Format a row text with the caller's translate function; an unknown key returns the
        /// key itself and a format error the raw text.</summary>
        public static string Format(Func<string, string, string, string> translate, string key,
            params object[] args)
        {
            // An unknown key is returned as is, so a missing row shows up as its dotted key in the
            // text rather than as an empty string.
            Row row;
            if (!TryGet(key, out row))
            {
                return key;
            }

            // Without a translate delegate the Russian text is used; with one, its answer wins
            // unless it is null, in which case Russian is used again.
            string text = translate == null ? row.Ru : translate(key, row.Ru, row.En) ?? row.Ru;
            try
            {
                // The argument at position n fills {n} whatever order the placeholders appear in;
                // plains.raid.report uses {6} before {5} in its Russian text and still binds
                // correctly.
                return string.Format(CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                // A text whose placeholders need more arguments than were passed, or that has a
                // malformed brace, comes back unformatted, braces and all, instead of throwing to
                // the caller.
                return text;
            }
        }

        /// <summary>
        /// Rounds a float to a whole-number string with no decimals; a value that
        /// PlainsCombatMath.Finite rejects prints as "?".
        /// </summary>
        private static string N(float v)
        {
            // Math.Round uses banker's rounding by default, so 2.5 prints "2" and 3.5 prints "4";
            // 41.7 prints "42".
            return PlainsCombatMath.Finite(v) ? Math.Round(v).ToString("0", CultureInfo.InvariantCulture) : "?";
        }

        /// <summary>
        /// Builds the line shown for a fuling village verdict, choosing the row from the
        /// assessment's Reason. The village is needed only for the Engage wording's defender count.
        /// </summary>
        public static string Raid(FulingRaidAssessment a, Func<string, string, string, string> translate,
            Func<string, string> name, FulingVillageModel village = null)
        {
            // Turns a creature id into a display name through the caller's name delegate; with no
            // delegate, or for an empty id, the id itself is shown.
            string Display(string id)
            {
                return name == null || id.Length <= 0 ? id : name(id);
            }

            switch (a.Reason)
            {
                case FulingRaidReason.HeavyHit:
                    // Fills the heavy-hit row: {0} the heaviest defender's name, then that hit,
                    // the armor and the health pool, each rounded by N.
                    return Format(translate, "plains.raid.refuse.heavyhit", Display(a.Heaviest), N(a.HeaviestHit),
                        N(a.Armor), N(a.Pool));
                case FulingRaidReason.PullTooStrong:
                    // PullSize goes in as it stands, not through N; only the damage and the pool
                    // are rounded.
                    return Format(translate, "plains.raid.refuse.pull", a.PullSize, N(a.TrashPullDamage),
                        N(a.Pool));
                case FulingRaidReason.BerserkerTooStrong:
                    return Format(translate, "plains.raid.refuse.berserker", N(a.BerserkerSeconds),
                        N(a.BerserkerPullDamage), N(a.Pool));
                case FulingRaidReason.NoWeapon:
                    return Format(translate, "plains.raid.refuse.noweapon");
                case FulingRaidReason.Deaths:
                    // The death count is passed directly, so it prints with the default formatting
                    // of its own type.
                    return Format(translate, "plains.raid.refuse.deaths", a.Deaths);
                case FulingRaidReason.Night:
                    return Format(translate, "plains.wait.night");
                case FulingRaidReason.NotFed:
                    return Format(translate, "plains.wait.notfed");
                case FulingRaidReason.LowHealth:
                    // The literal 80 fills the {0} percentage slot of the low-health row and
                    // prints as "80" after N.
                    return Format(translate, "plains.wait.lowhealth", N(80f));
                // Reason None is the Engage case: its row lists the village template and the raid
                // order, followed by any warnings.
                case FulingRaidReason.None:
                    // Stays 0 when no village is given, so the engage text then says a hut holds
                    // up to 0 fulings.
                    int defenders = 0;
                    if (village != null)
                    {
                        // Adds up the Count of every group that WorstScope returns, giving the {0}
                        // figure; for example, groups of 3 and 2 print 5.
                        foreach (VillageDefender group in village.WorstScope())
                        {
                            defenders += group.Count;
                        }
                    }

                    // Seven arguments for {0} to {6}: the defender sum, the four role counts, the
                    // pull size and the chest count.
                    string text = Format(translate, "plains.raid.engage", defenders, a.Fighters,
                        a.Archers, a.Berserkers, a.Shamans, a.PullSize, a.Chests);
                    // Each matching warning appends its own sentence, separated by a space, in the
                    // order the assessment lists them. Warnings without a case here add nothing.
                    foreach (FulingRaidReason warning in a.Warnings)
                    {
                        if (warning == FulingRaidReason.RaisedArchersNoBow)
                        {
                            text = text + " " + Format(translate, "plains.warn.archers");
                        }
                        else if (warning == FulingRaidReason.Respawning)
                        {
                            text = text + " " + Format(translate, "plains.warn.respawn");
                        }
                        else if (warning == FulingRaidReason.StarredDefenders)
                        {
                            text = text + " " + Format(translate, "plains.warn.stars");
                        }
                    }

                    return text;

                // A reason with no case here yields an empty string rather than a key.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Builds the line shown for a tar pit, lox or plain outing verdict, choosing the row from
        /// the verdict's Reason. The site kind matters only when the Reason is None, and the pit is
        /// used only for tar pit figures.
        /// </summary>
        public static string Field(PlainsVerdict v, PlainsSiteKind kind,
            Func<string, string, string, string> translate, TarPitModel pit = null)
        {
            switch (v.Reason)
            {
                case PlainsReason.Night:
                    return Format(translate, "plains.wait.night");
                case PlainsReason.NotFed:
                    return Format(translate, "plains.wait.notfed");
                case PlainsReason.LowHealth:
                    return Format(translate, "plains.wait.lowhealth", N(80f));
                case PlainsReason.NoWeapon:
                    return Format(translate, "plains.noweapon");
                case PlainsReason.LoxNotOrdered:
                    PlainsCreatureStats lox;
                    // The lox alert range comes from PlainsCreatureTable. When the table has no
                    // "Lox" entry, the fixed string "6" fills the {0} slot instead.
                    bool loxKnown = PlainsCreatureTable.TryGet("Lox", out lox);
                    return Format(translate, "plains.lox.notordered", loxKnown ? N(lox.AlertRange) : "6");
                case PlainsReason.LoxBite:
                    // The literal 30 fills the {2} slot of the lox bite row, the arrow count in
                    // its wording.
                    return Format(translate, "plains.lox.bite", N(v.Hit), N(v.Pool), 30);
                case PlainsReason.StingTooHeavy:
                    return Format(translate, "plains.sting", N(v.Hit), N(v.Pool));
                case PlainsReason.GrowthsTooStrong:
                    // With no pit model the growth count prints as 0, while the damage and pool
                    // still come from the verdict.
                    return Format(translate, "plains.tar.growths", pit != null ? pit.Growths : 0,
                        N(v.Damage), N(v.Pool));
                case PlainsReason.NoTarHere:
                    return Format(translate, "plains.tar.none");
                // Reason None is the Engage case; a verdict with any other Reason falls through to
                // the empty default below.
                case PlainsReason.None:
                    // The tar pit gets its own wording; every other site the plains outing's.
                    if (kind == PlainsSiteKind.TarPit)
                    {
                        // The pit's tar units fill {0}; with no pit model this prints 0.
                        string engaged = Format(translate, "plains.tar.engage", pit?.TarUnits ?? 0);
                        // The respawn sentence is appended only for a known pit with at least one
                        // respawning growth, for example 2 growths and 12.4 minutes give "2" and
                        // "12".
                        return pit != null && pit.RespawningGrowths > 0
                            ? engaged + " " + Format(translate, "plains.warn.growthsrespawn",
                                pit.RespawningGrowths, N(pit.RespawnMinutes))
                            : engaged;
                    }
                    else
                    {
                        // Every site kind other than the tar pit, the lox included, gets the same
                        // plains outing wording.
                        return Format(translate, "plains.outing.engage");
                    }

                default:
                    return "";
            }
        }

        /// <summary>
        /// Builds the note for carrying loot home when some of it cannot pass a portal.
        /// </summary>
        public static string Haul(RaidHaul haul, Func<string, string, string, string> translate,
            Func<string, string> name)
        {
            // A missing haul, or one whose PortalBlocked flag is false, gives an empty string, so
            // the caller can skip the note by checking for empty.
            if (haul == null || !haul.PortalBlocked)
            {
                return "";
            }

            List<string> blocking = new List<string>();
            // Each blocking item type is shown through the name delegate when one is given, else
            // as its raw id.
            foreach (string type in haul.Blocking)
            {
                blocking.Add(name != null ? name(type) : type);
            }

            // The names are joined with ", " into {0}; the weight in kilograms is rounded by N
            // into {1}.
            return Format(translate, "plains.haul.noportal", string.Join(", ", blocking),
                N(haul.Kilograms));
        }

        /// <summary>
        /// The wording table itself. Every row is reached through Format by its key; the rows that
        /// Raid, Field and Haul do not name are available to any caller that formats them by key
        /// directly.
        /// </summary>
        private static readonly Row[] Rows = new Row[]
        {
            new Row("plains.raid.engage",
                "Иду на деревню фулингов днём. По образцу в одной хижине бывает до {0} фулингов; всего в шаблоне {1} рядовых, {2} лучников, {3} берсерков и {4} шаманов. Сначала шаманы, потом лучники, рядовых тяну по {5}, берсерка — одного; потом сундуки ({6}) и куски чёрного металла с павших.",
                "Raiding the fuling village by day. One hut can hold up to {0} fulings; the template has {1} fighters, {2} archers, {3} berserkers and {4} shamans. Shamans first, then archers, the rest pulled {5} at a time, a berserker always alone; then the chests ({6}) and the black metal scrap of the fallen."),
            new Row("plains.raid.refuse.heavyhit",
                "Не пойду на деревню фулингов: {0} бьёт меня на {1} сквозь броню {2}, а здоровья у меня {3}. Нужна броня лучше или еда на здоровье.",
                "I will not raid the fuling village: a {0} hits me for {1} through my armor of {2} and I have {3} health. I need better armor or food for more health."),
            new Row("plains.raid.refuse.pull",
                "Не пойду на деревню фулингов: даже {0} из одной хижины снимут с меня около {1} из {2} здоровья. Нужно оружие сильнее, броня лучше или щит.",
                "I will not raid the fuling village: even {0} from one hut would take about {1} of my {2} health. I need a stronger weapon, better armor or a shield."),
            new Row("plains.raid.refuse.berserker",
                "Не пойду на деревню фулингов: берсерка я буду бить около {0} с, и за это время он снимет около {1} из моих {2} здоровья. Нужен щит, броня лучше или оружие сильнее.",
                "I will not raid the fuling village: a berserker would take me about {0} s to kill and cost about {1} of my {2} health. I need a shield, better armor or a stronger weapon."),
            new Row("plains.raid.refuse.noweapon",
                "Не пойду на фулингов: у меня нет ни оружия, ни лука со стрелами.",
                "I will not fight the fulings: I have neither a weapon nor a bow with arrows."),
            new Row("plains.raid.refuse.deaths",
                "Сам на фулингов больше не пойду: в этой кампании я уже погибал (смертей: {0}). Если всё же идти — скажи.",
                "I will not go after the fulings on my own again: I already died in this campaign (deaths: {0}). Tell me if I should go anyway."),
            new Row("plains.wait.night",
                "Ночью на Равнины не выхожу: по данным игры ночью там бродят группы по 3–5 фулингов. Жду рассвета.",
                "I do not go out to the Plains at night: by the game's data groups of 3-5 fulings roam there at night. Waiting for dawn."),
            new Row("plains.wait.notfed",
                "Перед Равнинами надо поесть: без еды у меня слишком мало здоровья.",
                "I must eat before the Plains: without food I have too little health."),
            new Row("plains.wait.lowhealth",
                "Сначала восстановлюсь: на Равнины выхожу не меньше чем с {0}% здоровья.",
                "Recovering first: I go out to the Plains with at least {0}% health."),
            new Row("plains.warn.archers",
                "На вышках лучники, а лука у меня нет: ухожу из-под их обстрела за стены и бью тех, кто спустится.",
                "There are archers on the towers and I have no bow: I keep out of their line of fire behind walls and fight the ones that come down."),
            new Row("plains.warn.respawn",
                "Защитники этого места со временем возвращаются: зачищать его заново не обещаю.",
                "The defenders of this place come back in time: I do not promise to clear it again."),
            new Row("plains.warn.stars",
                "Среди защитников бывают звёздные: увижу звёздного берсерка — сначала прикину заново, бить ли его.",
                "Some defenders may have stars: when I see a starred berserker I check again whether to fight it."),
            new Row("plains.lox.notordered",
                "Быкоящера без приказа не трогаю: он мирный, пока к нему не подойти ближе {0} м.",
                "I leave the lox alone unless ordered: it stays peaceful while nobody comes closer than {0} m."),
            new Row("plains.lox.bite",
                "На быкоящера с моим снаряжением не пойду: укус снимает {0} из моих {1} здоровья. Нужен лук и не меньше {2} стрел или щит и больше здоровья.",
                "I will not fight the lox with my gear: its bite takes {0} of my {1} health. I need a bow with at least {2} arrows, or a shield and more health."),
            new Row("plains.noweapon", "Без оружия на Равнины не пойду.", "I will not go to the Plains without a weapon."),
            new Row("plains.sting",
                "Без щита и лука на Равнины не пойду: смертожал жалит на {0}, у меня {1} здоровья — двух укусов не выдержу. Они летают и днём, и ночью.",
                "No Plains for me without a shield or a bow: a deathsquito stings for {0}, I have {1} health and would not survive two stings. They fly by day and by night."),
            new Row("plains.tar.growths",
                "К смоляной яме не пойду: поросли (их там до {0}) снимут с меня около {1} из {2} здоровья. Нужно тупое оружие или огонь и броня лучше.",
                "I will not go to the tar pit: the growths (up to {0} there) would take about {1} of my {2} health. I need a blunt weapon or fire and better armor."),
            new Row("plains.tar.engage",
                "Иду к смоляной яме: поросли бью тупым оружием или огнём, в смоле не стою; потом собираю дёготь (до {0} ед.).",
                "Going to the tar pit: I fight the growths with a blunt weapon or fire and never stand in the tar; then I collect the tar (up to {0} units)."),
            new Row("plains.warn.growthsrespawn",
                "Часть порослей ({0}) возвращается через {1} мин: дёготь собираю сразу после зачистки.",
                "Some growths ({0}) come back after {1} min: I collect the tar right after clearing them."),
            new Row("plains.tar.none", "Смолы там нет.", "There is no tar there."),
            new Row("plains.outing.engage",
                "Выхожу на Равнины днём: щит наготове от смертожалов, быкоящеров обхожу стороной.",
                "Going out to the Plains by day: shield ready for deathsquitos, keeping clear of the lox."),
            new Row("plains.haul.noportal",
                "{0} через портал не пройдёт: несу домой пешком или на корабле ({1} кг).",
                "{0} does not pass a portal: carrying it home on foot or by ship ({1} kg)."),
            new Row("plains.farm.wild",
                "{0}: дикие растения есть только в деревнях фулингов — сначала деревня, потом грядки на Равнинах.",
                "{0}: the wild plants grow only in fuling villages - the village first, then the beds in the Plains."),
            new Row("plains.farm.wrongbiome",
                "{0} растёт только на Равнинах: на этой грядке не взойдёт.",
                "{0} grows only in the Plains: it will not come up on this bed."),
            new Row("plains.raid.approach", "Иду к деревне фулингов ({0}) днём, подхожу с края.",
                "Going to the fuling village ({0}) by day, approaching from the edge."),
            new Row("plains.raid.scout.look", "Стою на краю деревни ({0}) и смотрю, кто её охраняет.",
                "Standing at the edge of the village ({0}) and looking at who guards it."),
            new Row("plains.raid.scout",
                "Вижу в деревне: рядовых {0}, лучников {1}, берсерков {2}, шаманов {3}; со звёздами {4}. Тяну их по одной группе.",
                "In the village I see {0} fighters, {1} archers, {2} berserkers and {3} shamans; {4} with stars. Pulling them one group at a time."),
            new Row("plains.raid.over",
                "Защитников больше, чем бывает в такой деревне (лишних {0}): видимо, подошла бродячая группа.",
                "More defenders than such a village holds ({0} extra): a roaming group must have joined."),
            new Row("plains.raid.pull", "Выманиваю: {0}; с ним подойдут ещё {1}.", "Pulling: {0}; {1} more will come with it."),
            new Row("plains.raid.fight", "Бьюсь у деревни: повержено {0}, на мне сейчас {1}.", "Fighting at the village: {0} down, {1} on me now."),
            new Row("plains.raid.rest", "Отдышусь перед следующей группой: здоровье {0}%.", "Catching my breath before the next group: health {0}%."),
            new Row("plains.raid.retreat.health", "Отступаю из деревни: здоровья осталось {0}%.", "Retreating from the village: {0}% health left."),
            new Row("plains.raid.retreat.crowd", "Отступаю из деревни: на меня навалились сразу {0}.", "Retreating from the village: {0} are on me at once."),
            new Row("plains.raid.retreat.other", "Отступаю из деревни: бой затянулся.", "Retreating from the village: the fight dragged on."),
            new Row("plains.raid.reposition", "Отсюда никого не выманить по одному (мешают ещё {0}): обхожу деревню с другой стороны.",
                "I cannot pull anyone alone from here ({0} more in the way): going round to another side of the village."),
            new Row("plains.raid.nopull", "Не могу выманить фулингов по одному: с любой стороны поднимается толпа (групп: {0}). Нужен лук со стрелами, броня лучше или помощь.",
                "I cannot pull the fulings one group at a time: from every side a crowd wakes up ({0} groups). I need a bow with arrows, better armor or help."),
            new Row("plains.raid.tired", "Я отступал уже {0} раза: дальше в деревню не лезу. Нужна броня лучше, щит или больше здоровья.",
                "I already retreated {0} times: I will not go back into the village. I need better armor, a shield or more health."),
            new Row("plains.raid.stop.heavy", "Ухожу от деревни: {0} со звездой бьёт меня на {1}, а здоровья у меня {2}. Нужна броня лучше.",
                "Leaving the village: a starred {0} hits me for {1} and I have {2} health. I need better armor."),
            new Row("plains.raid.loot", "Защитников больше нет: обыскиваю сундуки (в такой деревне их до {0}) и подбираю куски чёрного металла с павших.",
                "No defenders left: searching the chests (up to {0} in such a village) and picking up the black metal scrap of the fallen."),
            new Row("plains.raid.chestright", "Сундуки деревни без разрешения на сундуки не открываю: взял только то, что упало с павших.",
                "I do not open the village chests without the chest permission: I took only what the fallen dropped."),
            new Row("plains.raid.home", "Несу добычу домой пешком.", "Carrying the loot home on foot."),
            new Row("plains.raid.report", "Набег окончен: повержено фулингов {0} (шаманов {1}, лучников {2}, берсерков {3}), сундуков обыскано {4}, добыто «{6}»: {5}.",
                "Raid over: {0} fulings down ({1} shamans, {2} archers, {3} berserkers), {4} chests searched, {5} of \"{6}\" taken."),
            new Row("plains.raid.short",
                "Деревня отдала {0} из {1} «{2}» — больше там нет. Нужна другая деревня фулингов: отметь её на карте.",
                "The village gave {0} of {1} \"{2}\" and holds no more. I need another fuling village: mark it on the map."),
            new Row("plains.cloudberry", "{0} растёт кустами на Равнинах: куст даёт ягоду и отрастает за {1} мин игрового времени.",
                "{0} grows on bushes in the Plains: a bush gives a berry and regrows in {1} game minutes.")
        };
    }
}
