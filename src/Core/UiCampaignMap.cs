namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One task phase as the rail needs it: the label, the phase state,
    /// whether it is the current phase, the block reason, and how many of the
    /// phase's needed items are in hand.
    /// </summary>
    public struct UiCampaignPhaseInput
    {
        public string Label;
        public int State;
        public bool IsCurrent;
        public string Why;
        /// <summary>
        /// Read with Amount as items in hand out of items needed; a phase holding 3 of 5 has
        /// AmountDone 3 and Amount 5.
        /// </summary>
        public int AmountDone;
        public int Amount;
    }

    public enum UiCraftPickGroup : byte { Proposed, Worn, Allowed, Basic }

    public enum UiNoteGroup : byte { Did, Dangers, Resources, Places, Rules, Trouble }

    public struct UiNoteInput
    {
        public UiNoteGroup Group;
        public string Text;
        public long AgeSeconds;
        public bool HasPosition;
        public float Dx;
        public float Dz;
        public UiNoteSource Source;
        public bool Stale;
        public int Quantity;
    }
}
