/*
 * Builds an immutable, sorted lookup of weather environment rows and world event rows from native
 * data, and answers single-biome environment queries and event queries against it. The constructor
 * validates every row and rejects conflicting or clashing duplicates. On any failure it leaves
 * both arrays empty with Valid false, so every lookup on that catalogue returns false. Environment
 * keys must also be in a fixed list of known names, and StormName marks a subset of those as
 * storms for the rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core;

public readonly struct TripWeatherEnvironment
{
    public TripWeatherBiome Biomes { get; }
    public string Key { get; }
    public bool Wet { get; }
    public bool Freezing { get; }
    public bool Cold { get; }
    public bool AlwaysDark { get; }

    public TripWeatherEnvironment(
        TripWeatherBiome biomes, string key, bool wet, bool freezing, bool cold, bool alwaysDark)
    {
        Biomes = biomes;
        Key = key ?? "";
        Wet = wet;
        Freezing = freezing;
        Cold = cold;
        AlwaysDark = alwaysDark;
    }
}

public readonly struct TripWeatherEvent
{
    public string Id { get; }
    public string Name { get; }
    public TripWeatherBiome Biomes { get; }
    public bool Enabled { get; }
    public string ForceEnvironment { get; }

    public TripWeatherEvent(string id, string name, TripWeatherBiome biomes, bool enabled,
        string forceEnvironment)
    {
        Id = id ?? ""; Name = name ?? ""; Biomes = biomes; Enabled = enabled;
        ForceEnvironment = forceEnvironment ?? "";
    }
}

/// <summary>
/// Immutable parsed native evidence. A partial, duplicate, oversized, unknown or unsupported domain
/// is invalid as a whole, because an unknown row is never evidence that a trip is safe.
/// </summary>
public sealed class TripWeatherCatalog
{
    /// <summary>
    /// Caps on rows and key length; exceeding any of them invalidates the whole catalogue.
    /// </summary>
    public const int MaxEnvironmentRows = 256;
    public const int MaxEventRows = 64;
    public const int MaxKeyLength = 96;

    private readonly TripWeatherEnvironment[] environments;
    private readonly TripWeatherEvent[] events;

    public bool Valid { get; }
    public int EnvironmentCount => environments.Length;
    public int EventCount => events.Length;

    public TripWeatherCatalog(
        IEnumerable<TripWeatherEnvironment> environmentRows,
        IEnumerable<TripWeatherEvent> eventRows,
        bool sourceComplete = false)
    {
        // Both arrays start empty, so every early return leaves zero counts and Valid false.
        environments = Array.Empty<TripWeatherEnvironment>();
        events = Array.Empty<TripWeatherEvent>();
        // Without a complete source, no catalogue is valid.
        if (!sourceComplete || environmentRows == null || eventRows == null) return;

        var env = new List<TripWeatherEnvironment>();
        var evt = new List<TripWeatherEvent>();
        try
        {
            int count = 0;
            foreach (TripWeatherEnvironment row in environmentRows)
            {
                // The count is checked first, so a 257th row fails even when the first 256 were
                // fine.
                if (++count > MaxEnvironmentRows || !Mask(row.Biomes) || !Key(row.Key) || !KnownEnvironment(row.Key))
                    return;
                bool exists = false;
                foreach (TripWeatherEnvironment old in env)
                {
                    // Rows with the same key and overlapping biomes must agree on all four flags.
                    // exists is reassigned for each overlapping row, so the last such row's mask
                    // decides: an equal mask drops the new row, and a partial overlap keeps it as
                    // a separate row.
                    if (old.Key != row.Key || (old.Biomes & row.Biomes) == 0) continue;
                    if (old.Wet != row.Wet || old.Freezing != row.Freezing ||
                        old.Cold != row.Cold || old.AlwaysDark != row.AlwaysDark)
                        return;
                    exists = old.Biomes == row.Biomes;
                }
                if (!exists) env.Add(row);
            }
            // An empty environment set is invalid even when the source was complete.
            if (env.Count == 0) return;

            count = 0;
            foreach (TripWeatherEvent row in eventRows)
            {
                // ForceEnvironment may be empty, but a non-empty one must pass the key check. It
                // is not matched against the environment rows.
                if (++count > MaxEventRows || !Mask(row.Biomes) || !Key(row.Id) || !Key(row.Name) ||
                    row.ForceEnvironment == null || row.ForceEnvironment.Length > MaxKeyLength ||
                    (row.ForceEnvironment.Length > 0 && !Key(row.ForceEnvironment)))
                    return;
                // Ids and names share one namespace. A row whose id or name equals any earlier
                // row's id or name invalidates everything, which lets TryEvent match on either
                // field without ambiguity.
                foreach (TripWeatherEvent old in evt)
                    if (old.Id == row.Id || old.Name == row.Name || old.Id == row.Name || old.Name == row.Id)
                        return;
                evt.Add(row);
            }
        }
        catch (Exception)
        {
            // A failing enumeration is treated like an invalid or incomplete source: never keep a
            // partial native fact domain.
            return;
        }

        // Sorting by key, then by numeric mask, makes the first match in TryEnvironment
        // independent of source order.
        env.Sort((a, b) =>
        {
            int key = string.CompareOrdinal(a.Key, b.Key);
            return key != 0 ? key : ((int)a.Biomes).CompareTo((int)b.Biomes);
        });
        evt.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        environments = env.ToArray();
        events = evt.ToArray();
        Valid = true;
    }

    public bool TryEnvironment(TripWeatherBiome biome, string key, out TripWeatherEnvironment row)
    {
        row = default;
        // The query must be exactly one biome. A row matches when its mask contains that bit and
        // its key equals the query ordinally.
        if (!Valid || !SingleBiome(biome) || !Key(key)) return false;
        foreach (TripWeatherEnvironment r in environments)
            if ((r.Biomes & biome) != 0 && string.Equals(r.Key, key, StringComparison.Ordinal))
            {
                row = r;
                return true;
            }

        return false;
    }

    public bool TryEvent(string key, out TripWeatherEvent row)
    {
        row = default;
        if (!Valid || !Key(key)) return false;
        foreach (TripWeatherEvent r in events)
            if (string.Equals(r.Id, key, StringComparison.Ordinal) ||
                string.Equals(r.Name, key, StringComparison.Ordinal))
            {
                row = r;
                return true;
            }

        return false;
    }

    /// <summary>
    /// bit &amp; (bit - 1) clears the lowest set bit, so only a single flag gives 0. Meadows | Swamp
    /// fails.
    /// </summary>
    public static bool SingleBiome(TripWeatherBiome biome)
    {
        int bit = (int)biome;
        return Mask(biome) && (bit & (bit - 1)) == 0;
    }

    private static bool Mask(TripWeatherBiome biome)
    {
        // Rejects None and any bit outside the nine named biomes.
        return biome != TripWeatherBiome.None &&
               (biome & ~(TripWeatherBiome.Meadows | TripWeatherBiome.Swamp | TripWeatherBiome.Mountain |
                          TripWeatherBiome.BlackForest | TripWeatherBiome.Plains | TripWeatherBiome.AshLands |
                          TripWeatherBiome.DeepNorth | TripWeatherBiome.Ocean | TripWeatherBiome.Mistlands)) == 0;
    }

    private static bool Key(string text)
    {
        // Interior spaces are allowed, as in DeepForest Mist. Leading or trailing spaces, and
        // control, surrogate or format characters, are not.
        if (string.IsNullOrEmpty(text) || text.Length > MaxKeyLength || text[0] == ' ' || text[text.Length - 1] == ' ')
            return false;
        foreach (char value in text)
            if (char.IsControl(value) || char.IsSurrogate(value) ||
                char.GetUnicodeCategory(value) == UnicodeCategory.Format) return false;
        return true;
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, so rain does not match Rain.
    /// </summary>
    private static bool KnownEnvironment(string key) => key switch
    {
        "Ashlands_ashrain" or "Ashlands_misty" or "Ashlands_storm" or "Twilight_Clear" or "Mistlands_rain"
            or "Ashlands_CinderRain" or "Ashlands_SeaStorm" or "Mistlands_thunder" or "DeepForest Mist" or "Mistlands_clear"
            or "Rain" or "Snow" or "Misty" or "Clear" or "ThunderStorm" or "Twilight_SnowStorm" or "Twilight_Snow"
            or "LightRain" or "SnowStorm" or "SwampRain" or "Heath clear" => true,
        _ => false,
    };

    /// <summary>
    /// Every storm name is also in KnownEnvironment, so a valid catalogue row can carry it.
    /// </summary>
    public static bool StormName(string key) => key is "ThunderStorm" or "SnowStorm" or "Twilight_SnowStorm"
        or "Mistlands_thunder" or "Ashlands_storm" or "Ashlands_SeaStorm";
}
