/*
 * Checks two sides of building knowledge against live Unity components, plus two small text and
 * pacing rules. The first test sets the static all-recipes switch and a commander's known-recipe
 * list, then asks CompanionKnowledge.PieceKnown whether a piece is known. The second registers
 * piece prefabs in a fresh ZNetScene and reads the catalog built from them. Both restore the
 * static state they change in finally blocks.
 */
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginBL
{
    /// <summary>
    /// Tests in this named collection never run in parallel with each other, so the static scene
    /// and policy values swapped here are not seen half-changed.
    /// </summary>
    [Collection("PluginBL world")]
    public class BuildKnowledgeTests
    {
        /// <summary>
        /// The name gets the "$piece_" prefix, so a commander's known-recipe entry must use
        /// piece.m_name rather than the bare name.
        /// </summary>
        private static Piece MakePiece(string name, bool enabled = true, string dlc = "")
        {
            Piece piece = new GameObject(name).AddComponent<Piece>();
            piece.m_name = "$piece_" + name;
            piece.m_enabled = enabled;
            piece.m_dlc = dlc;
            return piece;
        }

        [Theory]
        [InlineData(true, true, "", false, true)]          // global knowledge covers an enabled piece
        [InlineData(true, false, "", false, false)]        // but never a disabled one
        [InlineData(true, true, "hildir", false, false)]   // nor one whose DLC is missing
        [InlineData(false, true, "", false, false)]        // without it, the commander must know it
        [InlineData(false, false, "", true, true)]         // and his own knowledge always counts
        public void CompanionKnowsAPieceFromGlobalOrCommanderKnowledge(bool knowsAll, bool enabled, string dlc, bool commanderKnows, bool expected)
        {
            // KnowsAllRecipes is static, so the old value is saved here and put back in finally.
            bool before = CompanionKnowledgePolicy.KnowsAllRecipes;
            Player commander = null;
            try
            {
                CompanionKnowledgePolicy.KnowsAllRecipes = knowsAll;
                Piece piece = MakePiece("sapling_carrot", enabled, dlc);
                commander = new GameObject("commander").AddComponent<Player>();
                if (commanderKnows) commander.m_knownRecipes.Add(piece.m_name);
                Assert.Equal(expected, CompanionKnowledge.PieceKnown(piece, commander));
            }
            finally { CompanionKnowledgePolicy.KnowsAllRecipes = before; if (commander) UnityEngine.Object.DestroyImmediate(commander.gameObject); }
        }

        [Fact]
        public void BuildCatalogHoldsOnlyTheStockPiecesThisWorldHasEnabled()
        {
            // The new scene takes over the static instance, so the previous one is kept and
            // restored.
            ZNetScene before = ZNetScene.instance;
            try
            {
                ZNetScene scene = new GameObject("scene").AddComponent<ZNetScene>();
                scene.m_prefabs.Add(MakePiece("wood_floor").gameObject);
                scene.m_prefabs.Add(MakePiece("woodwall", enabled: false).gameObject);
                // Awake is called directly so the scene has taken in its prefab list before
                // NativeArchCatalog.Current reads it.
                scene.Awake();
                NativeArchCatalog catalog = NativeArchCatalog.Current();
                Assert.True(catalog.TryGet("wood_floor", out ArchPieceSpec floor));
                Assert.Equal(ArchRole.Floor, floor.Role);
                // Only wood_floor is kept; the disabled woodwall goes to Excluded, not All, so no
                // wood wall at tier 0 can be found.
                Assert.Single(catalog.All);
                Assert.Contains("woodwall", catalog.Excluded);
                Assert.False(catalog.TryFind(ArchRole.Wall, ArchFamily.Wood, 0, out _));
            }
            finally { ZNetScene.instance = before; }
        }
    }

    public class BuildTextAndPaceTests
    {
        [Fact]
        public void SortMeLeftoversAreToldOnceAndAgainAfterTheyCameBack()
        {
            // announced remembers names already told. When "a" drops out of the list on the third
            // call it is forgotten, so its return on the fourth call is told again.
            var announced = new HashSet<string>();
            Assert.Equal(new[] { "a", "b" }, ChestSortMeNag.Fresh(announced, new List<string> { "a", "b" }));
            Assert.Empty(ChestSortMeNag.Fresh(announced, new List<string> { "a", "b" }));
            Assert.Empty(ChestSortMeNag.Fresh(announced, new List<string> { "b" }));
            Assert.Equal(new[] { "a" }, ChestSortMeNag.Fresh(announced, new List<string> { "a", "b" }));
        }

        /// <summary>
        /// 40 ms is above the 33.3 limit and counts as slow only while its age is small; 20 ms is
        /// under the limit, a reading aged 30 is ignored, and NaN is never slow.
        /// </summary>
        [Theory]
        [InlineData(40.0, 1.0, 33.3f, true)]
        [InlineData(20.0, 1.0, 33.3f, false)]
        [InlineData(40.0, 30.0, 33.3f, false)]              // a stale reading holds nothing back
        [InlineData(double.NaN, 1.0, 33.3f, false)]
        public void LongTripWaitsOnlyOnAFreshSlowFrameReading(double ms, double age, float low, bool slow) =>
            Assert.Equal(slow, FrameTimeSmoother.IsSlow(ms, age, low));
    }
}
