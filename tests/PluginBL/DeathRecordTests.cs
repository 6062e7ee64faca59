/*
 * Checks how damage notes and events become a death incident. DeathDamageLog.Note records hits by
 * time. Given the death time, CopyTo splits them into the last hit as lethal and the older hits,
 * newest first. DeathEventRing keeps a bounded run of events and copies them out oldest first,
 * each with its seconds before death.
 */
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core.Death;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginBL
{
    public class DeathRecordTests
    {
        [Fact]
        public void DeathReportNamesTheLastHitAsLethalAndOlderHitsNewestFirst()
        {
            var log = new DeathDamageLog();
            log.Note(10, DeathSourceKind.Creature, "Greydwarf", 12f, 3f);
            log.Note(20, DeathSourceKind.Creature, "Troll", 60f, 2f);
            log.Note(25, DeathSourceKind.Player, "Viking", 5f, -7f);
            var incident = new DeathIncident();
            log.CopyTo(incident, 30);
            // Death at 30 and the hit at 25 give 5 seconds; the negative distance given to Note is
            // reported as -1.
            Assert.Equal(("Viking", 5f, -1f), (incident.Lethal.Name, incident.Lethal.SecondsBeforeDeath, incident.Lethal.DistanceMeters));
            Assert.Equal(new[] { "Troll", "Greydwarf" }, incident.Previous.ConvertAll(s => s.Name));
        }

        [Theory]
        [InlineData(100, 0)]   // every hit older than the window: no cause
        [InlineData(15, 1)]    // a hit after the death moment is not part of it
        public void HitsOutsideTheWindowBeforeDeathAreLeftOut(double deathAt, int expected)
        {
            var log = new DeathDamageLog();
            log.Note(10, DeathSourceKind.Fall, "", 30f, -1f);
            log.Note(20, DeathSourceKind.Fall, "", 30f, -1f);
            var incident = new DeathIncident();
            log.CopyTo(incident, deathAt);
            // At 100 both hits fall outside the window. At 15 only the hit at 10 counts, because
            // the hit at 20 comes after the death.
            Assert.Equal(expected, (incident.Lethal == null ? 0 : 1) + incident.Previous.Count);
        }

        [Fact]
        public void EventRingKeepsTheNewestEventsOldestFirst()
        {
            var ring = new DeathEventRing();
            for (int i = 0; i < DeathIncident.MaximumEvents + 5; i++)
                ring.Add(i, DeathEventKind.Notice, "e" + i);
            var events = new List<DeathEvent>();
            ring.CopyTo(events, DeathIncident.MaximumEvents + 10);
            Assert.Equal(DeathIncident.MaximumEvents, events.Count);
            // The five extra events push out e0 to e4. e5 was added at time 5 with death at
            // MaximumEvents + 10, so the expected 69 holds only while MaximumEvents is 64.
            Assert.Equal(("e5", 69f), (events[0].Text, events[0].SecondsBeforeDeath));
            Assert.Equal("e" + (DeathIncident.MaximumEvents + 4), events[^1].Text);
        }
    }
}
