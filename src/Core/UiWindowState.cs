/*
 * Stores and restores the window's tab, its optional centre position as screen fractions, and the
 * user scale. The state is kept as one line of six '|'-separated fields: the magic tag, x, y,
 * scale, tab, and an FNV-1a checksum of the first five fields. TryDecode rejects the line for a
 * bad length, field count, magic, checksum, number format or range. On any rejection it leaves a
 * default state, so a partly read line never reaches the window.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class UiWindowState
    {
        /// <summary>
        /// Index into UiTabModel.All.
        /// </summary>
        public int Tab;

        // Позиция — доли 0..1 от экрана центра окна; NaN когда ещё не двигали.
        public float FractionX = float.NaN;
        public float FractionY = float.NaN;
        /// <summary>
        /// Encode passes this through UiScaleRules.ClampUser; TryDecode accepts only 0.7..1.5.
        /// </summary>
        public float UserScale = 1f;

        public bool HasPosition { get { return !float.IsNaN(FractionX) && !float.IsNaN(FractionY); } }
    }

    // Состояние окна в одной строке. Контрольная сумма отсекает обрезанную или
    // испорченную строку до того, как поля окна получат из неё хоть одно число.
    public static class UiWindowStateCodec
    {
        public const string Magic = "lcui1";
        public const int MaximumLength = 96;

        public static string Encode(UiWindowState state)
        {
            // HasPosition needs both fractions, so if either is NaN both are written as "-".
            string x = state.HasPosition ? Number(Math.Max(0f, Math.Min(1f, state.FractionX))) : "-";
            string y = state.HasPosition ? Number(Math.Max(0f, Math.Min(1f, state.FractionY))) : "-";
            // For example, x 0.5, y 0.25 and tab 2 give the magic, "0.5", "0.25", the clamped
            // scale and "2", joined by '|'. The checksum of that text is then appended.
            string value = Magic + "|" + x + "|" + y + "|" + Number(UiScaleRules.ClampUser(state.UserScale)) + "|" + UiTabModel.Clamp(state.Tab).ToString(CultureInfo.InvariantCulture);
            return value + "|" + Checksum(value);
        }

        public static bool TryDecode(string? text, out UiWindowState state)
        {
            // On failure the caller gets a fresh default: tab 0, no position, scale 1.
            state = new UiWindowState();
            // The length check runs before Trim, so surrounding spaces count toward the limit.
            if (text == null || text.Length == 0 || text.Length > MaximumLength)
            {
                return false;
            }
            string[] parts = text.Trim().Split('|');
            if (parts.Length != 6 || parts[0] != Magic)
            {
                return false;
            }
            // Rebuilds exactly the text that was hashed on encode, since no field can contain '|'.
            string data = parts[0] + "|" + parts[1] + "|" + parts[2] + "|" + parts[3] + "|" + parts[4];
            if (!string.Equals(parts[5], Checksum(data), StringComparison.Ordinal))
            {
                return false;
            }
            var candidate = new UiWindowState();
            // Only two dashes together mean "no position". A single dash fails TryNumber, so the
            // whole decode fails.
            if (parts[1] == "-" && parts[2] == "-")
            {
                candidate.FractionX = float.NaN;
                candidate.FractionY = float.NaN;
            }
            else
            {
                if (!TryNumber(parts[1], 0f, 1f, out float x) || !TryNumber(parts[2], 0f, 1f, out float y))
                {
                    return false;
                }
                candidate.FractionX = x;
                candidate.FractionY = y;
            }
            if (!TryNumber(parts[3], 0.7f, 1.5f, out float scale)
                || !int.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out int tab)
                || !UiTabModel.IsValid(tab))
            {
                return false;
            }
            candidate.UserScale = scale;
            candidate.Tab = tab;
            state = candidate;
            return true;
        }

        // Четыре знака после точки, инвариантная культура.
        private static string Number(float value) { return value.ToString("0.####", CultureInfo.InvariantCulture); }

        private static bool TryNumber(string text, float min, float max, out float value)
        {
            value = 0f;
            // Ten characters at most; the character filter below runs before parsing.
            if (text.Length == 0 || text.Length > 10)
            {
                return false;
            }
            foreach (char c in text)
            {
                // Никакого пробела, знака или экспоненты: только цифры и точка.
                if (c < '0' || c > '9')
                {
                    if (c != '.') return false;
                }
            }
            return float.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value) && value >= min - 0.00001f && value <= max + 0.00001f;
        }

        public static string Checksum(string text)
        {
            // FNV-1a: не криптография, только проверка целостности строки.
            uint hash = 2166136261u;
            // Each UTF-16 character is XORed in whole rather than byte by byte. The uint multiply
            // wraps around on overflow, and the result is eight lowercase hex digits.
            foreach (char c in text)
            {
                hash ^= c;
                hash *= 16777619u;
            }
            return hash.ToString("x8", CultureInfo.InvariantCulture);
        }
    }
}
