using System;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Defaults for the far-trip strings. <see cref="LongTripTexts"/> owns the wording; the leg and stop
    /// keys, the recall keys other than charge and go, and the two generic fallbacks are not registered here.
    /// </summary>
    internal static class LongTripTranslationDefaults
    {
        /// <summary>
        /// trip.leg. and trip.stop. keys are never registered. Under trip.recall. only charge and
        /// go are. Every other key is registered except trip.accepted.default and trip.searching.
        /// The prefix tests are ordinal, so the culture cannot change the match.
        /// </summary>
        internal static bool Registered(string key)
        {
            if (key.StartsWith("trip.leg.", StringComparison.Ordinal)
                || key.StartsWith("trip.stop.", StringComparison.Ordinal))
                return false;
            if (key.StartsWith("trip.recall.", StringComparison.Ordinal))
                return key == "trip.recall.charge" || key == "trip.recall.go";
            return key != "trip.accepted.default"
                   && key != "trip.searching";
        }

        internal static void Register()
        {
            foreach (var entry in LongTripTexts.All)
                if (Registered(entry.Key))
                    CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
