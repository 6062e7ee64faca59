/*
 * Declares a velocity struct with X, Y, Z and two flags, and a verdict enum. Its zero member,
 * Ready, is what an unset verdict reads as.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public struct AssistVelocity
    {
        public float X;
        public float Y;
        public float Z;
        public bool Done;
        public bool Rising;
    }
    public enum AssistVerdict : byte
    {
        Ready,
        OutOfReach,
        TooHigh,
        TooFar,
        TooTired,
        NotFinite
    }
}
