// Stand-in for the game's platform layer (Splatform): the store platform the game runs on and its local user.
namespace Splatform
{
    public class DistributionPlatform
    {
        public DistributionPlatform(IUser localUser) { LocalUser = localUser; }
        public IUser LocalUser { get; set; }
    }
}
