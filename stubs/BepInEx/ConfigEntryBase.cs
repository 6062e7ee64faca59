// Stand-in for the BepInEx loader: BepInEx.Configuration.ConfigEntryBase, one setting of a ConfigFile.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// Unlike BepInEx, there is no check that AcceptableValues suits the setting type, and the
        /// default is not set through BoxedValue.
        /// </summary>
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlValue.Write(BoxedValue);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlValue.Read(value, SettingType); }
            catch (Exception e) { System.Console.WriteLine("[Warning:   BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value); }
        }
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }
}
