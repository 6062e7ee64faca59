/*
 * Holds fixed Russian and English message texts for hand-feeding results, the planting reserve
 * note and base collection rounds, keyed by dotted names, and looks them up by exact key.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class HusbandryHandTexts
    {
        /// <summary>
        /// Linear search with ordinal, case-sensitive comparison; the first matching key wins, and
        /// on a miss it returns false with a default entry.
        /// </summary>
        public static bool TryGet(string key, out HusbandryTexts.Entry entry)
        {
            foreach (var candidate in All)
            {
                if (string.Equals(candidate.Key, key, StringComparison.Ordinal))
                {
                    entry = candidate;
                    return true;
                }
            }

            entry = default;
            return false;
        }

        /// <summary>
        /// Each entry pairs a key with a Russian text and then an English one. Texts that start
        /// with a space are meant to be appended to another sentence, and {0}, {1} and {2} are
        /// composite format placeholders. In husb.collect.eggsleft, {2} is the egg count while {0}
        /// and {1} are the flock size and its limit; husb.hand.job takes the fed count and the
        /// total. Each key appears once, so entry order does not change what TryGet finds.
        /// </summary>
        public static readonly HusbandryTexts.Entry[] All =
        {
            new HusbandryTexts.Entry("husb.hand.end.nothing",
                "Не смог подойти ни к одному голодному животному на расстояние руки: мешает ограда или закрытые ворота.",
                "I could not get within reach of any hungry animal: a fence or a shut gate is in the way."),
            new HusbandryTexts.Entry("husb.hand.end.unreachable",
                " Не смог дотянуться: {0}.",
                " Could not reach: {0}."),
            new HusbandryTexts.Entry("husb.hand.end.refused",
                " Не взяли корм: {0}.",
                " Would not take the food: {0}."),
            new HusbandryTexts.Entry("husb.hand.end.nofood",
                " Без корма остались: {0}.",
                " Ran out of food for: {0}."),
            new HusbandryTexts.Entry("husb.feed.reservenote",
                " Из семян и овощей для посева оставляю по {0} шт. каждого вида: это запас для огорода.",
                " Of the seeds and vegetables used for planting, I keep {0} of each back for the garden."),
            new HusbandryTexts.Entry("husb.hand.job",
                "кормлю с руки, накормлено {0} из {1}",
                "hand-feeding, {0} of {1} fed"),
            new HusbandryTexts.Entry("husb.collect.start",
                "Обхожу хозяйство: {0}. Потом уберу всё в сундуки.",
                "Making the rounds of the base: {0}. Then I will put it all in the chests."),
            new HusbandryTexts.Entry("husb.collect.job",
                "обхожу хозяйство, пройдено {0} из {1}",
                "making the rounds of the base, stops done: {0} of {1}"),
            new HusbandryTexts.Entry("husb.collect.done",
                "Обход закончен: собрал {0}.",
                "Round finished: collected {0}."),
            new HusbandryTexts.Entry("husb.collect.done.none",
                "Обход закончен, но ничего подобрать не удалось.",
                "Round finished, but I could not pick anything up."),
            new HusbandryTexts.Entry("husb.collect.deposited",
                " Убрал в сундуки: {0}.",
                " Put into the chests: {0}."),
            new HusbandryTexts.Entry("husb.collect.kept",
                " В рюкзаке осталось: {0}.",
                " Still in my pack: {0}."),
            new HusbandryTexts.Entry("husb.collect.lying",
                " Осталось лежать на земле: {0}.",
                " Left lying on the ground: {0}."),
            new HusbandryTexts.Entry("husb.collect.skipped",
                " Не удалось обработать мест: {0}.",
                " Stops I could not handle: {0}."),
            new HusbandryTexts.Entry("husb.collect.eggsleft",
                " Яйца оставил лежать ({2} шт.): курам ещё есть место ({0} из {1}), из них вылупятся цыплята.",
                " I left the eggs lying ({2}): the flock still has room ({0} of {1}), so they will hatch."),
            new HusbandryTexts.Entry("husb.collect.nothing",
                "Собирать нечего: ульи и сборники живицы пусты, яиц и перьев на земле нет.",
                "Nothing to collect: the hives and sap collectors are empty, and there are no spare eggs or feathers lying around."),
            new HusbandryTexts.Entry("husb.collect.below",
                "Пока не стоит идти: готово всего {0}.",
                "Not worth a round yet: only {0} ready."),
            new HusbandryTexts.Entry("husb.collect.noroom",
                "В рюкзаке нет места для сбора.",
                "There is no room in my pack to collect anything."),
            new HusbandryTexts.Entry("husb.collect.end.timeout",
                "Обход прерван: время вышло.",
                "The round was cut short: out of time."),
            new HusbandryTexts.Entry("husb.collect.end.full",
                "Обход прерван: рюкзак полон.",
                "The round was cut short: my pack is full."),
            new HusbandryTexts.Entry("husb.collect.nochest",
                " Разрешённого сундука для этого не нашлось.",
                " No permitted chest was found for it.")
        };
    }
}
