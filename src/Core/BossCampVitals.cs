namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The companion's state at the camp before a boss: health and stamina as shares of their
    /// maxima, whether she is rested, and how many foods are active (-1 when unknown). The default
    /// is not Valid.
    /// </summary>
    public struct BossCampVitals
    {
        public bool Valid;
        public float Health;
        public float Stamina;
        public bool Rested;
        public int ActiveFoods;
    }
}
