namespace LivingCompanion.Core
{
    /// <summary>
    /// One location row of the installed templates: its id, biomes, the rooms it may generate and
    /// whether it is a dungeon (only dungeons get a risk profile).
    /// </summary>
    public sealed class DungeonRiskLocation
    {
        public string Id { get; set; }
        public bool IsDungeon { get; set; }
        public string[] Biomes { get; set; } = new string[0];
        public string[] RoomPool { get; set; } = new string[0];
        public string[] RequiredRooms { get; set; } = new string[0];
        /// <summary>Null leaves that side of the room count unbounded.</summary>
        public int? MinimumRooms { get; set; }
        public int? MaximumRooms { get; set; }
        public int MinimumRequiredRooms { get; set; }
    }
}
