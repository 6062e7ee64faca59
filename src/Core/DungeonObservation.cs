using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What the world reports about the companion and the dungeon in one tick. The object is
    /// owned by the caller and filled in place every tick. Fractions are 0..1; distances in meters.
    /// </summary>
    public sealed class DungeonObservation
    {
        public float Dt;
        public double Now;
        public DungeonPoint Position = DungeonPoint.Unknown;
        public bool InInterior;
        public bool Dead;
        public float Health = 1f;
        public float Stamina = 1f;
        /// <summary>Carried weight as a fraction of the carry limit.</summary>
        public float Weight;
        public int FreeSlots;
        /// <summary>Health fraction lost since the last tick.</summary>
        public float DamageSince;
        public bool InCombat;
        public bool Danger;
        /// <summary>The wanted item held now.</summary>
        public int TargetHeld;
        /// <summary>This body may act (owns the world objects and holds the lease).</summary>
        public bool Executor = true;
        public bool Night;
        public bool BadWeather;
        public bool NoRight;
        public bool PathBlocked;
        public bool NavReady = true;
        /// <summary>Why the stock door refused the body; empty when it did not.</summary>
        public string DoorRefusal = "";
        public float SecondsSinceTransit = float.PositiveInfinity;
        public DungeonTransit Transit;
        /// <summary>Walking cost to a point, negative when unreachable; null when not known.</summary>
        public Func<DungeonPoint, float> PathCost;

        public bool EntranceResolved;
        public DungeonPoint EntranceDoor = DungeonPoint.Unknown;
        public bool EntranceTargetKnown;
        /// <summary>The key the entrance wants and the body lacks; empty when none.</summary>
        public string EntranceKeyMissing = "";
        public bool EntranceStandKnown;
        public DungeonPoint EntranceStand = DungeonPoint.Unknown;
        public bool ExitResolved;
        public DungeonPoint ExitDoor = DungeonPoint.Unknown;
        public bool ExitTargetKnown;
        /// <summary>The far side of the door the body is crossing to is loaded.</summary>
        public bool TargetAreaReady;
        /// <summary>A boss fight holds the door shut.</summary>
        public bool BossLock;

        public bool SafetyEnabled;
        public bool EntrySafetyReady;
        public string EntrySafetyDetail = "";
        public bool ContainerRight;
        /// <summary>Set by the errand to the safety text it is following; empty when none.</summary>
        public string SafetyStatusKey = "";
        public bool CommanderKnown;
        public bool CommanderAlive;
        public bool CommanderInInterior;
        public DungeonPoint CommanderPoint = DungeonPoint.Unknown;

        public readonly DungeonSense Sense = new DungeonSense();
    }
}
