/*
 * Checks that a DeathIncident keeps merged item lines, item stats and omission notes through an
 * Encode and TryDecode round trip, and that DeathEffectCeremony formats each status effect once.
 */
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core.Death;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginDeath
{
    public class DeathCaptureTests
    {
        static DeathIncident Incident() => new DeathIncident { Id = DeathIncident.NewId(), WorldUid = 11, Commander = 22 };

        [Fact]
        public void MergedInventoryEntriesAndAFailedSourceSurviveTheSavedRecord()
        {
            var incident = Incident();
            DeathItemSlot first = DeathIncident.ItemSlot("SwordIron", 1, 2, 75f, 200f);
            var line = new DeathItemLine(first.PrefabName, first.Equipped, first.Slot, first.Stack,
                first.StackPending, first.Quality, first.Durability, first.DurabilityMax);
            incident.Items.Add(line);
            // Adding two more units merges into the first line: the stack becomes 1 + 2 = 3, and a
            // second slot entry numbered 1 is recorded beside slot 0.
            incident.Items[0].Add(2);
            incident.Items.Add(new DeathItemLine("Wood", false, 0, 30, 30, 1, 0f, 0f));
            incident.Omit("killer: NullReferenceException");

            Assert.Equal(new[] { 0, 1 }, new List<DeathItemSlot>(incident.Items[0].Slots).ConvertAll(s => s.Slot));
            Assert.True(DeathIncidentCodec.TryDecode(DeathIncidentCodec.Encode(incident), out DeathIncident back, out string reason), reason);
            // Durability 75 of 200 is 37.5 percent and reads back as 38.
            Assert.Equal((3, 2, 38), (back.Items[0].Stack, back.Items[0].Quality, back.Items[0].DurabilityPercent));
            // A durability maximum of zero reads back as −1 rather than as a percentage.
            Assert.Equal(-1, back.Items[1].DurabilityPercent);
            // 3 swords plus 30 wood.
            Assert.Equal(33, back.RemainingUnits);
            Assert.Equal("omitted killer: NullReferenceException", back.Events[0].Text);
        }

        [Theory]
        [InlineData("Burning", 5f, "", 2.2f, "Burning 3s")]
        [InlineData("Rested", 0f, "", 0f, "Rested")]        // an untimed effect shows no seconds
        [InlineData("", 10f, "Wet", 9.5f, "Wet 10s")]      // the display name stands in for a missing prefab
        public void EffectLineNamesTheEffectAndTheSecondsLeft(string prefab, float ttl, string name, float remaining, string expected)
        {
            var effects = new List<string>();
            Assert.True(DeathEffectCeremony.Add(effects, prefab, ttl, name, remaining));
            Assert.False(DeathEffectCeremony.Add(effects, prefab, ttl, name, remaining));
            Assert.Equal(new[] { expected }, effects);
        }
    }
}
