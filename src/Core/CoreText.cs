/*
 * Resolves a CoreLine to display text through a hook the host may set, returning the Russian text
 * when the hook is missing, returns null or throws. Format, English and Collect all build on that
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Parameterized text contract. Ru always remains the last-resort language.</summary>
    public readonly struct CoreLine
    {
        public readonly string Key;
        public readonly string Ru;
        public readonly string En;

        public CoreLine(string key, string ru, string en)
        {
            Key = key; Ru = ru; En = en;
        }
    }

    public static class CoreText
    {
        /// <summary>The plugin installs Unity translations; the pure rules do not depend on Unity.</summary>
        public static Func<string, string, string, string> Translate { get; set; }

        public static string Text(CoreLine line)
        {
            // The hook is read once into a local, so a concurrent change between the null check
            // and the call cannot inject a null.
            Func<string, string, string, string> translate = Translate;
            if (translate == null) return line.Ru;
            try { return translate(line.Key, line.Ru, line.En) ?? line.Ru; }
            catch (Exception) { return line.Ru; }
        }

        public static bool English
        {
            // True only when the translator returns exactly "en" for the probe; with no translator
            // the probe yields "ru", so this is false.
            get { return String.Equals(Text(LanguageProbe), "en", StringComparison.Ordinal); }
        }

        public static string Format(CoreLine line, params object[] args)
        {
            string template = Text(line);
            // If a translated template's placeholders do not fit args, the Russian text is
            // formatted instead. If that also fails, the raw Russian text is returned unformatted.
            // Only FormatException is caught.
            try { return String.Format(CultureInfo.InvariantCulture, template, args); }
            catch (FormatException) { try { return String.Format(CultureInfo.InvariantCulture, line.Ru, args); } catch (FormatException) { return line.Ru; } }
        }

        public static CoreLine[] Collect(Type catalog, params CoreLine[][] groups)
        {
            List<CoreLine> lines = new List<CoreLine>();
            FieldInfo[] fields = catalog.GetFields(BindingFlags.Public | BindingFlags.Static);
            for (int index = 0; index < fields.Length; ++index)
            {
                if (fields[index].FieldType == typeof(CoreLine)) lines.Add((CoreLine)fields[index].GetValue(null));
            }
            // Extra groups are appended after the reflected fields, in argument order.
            for (int group = 0; group < groups.Length; ++group) lines.AddRange(groups[group]);
            return lines.ToArray();
        }

        public static readonly CoreLine LanguageProbe = new CoreLine("core.language", "ru", "en");
    }
}
