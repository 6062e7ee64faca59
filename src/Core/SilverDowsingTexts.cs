/*
 * Turns order keys into finished Russian or English phrases for the silver dowsing order, using a
 * fixed table of key, Russian and English triples. All exposes the table in declaration order, and
 * Find looks up one entry by exact key. Say builds on Find. It picks a template through a
 * caller-supplied translator, replaces the band words near, medium and far among its arguments
 * with their own table texts, and fills the placeholders. Every miss or bad input yields a
 * fallback string rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// All texts of the silver dowsing order (dowse.*) as a table of key, Russian and English.
    /// </summary>
    public static class SilverDowsingTexts
    {
        /// <summary>
        /// Keys are unique, and Find returns the first match anyway. Each {0} or {1} placeholder
        /// needs a matching argument passed to Say. The dowse.band.* rows are found by Say through
        /// the word passed as an argument, not by a key given by the caller.
        /// </summary>
        private static readonly (string Key, string Ru, string En)[] Table =
        {
            ("dowse.order",
                "Иду искать серебро как игрок: надеваю Дужку, обхожу горы и слушаю сигнал, потом копаю и несу руду домой пешком (через портал руда не проходит).",
                "Going to look for silver like a player: I wear the Wishbone, walk the mountain and listen to its ping, then dig and carry the ore home on foot (ore does not go through portals)."),
            ("dowse.refuse.cold",
                "В горы не иду: нет защиты от холода (волчий плащ, плащ из шкуры лося или морозоустойчивая медовуха).",
                "I am not going into the mountains: I have no frost protection (a wolf cape, a lox cape or a frost resistance mead)."),
            ("dowse.refuse.wait",
                "Сейчас в горы не пойду (ночь или я ранен): пойду позже.",
                "Not into the mountains now (night, or I am hurt): later."),
            ("dowse.refuse.pickaxe",
                "Серебро не взять без железной кирки: камень-жила поддаётся только ей.",
                "Silver cannot be taken without an iron pickaxe: the vein yields to nothing less."),
            ("dowse.refuse.finder",
                "Серебро лежит под землёй, его находят Дужкой (она падает с Массы костей), а у меня её нет: дай её мне.",
                "Silver lies under the ground and is found with the Wishbone (Bonemass drops it), and I do not have it: give it to me."),
            ("dowse.refuse.full",
                "Рюкзак полон: руда весит 14 за кусок, мне её не унести.",
                "My pack is full: the ore weighs 14 a piece, I cannot carry it."),
            ("dowse.refuse.unknown",
                "Не могу оценить, готов ли я к горам: не иду.",
                "I cannot judge whether I am ready for the mountains: not going."),
            ("dowse.refuse.equip",
                "Не получается надеть Дужку: без неё сигнала нет.",
                "I cannot put the Wishbone on: without it there is no ping."),
            ("dowse.sweep",
                "Надел Дужку. Обхожу гору квадратами, полосы через {0} м, слушаю сигнал.",
                "Wishbone on. I walk the mountain in squares, lanes {0} m apart, listening for the ping."),
            ("dowse.heard",
                "Дужка дрогнула! Стою и слушаю.",
                "The Wishbone twitched! Standing still to listen."),
            ("dowse.ping",
                "Сигнал! ({0}) Хожу вокруг и слушаю, как меняется частота.",
                "A ping! ({0}) I walk round and listen to how its rate changes."),
            ("dowse.band.near", "часто — совсем рядом", "fast: very close"),
            ("dowse.band.medium", "средне", "medium"),
            ("dowse.band.far", "редко — далеко", "slow: far off"),
            ("dowse.fix",
                "По {0} сигналам место примерно ясно, иду туда.",
                "From {0} pings the place is roughly clear, going there."),
            ("dowse.mark",
                "Жила здесь (по {0} сигналам). Отметил на карте, начинаю копать.",
                "The vein is here ({0} pings). Marked on the map, starting to dig."),
            // SEARCH
            ("dowse.vein",
                "Докопался до жилы на глубине около {0} м, добываю.",
                "Reached the vein at about {0} m down, mining it."),
            ("dowse.toodeep",
                "Прокопал {0} м и жилы не нашёл: место определено неверно или она глубже, чем можно копать. Прекращаю.",
                "Dug {0} m and found no vein: the place was wrong or it is deeper than I can dig. Stopping."),
            ("dowse.notfound",
                "Обошёл {0} точек — Дужка молчит: здесь серебра нет. Нужен другой склон гор.",
                "Walked {0} points and the Wishbone stayed silent: no silver here. Another mountainside is needed."),
            ("dowse.lost",
                "Сигнал то есть, то нет: точное место не нахожу. Прекращаю поиск.",
                "The ping comes and goes: I cannot pin the place down. Stopping the search."),
            ("dowse.empty",
                "Жила выработана, но руды не осталось подобрать.",
                "The vein is mined out, but there was no ore left to pick up."),
            // DELIVER
            ("dowse.haul",
                "Несу {0} руды домой пешком (портал руду не пропускает); у ямы осталось {1}.",
                "Carrying {0} ore home on foot (portals do not let ore through); {1} left at the pit."),
            ("dowse.return",
                "Возвращаюсь к яме за оставшейся рудой ({0}).",
                "Going back to the pit for the rest of the ore ({0})."),
            ("dowse.done",
                "Готово: в сундук дома легло {0} серебряной руды.",
                "Done: {0} silver ore went into the chest at home."),
            ("dowse.done.left",
                "Сделал все ходки, что мог: дома {0} руды, у ямы осталось {1} (место отмечено на карте).",
                "Made all the trips I could: {0} ore at home, {1} left at the pit (marked on the map)."),
            ("dowse.nopath",
                "Не нахожу пути (пешком, без портала): остановился.",
                "I cannot find a way (on foot, no portal): stopped."),
            ("dowse.nochest",
                "Дома руду некуда положить: нет разрешённого сундука.",
                "There is nowhere to put the ore at home: no permitted chest."),
            ("dowse.timeout",
                "Поиск серебра занял больше часа: прекращаю, чтобы руда на земле не пропала.",
                "The silver search took more than an hour: stopping before the ore on the ground despawns."),
            ("dowse.status.idle",
                "Серебро сейчас не ищу. Скажи «найди серебро», если у меня есть Дужка и железная кирка.",
                "I am not looking for silver now. Say \"find silver\" if I have the Wishbone and an iron pickaxe."),
            ("dowse.refuse.notmountain",
                "Серебряные жилы лежат только в горах: отведи меня в горы и скажи «найди серебро» там.",
                "Silver veins lie only in the mountains: take me there and say \"find silver\" there."),
            ("dowse.refuse.nohome",
                "Не знаю, куда нести руду: сначала скажи «это наш дом» у сундука, куда мне можно складывать.",
                "I do not know where to carry the ore: first say \"this is our base\" by a chest I may put things in."),
            ("dowse.refuse.busy",
                "Я уже занят другим поручением: сначала его закончу или скажи «отмена».",
                "I am busy with another order: I will finish it first, or say \"cancel\"."),
            ("dowse.refuse.notready",
                "Сейчас не могу начать поиск серебра (нужно быть рядом со мной, в одиночном мире, и я должен быть в порядке).",
                "I cannot start the silver search now (you must be near me, in a single-player world, and I must be fit)."),
            ("dowse.ward",
                "Жила под оберегом или в месте, где копать нельзя: копать не буду (место отмечено).",
                "The vein lies under a ward or where digging is not allowed: I will not dig (the place is marked)."),
            ("dowse.mark.nomap",
                "Жила здесь (по {0} сигналам). Карта сейчас недоступна, метку не поставил; начинаю копать.",
                "The vein is here ({0} pings). The map is not available, no pin was set; starting to dig."),
            ("dowse.stopped",
                "Поиск серебра остановлен новой командой; руда, что у меня, осталась у меня.",
                "The silver search was stopped by a new order; the ore I carry stays with me."),
            ("dowse.status.active",
                "Ищу серебро: {0}; сигналов {1}, ударов киркой {2}, в сундук легло {3}.",
                "Looking for silver: {0}; pings {1}, pickaxe strikes {2}, delivered to the chest {3}."),
            ("dowse.pin", "Серебро (нашёл Дужкой)", "Silver (found with the Wishbone)"),
            ("dowse.phase.check", "проверяю снаряжение", "checking my gear"),
            ("dowse.phase.equip", "надеваю Дужку", "putting on the Wishbone"),
            ("dowse.phase.sweep", "обхожу гору и слушаю", "walking the mountain and listening"),
            ("dowse.phase.halt", "стою и слушаю", "standing still to listen"),
            ("dowse.phase.probe", "хожу вокруг сигнала", "walking round the ping"),
            ("dowse.phase.approach", "иду к месту жилы", "walking to the vein's place"),
            ("dowse.phase.listen", "слушаю на месте", "listening on the spot"),
            ("dowse.phase.mark", "отмечаю жилу", "marking the vein"),
            ("dowse.phase.dig", "копаю яму к жиле", "digging down to the vein"),
            ("dowse.phase.mine", "добываю жилу", "mining the vein"),
            ("dowse.phase.collect", "подбираю руду", "picking up the ore"),
            ("dowse.phase.haul", "несу руду домой пешком", "carrying the ore home on foot"),
            ("dowse.phase.deposit", "кладу руду в сундук", "putting the ore into the chest"),
            ("dowse.phase.return", "возвращаюсь к яме", "going back to the pit"),
            ("dowse.phase.done", "закончил", "finished"),
        };

        /// <summary>
        /// Returns the table array itself as a sequence, in declaration order, with nothing
        /// filtered or rebuilt.
        /// </summary>
        public static IEnumerable<(string Key, string Ru, string En)> All() => Table;

        /// <summary>
        /// Does a linear, case-sensitive ordinal scan of the whole table. A null key matches
        /// nothing because no table key is null.
        /// </summary>
        public static (string Key, string Ru, string En) Find(string key)
        {
            foreach (var (tableKey, ru, en) in Table)
            {
                // "dowse.Order" with a capital letter does not match "dowse.order" under ordinal
                // comparison.
                if (string.Equals(tableKey, key, StringComparison.Ordinal)) return (tableKey, ru, en);
            }

            // The empty triple is the "not found" signal, and callers test it through Key.Length
            // == 0.
            return ("", "", "");
        }

        /// <summary>
        /// Builds a finished phrase: the template is translated by its key, and a band word
        /// among the arguments ("near", "medium", "far") is translated the same way.
        /// </summary>
        public static string Say(string key, Func<string, string, string, string> translate, params object[] args)
        {
            // The whole triple is kept so that the translator can receive both language versions.
            var text = Find(key);
            // An unknown key comes back as the key text itself, so a missing entry shows up
            // visibly instead of as blank speech. A null key gives an empty string.
            if (text.Key.Length == 0) return key ?? "";
            // The translator receives the key, the Russian and the English text and returns the
            // template to use. Without a translator, the Russian text is chosen.
            var template = translate != null ? translate(text.Key, text.Ru, text.En) : text.Ru;
            // With no arguments, the template is returned unformatted, so its placeholders stay
            // literal. For example, Say("dowse.sweep", null) returns the Russian sentence with
            // "{0}" still in it.
            if (args == null || args.Length == 0) return template;
            // A separate array is filled so that the band replacement does not write into the
            // caller's args array.
            var converted = new object[args.Length];
            for (var i = 0; i < args.Length; i++)
            {
                (string Key, string Ru, string En) band = args[i] is string band2 && (band2 == "near"
                                                       || band2 == "medium"
                                                       || band2 == "far")
                    ? Find("dowse.band." + band2)
                    : ("", "", "");
                // A band word is put through the same translator as the template, so both come out
                // in one language. Without a translator, the band text is Russian, just as the
                // template is.
                converted[i] = band.Key.Length > 0
                    ? translate != null ? translate(band.Key, band.Ru, band.En) : band.Ru
                    : args[i];
            }

            // string.Format throws a FormatException when a placeholder index has no matching
            // argument, or when a template has unbalanced braces.
            try
            {
                // The invariant culture keeps number formatting the same on every machine. For
                // example, a lane spacing of 2.5 passed to dowse.sweep prints as "2.5" even where
                // the local culture would write "2,5".
                return string.Format(CultureInfo.InvariantCulture, template, converted);
            }
            catch (FormatException)
            {
                // A failed format gives back the unfilled template instead of throwing. For
                // example, Say("dowse.haul", en, 3) supplies no {1}, so the English template is
                // returned with both "{0}" and "{1}" left literal.
                return template;
            }
        }
    }
}
