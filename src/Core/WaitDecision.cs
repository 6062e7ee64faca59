namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Решение счётчика ожидания на месте.
    /// </summary>
    public enum WaitDecision : byte { None, Idle, SeekSeat, Seated, PoliteStand }
}
