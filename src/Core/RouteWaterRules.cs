/*
 * Scans sampled water depths along a route, each sample standing for step metres. It reports total
 * swim distance, the deepest finite sample, the count of separate swim runs, and where the first
 * run starts and ends. Bad input returns the empty result with both indices at −1.
 */
namespace Altarex.Valheim.LivingCompanion.Core {
    public static class RouteWaterRules {
        public static RouteWater Analyze(float[] depths, int count, float step, float swimDepth) {
            RouteWater result = new RouteWater { FirstEntry = -1, FirstExit = -1 };
            if (depths == null || count <= 0 || count > depths.Length || !(step > 0f) || float.IsInfinity(step) || float.IsNaN(step)) {
                return result;
            }
            bool inRun = false;
            int runStart = -1;
            for (int i = 0; i < count; i++) {
                float depth = depths[i];
                // Swim means the sample is classed as swimming; non-swim samples end a run.
                bool swim = MovementWaterRules.Classify(depth, swimDepth) == WaterClass.Swim;
                if (MovementWaterRules.Finite(depth) && depth > result.MaxDepth) {
                    result.MaxDepth = depth;
                }
                if (swim) {
                    result.SwimMeters += step;
                    if (!inRun) {
                        inRun = true;
                        runStart = i;
                        result.Runs++;
                        if (result.FirstEntry < 0) {
                            result.FirstEntry = i;
                        }
                    }
                } else if (inRun) {
                    inRun = false;
                    if (result.FirstExit < 0) {
                        result.FirstExit = i;
                        // Only the first run sets the exit. For example, swim samples at indices 2
                        // to 4 with step 0.5 give exit 5 and a length of 1.5 m.
                        result.FirstRunMeters = (i - runStart) * step;
                    }
                }
            }
            if (inRun && result.FirstExit < 0) {
                // The route ends while the water does not: EndPos is the handoff point.
                result.FirstExit = count;
                // A run still open at the end gets exit = count, with its length measured up to
                // the route's end.
                result.FirstRunMeters = (count - runStart) * step;
                result.RunEndsRoute = true;
            }
            return result;
        }
    }
}
