/*
 * Checks the dungeon entry gate. DungeonRiskCatalog joins locations, room parts and enemies into
 * one profile per dungeon, and DungeonRiskEntryGate.Evaluate weighs that profile against what the
 * companion carries and is allowed to do, returning whether entry is allowed and a list of missing
 * keys. Those keys map to player-facing texts through DungeonRiskSafetyTexts, and malformed
 * catalog rows make the constructor throw.
 */
using System;
using System.Linq;
using LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginMZ
{
    public class DungeonRiskTests
    {
        /// <summary>
        /// Crypt is a dungeon in the Swamp; the helper parts appear once with certain chance and
        /// drop each listed item with equal weight.
        /// </summary>
        static DungeonRiskLocation Crypt(string id = "Crypt") => new DungeonRiskLocation { Id = id, IsDungeon = true, Biomes = new[] { "Swamp" } };
        static DungeonRiskPart Part(string id, string kind, params string[] items) => new DungeonRiskPart
        {
            Id = id, Location = "Crypt", Scope = "room", Kind = kind, Count = 1, Chance = 1,
            LootEntries = items.Select(x => new DungeonRiskDrop { Item = x, Weight = 1, Minimum = 1, Maximum = 1 }).ToArray()
        };
        static DungeonRiskEnemy Draugr => new DungeonRiskEnemy { Prefab = "Draugr", Health = 100, MaximumBaseAttack = 40, AttackDamageTypes = new[] { "Slash" } };
        static DungeonRiskEnemy Blob => new DungeonRiskEnemy { Prefab = "Blob", Health = 50, MaximumBaseAttack = 20, AttackDamageTypes = new[] { "Poison" } };

        static DungeonRiskProfile Profile(params DungeonRiskPart[] parts)
        {
            // Meadow is not marked as a dungeon, so the catalog gives it no profile.
            var catalog = new DungeonRiskCatalog(new[] { Crypt(), new DungeonRiskLocation { Id = "Meadow" } }, parts, new[] { Draugr, Blob });
            Assert.True(catalog.TryGet("Crypt", out DungeonRiskProfile profile));
            Assert.False(catalog.TryGet("Meadow", out _));
            return profile;
        }

        static DungeonRiskEntryFacts Ready(string[] items, params string[] protection) => new DungeonRiskEntryFacts
        {
            Enabled = true, ExecutorReady = true, DungeonPermission = true, TemplateVerified = true, CommanderAtPairedInterior = true,
            Equipment = new DungeonRiskOptions { HasUsableWeapon = true, HasFood = true, HasLight = true, HasExitPlan = true, InventoryItems = items, ConfirmedProtection = protection }
        };

        [Fact]
        public void EquippedCompanionMayEnterAKnownDungeon()
        {
            // Both creatures are known enemies, the key is carried and poison protection covers
            // the Blob's Poison attacks, so nothing is missing; being allowed still does not mean
            // certified safe.
            DungeonRiskProfile profile = Profile(Part("spawn", "Creature", "Draugr", "Blob"), Part("door", "Key", "CryptKey"));
            DungeonRiskEntryReport report = DungeonRiskEntryGate.Evaluate(profile, Ready(new[] { "CryptKey" }, "poison"));
            Assert.True(report.Allowed);
            Assert.Empty(report.Missing);
            Assert.False(report.SafeEntryCertified);
        }

        [Fact]
        public void GateListsEveryGap()
        {
            // Ghost has no enemy row, which yields CreatureFactsUnavailable; with an empty
            // inventory, the key and the poison protection called for by the Blob's attacks are
            // also missing.
            DungeonRiskProfile profile = Profile(Part("spawn", "Creature", "Blob", "Ghost"), Part("door", "Key", "CryptKey"));
            DungeonRiskEntryFacts facts = Ready(new string[0]);
            facts.CommanderAtPairedInterior = false; facts.Equipment.HasLight = false;
            DungeonRiskEntryReport report = DungeonRiskEntryGate.Evaluate(profile, facts);
            Assert.False(report.Allowed);
            // Missing entries come in this fixed order, and Entry joins their texts with "; " in
            // the same order; the lookup takes element 1 of each Defaults entry.
            Assert.Equal(new[] { "CommanderAtEntrance", "CreatureFactsUnavailable", "Light", "Key:CryptKey", "Protection:poison" }, report.Missing);
            Assert.Equal("Go in first: I follow you inside; Verified dungeon data unavailable; No light; Missing key: CryptKey; No protection from poison",
                DungeonRiskSafetyTexts.Entry(report, key => DungeonRiskSafetyTexts.Defaults[key][1]));
        }

        [Fact]
        public void DisabledGateAllowsAndUnknownDungeonBlocks()
        {
            // A default facts value has Enabled false, so even a null profile is allowed; once
            // enabled, a null profile gives the single gap DungeonFactsUnavailable.
            Assert.True(DungeonRiskEntryGate.Evaluate(null, new DungeonRiskEntryFacts()).Allowed);
            Assert.False(DungeonRiskInstalledTemplates.TryGet("Crypt2", out DungeonRiskProfile none));
            DungeonRiskEntryReport report = DungeonRiskEntryGate.Evaluate(none, Ready(new string[0]));
            Assert.Equal(new[] { "DungeonFactsUnavailable" }, report.Missing);
        }

        [Theory]
        [InlineData("dup-location")]
        [InlineData("unknown-location")]
        [InlineData("bad-amount")]
        [InlineData("nan-chance")]
        public void BadRowsBuildNoCatalog(string fault)
        {
            // Each case breaks one rule: a repeated location id, a part that names no known
            // location, a minimum amount above the maximum, or a NaN chance.
            var locations = fault == "dup-location" ? new[] { Crypt(), Crypt() } : new[] { Crypt() };
            DungeonRiskPart part = Part("p", "Creature", "Draugr");
            if (fault == "unknown-location") part.Location = "Nowhere";
            if (fault == "bad-amount") { part.AmountMinimum = 3; part.AmountMaximum = 1; }
            if (fault == "nan-chance") part.Chance = double.NaN;
            Assert.Throws<ArgumentException>(() => new DungeonRiskCatalog(locations, new[] { part }, new[] { Draugr }));
        }
    }
}
