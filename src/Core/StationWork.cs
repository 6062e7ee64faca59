namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Why a companion station action can or cannot go ahead.</summary>
    public enum StationWork : byte
    {
        /// <summary>
        /// Ok is value 0, so an unset StationWork field already reads as Ok.
        /// </summary>
        Ok,
        TooFar,
        Stance,
        NoTool,
        NoMaterials,
        NoStamina,
        NotVisible,
        Permission,
        StationRange,
        /// <summary>The game knows the level but has not produced a material list.</summary>
        Quote,
        Busy,
    }
}
