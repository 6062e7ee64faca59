namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Speed class of the finder's ping: near under a fifth of its range, medium under three fifths, else far.</summary>
public enum PingBand : byte
{
    Near,
    Medium,
    Far
}
