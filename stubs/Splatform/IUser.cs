// Stand-in for the game's platform layer (Splatform): Splatform.IUser, a platform account.
namespace Splatform
{
    public interface IUser
    {
        PlatformUserID PlatformUserID { get; }
        string DisplayName { get; }
    }
}
