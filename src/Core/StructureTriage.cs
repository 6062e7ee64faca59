namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum StructureRecheckAction : byte
    {
        Wait,
        Resume,
    }

    /// <summary>
    /// Wait is value 0, so an unset trip action never starts a trip.
    /// </summary>
    public enum StructureTripAction : byte
    {
        /// <summary>The pause is still there, or there is nothing owned to fetch for.</summary>
        Wait,
        /// <summary>Go now: consume the cargo request and walk home.</summary>
        StartTrip,
        /// <summary>Go again for the part of a list the first load did not cover.</summary>
        Resume,
        /// <summary>Stop and say why.</summary>
        Fail,
        /// <summary>Drop the request and the evidence without a voice.</summary>
        Stop,
    }

    /// <summary>Why asking is better than walking home.</summary>
    public enum StructureTripFail : byte
    {
        /// <summary>
        /// PackFull, Unobtainable and NoProgress are the cases where another trip cannot help. None
        /// is value 0.
        /// </summary>
        None,
        /// <summary>The pack is as full as it gets and still not enough.</summary>
        PackFull,
        /// <summary>Nothing in the storage list answers some goal: no trip would ever help.</summary>
        Unobtainable,
        /// <summary>Two trips brought nothing new: the inventory state is unchanged.</summary>
        NoProgress,
        CampaignLost,
        Refused,
    }
}
