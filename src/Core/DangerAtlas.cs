/*
 * Turns cleaned facts about a creature, one of its spawn sources and the player's equipment into a
 * risk verdict with a reason, and supplies Russian and English sentences for each reason. The fact
 * classes pass every input through DangerAtlasBounds when they are built, so later code can rely
 * on non-null strings and on numbers that are either in range or null. DangerAtlasRules.Assess
 * reads those facts and derives a health quote and an armor quote from the creature's hits. It
 * then walks an ordered chain of checks where the first match decides the risk. DangerAtlasReport
 * collects assessments together with a count of matching sources and flags for partial or unknown
 * data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Immutable creature facts. Invalid text becomes empty and invalid numbers become null, so
    /// Assess treats either as unknown.
    /// </summary>
    public sealed class DangerAtlasCreatureFact
    {
        public string Prefab { get; }
        public string Name { get; }
        public string Faction { get; }
        public string SourceRef { get; }
        public bool Boss { get; }
        public double? Health { get; }
        public double? PhysicalHit { get; }
        public double? OtherHit { get; }
        public double? AttackRange { get; }
        public bool AttacksComplete { get; }
        public IReadOnlyList<string> Modifiers { get; }
        public DangerAtlasCreatureFact(string prefab, string name, string faction, string sourceRef, bool boss, double? health, double? physicalHit, double? otherHit, double? attackRange, bool attacksComplete, IEnumerable<string> modifiers = null)
        {
            Prefab = DangerAtlasBounds.Text(prefab);
            Name = DangerAtlasBounds.Text(name);
            Faction = DangerAtlasBounds.Text(faction);
            SourceRef = DangerAtlasBounds.Text(sourceRef);
            Boss = boss;
            Health = DangerAtlasBounds.Number(health);
            PhysicalHit = DangerAtlasBounds.Number(physicalHit);
            OtherHit = DangerAtlasBounds.Number(otherHit);
            AttackRange = DangerAtlasBounds.Number(attackRange);
            // Up to 33 modifiers are read so that a list longer than 32 can be detected without
            // enumerating the whole sequence. Only the first 32 are kept.
            string[] source = (modifiers ?? Array.Empty<string>()).Take(33).ToArray();
            // A creature whose modifier list overflows is marked as having incomplete attacks,
            // which makes facts false in Assess.
            AttacksComplete = attacksComplete && source.Length <= 32;
            // Kept modifiers are sorted ordinally but not de-duplicated. Entries rejected by Text
            // stay in the list as empty strings.
            Modifiers = Array.AsReadOnly((source.Take(32).Select(DangerAtlasBounds.Text).OrderBy(x => x, StringComparer.Ordinal).ToArray()));
        }
    }

    /// <summary>
    /// One spawn source. Scope, the keys and the other text fields are never null after
    /// construction, which Assess relies on when it reads their length and prefix.
    /// </summary>
    public sealed class DangerAtlasSourceFact
    {
        public string Id { get; }
        public string SourceRef { get; }
        public string Creature { get; }
        public DangerAtlasSourceKind Kind { get; }
        public string Location { get; }
        public string Scope { get; }
        public IReadOnlyList<string> Biomes { get; }
        public bool Enabled { get; }
        public int MinLevel { get; }
        public int MaxLevel { get; }
        public int TemplateCopies { get; }
        public string RequiredKey { get; }
        public string BlockingKey { get; }
        public bool Truncated { get; }
        public DangerAtlasSourceFact(string id, string sourceRef, string creature, DangerAtlasSourceKind kind, string location, string scope, IEnumerable<string> biomes, bool enabled, int minLevel, int maxLevel, int templateCopies, string requiredKey = "", string blockingKey = "")
        {
            Id = DangerAtlasBounds.Text(id);
            SourceRef = DangerAtlasBounds.Text(sourceRef);
            Creature = DangerAtlasBounds.Text(creature);
            Kind = kind;
            Location = DangerAtlasBounds.Text(location);
            Scope = DangerAtlasBounds.Text(scope);
            Enabled = enabled;
            // Reading 17 biomes detects an overflow past 16 without enumerating the whole
            // sequence, and Truncated records it.
            string[] source = (biomes ?? Array.Empty<string>()).Take(17).ToArray();
            Truncated = source.Length > 16;
            // Biomes are de-duplicated and sorted ordinally, so invalid entries collapse into a
            // single empty string. Truncated reflects the raw count taken before de-duplication.
            Biomes = Array.AsReadOnly(source.Take(16).Select(DangerAtlasBounds.Text).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray());
            // Levels and copies are stored unchecked. Assess flags any level range other than 1..1
            // as unknown.
            MinLevel = minLevel;
            MaxLevel = maxLevel;
            TemplateCopies = templateCopies;
            RequiredKey = DangerAtlasBounds.Text(requiredKey);
            BlockingKey = DangerAtlasBounds.Text(blockingKey);
        }
    }

    /// <summary>
    /// Player equipment snapshot. Assess needs every value present, with MaxHealth and
    /// EffectiveWeaponHit positive, before it compares the gear against a creature.
    /// </summary>
    public sealed class DangerAtlasEquipment
    {
        public string WeaponPrefab { get; }
        public double? Armor { get; }
        public double? MaxHealth { get; }
        public double? Stamina { get; }
        public double? EffectiveWeaponHit { get; }
        public int? FoodSlots { get; }
        public IReadOnlyList<string> ArmorPrefabs { get; }
        public IReadOnlyList<string> FoodPrefabs { get; }
        public DangerAtlasEquipment(string weaponPrefab, double? armor, double? maxHealth, double? stamina, double? effectiveWeaponHit, int? foodSlots, IEnumerable<string> armorPrefabs = null, IEnumerable<string> foodPrefabs = null)
        {
            WeaponPrefab = DangerAtlasBounds.Text(weaponPrefab);
            Armor = DangerAtlasBounds.Number(armor);
            MaxHealth = DangerAtlasBounds.Number(maxHealth);
            Stamina = DangerAtlasBounds.Number(stamina);
            EffectiveWeaponHit = DangerAtlasBounds.Number(effectiveWeaponHit);
            // A food slot count outside 0..3 becomes null, which Assess treats as missing gear.
            FoodSlots = foodSlots.HasValue && foodSlots.Value >= 0 && foodSlots.Value <= 3 ? foodSlots : (int?)null;
            // The armor and food prefab lists keep their input order and are cut to 8 and 3
            // entries respectively.
            ArmorPrefabs = Array.AsReadOnly((armorPrefabs ?? Array.Empty<string>()).Take(8).Select(DangerAtlasBounds.Text).ToArray());
            FoodPrefabs = Array.AsReadOnly((foodPrefabs ?? Array.Empty<string>()).Take(3).Select(DangerAtlasBounds.Text).ToArray());
        }
    }

    /// <summary>
    /// Result of one Assess call. HealthQuote and ArmorQuote are the thresholds the gear was
    /// measured against; they are null when the creature facts were incomplete.
    /// </summary>
    public sealed class DangerAtlasAssessment
    {
        public DangerAtlasSourceFact Source { get; }
        public DangerAtlasCreatureFact Creature { get; }
        public DangerAtlasRisk Risk { get; }
        public DangerAtlasReason Reason { get; }
        public bool HasUnknowns { get; }
        public double? HealthQuote { get; }
        public double? ArmorQuote { get; }
        internal DangerAtlasAssessment(DangerAtlasSourceFact source, DangerAtlasCreatureFact creature, DangerAtlasRisk risk, DangerAtlasReason reason, bool unknowns, double? healthQuote, double? armorQuote)
        { Source = source; Creature = creature; Risk = risk; Reason = reason; HasUnknowns = unknowns; HealthQuote = healthQuote; ArmorQuote = armorQuote; }
    }

    /// <summary>
    /// Dangers is copied into a read-only array at construction. NoEvidence is true exactly when no
    /// source matched.
    /// </summary>
    public sealed class DangerAtlasReport
    {
        public IReadOnlyList<DangerAtlasAssessment> Dangers { get; }
        public int MatchingSources { get; }
        public bool Partial { get; }
        public bool UnknownPlace { get; }
        public bool NoEvidence => MatchingSources == 0;
        public bool PolicyRecommendation => true;
        internal DangerAtlasReport(IEnumerable<DangerAtlasAssessment> dangers, int matching, bool partial, bool unknownPlace)
        { Dangers = Array.AsReadOnly(dangers.ToArray()); MatchingSources = matching; Partial = partial; UnknownPlace = unknownPlace; }
    }

    /// <summary>
    /// Shared cleaners. Text turns null strings, strings over 1024 characters and strings with
    /// control characters into empty strings. Number keeps only finite values from 0 to 10,000,000
    /// and maps anything else to null. Numeric formats a value with round-trip invariant culture,
    /// or returns "?" for null.
    /// </summary>
    internal static class DangerAtlasBounds
    {
        internal const int TextLimit = 1024;
        internal static string Text(string value) { return value == null || value.Length > TextLimit || value.Any(char.IsControl) ? "" : value; }
        internal static double? Number(double? value) { return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) && value.Value >= 0d && value.Value <= 10000000d ? value : (double?)null; }
        internal static string Numeric(double? value) { return value?.ToString("R", CultureInfo.InvariantCulture) ?? "?"; }
    }

    public static class DangerAtlasRules
    {
        /// <summary>
        /// Thresholds: gear health must cover three rounds of combined hits, armor must reach half
        /// the physical hit, the creature may need at most 20 weapon hits, and the player needs 40
        /// stamina and two food slots.
        /// </summary>
        public const double RawHitsHealthReserve = 3, PhysicalArmorQuoteFactor = 0.5, MaximumWeaponHitsQuote = 20, MinimumStaminaQuote = 40;
        public const int MinimumFoodSlotsQuote = 2;
        /// <summary>
        /// The source must be non-null, because its fields are read unconditionally. Creature and
        /// gear may be null, in which case they count as unknown.
        /// </summary>
        public static DangerAtlasAssessment Assess(DangerAtlasSourceFact source, DangerAtlasCreatureFact creature, DangerAtlasEquipment gear, bool ambiguous = false, bool partialCatalog = false)
        {
            // facts needs every attack number plus a complete attack list. available needs a named
            // weapon and all gear numbers, with MaxHealth and EffectiveWeaponHit positive so the
            // later division and comparisons make sense.
            bool facts = creature?.Health != null && creature.PhysicalHit != null && creature.OtherHit != null && creature.AttacksComplete;
            bool available = gear != null && gear.WeaponPrefab.Length != 0 && gear.Armor != null && gear.MaxHealth != null && gear.MaxHealth.Value > 0d && gear.Stamina != null && gear.EffectiveWeaponHit != null && gear.EffectiveWeaponHit.Value > 0d && gear.FoodSlots != null;
            // HasUnknowns also covers source conditions that no check below reacts to: a disabled
            // source, a required or blocking key, a level other than 1, or a scope starting with
            // "room:".
            bool unknowns = !facts || !available || !source.Enabled || source.RequiredKey.Length != 0 || source.BlockingKey.Length != 0 || source.MinLevel != 1 || source.MaxLevel != 1 || source.Scope.StartsWith("room:", StringComparison.Ordinal);
            // Example: a physical hit of 10 and an other hit of 5 give a health quote of (10+5)*3
            // = 45 and an armor quote of 10*0.5 = 5.
            double? health = facts ? (creature.PhysicalHit.Value + creature.OtherHit.Value) * RawHitsHealthReserve : (double?)null;
            double? armor = facts ? creature.PhysicalHit.Value * PhysicalArmorQuoteFactor : (double?)null;
            // Checks run in order and the first match wins. Ambiguity and a partial catalog
            // override everything below, even a boss.
            if (ambiguous) return Result(DangerAtlasRisk.Unknown, DangerAtlasReason.AmbiguousId);
            if (partialCatalog) return Result(DangerAtlasRisk.Unknown, DangerAtlasReason.PartialCatalog);
            if (creature == null) return Result(DangerAtlasRisk.Unknown, DangerAtlasReason.UnknownFacts);
            // Bosses and area spawners are judged Avoid before facts are checked, so they are
            // flagged even when creature numbers or gear are missing.
            if (creature.Boss) return Result(DangerAtlasRisk.Avoid, DangerAtlasReason.Boss);
            if (source.Kind == DangerAtlasSourceKind.LocationArea) return Result(DangerAtlasRisk.Avoid, DangerAtlasReason.RepeatingSpawner);
            if (!facts || !available) return Result(DangerAtlasRisk.Unknown, DangerAtlasReason.UnknownFacts);
            // With the example quotes, gear with 40 max health fails here. Gear with 50 health and
            // 4 armor passes here and fails on armor instead.
            if (gear.MaxHealth.Value < health.Value) return Result(DangerAtlasRisk.Avoid, DangerAtlasReason.LowHealth);
            if (gear.Armor.Value < armor.Value) return Result(DangerAtlasRisk.Avoid, DangerAtlasReason.LowArmor);
            // Example: a creature with 200 health against an effective hit of 8 needs 25 hits,
            // which is above 20, so the weapon is judged too weak.
            if (creature.Health.Value / gear.EffectiveWeaponHit.Value > MaximumWeaponHitsQuote) return Result(DangerAtlasRisk.Avoid, DangerAtlasReason.LowWeaponQuote);
            if (gear.Stamina.Value < MinimumStaminaQuote || gear.FoodSlots.Value < MinimumFoodSlotsQuote) return Result(DangerAtlasRisk.Avoid, DangerAtlasReason.LowFood);
            // Passing every quote earns only Caution; no path returns a lower risk.
            return Result(DangerAtlasRisk.Caution, DangerAtlasReason.BasicQuoteOnly);
            // Every result carries the quotes computed above, including early returns. The
            // unknowns flag is also set when the catalog is partial or the id is ambiguous.
            DangerAtlasAssessment Result(DangerAtlasRisk risk, DangerAtlasReason reason) => new DangerAtlasAssessment(source, creature, risk, reason, unknowns || partialCatalog || ambiguous, health, armor);
        }
    }

    public static class DangerAtlasTexts
    {
        /// <summary>
        /// Maps each listed reason to a fixed Russian sentence. UnknownFacts and any unlisted value
        /// fall through to the generic missing-information line.
        /// </summary>
        public static string Russian(DangerAtlasReason reason) => reason switch
        {
            DangerAtlasReason.AmbiguousId => "Данные противоречат друг другу: опасность не определена.",
            DangerAtlasReason.PartialCatalog => "Сведения неполные: безопасный путь не подтверждён.",
            DangerAtlasReason.Boss => "Здесь может появиться босс. Советую обойти без отдельной подготовки.",
            DangerAtlasReason.RepeatingSpawner => "Источник может создавать врагов. Советую обойти.",
            DangerAtlasReason.LowHealth => "По запасу здоровья этот противник слишком опасен.",
            DangerAtlasReason.LowArmor => "Для этой угрозы стоит подготовить более крепкую броню.",
            DangerAtlasReason.LowWeaponQuote => "Подтверждённого урона оружия мало для этой угрозы.",
            DangerAtlasReason.LowFood => "Перед походом стоит поесть и набрать выносливость.",
            DangerAtlasReason.BasicQuoteOnly => "Базовый запас есть. Реальная опасность ещё не проверена.",
            _ => "Для оценки опасности не хватает подтверждённых сведений.",
        };
        /// <summary>
        /// English counterpart of Russian, with the same cases and the same fallback.
        /// </summary>
        public static string English(DangerAtlasReason reason) => reason switch
        {
            DangerAtlasReason.AmbiguousId => "The data contradict each other: the danger is not determined.",
            DangerAtlasReason.PartialCatalog => "The information is incomplete: a safe path is not confirmed.",
            DangerAtlasReason.Boss => "A boss may appear here. I advise going around it without separate preparation.",
            DangerAtlasReason.RepeatingSpawner => "This source may keep creating enemies. I advise going around it.",
            DangerAtlasReason.LowHealth => "By the health reserve, this enemy is too dangerous.",
            DangerAtlasReason.LowArmor => "Against this threat it is worth preparing sturdier armor.",
            DangerAtlasReason.LowWeaponQuote => "The confirmed weapon damage is too low for this threat.",
            DangerAtlasReason.LowFood => "Before the trip it is worth eating and restoring stamina.",
            DangerAtlasReason.BasicQuoteOnly => "The basic supply is there. The real danger has not been verified yet.",
            _ => "There is not enough confirmed information to assess the danger.",
        };
    }
}
