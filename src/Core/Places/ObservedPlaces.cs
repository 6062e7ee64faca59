/*
 * Builds and reads a journal of places a companion has noticed, using only plain data and the
 * journal book, with no game types involved. Scan asks an IPlaceSightSource for sightings around a
 * position, filters and merges them, and records the nearest seen groups into an
 * ObservedPlaceBook. When the gather is judged complete, it then checks older nearby entries for
 * disappearance. ObservedPlaceSummary turns the same book into chat text ordered by state and
 * distance, and ObservedPlaceSurveyFindings counts the companion's own entries inside a time
 * window. All user-facing wording comes from the CoreLine constants in ObservedPlaceTexts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    /// <summary>
    /// Локализуемые подписи журнала; CoreText.Collect собирает их в <see cref="All"/>.
    /// </summary>
    public static class ObservedPlaceTexts
    {
        /// <summary>
        /// Each CoreLine pairs a key with Russian and English text; the Kind lines name place
        /// categories, and the Detail lines below name the specific object within a category.
        /// </summary>
        public static readonly CoreLine KindBerryBush = new CoreLine("core.place.kind.berrybush", "Ягодный куст", "Berry bush");
        public static readonly CoreLine KindPlant = new CoreLine("core.place.kind.plant", "Растение/подбираемое", "Plant / pickable");
        public static readonly CoreLine KindFlint = new CoreLine("core.place.kind.flint", "Кремень", "Flint");
        public static readonly CoreLine KindStone = new CoreLine("core.place.kind.stone", "Камень", "Stone");
        public static readonly CoreLine KindTrees = new CoreLine("core.place.kind.trees", "Деревья", "Trees");
        public static readonly CoreLine KindCopperOre = new CoreLine("core.place.kind.copperore", "Медная руда", "Copper ore");
        public static readonly CoreLine KindIronScrap = new CoreLine("core.place.kind.ironscrap", "Железный лом", "Scrap metal");
        public static readonly CoreLine KindOre = new CoreLine("core.place.kind.ore", "Руда", "Ore");
        public static readonly CoreLine KindDungeon = new CoreLine("core.place.kind.dungeon", "Вход в подземелье", "Dungeon entrance");
        public static readonly CoreLine KindDanger = new CoreLine("core.place.kind.danger", "Опасность", "Danger");
        public static readonly CoreLine KindWater = new CoreLine("core.place.kind.water", "Вода", "Water");
        public static readonly CoreLine KindCamp = new CoreLine("core.place.kind.camp", "Лагерь", "Camp");
        public static readonly CoreLine KindPlace = new CoreLine("core.place.kind.place", "Место", "Place");

        public static readonly CoreLine DetailRaspberry = new CoreLine("core.place.detail.raspberry", "малина", "raspberry");
        public static readonly CoreLine DetailBlueberries = new CoreLine("core.place.detail.blueberries", "черника", "blueberries");
        public static readonly CoreLine DetailCloudberry = new CoreLine("core.place.detail.cloudberry", "морошка", "cloudberry");
        public static readonly CoreLine DetailMushroom = new CoreLine("core.place.detail.mushroom", "гриб", "mushroom");
        public static readonly CoreLine DetailMushroomYellow = new CoreLine("core.place.detail.mushroomyellow", "жёлтый гриб", "yellow mushroom");
        public static readonly CoreLine DetailDandelion = new CoreLine("core.place.detail.dandelion", "одуванчик", "dandelion");
        public static readonly CoreLine DetailThistle = new CoreLine("core.place.detail.thistle", "чертополох", "thistle");
        public static readonly CoreLine DetailCopper = new CoreLine("core.place.detail.copper", "медь", "copper");
        public static readonly CoreLine DetailIronScrap = new CoreLine("core.place.detail.ironscrap", "железный лом", "scrap metal");
        public static readonly CoreLine DetailTin = new CoreLine("core.place.detail.tin", "олово", "tin");
        public static readonly CoreLine DetailSilver = new CoreLine("core.place.detail.silver", "серебро", "silver");
        public static readonly CoreLine DetailStone = new CoreLine("core.place.detail.stone", "камень", "stone");
        public static readonly CoreLine DetailFlint = new CoreLine("core.place.detail.flint", "кремень", "flint");
        public static readonly CoreLine DetailSkeleton = new CoreLine("core.place.detail.skeleton", "скелет", "skeleton");
        public static readonly CoreLine DetailTroll = new CoreLine("core.place.detail.troll", "тролль", "troll");
        public static readonly CoreLine DetailGreydwarf = new CoreLine("core.place.detail.greydwarf", "серый карлик", "greydwarf");
        public static readonly CoreLine DetailDraugr = new CoreLine("core.place.detail.draugr", "драугр", "draugr");
        public static readonly CoreLine DetailBlob = new CoreLine("core.place.detail.blob", "слизень", "blob");
        public static readonly CoreLine DetailWolf = new CoreLine("core.place.detail.wolf", "волк", "wolf");
        public static readonly CoreLine DetailBossAltar = new CoreLine("core.place.detail.bossaltar", "алтарь босса", "boss altar");
        public static readonly CoreLine DetailGreydwarfNest = new CoreLine("core.place.detail.greydwarfnest", "гнездо грейдвергов", "greydwarf nest");
        public static readonly CoreLine DetailDraugrPile = new CoreLine("core.place.detail.draugrpile", "гнездо драугров", "draugr pile");
        public static readonly CoreLine DetailBonePile = new CoreLine("core.place.detail.bonepile", "груда костей (скелеты)", "bone pile (skeletons)");
        public static readonly CoreLine DetailEnemyCamp = new CoreLine("core.place.detail.enemycamp", "лагерь врагов", "enemy camp");

        /// <summary>
        /// The {0} placeholder receives the observation radius; Build fills it with 28, the same
        /// value Scan uses as its gather radius.
        /// </summary>
        public static readonly CoreLine NoDangers = new CoreLine(
            "core.place.sum.nodangers",
            "Опасных мест пока не записано. Это не значит, что их нет: я отмечаю только то, что реально видел рядом с собой (до {0} м).",
            "No dangerous places are recorded yet. That does not mean there are none: I mark only what I really saw near me (within {0} m).");
        public static readonly CoreLine NoResources = new CoreLine(
            "core.place.sum.noresources",
            "Ресурсных мест пока не записано: я отмечаю только то, что реально видел рядом с собой (до {0} м).",
            "No resource places are recorded yet: I mark only what I really saw near me (within {0} m).");
        /// <summary>
        /// SeenDangers and FoundPlaces take the number of listed entries; Stale takes the count of
        /// entries that are not both Current and Present.
        /// </summary>
        public static readonly CoreLine SeenDangers = new CoreLine("core.place.sum.seendangers", "Замеченные опасности: {0}.", "Dangers noticed: {0}.");
        public static readonly CoreLine FoundPlaces = new CoreLine("core.place.sum.foundplaces", "Найденные места: {0}.", "Places found: {0}.");
        public static readonly CoreLine Stale = new CoreLine("core.place.sum.stale", "Требуют перепроверки или отмечены как исчерпанные: {0}.", "Need a recheck or are marked as depleted: {0}.");
        public static readonly CoreLine More = new CoreLine("core.place.sum.more", "…и ещё {0} записей.", "…and {0} more entries.");
        public static readonly CoreLine SourceNote = new CoreLine("core.place.sum.sourcenote", "Источник каждой записи указан; старые наблюдения я не выдаю за текущие.", "The source of every entry is given; I do not pass old observations off as current.");
        public static readonly CoreLine Evicted = new CoreLine("core.place.sum.evicted", "Из-за лимита журнала вытеснено старых записей: {0}.", "Because of the journal limit, old entries were dropped: {0}.");

        /// <summary>
        /// Distance takes metres rounded to an integer; OnCompass takes a sector label produced by
        /// Compass.
        /// </summary>
        public static readonly CoreLine Distance = new CoreLine("core.place.line.distance", "{0} м", "{0} m");
        public static readonly CoreLine OnCompass = new CoreLine("core.place.line.oncompass", "на {0}", "to the {0}");
        public static readonly CoreLine SeenPersonally = new CoreLine("core.place.line.seen", "видел лично", "seen in person");
        public static readonly CoreLine FromPlayer = new CoreLine("core.place.line.fromplayer", "получено от игрока", "received from the player");
        public static readonly CoreLine TemporaryNote = new CoreLine("core.place.line.temporary", "(временное наблюдение)", "(temporary observation)");
        public static readonly CoreLine StateGone = new CoreLine("core.place.state.gone", "при осмотре на месте не найдено", "not found there when I looked");
        public static readonly CoreLine StateCurrent = new CoreLine("core.place.state.current", "актуально", "current");
        public static readonly CoreLine StateRecheck = new CoreLine("core.place.state.recheck", "нужно перепроверить", "needs a recheck");
        public static readonly CoreLine StateVeryOld = new CoreLine("core.place.state.veryold", "очень давно, нужно перепроверить", "very long ago, needs a recheck");
        public static readonly CoreLine StateDepleted = new CoreLine("core.place.state.depleted", "при осмотре было исчерпано", "was depleted when I looked");
        public static readonly CoreLine StateDepletedOld = new CoreLine("core.place.state.depletedold", "было исчерпано, нужно перепроверить", "was depleted, needs a recheck");
        /// <summary>
        /// The age lines are chosen by Age using thresholds of 30 seconds, one hour and 48 hours.
        /// </summary>
        public static readonly CoreLine AgeNow = new CoreLine("core.place.age.now", "только что", "just now");
        public static readonly CoreLine AgeMinutes = new CoreLine("core.place.age.minutes", "{0} мин назад", "{0} min ago");
        public static readonly CoreLine AgeHours = new CoreLine("core.place.age.hours", "{0} ч назад", "{0} h ago");
        public static readonly CoreLine AgeDays = new CoreLine("core.place.age.days", "{0} сут назад", "{0} d ago");
        /// <summary>
        /// The order N, NE, E, SE, S, SW, W, NW matters, because Compass places these clockwise in
        /// an array indexed by 45-degree sector.
        /// </summary>
        public static readonly CoreLine CompassN = new CoreLine("core.place.compass.n", "С", "N");
        public static readonly CoreLine CompassNE = new CoreLine("core.place.compass.ne", "СВ", "NE");
        public static readonly CoreLine CompassE = new CoreLine("core.place.compass.e", "В", "E");
        public static readonly CoreLine CompassSE = new CoreLine("core.place.compass.se", "ЮВ", "SE");
        public static readonly CoreLine CompassS = new CoreLine("core.place.compass.s", "Ю", "S");
        public static readonly CoreLine CompassSW = new CoreLine("core.place.compass.sw", "ЮЗ", "SW");
        public static readonly CoreLine CompassW = new CoreLine("core.place.compass.w", "З", "W");
        public static readonly CoreLine CompassNW = new CoreLine("core.place.compass.nw", "СЗ", "NW");

        /// <summary>
        /// ShareReport uses these lines: None for an empty pending list, Head for the new/updated
        /// counts, More for entries beyond six, and Note always at the end.
        /// </summary>
        public static readonly CoreLine ShareNone = new CoreLine("core.place.share.none", "Новых меток и обновлений нет.", "There are no new marks or updates.");
        public static readonly CoreLine ShareHead = new CoreLine(
            "core.place.share.head",
            "Метки наблюдений: новых {0}, обновлённых {1}.",
            "Observation marks: {0} new, {1} updated.");
        public static readonly CoreLine ShareMore = new CoreLine("core.place.share.more", "…и ещё {0}.", "…and {0} more.");
        public static readonly CoreLine ShareNote = new CoreLine(
            "core.place.share.note",
            "На твою карту пины не добавлялись: полный список — в «Покажи найденные ресурсы / опасные места».",
            "No pins were added to your map: the full list is under \"show the resources you found\" / \"show dangerous places\".");

        public static readonly CoreLine NewFinds = new CoreLine(
            "core.place.finds.new",
            "Новое: {0}.",
            "New: {0}.");

        /// <summary>
        /// Static field initializers run in textual order, so this field must stay last; any line
        /// declared after it would still be null when Collect runs.
        /// </summary>
        public static readonly CoreLine[] All = CoreText.Collect(typeof(ObservedPlaceTexts));
    }

    /// <summary>Итог одного прохода наблюдения — только числа для отладки.</summary>
    public struct PlaceScanReport
    {
        /// <summary>
        /// Candidates is the raw count returned by the source, and the Dropped counters explain why
        /// sightings were excluded. DroppedHidden sightings are still kept for grouping and
        /// reinspection; they just cannot start a recorded group on their own.
        /// </summary>
        public int Candidates;
        public int DroppedFar;
        public int DroppedUnloaded;
        public int DroppedHidden;
        public int DroppedInvalid;
        /// <summary>
        /// GroupsRecorded counts groups passed to the book (at most 32 per scan), and
        /// RecordCapDeferred counts seen groups skipped past that cap.
        /// </summary>
        public int GroupsRecorded;
        public int RecordCapDeferred;
        public int Added;
        public int Refreshed;
        public int Upgraded;
        public int Unchanged;
        public int Rejected;
        public int MarkedGone;
        /// <summary>
        /// GatherComplete is true only when the source reported completeness and returned fewer
        /// than 192 sightings. MaterialChange is true when the book's MaterialVersion moved during
        /// the scan.
        /// </summary>
        public bool GatherComplete;
        public bool MaterialChange;

        /// <summary>
        /// Unchanged and Rejected outcomes do not count as a change.
        /// </summary>
        public bool Changed { get { return Added + Refreshed + Upgraded + MarkedGone > 0; } }
    }

    /// <summary>
    /// Чистое ядро наблюдательного журнала: разбор кандидатов, группировка, запись, сверка.
    /// Не знает ни о BepInEx, ни о Valheim (контракт Core).
    /// </summary>
    public static class PlaceObserverEngine
    {
        /// <summary>
        /// Runs one observation pass in a fixed order: gather, filter, sort by distance, group,
        /// record the nearest seen groups, then optionally reinspect. It returns counters only, and
        /// the book carries all lasting effects.
        /// </summary>
        public static PlaceScanReport Scan(IPlaceSightSource source, ObservedPlaceBook book, float x, float y, float z, long nowTicks)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (book == null) throw new ArgumentNullException("book");
            PlaceScanReport report = new PlaceScanReport();
            // An invalid origin or a negative time returns an all-zero report before the source is
            // queried, so GatherComplete stays false and nothing is reinspected.
            if (!ObservedPlaceRules.ValidPosition(x, y, z) || nowTicks < 0) return report;

            long materialBefore = book.MaterialVersion;
            // The same 28 m limit is passed to Gather and applied again below, so the source's own
            // radius check does not have to be exact.
            float gatherRadius = 28f;
            const int gatherCapacity = 192;
            List<PlaceSighting> raw = new List<PlaceSighting>(32);
            report.GatherComplete = source.Gather(x, y, z, gatherRadius, gatherCapacity, raw);
            report.Candidates = raw.Count;

            List<Candidate> candidates = new List<Candidate>(raw.Count);
            foreach (PlaceSighting sighting in raw)
            {
                // A Gone sighting is rejected because a source can only report what is there;
                // disappearance is decided solely by Reinspect.
                if (!ObservedPlaceRules.ValidKind(sighting.Kind)
                    || sighting.Quantity < 1
                    || !ObservedPlaceRules.ValidPosition(sighting.X, sighting.Y, sighting.Z)
                    || sighting.Condition == ObservedPlaceCondition.Gone
                    || !ObservedPlaceRules.ValidCondition(sighting.Condition))
                {
                    report.DroppedInvalid++;
                    continue;
                }

                float dx = sighting.X - x;
                float dy = sighting.Y - y;
                float dz = sighting.Z - z;
                // The cut-off uses full 3D distance, while grouping, matching and the summary
                // measure distance only on X and Z.
                float distance = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (distance > gatherRadius)
                {
                    report.DroppedFar++;
                    continue;
                }
                // The distance test runs first, so a far sighting that is also unloaded is counted
                // as DroppedFar rather than DroppedUnloaded.
                if (!sighting.Loaded)
                {
                    report.DroppedUnloaded++;
                    continue;
                }

                PlaceSighting normalized = sighting;
                normalized.Detail = ObservedPlaceRules.SanitizeDetail(sighting.Detail);
                // Anything within 2.5 m counts as seen even if the source says it is not visible.
                // For example, a sighting at 2.0 m with Visible false is still recorded.
                bool visible = sighting.Visible || distance <= 2.5f;
                if (!visible) report.DroppedHidden++;
                candidates.Add(new Candidate(normalized, distance, visible));
            }

            // Заполненный до предела сбор мог быть усечён: отсутствие в нём не доказывает исчезновения.
            if (raw.Count >= gatherCapacity) report.GatherComplete = false;
            // Sorting nearest first means each group is seeded by its nearest member. The second
            // sort is needed because grouping can move a group's position and distance to a seen
            // member.
            candidates.Sort(delegate (Candidate a, Candidate b) { return a.Distance.CompareTo(b.Distance); });
            List<Candidate> grouped = Group(candidates);
            grouped.Sort(delegate (Candidate a, Candidate b) { return a.Distance.CompareTo(b.Distance); });

            int recorded = 0;
            foreach (Candidate candidate in grouped)
            {
                // A group counts as seen if any merged member was seen, so hidden sightings can
                // add to the quantity of a visible group.
                if (!candidate.Seen) continue;
                PlaceSighting sighting = candidate.Sighting;
                // Groves with fewer than 5 trees are skipped here without using up one of the 32
                // recording slots.
                if (sighting.Kind == ObservedPlaceKind.TreeGrove && sighting.Quantity < 5)
                    continue;
                // Because of the sort, the 32 nearest seen groups are recorded and farther ones
                // wait for a later scan.
                if (recorded >= 32)
                {
                    report.RecordCapDeferred++;
                    continue;
                }
                recorded++;
                byte confidence = ObservedPlaceRules.ConfidenceFor(ObservedPlaceSource.ObservedByNpc, candidate.Distance);
                // The change kind returned by Record only feeds the counters; the resulting place
                // is discarded.
                ObservedPlaceChange change = book.Record(sighting, ObservedPlaceSource.ObservedByNpc, confidence, nowTicks, out ObservedPlace _);
                switch (change)
                {
                    case ObservedPlaceChange.Added: report.Added++; break;
                    case ObservedPlaceChange.Refreshed: report.Refreshed++; break;
                    case ObservedPlaceChange.Upgraded: report.Upgraded++; break;
                    case ObservedPlaceChange.Unchanged: report.Unchanged++; break;
                    default: report.Rejected++; break;
                }
            }
            report.GroupsRecorded = recorded;

            // Disappearance is only checked after a complete gather; a truncated or partial gather
            // could leave out things that are still present.
            if (report.GatherComplete)
                report.MarkedGone = Reinspect(source, book, grouped, x, z, nowTicks);

            report.MaterialChange = book.MaterialVersion != materialBefore;
            return report;
        }

        /// <summary>
        /// Объединяет близкие обнаружения одного вида; обнаружения с идентификатором объекта не смешиваются.
        /// Группа берёт координаты ближайшего видимого обнаружения.
        /// </summary>
        private static List<Candidate> Group(List<Candidate> nearestFirst)
        {
            // Each candidate is compared with the groups found so far, in order, and joins the
            // first one that matches. Candidates carrying an object id always form their own group
            // and never absorb others.
            List<Candidate> groups = new List<Candidate>(nearestFirst.Count);
            foreach (Candidate candidate in nearestFirst)
            {
                if (candidate.Sighting.HasObjectId) { groups.Add(candidate); continue; }
                float radius = ObservedPlaceRules.ClusterRadius(candidate.Sighting.Kind);
                bool distinguishesDetail = ObservedPlaceRules.DetailSeparatesPlaces(candidate.Sighting.Kind);
                int target = -1;
                for (int i = 0; i < groups.Count; i++)
                {
                    Candidate existing = groups[i];
                    if (existing.Sighting.HasObjectId || existing.Sighting.Kind != candidate.Sighting.Kind) continue;
                    if (distinguishesDetail && !string.Equals(
                            existing.Sighting.Detail,
                            candidate.Sighting.Detail,
                            StringComparison.Ordinal)) continue;
                    float dx = existing.Sighting.X - candidate.Sighting.X;
                    float dz = existing.Sighting.Z - candidate.Sighting.Z;
                    // Closeness is tested against the group's current position, which is its seed
                    // or the first seen member that replaced a hidden seed.
                    if (dx * dx + dz * dz > radius * radius) continue;
                    target = i;
                    break;
                }
                if (target < 0) { groups.Add(candidate); continue; }
                Candidate group = groups[target];
                long combined = (long)group.Sighting.Quantity + candidate.Sighting.Quantity;
                // Combined quantity saturates at 65535; for example, 65000 + 1000 becomes 65535
                // instead of overflowing the int cast.
                group.Sighting.Quantity = (int)Math.Min(combined, 65535L);
                group.Seen |= candidate.Seen;
                // groups[target] still holds the pre-merge copy, so this branch runs only when a
                // seen candidate joins a group that had no seen member yet. The group then takes
                // that candidate's coordinates, which is the nearest seen one because input is
                // nearest-first.
                if (candidate.Seen && !groups[target].Seen) { group.Sighting.X = candidate.Sighting.X; group.Sighting.Y = candidate.Sighting.Y; group.Sighting.Z = candidate.Sighting.Z; group.Distance = candidate.Distance; }
                // Candidate is a struct, so the modified copy must be written back or the merge
                // would be lost.
                groups[target] = group;
            }
            return groups;
        }

        /// <summary>
        /// Returns how many book entries were newly marked Gone. An entry is marked only if it was
        /// observed by the companion, is not already Gone, and was last observed before nowTicks.
        /// Its kind must also be one that can vanish, no present candidate may match it, and the
        /// source must confirm the spot can be inspected.
        /// </summary>
        private static int Reinspect(
            IPlaceSightSource source,
            ObservedPlaceBook book,
            List<Candidate> present,
            float x,
            float z,
            long nowTicks)
        {
            List<ObservedPlace> near = new List<ObservedPlace>();
            // Candidate entries come from the book's CollectNear around the scan origin with the
            // value 5f.
            book.CollectNear(x, z, 5f, near);
            int gone = 0;
            foreach (ObservedPlace place in near)
            {
                if (place.Source != ObservedPlaceSource.ObservedByNpc) continue;
                if (place.Condition == ObservedPlaceCondition.Gone) continue;
                if (place.LastObservedTicks >= nowTicks) continue; // только что записанное не сверяется
                if (!CanBeAbsent(place.Kind)) continue;
                // The present list includes hidden and unrecorded candidates, so anything the
                // source still reports at the spot keeps its entry alive.
                if (Matches(place, present)) continue;
                if (!source.CanInspectSpot(place.X, place.Y, place.Z)) continue;
                if (book.MarkGone(place.Id, nowTicks)) gone++;
            }
            return gone;
        }

        /// <summary>Может ли место этого вида быть отмечено исчезнувшим, если при осмотре его не нашли.</summary>
        public static bool CanBeAbsent(ObservedPlaceKind kind)
        {
            return kind != ObservedPlaceKind.Water
                && kind != ObservedPlaceKind.DungeonEntrance
                && kind != ObservedPlaceKind.Camp
                && ObservedPlaceRules.ValidKind(kind);
        }

        /// <summary>
        /// Записанное место подтверждает кандидат того же вида: с идентификатором — тот же владелец и id,
        /// иначе — та же подробность (где она различает места) и близость; мелкая роща не подтверждает лес.
        /// </summary>
        private static bool Matches(ObservedPlace place, List<Candidate> present)
        {
            // One metre of slack over the cluster radius is allowed. For example, if ClusterRadius
            // returned 6, a sighting up to 7 m away on X/Z would confirm the place.
            float radius = ObservedPlaceRules.ClusterRadius(place.Kind) + 1f;
            bool distinguishesDetail = ObservedPlaceRules.DetailSeparatesPlaces(place.Kind);
            foreach (Candidate seen in present)
            {
                PlaceSighting sighting = seen.Sighting;
                if (sighting.Kind != place.Kind) continue;
                // When both sides carry object ids, the id pair alone decides. If only one side
                // has an id, the check falls through to detail and proximity.
                if (sighting.HasObjectId && place.HasObjectId)
                {
                    if (sighting.ObjectUser != place.ObjectUser || sighting.ObjectId != place.ObjectId) continue;
                    return true;
                }
                if (distinguishesDetail && !string.Equals(sighting.Detail, place.Detail, StringComparison.Ordinal))
                    continue;
                if (sighting.Kind == ObservedPlaceKind.TreeGrove
                    && sighting.Quantity < 5) continue;
                float dx = sighting.X - place.X;
                float dz = sighting.Z - place.Z;
                if (dx * dx + dz * dz <= radius * radius) return true;
            }
            return false;
        }

        /// <summary>
        /// A value type, so code that changes a Candidate taken from a list must store it back.
        /// </summary>
        private struct Candidate
        {
            internal PlaceSighting Sighting;
            internal float Distance;
            internal bool Seen;

            internal Candidate(PlaceSighting sighting, float distance, bool seen)
            {
                Sighting = sighting;
                Distance = distance;
                Seen = seen;
            }
        }
    }

    /// <summary>
    /// Сводка журнала для разговора: вид, расстояние, направление, возраст и состояние, без координат.
    /// </summary>
    public static class ObservedPlaceSummary
    {
        /// <summary>Сколько наблюдений перечисляется; остальное свёрнуто счётчиком.</summary>
        public const int MaximumLines = 10;

        /// <summary>
        /// Resources lists every kind except Danger, and Dangers lists only Danger; both share
        /// Build.
        /// </summary>
        public static string Resources(ObservedPlaceBook book, float originX, float originZ, long nowTicks)
        {
            return Build(book, originX, originZ, nowTicks, false);
        }

        public static string Dangers(ObservedPlaceBook book, float originX, float originZ, long nowTicks)
        {
            return Build(book, originX, originZ, nowTicks, true);
        }

        private static string Build(ObservedPlaceBook book, float ox, float oz, long now, bool danger)
        {
            // A null book is treated as empty and produces the "nothing recorded" text without an
            // eviction note.
            List<ObservedPlace> shown = new List<ObservedPlace>();
            if (book != null)
                foreach (ObservedPlace place in book.Places)
                    if ((place.Kind == ObservedPlaceKind.Danger) == danger) shown.Add(place);

            StringBuilder text = new StringBuilder();
            if (shown.Count == 0)
            {
                text.Append(CoreText.Format(
                    danger ? ObservedPlaceTexts.NoDangers : ObservedPlaceTexts.NoResources,
                    28f.ToString("0", CultureInfo.InvariantCulture)));
                AppendEvicted(text, book);
                return text.ToString();
            }

            shown.Sort(delegate (ObservedPlace a, ObservedPlace b) { return Compare(a, b, ox, oz, now); });
            int stale = 0;
            // Depleted or Gone entries count as stale even when their freshness is Current.
            foreach (ObservedPlace place in shown)
                if (ObservedPlaceRules.Assess(place, now) != ObservedPlaceFreshness.Current ||
                    place.Condition != ObservedPlaceCondition.Present) stale++;

            text.Append(CoreText.Format(danger ? ObservedPlaceTexts.SeenDangers : ObservedPlaceTexts.FoundPlaces, shown.Count)).Append(' ');
            if (stale > 0) text.Append(CoreText.Format(ObservedPlaceTexts.Stale, stale)).Append(' ');
            // At most MaximumLines entries are described; for example, 14 entries give 10 lines
            // followed by "…and 4 more entries."
            int count = Math.Min(MaximumLines, shown.Count);
            for (int i = 0; i < count; i++)
                text.Append('\n').Append(Describe(shown[i], ox, oz, now));
            if (shown.Count > count) text.Append('\n').Append(CoreText.Format(ObservedPlaceTexts.More, shown.Count - count));
            text.Append('\n').Append(CoreText.Text(ObservedPlaceTexts.SourceNote));
            AppendEvicted(text, book);
            return text.ToString();
        }

        private static void AppendEvicted(StringBuilder text, ObservedPlaceBook book)
        {
            // The eviction note is appended after a space to whatever text precedes it, whether or
            // not there are any entries.
            if (book != null && book.EvictedTotal > 0)
                text.Append(' ').Append(CoreText.Format(ObservedPlaceTexts.Evicted, book.EvictedTotal));
        }

        /// <summary>
        /// Сначала актуальное, затем исчерпанное, требующее перепроверки, очень старое и в конце исчезнувшее;
        /// внутри одного ранга — ближнее.
        /// </summary>
        private static int Compare(ObservedPlace a, ObservedPlace b, float ox, float oz, long now)
        {
            // Ties in rank are broken by horizontal distance from the origin, nearest first.
            int rankA = Rank(a, now);
            int rankB = Rank(b, now);
            if (rankA != rankB) return rankA.CompareTo(rankB);
            return DistanceXZ(a, ox, oz).CompareTo(DistanceXZ(b, ox, oz));
        }

        /// <summary>
        /// Gone ranks 4, NeedsRecheck 2, Old 3, and other entries 1 if Depleted or 0 otherwise. A
        /// Depleted entry that needs a recheck therefore ranks 2, not 1.
        /// </summary>
        private static int Rank(ObservedPlace place, long now)
        {
            if (place.Condition == ObservedPlaceCondition.Gone) return 4;
            if (ObservedPlaceRules.Assess(place, now) == ObservedPlaceFreshness.NeedsRecheck) return 2;
            if (ObservedPlaceRules.Assess(place, now) == ObservedPlaceFreshness.Old) return 3;
            return place.Condition == ObservedPlaceCondition.Depleted ? 1 : 0;
        }

        /// <summary>
        /// Height is ignored, so a place directly above or below the origin reads as 0 m.
        /// </summary>
        public static float DistanceXZ(ObservedPlace place, float ox, float oz)
        {
            float dx = place.X - ox;
            float dz = place.Z - oz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Одна строка: вид и подробность, расстояние и грубое направление, возраст, состояние.</summary>
        public static string Describe(ObservedPlace place, float ox, float oz, long now)
        {
            // The parenthesis appears only when there is a detail label or a count to show. Counts
            // are shown just for Danger and TreeGrove with quantity above 1; for example, a detail
            // label "troll" with quantity 3 gives "(troll ×3)", and an empty detail gives "(×3)".
            StringBuilder line = new StringBuilder("• ").Append(ObservedPlaceRules.KindLabel(place.Kind));
            string detail = ObservedPlaceRules.DetailLabel(place.Kind, place.Detail);
            bool listCount = place.Quantity > 1
                && (place.Kind == ObservedPlaceKind.Danger || place.Kind == ObservedPlaceKind.TreeGrove);
            if (detail.Length > 0 || listCount)
            {
                line.Append(" (").Append(detail);
                if (listCount) line.Append(detail.Length > 0 ? " ×" : "×").Append(place.Quantity);
                line.Append(')');
            }
            float distance = DistanceXZ(place, ox, oz);
            line.Append(": ").Append(CoreText.Format(ObservedPlaceTexts.Distance, ((int)Math.Round(distance)).ToString(CultureInfo.InvariantCulture)));
            // No direction is given under 3 m, where a bearing would mean little.
            if (distance >= 3f)
                line.Append(' ').Append(CoreText.Format(ObservedPlaceTexts.OnCompass, Compass(place.X - ox, place.Z - oz)));
            line.Append(" — ").Append(CoreText.Text(place.Source == ObservedPlaceSource.ObservedByNpc
                ? ObservedPlaceTexts.SeenPersonally : ObservedPlaceTexts.FromPlayer));
            line.Append(", ").Append(Age(ObservedPlaceRules.AgeTicks(place, now)));
            line.Append(", ").Append(State(place, now));
            // The temporary note is left off Gone entries, whose state text already covers them.
            if (place.Persistence == ObservedPlacePersistence.Transient && place.Condition != ObservedPlaceCondition.Gone)
                line.Append(' ').Append(CoreText.Text(ObservedPlaceTexts.TemporaryNote));
            return line.Append('.').ToString();
        }

        /// <summary>
        /// Gone overrides everything else. Depleted picks between two lines depending on whether
        /// freshness is Current. Otherwise, any freshness other than NeedsRecheck or Current reads
        /// as very old.
        /// </summary>
        private static string State(ObservedPlace place, long now)
        {
            if (place.Condition == ObservedPlaceCondition.Gone)
                return CoreText.Text(ObservedPlaceTexts.StateGone);
            ObservedPlaceFreshness freshness = ObservedPlaceRules.Assess(place, now);
            string age = CoreText.Text(freshness == ObservedPlaceFreshness.NeedsRecheck ? ObservedPlaceTexts.StateRecheck
                : freshness == ObservedPlaceFreshness.Current ? ObservedPlaceTexts.StateCurrent
                : ObservedPlaceTexts.StateVeryOld);
            if (place.Condition == ObservedPlaceCondition.Depleted)
                return CoreText.Text(freshness == ObservedPlaceFreshness.Current
                    ? ObservedPlaceTexts.StateDepleted : ObservedPlaceTexts.StateDepletedOld);
            return age;
        }

        /// <summary>
        /// Ticks become whole seconds by truncation. Minutes are rounded with a floor of 1, so 30 s
        /// gives 1 min and 3599 s gives 60 min. Hours are truncated, so 172799 s gives 47 h, and
        /// days start at 48 h. Negative ages fall into "just now".
        /// </summary>
        public static string Age(long ticks)
        {
            long seconds = ticks / TimeSpan.TicksPerSecond;
            if (seconds < 30) return CoreText.Text(ObservedPlaceTexts.AgeNow);
            if (seconds < 3600) return CoreText.Format(ObservedPlaceTexts.AgeMinutes, Math.Max(1, (int)Math.Round(seconds / 60d)));
            if (seconds < 172800) return CoreText.Format(ObservedPlaceTexts.AgeHours, seconds / 3600);
            return CoreText.Format(ObservedPlaceTexts.AgeDays, seconds / 86400);
        }

        /// <summary>Грубое направление на восемь румбов.</summary>
        public static string Compass(float dx, float dz)
        {
            // Atan2(dx, dz) measures the angle clockwise from +Z toward +X, so +Z maps to N and +X
            // to E.
            double angle = Math.Atan2(dx, dz) * 180d / Math.PI;
            if (angle < 0) angle += 360d;
            CoreLine[] sectors =
            {
                ObservedPlaceTexts.CompassN,
                ObservedPlaceTexts.CompassNE,
                ObservedPlaceTexts.CompassE,
                ObservedPlaceTexts.CompassSE,
                ObservedPlaceTexts.CompassS,
                ObservedPlaceTexts.CompassSW,
                ObservedPlaceTexts.CompassW,
                ObservedPlaceTexts.CompassNW
            };
            // Adding 22.5° centres each 45° sector on its direction. For example, 45° gives
            // floor(67.5/45) = 1, which is NE, and 350° gives floor(372.5/45) = 8, and 8 % 8 = 0,
            // which is N.
            return CoreText.Text(sectors[(int)Math.Floor((angle + 22.5) / 45d) % 8]);
        }

        /// <summary>
        /// Краткий отчёт о метках наблюдений: сколько новых и обновлённых, до шести строк подробностей.
        /// </summary>
        public static string ShareReport(IReadOnlyList<ObservedPlace> pending, float ox, float oz, long now)
        {
            if (pending.Count == 0) return CoreText.Text(ObservedPlaceTexts.ShareNone);
            int fresh = 0, updated = 0;
            foreach (ObservedPlace place in pending) { if (place.NeverShared) fresh++; else updated++; }
            StringBuilder text = new StringBuilder(CoreText.Format(ObservedPlaceTexts.ShareHead, fresh, updated));
            List<ObservedPlace> ordered = new List<ObservedPlace>(pending);
            ordered.Sort(delegate (ObservedPlace a, ObservedPlace b) { return Compare(a, b, ox, oz, now); });
            int mentioned = Math.Min(6, ordered.Count);
            for (int i = 0; i < mentioned; i++)
                text.Append('\n').Append(Describe(ordered[i], ox, oz, now));
            if (ordered.Count > mentioned) text.Append('\n').Append(CoreText.Format(ObservedPlaceTexts.ShareMore, ordered.Count - mentioned));
            return text.Append('\n').Append(CoreText.Text(ObservedPlaceTexts.ShareNote)).ToString();
        }
    }

    /// <summary>Итог находок за время изыскания.</summary>
    public readonly struct SurveyFindings
    {
        /// <summary>Мест, впервые замеченных за время изыскания.</summary>
        public int New { get; }

        /// <summary>Уже известных мест, замеченных снова.</summary>
        public int Seen { get; }

        /// <summary>Опасных мест среди замеченного.</summary>
        public int Dangers { get; }

        /// <summary>Строка отчёта о новом; пустая, если нового нет.</summary>
        public string Line { get; }

        /// <summary>
        /// The fresh argument becomes the New property.
        /// </summary>
        public SurveyFindings(int fresh, int seen, int dangers, string line)
        {
            New = fresh;
            Seen = seen;
            Dangers = dangers;
            Line = line;
        }
    }

    /// <summary>
    /// Сборка отчёта о находках изыскания из журнала наблюдений.
    /// </summary>
    public static class ObservedPlaceSurveyFindings
    {
        /// <summary>Сколько видов перечисляется поимённо; остальное свёрнуто многоточием.</summary>
        public const int MaximumKindsListed = 6;

        /// <summary>
        /// Считает собственные наблюдения, замеченные с начала изыскания (и не позже его конца, если он задан).
        /// </summary>
        public static SurveyFindings Collect(ObservedPlaceBook book, long sinceTicks, long untilTicks)
        {
            if (book == null || sinceTicks < 0) return new SurveyFindings(0, 0, 0, "");
            // One slot per kind value from 0 to 12; Describe ignores slot 0.
            int[] freshByKind = new int[13];
            int alreadyKnown = 0, dangers = 0, fresh = 0;
            foreach (ObservedPlace place in book.Places)
            {
                // Чужие источники и исчезнувшие места к находкам не относятся.
                if (place.Source != ObservedPlaceSource.ObservedByNpc ||
                    place.Condition == ObservedPlaceCondition.Gone) continue;
                if (place.LastObservedTicks < sinceTicks) continue;
                if (untilTicks > 0 && place.FirstObservedTicks > untilTicks) continue;
                bool freshFind = place.FirstObservedTicks >= sinceTicks;
                // Dangers are counted among both new and already known entries.
                if (place.Kind == ObservedPlaceKind.Danger) dangers++;
                if (freshFind)
                {
                    fresh++;
                    freshByKind[(int)place.Kind]++;
                }
                else alreadyKnown++;
            }
            return new SurveyFindings(fresh, alreadyKnown, dangers, Describe(freshByKind));
        }

        /// <summary>
        /// Строка о новых находках по видам: по убыванию числа, затем по порядку вида; не длиннее 200 символов.
        /// Если нового нет, строка пустая.
        /// </summary>
        public static string Describe(int[] freshByKind)
        {
            List<ObservedPlaceKind> kinds = new List<ObservedPlaceKind>();
            for (int index = 1; index < freshByKind.Length; index++)
                if (freshByKind[index] > 0) kinds.Add((ObservedPlaceKind)index);
            // Kinds are ordered by count descending, then by enum value; for example, counts {3:
            // 2, 5: 4} list kind 5 ×4 before kind 3 ×2.
            kinds.Sort(delegate (ObservedPlaceKind a, ObservedPlaceKind b)
            {
                int byCount = freshByKind[(int)b].CompareTo(freshByKind[(int)a]);
                return byCount != 0 ? byCount : ((int)a).CompareTo((int)b);
            });
            // With no new finds, the result is an empty string, which SurveyFindings.Line reports
            // as "nothing new".
            if (kinds.Count == 0) return "";
            StringBuilder list = new StringBuilder();
            int count = Math.Min(MaximumKindsListed, kinds.Count);
            for (int index = 0; index < count; index++)
            {
                if (index > 0) list.Append(", ");
                list.Append(ObservedPlaceRules.KindLabel(kinds[index])).Append(" ×")
                    .Append(freshByKind[(int)kinds[index]].ToString(CultureInfo.InvariantCulture));
            }
            // More than six kinds collapse into a trailing ", …".
            if (kinds.Count > count) list.Append(", …");
            string result = CoreText.Format(ObservedPlaceTexts.NewFinds, list.ToString());
            // The formatted line is cut at 200 characters with no ellipsis, so a long list can end
            // mid-label.
            return result.Length <= 200
                ? result
                : result.Substring(0, 200);
        }
    }
}
