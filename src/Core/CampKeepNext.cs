namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The maintenance step after a look over the camp: repair, say so or give up, and when to look again.</summary>
    public struct CampKeepNext
    {
        public bool Repair;
        public bool Say;
        public bool GiveUp;
        public long NextTicks;
        public int Attempts;
    }
}
