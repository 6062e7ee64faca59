namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    public sealed class HusbandrySettings
    {
        /// <summary>
        /// The longest saved string that is read at all; everything written is far shorter.
        /// </summary>
        public const int MaximumCharacters = 256;

        // Sparse and keyed by the catalogue's exact prefab: an absent species reads as the default
        // cap, so nothing writes a default the player never set.
        private readonly Dictionary<string, int> caps = new Dictionary<string, int>(System.StringComparer.Ordinal);

        public HusbandrySettings()
        {
        }

        /// <summary>
        /// Whether the pawn feeds hungry tame animals on its own; off until the player turns it on.
        /// </summary>
        public bool Feed { get; set; }

        public int Cap(string prefab)
        {
            // A null or unset name reads as 6, the same default the planners use when no cap
            // delegate is given.
            return prefab != null && caps.TryGetValue(HusbandryCatalog.Clean(prefab), out int stored)
                ? stored
                : 6;
        }

        /// <summary>
        /// Whether the player gave this species a cap of their own: the default answer is the same
        /// wherever nothing was set.
        /// </summary>
        public bool HasCap(string prefab)
        {
            return prefab != null && caps.ContainsKey(HusbandryCatalog.Clean(prefab));
        }

        /// <summary>
        /// False only for a name outside the catalogue: a typo never becomes a setting.
        /// </summary>
        public bool SetCap(string prefab, int cap)
        {
            HusbandrySpecies species = HusbandryCatalog.ByPrefab(prefab);
            if (species == null)
            {
                return false;
            }

            // The cap is stored already clamped and under the catalogue's prefab, so Encode writes
            // only clamped values under catalogue names.
            caps[species.Prefab] = BreedingRules.ClampCap(cap);
            return true;
        }

        public string Encode()
        {
            // The format is "v1;feed=0|1", followed by ";prefab=cap" for each set species, in
            // catalogue order.
            StringBuilder sb = new StringBuilder("v1;feed=").Append(this.Feed ? '1' : '0');
            foreach (HusbandrySpecies species in HusbandryCatalog.All)
            {
                if (caps.TryGetValue(species.Prefab, out int value))
                {
                    sb.Append(';')
                        .Append(species.Prefab)
                        .Append('=')
                        .Append(value.ToString(CultureInfo.InvariantCulture));
                }
            }

            return sb.ToString();
        }

        public static HusbandrySettings Decode(string saved)
        {
            HusbandrySettings s = new HusbandrySettings();
            // An overlong string is ignored entirely, not truncated. The result is all defaults,
            // with feeding off.
            if (string.IsNullOrEmpty(saved) || saved.Length > MaximumCharacters)
            {
                return s;
            }

            string[] parts = saved.Split(';');
            // Split always returns at least one part; only the version tag rejects a foreign
            // string here.
            if (parts.Length == 0 || parts[0] != "v1")
            {
                return s;
            }

            // At most 16 fields after the tag are read; any further fields are ignored.
            for (int i = 1; i < parts.Length && i <= 16; i++)
            {
                int equals = parts[i].IndexOf('=');
                // Skips fields with no '=' and fields with an empty key.
                if (equals <= 0)
                {
                    continue;
                }

                string key = parts[i].Substring(0, equals);
                // NumberStyles.None accepts digits only: a sign, spaces or a value beyond int fail
                // and skip the field.
                if (!int.TryParse(parts[i].Substring(equals + 1), NumberStyles.None,
                        CultureInfo.InvariantCulture, out int value))
                {
                    continue;
                }

                if (key == "feed")
                {
                    // Any value other than 1, such as 2, reads as off.
                    s.Feed = value == 1;
                }
                else
                {
                    // Unknown names are dropped by SetCap. A repeated name ends with its last
                    // value.
                    s.SetCap(key, value);
                }
            }

            return s;
        }
    }
}
