// Stand-in for the BepInEx loader: BepInEx.BaseUnityPlugin, a MonoBehaviour with its Config (.cfg under Paths.ConfigPath), Logger and Info.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Missing BepInPlugin gets made-up metadata here; BepInEx throws
            // InvalidOperationException instead.
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)) ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
            Chainloader.PluginInfos[meta.GUID] = Info;
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
    }
}
