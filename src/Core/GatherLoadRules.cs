using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>A companion's answer to one question: what he carries, and what the
    /// chest may still hold.</summary>
    public readonly struct GatherLoad
    {
        /// <summary>Weight in units.</summary>
        public readonly double Weight;
        /// <summary>Capacity in the same units.</summary>
        public readonly double MaxWeight;

        public GatherLoad(double weight, double maxWeight)
        {
            Weight = weight;
            MaxWeight = maxWeight;
        }

        /// <summary>False when the capacity is unknown or a reading is broken.</summary>
        public bool Valid => !double.IsNaN(Weight) && !double.IsNaN(MaxWeight)
            && !double.IsInfinity(Weight) && !double.IsInfinity(MaxWeight)
            && Weight >= 0 && MaxWeight > 0;

        /// <summary>
        /// An invalid load reads as 0, the same as an empty pack. Callers that must tell the two
        /// apart check Valid, as AtDepositLine does.
        /// </summary>
        public double Fraction => !Valid ? 0 : Weight / MaxWeight;
    }

    /// <summary>Pure mass arithmetic that keeps a companion a premium porter: he fills a
    /// load to a share of his maximum and heads home once that line is reached.</summary>
    public static class GatherLoadRules
    {
        /// <summary>The default working line: 85 per cent of the maximum.</summary>
        public const double DefaultDepositFraction = 0.85;
        /// <summary>Floor for a line: below it a companion would idle with a half-full pack
        /// between every swing.</summary>
        public const double MinimumFraction = 0.3;
        /// <summary>Ceiling: a line at one hundred per cent is not a line at all.</summary>
        public const double MaximumFraction = 1.0;

        /// <summary>Clamps a configured fraction into [MinimumFraction, MaximumFraction];
        /// zero, negative or NaN disables the line and yields zero.</summary>
        public static double Clamp(double fraction)
        {
            // Out-of-range values are pulled into range: 0.1 gives 0.3, 1.5 gives 1.0, and
            // positive infinity gives 1.0. Negative infinity gives 0.
            if (double.IsNaN(fraction) || fraction <= 0) return 0;
            return Math.Min(MaximumFraction, Math.Max(MinimumFraction, fraction));
        }

        /// <summary>True when the companion is at or past the line: stop filling, head home.
        /// A disabled or unreadable line is never "at" the line.</summary>
        public static bool AtDepositLine(in GatherLoad load, double fraction)
        {
            double f = Clamp(fraction);
            // Example: with a weight of 255 and a capacity of 300 the fraction is 0.85, so the
            // default line is reached.
            return f > 0 && load.Valid && load.Fraction >= f;
        }

        /// <summary>How many whole units of an item still fit under the line, by pure mass.
        /// Int.MaxValue when the line is disabled or the load unreadable, the item's maximum
        /// stack when it weighs nothing, zero when the line already is passed.</summary>
        public static int UnitsUntilLine(in GatherLoad load, string item, double fraction)
        {
            double f = Clamp(fraction);
            // int.MaxValue means "no limit from the line", and BatchUnits then keeps the whole
            // remainder.
            if (f <= 0 || !load.Valid) return int.MaxValue;
            // Example: f 0.85, capacity 300, weight 200 leaves a room of 55. At 2 per unit that is
            // floor(27.5) = 27 units.
            double room = f * load.MaxWeight - load.Weight;
            if (room <= 0) return 0;
            double per = GatherCatalog.WeightOf(item);
            // A weightless item would divide by almost zero, so it is capped at one full stack
            // instead.
            if (per <= 0.0001) return GatherCatalog.MaxStackOf(item);
            // The 1e-9 offsets floating-point error: with a room of 1.2 and 0.4 per unit, the
            // quotient is 2.9999999999999996 and would floor to 2 instead of 3.
            double units = Math.Floor(room / per + 1e-9);
            // Capping at 2^30-1 keeps the int cast in range and keeps the result below
            // int.MaxValue, which means "no line".
            return (int)Math.Min(1073741823, units);
        }

        /// <summary>The unit count to gather in one stop: the remainder, cut down to what
        /// still fits under the line. Never above `remainder`.</summary>
        public static int BatchUnits(in GatherLoad load, string item, int remainder, double fraction)
        {
            // A zero or negative remainder asks for nothing.
            if (remainder <= 0) return 0;
            int upperBound = remainder;
            int fits = UnitsUntilLine(in load, item, fraction);
            if (fits < upperBound) upperBound = fits;
            return upperBound;
        }

        /// <summary>How many full carries a job needs in total units: the pure div+ceil the
        /// companion plans with.</summary>
        public static int TripsNeeded(double maxWeight, double baseWeight, string item, int units, double fraction)
        {
            if (units <= 0) return 0;
            double f = Clamp(fraction);
            // A disabled line or an unknown capacity plans everything as a single trip.
            if (f <= 0 || maxWeight <= 0) return 1;
            double room = f * maxWeight - Math.Max(0, baseWeight);
            double per = GatherCatalog.WeightOf(item);
            // When the base weight already fills the line, or the item weighs nothing, the plan is
            // still one trip.
            if (room <= 0 || per <= 0.0001) return 1;
            // At least one unit per trip, so the division below never divides by zero even when
            // one unit outweighs the room.
            int perTrip = Math.Max(1, (int)Math.Floor(room / per + 1e-9));
            // Ceiling division. Example: a capacity of 300, a base of 55 and f 0.85 leave a room
            // of 200; at 2 per unit that is 100 per trip, so 250 units need 3 trips.
            return (units + perTrip - 1) / perTrip;
        }
    }
}
