// Stand-in for the BepInEx loader: BepInEx.Paths; everything lives under the working folder's BepInEx folder.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}
