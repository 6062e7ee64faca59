// Stand-in for the BepInEx loader: BepInEx.BepInPlugin, the plug-in's id, name and version.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new System.Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }
}
