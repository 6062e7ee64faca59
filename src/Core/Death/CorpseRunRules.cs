using System;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// What killed the companion decides how she goes back for her things: the killer on record,
    /// whether a creature seen near the grave is that killer, and whether to go on, hold, or go
    /// together with the commander.
    /// </summary>
    public static class CorpseRunRules
    {
        /// <summary>A killer seen this close to the grave holds the trip.</summary>
        public const float GuardMeters = 30f;
        /// <summary>A killer lost from sight this recently is still taken to be there.</summary>
        public const double KillerMemorySeconds = 30d;

        /// <summary>
        /// The recorded killer, or, without one, the creature or player named as the lethal
        /// source. Deaths to the environment have no killer.
        /// </summary>
        public static DeathKiller KillerOf(DeathIncident incident)
        {
            if (incident == null) return null;
            if (incident.Killer != null) return incident.Killer;
            DeathDamageSource lethal = incident.Lethal;
            if (lethal == null || string.IsNullOrEmpty(lethal.Name)) return null;
            if (lethal.Kind != DeathSourceKind.Creature && lethal.Kind != DeathSourceKind.Player) return null;
            return new DeathKiller { Name = lethal.Name };
        }

        /// <summary>
        /// The creature is the killer when its prefab is the recorded one; a killer recorded by
        /// name only is matched by its shown name.
        /// </summary>
        public static bool SameKiller(DeathKiller killer, string prefab, string name)
        {
            if (killer == null) return false;
            if (!string.IsNullOrEmpty(killer.Prefab))
                return string.Equals(killer.Prefab, prefab, StringComparison.Ordinal);
            return !string.IsNullOrEmpty(killer.Name) && string.Equals(killer.Name, name, StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks run in order: no guard goes on; the commander at hand goes together; a risk the
        /// commander acknowledged goes on; a boss at large warns and holds; a killer seen near the
        /// grave, or lost from sight only moments ago, holds; otherwise she goes on.
        /// </summary>
        public static KillerApproach Approach(KillerApproachFacts f)
        {
            if (!f.Guard) return KillerApproach.Go;
            if (f.CommanderNear) return KillerApproach.Together;
            if (f.Acknowledged) return KillerApproach.Go;
            if (f.Boss) return KillerApproach.Warn;
            if (f.KillerSeen)
                return !float.IsNaN(f.KillerToGrave) && f.KillerToGrave <= GuardMeters ? KillerApproach.Wait : KillerApproach.Go;
            return f.SecondsSinceKillerSeen >= 0 && f.SecondsSinceKillerSeen < KillerMemorySeconds
                ? KillerApproach.Wait : KillerApproach.Go;
        }
    }
}
