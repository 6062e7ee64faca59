namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>A player-placed station or garden near the chests, by kind and position.</summary>
    public sealed class ChestSortStation
    {
        public ChestSortStationKind Kind { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }

        public ChestSortStation(ChestSortStationKind kind, float x, float y, float z)
        {
            Kind = kind; X = x; Y = y; Z = z;
        }
    }
}
