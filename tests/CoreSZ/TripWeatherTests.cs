/*
 * Tests weather decisions for a trip against a catalog of three Meadows environments with no
 * events. The Fine helper gives fresh, fully known facts with full health and stamina for a
 * 600-second trip, so each test varies only the environment or the trip state. Each decision
 * carries an action, advice flags and a reason.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreSZ
{
    public class TripWeatherTests
    {
        /// <summary>
        /// Rain and ThunderStorm carry identical flags here, so their different results below come
        /// from the environment itself rather than from these four values.
        /// </summary>
        private static readonly TripWeatherCatalog Catalog = new TripWeatherCatalog(
            new[]
            {
                new TripWeatherEnvironment(TripWeatherBiome.Meadows, "Clear", false, false, false, false),
                new TripWeatherEnvironment(TripWeatherBiome.Meadows, "Rain", true, false, false, false),
                new TripWeatherEnvironment(TripWeatherBiome.Meadows, "ThunderStorm", true, false, false, false),
            },
            new TripWeatherEvent[0], sourceComplete: true);

        private static TripWeatherFacts Fine(string environment) => new TripWeatherFacts
        {
            Enabled = true, ObservationFresh = true, DayNightKnown = true, EventStateKnown = true, VisibilityKnown = true,
            Biome = TripWeatherBiome.Meadows, Environment = environment, CurrentEvent = "",
            HealthFraction = 1f, StaminaFraction = 1f, PlannedTripSeconds = 600, ProtectionSeconds = 0,
            SafeWaitingPlace = true,
        };

        [Fact]
        public void ClearWeatherLetsTheTripGo()
        {
            // A catalog built from these entries with sourceComplete set to true is valid.
            Assert.True(Catalog.Valid);
            var d = TripWeatherRules.Evaluate(Catalog, Fine("Clear"));
            Assert.Equal(TripWeatherAction.Go, d.Action);
            Assert.Equal(TripWeatherAdvice.None, d.Advice);
        }

        [Fact]
        public void RainStillGoesButAdvisesDryingAndWarmth()
        {
            var d = TripWeatherRules.Evaluate(Catalog, Fine("Rain"));
            Assert.Equal(TripWeatherAction.Go, d.Action);
            // Rain does not stop the trip, but it sets both the water cleansing and body warmth
            // advice.
            Assert.Equal(TripWeatherAdvice.WaterCleansing | TripWeatherAdvice.BodyWarmth, d.Advice);
        }

        [Theory]
        [InlineData(false, false, TripWeatherAction.Wait)]
        [InlineData(true, true, TripWeatherAction.Return)]
        [InlineData(true, false, TripWeatherAction.Wait)]
        public void StormOnTheWayReturnsHomeOnlyWithASafeRoute(bool inProgress, bool safeRoute, TripWeatherAction action)
        {
            var f = Fine("ThunderStorm");
            f.TripInProgress = inProgress;
            f.SafeReturnRoute = safeRoute;
            var d = TripWeatherRules.Evaluate(Catalog, f);
            Assert.Equal(action, d.Action);
            // Every storm row advises staying in shelter. A trip already under way turns home only
            // when there is a safe route; otherwise it waits.
            Assert.True((d.Advice & TripWeatherAdvice.RemainInShelter) != 0);
        }

        [Theory]
        [InlineData("Snow")]
        [InlineData("Nonsense")]
        public void UnlistedEnvironmentDelaysToCheck(string environment)
        {
            var d = TripWeatherRules.Evaluate(Catalog, Fine(environment));
            Assert.Equal(TripWeatherAction.Wait, d.Action);
            // Environments missing from the catalog, whether real or not, delay the trip with the
            // unknown-environment reason.
            Assert.Equal(TripWeatherReason.UnknownEnvironment, d.Reason);
        }

        [Fact]
        public void DisabledGivesNoDecision() =>
            Assert.Equal(TripWeatherAction.None, TripWeatherRules.Evaluate(Catalog, new TripWeatherFacts()).Action);
    }
}
