/*
 * Lets a caller set, zero and read the two walk-home override integers kept on LongTripConfig, and
 * ask a companion body's CompanionLongTrip component for its home-site forecast. Scale and Reset
 * write the same shared static fields that SegmentOverride and TripLoadOverride read back.
 */
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Development seam for the deposit-stop balance scaling and for the walk-home forecast inspection.
    /// </summary>
    public static class HaulHomeProbe
    {
        /// <summary>Balance scaling for the segmented walk-home deposit stop; negative values become 0.</summary>
        public static void Scale(int segment, int tripLoad)
        {
            // Negative inputs are stored as 0, so Scale(-5, 40) leaves a segment of 0 and a trip
            // load of 40.
            LongTripConfig.HomeSegmentOverride = segment < 0 ? 0 : segment;
            LongTripConfig.HomeTripLoadOverride = tripLoad < 0 ? 0 : tripLoad;
        }

        public static void Reset()
        {
            LongTripConfig.HomeSegmentOverride = 0;
            LongTripConfig.HomeTripLoadOverride = 0;
        }

        public static int SegmentOverride => LongTripConfig.HomeSegmentOverride;

        public static int TripLoadOverride => LongTripConfig.HomeTripLoadOverride;

        public static bool TryForecastSite(
            CompanionHumanoid body,
            Vector3 home,
            out Vector3 site,
            out float metresFromHome,
            out int sources,
            out string note)
        {
            // The out values are set before any return, so a failed lookup yields the zero vector,
            // a NaN distance and zero sources.
            site = Vector3.zero;
            metresFromHome = float.NaN;
            sources = 0;
            note = "";

            var long_trip = body == null ? null : body.GetComponent<CompanionLongTrip>();
            // A null body and a body without the component both give the same note and false.
            if (long_trip == null)
            {
                note = "no CompanionLongTrip";
                return false;
            }

            return long_trip.ForecastHomeSite(home, out site, out metresFromHome, out sources, out note);
        }
    }
}
