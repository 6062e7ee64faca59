using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// The continuous journal a living companion keeps: the newest events, oldest dropped first,
    /// so a death report can show the last moments before the death.
    /// </summary>
    public sealed class DeathEventRing
    {
        private readonly double[] at = new double[DeathIncident.MaximumEvents];
        private readonly DeathEventKind[] kinds = new DeathEventKind[DeathIncident.MaximumEvents];
        private readonly string[] texts = new string[DeathIncident.MaximumEvents];
        private int next;
        private int count;

        public int Count => count;

        public void Add(double time, DeathEventKind kind, string text)
        {
            at[next] = time;
            kinds[next] = kind;
            texts[next] = DeathIncident.Clean(text, DeathIncident.MaximumText);
            next = (next + 1) % at.Length;
            if (count < at.Length) count++;
        }

        /// <summary>Oldest first, each timed in seconds before <paramref name="deathTime"/>
        /// (never negative).</summary>
        public void CopyTo(List<DeathEvent> events, double deathTime)
        {
            if (events == null) throw new ArgumentNullException(nameof(events));
            int start = (next - count + at.Length) % at.Length;
            for (int i = 0; i < count && events.Count < DeathIncident.MaximumEvents; i++)
            {
                int slot = (start + i) % at.Length;
                events.Add(new DeathEvent
                {
                    SecondsBeforeDeath = (float)Math.Max(0d, deathTime - at[slot]),
                    Kind = kinds[slot],
                    Text = texts[slot],
                });
            }
        }
    }
}
