namespace Altarex.Valheim.LivingCompanion.Core {
    /// The mountable-ledge gate, as a decision: pure, so a deployed flag can be proven without
    /// booting Valheim. Wraps <see cref="MovementTerrainRules.Ledge"/> with the scan verdicts
    /// the controller computes, and names the condition that failed.
    public static class LedgeJumpGate {
        public static LedgeGateReason Evaluate(in LedgeProbe p, float apex, float detourExtra, bool detourExists,
            float stamina, float maxStamina, bool encumbered, bool inWater) {
            if (!MovementJumpRules.Finite(p.Height) || !MovementJumpRules.Finite(p.TopDepth)
                || !MovementJumpRules.Finite(apex) || !MovementJumpRules.Finite(stamina)
                || !MovementJumpRules.Finite(maxStamina)) {
                return LedgeGateReason.NotFinite;
            }
            // A negative height is a drop, and up to 0.35 m is an ordinary step. Both are refused
            // before the other checks.
            if (p.Height < 0f) return LedgeGateReason.Drop;
            if (p.Height <= 0.35f) return LedgeGateReason.Step;
            if (p.Hazard) return LedgeGateReason.Hazard;
            if (!p.TopFound) return LedgeGateReason.NoTop;

            // The terrain verdict works below the top, where a scan failure cannot hide:
            // the applied depth decides swimming versus splash, the run-up and the
            // clearance decide whether the native force lands.
            if (MovementTerrainRules.Ledge(p.Height, apex, detourExtra, detourExists,
                    stamina, maxStamina, p.TopDepth >= MovementJumpRules.TopDepthForJump,
                    p.RunUpClear, p.HeadroomClear, encumbered, inWater) != LedgeVerdict.Jump) {
                return LedgeGateReason.Verdict;
            }

            // Every sample at or under landing height must find ground near the top level.
            if (!LandOk(p.Land1, p.Height) || !LandOk(p.Land2, p.Height) || !LandOk(p.Land3, p.Height)) {
                return LedgeGateReason.EdgeUnsafe;
            }
            // NaN is rejected before the infinity checks below.
            if (float.IsNaN(p.FarAhead)) {
                return LedgeGateReason.FarUnsafe;
            }
            // Positive infinity is the caller's signal that the far sample found a walkable surface out
            // of the scan range, which is always above this ledge and so always a safe landing. Negative
            // infinity must not pass this guard: p.Height - negative-infinity would never exceed the
            // fall limit, jumping the companion into what proved to be no footing.
            if (!float.IsPositiveInfinity(p.FarAhead)
                && (float.IsNegativeInfinity(p.FarAhead) || p.Height - p.FarAhead > MovementJumpRules.FarDropLimit)) {
                return LedgeGateReason.FarUnsafe;
            }
            return LedgeGateReason.Jump;
        }
        // NaN ground (water, or no terrain found at the column) fails: better to walk around than to
        // leap onto an unknown.
        private static bool LandOk(float land, float height) {
            return MovementJumpRules.Finite(land)
                && System.Math.Abs(land - height) <= MovementJumpRules.LandTolerance;
        }
    }
}
