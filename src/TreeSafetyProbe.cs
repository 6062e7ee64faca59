/*
 * Finds up to eight distinct harvest sources for an output near an anchor, excluding each key
 * already found, then reports for each expected component whether it was among them, along with
 * the last refusal reason.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System.Collections.Generic;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public static class TreeSafetyProbe
    {
        public static bool[] ProductionValid(CompanionHumanoid npc, string output, Vector3 anchor, float radius,
            Component[] expected, out string refusal)
        {
            var excluded = new HashSet<HarvestSourceKey>();
            var found = new List<Component>();
            string last = "";
            // Caps the search at eight sources; the loop stops early once TryFind fails or returns
            // no target.
            for (int guard = 0; guard < 8; guard++)
            {
                if (!NativeHarvestAlternativeSources.TryFind(npc, output, anchor, radius,
                        key => excluded.Contains(key), out var target, out _, out last,
                        null, null) || target == null)
                    break;
                found.Add(target.Source);
                excluded.Add(NativeHarvestAlternativeSources.KeyOf(target));
            }
            var result = new bool[expected.Length];
            // A null expected entry always reports false.
            for (int i = 0; i < expected.Length; i++)
                result[i] = expected[i] != null && found.Contains(expected[i]);
            // Uses the static LastRefusal if it is not empty, otherwise the reason from the last
            // TryFind call.
            refusal = NativeHarvestAlternativeSources.LastRefusal.Length > 0
                ? NativeHarvestAlternativeSources.LastRefusal : last;
            return result;
        }
    }
}
