/*
 * Holds every husbandry sentence in Russian and English, each under a fixed string key, and turns
 * keys into text for callers. A caller takes a key from EndKey or LureEndKey, or uses a literal
 * key, and passes it to Pick. Pick finds the entry through TryGet and returns the text in the
 * chosen language. If no entry matches, Pick returns the key itself. The only shared state is the
 * static array All, and nothing here fills the composite-format placeholders such as {0} that the
 * texts carry.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;

    /// <summary>
    /// Every sentence husbandry speaks, under a fixed key, in Russian and in English.
    /// </summary>
    public static class HusbandryTexts
    {
        /// <summary>
        /// Lookup scans this array in order, so if a key appeared twice the first entry would win.
        /// Several texts begin with a space, such as husb.tame.fetch, husb.feed.held,
        /// husb.feed.nofood, husb.status.job and husb.status.feeding, so they read as tails joined
        /// onto another sentence. Placeholders are numbered, not positional, and a language may use
        /// them in a different order: husb.cap.set puts {1} before {0}, and the English
        /// husb.refuse.none does the same. So one argument list must serve both languages, and a
        /// new entry must keep the same numbering in its Ru and En texts.
        /// </summary>
        public static readonly Entry[] All = new[]
        {
            new Entry("husb.tame.accepted",
                "Приручаю: {0}, корм — {1}. Подкрадусь, брошу корм и спрячусь в {2} м: приручение идёт, только пока зверь сыт и спокоен (ещё около {3} мин, корма нужно {4}). Зверей по очереди: {5}.",
                "Taming: {0}, food: {1}. I will sneak up, drop the food and hide {2} m away: taming only runs while the animal is fed and calm (about {3} min more, {4} food needed). Animals one after another: {5}."),
            new Entry("husb.tame.fetch",
                " Корма в рюкзаке нет: сначала возьму его из разрешённого сундука.",
                " There is no food in my pack: I will take it from a permitted chest first."),
            new Entry("husb.refuse.notready",
                "Сейчас не могу: нужен живой командир рядом, исправное состояние и загруженный мир.",
                "I cannot now: I need my living commander nearby, a healthy state and a loaded world."),
            new Entry("husb.refuse.busy",
                "Я уже занят животными ({0}). Скажи «отмена», чтобы прервать.",
                "I am already busy with the animals ({0}). Say \"cancel\" to stop it."),
            new Entry("husb.refuse.none",
                "Рядом ({0} м) не вижу дикого зверя «{1}», которого можно приручить.",
                "I see no wild {1} I could tame nearby ({0} m)."),
            new Entry("husb.refuse.tamed",
                "Этот зверь уже ручной: {0}.",
                "This one is tame already: {0}."),
            new Entry("husb.refuse.nofood",
                "Нет корма для «{0}»: нужен один из: {1}. В рюкзаке и в разрешённых сундуках его нет.",
                "No food for the {0}: it eats {1}. There is none in my pack or in the permitted chests."),
            new Entry("husb.refuse.needspen",
                "«{0}» нападает на всех, кого видит: вне загона не приручаю, а загона рядом не вижу. Построй загон с воротами (ограда со всех сторон, не дальше {1} м от середины) или с одной открытой стороной и встань в нём — заманю зверя туда, не нанося ударов, и закрою ворота.",
                "A {0} charges whatever it sees: I do not tame one outside a pen, and I see no pen nearby. Build a pen with a gate (a fence on every side within {1} m of its middle), or with one open side and stand in it: I will lure the animal in without striking it and close the gate."),
            new Entry("husb.lure.accepted",
                "Заманиваю {0} в загон (ворота в {1} м): открою ворота, покажусь, уведу его за собой внутрь, обойду и выйду, закрою ворота, потом приручу. Не бью его — только блок и уклонение. Брошу, если появится другой враг, здоровье упадёт ниже половины или он дважды потеряет ко мне интерес.",
                "Luring the {0} into the pen (the gate is {1} m away): I open the gate, show myself, lead it inside, go round it and out, close the gate, then tame it. I do not strike it, I only block and dodge. I give up if another enemy appears, my health drops below half or it loses interest in me twice."),
            new Entry("husb.lure.accepted.open",
                "Заманиваю {0} в загон с открытой стороной ({1} м): уведу его внутрь, не нанося ударов, и выйду. Ворот там нет — проход закроешь ты, я подожду.",
                "Luring the {0} into the open-sided pen ({1} m): I lead it inside without striking it and step out. There is no gate, so you close the gap; I will wait."),
            new Entry("husb.lure.refuse.health",
                "Сейчас не заманиваю: у меня меньше половины здоровья, а зверь будет на меня бросаться. Сначала подлечусь.",
                "Not luring now: I am below half health and the animal will charge me. I heal first."),
            new Entry("husb.lure.job",
                "заманиваю {0} в загон, заход {1}",
                "luring the {0} into the pen, run {1}"),
            new Entry("husb.lure.penned",
                "{0} в загоне, ворота закрыты. Начинаю приручать.",
                "The {0} is in the pen and the gate is shut. Taming starts."),
            new Entry("husb.lure.notpenned",
                "Загнал {0} внутрь, но загон вокруг него не замкнут (дыр в ограде: {1}). Приручать не начинаю — закрой ограду и повтори приказ.",
                "The {0} is inside, but the pen around it is not closed ({1} gaps in the fence). I do not start taming: close the fence and give the order again."),
            new Entry("husb.lure.close",
                "{0} внутри. Закрой проход в загоне ({1} с жду), тогда начну приручать.",
                "The {0} is inside. Close the gap in the pen (I wait {1} s), then I start taming."),
            new Entry("husb.lure.end.timeout",
                "Бросаю заманивание: время вышло ({0}).",
                "Giving up the lure: out of time ({0})."),
            new Entry("husb.lure.end.noaggro",
                "Бросаю заманивание: {0} не идёт за мной (дважды терял интерес).",
                "Giving up the lure: the {0} does not follow me (it lost interest twice)."),
            new Entry("husb.lure.end.hostile",
                "Бросаю заманивание {0}: рядом другой враг — дерусь с ним.",
                "Giving up the lure of the {0}: another enemy is near, I fight it."),
            new Entry("husb.lure.end.health",
                "Бросаю заманивание {0}: здоровье ниже половины, теперь защищаюсь всерьёз.",
                "Giving up the lure of the {0}: my health is below half, now I defend myself for real."),
            new Entry("husb.lure.end.lost",
                "Бросаю заманивание: {0} пропал из виду или ушёл слишком далеко.",
                "Giving up the lure: the {0} is out of sight or too far."),
            new Entry("husb.lure.end.gate",
                "Бросаю заманивание {0}: ворота не открываются или не закрываются.",
                "Giving up the lure of the {0}: the gate does not open or close."),
            new Entry("husb.lure.end.escaped",
                "Бросаю заманивание: {0} каждый раз выходит из загона за мной.",
                "Giving up the lure: the {0} keeps following me out of the pen."),
            new Entry("husb.lure.end.notclosed",
                "Бросаю заманивание: проход в загоне так и не закрыт, {0} может уйти.",
                "Giving up the lure: the gap in the pen was never closed, the {0} can walk out."),
            new Entry("husb.lure.end.unsafe",
                "Бросаю заманивание {0}: мне самому сейчас опасно (огонь, вода, раны или нет сил).",
                "Giving up the lure of the {0}: I am in danger myself (fire, water, wounds or no stamina)."),
            new Entry("husb.feed.accepted",
                "Кормлю животных: {0}.",
                "Feeding the animals: {0}."),
            new Entry("husb.feed.none",
                "Голодных ручных животных рядом ({0} м) нет.",
                "There are no hungry tame animals nearby ({0} m)."),
            new Entry("husb.feed.held",
                " Не кормлю: {0} уже {1} при пределе {2}, иначе расплодятся. Скажи «забей лишних» или подними предел («не больше N»).",
                " Not feeding: {0} are already {1} at the cap of {2}, or they would breed. Say \"butcher the surplus\" or raise the cap (\"at most N\")."),
            new Entry("husb.feed.nofood",
                " Нет корма для: {0}.",
                " No food for: {0}."),
            new Entry("husb.feed.on",
                "Буду сам кормить голодных ручных животных рядом кормом из рюкзака и разрешённых сундуков. Загон на пределе не кормлю, чтобы не расплодились.",
                "I will feed the hungry tame animals near me myself, from my pack and the permitted chests. A pen at its cap is not fed, so they do not breed."),
            new Entry("husb.feed.off",
                "Больше не кормлю животных сам. Скажи «покорми животных», когда нужно.",
                "I no longer feed the animals by myself. Say \"feed the animals\" when needed."),
            new Entry("husb.cap.set",
                "Предел: не больше {1} ({0}) в загоне. Сверх него не кормлю, чтобы не плодились; лишних забью только по приказу.",
                "Cap: at most {1} ({0}) per pen. Above it I do not feed them so they do not breed; I butcher the surplus only on your order."),
            new Entry("husb.butcher.accepted",
                "Забиваю мясницким ножом: {0} ({1}). Остаётся {2}. Мясо останется лежать у загона.",
                "Butchering with the butcher knife: {0} ({1}). {2} stay. The meat will lie by the pen."),
            new Entry("husb.butcher.noknife",
                "Ручных забиваю только мясницким ножом, а его в моём рюкзаке нет.",
                "I butcher tame animals only with a butcher knife, and there is none in my pack."),
            new Entry("husb.butcher.none",
                "Забивать некого: рядом нет ручных взрослых «{0}», на которых никто не ездит и которые ни за кем не ходят.",
                "Nobody to butcher: there are no tame adult {0} nearby that nobody rides or leads."),
            new Entry("husb.butcher.keeppair",
                "Не забиваю: «{0}» всего {1}, оставляю пару на развод. Если нужно всех — скажи «забей всех».",
                "Not butchering: there are only {1} {0}, I keep a breeding pair. Say \"butcher all\" if you mean all of them."),
            new Entry("husb.butcher.nosurplus",
                "Лишних нет: ни один вид не превышает свой предел.",
                "There is no surplus: no species is above its cap."),
            new Entry("husb.status.none",
                "Рядом ({0} м) нет ни ручных, ни приручаемых животных.",
                "There are no tame or half-tame animals nearby ({0} m)."),
            new Entry("husb.status.row",
                "{0}: ручных {1}, детёнышей {2}, голодных {3}, приручаю {4} (лучший — {5}%), диких {6}, предел {7}",
                "{0}: tame {1}, young {2}, hungry {3}, taming {4} (best {5}%), wild {6}, cap {7}"),
            new Entry("husb.status.job",
                " Сейчас: {0}.",
                " Now: {0}."),
            new Entry("husb.status.feeding",
                " Голодных ручных кормлю сам.",
                " I feed the hungry tame animals by myself."),
            new Entry("husb.job.tame",
                "приручаю {0}, {1}%, корма брошено {2}, съедено {3}",
                "taming a {0}, {1}%, food dropped {2}, eaten {3}"),
            new Entry("husb.job.feed",
                "кормлю животных, накормлено {0} из {1}",
                "feeding the animals, {0} of {1} fed"),
            new Entry("husb.job.butcher",
                "забиваю, готово {0} из {1}",
                "butchering, {0} of {1} done"),
            new Entry("husb.end.tamed", "Приручено: {0}.", "Tamed: {0}."),
            new Entry("husb.end.fed", "Животные накормлены: {0}.", "The animals are fed: {0}."),
            new Entry("husb.end.butchered", "Забито: {0}.", "Butchered: {0}."),
            new Entry("husb.end.lost",
                "Бросаю: {0} пропал из виду или ушёл слишком далеко.",
                "Giving up: the {0} is out of sight or wandered too far."),
            new Entry("husb.end.nofood",
                "Бросаю: корм кончился, а в разрешённых сундуках его нет ({0}).",
                "Giving up: the food ran out and the permitted chests have none ({0})."),
            new Entry("husb.end.timeout",
                "Бросаю: время поручения вышло ({0}).",
                "Giving up: the order ran out of time ({0})."),
            new Entry("husb.end.noteating",
                "Бросаю: {0} не ест брошенный корм (видимо, всё время настороже).",
                "Giving up: the {0} does not eat the dropped food (it seems to stay alert)."),
            new Entry("husb.end.cancelled",
                "Отменено: {0}.",
                "Cancelled: {0}."),
        };

        /// <summary>
        /// The entry under a key, if the table has one.
        /// </summary>
        public static bool TryGet(string key, out Entry entry)
        {
            // A linear scan of about fifty entries on each call, with no index or cache, so each
            // lookup costs a pass over the table.
            foreach (Entry candidate in All)
            {
                // The match is ordinal and case-sensitive, so "husb.End.fed" finds nothing. Every
                // key in the table is a non-null literal, so a null key matches no entry and ends
                // in the false branch.
                if (string.Equals(candidate.Key, key, StringComparison.Ordinal))
                {
                    entry = candidate;
                    return true;
                }
            }

            // On a miss the out value is the default struct, with null Key, Ru and En, so a caller
            // must check the return value before it reads the entry.
            entry = default;
            return false;
        }

        /// <summary>
        /// The line for a key in the chosen language, or the key itself when the table has none.
        /// </summary>
        public static string Pick(string key, bool english)
        {
            // The nested conditional reads as TryGet ? (english ? En : Ru) : key. For example,
            // Pick("husb.end.fed", true) returns "The animals are fed: {0}.", while
            // Pick("husb.nope", false) returns "husb.nope" unchanged. A missing text then shows up
            // as its raw key rather than as an exception, and a null key comes back as null.
            return TryGet(key, out Entry entry) ? english ? entry.En : entry.Ru : key;
        }

        /// <summary>
        /// Maps how a husbandry job ended to the key of its closing sentence. Several outcomes
        /// share one text, and one outcome borrows a key from another group.
        /// </summary>
        public static string EndKey(HusbandryEnd end)
        {
            switch (end)
            {
                case HusbandryEnd.Tamed:
                    return "husb.end.tamed";
                case HusbandryEnd.Fed:
                    return "husb.end.fed";
                case HusbandryEnd.Butchered:
                    return "husb.end.butchered";
                // LostTarget and TooFar further down both give husb.end.lost, so the player hears
                // the same "out of sight or too far" line for either.
                case HusbandryEnd.LostTarget:
                    return "husb.end.lost";
                case HusbandryEnd.NoFood:
                    return "husb.end.nofood";
                case HusbandryEnd.Timeout:
                    return "husb.end.timeout";
                case HusbandryEnd.NotEating:
                    return "husb.end.noteating";
                // NoKnife reuses the butcher refusal sentence instead of an husb.end key. That
                // text has no placeholder, so any argument the caller formats in is simply not
                // shown.
                case HusbandryEnd.NoKnife:
                    return "husb.butcher.noknife";
                case HusbandryEnd.TooFar:
                    return "husb.end.lost";
                // Any value not listed above falls to the cancelled sentence, including a value
                // added to HusbandryEnd later without a case here.
                default:
                    return "husb.end.cancelled";
            }
        }

        /// <summary>
        /// The text key for one end of a lure, with the nameOf flag the caller formats it by.
        /// </summary>
        public static string LureEndKey(LureEnd end, out bool nameOf)
        {
            // The out flag has to be set on every path, so it starts false and only the cases
            // below that need it switch it on.
            nameOf = false;
            switch (end)
            {
                // Penned is the successful end of a lure, so it maps to the "in the pen, taming
                // starts" line, not to a give-up text.
                case LureEnd.Penned:
                    return "husb.lure.penned";
                case LureEnd.Timeout:
                    return "husb.lure.end.timeout";
                case LureEnd.NoAggro:
                    return "husb.lure.end.noaggro";
                // OtherHostile, LowHealth, GateFailed, Unsafe and the default branch return nameOf
                // true. Every other case, Penned and Timeout among them, returns it false.
                case LureEnd.OtherHostile:
                    nameOf = true;
                    return "husb.lure.end.hostile";
                case LureEnd.LowHealth:
                    nameOf = true;
                    return "husb.lure.end.health";
                // LostAnimal and TooFar share the same lost-lure line, just as the job ends do in
                // EndKey.
                case LureEnd.LostAnimal:
                case LureEnd.TooFar:
                    return "husb.lure.end.lost";
                case LureEnd.GateFailed:
                    nameOf = true;
                    return "husb.lure.end.gate";
                case LureEnd.Escaped:
                    return "husb.lure.end.escaped";
                case LureEnd.NotClosed:
                    return "husb.lure.end.notclosed";
                case LureEnd.Unsafe:
                    nameOf = true;
                    return "husb.lure.end.unsafe";
                // An unlisted lure end gives the general cancelled key, husb.end.cancelled, rather
                // than a lure key, and it is marked with nameOf true.
                default:
                    nameOf = true;
                    return "husb.end.cancelled";
            }
        }

        /// <summary>
        /// One row of the table: a key and its two translations. It is a readonly struct with
        /// public readonly fields, so TryGet hands out copies and no caller can change the stored
        /// row through them.
        /// </summary>
        public readonly struct Entry
        {
            public readonly string Key;

            public readonly string Ru;

            public readonly string En;

            /// <summary>
            /// Stores the three strings as given, with no check for null or for matching
            /// placeholders between the two languages.
            /// </summary>
            public Entry(string key, string ru, string en)
            {
                this.Key = key;
                this.Ru = ru;
                this.En = en;
            }
        }
    }
}
