namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What one take (pick up, open, mine) did. Before and After count the wanted item held; an
    /// unattempted result changes nothing.
    /// </summary>
    public struct DungeonTakeResult
    {
        public bool Attempted;
        public int Before;
        public int After;
        /// <summary>The count was read back from a saved inventory.</summary>
        public bool Verified;
        /// <summary>The source has nothing more to give.</summary>
        public bool Depleted;
        /// <summary>The item actually taken when it differs from the one asked for; empty otherwise.</summary>
        public string Taken;
    }
}
