using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The frame time the keep-alive judges by: the mean of the frames sampled within the last
    /// <see cref="WindowSeconds"/>. With no such frame the reading is NaN, which never holds work
    /// back. Example: frames of 16 and 20 ms at 10.0 s and 10.5 s read 18 ms at 11.0 s and NaN at 13.0 s.
    /// </summary>
    public sealed class ActiveWorldFrameGauge
    {
        public const double WindowSeconds = 2d;

        private readonly Queue<(double At, double Ms)> samples = new Queue<(double At, double Ms)>();
        private double sum;

        /// <summary>When the last frame was sampled; NaN before the first.</summary>
        public double LastSampleAt { get; private set; } = double.NaN;

        /// <summary>A non-finite or negative frame time, or a time running backwards, is dropped.</summary>
        public void Add(double now, double frameMs)
        {
            if (double.IsNaN(now) || double.IsInfinity(now) || double.IsNaN(frameMs) || double.IsInfinity(frameMs) || frameMs < 0d)
                return;
            if (!double.IsNaN(LastSampleAt) && now < LastSampleAt) return;
            samples.Enqueue((now, frameMs));
            sum += frameMs;
            LastSampleAt = now;
            Trim(now);
        }

        public double SmoothedMs(double now)
        {
            Trim(now);
            return samples.Count == 0 ? double.NaN : sum / samples.Count;
        }

        public void Reset()
        {
            samples.Clear();
            sum = 0d;
            LastSampleAt = double.NaN;
        }

        private void Trim(double now)
        {
            while (samples.Count > 0 && now - samples.Peek().At > WindowSeconds)
                sum -= samples.Dequeue().Ms;
            if (samples.Count == 0) sum = 0d;
        }
    }
}
