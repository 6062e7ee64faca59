namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>One line of the journal kept in the last moments before the death.</summary>
    public sealed class DeathEvent
    {
        public float SecondsBeforeDeath;
        public DeathEventKind Kind;
        public string Text = "";
    }
}
