/*
 * Validates fishing item and habitat facts once and keeps the accepted ones for lookup. Create
 * checks each item against size and range limits and sorts it into fish, rods or baits by its
 * kind, prefab, animation and ammo family. It then checks each habitat against the fish already
 * sorted, so items are always processed before habitats. After Create nothing adds to the
 * collections. Public lookups hand out copies, while the internal Find methods and HasHabitat read
 * the stored facts directly.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

public sealed class FishingCatalog
{
    /// <summary>
    /// Each read builds a fresh snapshot of the keys, so a held result does not follow the
    /// dictionary; the order is the dictionary's own, not sorted.
    /// </summary>
    public IReadOnlyCollection<string> FishIds => new System.Collections.ObjectModel.ReadOnlyCollection<string>([.. fish.Keys]);
    public IReadOnlyCollection<string> RodIds => new System.Collections.ObjectModel.ReadOnlyCollection<string>([.. rods.Keys]);
    public IReadOnlyCollection<string> BaitIds => new System.Collections.ObjectModel.ReadOnlyCollection<string>([.. baits.Keys]);
    public int HabitatCount => habitats.Count;
    public double? BiteChance => null;
    public double? BiteWaitSeconds => null;
    public double? ReelStaminaPerSecond => null;
    public double? StockMaximumCastReach => null;
    public bool? IsBaitCompatible(string fishId, string baitId) => null;
    public bool? IsWaterDepthEligible(string fishId, double waterDepth) => null;
    readonly Dictionary<string, FishingItemFact> fish = new(StringComparer.Ordinal);
    readonly Dictionary<string, FishingItemFact> rods = new(StringComparer.Ordinal);
    readonly Dictionary<string, FishingItemFact> baits = new(StringComparer.Ordinal);
    readonly List<FishingHabitatFact> habitats = [];
    /// <summary>
    /// Private, so every instance comes from Create and has passed its checks.
    /// </summary>
    FishingCatalog() { }
    public static FishingCatalog Create(IEnumerable<FishingItemFact> items, IEnumerable<FishingHabitatFact> spawnFacts)
    {
        if (items is null || spawnFacts is null) throw new ArgumentNullException(items is null ? nameof(items) : nameof(spawnFacts));
        var catalog = new FishingCatalog();
        // Counts the items read so far. The 513th item fails the whole call, as does any invalid
        // item, and no partial catalog is returned.
        var n = 0;
        foreach (var value in items)
        {
            if (++n > 512 || value is null || !FishingRules.Key(value.Prefab) || !FishingRules.Source(value.Source) || value.Name is null || value.Name.Length > 256 || value.Kind is null || value.Kind.Length > 64 || value.Animation is null || value.Animation.Length > 96 || value.AmmoFamily is null || value.AmmoFamily.Length > 96 || !FishingRules.Nonnegative(value.Weight) || value.MaximumStack is < 1 or > 100000) throw new ArgumentException("Invalid or over-budget fishing item facts", nameof(items));
            var copy = Copy(value);
            // Kind "Fish" is tested first. A rod needs both Prefab and Animation equal to
            // "FishingRod", and a bait needs Kind "Ammo" with the bait ammo family. Any other item
            // is validated but not stored.
            var target = value.Kind == "Fish" ? catalog.fish : value.Prefab == "FishingRod" && value.Animation == "FishingRod" ? catalog.rods : value.Kind == "Ammo" && value.AmmoFamily == "$item_fishingbait" ? catalog.baits : null;
            // A repeated prefab within one group throws. The same prefab in two different groups,
            // or among the unstored items, is not checked.
            if (target is not null && !target.TryAdd(value.Prefab, copy)) throw new ArgumentException("Duplicate fishing item", nameof(items));
        }
        n = 0;
        foreach (var value in spawnFacts)
        {
            // A habitat must name a fish already stored, so a habitat for a rod, a bait or an
            // unknown prefab is rejected. At most 128 habitats are allowed, and each altitude and
            // ocean-depth range needs its minimum no greater than its maximum.
            if (++n > 128 || value is null || !catalog.fish.ContainsKey(value.Fish) || !FishingRules.Key(value.SpawnId) || !FishingRules.Source(value.Source) || value.Biomes is null || value.Biomes.Count > 32 || !FishingRules.Finite(value.AltitudeMinimum) || !FishingRules.Finite(value.AltitudeMaximum) || value.AltitudeMinimum > value.AltitudeMaximum || !FishingRules.Nonnegative(value.OceanDepthMinimum) || !FishingRules.Nonnegative(value.OceanDepthMaximum) || value.OceanDepthMinimum > value.OceanDepthMaximum) throw new ArgumentException("Invalid or over-budget fishing habitat facts", nameof(spawnFacts));
            // Biomes are copied into a new list and stored read-only, so later edits to the
            // caller's list do not reach the catalog.
            var biomes = new List<string>();
            foreach (var biome in value.Biomes) { if (!FishingRules.Key(biome)) throw new ArgumentException("Invalid biome", nameof(spawnFacts)); biomes.Add(biome); }
            catalog.habitats.Add(new FishingHabitatFact { Fish = value.Fish, SpawnId = value.SpawnId, Source = value.Source, Enabled = value.Enabled, DeveloperDisabled = value.DeveloperDisabled, AltitudeMinimum = value.AltitudeMinimum, AltitudeMaximum = value.AltitudeMaximum, OceanDepthMinimum = value.OceanDepthMinimum, OceanDepthMaximum = value.OceanDepthMaximum, Biomes = biomes.AsReadOnly() });
        }
        return catalog;
    }
    public FishingItemFact Fish(string id) => Get(fish, id);
    public FishingItemFact Rod(string id) => Get(rods, id);
    public FishingItemFact Bait(string id) => Get(baits, id);
    /// <summary>
    /// Returns new fact objects in input order, or an empty list when nothing matches. Each
    /// returned fact shares its read-only Biomes list with the stored fact.
    /// </summary>
    public IReadOnlyList<FishingHabitatFact> Habitats(string fishId)
    {
        var values = new List<FishingHabitatFact>();
        foreach (var value in habitats) if (value.Fish == fishId) values.Add(new FishingHabitatFact { Fish = value.Fish, SpawnId = value.SpawnId, Source = value.Source, Biomes = value.Biomes, Enabled = value.Enabled, DeveloperDisabled = value.DeveloperDisabled, AltitudeMinimum = value.AltitudeMinimum, AltitudeMaximum = value.AltitudeMaximum, OceanDepthMinimum = value.OceanDepthMinimum, OceanDepthMaximum = value.OceanDepthMaximum });
        return values.AsReadOnly();
    }
    /// <summary>
    /// known becomes true as soon as the fish has any habitat that is enabled and not
    /// developer-disabled, even if no biome matches. Example: a fish whose only enabled habitat
    /// lists biome A, asked about biome B, returns false with known true. If its only habitat is
    /// disabled, known stays false.
    /// </summary>
    internal bool HasHabitat(string fishId, string biome, out bool known)
    {
        known = false;
        foreach (var value in habitats)
        {
            if (value.Fish != fishId || !value.Enabled || value.DeveloperDisabled) continue;
            known = true;
            foreach (var current in value.Biomes) if (current == biome) return true;
        }
        return false;
    }
    static FishingItemFact Get(Dictionary<string, FishingItemFact> values, string id) => id is not null && values.TryGetValue(id, out var value) ? Copy(value) : null;
    /// <summary>
    /// Unlike Fish, Rod and Bait, these return the stored instance itself, so changes made through
    /// it show up in later lookups.
    /// </summary>
    internal FishingItemFact FindFish(string id) => id is not null && fish.TryGetValue(id, out var value) ? value : null;
    internal FishingItemFact FindRod(string id) => id is not null && rods.TryGetValue(id, out var value) ? value : null;
    internal FishingItemFact FindBait(string id) => id is not null && baits.TryGetValue(id, out var value) ? value : null;
    /// <summary>
    /// Copies exactly these eight fields into a new object.
    /// </summary>
    static FishingItemFact Copy(FishingItemFact item) => new() { Prefab = item.Prefab, Kind = item.Kind, Animation = item.Animation, AmmoFamily = item.AmmoFamily, Name = item.Name, Source = item.Source, Weight = item.Weight, MaximumStack = item.MaximumStack };
}
