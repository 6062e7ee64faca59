using System.Collections.Generic;

namespace LivingCompanion.Core
{
    /// <summary>
    /// The outcome of DungeonRiskRules.Assess: whether the dungeon's facts are known, and what
    /// equipment the companion lacks for it.
    /// </summary>
    public sealed class DungeonRiskAssessment
    {
        internal DungeonRiskAssessment(bool available, IReadOnlyList<string> missingEquipment)
        {
            Available = available;
            MissingEquipment = missingEquipment;
        }
        public bool Available { get; }
        public IReadOnlyList<string> MissingEquipment { get; }
    }
}
