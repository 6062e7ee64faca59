namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The damage of one playbook attack at one level: raw, and after no guard, a block and a parry.</summary>
    public struct PlaybookHit
    {
        public float Raw;
        public float Unblocked;
        public float Blocked;
        public float Parried;
    }
}
