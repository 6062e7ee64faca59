/*
 * Holds a fixed table of Russian and English lines for a companion that builds, gathers for,
 * dismantles and travels through portals, and turns outcomes into finished sentences. Callers pick
 * a key directly or through RefusalKey and TripKey. Template resolves the key to text, either
 * through the caller's lookup or by language. Say then fills the placeholders. Refusal, Built and
 * MissingList combine these steps for specific outcomes. The only shared state is the read-only
 * table and the index built from it when the type initializes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Stateless helpers over one immutable table, so calls from any caller in any order give the
    /// same text for the same inputs.
    /// </summary>
    public static class PortalBuildTexts
    {
        /// <summary>
        /// One sentence in both languages under a dotted key; the key must be unique across All,
        /// because the index is built from it.
        /// </summary>
        public readonly struct Entry
        {
            public readonly string Key;
            /// <summary>
            /// Russian template; it may hold positional placeholders such as {0} and {1}, which Say
            /// fills in.
            /// </summary>
            public readonly string Ru;
            public readonly string En;
            /// <summary>
            /// No validation: any field may be null, and a null key would make building the index
            /// fail.
            /// </summary>
            public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
        }

        /// <summary>
        /// Lines for building, gathering for, dismantling and travelling through portals,
        /// each keyed and given in Russian and English.
        /// </summary>
        public static readonly Entry[] All = new[]
        {
            new Entry("portal.build.done.field",
                "Портал «{0}» стоит здесь. Его пару поставлю у базы, когда будем дома: перед стройкой спрошу.",
                "Portal \"{0}\" stands here. I will put its twin at the base when we are home: I will ask before building."),
            new Entry("portal.build.done.field.paired",
                "Портал «{0}» стоит здесь, его пара у базы уже есть: путь домой открыт.",
                "Portal \"{0}\" stands here and its twin at the base already exists: the way home is open."),
            new Entry("portal.build.done.home",
                "Поставил пару порталу «{0}» у базы, под крышей рядом с порталами. Путь открыт.",
                "I put the twin of portal \"{0}\" at the base, under a roof next to the portals. The way is open."),
            new Entry("portal.build.done.home.open",
                "Поставил пару порталу «{0}» у базы. Места под крышей не нашёл: портал стоит под открытым небом, дождь будет его портить.",
                "I put the twin of portal \"{0}\" at the base. I found no place under a roof: it stands in the open and the rain will wear it."),
            new Entry("portal.build.done.homefirst",
                "Портал «{0}» стоит у базы. Возьми меня туда, где нужен второй, и скажи «поставь портал здесь».",
                "Portal \"{0}\" stands at the base. Take me where the second one is needed and say \"build a portal here\"."),
            new Entry("portal.build.temporary",
                "Портал временный: скажи «разбери временный портал», и я его разберу.",
                "The portal is temporary: say \"dismantle the temporary portal\" and I will take it down."),
            new Entry("portal.build.ask",
                "Мы у базы. Поставить пару порталу «{0}» под крышей рядом с порталами? Нужно: {1}. Скажи «ставь портал дома» или «не надо портал дома».",
                "We are at the base. Shall I put the twin of portal \"{0}\" under a roof next to the portals? It needs: {1}. Say \"build the portal at home\" or \"no portal at home\"."),
            new Entry("portal.build.declined",
                "Хорошо, пару порталу «{0}» у базы не ставлю. Передумаешь, скажи «ставь портал дома».",
                "All right, I will not put the twin of portal \"{0}\" at the base. If you change your mind, say \"build the portal at home\"."),
            new Entry("portal.build.gather",
                "Для портала не хватает: {0}. Сначала добуду недостающее, потом поставлю.",
                "The portal lacks: {0}. I will get what is missing first, then build it."),
            new Entry("portal.build.gather.done",
                "Материалы для портала собраны.",
                "The portal's materials are gathered."),
            new Entry("portal.build.gather.return",
                "Материалы для портала собраны. Приведи меня на место и повтори приказ.",
                "The portal's materials are gathered. Bring me to the place and give the order again."),
            new Entry("portal.build.why.site",
                "место занято или изменилось", "the place is taken or changed"),
            new Entry("portal.build.why.materials",
                "не хватает материалов", "materials are missing"),
            new Entry("portal.build.why.hammer",
                "нет молота в руке", "no hammer in hand"),
            new Entry("portal.build.why.tired",
                "не хватает выносливости", "not enough stamina"),
            new Entry("portal.build.why.bench",
                "верстак не достаёт до места", "the workbench does not reach the place"),
            new Entry("portal.build.why.game",
                "игра не создала портал", "the game did not create the portal"),
            new Entry("portal.build.gather.failed",
                "Добыча материалов для портала не завершилась. Когда материалы будут, повтори приказ.",
                "Gathering the portal's materials did not finish. When the materials are there, give the order again."),
            new Entry("portal.build.gather.none",
                "Для портала не хватает: {0}, а добыть это сам сейчас не могу.",
                "The portal lacks: {0}, and I cannot get it myself right now."),
            new Entry("portal.build.hammer", "молот", "a hammer"),
            new Entry("portal.build.walk",
                "Иду к месту для портала «{0}».",
                "Walking to the place for portal \"{0}\"."),
            new Entry("portal.build.walk.failed",
                "Не дошёл до места для портала «{0}»: путь не нашёлся.",
                "I did not reach the place for portal \"{0}\": no path was found."),
            new Entry("portal.build.place.failed",
                "Портал не встал: {0}. Материалы не потрачены.",
                "The portal was not placed: {0}. No materials were spent."),
            new Entry("portal.build.persist.failed",
                "Портал «{0}» стоит, но запомнить его не удалось: разобрать его по приказу я не смогу.",
                "Portal \"{0}\" stands, but I could not remember it: I will not be able to take it down on order."),
            new Entry("portal.build.refuse.invalid",
                "Не понял, какой портал нужен.", "I did not understand which portal you need."),
            new Entry("portal.build.refuse.busy",
                "Сначала закончу текущую работу, потом займусь порталом.",
                "I will finish the current work first, then the portal."),
            new Entry("portal.build.refuse.notready",
                "Сейчас не могу строить: я не готов.", "I cannot build right now: I am not ready."),
            new Entry("portal.build.refuse.noright",
                "Строить мне не разрешено: включи право «Строительство», тогда поставлю портал.",
                "I am not allowed to build: grant the Build right and I will put up the portal."),
            new Entry("portal.build.refuse.recipe",
                "Рецепт портала мне пока неизвестен.", "I do not know the portal recipe yet."),
            new Entry("portal.build.refuse.nohome",
                "Я не знаю, где дом: скажи у базы «база здесь», тогда поставлю пару.",
                "I do not know where home is: say \"set base here\" at the base, then I will build the pair."),
            new Entry("portal.build.refuse.alreadyhome",
                "Мы и так у базы: портал домой здесь не нужен. Скажи «поставь портал здесь», и я поставлю домашний портал первым.",
                "We are at the base already: a portal home is not needed here. Say \"build a portal here\" and I will put the home portal first."),
            new Entry("portal.build.refuse.notatbase",
                "Пару у базы поставлю, когда мы будем у базы.",
                "I will put the twin when we are at the base."),
            new Entry("portal.build.refuse.interior",
                "В подземелье портал не ставится.", "A portal cannot be built inside a dungeon."),
            new Entry("portal.build.refuse.ship",
                "На корабле портал не поставить.", "A portal cannot be built on a ship."),
            new Entry("portal.build.refuse.water",
                "В воде портал не ставится: нужна сухая земля.",
                "A portal cannot stand in water: it needs dry ground."),
            new Entry("portal.build.refuse.nobuild",
                "Здесь строить нельзя: игра защищает это место.",
                "Building is not allowed here: the game protects this place."),
            new Entry("portal.build.refuse.ward",
                "Здесь чужой охранный камень: строить мне нельзя.",
                "Someone else's ward stands here: I may not build."),
            new Entry("portal.build.refuse.noworkbench",
                "Портал ставится только у верстака, а рядом верстака нет. Поставь верстак или скажи «построй верстак».",
                "A portal can only be built near a workbench and there is none here. Put one up or say \"build a workbench\"."),
            new Entry("portal.build.refuse.nosite",
                "Не нашёл рядом ровного свободного места под портал.",
                "I found no level free place for a portal nearby."),
            new Entry("portal.build.refuse.full",
                "Я уже держу {0} пар порталов: сначала разберём лишний.",
                "I already keep {0} portal pairs: let us take one down first."),
            new Entry("portal.build.refuse.nothing",
                "Нет портала, которому нужна пара у базы.",
                "No portal is waiting for a twin at the base."),
            new Entry("portal.build.refuse.tagtaken",
                "Свободного имени для портала не осталось: назови место иначе.",
                "No free name for the portal is left: name the place differently."),
            new Entry("portal.build.dismantle.done",
                "Разобрал портал «{0}», подбираю выпавшие материалы.",
                "I took portal \"{0}\" down and am picking up the materials it dropped."),
            new Entry("portal.build.dismantle.kept",
                "Разобрал портал «{0}», подбираю материалы. Его пара у базы осталась: пригодится для следующего похода.",
                "I took portal \"{0}\" down and am picking up the materials. Its twin at the base stays: it will serve the next trip."),
            new Entry("portal.build.dismantle.gone",
                "Портала «{0}» больше нет: убрал его из памяти.",
                "Portal \"{0}\" no longer stands: I removed it from my memory."),
            new Entry("portal.build.refuse.nohammer",
                "Чтобы разобрать портал, нужен молот, а у меня его нет.",
                "Taking a portal down needs a hammer and I have none."),
            new Entry("portal.build.dismantle.walk",
                "Иду разбирать портал «{0}».",
                "Walking to take portal \"{0}\" down."),
            new Entry("portal.build.refuse.notours",
                "Этот портал ставил не я: чужое не разбираю.",
                "I did not build this portal: I do not take down what is not mine."),
            new Entry("portal.build.refuse.noportal",
                "Рядом нет моего портала, который можно разобрать.",
                "There is no portal of mine nearby to take down."),
            new Entry("portal.build.refuse.tagunknown",
                "Не знаю моего портала «{0}».", "I do not know a portal of mine called \"{0}\"."),
            new Entry("portal.build.refuse.toofar",
                "Мой портал отсюда далеко: подведи меня к нему.",
                "My portal is far from here: lead me to it."),
            new Entry("portal.build.refuse.dismantle.noworkbench",
                "Разобрать портал можно только у верстака, а рядом верстака нет.",
                "A portal can only be taken down near a workbench and there is none here."),
            new Entry("portal.build.trip.go",
                "Несу груз к базе через портал «{0}».",
                "Carrying the load to the base through portal \"{0}\"."),
            new Entry("portal.build.trip.cargo",
                "С грузом ({0}) через портал нельзя: несу к базе пешком.",
                "The load ({0}) cannot go through a portal: I carry it to the base on foot."),
            new Entry("portal.build.trip.crossed",
                "Прошёл через портал «{0}»: несу груз к сундуку.",
                "Through portal \"{0}\": carrying the load to the chest."),
        };

        /// <summary>
        /// Built once from All when the type initializes, with ordinal comparison, so lookups are
        /// case-sensitive and independent of culture. It must stay below All, because static
        /// initializers run in textual order and All would still be null if this came first. A
        /// duplicate key makes ToDictionary throw, and the whole class then fails to initialize.
        /// </summary>
        private static readonly Dictionary<string, Entry> Index =
            All.ToDictionary(e => e.Key, StringComparer.Ordinal);

        /// <summary>
        /// On a miss, entry is the default struct with null strings, so callers must check the
        /// result; a null key throws from the dictionary.
        /// </summary>
        public static bool TryGet(string key, out Entry entry) => Index.TryGetValue(key, out entry);

        /// <summary>Maps a build refusal onto its pinned sentence key.</summary>
        public static string RefusalKey(PortalBuildRefusal refusal, bool dismantle = false)
        {
            // Every named refusal maps to exactly one refuse key, and only NoWorkbench also
            // depends on the dismantle flag.
            switch (refusal)
            {
                case PortalBuildRefusal.Busy: return "portal.build.refuse.busy";
                case PortalBuildRefusal.NotReady: return "portal.build.refuse.notready";
                case PortalBuildRefusal.NoRight: return "portal.build.refuse.noright";
                case PortalBuildRefusal.RecipeUnknown: return "portal.build.refuse.recipe";
                case PortalBuildRefusal.NoHome: return "portal.build.refuse.nohome";
                case PortalBuildRefusal.AlreadyHome: return "portal.build.refuse.alreadyhome";
                case PortalBuildRefusal.NotAtBase: return "portal.build.refuse.notatbase";
                case PortalBuildRefusal.Interior: return "portal.build.refuse.interior";
                case PortalBuildRefusal.OnShip: return "portal.build.refuse.ship";
                case PortalBuildRefusal.Water: return "portal.build.refuse.water";
                case PortalBuildRefusal.NoBuildZone: return "portal.build.refuse.nobuild";
                case PortalBuildRefusal.Ward: return "portal.build.refuse.ward";
                case PortalBuildRefusal.NoWorkbench:
                    // Building and dismantling need different workbench wording, for example
                    // NoWorkbench with dismantle true gives
                    // "portal.build.refuse.dismantle.noworkbench".
                    return dismantle ? "portal.build.refuse.dismantle.noworkbench" : "portal.build.refuse.noworkbench";
                case PortalBuildRefusal.NoSite: return "portal.build.refuse.nosite";
                case PortalBuildRefusal.RegistryFull: return "portal.build.refuse.full";
                case PortalBuildRefusal.NothingToConfirm: return "portal.build.refuse.nothing";
                case PortalBuildRefusal.NotOurs: return "portal.build.refuse.notours";
                case PortalBuildRefusal.NoPortalNear: return "portal.build.refuse.noportal";
                case PortalBuildRefusal.TagUnknown: return "portal.build.refuse.tagunknown";
                case PortalBuildRefusal.TooFar: return "portal.build.refuse.toofar";
                case PortalBuildRefusal.TagTaken: return "portal.build.refuse.tagtaken";
                // Any refusal without a case, including enum values added later, falls back to the
                // "did not understand" line instead of failing.
                default: return "portal.build.refuse.invalid";
            }
        }

        /// <summary>
        /// Templated line for a pinned key. <paramref name="lookup"/> lets the caller
        /// substitute its own phrase; without it the Russian/English template is used.
        /// </summary>
        public static string Template(string key, bool english,
            Func<string, string, string, string> lookup = null)
        {
            // An unknown key is returned as the text itself, so a missing entry shows up visibly
            // instead of throwing. The empty string that TripKey returns comes back as an empty
            // line.
            if (!TryGet(key, out var entry)) return key;
            // When present, the lookup receives the key and both templates, and its result is used
            // as-is; the english flag is then ignored.
            if (lookup != null) return lookup(key, entry.Ru, entry.En);
            return english ? entry.En : entry.Ru;
        }

        /// <summary>Formats a pinned key with positional arguments.</summary>
        public static string Say(string key, bool english,
            Func<string, string, string, string> lookup, params object[] args)
        {
            // The template already reflects the lookup or the language choice, so formatting acts
            // on whatever text the caller would see.
            var s = Template(key, english, lookup);
            try
            {
                // Invariant culture keeps numbers such as counts free of locale-specific
                // formatting. A null args array is treated as no arguments, and extra arguments
                // are ignored by string.Format.
                return string.Format(CultureInfo.InvariantCulture, s, args ?? Array.Empty<object>());
            }
            catch (FormatException)
            {
                // A template that asks for more placeholders than were supplied is returned
                // unformatted. For example, Say("portal.build.walk", true, null) with no arguments
                // returns the English line with "{0}" still in it.
                return s;
            }
        }

        /// <summary>Refusal line for an outcome.</summary>
        public static string Refusal(PortalBuildRefusal refusal, string tag, bool english,
            Func<string, string, string, string> lookup = null, bool dismantle = false)
        {
            // The dismantle flag only matters for NoWorkbench, so every other refusal ignores it.
            var key = RefusalKey(refusal, dismantle);
            return Say(key, english, lookup,
                refusal == PortalBuildRefusal.RegistryFull
                    ? 12.ToString(CultureInfo.InvariantCulture)
                    : (tag ?? ""));
        }

        /// <summary>Completion line for a decision the executor just built.</summary>
        public static string Built(PortalBuildDecision d, bool english,
            Func<string, string, string, string> lookup = null)
        {
            // A missing decision yields an empty line instead of throwing.
            if (d == null) return "";
            // The key depends on which end was built and whether a pair was started. At the field
            // end, a new pair means the twin is still owed, and otherwise the pair is complete. At
            // the other end, a new pair means the home portal came first; otherwise the roof
            // decides between "home" and "home.open". For example, a home-end decision with
            // NewPair false and Unroofed true gives "portal.build.done.home.open" with the tag as
            // {0}.
            string line = Say(
                d.End == PortalEnd.Field
                    ? (d.NewPair ? "portal.build.done.field" : "portal.build.done.field.paired")
                    : (d.NewPair
                        ? "portal.build.done.homefirst"
                        : (d.Unroofed ? "portal.build.done.home.open" : "portal.build.done.home")),
                english, lookup, d.Tag);
            // The dismantle hint is appended only to field-end completions; a temporary flag on a
            // home-end decision adds nothing.
            if (d.Temporary && d.End == PortalEnd.Field)
                line += " " + Say("portal.build.temporary", english, lookup);
            return line;
        }

        /// <summary>Ingredient list for the gather step: "12 Wood, 4 Leather scraps, a hammer".</summary>
        public static string MissingList(
            PortalBuildDecision d, Func<string, string> name, bool english,
            Func<string, string, string, string> lookup = null)
        {
            // A missing decision yields an empty list.
            if (d == null) return "";
            // Sorting by ordinal key gives a fixed order no matter how Missing enumerates. Each
            // item is the amount, a space, then the display name from the name function or the raw
            // key if no function is given. For example, Wood=12 and Resin=3 give "3 Resin, 12
            // Wood".
            var parts = d.Missing.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Value.ToString(CultureInfo.InvariantCulture) + " " +
                             (name != null ? name(p.Key) : p.Key)).ToList();
            // The hammer phrase always goes last, after the sorted materials, in the language or
            // lookup chosen for the rest of the line.
            if (d.NeedHammer) parts.Add(Template("portal.build.hammer", english, lookup));
            // Items are joined with ", ", so nothing missing and no hammer needed gives an empty
            // string.
            return string.Join(", ", parts);
        }

        /// <summary>Full bill, for the "ask before building" question.</summary>
        public static string BillList(Func<string, string> name) =>
            string.Join(", ", PortalBuildData.Bill.Select(p =>
                p.Value.ToString(CultureInfo.InvariantCulture) + " " +
                (name != null ? name(p.Key) : p.Key)));

        /// <summary>Refusal key for a trip reason the portal layer declined.</summary>
        public static string TripKey(PortalTripReason reason)
        {
            // Only Cargo has a sentence; every other reason maps to the empty key, which Template
            // turns into an empty line.
            switch (reason)
            {
                // This key's {0} is meant for the blocking item.
                case PortalTripReason.Cargo: return "portal.build.trip.cargo";
                default: return "";
            }
        }
    }
}
