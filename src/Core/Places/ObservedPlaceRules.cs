/*
 * Holds the fixed limits and stateless decisions behind the place journal. These cover which
 * kinds, conditions, positions and details are valid, and how raw item names become a kind and a
 * sanitized detail. They also set per-kind caps, radii and persistence classes, turn a place's age
 * into a freshness grade, and reduce confidence with distance. The codec uses MaximumPlaces and
 * MaximumDetail as decode bounds, and the journal uses ConfidenceFor for player reports. Labels
 * come from CoreText, and unknown details are shown as stored.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    /// <summary>Чистые правила журнала наблюдённых мест.</summary>
    public static class ObservedPlaceRules
    {
        public const int MaximumPlaces = 512;
        public const int MaximumQuantity = 65535;
        public const int MaximumDetail = 32;
        /// <summary>
        /// Applies to x and z only. Height has its own range of −1000 to 10000 in ValidPosition.
        /// </summary>
        public const float CoordinateLimit = 25000f;
        public const float PerceptionRadius = 28f;
        public const float AdjacentSightMeters = 2.5f;
        public const float AbsenceVerifyRadius = 5f;
        public const int MinimumGroveTrees = 5;
        public const int MaximumRecordsPerPass = 32;
        public const int MaximumCandidatesPerPass = 192;
        /// <summary>
        /// One tick is 100 ns, the unit of .NET DateTime and TimeSpan ticks, so second-based
        /// thresholds are multiplied by this before being compared with tick ages.
        /// </summary>
        public const long TicksPerSecond = 10000000L;
        /// <summary>
        /// Caps the fresh window of a Depleted place at 300 s, whatever its persistence.
        /// </summary>
        public const int DepletedRecheckSeconds = 5 * 60;
        public const ObservedPlaceKind LastKind = ObservedPlaceKind.Camp;
        /// <summary>
        /// Accepts byte values 1 through the value of LastKind. None (0) and anything declared
        /// above Camp are refused unless LastKind moves with them.
        /// </summary>
        public static bool ValidKind(ObservedPlaceKind kind) { return (byte)kind != 0 && (byte)kind <= (byte)LastKind; }
        /// <summary>A condition a stored place may hold: None through Depleted, the same limit ObservedPlace.Valid keeps.</summary>
        public static bool ValidCondition(ObservedPlaceCondition condition) { return condition <= ObservedPlaceCondition.Depleted; }
        /// <summary>
        /// NaN and infinities fail first. Beyond that, x = 25000 passes, x = 25000.1 fails, and y
        /// must lie within −1000 to 10000, both ends included.
        /// </summary>
        public static bool ValidPosition(float x, float y, float z)
        {
            return IsFinite(x) && IsFinite(y) && IsFinite(z) && Math.Abs(x) <= CoordinateLimit &&
                Math.Abs(z) <= CoordinateLimit && y >= -1000f && y <= 10000f;
        }
        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// A null detail fails, and an empty one passes. Only ASCII letters, digits, '_' and '-'
        /// are allowed, each of which is one byte under the codec's ASCII encoding.
        /// </summary>
        public static bool ValidDetail(string detail)
        {
            if (detail == null || detail.Length > MaximumDetail) return false;
            for (int i = 0; i < detail.Length; i++)
            {
                char c = detail[i];
                if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '_' && c != '-') return false;
            }
            return true;
        }
        /// <summary>
        /// Never returns null, and its output always passes ValidDetail. Example: "Bush Red(Clone)"
        /// becomes "Bush_Red", and a 40-character name keeps its first 32 kept characters.
        /// </summary>
        public static string SanitizeDetail(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // (Clone) не часть типа; пробел становится '_', остальные недопустимые символы отбрасываем.
            int clone = raw.IndexOf("(Clone)", StringComparison.Ordinal);
            string trimmed = clone >= 0 ? raw.Substring(0, clone) : raw;
            StringBuilder builder = new StringBuilder(Math.Min(trimmed.Length, MaximumDetail));
            for (int i = 0; i < trimmed.Length; i++)
            {
                // The limit counts characters appended, not characters read, so dropped characters
                // don't use up the 32.
                if (builder.Length >= MaximumDetail) break;
                char c = trimmed[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-') builder.Append(c);
                else if (c == ' ') builder.Append('_');
            }
            return builder.ToString();
        }
        /// <summary>
        /// Returns 0 for None and unknown values. The caps sum to 608, so not every kind can sit at
        /// its cap at once within MaximumPlaces (512).
        /// </summary>
        public static int KindCap(ObservedPlaceKind kind)
        {
            switch (kind)
            {
                case ObservedPlaceKind.BerryBush: return 96;
                case ObservedPlaceKind.Plant: return 64;
                case ObservedPlaceKind.Flint: return 48;
                case ObservedPlaceKind.StoneDeposit: return 64;
                case ObservedPlaceKind.TreeGrove: return 48;
                case ObservedPlaceKind.CopperOre: return 64;
                case ObservedPlaceKind.IronScrap: return 48;
                case ObservedPlaceKind.OtherOre: return 48;
                case ObservedPlaceKind.DungeonEntrance: return 32;
                case ObservedPlaceKind.Danger: return 64;
                case ObservedPlaceKind.Water: return 24;
                case ObservedPlaceKind.Camp: return 8;
                default: return 0;
            }
        }
        /// <summary>
        /// Returns 0 for None and unknown values. Plant reuses AdjacentSightMeters (2.5), while the
        /// widest radii go to Water (25) and Danger (20).
        /// </summary>
        public static float ClusterRadius(ObservedPlaceKind kind)
        {
            switch (kind)
            {
                case ObservedPlaceKind.BerryBush: return 3f;
                case ObservedPlaceKind.Plant: return AdjacentSightMeters;
                case ObservedPlaceKind.Flint: return 3f;
                case ObservedPlaceKind.StoneDeposit: return 4f;
                case ObservedPlaceKind.TreeGrove: return 14f;
                case ObservedPlaceKind.CopperOre: return 3f;
                case ObservedPlaceKind.IronScrap: return 3f;
                case ObservedPlaceKind.OtherOre: return 3f;
                case ObservedPlaceKind.DungeonEntrance: return 12f;
                case ObservedPlaceKind.Danger: return 20f;
                case ObservedPlaceKind.Water: return 25f;
                case ObservedPlaceKind.Camp: return 12f;
                default: return 0f;
            }
        }
        /// <summary>
        /// Returns true for every other value, including None and values outside the enum.
        /// </summary>
        public static bool DetailSeparatesPlaces(ObservedPlaceKind kind)
        {
            // У леса, воды, входа в подземелье и лагеря деталь не делит одно место на несколько.
            return kind != ObservedPlaceKind.TreeGrove &&
                kind != ObservedPlaceKind.Water &&
                kind != ObservedPlaceKind.DungeonEntrance &&
                kind != ObservedPlaceKind.Camp;
        }
        /// <summary>Для леса, опасности и воды число берётся из последнего наблюдения.</summary>
        public static bool CountsLatestQuantity(ObservedPlaceKind kind)
        {
            return kind == ObservedPlaceKind.TreeGrove || kind == ObservedPlaceKind.Danger || kind == ObservedPlaceKind.Water;
        }
        /// <summary>
        /// The default branch covers DungeonEntrance, Water and Camp, and also None and unknown
        /// values, so they all count as Permanent.
        /// </summary>
        public static ObservedPlacePersistence DefaultPersistence(ObservedPlaceKind kind)
        {
            switch (kind)
            {
                case ObservedPlaceKind.BerryBush:
                case ObservedPlaceKind.Plant:
                case ObservedPlaceKind.Flint:
                    return ObservedPlacePersistence.Renewable;
                case ObservedPlaceKind.StoneDeposit:
                case ObservedPlaceKind.TreeGrove:
                case ObservedPlaceKind.CopperOre:
                case ObservedPlaceKind.IronScrap:
                case ObservedPlaceKind.OtherOre:
                    return ObservedPlacePersistence.Deposit;
                case ObservedPlaceKind.Danger:
                    return ObservedPlacePersistence.Transient;
                default:
                    return ObservedPlacePersistence.Permanent;
            }
        }
        /// <summary>
        /// Permanent gets 7200 s, Deposit 3600, Renewable 1200, and Transient or any other value
        /// 120.
        /// </summary>
        public static long FreshSeconds(ObservedPlacePersistence persistence)
        {
            switch (persistence)
            {
                case ObservedPlacePersistence.Permanent: return 2 * 60 * 60;
                case ObservedPlacePersistence.Deposit: return 60 * 60;
                case ObservedPlacePersistence.Renewable: return 20 * 60;
                default: return 2 * 60;
            }
        }
        /// <summary>
        /// Permanent gets 86400 s, Deposit 21600, Renewable 7200, and Transient or any other value
        /// 900.
        /// </summary>
        public static long StaleSeconds(ObservedPlacePersistence persistence)
        {
            switch (persistence)
            {
                case ObservedPlacePersistence.Permanent: return 24 * 60 * 60;
                case ObservedPlacePersistence.Deposit: return 6 * 60 * 60;
                case ObservedPlacePersistence.Renewable: return 2 * 60 * 60;
                default: return 15 * 60;
            }
        }
        /// <summary>
        /// A clock earlier than the last observation gives age 0 instead of a negative value.
        /// </summary>
        public static long AgeTicks(ObservedPlace place, long nowTicks)
        {
            if (place == null) throw new ArgumentNullException("place");
            long age = nowTicks - place.LastObservedTicks;
            return age < 0 ? 0 : age;
        }
        /// <summary>
        /// Both bounds are inclusive on the younger side: an age of exactly fresh is Current, and
        /// an age of exactly stale is NeedsRecheck. For a Deposit, 30 min is Current, 2 h is
        /// NeedsRecheck, and 7 h is Old. A Depleted Deposit seen 10 min ago has fresh = min(3600,
        /// 300) = 300 s, so it is NeedsRecheck.
        /// </summary>
        public static ObservedPlaceFreshness Assess(ObservedPlace place, long nowTicks)
        {
            long age = AgeTicks(place, nowTicks);
            long fresh = FreshSeconds(place.Persistence);
            // Истощённое место свежо не дольше интервала перепроверки.
            if (place.Condition == ObservedPlaceCondition.Depleted) fresh = Math.Min(fresh, DepletedRecheckSeconds);
            if (age <= fresh * TicksPerSecond) return ObservedPlaceFreshness.Current;
            if (age > StaleSeconds(place.Persistence) * TicksPerSecond) return ObservedPlaceFreshness.Old;
            return ObservedPlaceFreshness.NeedsRecheck;
        }
        /// <summary>
        /// Player-given places always get 60. Otherwise the result is 95 − (int)(distance × 1.5),
        /// with the cast truncating, clamped to 40..95; NaN or negative distance counts as 0.
        /// Examples: 10 m gives 80, 28 m gives 53, and 40 m gives 35, raised to 40.
        /// </summary>
        public static byte ConfidenceFor(ObservedPlaceSource source, float distance)
        {
            if (source == ObservedPlaceSource.GivenByPlayer) return 60;
            if (float.IsNaN(distance) || distance < 0f) distance = 0f;
            int value = 95 - (int)(distance * 1.5f);
            return (byte)Math.Max(40, Math.Min(95, value));
        }
        /// <summary>
        /// Matches on the sanitized name, so "Stone(Clone)" classifies as StoneDeposit. Empty names
        /// and "Wood" are refused, and every other unlisted name becomes Plant.
        /// </summary>
        public static bool TryClassifyPickable(string itemName, out ObservedPlaceKind kind)
        {
            kind = ObservedPlaceKind.None;
            string detail = SanitizeDetail(itemName);
            if (detail.Length == 0 || detail == "Wood") return false;
            switch (detail)
            {
                case "Raspberry":
                case "Blueberries":
                case "Cloudberry":
                    kind = ObservedPlaceKind.BerryBush;
                    break;
                case "Flint":
                    kind = ObservedPlaceKind.Flint;
                    break;
                case "Stone":
                    kind = ObservedPlaceKind.StoneDeposit;
                    break;
                default:
                    kind = ObservedPlaceKind.Plant;
                    break;
            }
            return true;
        }
        /// <summary>
        /// Exact names are matched first. After that, any sanitized name longer than 3 characters
        /// ending in "Ore" or "Scrap" becomes OtherOre: "TinOre" and "CopperScrap" do, while a bare
        /// "Ore" does not. Unlisted names return false with kind None.
        /// </summary>
        public static bool TryClassifyDrop(string itemName, out ObservedPlaceKind kind)
        {
            kind = ObservedPlaceKind.None;
            string detail = SanitizeDetail(itemName);
            switch (detail)
            {
                case "CopperOre": kind = ObservedPlaceKind.CopperOre; return true;
                case "IronScrap": kind = ObservedPlaceKind.IronScrap; return true;
                case "Flint": kind = ObservedPlaceKind.Flint; return true;
                case "Stone": kind = ObservedPlaceKind.StoneDeposit; return true;
                case "Obsidian":
                case "Coal":
                case "BlackMarble":
                    kind = ObservedPlaceKind.OtherOre; return true;
                default:
                    if (detail.Length > 3 && (detail.EndsWith("Ore", StringComparison.Ordinal) || detail.EndsWith("Scrap", StringComparison.Ordinal)))
                    {
                        kind = ObservedPlaceKind.OtherOre;
                        return true;
                    }
                    return false;
            }
        }
        /// <summary>
        /// Every kind TryClassifyDrop can return scores at least 1, so best &gt; 0 in
        /// TryClassifyDropTable means a drop was classified.
        /// </summary>
        private static int DropPriority(ObservedPlaceKind kind)
        {
            switch (kind)
            {
                case ObservedPlaceKind.CopperOre: return 5;
                case ObservedPlaceKind.IronScrap: return 4;
                case ObservedPlaceKind.OtherOre: return 3;
                case ObservedPlaceKind.Flint: return 2;
                case ObservedPlaceKind.StoneDeposit: return 1;
                default: return 0;
            }
        }
        /// <summary>Из таблицы дропа выбирается самая значимая запись: руда важнее камня и кремня.</summary>
        public static bool TryClassifyDropTable(IEnumerable<string> itemNames, out ObservedPlaceKind kind, out string detail)
        {
            kind = ObservedPlaceKind.None;
            detail = "";
            int best = 0;
            foreach (string item in itemNames)
            {
                ObservedPlaceKind current;
                if (!TryClassifyDrop(item, out current)) continue;
                int priority = DropPriority(current);
                if (priority > best)
                {
                    best = priority;
                    kind = current;
                    detail = SanitizeDetail(item);
                }
            }
            return best > 0;
        }
        /// <summary>
        /// All four flags must favour danger, and the faction must not be one of the four excluded
        /// names. A null faction matches none of them, so it does not block the result.
        /// </summary>
        public static bool IsPlaceDanger(bool isPlayer, bool isTamed, bool isDead, bool isEnemyOfNpc, string faction)
        {
            return !isPlayer && !isTamed && !isDead && isEnemyOfNpc &&
                faction != "Players" && faction != "AnimalsVeg" && faction != "PlayerSpawned" && faction != "TrainingDummy";
        }
        /// <summary>
        /// Each listed kind maps to its own text. None and unknown values get the generic KindPlace
        /// text.
        /// </summary>
        public static string KindLabel(ObservedPlaceKind kind)
        {
            switch (kind)
            {
                case ObservedPlaceKind.BerryBush: return CoreText.Text(ObservedPlaceTexts.KindBerryBush);
                case ObservedPlaceKind.Plant: return CoreText.Text(ObservedPlaceTexts.KindPlant);
                case ObservedPlaceKind.Flint: return CoreText.Text(ObservedPlaceTexts.KindFlint);
                case ObservedPlaceKind.StoneDeposit: return CoreText.Text(ObservedPlaceTexts.KindStone);
                case ObservedPlaceKind.TreeGrove: return CoreText.Text(ObservedPlaceTexts.KindTrees);
                case ObservedPlaceKind.CopperOre: return CoreText.Text(ObservedPlaceTexts.KindCopperOre);
                case ObservedPlaceKind.IronScrap: return CoreText.Text(ObservedPlaceTexts.KindIronScrap);
                case ObservedPlaceKind.OtherOre: return CoreText.Text(ObservedPlaceTexts.KindOre);
                case ObservedPlaceKind.DungeonEntrance: return CoreText.Text(ObservedPlaceTexts.KindDungeon);
                case ObservedPlaceKind.Danger: return CoreText.Text(ObservedPlaceTexts.KindDanger);
                case ObservedPlaceKind.Water: return CoreText.Text(ObservedPlaceTexts.KindWater);
                case ObservedPlaceKind.Camp: return CoreText.Text(ObservedPlaceTexts.KindCamp);
                default: return CoreText.Text(ObservedPlaceTexts.KindPlace);
            }
        }
        /// <summary>
        /// Null or empty gives an empty string. The Camp kind is checked before the switch, so its
        /// details always go to CampMemory.Label with CoreText.English. For other kinds, a detail
        /// starting with "Camp_" shows the enemy-camp text, and names with no label, such as
        /// "Blueberry_2", are returned as stored.
        /// </summary>
        public static string DetailLabel(ObservedPlaceKind kind, string detail)
        {
            if (string.IsNullOrEmpty(detail)) return "";
            if (kind == ObservedPlaceKind.Camp) return CampMemory.Label(detail, CoreText.English);
            switch (detail)
            {
                case "Raspberry": return CoreText.Text(ObservedPlaceTexts.DetailRaspberry);
                case "Blueberries": return CoreText.Text(ObservedPlaceTexts.DetailBlueberries);
                case "Cloudberry": return CoreText.Text(ObservedPlaceTexts.DetailCloudberry);
                case "Mushroom": return CoreText.Text(ObservedPlaceTexts.DetailMushroom);
                case "MushroomYellow": return CoreText.Text(ObservedPlaceTexts.DetailMushroomYellow);
                case "Dandelion": return CoreText.Text(ObservedPlaceTexts.DetailDandelion);
                case "Thistle": return CoreText.Text(ObservedPlaceTexts.DetailThistle);
                case "CopperOre": return CoreText.Text(ObservedPlaceTexts.DetailCopper);
                case "IronScrap": return CoreText.Text(ObservedPlaceTexts.DetailIronScrap);
                case "TinOre": return CoreText.Text(ObservedPlaceTexts.DetailTin);
                case "SilverOre": return CoreText.Text(ObservedPlaceTexts.DetailSilver);
                case "Stone": return CoreText.Text(ObservedPlaceTexts.DetailStone);
                case "Flint": return CoreText.Text(ObservedPlaceTexts.DetailFlint);
                case "Skeleton": return CoreText.Text(ObservedPlaceTexts.DetailSkeleton);
                case "Troll": return CoreText.Text(ObservedPlaceTexts.DetailTroll);
                case "Greydwarf": return CoreText.Text(ObservedPlaceTexts.DetailGreydwarf);
                case "Draugr": return CoreText.Text(ObservedPlaceTexts.DetailDraugr);
                case "Blob": return CoreText.Text(ObservedPlaceTexts.DetailBlob);
                case "Wolf": return CoreText.Text(ObservedPlaceTexts.DetailWolf);
                case "BossAltar": return CoreText.Text(ObservedPlaceTexts.DetailBossAltar);
                case "Spawner_GreydwarfNest": return CoreText.Text(ObservedPlaceTexts.DetailGreydwarfNest);
                case "Spawner_DraugrPile": return CoreText.Text(ObservedPlaceTexts.DetailDraugrPile);
                case "BonePileSpawner_swamp":
                case "BonePileSpawner":
                    return CoreText.Text(ObservedPlaceTexts.DetailBonePile);
                default:
                    if (detail.StartsWith("Camp_", StringComparison.Ordinal)) return CoreText.Text(ObservedPlaceTexts.DetailEnemyCamp);
                    return detail;
            }
        }
    }
}
