namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What a step costs, in arbitrary units. It is compared, not reported: every alternative the
    /// planner weighs is made of these numbers.
    /// </summary>
    public static class GoalEffort
    {
        /// <summary>
        /// Multiplied by tier squared. Example: tier 2 adds 600 and tier 3 adds 1350.
        /// </summary>
        public const double TierTravel = 150;   // walking to a world that is not here
        public const double Pickup = 20;
        public const double Chop = 30;
        public const double Mine = 40;
        public const double Harvest = 25;
        public const double Hunt = 90;          // walk, fight, grab
        public const double Loot = 600;         // a dungeon is a trip
        public const double Trade = 300;        // somebody to exchange with
        public const double Boss = 1800;
        public const double Craft = 6;
        public const double Convert = 30;
        public const double Build = 25;
        public const double Search = 300;       // finding it is not having it
        public const double Take = 15;          // walking to a chest is not raiding it
        public const double Fish = 60;          // walking to the water, and then waiting

        public static double PerRun(GoalSource source)
        {
            switch (source)
            {
                case GoalSource.Pickup: return Pickup;
                case GoalSource.Chop: return Chop;
                case GoalSource.Mine: return Mine;
                case GoalSource.Harvest: return Harvest;
                case GoalSource.Hunt: return Hunt;
                case GoalSource.Loot: return Loot;
                case GoalSource.Trade: return Trade;
                case GoalSource.Boss: return Boss;
                case GoalSource.Craft: return Craft;
                case GoalSource.Convert: return Convert;
                case GoalSource.Build: return Build;
                case GoalSource.ClearSite: return Chop;   // the same axe, the other oak
                case GoalSource.Fish: return Fish;
                // Unlisted sources cost nothing per run.
                default: return 0;
            }
        }

        public static double Of(GoalNode node)
        {
            // Negative runs count as 0. Search and chest costs are added once, however many runs
            // there are.
            double e = PerRun(node.Source) * System.Math.Max(0, node.Runs) +
                (node.NeedsSearch ? Search : 0) + (node.FromChest > 0 ? Take : 0);
            // Travel is charged only when the node has runs. Example: 3 mining runs at tier 2 cost
            // 120 + 600 = 720.
            if (node.Runs > 0) e += TierTravel * node.Tier * node.Tier;
            // Children add their full cost, so a deep chain costs the sum of every node below it.
            foreach (var c in node.Children) e += Of(c);
            return e;
        }
    }
}
