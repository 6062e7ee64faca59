/*
 * Turns a stream of small note facts into a bounded, grouped and sorted view for the notes panel.
 * Build reads at most MaximumInputs items, cleans each text with Clean, drops items with an
 * unknown group or empty text, and derives age parts, distance and a compass sector. Raw ages are
 * kept in a side dictionary keyed by entry, because the entry itself keeps only rounded age parts.
 * Each of the six groups is then sorted and trimmed, in group order, against both a per-group
 * limit and one overall budget, so later groups can get fewer entries.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// One cleaned note paired with the presentation facts the panel needs to draw it.
    /// </summary>
    public sealed class UiNoteEntry
    {
        public UiNoteGroup Group;
        public string Text = "";
        public UiNoteSource Source;

        /// <summary>Presentational age parts; the panel supplies the units and pluralisation.</summary>
        public UiAgeUnit AgeUnit;

        public int AgeValue;
        public bool HasPosition;
        /// <summary>
        /// Rounded horizontal distance, or -1 when the entry has no usable position.
        /// </summary>
        public int Distance;

        /// <summary>Eight-way compass sector from the current player, or -1 when the direction is too close to call.</summary>
        public int Compass = -1;

        public bool Stale;
        public int Quantity = 1;
    }

    public sealed class UiNotesView
    {
        /// <summary>
        /// Six lists indexed by the group's byte value, holding only the entries kept after limits.
        /// </summary>
        public readonly List<UiNoteEntry>[] ByGroup = new[]
        {
            new List<UiNoteEntry>(), new List<UiNoteEntry>(), new List<UiNoteEntry>(),
            new List<UiNoteEntry>(), new List<UiNoteEntry>(), new List<UiNoteEntry>()
        };

        /// <summary>
        /// Valid entries per group before any limit is applied.
        /// </summary>
        public readonly int[] Totals = new int[6];
        public int Shown;
        public int Received;
        public bool Truncated;
        public bool Empty => Shown == 0;
    }

    /// <summary>
    /// The bounded visual model for the notes view. It never receives game objects; the renderer supplies small facts
    /// and owns icons and text formatting. This class normalises, bounds, groups and orders only.
    /// </summary>
    public static class UiNotesModel
    {
        public const int MaximumPerGroup = 8;
        public const int MaximumTotal = 40;
        public const int MaximumText = 160;
        public const int MaximumInputs = 600;

        public static UiNotesView Build(IEnumerable<UiNoteInput> inputs, int perGroup = MaximumPerGroup, int total = MaximumTotal)
        {
            UiNotesView view = new UiNotesView();
            // Caller limits are forced into 1..32 per group and 1..200 overall.
            perGroup = Math.Max(1, Math.Min(perGroup, 32));
            total = Math.Max(1, Math.Min(total, 200));
            if (inputs == null)
            {
                return view;
            }

            List<UiNoteEntry>[] all = new List<UiNoteEntry>[6];
            for (int g = 0; g < 6; g++)
            {
                all[g] = new List<UiNoteEntry>();
            }

            int received = 0;
            Dictionary<UiNoteEntry, long> ages = new Dictionary<UiNoteEntry, long>();
            foreach (UiNoteInput input in inputs)
            {
                // The counter also counts items that are skipped later; reading item 601 marks the
                // view truncated and stops.
                if (++received > MaximumInputs)
                {
                    view.Truncated = true;
                    break;
                }

                int group = (byte)input.Group;
                if (group < 0 || group > 5)
                {
                    continue;
                }

                string text = Clean(input.Text);
                if (text.Length == 0)
                {
                    continue;
                }

                UiNoteEntry entry = new UiNoteEntry
                {
                    Group = input.Group,
                    Text = text,
                    Source = Enum.IsDefined(typeof(UiNoteSource), input.Source) ? input.Source : UiNoteSource.Saw,
                    Stale = input.Stale,
                    Quantity = Math.Max(1, Math.Min(input.Quantity, 9999))
                };
                // Negative ages count as zero, which reads as "now".
                long age = Math.Max(0L, input.AgeSeconds);
                AgeParts(age, out entry.AgeUnit, out entry.AgeValue);

                // Distance and compass are used only when the position is flagged and both offsets
                // are finite and below a million.
                bool plausibleMeasurement = IsFinite(input.Dx) && IsFinite(input.Dz)
                    && Math.Abs(input.Dx) < 1000000f && Math.Abs(input.Dz) < 1000000f;
                entry.HasPosition = input.HasPosition && plausibleMeasurement;
                // Example: offsets 3 and 4 give a distance of 5.
                entry.Distance = entry.HasPosition
                    ? (int)Math.Round(Math.Sqrt((double)(input.Dx * input.Dx + input.Dz * input.Dz)))
                    : -1;
                // Closer than 3 units, the direction is left as -1.
                entry.Compass = entry.HasPosition && entry.Distance >= 3 ? CompassIndex(input.Dx, input.Dz) : -1;
                all[group].Add(entry);
                ages[entry] = age;
            }

            int remaining = total;
            for (int g = 0; g < 6; g++)
            {
                List<UiNoteEntry> list = all[g];
                view.Totals[g] = list.Count;
                // Groups 1, 2 and 3 order by distance when both entries have a position; the
                // others order by age.
                bool byPlace = g == 1 || g == 2 || g == 3;
                list.Sort((a, b) => Compare(a, b, byPlace, ages));

                // With 10 entries, a per-group limit of 8 and 5 left in the budget, only 5 are
                // kept and the view is marked truncated.
                int keep = Math.Min(Math.Min(list.Count, perGroup), remaining);
                for (int i = 0; i < keep; i++)
                {
                    view.ByGroup[g].Add(list[i]);
                }

                if (keep < list.Count)
                {
                    view.Truncated = true;
                }

                remaining -= keep;
                view.Shown += keep;
            }

            // The counter reaches 601 when reading stopped early, so it is capped here.
            view.Received = Math.Min(received, MaximumInputs);
            return view;
        }

        private static int Compare(UiNoteEntry a, UiNoteEntry b, bool byPlace, Dictionary<UiNoteEntry, long> ages)
        {
            // Current notes come before stale ones.
            if (a.Stale != b.Stale)
            {
                return a.Stale ? 1 : -1;
            }

            int place;
            // If either entry lacks a position, the comparison uses age, smallest first, so the
            // newest notes lead.
            if (byPlace && a.HasPosition && b.HasPosition)
            {
                place = a.Distance.CompareTo(b.Distance);
            }
            else
            {
                ages.TryGetValue(a, out long agesValueA);
                ages.TryGetValue(b, out long agesValueB);
                place = agesValueA.CompareTo(agesValueB);
            }

            // Ordinal text comparison breaks ties, so equal notes still sort in a fixed order.
            return place != 0 ? place : string.CompareOrdinal(a.Text, b.Text);
        }

        /// <summary>Removes control characters, collapses runs of whitespace, and bounds visible length.</summary>
        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            StringBuilder builder = new StringBuilder(Math.Min(text.Length, MaximumText + 1));
            bool pendingSpace = false;
            foreach (char ch in text)
            {
                if (char.IsControl(ch) || char.IsWhiteSpace(ch))
                {
                    // Whitespace before the first visible character is dropped; a run between
                    // words becomes one space, and a run at the end is never written.
                    pendingSpace = builder.Length > 0;
                    continue;
                }

                if (pendingSpace)
                {
                    builder.Append(' ');
                    pendingSpace = false;
                }

                // Extremely long text stops being copied once it is past the visible bound.
                builder.Append(ch);
                // Copying stops at 163 characters, which is enough to know the text needs the
                // ellipsis.
                if (builder.Length > MaximumText + 2)
                {
                    break;
                }
            }

            string normalised = builder.ToString().TrimEnd();
            if (normalised.Length <= MaximumText)
            {
                return normalised;
            }

            // The result is 159 characters plus an ellipsis; if character 158 is a high surrogate
            // the cut moves back one so a pair is not split.
            int cut = MaximumText - 1;
            if (char.IsHighSurrogate(normalised[cut - 1]))
            {
                cut--;
            }

            return normalised.Substring(0, cut).TrimEnd() + "…";
        }

        /// <summary>Decomposes an age into the smallest elapsed unit. The caller localises the unit name and its pluralisation.</summary>
        public static void AgeParts(long seconds, out UiAgeUnit unit, out int value)
        {
            // Example: 29 s is now; 90 s rounds to 2 minutes; 3599 s gives 60 minutes; 172799 s
            // gives 47 hours; 172800 s gives 2 days.
            if (seconds < 30)
            {
                unit = UiAgeUnit.Now;
                value = 0;
                return;
            }

            if (seconds < 3600)
            {
                unit = UiAgeUnit.Minutes;
                value = (int)Math.Max(1.0, Math.Round(seconds / 60.0));
                return;
            }

            if (seconds < 172800)
            {
                unit = UiAgeUnit.Hours;
                value = (int)(seconds / 3600);
                return;
            }

            unit = UiAgeUnit.Days;
            value = (int)Math.Min(99999, seconds / 86400);
        }

        /// <summary>
        /// Eight-way compass sector for a horizontal offset on the world plane (dx east, dz north), in
        /// N, NE, E, SE, S, SW, W, NW order.
        /// </summary>
        public static int CompassIndex(float dx, float dz)
        {
            // Atan2 with east first measures the angle clockwise from north: an offset of (1, 1)
            // gives 45 degrees, and floor(67.5 / 45) = 1 is NE.
            double degrees = Math.Atan2(dx, dz) * 180.0 / Math.PI;
            if (degrees < 0.0)
            {
                degrees += 360.0;
            }

            // The 22.5-degree shift centres each sector on its heading, and modulo 8 folds 337.5
            // degrees and above back to N.
            return (int)Math.Floor((degrees + 22.5) / 45.0) % 8;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
