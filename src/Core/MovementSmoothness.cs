/*
 * Records one walk as timestamped position and goal-distance samples and, once the walk ends,
 * scores how smoothly it moved while still far from the goal. Add appends a sample and computes an
 * instantaneous speed over a trailing 0.08 s window. Finish replays those speeds against a 1 s
 * trailing cruise peak to count brief dips below 40% of cruise that recover to 70%, the longest
 * stand-still, and the time-weighted mean and spread of speed. The five lists stay index-aligned,
 * one entry per accepted sample, and keep growing until Reset or Capacity.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

public sealed class MovementSmoothness
{
    public const float WindowSeconds = 0.08f;        // deliberately below frame cadence; sub-100 ms resolution
    public const float CruiseWindowSeconds = 1.0f;   // cruise = max instantaneous over this trailing window
    public const float FarMeters = 5f;
    public const float CruiseMin = 2f;
    public const float StallSpeed = 0.3f;
    public const float DipFraction = 0.4f;
    public const float RecoverFraction = 0.7f;
    public const float MinDipSeconds = 0.04f;
    public const float MaxDipSeconds = 1.5f;
    public const int Capacity = 12000;

    private readonly List<float> t = new List<float>(1024);
    private readonly List<float> x = new List<float>(1024);
    private readonly List<float> z = new List<float>(1024);
    private readonly List<float> g = new List<float>(1024);
    private readonly List<float> v = new List<float>(1024); // instantaneous, NaN until the window fills

    public SmoothnessReport Report; // last finished report, valid=true once set

    public int Count => t.Count;

    public void Reset()
    {
        t.Clear();
        x.Clear();
        z.Clear();
        g.Clear();
        v.Clear();
        Report = default;
    }

    public bool Add(float now, float px, float pz, float goalDistance)
    {
        // Rejects NaN inputs, infinite positions and every sample past Capacity, so a long walk
        // stops recording at 12000 samples instead of growing.
        if (float.IsNaN(now) || float.IsNaN(px) || float.IsNaN(pz) || float.IsNaN(goalDistance)
            || float.IsInfinity(px) || float.IsInfinity(pz) || t.Count >= Capacity)
            return false;
        // Timestamps must strictly increase; an equal or earlier time is dropped, which keeps
        // every span and dt used later positive.
        if (t.Count > 0 && now <= t[t.Count - 1])
            return false;
        t.Add(now);
        x.Add(px);
        z.Add(pz);
        g.Add(goalDistance);
        int hi = t.Count - 1;
        int lo = hi;
        // Walks back to the newest earlier sample that is at least WindowSeconds old. Example:
        // samples at 0.00, 0.05 and 0.10 with now 0.10 stop at lo=0 with span 0.10, so speed is
        // the straight-line distance divided by 0.10 s.
        while (lo > 0 && now - t[lo] < WindowSeconds)
            lo--;
        float span = now - t[lo];
        // If lo reached the first sample without the span reaching 0.08 s, the speed is NaN and
        // Finish skips that sample.
        v.Add(lo < hi && span >= WindowSeconds ? Distance(x[lo], z[lo], px, pz) / span : float.NaN);
        return true;
    }

    private static float Distance(float ax, float az, float bx, float bz)
    {
        float dx = bx - ax;
        float dz = bz - az;
        return (float)Math.Sqrt((double)(dx * dx + dz * dz));
    }

    public SmoothnessReport Finish()
    {
        // FirstDipAt = -1 marks that no dip was counted; with fewer than three samples the report
        // keeps Valid false.
        SmoothnessReport r = new SmoothnessReport { Samples = t.Count, FirstDipAt = -1f };
        if (t.Count < 3)
        {
            Report = r;
            return r;
        }
        r.Seconds = t[t.Count - 1] - t[0];
        bool dip = false;
        float dipStart = 0f;
        float dipCruise = 0f;
        float dipDepth = 1f;
        bool arrived = false;
        float stallStart = -1f;
        double sumSpeed = 0;
        double sumSquare = 0;
        int moving = 0;
        for (int i = 0; i < t.Count; i++)
        {
            float speed = v[i];
            if (float.IsNaN(speed))
                continue;
            float dt = i > 0 ? t[i] - t[i - 1] : 0f;
            bool far = g[i] >= FarMeters;
            float cruise = 0f;
            for (int j = i; j >= 0 && t[i] - t[j] <= CruiseWindowSeconds; j--)
            {
                if (!float.IsNaN(v[j]) && v[j] > cruise)
                    cruise = v[j];
            }
            // arrived latches and is never cleared inside Finish, so stalls only count after the
            // walk has once reached a 2 m/s cruise.
            if (cruise >= CruiseMin)
                arrived = true; // a run is settled enough once it was once a real run
            // Mean and spread use only far samples moving at 0.5 m/s or more, each weighted by its
            // gap to the previous sample.
            if (far && speed >= 0.5f)
            {
                r.FarMovingSeconds += dt;
                sumSpeed += speed * dt;
                sumSquare += speed * speed * dt;
                moving++;
            }
            // A stall run starts at the first slow far sample and lasts until any sample breaks
            // it; LongestStall keeps the longest run.
            if (far && arrived && speed < StallSpeed)
            {
                if (stallStart < 0f)
                    stallStart = t[i];
                r.LongestStall = Math.Max(r.LongestStall, t[i] - stallStart);
            }
            else
            {
                stallStart = -1f;
            }
            if (!dip)
            {
                // Example: at cruise 3 m/s a dip starts once speed falls under 1.2 m/s, and its
                // reference cruise stays frozen at 3 for the whole dip.
                if (far && cruise >= CruiseMin && speed < DipFraction * cruise)
                {
                    dip = true;
                    dipStart = t[i];
                    dipCruise = cruise;
                    dipDepth = speed / cruise;
                }
                continue;
            }
            // Depth is the slowest speed relative to the frozen cruise, so 0.6 m/s against 3 m/s
            // gives 0.2.
            dipDepth = Math.Min(dipDepth, speed / dipCruise);
            if (!far)
            {
                dip = false; // arrived while slow — a natural stop, not a micro one
                continue;
            }
            // The dip ends when speed climbs back to 70% of cruise (2.1 m/s in the example); only
            // dips lasting 0.04 to 1.5 s are counted, and a dip still open at the last sample is
            // not counted.
            if (speed >= RecoverFraction * dipCruise)
            {
                float duration = t[i] - dipStart;
                dip = false;
                if (duration >= MinDipSeconds && duration <= MaxDipSeconds)
                {
                    r.MicroStops++;
                    r.LongestDip = Math.Max(r.LongestDip, duration);
                    // DeepestDip uses 0 as unset, so the first counted dip sets it and later ones
                    // can only lower it.
                    r.DeepestDip = r.DeepestDip == 0f ? dipDepth : Math.Min(r.DeepestDip, dipDepth);
                    if (r.FirstDipAt < 0f)
                        r.FirstDipAt = dipStart - t[0];
                }
            }
        }
        // Variance is the time-weighted mean square minus the squared mean, clamped at zero
        // against rounding; SpeedCv is deviation over mean, e.g. mean 2 with deviation 0.5 gives
        // 0.25.
        if (r.FarMovingSeconds > 0.2f)
        {
            double mean = sumSpeed / r.FarMovingSeconds;
            double variance = Math.Max(0d, sumSquare / r.FarMovingSeconds - mean * mean);
            r.MeanSpeed = (float)mean;
            r.SpeedCv = mean > 0.01 ? (float)(Math.Sqrt(variance) / mean) : 0f;
        }
        r.Valid = true;
        Report = r;
        return r;
    }
}
