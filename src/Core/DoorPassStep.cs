namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One tick's answer of a door passage: the action and the phase it leaves.</summary>
    public struct DoorPassStep
    {
        public DoorPassAction Action;
        public DoorPassPhase Phase;
    }
}
