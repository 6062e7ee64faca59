/*
 * Names how a mountain resource is obtained and why a trip is refused, and bundles the gate's own
 * readings. Dowse and None are the zero members, so default values mean dowsing and no refusal.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum MountainMethod : byte
    {
        Dowse = 0,
        Mine,
        Pick,
        Hunt,
        Carry,
    }

    public enum MountainRefusal : byte
    {
        None = 0,
        Unknown,
        Cold,
        Wait,
        NoPickaxe,
        NoFinder,
        Overweight,
    }

    /// <summary>
    /// The mountain gate's own facts.
    /// </summary>
    public struct MountainTripFacts
    {
        public int BestPickaxeTier;
        public bool HasFinder;
        public BiomeReadiness Readiness;
        public float FreeKilograms;
    }
}
