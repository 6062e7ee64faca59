namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Where the rest-fire build stands, as the builder reports it. NotAsked is 0.</summary>
    public enum RecoveryBuildState : byte { NotAsked, Running, Provisioning, Built, Refused }
}
