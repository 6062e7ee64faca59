/*
 * Declares two small byte-backed enums and the input for waiting, whose Now is a double and
 * IdleSeconds a float; the other fields are bools.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum UpkeepNeed : byte { None, Low, Urgent }

    public enum VillageLootKind : byte { Chest, Totem, WildCrop, Pickable }

    public struct WaitInput
    {
        public double Now;
        public bool StayMode;
        public bool Free;
        public bool CommanderNear;
        public bool Speaking;
        public bool SeatKnown;
        public bool Seated;
        public bool Raining;
        public bool Night;
        public float IdleSeconds;
    }

}
