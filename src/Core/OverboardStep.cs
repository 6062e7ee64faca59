namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One step of the overboard session: what the body does this frame, and the end when End is
    /// not None. SwitchedToShore is true only on the step that gave up the ship for the shore;
    /// AssistStarted only on the first step of a boarding assist (the one that pays its stamina).
    /// </summary>
    public struct OverboardStep
    {
        public OverboardAction Action;
        public OverboardEnd End;
        public bool SwitchedToShore;
        public bool AssistStarted;
    }
}
