namespace Altarex.Valheim.LivingCompanion.Core.SkillProgression
{
    /// <summary>
    /// Where a skill gain came from, stored as a byte; DirectNative is the zero default.
    /// </summary>
    public enum SkillGainSource : byte
    {
        DirectNative,
        CharacterNative,
        VerifiedModuleWork,
        RunMovement,
        SwimMovement,
        DodgeAnimation,
        DodgeNativeRejectedHit
    }
}
