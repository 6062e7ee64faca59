/*
 * Holds the garden-related localized strings as a fixed table of entries, each pairing a key with
 * a Russian and an English text, plus an ordinal lookup built from that table. The keys match what
 * the farm report and the loss log ask for through their template functions, and SideKey produces
 * the side keys. Sentence templates start with a space so they can be appended to earlier text,
 * while fragments such as a crop line or a stall reason do not.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The garden wing's own strings.
    /// </summary>
    public static class FarmStatusTexts
    {
        /// <summary>The compass word for a fence side, for the loss sentence.</summary>
        public static string SideKey(ArchSide side)
        {
            // Lowercases the enum name, so ArchSide.North yields 'farm.side.north'; each side
            // needs a matching entry in the table or the lookup misses.
            return "farm.side." + side.ToString().ToLowerInvariant();
        }

        public static bool TryGet(string key, out FarmTexts.Entry entry)
        {
            // Returns false for any key absent from the table; keys compare ordinally, so case
            // matters.
            return Index.TryGetValue(key, out entry);
        }

        /// <summary>
        /// Placeholders must match the arguments callers pass: 'farm.report.crop' takes four (name,
        /// growing, ripe, stalled) and 'farm.loss.report' takes two. The Russian side words are
        /// adjective forms that fit the 'farm.loss.side' sentence.
        /// </summary>
        public static readonly FarmTexts.Entry[] All = new FarmTexts.Entry[]
        {
            new FarmTexts.Entry("farm.report.none", "Посадок на участке нет.", "Nothing is planted on the plot."),
            new FarmTexts.Entry("farm.report.crop", "{0}: растёт {1}, готово {2}, не растёт {3}",
                "{0}: {1} growing, {2} ripe, {3} stalled"),
            new FarmTexts.Entry("farm.report.crops", " По культурам: {0}.", " By crop: {0}."),
            new FarmTexts.Entry("farm.report.eta", " Ближайший урожай не раньше чем через {0} мин.",
                " The first crop is ripe in {0} min at the earliest."),
            new FarmTexts.Entry("farm.report.soon", " Первые растения вот-вот созреют.", " The first plants are about to ripen."),
            new FarmTexts.Entry("farm.report.stalled", " Не растут: {0}.", " Not growing: {0}."),
            new FarmTexts.Entry("farm.stall.nosun", "нет света", "no sun"),
            new FarmTexts.Entry("farm.stall.nospace", "нет места", "no space"),
            new FarmTexts.Entry("farm.stall.wrongbiome", "не тот биом", "wrong biome"),
            new FarmTexts.Entry("farm.stall.notcultivated", "земля не возделана", "ground not cultivated"),
            new FarmTexts.Entry("farm.stall.toohot", "слишком жарко", "too hot"),
            new FarmTexts.Entry("farm.stall.toocold", "слишком холодно", "too cold"),
            new FarmTexts.Entry("farm.stall.unknown", "причина неизвестна", "unknown reason"),
            new FarmTexts.Entry("farm.stall.none", "здоровы", "healthy"),
            new FarmTexts.Entry("farm.loss.report", " Потеряно растений: {0} ({1}).", " Plants lost: {0} ({1})."),
            new FarmTexts.Entry("farm.loss.animals", "дикие животные: {0}", "wild animals: {0}"),
            new FarmTexts.Entry("farm.loss.unknown", "причина не видна {0}", "cause not seen {0}"),
            new FarmTexts.Entry("farm.loss.side", " Чаще всего с {0} стороны.", " Mostly on the {0} side."),
            new FarmTexts.Entry("farm.loss.fence", " Лучше огородить участок: скажи «огороди участок».",
                " The plot should be fenced: say \"fence the plot\"."),
            new FarmTexts.Entry("farm.side.south", "южной", "south"),
            new FarmTexts.Entry("farm.side.east", "восточной", "east"),
            new FarmTexts.Entry("farm.side.north", "северной", "north"),
            new FarmTexts.Entry("farm.side.west", "западной", "west"),
            new FarmTexts.Entry("farm.schedule.night", " Сейчас ночь: сажать и собирать лучше с рассветом.",
                " It is night: planting and picking are better at dawn."),
            new FarmTexts.Entry("farm.schedule.rain", " Идёт дождь: работаю, когда прояснится.", " It rains: I work when it clears up."),
            new FarmTexts.Entry("farm.schedule.danger", " Рядом опасность: огородом сейчас не занимаюсь.",
                " There is danger nearby: no garden work now."),
            new FarmTexts.Entry("farm.schedule.dawn", " Лучшее время для работы — утро.", " The best time to work is the morning."),
            new FarmTexts.Entry("farm.order.harvest.replant", " и сразу сажаю заново в те же места, пока есть семена",
                " and replant the same slots at once while the seeds last"),
            new FarmTexts.Entry("farm.result.replanted", "; посадил заново в те же места: {0}", "; replanted into the same slots: {0}"),
            new FarmTexts.Entry("farm.seed.short", " Не хватает семян: {0}.", " Short of seeds: {0}.")
        };

        /// <summary>
        /// Static fields initialize in textual order, so this must stay below All or the table is
        /// still null here. ToDictionary throws on a duplicate key, which makes the whole type fail
        /// on first use.
        /// </summary>
        private static readonly Dictionary<string, FarmTexts.Entry> Index = All.ToDictionary(e => e.Key, StringComparer.Ordinal);
    }
}
