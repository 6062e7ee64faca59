/*
 * Turns timing-atlas JSON text into AttackTimingBook entries. TryImport parses the text, walks
 * each creature's attacks and drops those that are flagged, under-sampled or lack a usable hit
 * time. It pools the rest by creature, item and slot, then adds one averaged AttackTiming per pool
 * to the caller's book. Mean reads a single stats mean and yields NaN when it is missing;
 * TryImport then skips the attack or counts that value as zero. Results reach the caller only
 * through the book, the imported count and the detail string.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Import the generated LivingCompanionDatasets data/attack-atlas-core.json shape into
    /// an AttackTimingBook. Pure: string in, book entries out; no File/Config dependency,
    /// so tests cover malformed input without the game.
    ///
    /// Accepted JSON (fields beyond these are ignored, so large source revisions parse
    /// as long as the named fields remain stable):
    /// {
    ///   "schema_version": 1,
    ///   "creatures": [ {
    ///      "prefab": "Greydwarf",
    ///      "attacks": [ {
    ///         "item": "Greydwarf_attack",
    ///         "slot": "primary",
    ///         "problem": null,
    ///         "skipped": null,
    ///         "samples_valid": 4,
    ///         "stats_s": { "windup_to_hit": {"mean":0.888}, "hit_to_end":{"mean":0.978}, "duration":{"mean":1.867} }
    ///      } ] } ]
    /// }
    /// Invalid/problem/skipped entries are dropped rather than poisoning the book;
    /// entries that share prefab/item/slot are averaged and their sample counts summed.
    /// </summary>
    public static class AttackTimingJson
    {
        /// <summary>
        /// Size limit passed to the parser together with the literal 16; input the parser rejects
        /// surfaces as the "json ..." detail.
        /// </summary>
        public const int MaximumCharacters = 134217728;
        /// <summary>
        /// Attacks whose samples_valid is below this, missing or not a number are skipped. A
        /// fractional count is truncated first, so 3.9 counts as 3.
        /// </summary>
        public const int MinimumSamples = 3;

        /// <summary>
        /// Returns false only for a null book, empty text, a parse failure or a missing creatures
        /// array. Once the structure is accepted it returns true, even if zero timings were
        /// imported, and reports the count in imported and in detail.
        /// </summary>
        public static bool TryImport(string json, AttackTimingBook book, out int imported, out string detail)
        {
            imported = 0;
            detail = "";
            if (book == null) { detail = "no book"; return false; }
            if (string.IsNullOrEmpty(json)) { detail = "empty"; return false; }
            string src = json;
            // A leading byte-order mark is removed so text read with one still parses.
            if (src.Length > 0 && src[0] == '\uFEFF') src = src.Substring(1);

            LanguageJsonValue root;
            LanguageJsonError error;
            string d;
            if (!LanguageJsonParser.TryParse(src, MaximumCharacters, 16, out root, out error, out d) || root == null)
            {
                // The parser's error value goes into detail, and its message is appended after ":
                // " only when the message is non-empty.
                detail = "json " + error.ToString() + (d.Length > 0 ? ": " + d : "");
                return false;
            }
            LanguageJsonValue creatures;
            if (!root.TryGetMember("creatures", out creatures) || creatures.Kind != LanguageJsonKind.Array)
            {
                detail = "no creatures array";
                return false;
            }

            // Two passes per (creature, item, slot): gather per-variant means, then average them.
            var pooled = new System.Collections.Generic.Dictionary<string, double[]>(System.StringComparer.Ordinal);
            var names = new System.Collections.Generic.Dictionary<string, string[]>(System.StringComparer.Ordinal);
            foreach (LanguageJsonValue creature in creatures.Items)
            {
                LanguageJsonValue prefabValue;
                LanguageJsonValue attacks;
                // Malformed creatures (not an object, no string prefab, no attacks array) are
                // skipped one by one instead of failing the whole import.
                if (creature.Kind != LanguageJsonKind.Object) continue;
                if (!creature.TryGetMember("prefab", out prefabValue) || prefabValue.Kind != LanguageJsonKind.String) continue;
                if (!creature.TryGetMember("attacks", out attacks) || attacks.Kind != LanguageJsonKind.Array) continue;
                foreach (LanguageJsonValue atk in attacks.Items)
                {
                    LanguageJsonValue itemValue;
                    if (atk.Kind != LanguageJsonKind.Object) continue;
                    if (!atk.TryGetMember("item", out itemValue) || itemValue.Kind != LanguageJsonKind.String) continue;
                    // Slot defaults to primary when absent. Only the exact string "secondary" maps
                    // to the secondary key, so any other text counts as primary.
                    string slot = "primary";
                    LanguageJsonValue slotValue; if (atk.TryGetMember("slot", out slotValue) && slotValue.Kind == LanguageJsonKind.String) slot = slotValue.Text;
                    // A non-empty problem or skipped string drops the attack; null, an empty
                    // string or a non-string value leaves it in.
                    LanguageJsonValue problemValue; if (atk.TryGetMember("problem", out problemValue) && problemValue.Kind == LanguageJsonKind.String && problemValue.Text.Length > 0) continue;
                    LanguageJsonValue skippedValue; if (atk.TryGetMember("skipped", out skippedValue) && skippedValue.Kind == LanguageJsonKind.String && skippedValue.Text.Length > 0) continue;
                    int samples = 0;
                    LanguageJsonValue samplesValue; if (atk.TryGetMember("samples_valid", out samplesValue) && samplesValue.Kind == LanguageJsonKind.Number) samples = (int)samplesValue.Number;
                    if (samples < MinimumSamples) continue;
                    LanguageJsonValue stats;
                    if (!atk.TryGetMember("stats_s", out stats) || stats.Kind != LanguageJsonKind.Object) continue;
                    float hit = Mean(stats, "windup_to_hit");
                    float end = Mean(stats, "hit_to_end");
                    float dur = Mean(stats, "duration");
                    // Only the hit time must be finite and positive. Missing recovery or duration
                    // values do not reject the attack; they later add 0 to the pool.
                    if (!Finite(hit) || hit <= 0f) continue;

                    // Same layout as AttackTimingBook's key, so each pool maps to exactly one book
                    // entry.
                    string key = prefabValue.Text + '\x1F' + itemValue.Text + '\x1F' + (slot == "secondary" ? 's' : 'p');
                    double[] acc;
                    if (!pooled.TryGetValue(key, out acc))
                    {
                        acc = new double[5]; // windup, end, duration, variant count, samples
                        pooled[key] = acc;
                        // The parts are kept separately so the final pass does not need to split
                        // the key.
                        names[key] = new string[] { prefabValue.Text, itemValue.Text, slot == "secondary" ? "s" : "p" };
                    }
                    acc[0] += hit;
                    // A missing value adds 0 but still counts toward the divisor: two variants
                    // with hit_to_end 1.0 and missing give 0.5.
                    acc[1] += float.IsNaN(end) || float.IsInfinity(end) ? 0f : end;
                    acc[2] += float.IsNaN(dur) || float.IsInfinity(dur) ? 0f : dur;
                    acc[3]++; // variant count for mean of means
                    acc[4] += samples;
                }
            }
            // Each pool becomes one mean of means. For example, windups 0.8 and 1.0 with 4 and 5
            // samples give windup 0.9 and Samples 9. A pool always has at least one variant, so
            // the division never divides by zero.
            foreach (KeyValuePair<string, double[]> kv in pooled)
            {
                double[] acc = kv.Value;
                string[] nm = names[kv.Key];
                AttackTiming t = new AttackTiming(
                    (float)(acc[0] / acc[3]),
                    (float)(acc[1] / acc[3]),
                    (float)(acc[2] / acc[3]),
                    (int)acc[4]);
                // Add can still refuse a pool: empty prefab or item, a hit time of 30 s or more,
                // or the MaximumAttacks cap. imported counts only accepted pools, and an accepted
                // pool replaces any timing already stored under the same key.
                if (book.Add(nm[0], nm[1], nm[2] == "s", t)) imported++;
            }
            detail = "imported " + imported.ToString(CultureInfo.InvariantCulture) + " attack timings";
            return true;
        }

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        /// <summary>
        /// Reads stats[name].mean and returns NaN when the field is absent, is not an object, or
        /// has a non-numeric mean.
        /// </summary>
        private static float Mean(LanguageJsonValue stats, string name)
        {
            LanguageJsonValue field;
            if (!stats.TryGetMember(name, out field) || field.Kind != LanguageJsonKind.Object) return float.NaN;
            LanguageJsonValue value;
            if (!field.TryGetMember("mean", out value) || value.Kind != LanguageJsonKind.Number) return float.NaN;
            return (float)value.Number;
        }
    }
}
