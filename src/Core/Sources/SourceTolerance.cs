namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>How much risk an errand accepts: Normal stops only at high risk, Careful already at moderate.</summary>
    public enum SourceTolerance : byte
    {
        Normal = 0,
        Careful
    }
}
