/*
 * Turns a stream of plant views into a FarmSummary of counts per crop, stall causes and the
 * soonest harvest, then renders that summary as localized sentences through a caller-supplied
 * key-to-template function. Build fills the summary; EtaText and Text only read it, and Text
 * appends EtaText's sentence after the crop list. Every format call falls back to the raw template
 * when the string does not accept the arguments, so a bad translation yields odd text rather than
 * an exception.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public static class FarmReport
    {
        /// <summary>
        /// One read over what the crops say about themselves: how many are planted, ripe,
        /// stalled and missing, by species, and the earliest moment something harvests.
        /// </summary>
        public static FarmSummary Build(IEnumerable<FarmPlantView> plants)
        {
            FarmSummary summary = new FarmSummary();
            Dictionary<string, FarmCropCount> by = new Dictionary<string, FarmCropCount>(StringComparer.Ordinal);

            foreach (FarmPlantView plant in plants)
            {
                // Null entries are skipped without being counted anywhere.
                if (plant == null)
                {
                    continue;
                }

                FarmPlantState state = plant.State;
                // A missing plant counts only toward summary.Missing: it gets no per-crop entry
                // and is not added to Planted.
                if (state == FarmPlantState.Missing)
                {
                    summary.Missing++;
                    continue;
                }

                // Crops are keyed by sapling name with ordinal comparison, so names that differ
                // only in case form separate entries.
                if (!by.TryGetValue(plant.Sapling, out FarmCropCount count))
                {
                    count = new FarmCropCount { Sapling = plant.Sapling };
                    by[plant.Sapling] = count;
                }

                count.Planted++;
                summary.Planted++;

                if (state == FarmPlantState.Ripe)
                {
                    count.Ripe++;
                    summary.Ripe++;
                    continue;
                }

                if (state == FarmPlantState.Stalled)
                {
                    count.Stalled++;
                    summary.Stalled++;
                    // TryGetValue leaves was at 0 for a reason not seen yet, so the first plant
                    // with that reason stores 1.
                    summary.StallReasons.TryGetValue(plant.Stall, out int was);
                    summary.StallReasons[plant.Stall] = was + 1;
                    continue;
                }

                count.Growing++;
                summary.Growing++;
                // Only growing plants still in the sapling phase that have an estimate take part;
                // the smallest remaining time wins, and HasEta marks that EarliestSeconds holds a
                // real value rather than its default.
                if (plant.Phase == FarmPhase.Sapling
                    && FarmReadiness.TryEta(plant.AgeSeconds, plant.GrowMin, plant.GrowMax, out float remaining, out float of)
                    && (!summary.HasEta || remaining < summary.EarliestSeconds))
                {
                    summary.HasEta = true;
                    summary.EarliestSeconds = remaining;
                }
            }

            // Sorted by ordinal name so the report lists crops in a stable order whatever order
            // the plants arrived in.
            summary.Crops.AddRange(by.Values.OrderBy(c => c.Sapling, StringComparer.Ordinal));
            return summary;
        }

        /// <summary>
        /// The sentence about when the first rows drop, or "" when nothing on the plot is still
        /// growing. It leads with a space on purpose, so a caller that has said something else
        /// already can append it.
        /// </summary>
        public static string EtaText(FarmSummary summary, Func<string, string> template)
        {
            if (!summary.HasEta)
            {
                return "";
            }

            try
            {
                // Zero or negative remaining time means the plant is due now, so the fixed 'soon'
                // sentence is returned without formatting.
                if (summary.EarliestSeconds <= 0f)
                {
                    return template("farm.report.soon");
                }

                // Rounded up so the estimate is never early: 61 seconds becomes 2 minutes, exactly
                // 60 seconds becomes 1.
                int minutes = (int)Math.Ceiling(summary.EarliestSeconds / 60d);
                return string.Format(CultureInfo.InvariantCulture, template("farm.report.eta"), minutes);
            }
            catch (FormatException)
            {
                return template("farm.report.eta");
            }
        }

        public static string Text(FarmSummary summary, Func<string, string> template, Func<string, string> cropName)
        {
            string Format(string key, params object[] args)
            {
                try
                {
                    return string.Format(CultureInfo.InvariantCulture, template(key), args);
                }
                catch (FormatException)
                {
                    return template(key);
                }
            }

            // With no tracked crops the report is only the 'nothing planted' line, even when
            // Missing is above zero.
            if (summary.Crops.Count == 0)
            {
                return Format("farm.report.none");
            }

            string crops = string.Join("; ",
                summary.Crops.Select(c => Format("farm.report.crop", cropName(c.Sapling), c.Growing, c.Ripe, c.Stalled)));

            string text = Format("farm.report.crops", crops);
            text += EtaText(summary, template);

            if (summary.Stalled > 0)
            {
                // Each stall reason becomes its localized name plus a count, ordered by the reason
                // value, for example 'no sun 2, too cold 1'.
                string why = string.Join(", ",
                    summary.StallReasons.OrderBy(k => k.Key).Select(k => template(FarmReadiness.StallKey(k.Key)) + " " + k.Value.ToString(CultureInfo.InvariantCulture)));
                text += Format("farm.report.stalled", why);
            }

            return text;
        }
    }
}
