// Stand-in for the game's platform layer (Splatform): the signed-in user of this machine (set by the host).
namespace Splatform
{
    public class LocalUser : IUser
    {
        public LocalUser(PlatformUserID id, string displayName) { PlatformUserID = id; DisplayName = displayName; }
        public PlatformUserID PlatformUserID { get; }
        public string DisplayName { get; }
    }
}
