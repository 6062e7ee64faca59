/*
 * Holds the shelter message keys and a table of Russian and English texts for each key, written
 * with composite-format placeholders. KeyOf turns a planner outcome into a key, and ArgsOf builds
 * the matching argument array from the plan. A caller fetches the text with Ru or En and formats
 * it with those arguments. The two switches must agree on placeholder order; for example, Start
 * expects station name, shape and cost in that order. Working, BuiltFailed, Blocked, Done, Busy
 * and Fire are never returned by KeyOf.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class FieldShelterTexts
    {
        /// <summary>
        /// Keys also act as fallback text, because Ru and En return the key itself when it has no
        /// entry.
        /// </summary>
        public const string Start = "fieldshelter.start";
        public const string Working = "fieldshelter.working";
        public const string NeedRight = "fieldshelter.need_right";
        public const string NeedHammer = "fieldshelter.need_hammer";
        public const string NeedMaterials = "fieldshelter.need_materials";
        public const string NeedStation = "fieldshelter.need_station";
        public const string NoSite = "fieldshelter.no_site";
        public const string Steep = "fieldshelter.steep";
        public const string NoDesign = "fieldshelter.no_design";
        public const string Access = "fieldshelter.access";
        public const string NoPieces = "fieldshelter.no_pieces";
        public const string BuiltFailed = "fieldshelter.built_failed";
        public const string Blocked = "fieldshelter.blocked";
        public const string Done = "fieldshelter.done";
        public const string Busy = "fieldshelter.busy";
        public const string Unsupported = "fieldshelter.unsupported";
        public const string Fire = "fieldshelter.fire";

        /// <summary>
        /// Lookup is ordinal, so keys must match exactly, including case. Each entry is a (Russian,
        /// English) pair, and both texts use the same placeholders.
        /// </summary>
        private static readonly Dictionary<string, (string Ru, string En)> Table =
            new Dictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            // {0} is the station name, {1} the shape and {2} the cost list, which is the order
            // ArgsOf gives for Ready.
            [Start] = ("Над станцией «{0}» нет крыши, а без неё не поработать. Строю навес: {1}. Материалы: {2}.",
                "The \"{0}\" station has no roof, and it cannot be used without one. I am building a shelter: {1}. Materials: {2}."),
            [Working] = ("Строю навес над станцией «{0}»: {1} из {2} частей.",
                "Building a shelter over the \"{0}\" station: {1} of {2} pieces."),
            [NeedRight] = ("Над станцией «{0}» нет крыши, без неё не поработать. Навес обойдётся в {1}. Разреши мне строить (право «Строить» во вкладке «Права» или «разрешаю кампании»), и я построю его сам.",
                "The \"{0}\" station has no roof, and it cannot be used without one. A shelter costs {1}. Let me build (the \"Build\" right in the Rights tab or \"I allow the campaign\") and I will put it up myself."),
            [NeedHammer] = ("Над станцией «{0}» нет крыши, а у меня нет молотка, чтобы построить навес.",
                "The \"{0}\" station has no roof, and I have no hammer to build a shelter."),
            [NeedMaterials] = ("Над станцией «{0}» нет крыши. Для навеса не хватает: {1}.",
                "The \"{0}\" station has no roof. The shelter lacks: {1}."),
            [NeedStation] = ("Чтобы построить навес над станцией «{0}», рядом должна стоять станция «{1}», а её нет.",
                "To build a shelter over the \"{0}\" station, the \"{1}\" station must stand nearby, and it does not."),
            [NoSite] = ("Над станцией «{0}» нет крыши, но место под навес занято или залито водой.",
                "The \"{0}\" station has no roof, but the place for a shelter is taken or under water."),
            [Steep] = ("Над станцией «{0}» нет крыши, но земля там слишком неровная для навеса: перепад {1} м.",
                "The \"{0}\" station has no roof, but the ground there is too uneven for a shelter: {1} m of relief."),
            [NoDesign] = ("Не нашёл надёжного навеса над станцией «{0}»: ни один не проходит проверку опоры и укрытия.",
                "I found no sound shelter for the \"{0}\" station: none passes the support and cover checks."),
            [Access] = ("Любой навес закрыл бы мне подход к станции «{0}», поэтому строить не буду.",
                "Any shelter would close my way to the \"{0}\" station, so I will not build one."),
            [NoPieces] = ("У меня нет известных деталей для навеса: шестов, балок и крыши.",
                "I know no pieces for a shelter: poles, beams and a roof."),
            [BuiltFailed] = ("Навес над станцией «{0}» построен, но проверка крыши и укрытия всё ещё не проходит.",
                "The shelter over the \"{0}\" station is built, but the roof and cover check still fails."),
            [Blocked] = ("Стройка навеса остановилась: {0}.",
                "The shelter work stopped: {0}."),
            [Done] = ("Навес над станцией «{0}» готов, продолжаю работу.",
                "The shelter over the \"{0}\" station is ready, I am going on with the work."),
            [Busy] = ("Над станцией «{0}» нет крыши, но я занят другой стройкой.",
                "The \"{0}\" station has no roof, but I am busy with another building."),
            [Unsupported] = ("Над станцией «{0}» нет крыши, и навес для неё я спланировать не могу.",
                "The \"{0}\" station has no roof, and I cannot plan a shelter for it."),
            [Fire] = ("Станции «{0}» нужен ещё и огонь: навес даёт только крышу.",
                "The \"{0}\" station also needs a fire: a shelter gives only the roof."),
        };

        /// <summary>
        /// Sorted ordinally so callers get a stable order that does not depend on the dictionary's
        /// internal order.
        /// </summary>
        public static IEnumerable<string> Keys => Table.Keys.OrderBy(k => k, StringComparer.Ordinal);

        /// <summary>
        /// An unknown key comes back unchanged instead of throwing.
        /// </summary>
        public static string Ru(string key) => Table.TryGetValue(key, out var t) ? t.Ru : key;
        public static string En(string key) => Table.TryGetValue(key, out var t) ? t.En : key;

        /// <summary>
        /// Ready maps to the Start text, and any outcome not listed here falls through to
        /// Unsupported.
        /// </summary>
        public static string KeyOf(FieldShelterOutcome outcome)
        {
            switch (outcome)
            {
                case FieldShelterOutcome.Ready: return Start;
                case FieldShelterOutcome.NeedRight: return NeedRight;
                case FieldShelterOutcome.NeedHammer: return NeedHammer;
                case FieldShelterOutcome.NeedMaterials: return NeedMaterials;
                case FieldShelterOutcome.NeedStation: return NeedStation;
                case FieldShelterOutcome.NoPieces: return NoPieces;
                case FieldShelterOutcome.TerrainTooSteep: return Steep;
                case FieldShelterOutcome.NoSite: return NoSite;
                case FieldShelterOutcome.NoStableDesign: return NoDesign;
                case FieldShelterOutcome.AccessBlocked: return Access;
                default: return Unsupported;
            }
        }

        /// <summary>
        /// The argument order follows the placeholders of the key that KeyOf picks for the same
        /// outcome; itemName turns item keys into display names.
        /// </summary>
        public static object[] ArgsOf(FieldShelterPlan plan, string stationName, Func<string, string> itemName)
        {
            // Lists the counts sorted ordinally by item key, each written as the count and the
            // name in invariant culture. For example, costs of Wood 4 and Stone 2 give "2
            // Stone-name, 4 Wood-name", because "Stone" sorts before "Wood".
            string Have(IEnumerable<KeyValuePair<string, int>> pairs) =>
                string.Join(", ", pairs.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value.ToString(CultureInfo.InvariantCulture) + " " + itemName(p.Key)));
            switch (plan.Outcome)
            {
                case FieldShelterOutcome.Ready: return new object[] { stationName, plan.Shape, Have(plan.Cost) };
                case FieldShelterOutcome.NeedRight: return new object[] { stationName, Have(plan.Cost) };
                case FieldShelterOutcome.NeedMaterials:
                    // Missing items keep the plan's order, unlike the sorted cost list.
                    return new object[] { stationName, string.Join(", ", plan.Missing.Select(m => m.Lack.ToString(CultureInfo.InvariantCulture) + " " + itemName(m.Item))) };
                case FieldShelterOutcome.NeedStation: return new object[] { stationName, itemName(plan.MissingStation) };
                // Relief is shown with one decimal in invariant culture, so 1.26 reads as 1.3.
                case FieldShelterOutcome.TerrainTooSteep: return new object[] { stationName, plan.ReliefMetres.ToString("0.0", CultureInfo.InvariantCulture) };
                // Every other outcome gets only the station name; string formatting ignores the
                // extra argument for texts without placeholders, such as NoPieces.
                default: return new object[] { stationName };
            }
        }
    }
}
