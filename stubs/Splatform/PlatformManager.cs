// Stand-in for the game's platform layer (Splatform): Splatform.PlatformManager; the host may replace DistributionPlatform.
namespace Splatform
{
    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; set; } = new DistributionPlatform(new LocalUser(new PlatformUserID("Steam", "1"), "Player"));
    }
}
