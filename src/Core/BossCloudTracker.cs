using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The boss's poison clouds on the ground: each cloud attack he starts leaves one where he
    /// stands, of the profile's radius, for the profile's seconds. One attack counts once however
    /// many ticks it is seen.
    /// </summary>
    public sealed class BossCloudTracker
    {
        private struct Cloud
        {
            public CampaignPoint Centre;
            public float Radius;
            public double Until;
        }

        private readonly List<Cloud> clouds = new List<Cloud>(4);
        private bool inCloudAttack;

        /// <summary>Clouds registered since the last reset.</summary>
        public int Registered { get; private set; }

        public void Reset()
        {
            clouds.Clear();
            inCloudAttack = false;
            Registered = 0;
        }

        public void Observe(double now, in BossSighting boss, BossHazardProfile hazards)
        {
            clouds.RemoveAll(c => c.Until <= now);
            bool cloudAttack = hazards != null && boss.InAttack && !boss.Dead
                && hazards.IsCloudAttack(boss.AttackItem, boss.AttackAnimation);
            if (cloudAttack && !inCloudAttack && boss.Point.Known && hazards.CloudRadius > 0f)
            {
                clouds.Add(new Cloud { Centre = boss.Point, Radius = hazards.CloudRadius, Until = now + hazards.CloudSeconds });
                Registered++;
            }
            inCloudAttack = cloudAttack;
        }

        /// <summary>
        /// The live cloud whose edge is nearest: its centre's distance, radius, seconds left and
        /// centre. False when none is live.
        /// </summary>
        public bool Nearest(double now, CampaignPoint self, out float distance, out float radius, out double secondsLeft,
            out CampaignPoint centre)
        {
            distance = float.PositiveInfinity;
            radius = 0f;
            secondsLeft = 0d;
            centre = CampaignPoint.Unknown;
            bool found = false;
            float bestEdge = float.PositiveInfinity;
            foreach (Cloud cloud in clouds)
            {
                if (cloud.Until <= now) continue;
                float d = self.DistanceTo(cloud.Centre);
                if (float.IsInfinity(d)) continue;
                if (d - cloud.Radius < bestEdge)
                {
                    bestEdge = d - cloud.Radius;
                    distance = d;
                    radius = cloud.Radius;
                    secondsLeft = cloud.Until - now;
                    centre = cloud.Centre;
                    found = true;
                }
            }
            return found;
        }
    }
}
