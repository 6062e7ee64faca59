using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// The hits a living companion took lately. At death the newest is the lethal one and the
    /// ones before it are the previous sources, newest first.
    /// </summary>
    public sealed class DeathDamageLog
    {
        /// <summary>Hits older than this before the death tell nothing about it.</summary>
        public const double WindowSeconds = 60d;

        private readonly List<DeathDamageSource> hits = new List<DeathDamageSource>();
        private readonly List<double> times = new List<double>();

        public int Count => hits.Count;

        public void Note(double time, DeathSourceKind kind, string name, float damage, float distance)
        {
            // Beyond the lethal hit the incident keeps a bounded number of previous sources.
            if (hits.Count > DeathIncident.MaximumPreviousSources)
            {
                hits.RemoveAt(0);
                times.RemoveAt(0);
            }
            hits.Add(new DeathDamageSource
            {
                Kind = kind,
                Name = DeathIncident.Clean(name, 64),
                Damage = Math.Max(0f, damage),
                DistanceMeters = distance < 0f ? -1f : distance,
            });
            times.Add(time);
        }

        /// <summary>Fills Lethal and Previous of the incident from the hits within the window
        /// before <paramref name="deathTime"/>.</summary>
        public void CopyTo(DeathIncident incident, double deathTime)
        {
            if (incident == null) throw new ArgumentNullException(nameof(incident));
            incident.Lethal = null;
            incident.Previous.Clear();
            for (int i = hits.Count - 1; i >= 0; i--)
            {
                double before = deathTime - times[i];
                if (before < 0d) continue;
                if (before > WindowSeconds) break;
                DeathDamageSource source = hits[i];
                var copy = new DeathDamageSource
                {
                    Kind = source.Kind, Name = source.Name, Damage = source.Damage,
                    DistanceMeters = source.DistanceMeters, SecondsBeforeDeath = (float)before,
                };
                if (incident.Lethal == null) incident.Lethal = copy;
                else if (incident.Previous.Count < DeathIncident.MaximumPreviousSources) incident.Previous.Add(copy);
            }
        }
    }
}
