namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What is known about one door when deciding whether the companion may open it.</summary>
    public struct DoorFacts
    {
        public bool Present;
        public bool Open;
        public bool Interactable;
        public bool HasKeyItem;
        public bool NpcHasKey;
        public bool ConsumeKey;
        public bool CheckWard;
        public bool WardKnown;
        public bool WardAllows;
    }
}
