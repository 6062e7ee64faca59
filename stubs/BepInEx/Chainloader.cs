// Stand-in for the BepInEx loader: BepInEx.Bootstrap.Chainloader, the loaded plug-ins by GUID.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
