namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The outcome of a map exchange between the player and the companion: whether it went through,
    /// how many explored map pixels the receiving side gained, and the line told to the player.
    /// </summary>
    public sealed class MapExchangeResult
    {
        public bool Success { get; }
        public int AddedPixels { get; }
        public string Message { get; }

        public MapExchangeResult(bool success, int addedPixels, string message)
        {
            Success = success;
            AddedPixels = addedPixels;
            Message = message ?? "";
        }
    }
}
