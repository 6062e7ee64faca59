/*
 * Validates text typed into UI fields before parsing it, yielding a whole-number quantity or a
 * radius in metres.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class BasicUiInputs
    {
        /// <summary>
        /// Accepts 1 to 5 plain digits and a value from 1 to actualMaximum, which must itself lie
        /// between 1 and 100000. Example: "007" gives 7.
        /// </summary>
        public static bool Quantity(string? text, int actualMaximum, out int quantity)
        {
            quantity = 0;
            if (string.IsNullOrEmpty(text) || text!.Length > 5 || actualMaximum < 1 || actualMaximum > 100000)
            {
                return false;
            }

            foreach (var ch in text)
            {
                if (ch < '0' || ch > '9')
                {
                    return false;
                }
            }

            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out quantity) &&
                   quantity >= 1 && quantity <= actualMaximum;
        }

        /// <summary>
        /// Up to 5 characters of digits with at most one '.' or ','; a comma is read as a decimal
        /// point. Example: "12,5" gives 12.5, while "8" fails the 12 to 64 range.
        /// </summary>
        public static bool Radius(string? text, out float metres)
        {
            metres = 0f;
            if (string.IsNullOrEmpty(text) || text!.Length > 5)
            {
                return false;
            }

            var separators = 0;
            foreach (var ch in text)
            {
                if (ch == '.' || ch == ',')
                {
                    if (++separators > 1)
                    {
                        return false;
                    }

                    continue;
                }

                if (ch < '0' || ch > '9')
                {
                    return false;
                }
            }

            return float.TryParse(text.Replace(',', '.'), NumberStyles.AllowDecimalPoint,
                                  CultureInfo.InvariantCulture, out metres) &&
                   metres >= 12f && metres <= 64f;
        }
    }
}
