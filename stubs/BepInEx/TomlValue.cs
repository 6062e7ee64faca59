// Stand-in for the BepInEx loader: how BepInEx.Configuration writes and reads setting values in a .cfg file.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    internal static class TomlValue
    {
        public static string Write(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
        public static object Read(string text, Type type)
        {
            text = text.Trim();
            // Only trimmed in this stub; BepInEx also unescapes backslash sequences in string
            // values and escapes them when writing.
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
