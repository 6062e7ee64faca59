namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What the keep-alive's game patches cost per frame, over the last <see cref="Frames"/> frames:
    /// their mean and their largest. Example: frames costing 1, 2 and 6 ms give 3 ms mean and 6 ms max.
    /// </summary>
    public sealed class ActiveWorldCostMeter
    {
        public const int Frames = 120;

        private readonly double[] ring = new double[Frames];
        private int count;
        private int next;
        private double sum;

        public double AverageMs => count == 0 ? 0d : sum / count;

        public double MaxMs
        {
            get
            {
                double max = 0d;
                for (int i = 0; i < count; i++)
                    if (ring[i] > max) max = ring[i];
                return max;
            }
        }

        /// <summary>A non-finite or negative cost is dropped.</summary>
        public void Add(double frameMs)
        {
            if (double.IsNaN(frameMs) || double.IsInfinity(frameMs) || frameMs < 0d) return;
            if (count == Frames) sum -= ring[next];
            else count++;
            ring[next] = frameMs;
            sum += frameMs;
            next = (next + 1) % Frames;
        }

        public void Reset()
        {
            count = 0;
            next = 0;
            sum = 0d;
        }
    }
}
