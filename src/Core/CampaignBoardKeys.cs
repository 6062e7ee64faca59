/*
 * Builds blackboard keys by putting a category prefix in front of a name run through Normalize, so
 * the same boss, place or structure always gives the same key whatever its case or punctuation.
 * IsSweep is a separate check for the sweep marker in a subject list.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Normaliser les clés du tableau.
    public static class CampaignBoardKeys
    {
        public const string SweepSubject = "sweep:all";

        // Minuscules, tout caractère non alphanumérique -> souligné, limitée à 40.
        public static string Normalize(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            // Truncation happens before mapping, so only the first 40 input characters count, and
            // ids that differ only after that share a key. For example, "Eikthyr Trophy!" becomes
            // "eikthyr_trophy_".
            char[] t = new char[System.Math.Min(40, id.Length)];
            for (int i = 0; i < t.Length; i++)
            {
                char c = char.ToLowerInvariant(id[i]);
                // Non-ASCII letters stay outside a-z after lowering, so they also become
                // underscores.
                t[i] = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? c : '_';
            }
            return new string(t);
        }

        public static string BossPresent(string boss) { return "boss." + Normalize(boss) + ".present"; }
        public static string BossDefeated(string boss) { return "boss." + Normalize(boss) + ".defeated"; }
        public static string Location(string place) { return "loc." + Normalize(place); }
        public static string Built(string structure) { return "built." + Normalize(structure); }
        public static string Swept(string place) { return "swept." + Normalize(place); }

        // Vrai si un sujet après le premier désigne un balayage complet.
        public static bool IsSweep(IReadOnlyList<string> subjects)
        {
            if (subjects == null) return false;
            // Index 0 is skipped, so the marker only counts from the second subject on; a null or
            // one-element list gives false.
            for (int i = 1; i < subjects.Count; i++)
                if (string.Equals(subjects[i], SweepSubject, System.StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
