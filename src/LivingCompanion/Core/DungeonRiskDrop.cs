namespace LivingCompanion.Core
{
    /// <summary>One weighted entry of a part's table: an item (or creature prefab) and its amount bounds.</summary>
    public sealed class DungeonRiskDrop
    {
        public string Item { get; set; }
        public double Weight { get; set; }
        public int Minimum { get; set; }
        public int Maximum { get; set; }
    }
}
