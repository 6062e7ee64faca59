// Stand-in for the BepInEx loader: BepInEx.PluginInfo, what the loader knows of a loaded plug-in.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }
}
