/*
 * Keeps a fixed table of paired Russian and English phrases for map marking, looked up by string
 * key, and builds pin captions, compass directions, discovery reports and a status summary from
 * them. Every public method builds a key, scans the table for the first entry with that exact key,
 * and passes the key and both texts to the caller's translate delegate, which chooses the final
 * string. Lookups that miss fall back in a fixed order: Label returns the raw enum name,
 * FoundLabel returns Label's result, and Fmt and Direction return the key itself. The only shared
 * state is the read-only table, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    // Localized phrases of the map-marking feature. Each entry carries its RU/EN pair; callers pass
    // the shared translator.
    public static class MapMarkerTexts
    {
        /// <summary>
        /// Immutable key and text pair; the translate delegate always receives these three strings
        /// as (key, ru, en), in that order.
        /// </summary>
        public readonly struct Entry
        {
            public string Key { get; }
            public string Ru { get; }
            public string En { get; }

            public Entry(string key, string ru, string en)
            {
                Key = key;
                Ru = ru;
                En = en;
            }
        }

        /// <summary>
        /// Searched linearly with ordinal string equality, and the first entry with a matching key
        /// wins. The placeholders {0}, {1} and so on in each text must match the arguments its
        /// caller passes to Fmt, because string.Format throws when a translated text refers to an
        /// index past the supplied arguments.
        /// </summary>
        public static readonly Entry[] All = new[]
        {
            new Entry("mapmark.name.raspberry", "Малина", "Raspberries"),
            new Entry("mapmark.name.blueberry", "Черника", "Blueberries"),
            new Entry("mapmark.name.cloudberry", "Морошка", "Cloudberries"),
            new Entry("mapmark.name.mushroom", "Грибы", "Mushrooms"),
            new Entry("mapmark.name.flint", "Кремень", "Flint"),
            new Entry("mapmark.name.stone", "Камни", "Stones"),
            new Entry("mapmark.name.wood", "Лес", "Trees"),
            new Entry("mapmark.name.copperore", "Медь", "Copper"),
            new Entry("mapmark.name.tinore", "Олово", "Tin"),
            new Entry("mapmark.name.ironscrap", "Железо", "Iron"),
            new Entry("mapmark.name.silverore", "Серебро", "Silver"),
            new Entry("mapmark.name.otherore", "Руда", "Ore"),
            new Entry("mapmark.name.greydwarfnest", "Гнездо грейдвергов", "Greydwarf nest"),
            new Entry("mapmark.name.undeadspawner", "Спавнер нежити", "Undead spawner"),
            new Entry("mapmark.name.otherspawner", "Гнездо врагов", "Enemy spawner"),
            new Entry("mapmark.name.crypt", "Склеп", "Crypt"),
            new Entry("mapmark.name.cave", "Пещера", "Cave"),
            new Entry("mapmark.name.dungeon", "Подземелье", "Dungeon"),
            new Entry("mapmark.name.camp", "Лагерь врагов", "Enemy camp"),
            new Entry("mapmark.name.bossaltar", "Алтарь босса", "Boss altar"),
            new Entry("mapmark.name.creature", "Опасный враг", "Dangerous enemy"),
            new Entry("mapmark.name.tombstone", "Могила: вещи напарника", "Tombstone: companion gear"),
            new Entry("mapmark.found.greydwarfnest", "гнездо грейдвергов", "a greydwarf nest"),
            new Entry("mapmark.found.undeadspawner", "спавнер нежити", "an undead spawner"),
            new Entry("mapmark.found.otherspawner", "гнездо врагов", "an enemy spawner"),
            new Entry("mapmark.found.crypt", "склеп", "a crypt"),
            new Entry("mapmark.found.cave", "пещеру", "a cave"),
            new Entry("mapmark.found.dungeon", "подземелье", "a dungeon"),
            new Entry("mapmark.found.camp", "лагерь врагов", "an enemy camp"),
            new Entry("mapmark.found.bossaltar", "алтарь босса", "a boss altar"),
            new Entry("mapmark.found.creature", "опасного врага", "a dangerous enemy"),
            new Entry("mapmark.dir.n", "к северу", "to the north"),
            new Entry("mapmark.dir.ne", "к северо-востоку", "to the north-east"),
            new Entry("mapmark.dir.e", "к востоку", "to the east"),
            new Entry("mapmark.dir.se", "к юго-востоку", "to the south-east"),
            new Entry("mapmark.dir.s", "к югу", "to the south"),
            new Entry("mapmark.dir.sw", "к юго-западу", "to the south-west"),
            new Entry("mapmark.dir.w", "к западу", "to the west"),
            new Entry("mapmark.dir.nw", "к северо-западу", "to the north-west"),
            new Entry("mapmark.report.found", "Нашёл {0} в {1} м {2}: отметил на карте.",
                "Found {0}, {1} m {2}: marked on the map."),
            new Entry("mapmark.report.found_many", "Нашёл ещё опасные места ({0}): отметил на карте.",
                "Found more dangerous places ({0}): marked on the map."),
            new Entry("mapmark.status.off", "Отметки на карте выключены. Скажи «отмечай на карте», чтобы включить.",
                "Map marking is off. Say \"mark the map\" to turn it on."),
            new Entry("mapmark.status.none", "Пока ничего не отмечено на карте: подходящих мест я ещё не видел сам.",
                "Nothing is marked on the map yet: I have not seen any suitable place myself."),
            new Entry("mapmark.status.head", "На карте отмечено мест: {0} (опасных {1}, еды {2}, ресурсов {3}). {4}Мои метки начинаются с «[LC]», твои я не трогаю.",
                "Marked on the map: {0} places (dangerous {1}, food {2}, resources {3}). {4}My pins start with \"[LC]\"; I never touch yours."),
            new Entry("mapmark.status.dangers", "Опасные: {0}.", "Dangerous: {0}."),
            new Entry("mapmark.status.nomap", "Карта сейчас недоступна, метки поставлю позже.",
                "The map is not available right now; I will place the pins later."),
            new Entry("mapmark.say.on", "Хорошо: найденные места, еду, ресурсы и опасности буду отмечать на карте.",
                "All right: I will mark the places I find, food, resources and dangers, on the map."),
            new Entry("mapmark.say.off", "Хорошо: на карте больше ничего не отмечаю, свои прежние метки «[LC]» уберу, твои не трогаю.",
                "All right: I will mark nothing more on the map and remove my earlier \"[LC]\" pins; yours stay untouched."),
        };

        /// <summary>
        /// The key suffix is the enum member name in invariant lower case, so a subkind whose name
        /// lowercases to "crypt" resolves to mapmark.name.crypt. Renaming an enum member silently
        /// drops its translation and falls through to the fallback.
        /// </summary>
        private static string SubkindKey(MapMarkerSubkind subkind) => subkind.ToString().ToLowerInvariant();

        public static string Label(MapMarkerSubkind subkind, Func<string, string, string, string> translate)
        {
            string key = "mapmark.name." + SubkindKey(subkind);
            foreach (Entry entry in All)
                if (entry.Key == key)
                    return translate(key, entry.Ru, entry.En);
            // When there is no entry, the untranslated enum name is shown, so the caption still
            // has a readable name.
            return subkind.ToString();
        }

        /// <summary>
        /// Returns the in-sentence form used inside the report text, with an article in English and
        /// the object case in Russian, for example "пещеру" rather than "Пещера".
        /// </summary>
        private static string FoundLabel(MapMarkerSubkind subkind, Func<string, string, string, string> translate)
        {
            string key = "mapmark.found." + SubkindKey(subkind);
            foreach (Entry entry in All)
                if (entry.Key == key)
                    return translate(key, entry.Ru, entry.En);
            // Subkinds that have only a short name, such as resources, reuse Label, which in turn
            // falls back to the enum name.
            return Label(subkind, translate);
        }

        // The pin caption: prefix, short localized name, repeat count and a mark when not fresh.
        // Control characters and angle brackets are dropped and the caption is cut to 48 characters.
        public static string PinName(MapMarker marker, Func<string, string, string, string> translate)
        {
            // The status texts tell the player that the companion's own pins start with this
            // prefix, so the prefix has to stay unchanged for the player to tell those pins apart.
            var builder = new StringBuilder("[LC] ");
            builder.Append(Label(marker.Subkind, translate));
            // A repeat count appears only for merged markers; Count 3 gives "[LC] Crypt x3", and
            // Count 1 adds nothing.
            if (marker.Count > 1)
                builder.Append(" x").Append(marker.Count.ToString(CultureInfo.InvariantCulture));
            // Any freshness other than Current, such as an old or recheck-needed place, gets a
            // trailing " ?".
            if (marker.Freshness != ObservedPlaceFreshness.Current)
                builder.Append(" ?");
            var safe = new StringBuilder(builder.Length);
            string text = builder.ToString();
            // The 48-character limit counts only characters that are kept, prefix included, so
            // dropped characters do not use up room. Text past that point, such as a late " ?", is
            // cut off.
            for (int i = 0; i < text.Length && safe.Length < 48; i++)
            {
                char ch = text[i];
                if (!char.IsControl(ch) && ch != '<' && ch != '>')
                    safe.Append(ch);
            }

            return safe.ToString();
        }

        /// <summary>
        /// When the key is missing, the key itself is returned and the arguments are ignored. Calls
        /// with no arguments still go through string.Format, so literal braces in a translated text
        /// must be doubled.
        /// </summary>
        private static string Fmt(Func<string, string, string, string> translate, string key, params object[] args)
        {
            foreach (Entry entry in All)
                if (entry.Key == key)
                    return string.Format(CultureInfo.InvariantCulture, translate(key, entry.Ru, entry.En), args);
            return key;
        }

        // Compass direction from the player to the marker (dx east, dz north), in 8 localized words.
        public static string Direction(float dx, float dz, Func<string, string, string, string> translate)
        {
            // The arguments are swapped compared with the usual Atan2(y, x), so 0 degrees points
            // north and angles grow clockwise. For example, dx = 1 and dz = 1 gives 45 degrees. A
            // zero vector gives 0 degrees, which reads as north.
            double angle = Math.Atan2(dx, dz) * 180.0 / Math.PI; // 0 = north, east = 90
            // Moves the range from (-180, 180] to [0, 360).
            if (angle < 0) angle += 360.0;
            // Adding half a sector centres each 45-degree sector on its direction. For example,
            // 22.4 degrees gives floor(44.9 / 45) = 0, which is north; 22.5 gives 1, which is
            // north-east; and 350 gives floor(372.5 / 45) = 8, which becomes 0 after % 8 and wraps
            // back to north.
            int sector = (int)Math.Floor((angle + 22.5) / 45.0) % 8;
            // The order must run clockwise from north so that each index matches its sector
            // number.
            string[] keys = { "n", "ne", "e", "se", "s", "sw", "w", "nw" };
            string key = "mapmark.dir." + keys[sector];
            foreach (Entry entry in All)
                if (entry.Key == key)
                    return translate(key, entry.Ru, entry.En);
            return key;
        }

        // What the companion reports when a new dangerous place is found.
        public static string DangerFound(MapMarker marker, float fromX, float fromZ, Func<string, string, string, string> translate)
        {
            // Uses only the horizontal distance; height (Y) is ignored.
            float dx = marker.X - fromX;
            float dz = marker.Z - fromZ;
            // Math.Round uses banker's rounding by default, so 2.5 m is reported as 2 and 3.5 m as
            // 4.
            int distance = (int)Math.Round(Math.Sqrt(dx * dx + dz * dz));
            // The arguments fill {0} with the found label, {1} with the metres and {2} with the
            // direction word, in that order.
            return Fmt(translate, "mapmark.report.found", FoundLabel(marker.Subkind, translate),
                distance, Direction(dx, dz, translate));
        }

        public static string DangersFoundMany(int count, Func<string, string, string, string> translate) =>
            Fmt(translate, "mapmark.report.found_many", count);

        // The status report: a count per category plus the dangerous places.
        public static string Status(
            IReadOnlyList<MapMarker> markers,
            MapMarkerPolicy policy,
            Func<string, string, string, string> translate)
        {
            // A disabled policy always gives the "off" text, even when markers exist.
            if (!policy.Enabled)
                return Fmt(translate, "mapmark.status.off");

            // A null or empty list is treated the same way: nothing has been marked yet.
            if (markers == null || markers.Count == 0)
                return Fmt(translate, "mapmark.status.none");

            int danger = 0;
            int food = 0;
            int resource = 0;
            // Keyed by the subkind's numeric value, so dangers are listed in enum order, not by
            // count or by the order in which they were found.
            SortedDictionary<int, int> dangerCounts = new();
            foreach (MapMarker marker in markers)
            {
                if (marker.Category == MapMarkerCategory.Danger)
                {
                    danger++;
                    // When a subkind is not there yet, TryGetValue leaves previous at 0, so its
                    // first occurrence stores 1.
                    dangerCounts.TryGetValue((byte)marker.Subkind, out int previous);
                    dangerCounts[(byte)marker.Subkind] = previous + 1;
                }
                else if (marker.Category == MapMarkerCategory.Food)
                {
                    // Markers of any other category still count in markers.Count but in none of
                    // the three buckets, so the total can be larger than danger + food + resource.
                    food++;
                }
                else if (marker.Category == MapMarkerCategory.Resource)
                {
                    resource++;
                }
            }

            // Stays empty when there are no dangers, so {4} in the header adds nothing; otherwise
            // a trailing space separates it from the next sentence.
            string dangerList = "";
            if (danger > 0)
            {
                List<string> parts = new();
                foreach (KeyValuePair<int, int> pair in dangerCounts)
                    parts.Add(Label((MapMarkerSubkind)(byte)pair.Key, translate).ToLowerInvariant()
                        + " x" + pair.Value.ToString(CultureInfo.InvariantCulture));
                dangerList = Fmt(translate, "mapmark.status.dangers", string.Join(", ", parts)) + " ";
            }

            // The arguments fill the header as {0} total, {1} danger, {2} food, {3} resource and
            // {4} the optional danger sentence.
            return Fmt(translate, "mapmark.status.head", markers.Count, danger, food, resource, dangerList);
        }

        /// <summary>
        /// on selects the confirmation text; off selects the text that promises to remove the
        /// companion's earlier pins.
        /// </summary>
        public static string Say(bool on, Func<string, string, string, string> translate) =>
            Fmt(translate, on ? "mapmark.say.on" : "mapmark.say.off");

        public static string NoMap(Func<string, string, string, string> translate) =>
            Fmt(translate, "mapmark.status.nomap");
    }
}
