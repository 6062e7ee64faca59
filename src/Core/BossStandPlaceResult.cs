namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What came of putting a unit on an item stand or taking it back: done, still pending (the
    /// stand or the inventory is busy, try again), or refused when neither is set; and why.
    /// </summary>
    public struct BossStandPlaceResult
    {
        public bool Done;
        public bool Pending;
        public string Reason;
    }
}
