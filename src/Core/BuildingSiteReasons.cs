/*
 * Maps each builder rejection phrase to a coarse rejection kind by exact text match, and gives
 * each kind a short commander-facing label. The phrase constants are the keys of a single table:
 * Classify scans it, IsSiteProblem sorts kinds into site faults and the rest, and Label turns a
 * kind into text. Several phrases share one kind, so callers that only need the category never
 * compare phrases themselves.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // One place for a decision the commander makes by glancing at what failed on a site, and the
    // native phrases the game returns to us. The literal reasons stay where review expects to find
    // them in the builder; this table only recognises a phrase and names it without retyping the
    // prefab, stamp or missing item into every consumer.
    public static class BuildingSiteReasons
    {
        /// <summary>
        /// Classify compares ordinally, so changing any character of a constant changes exactly
        /// which text is recognised; any other text falls to Other.
        /// </summary>
        public const string NotLoaded = "Preview недоступен: текущий участок не загружен";
        public const string Uneven = "Участок неровный: перепад высоты больше допустимого";
        /// <summary>
        /// Both unevenness phrases map to the same Uneven kind.
        /// </summary>
        public const string UnevenSurface = "Участок слишком неровный для шаблона без изменения рельефа";
        public const string Water = "Нет сухой физической опоры; вода или участок изменился";
        public const string Occupied = "Место уже занято другой частью";
        public const string Obstacle = "Стройка пересекает персонажа, постройку или препятствие";
        /// <summary>
        /// Dense is grouped with Obstacle, not given a kind of its own.
        /// </summary>
        public const string Dense = "Слишком плотный участок для ограниченной проверки";
        public const string Forbidden = "Участок запрещён: dungeon/no-build/ward";
        public const string WrongBiome = "Эту часть игра разрешает ставить только в других биомах";
        public const string Station = "Нет требуемой рабочей станции у части/строителя";
        /// <summary>
        /// This phrase and the four below it all classify as Unsupported.
        /// </summary>
        public const string UnsupportedRule = "Prefab отсутствует или требует неподдерживаемого правила размещения";
        public const string SupportApi = "Native API опоры изменён";
        public const string Dlc = "Требуемый DLC недоступен";
        public const string Unknown = "Часть не известна командиру";
        public const string Quote = "Native стоимость части изменилась или не осмотрена; требуется новый preview";
        /// <summary>
        /// From here through NoStamina every phrase classifies as Working, which IsSiteProblem does
        /// not count as a site fault.
        /// </summary>
        public const string Distance = "Часть вне текущей дистанции физической работы";
        public const string Budget = "Согласованный бюджет отличается от нынешнего native рецепта; списание остановлено";
        public const string Permission = "Текущее разрешение участка изменилось";
        public const string StationRange = "Требуемая станция сейчас вне радиуса работы";
        public const string Sight = "Часть закрыта стеной, грунтом или препятствием";
        public const string Stance = "Нет текущей сухой устойчивой рабочей позиции";
        public const string NoHammer = "Нет исправного собственного молотка для этой части";
        public const string Cheated = "Материалы помечены игрой как cheated; их native метаданные не преобразуются в обычные материалы";
        public const string NoMaterials = "Материалы NPC закончились";
        public const string NoStamina = "Нужен запас выносливости по final цене строительства";
        /// <summary>
        /// The only phrase that maps to the Structure kind.
        /// </summary>
        public const string Structure = "Опоры здесь не хватает: часть не устоит или запас прочности меньше допустимого";

        /// <summary>
        /// Helper that keeps each table row to a single short call.
        /// </summary>
        static KeyValuePair<string, BuildingSiteRejection> P(string text, BuildingSiteRejection kind) { return new KeyValuePair<string, BuildingSiteRejection>(text, kind); }
        /// <summary>
        /// Exposes the same array Classify scans, in its declared order, for callers that enumerate
        /// the known phrases.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, BuildingSiteRejection>> All { get { return Table; } }
        /// <summary>
        /// Every key is a distinct constant, so each phrase resolves to exactly one kind and the
        /// row order does not change any result.
        /// </summary>
        static readonly KeyValuePair<string, BuildingSiteRejection>[] Table = {
            P(NotLoaded, BuildingSiteRejection.NotLoaded), P(Uneven, BuildingSiteRejection.Uneven), P(UnevenSurface, BuildingSiteRejection.Uneven),
            P(Water, BuildingSiteRejection.Water), P(Occupied, BuildingSiteRejection.Occupied), P(Obstacle, BuildingSiteRejection.Obstacle), P(Dense, BuildingSiteRejection.Obstacle),
            P(Forbidden, BuildingSiteRejection.Forbidden), P(WrongBiome, BuildingSiteRejection.WrongBiome), P(Station, BuildingSiteRejection.Station),
            P(UnsupportedRule, BuildingSiteRejection.Unsupported), P(SupportApi, BuildingSiteRejection.Unsupported), P(Dlc, BuildingSiteRejection.Unsupported), P(Unknown, BuildingSiteRejection.Unsupported), P(Quote, BuildingSiteRejection.Unsupported),
            P(Distance, BuildingSiteRejection.Working), P(Budget, BuildingSiteRejection.Working), P(Permission, BuildingSiteRejection.Working),
            P(StationRange, BuildingSiteRejection.Working), P(Sight, BuildingSiteRejection.Working), P(Stance, BuildingSiteRejection.Working),
            P(NoHammer, BuildingSiteRejection.Working), P(Cheated, BuildingSiteRejection.Working), P(NoMaterials, BuildingSiteRejection.Working), P(NoStamina, BuildingSiteRejection.Working),
            P(Structure, BuildingSiteRejection.Structure),
        };

        /// <summary>
        /// Null or empty text gives None; any non-empty text not in the table gives Other, so an
        /// unrecognised phrase still gets a label.
        /// </summary>
        public static BuildingSiteRejection Classify(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return BuildingSiteRejection.None;
            // A linear scan over the 26 rows; the first exact match wins.
            foreach (var item in Table)
                if (string.Equals(item.Key, reason, StringComparison.Ordinal)) return item.Value;
            return BuildingSiteRejection.Other;
        }

        // The question "does this place suit the requested pieces" rather than "does a commander
        // failure need explaining", so Working and Unsupported stay out.
        public static bool IsSiteProblem(BuildingSiteRejection kind)
        {
            // NotLoaded, Unsupported, Working, None and Other all return false.
            return kind == BuildingSiteRejection.Uneven || kind == BuildingSiteRejection.Water
                || kind == BuildingSiteRejection.Occupied || kind == BuildingSiteRejection.Obstacle
                || kind == BuildingSiteRejection.Forbidden || kind == BuildingSiteRejection.WrongBiome
                || kind == BuildingSiteRejection.Station || kind == BuildingSiteRejection.Structure;
        }

        // Single-sentence summaries used on commander-facing lines; each names the parts of the game
        // it blames so the message points at a fixable cause rather than an abstract "op failed".
        public static string Label(BuildingSiteRejection kind)
        {
            // Each listed kind gets its own short Russian phrase.
            switch (kind)
            {
                // NotLoaded has a label even though IsSiteProblem does not count it.
                case BuildingSiteRejection.NotLoaded: return "участок не загружен";
                case BuildingSiteRejection.Uneven: return "неровный грунт";
                case BuildingSiteRejection.Water: return "вода или нет грунта";
                case BuildingSiteRejection.Occupied: return "место занято";
                case BuildingSiteRejection.Obstacle: return "препятствие или персонаж";
                case BuildingSiteRejection.Forbidden: return "no-build, ward или dungeon";
                case BuildingSiteRejection.WrongBiome: return "биом не подходит части";
                // Only the Station phrase reaches this case; the StationRange phrase is classified
                // as Working and gets the Working label.
                case BuildingSiteRejection.Station: return "вне радиуса станции";
                // Unsupported covers five phrases (prefab rule, support API, DLC, unknown part,
                // changed cost), all shown with this one label.
                case BuildingSiteRejection.Unsupported: return "правило частей";
                // Working covers ten phrases about the builder's current conditions, from distance
                // to stamina.
                case BuildingSiteRejection.Working: return "условия работы";
                case BuildingSiteRejection.Structure: return "опоры не хватает";
                // None, Other and any value not listed above share this fallback label.
                default: return "прочее";
            }
        }
    }
}
