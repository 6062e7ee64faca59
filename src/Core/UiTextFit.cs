/*
 * Decides how text fits the dialogue panel without a real font. A width measure, either one the
 * caller passes or EstimateWidth by default, drives fit tests, ellipsis cutting, word wrapping,
 * line-limited wrapping and font-size choice, so results repeat outside the engine. Wrap is the
 * core that LineCount, WrapLimited, ChooseFontSize and BlockHeight build on, and Ellipsize backs
 * WrapLimited and ShortLabel. No state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Pure text-fit decisions for the IMGUI dialogue panel.
    /// </summary>
    public static class UiTextFit
    {
        public const string Ellipsis = "…";

        /// <summary>
        /// Deterministic IMGUI-friendly width estimate. It avoids the installed
        /// font entirely, so it does not depend on Unity or a specific glyph
        /// atlas. Narrow characters are counted low, wide ones high.
        /// </summary>
        public static float EstimateWidth(string text, int fontSize)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            float units = 0f;
            foreach (char c in text)
            {
                // Width is a sum of per-character em fractions times the font size, and the tests
                // run in order, so M and W take 0.92 before the Latin capital range. For "Hi" at
                // size 10, H adds 0.66 and i adds 0.34, giving 10; Latin lowercase letters outside
                // the narrow and wide sets, and digits, fall to 0.58.
                if (c == ' ') units += 0.34f;
                else if (c == 'i' || c == 'l' || c == 'I' || c == '.' || c == ',' ||
                         c == ':' || c == ';' || c == '|' || c == '!' || c == '\'' ||
                         c == 'і' || c == 'ї') units += 0.34f;
                else if (c == 'm' || c == 'w' || c == 'M' || c == 'W' || c == 'Ж' ||
                         c == 'Ш' || c == 'Щ' || c == 'ш' || c == 'щ' || c == 'ж' ||
                         c == 'Ю' || c == 'ю' || c == 'Ы' || c == 'ы') units += 0.92f;
                else if ((c >= 'А' && c <= 'я') || (c >= 'A' && c <= 'Z')) units += 0.66f;
                else if (c >= 0x2E80) units += 1.0f;       // CJK: a full cell
                else units += 0.58f;
            }
            return units * fontSize;
        }

        public static bool Fits(string text, float maxWidth, int fontSize, UiTextMeasure measure = null)
        {
            measure = measure ?? EstimateWidth;
            return measure(text ?? "", fontSize) <= maxWidth + 0.01f;
        }

        public static string Ellipsize(string text, float maxWidth, int fontSize, UiTextMeasure measure = null)
        {
            text = text ?? "";
            measure = measure ?? EstimateWidth;
            // A width of zero or less, or one too narrow for the ellipsis alone, yields an empty
            // string rather than an overflow.
            if (maxWidth <= 0f) return "";
            if (measure(text, fontSize) <= maxWidth) return text;
            if (measure(Ellipsis, fontSize) > maxWidth) return "";

            // Binary search for the longest prefix that still fits once the ellipsis is appended,
            // which assumes width grows with length. Mid rounds up so lo advances and the loop
            // ends, and when no prefix fits lo stays 0 and the ellipsis alone is returned.
            int lo = 0;
            int hi = text.Length;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                int cut = SafeCut(text, mid);
                string candidate = text.Substring(0, cut).TrimEnd() + Ellipsis;
                if (measure(candidate, fontSize) <= maxWidth) lo = mid;
                else hi = mid - 1;
            }
            int finalCut = SafeCut(text, lo);
            return finalCut > 0 ? text.Substring(0, finalCut).TrimEnd() + Ellipsis : Ellipsis;
        }

        private static int SafeCut(string text, int length)
        {
            // Clamps the cut into the string and steps back one char when it would leave a high
            // surrogate without its low half, so a pair is never split.
            length = Math.Max(0, Math.Min(length, text.Length));
            if (length > 0 && length < text.Length && char.IsHighSurrogate(text[length - 1])) length--;
            return length;
        }

        public static List<string> Wrap(string text, float maxWidth, int fontSize, UiTextMeasure measure = null)
        {
            var lines = new List<string>();
            measure = measure ?? EstimateWidth;
            foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                // Each source line, an empty one included, yields at least one output line;
                // carriage returns are dropped so CRLF text splits like LF.
                if (raw.Length == 0) { lines.Add(""); continue; }
                var current = new StringBuilder();
                foreach (var word in raw.Split(' '))
                {
                    var candidate = current.Length == 0 ? word : current + " " + word;
                    // Words are added greedily with one space between them; splitting on single
                    // spaces turns runs of blanks into empty words, which are kept while the line
                    // is still empty.
                    if (measure(candidate, fontSize) <= maxWidth || (current.Length == 0 && word.Length == 0))
                    {
                        current.Clear();
                        current.Append(candidate);
                        continue;
                    }
                    if (current.Length > 0)
                    {
                        lines.Add(current.ToString());
                        current.Clear();
                    }
                    var rest = word;
                    // A word wider than a whole line is broken into chunks: the inner loop grows
                    // the chunk while one more char still fits, and each pass takes at least one
                    // char, so even a single over-wide char makes progress. The leftover part
                    // starts the next line.
                    while (rest.Length > 0 && measure(rest, fontSize) > maxWidth)
                    {
                        int cut = 1;
                        while (cut < rest.Length && measure(rest.Substring(0, SafeCut(rest, cut + 1)), fontSize) <= maxWidth)
                            cut++;
                        cut = Math.Max(1, SafeCut(rest, cut));
                        lines.Add(rest.Substring(0, cut));
                        rest = rest.Substring(cut);
                    }
                    current.Append(rest);
                }
                lines.Add(current.ToString());
            }
            return lines;
        }

        /// <summary>How many lines the text takes once wrapped.</summary>
        public static int LineCount(string text, float maxWidth, int fontSize, UiTextMeasure measure = null)
            => Wrap(text, maxWidth, fontSize, measure).Count;

        /// <summary>
        /// The panel has no scrollbar. This keeps the prefix of an over-long
        /// body and ends the last displayed line with "…" when the wrap would
        /// have needed more rows.
        /// </summary>
        public static string WrapLimited(string text, float maxWidth, int fontSize, int maxLines, UiTextMeasure measure = null)
        {
            // A maxLines below 1 is treated as 1, so the result always has a row.
            maxLines = Math.Max(1, maxLines);
            var lines = Wrap(text, maxWidth, fontSize, measure);
            if (lines.Count <= maxLines) return string.Join("\n", lines);
            var kept = lines.GetRange(0, maxLines);
            // The "…" is appended when it fits beside the last row; otherwise the next row is
            // joined on before ellipsizing, so the "…" marks text that really continues.
            var last = kept[maxLines - 1].TrimEnd();
            kept[maxLines - 1] = Fits(last + Ellipsis, maxWidth, fontSize, measure)
                ? last + Ellipsis
                : Ellipsize(kept[maxLines - 1] + " " + lines[maxLines], maxWidth, fontSize, measure);
            return string.Join("\n", kept);
        }

        public static int ChooseFontSize(string text, float maxWidth, int maxLines, int minSize,
                                         int maxSize, UiTextMeasure measure = null)
        {
            minSize = Math.Max(6, minSize);
            maxSize = Math.Max(minSize, maxSize);
            // Sizes are tried from maxSize down and the first whose wrap fits maxLines wins;
            // minSize is returned untested, so it may still overflow. With minSize 4 and maxSize
            // 3, both become 6.
            for (int size = maxSize; size > minSize; size--)
                if (LineCount(text, maxWidth, size, measure) <= maxLines) return size;
            return minSize;
        }

        public static string ShortLabel(string label, float maxWidth, int fontSize, UiTextMeasure measure = null)
        {
            label = (label ?? "").Trim();
            if (Fits(label, maxWidth, fontSize, measure)) return label;
            // A label that does not fit is cut to its first word, when a space follows a non-empty
            // first word, and that part is then ellipsized.
            int sep = label.IndexOf(' ');
            return Ellipsize(sep > 0 ? label.Substring(0, sep) : label, maxWidth, fontSize, measure);
        }

        /// <summary>
        /// Estimated block height for a bottom-anchored panel: the wrapped
        /// line count times the line height, plus the padding.
        /// </summary>
        public static float BlockHeight(string text, float maxWidth, int fontSize,
                                        float lineHeight, float padding,
                                        UiTextMeasure measure = null)
            => LineCount(text, maxWidth, fontSize, measure) * lineHeight + padding;
    }
}
