/*
 * Holds a bilingual table of message templates keyed by dotted strings, and builds player-facing
 * stability messages from it. The static array All is indexed once into Index, which TryGet, Ru
 * and En read. ReasonKey, SuggestionKey and VerdictKey turn enum values into keys. Reason,
 * Suggestion and Report take a caller-supplied template function that maps a key to a format
 * string, plus an optional name function for prefab names. They fill the placeholders through
 * Safe, so a malformed template degrades to raw text instead of throwing. Report composes the
 * other two with a header, rain and cost lines, then trims to a length limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // All texts the structure check shows, keyed symbolically, in Russian and English.
    // A value is a format string.
    public static class StructureTexts
    {
        /// <summary>
        /// One row of the table: a key and its two format strings, whose {n} placeholders are
        /// filled positionally by the builders below.
        /// </summary>
        public readonly struct Entry
        {
            public readonly string Key;
            public readonly string Ru;
            public readonly string En;

            /// <summary>
            /// Stores the three strings as given; nothing checks that the two languages use the
            /// same placeholders.
            /// </summary>
            public Entry(string key, string ru, string en)
            {
                Key = key;
                Ru = ru;
                En = en;
            }
        }

        // Verdicts
        public const string FactRoofMissing = "structure.fact.roof_missing";
        /// <summary>
        /// These constants name keys that have rows in the facts section of All, so callers can ask
        /// for a fact text without spelling the string. Only a key that has a row in All resolves
        /// through Ru, En or TryGet.
        /// </summary>
        public const string FactNoBuildingFall = "structure.fact.no_building_fall";
        public const string FactStationRoofOk = "structure.fact.station_roof_ok";
        public const string FactStationNoRoof = "structure.fact.station_no_roof";
        public const string FactStationExposed = "structure.fact.station_exposed";
        public const string FactStationFireOk = "structure.fact.station_fire_ok";
        public const string FactStationNoFire = "structure.fact.station_no_fire";
        public const string FactBedRoofOk = "structure.fact.bed_roof_ok";
        public const string FactBedNoRoof = "structure.fact.bed_no_roof";
        public const string FactBedExposed = "structure.fact.bed_exposed";
        public const string FactBedFireOk = "structure.fact.bed_fire_ok";
        public const string FactBedNoFire = "structure.fact.bed_no_fire";
        public const string FactFireBlocked = "structure.fact.fire_blocked";
        public const string FactFireClear = "structure.fact.fire_clear";
        public const string FactFireRainExposed = "structure.fact.fire_rain_exposed";
        public const string FactFireWindExposed = "structure.fact.fire_wind_exposed";
        public const string FactFireCovered = "structure.fact.fire_covered";
        public const string FactSmokeBlocked = "structure.fact.smoke_blocked";
        public const string FactSmokeClear = "structure.fact.smoke_clear";
        public const string FactShelterOk = "structure.fact.shelter_ok";
        public const string FactShelterOpen = "structure.fact.shelter_open";
        public const string FactComfort = "structure.fact.comfort";
        public const string FactHeight = "structure.fact.height";
        public const string FactTerrainGap = "structure.fact.terrain_gap";
        public const string FactTerrainFlush = "structure.fact.terrain_flush";

        /// <summary>
        /// Every listed reason maps to a key with a row in All. Any other value falls to
        /// "structure.reason.none", whose text says support is sufficient.
        /// </summary>
        public static string ReasonKey(StructureReason reason)
        {
            switch (reason)
            {
                case StructureReason.Floating: return "structure.reason.floating";
                case StructureReason.BelowMinimumSupport: return "structure.reason.below_minimum";
                case StructureReason.BelowSafetyMargin: return "structure.reason.below_margin";
                case StructureReason.UnknownPrefab: return "structure.reason.unknown_prefab";
                case StructureReason.InvalidPose: return "structure.reason.invalid_pose";
                case StructureReason.GroundOnlyViolated: return "structure.reason.ground_only";
                case StructureReason.SupportersCollapse: return "structure.reason.supporters_collapse";
                case StructureReason.NeedsRoof: return "structure.reason.needs_roof";
                case StructureReason.NeedsOpenSky: return "structure.reason.needs_open_sky";
                // This branch also catches enum values added later, so a new reason shows the
                // "sufficient" text until it gets its own case.
                default: return "structure.reason.none";
            }
        }

        /// <summary>
        /// Maps a suggestion kind to its "structure.fix.*" key. RemovePiece and any unlisted kind
        /// share the default branch.
        /// </summary>
        public static string SuggestionKey(StructureSuggestionKind kind)
        {
            switch (kind)
            {
                case StructureSuggestionKind.AddPillar: return "structure.fix.add_pillar";
                case StructureSuggestionKind.AddBeam: return "structure.fix.add_beam";
                case StructureSuggestionKind.AddFoundation: return "structure.fix.add_foundation";
                case StructureSuggestionKind.UpgradeMaterial: return "structure.fix.upgrade_material";
                case StructureSuggestionKind.AddRoof: return "structure.fix.add_roof";
                case StructureSuggestionKind.AddWall: return "structure.fix.add_wall";
                case StructureSuggestionKind.ShortenSpan: return "structure.fix.shorten_span";
                case StructureSuggestionKind.LevelTerrain: return "structure.fix.level_terrain";
                case StructureSuggestionKind.MoveFireplace: return "structure.fix.move_fireplace";
                case StructureSuggestionKind.AddSupportOnGround: return "structure.fix.add_ground_support";
                case StructureSuggestionKind.ReduceHeight: return "structure.fix.reduce_height";
                default: return "structure.fix.remove_piece";
            }
        }

        /// <summary>
        /// Exposes the raw entry so a caller can choose the language itself. A null key makes the
        /// dictionary throw ArgumentNullException rather than return false.
        /// </summary>
        public static bool TryGet(string key, out Entry entry)
        {
            return Index.TryGetValue(key, out entry);
        }

        /// <summary>
        /// Builds the key from the enum name in lower case, so StructureVerdict.Collapses becomes
        /// "structure.verdict.collapses", matching a row in All. A numeric value with no enum name
        /// gives digits, such as "structure.verdict.7", which has no row.
        /// </summary>
        public static string VerdictKey(StructureVerdict verdict)
        {
            return "structure.verdict." + verdict.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Returns the key itself when there is no row, so missing texts stay visible. Unlike Safe,
        /// a FormatException from placeholders without matching args reaches the caller.
        /// </summary>
        public static string Ru(string key, params object[] args)
        {
            Entry e;
            if (!Index.TryGetValue(key, out e)) return key;
            return string.Format(CultureInfo.InvariantCulture, e.Ru, args);
        }

        /// <summary>
        /// Mirrors Ru, with the same rules, but reads the English column.
        /// </summary>
        public static string En(string key, params object[] args)
        {
            Entry e;
            if (!Index.TryGetValue(key, out e)) return key;
            return string.Format(CultureInfo.InvariantCulture, e.En, args);
        }

        // Numbers inside messages are rounded to one decimal, invariant culture.
        private static string Num(float value)
        {
            // "0.#" keeps at most one decimal and drops a trailing zero: 2.46f gives "2.5" and 3f
            // gives "3". The invariant culture always writes a dot, never a comma.
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static string Where(StructureVec3 p)
        {
            // Example: X=1.2, Y=0, Z=-3.46 gives "(1.2; 0; -3.5)". The semicolons keep the
            // coordinates apart however the numbers read.
            return "(" + Num(p.X) + "; " + Num(p.Y) + "; " + Num(p.Z) + ")";
        }

        // A reason line for one piece. name maps a prefab to what is shown.
        public static string Reason(
            StructurePieceResult piece, float margin, Func<string, string> template,
            Func<string, string> name = null)
        {
            // Without a name function the raw prefab id is shown.
            string subject = name == null ? piece.Prefab : name(piece.Prefab);
            // Passes four args in a fixed order: subject, support, minimum support, margin. Each
            // reason text uses only the leading ones it needs, and string.Format ignores the extra
            // args, so below_margin is the one that reads {3}.
            return Safe(template(ReasonKey(piece.Reason)),
                subject, Num(piece.Support), Num(piece.MinSupport), Num(margin));
        }

        public static string Suggestion(
            StructureSuggestion suggestion, StructureReport report,
            Func<string, string> template, Func<string, string> name = null)
        {
            // Defaulting to identity lets every branch below call name unconditionally.
            if (name == null) name = x => x;
            // The weak piece is the one the suggestion is meant to help. If the report has no
            // result for that id, the id string itself is shown in its place.
            StructurePieceResult weak = report.Result(suggestion.ForPieceId);
            string weakName = weak == null ? suggestion.ForPieceId : name(weak.Prefab);
            // The format comes from the suggestion's own Key, not from SuggestionKey, so the
            // template must match the Kind that chooses the argument order below.
            string t = template(suggestion.Key);
            switch (suggestion.Kind)
            {
                // Argument order follows the upgrade_material text: {0} the current prefab, {1}
                // the replacement, {2} the piece being held.
                case StructureSuggestionKind.UpgradeMaterial:
                    return Safe(t, name(suggestion.Prefab), name(suggestion.ReplacementPrefab), weakName);
                // These texts name only the affected piece as {0}, so no prefab or position is
                // passed.
                case StructureSuggestionKind.AddRoof:
                case StructureSuggestionKind.AddWall:
                case StructureSuggestionKind.ShortenSpan:
                case StructureSuggestionKind.LevelTerrain:
                case StructureSuggestionKind.MoveFireplace:
                case StructureSuggestionKind.ReduceHeight:
                case StructureSuggestionKind.RemovePiece:
                    return Safe(t, weakName);
                // Follows the add_ground_support text: {0} the prefab to put down, {1} the piece
                // it goes under.
                case StructureSuggestionKind.AddSupportOnGround:
                    return Safe(t, name(suggestion.Prefab), weakName);
                // AddPillar, AddBeam, AddFoundation and any other kind take prefab, position and
                // weak piece as {0}, {1} and {2}, as the pillar, beam and foundation texts expect.
                default:
                    return Safe(t, name(suggestion.Prefab), Where(suggestion.Position), weakName);
            }
        }

        // The whole conclusion, bounded, for the player's own channel.
        public static string Report(
            StructureReport report, Func<string, string> template,
            Func<string, string> name = null, int limit = 900)
        {
            // Each section below is appended after a single space, so the report reads as one
            // paragraph of sentences.
            var sb = new System.Text.StringBuilder();
            // The verdict is passed through the template as well, so {0} in the header is the
            // verdict's text rather than its key. {1} is the piece count and {2} is the safety
            // margin.
            sb.Append(Safe(template("structure.report.head"),
                template(VerdictKeyOf(report)), report.Pieces.Count.ToString(CultureInfo.InvariantCulture),
                Num(report.SafetyMargin)));
            // The range check skips this line for a negative index, which the code treats as no
            // failing piece, or for any index past the end of Pieces.
            if (report.FirstFailingIndex >= 0 && report.FirstFailingIndex < report.Pieces.Count)
            {
                // The whole reason sentence built by Reason becomes the single {0} of first_fail.
                sb.Append(' ').Append(Safe(template("structure.report.first_fail"),
                    Reason(report.Pieces[report.FirstFailingIndex], report.SafetyMargin,
                        template, name)));
            }

            // The count caps the report at three suggestions in list order.
            int shown = 0;
            foreach (StructureSuggestion s in report.Suggestions)
            {
                // Post-increment compares the old value, so passes 0, 1 and 2 append and the
                // fourth iteration breaks.
                if (shown++ >= 3) break;
                sb.Append(' ').Append(Safe(template("structure.report.fix"),
                    Suggestion(s, report, template, name)));
            }

            // The total counts roofed plus rain-exposed pieces. With 5 roofed and 3 exposed, the
            // line reads "5 of 8".
            int woodTotal = report.RoofedPieces + report.RainExposedPieces;
            // The rain line appears only when at least one piece is exposed, so a fully roofed
            // build adds nothing here.
            if (woodTotal > 0 && report.RainExposedPieces > 0)
            {
                sb.Append(' ').Append(Safe(template("structure.report.rain"),
                    report.RoofedPieces.ToString(CultureInfo.InvariantCulture),
                    woodTotal.ToString(CultureInfo.InvariantCulture)));
            }

            // Each cost item is written as name, space and amount, and the items are joined with
            // ", ": for example "Wood 10, Stone 4". The name function is applied here too when
            // given.
            if (report.TotalCost.Count > 0)
            {
                sb.Append(' ').Append(Safe(template("structure.report.cost"),
                    string.Join(", ", System.Linq.Enumerable.Select(report.TotalCost,
                        c => (name == null ? c.Item : name(c.Item)) + " " +
                             c.Amount.ToString(CultureInfo.InvariantCulture)))));
            }

            // The length limit applies to the finished text, so the header, failing piece,
            // suggestions and cost all count toward it.
            string result = sb.ToString();
            // An over-long text keeps limit - 1 characters and adds one ellipsis character, so for
            // any limit of 2 or more the result is exactly limit long. With 900, that is 899 plus
            // "…".
            if (result.Length > limit)
                return result.Substring(0, Math.Max(1, limit - 1)) + "…";
            return result;
        }

        /// <summary>
        /// Thin wrapper, so the header line reads the verdict key the same way VerdictKey does.
        /// </summary>
        private static string VerdictKeyOf(StructureReport report)
        {
            return StructureTexts.VerdictKey(report.Verdict);
        }

        /// <summary>
        /// All builders format through here. A FormatException, from a bad placeholder or too few
        /// args, returns the template unformatted so the player still sees text. Other exceptions,
        /// such as a null format, are not caught.
        /// </summary>
        private static string Safe(string format, params object[] args)
        {
            try { return string.Format(CultureInfo.InvariantCulture, format, args); }
            catch (FormatException) { return format; }
        }

        /// <summary>
        /// Keys are unique. Index is built from this array with ToDictionary, which throws on a
        /// duplicate key and so makes the class fail to initialize. Each pair of texts is written
        /// for the argument order that its builder passes.
        /// </summary>
        public static readonly Entry[] All = new Entry[]
        {
            // ---- verdicts ----
            new Entry("structure.verdict.stable", "устойчиво", "stable"),
            new Entry("structure.verdict.unsafe", "ненадёжно", "unsafe"),
            new Entry("structure.verdict.collapses", "обрушится", "will collapse"),
            new Entry("structure.verdict.unknown", "не проверено", "unchecked"),

            // ---- reasons ----
            new Entry("structure.reason.none", "{0}: опоры достаточно.", "{0}: support is sufficient."),
            new Entry("structure.reason.floating", "{0}: висит в воздухе, ни земля, ни другие части её не держат.",
                "{0}: floats; neither the ground nor any other piece holds it."),
            new Entry("structure.reason.below_minimum", "{0}: опоры {1} при минимуме игры {2}; игра разрушит эту часть.",
                "{0}: support {1} is below the game's minimum {2}; the game will destroy this piece."),
            new Entry("structure.reason.below_margin",
                "{0}: опоры {1} при минимуме {2}; стоит, но запас меньше {3}×, нужна ещё опора.",
                "{0}: support {1} against minimum {2}; it stands but the reserve is under {3}x, it needs more support."),
            new Entry("structure.reason.unknown_prefab",
                "{0}: такой части нет в каталоге, устойчивость проверить нельзя.",
                "{0}: this piece is not in the catalog, so its stability cannot be checked."),
            new Entry("structure.reason.invalid_pose", "{0}: положение части задано неверно.",
                "{0}: the pose of the piece is invalid."),
            new Entry("structure.reason.ground_only",
                "{0}: эту часть можно ставить только на землю, а она не касается земли.",
                "{0}: this piece may only stand on the ground and it does not touch it."),
            new Entry("structure.reason.supporters_collapse", "{0}: упадёт вслед за частью, на которой держится.",
                "{0}: will fall together with the piece that holds it."),
            new Entry("structure.reason.needs_roof", "{0}: нужна крыша над этим местом.",
                "{0}: this place needs a roof."),
            new Entry("structure.reason.needs_open_sky", "{0}: над очагом нужен свободный проход для дыма.",
                "{0}: the hearth needs an open way for the smoke."),

            // ---- suggestions ----
            new Entry("structure.fix.add_pillar", "Добавь столб «{0}» в точке {1}, чтобы поддержать «{2}».",
                "Add the pillar \"{0}\" at {1} to hold \"{2}\"."),
            new Entry("structure.fix.add_beam", "Добавь балку «{0}» в точке {1}, чтобы соединить «{2}» с устойчивой частью.",
                "Add the beam \"{0}\" at {1} to tie \"{2}\" to a stable piece."),
            new Entry("structure.fix.add_foundation", "Добавь фундамент «{0}» в точке {1} под «{2}».",
                "Add the foundation \"{0}\" at {1} under \"{2}\"."),
            new Entry("structure.fix.upgrade_material", "Замени «{0}» на более прочный «{1}», чтобы удержать «{2}».",
                "Replace \"{0}\" with the stronger \"{1}\" to hold \"{2}\"."),
            new Entry("structure.fix.add_roof", "Добавь крышу над «{0}»: без неё дерево гниёт под дождём.",
                "Add a roof over \"{0}\": without it the wood rots in the rain."),
            new Entry("structure.fix.add_wall", "Добавь стену рядом с «{0}».", "Add a wall next to \"{0}\"."),
            new Entry("structure.fix.shorten_span", "Укороти пролёт у «{0}»: добавь опору с земли или сделай эту часть ближе к устойчивой.",
                "Shorten the span at \"{0}\": add a support from the ground or move this piece closer to a stable one."),
            new Entry("structure.fix.level_terrain",
                "Выровняй землю под «{0}» (нужно отдельное разрешение на изменение рельефа) или поставь фундамент.",
                "Level the ground under \"{0}\" (changing the terrain needs separate permission) or place a foundation."),
            new Entry("structure.fix.move_fireplace", "Передвинь очаг «{0}»: над ним должно быть свободное место.",
                "Move the hearth \"{0}\": it needs free space above."),
            new Entry("structure.fix.add_ground_support", "Поставь «{0}» на землю или на камень под «{1}».",
                "Put \"{0}\" on the ground or on a rock under \"{1}\"."),
            new Entry("structure.fix.reduce_height", "Сделай «{0}» ниже: выше опоры не хватает.",
                "Make \"{0}\" lower: support runs out higher up."),
            new Entry("structure.fix.remove_piece", "Убери «{0}»: достроить её устойчиво нельзя.",
                "Remove \"{0}\": it cannot be made stable."),

            // ---- facts (climate / shelter) ----
            new Entry("structure.fact.roof_missing",
                "{0}: над этой частью нет крыши, под дождём она теряет прочность до половины примерно за {1} ч дождя.",
                "{0}: this piece has no roof; in rain it wears down to half its health in about {1} h of rain."),
            new Entry("structure.fact.no_building_fall",
                "В мире включено «без обрушения»: игра не разрушает части без опоры, но это не доказывает, что постройка устойчива.",
                "The world has \"no building fall\": the game does not destroy unsupported pieces, which does not prove the build is stable."),
            new Entry("structure.fact.station_roof_ok", "{0}: над станцией есть крыша, укрытие {1}.",
                "{0}: the station has a roof, cover {1}."),
            new Entry("structure.fact.station_no_roof", "{0}: станции нужна крыша, над ней её нет.",
                "{0}: the station needs a roof and has none."),
            new Entry("structure.fact.station_exposed",
                "{0}: крыша есть, но укрытие слишком мало ({1}); игра требует не меньше 0.7.",
                "{0}: there is a roof but the cover is too small ({1}); the game needs at least 0.7."),
            new Entry("structure.fact.station_fire_ok", "{0}: рядом горит огонь.",
                "{0}: a fire burns nearby."),
            new Entry("structure.fact.station_no_fire", "{0}: станции нужен огонь рядом, его нет.",
                "{0}: the station needs a fire nearby and has none."),
            new Entry("structure.fact.bed_roof_ok", "{0}: над кроватью есть крыша, укрытие {1}.",
                "{0}: the bed has a roof, cover {1}."),
            new Entry("structure.fact.bed_no_roof", "{0}: над кроватью нет крыши, спать нельзя.",
                "{0}: the bed has no roof; it cannot be slept in."),
            new Entry("structure.fact.bed_exposed", "{0}: кровать слишком открыта ({1}); игра требует не меньше 0.8.",
                "{0}: the bed is too exposed ({1}); the game needs at least 0.8."),
            new Entry("structure.fact.bed_fire_ok", "{0}: у кровати есть тепло от огня.",
                "{0}: the bed is in the warmth of a fire."),
            new Entry("structure.fact.bed_no_fire", "{0}: рядом с кроватью нет огня.",
                "{0}: there is no fire near the bed."),
            new Entry("structure.fact.fire_blocked",
                "{0}: над очагом меньше полуметра свободного места, он гореть не будет.",
                "{0}: there is less than half a metre of free space above the hearth, so it will not burn."),
            new Entry("structure.fact.fire_clear", "{0}: над очагом достаточно места.",
                "{0}: there is enough room above the hearth."),
            new Entry("structure.fact.fire_rain_exposed", "{0}: очаг под открытым небом, в дождь он погаснет.",
                "{0}: the hearth is under open sky and goes out in rain."),
            new Entry("structure.fact.fire_wind_exposed",
                "{0}: очаг укрыт сверху, но открыт ветру ({1}); в сильный ветер он погаснет.",
                "{0}: the hearth is roofed but open to the wind ({1}); it goes out in strong wind."),
            new Entry("structure.fact.fire_covered", "{0}: очаг прикрыт от дождя и ветра.",
                "{0}: the hearth is sheltered from rain and wind."),
            new Entry("structure.fact.smoke_blocked", "{0}: дыму некуда подниматься, очаг не горит.",
                "{0}: the smoke has nowhere to rise, the hearth will not burn."),
            new Entry("structure.fact.smoke_clear", "{0}: дым выходит свободно.",
                "{0}: the smoke rises freely."),
            new Entry("structure.fact.shelter_ok", "Здесь есть укрытие: крыша и укрытие {0}.",
                "This is a shelter: a roof and cover {0}."),
            new Entry("structure.fact.shelter_open", "Укрытия нет: укрытие {0}, крыша есть не везде.",
                "This is no shelter: cover {0}, the roof is not everywhere."),
            new Entry("structure.fact.comfort", "Комфорт на этом месте: {0}.",
                "Comfort here: {0}."),
            new Entry("structure.fact.height", "Самая высокая точка постройки над землёй: {0} м.",
                "The highest point of the build above the ground: {0} m."),
            new Entry("structure.fact.terrain_gap",
                "{0}: под краем части до земли {1} м, дальше досягаемости игры (0.15 м); нужна опора или фундамент, либо выровнять землю.",
                "{0}: up to {1} m of air under an edge of the piece, beyond the game's reach (0.15 m); it needs a pile or a foundation, or the ground levelled."),
            new Entry("structure.fact.terrain_flush", "{0}: низ части лежит у земли.",
                "{0}: the underside of the piece lies at the ground."),

            // ---- cross-module report ----
            new Entry("structure.report.head",
                "Проверка устойчивости (расчёт по правилам игры, не подтверждение): {0}. Частей {1}, запас не меньше {2}×.",
                "Stability check (computed from the game's rules, not a confirmation): {0}. Pieces {1}, reserve at least {2}x."),
            new Entry("structure.report.first_fail", "Первая проблемная часть: {0}", "First problem piece: {0}"),
            new Entry("structure.report.fix", "Что добавить: {0}", "What to add: {0}"),
            new Entry("structure.report.rain",
                "Крыша есть у {0} из {1} деревянных частей; без крыши дерево теряет прочность в дождь.",
                "{0} of {1} wooden pieces have a roof; without one the wood wears down in the rain."),
            new Entry("structure.report.cost", "Материалы: {0}.", "Materials: {0}."),

            // ---- companion pre-place check ----
            new Entry("structure.check.refused", "Не ставлю часть «{0}»: {1}", "I do not place the piece \"{0}\": {1}"),
            new Entry("structure.check.ok",
                "Расчёт устойчивости для «{0}» допускает установку (опора {1}, минимум {2}); после установки сверю с игрой.",
                "The stability estimate for \"{0}\" allows placing it (support {1}, minimum {2}); I will compare it with the game after placing."),
            new Entry("structure.check.mismatch",
                "Игра показала опору {0} у «{1}», расчёт ждал {2}; дальше строю по значениям игры.",
                "The game shows support {0} for \"{1}\" where the estimate said {2}; I continue by the game's values."),
            new Entry("structure.check.real_unsafe",
                "Игра сообщает опору {0} у «{1}» при минимуме {2}; запас меньше {3}×, стройка остановлена до усиления.",
                "The game reports support {0} for \"{1}\" against minimum {2}; the reserve is under {3}x, building stopped until it is reinforced."),

            // ---- building care ----
            new Entry("structure.care.start", "Осматриваю свои постройки: частей на проверке {0}.",
                "Inspecting my builds: {0} pieces to check."),
            new Entry("structure.care.nothing", "Осмотрел постройки: чинить нечего.", "Inspected the builds: nothing to repair."),
            new Entry("structure.care.repaired", "Починено частей: {0} из {1}. Сначала несущие.",
                "Pieces repaired: {0} of {1}. Load-bearing first."),
            new Entry("structure.care.no_permission", "Ремонт построек мне не разрешён (вкладка прав).",
                "Repairing builds is not allowed to me (permissions tab)."),
            new Entry("structure.care.no_hammer", "Для ремонта нужен исправный молоток в руках.",
                "Repair needs a working hammer in hand."),
            new Entry("structure.care.too_far", "Часть «{0}» слишком далеко для ремонта.",
                "The piece \"{0}\" is too far to repair."),
            new Entry("structure.care.budget", "Остановился по пределу ремонта за обход ({0}); остальное в следующий раз.",
                "Stopped at the repair limit per round ({0}); the rest next time."),
            new Entry("structure.care.danger", "Ремонт отложен: рядом опасность или плохие условия.",
                "Repair postponed: danger or bad conditions nearby."),
            new Entry("structure.care.rotting", "Без крыши гниёт частей: {0}. Нужна крыша или навес.",
                "Pieces rotting without a roof: {0}. A roof or an overhang is needed."),
            new Entry("structure.care.weak", "Несущих частей с малым запасом: {0}. Нужна дополнительная опора.",
                "Load-bearing pieces with a small reserve: {0}. They need extra support."),
            new Entry("structure.care.walking", "Иду с молотком к повреждённой части «{0}».",
                "Walking with the hammer to the damaged piece \"{0}\"."),
            new Entry("structure.care.out_of_reach",
                "Повреждённых частей дальше, чем дотягивается молоток: {0}. Поставь меня охранять базу — обойду и починю.",
                "Damaged pieces beyond the hammer's reach: {0}. Set me to guard the base and I will walk round and repair them."),
        };

        /// <summary>
        /// Static initializers run in textual order, so All is already filled when this runs.
        /// Moving this field above All would hand ToDictionary a null array. Keys compare
        /// ordinally, so case and culture never affect lookups.
        /// </summary>
        private static readonly Dictionary<string, Entry> Index =
            System.Linq.Enumerable.ToDictionary(All, e => e.Key, StringComparer.Ordinal);
    }
}
