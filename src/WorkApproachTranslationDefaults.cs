/*
 * Feeds every default entry from WorkApproachTexts.Entries into
 * CompanionLocalization.RegisterDefaults, passing each tuple's three strings through in order.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    // Registers the default strings of the standing-point walk's notes.
    internal static class WorkApproachTranslationDefaults
    {
        internal static void Register()
        {
            foreach (System.ValueTuple<string, string, string> entry in WorkApproachTexts.Entries())
                CompanionLocalization.RegisterDefaults(entry.Item1, entry.Item2, entry.Item3);
        }
    }
}
