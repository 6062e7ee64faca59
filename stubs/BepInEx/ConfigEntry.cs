// Stand-in for the BepInEx loader: BepInEx.Configuration.ConfigEntry<T>; Value is clamped, SettingChanged fires on a change.
using System;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = (T)ClampValue(defaultValue); }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                var v = (T)ClampValue(value);
                if (Equals(this.value, v)) return;
                this.value = v;
                // EventArgs.Empty here, raised before the file event; BepInEx relays the file's
                // SettingChangedEventArgs.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}
