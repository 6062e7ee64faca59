// Stand-in for the BepInEx loader: BepInEx.Configuration.ConfigDescription, a setting's text and allowed values.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0]; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }
}
