// Stand-in for the BepInEx loader: BepInEx.Configuration.ConfigDefinition, a setting's section and key.
namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override string ToString() => Section + "." + Key;
    }
}
