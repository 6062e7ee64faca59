/*
 * Checks how BossMeadRules grades health meads from their prefab names, with an empty name graded
 * 0. It also checks how the meads are ordered: weakest first by default, strongest first when
 * asked.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginBody
{
    public class BossMeadRulesTests
    {
        [Theory]
        [InlineData("MeadHealthMajor", 3)]
        [InlineData("MeadHealthMedium", 2)]
        [InlineData("MeadHealthMinor", 1)]
        [InlineData("", 0)]
        public void DrinkGradeIsReadFromItsName(string prefab, int strength)
            => Assert.Equal(strength, BossMeadRules.Strength(prefab));

        [Fact]
        public void WeakDrinksComeFirstUnlessTheStrongAreWanted()
        {
            // A higher Preference value is preferred, and the second argument reverses the order.
            Assert.True(BossMeadRules.Preference("MeadHealthMinor", false) > BossMeadRules.Preference("MeadHealthMajor", false));
            Assert.True(BossMeadRules.Preference("MeadHealthMajor", true) > BossMeadRules.Preference("MeadHealthMinor", true));
        }
    }
}
