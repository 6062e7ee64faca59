using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>How a status effect active at the death is written into the record's effect list.</summary>
    public static class DeathEffectCeremony
    {
        /// <summary>
        /// Adds one effect line: the prefab name, or the display name when the prefab is empty,
        /// followed by the whole seconds left for a timed effect (ttl above 0), as "Burning 3s".
        /// Nothing is added when the list already holds the most a record keeps, when both
        /// names are empty, or when the same line is already there.
        /// </summary>
        public static bool Add(List<string> effects, string prefab, float ttl, string name, float remaining)
        {
            if (effects == null) throw new ArgumentNullException(nameof(effects));
            if (effects.Count >= DeathIncident.MaximumEffects)
                return false;
            string text = !string.IsNullOrEmpty(prefab) ? prefab : name ?? "";
            if (text.Length == 0)
                return false;
            if (ttl > 0f && DeathIncident.Finite(remaining))
                text += " " + Math.Ceiling(Math.Max(0f, remaining)).ToString("0", CultureInfo.InvariantCulture) + "s";
            text = DeathIncident.Clean(text, 40);
            if (text.Length == 0 || effects.Contains(text))
                return false;
            effects.Add(text);
            return true;
        }
    }
}
