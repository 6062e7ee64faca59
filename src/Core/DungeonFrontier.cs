namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// An unexplored edge of the dungeon map chosen as the next place to walk to. A door
    /// frontier carries the door's normal so the walker can be aimed through it. The default is
    /// not Valid.
    /// </summary>
    public struct DungeonFrontier
    {
        public long Key;
        public float X;
        public float Y;
        public float Z;
        public float NormalX;
        public float NormalZ;
        /// <summary>Lower is better.</summary>
        public float Score;
        public bool Door;
        public bool Valid;
    }
}
