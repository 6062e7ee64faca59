/*
 * Builds the enum-backed objects and parsers directly and checks that each maps a state, phrase or
 * template to the value the job code reads. The two chest sort inputs cover both ends of the rule:
 * a phrase with no category word gives None, while "misc" lands in Other.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Death;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsEnums
{
    // The enum rules that decide the jobs: what one part writes, the other reads.
    public class EnumRulesTests
    {
        [Fact]
        public void WrittenNamesReadAsTheExistingValue()
        {
            Assert.True(new RespawnEntry { State = RespawnState.Pending }.Open);
            Assert.Equal(ChestRightAction.Grant, ChestRightPhraseParser.Parse("you may take stone from this chest").Action);
            // A slot made with status value zero must count as valid.
            Assert.True(new CookingSlot(0, "", 0d, (CookingSlotStatus)0).Valid);
            Assert.Equal("wood_floor", BuildingPlan.PrefabOf(BuildingTemplate.Platform2x2));
            Assert.Equal("wood_fence", BuildingPlan.PrefabOf(BuildingTemplate.Fence2x2));
            Assert.Equal(ChestSortCategory.None, ChestSortWords.FirstCategory("no sign here"));
            Assert.Equal(ChestSortCategory.Other, ChestSortWords.FirstCategory("misc"));
        }
    }
}
