// Stand-in for the game's platform layer (Splatform): Splatform.PlatformUserID, a platform and a user id on it.
using System;

namespace Splatform
{
    public readonly struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public PlatformUserID(string platform, string userId) { Platform = platform ?? ""; UserID = userId ?? ""; }
        public string Platform { get; }
        public string UserID { get; }
        public bool IsValid => !string.IsNullOrEmpty(Platform) && !string.IsNullOrEmpty(UserID);
        public bool Equals(PlatformUserID o) => Platform == o.Platform && UserID == o.UserID;
        public override bool Equals(object o) => o is PlatformUserID p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(Platform, UserID);
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
        public override string ToString() => IsValid ? Platform + "_" + UserID : "";
    }
}
