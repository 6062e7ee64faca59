/*
 * Int-backed homing verdict; a zeroed value reads Stop.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum HomingVerdict
    {
        Stop = 0,
        Pause = 1,
        Steer = 2,
    }
}
