/*
 * Holds a fixed table of keyed Russian and English messages for the pointing command and its
 * wheel, and turns a key into display text. TryGet scans the table for an exact key and hands back
 * both languages. Say builds on TryGet: it picks one language, fills any placeholders with
 * invariant-culture formatting, and falls back to the raw key or the unformatted template instead
 * of throwing. Keys lists every key in table order. All state is the static table, so the lookup
 * methods only read it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Texts the pointing command prints into the dialogue log, RU first as usual.
    /// Formatted strings use {0}-style placeholders.
    /// </summary>
    public static class PointCommandTexts
    {
        /// <summary>
        /// Pairs one lookup key with its two translations; the constructor stores the values as
        /// given and checks nothing.
        /// </summary>
        public readonly struct Entry
        {
            public string Key { get; }
            public string Ru { get; }
            public string En { get; }

            public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
        }

        /// <summary>
        /// TryGet walks this array front to back and returns the first matching key, so if a key
        /// were ever repeated, only its earlier entry would be reachable. Placeholder counts differ
        /// per entry: most formatted ones use only {0}, while "pointcmd.refuse.far" and
        /// "pointcmd.hint.hold" expect {0} and {1}. Callers of Say must pass arguments in that
        /// order.
        /// </summary>
        public static readonly Entry[] All = new[]
        {
            new Entry("pointcmd.do.attack", "Иду в бой: {0}", "Engaging: {0}"),
            new Entry("pointcmd.do.chop", "Иду рубить это дерево", "Going to chop this tree"),
            new Entry("pointcmd.do.mine", "Иду добывать: {0}", "Going to mine: {0}"),
            new Entry("pointcmd.do.pick", "Иду собирать: {0}", "Going to pick: {0}"),
            new Entry("pointcmd.do.sit", "Иду посидеть у костра", "Going to sit by the fire"),
            new Entry("pointcmd.do.sit_other", "Иду отдыхать у ближайшего подтверждённого костра", "Going to rest at the nearest confirmed fire"),
            new Entry("pointcmd.do.bed", "Иду к кровати", "Going to the bed"),
            new Entry("pointcmd.do.door", "Иду к двери: открою и пройду", "Going to the door: I will open it and pass"),
            new Entry("pointcmd.do.chest", "Несу добытое в сундук", "Taking my load to the chest"),
            new Entry("pointcmd.do.ship", "Иду за тобой; поднимусь на борт, когда ты будешь на судне", "Following you; I will board when you stand on the ship"),
            new Entry("pointcmd.do.tomb", "Иду за вещами", "Going to fetch the belongings"),
            new Entry("pointcmd.do.point", "Иду туда и жду", "Going there to wait"),
            new Entry("pointcmd.do.recall", "Иду к тебе", "Coming to you"),
            new Entry("pointcmd.refuse.nothing", "Наведи прицел на цель: в пределах {0} м ничего нет", "Aim at something: nothing within {0} m"),
            new Entry("pointcmd.refuse.unknown", "Не понимаю, что это: {0}. Ничего не делаю", "I do not know what this is: {0}. Doing nothing"),
            new Entry("pointcmd.refuse.self", "Это я. Наведи прицел на цель", "That is me. Aim at a target"),
            new Entry("pointcmd.refuse.friendly", "Это не враг: {0}", "That is not an enemy: {0}"),
            new Entry("pointcmd.refuse.boss", "Против босса ({0}) по одному указанию не иду; нужна подготовка кампании", "I will not go against a boss ({0}) on a single pointing; that needs a prepared campaign"),
            new Entry("pointcmd.refuse.dead_target", "Это существо уже мертво", "That creature is already dead"),
            new Entry("pointcmd.refuse.stub", "Это пень: рубить нечего", "That is a stump: nothing to chop"),
            new Entry("pointcmd.refuse.fire_out", "Костёр не горит: сидеть не у чего", "The fire is out: nothing to sit by"),
            new Entry("pointcmd.refuse.not_fire", "Это не костёр: у факела и свечи не сидят", "That is not a campfire: nobody sits by a torch"),
            new Entry("pointcmd.refuse.window", "Это окно, а не дверь", "That is a window, not a door"),
            new Entry("pointcmd.refuse.bed_none", "Сон напарника выключен: кровать занять нельзя", "The companion's sleep feature is off: no bed can be claimed"),
            new Entry("pointcmd.refuse.chest_right", "Нет права: этот сундук мне не разрешён для складывания (выдай право в окне хозяйства)", "No right: this chest is not allowed to me for storing (grant it in the household window)"),
            new Entry("pointcmd.refuse.ship_off", "Нет права: посадка на судно выключена в настройках [Ships] PassengerMode", "No right: boarding a ship is switched off in the [Ships] PassengerMode setting"),
            new Entry("pointcmd.refuse.no_npc", "Напарник не загружен рядом с тобой", "Your companion is not loaded near you"),
            new Entry("pointcmd.refuse.far", "Напарник далеко ({0} м): подойди на 3 м или позови долгим нажатием {1}", "Your companion is far ({0} m): come within 3 m or call it by holding {1}"),
            new Entry("pointcmd.refuse.sight", "Между нами препятствие: подойди к напарнику", "Something is between us: come to your companion"),
            new Entry("pointcmd.refuse.dead", "Сейчас команда недоступна: кто-то из нас погиб", "Unavailable now: one of us is dead"),
            new Entry("pointcmd.refuse.network", "Указание работает только в одиночной игре", "Pointing works in a single-player game only"),
            new Entry("pointcmd.refuse.notready", "Состояние или память напарника не готовы: команда закрыта", "My state or memory is not ready: the order is closed"),
            new Entry("pointcmd.refuse.recall_far", "Слишком далеко для призыва (больше {0} м)", "Too far to call (more than {0} m)"),
            new Entry("pointcmd.refuse.failed", "Не выполнено: {0}", "Not done: {0}"),
            new Entry("pointcmd.refuse.error", "Указание не удалось выполнить: ничего не изменено", "The pointing failed: nothing was changed"),

            new Entry("pointcmd.do.chop_species", "Иду рубить: {0}", "Going to chop: {0}"),
            new Entry("pointcmd.do.hunt", "Иду на охоту: {0}", "Going hunting: {0}"),
            new Entry("pointcmd.do.collect", "Иду подбирать: {0}", "Going to pick up: {0}"),
            new Entry("pointcmd.do.station", "Иду к станции: починю снаряжение", "Going to the station: I will repair my gear"),
            new Entry("pointcmd.do.portal", "Иду за тобой; пройду через портал вместе с тобой", "Following you; I will pass the portal with you"),
            new Entry("pointcmd.refuse.harmless", "Безобидное животное ({0}): не трачу на него силы", "A harmless animal ({0}): not worth it"),
            new Entry("pointcmd.refuse.ward", "Это под чужой защитой (оберег): здесь я ничего не делаю", "That lies under somebody else's ward: I do nothing there"),
            new Entry("pointcmd.wheel.title", "Команды напарнику", "Companion commands"),
            new Entry("pointcmd.wheel.on", "вкл", "on"),
            new Entry("pointcmd.wheel.off", "выкл", "off"),
            new Entry("pointcmd.wheel.off_state", "недоступно", "unavailable"),
            new Entry("pointcmd.wheel.hint", "Отпусти клавишу — выбрать · Esc — отмена", "Release the key to choose · Esc to cancel"),
            new Entry("pointcmd.wheel.balanced", "Баланс", "Balanced"),
            new Entry("pointcmd.wheel.ranged", "Дальний бой", "Ranged"),
            new Entry("pointcmd.wheel.passive", "Пассивный", "Passive"),
            new Entry("pointcmd.wheel.melee", "Ближний бой", "Melee"),
            new Entry("pointcmd.wheel.follow", "За мной", "Follow"),
            new Entry("pointcmd.wheel.stay", "Стоять", "Stay"),
            new Entry("pointcmd.wheel.guard", "Охранять", "Guard"),
            new Entry("pointcmd.wheel.work", "Работать", "Work"),
            new Entry("pointcmd.wheel.recall", "Ко мне", "Come here"),
            new Entry("pointcmd.wheel.rest", "Отдых", "Rest"),
            new Entry("pointcmd.wheel.sleep", "Сон", "Sleep"),
            new Entry("pointcmd.wheel.haul", "Отнести", "Haul"),
            new Entry("pointcmd.wheel.wood", "Дерево", "Wood"),
            new Entry("pointcmd.wheel.stone", "Камень", "Stone"),
            new Entry("pointcmd.wheel.ore", "Руда", "Ore"),
            new Entry("pointcmd.wheel.food", "Еда", "Food"),
            new Entry("pointcmd.wheel.hunt", "Охота", "Hunt"),
            new Entry("pointcmd.wheel.build", "Стройка", "Build"),
            new Entry("pointcmd.wheel.scout", "Разведка", "Scout"),
            new Entry("pointcmd.wheel.markers", "Метки карты", "Map pins"),
            new Entry("pointcmd.wheel.trips", "Дальние ходки", "Far trips"),
            new Entry("pointcmd.wheel.build_open", "Открываю окно: выбери план стройки там", "Opening the window: choose the building plan there"),
            new Entry("pointcmd.wheel.no_bed", "Свободной кровати рядом нет", "No free bed nearby"),
            new Entry("pointcmd.wheel.no_hunt", "Охота: наведи прицел на животное; без цели разрешаю нападать первым", "Hunt: aim at an animal; without a target I may attack first"),
            new Entry("pointcmd.hover.hold", "(удерживай — команды)", "(hold: commands)"),
            new Entry("pointcmd.hint.hold", "{0}: {1} · удержи — позвать к себе", "{0}: {1} · hold to call me"),
            new Entry("pointcmd.mode.follow", "идти за тобой", "follow you"),
            new Entry("pointcmd.mode.stay", "остаться на месте", "stay in place"),
            new Entry("pointcmd.mode.guard", "охранять это место", "guard this place"),
            new Entry("pointcmd.mode.collect", "подбирать вещи", "pick up items"),
            new Entry("pointcmd.mode.repair", "чинить снаряжение", "repair my gear"),
        };

        /// <summary>
        /// Linear search with ordinal, case-sensitive comparison, so "PointCmd.do.chop" misses. A
        /// null key matches nothing, because every stored key is a non-null literal.
        /// </summary>
        public static bool TryGet(string key, out string ru, out string en)
        {
            foreach (var e in All)
            {
                // Ordinal comparison keeps the match independent of the current culture.
                if (string.Equals(e.Key, key, StringComparison.Ordinal))
                {
                    ru = e.Ru;
                    en = e.En;
                    return true;
                }
            }
            // The out parameters must be assigned on every path. On a miss both come back as empty
            // strings together with false.
            ru = en = "";
            return false;
        }

        /// <summary>
        /// Resolves a key to text in one language and substitutes the arguments. An unknown key
        /// comes back unchanged, for example "pointcmd.do.nope", so a missing entry shows up
        /// visibly in the log instead of as a blank line.
        /// </summary>
        public static string Say(string key, bool russian, params object[] args)
        {
            // Passing the key through as the text keeps callers from having to deal with a failed
            // lookup.
            if (!TryGet(key, out var ru, out var en)) return key;
            // The flag only chooses between the two stored strings. Any false value yields
            // English.
            string text = russian ? ru : en;
            try
            {
                // With no arguments the template is returned as is, so a placeholder entry called
                // bare keeps its literal "{0}". Example: Say("pointcmd.refuse.far", false, 12.5,
                // "Y") gives "Your companion is far (12.5 m): come within 3 m or call it by
                // holding Y". Invariant culture keeps the decimal point as "." whatever the system
                // locale.
                return args.Length == 0
                    ? text
                    : string.Format(CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                // String.Format throws FormatException when a placeholder index exceeds the
                // supplied arguments, for example "pointcmd.refuse.far" given only one value. The
                // unformatted template is shown in that case rather than an error.
                return text;
            }
        }

        /// <summary>
        /// A lazy iterator that rereads All on every enumeration and yields keys in table order.
        /// </summary>
        public static IEnumerable<string> Keys
        {
            get { foreach (var e in All) yield return e.Key; }
        }
    }
}
