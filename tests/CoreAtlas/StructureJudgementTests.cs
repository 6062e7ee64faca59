using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreAtlas
{
    public class StructureJudgementTests
    {
        private static StructurePieceTemplate Wall(StructureMaterial material) => new StructurePieceTemplate
        {
            Prefab = "wall_" + material, Material = material, Colliders = { new StructureBox { Size = new StructureVec3(2f, 2f, 0.2f) } }
        };

        private static StructureModel Model(StructureMaterial material, params float[] heights)
        {
            var model = new StructureModel();
            ((StructureCatalog)model.Catalog).Add(Wall(material));
            for (int i = 0; i < heights.Length; i++)
                model.Pieces.Add(new StructurePiece { Id = "p" + i, Prefab = "wall_" + material, Position = new StructureVec3(0f, heights[i], 0f) });
            model.GroundedIds.Add("p0");
            return model;
        }

        [Fact]
        public void AGroundedStackStandsAndAFloatingPieceFalls()
        {
            var report = new StructureValidator().Validate(Model(StructureMaterial.Wood, 0f, 2f, 20f), new StructureOptions { Suggest = false });
            Assert.Equal(StructureVerdict.Stable, report.Result("p0").Verdict);
            Assert.Equal(StructureVerdict.Stable, report.Result("p1").Verdict);
            Assert.Equal(StructureVerdict.Collapses, report.Result("p2").Verdict);
        }

        [Fact]
        public void StoneCarriesMoreThanWood()
        {
            var wood = new StructureValidator().Validate(Model(StructureMaterial.Wood, 0f, 2f), new StructureOptions { Suggest = false });
            var stone = new StructureValidator().Validate(Model(StructureMaterial.Stone, 0f, 2f), new StructureOptions { Suggest = false });
            Assert.True(stone.Result("p1").Support > wood.Result("p1").Support);
        }
        [Theory]
        [InlineData(true, StructureTexts.FactBedRoofOk)]
        [InlineData(false, StructureTexts.FactBedNoRoof)]
        public void ABedIsJudgedByTheRoofOverIt(bool roofed, string key)
        {
            var model = Model(StructureMaterial.Wood, roofed ? new[] { 3f } : new float[0]);
            ((StructureCatalog)model.Catalog).Add(new StructurePieceTemplate
            {
                Prefab = "bed", HasBedSpawnPoint = true, HasWearNTear = false, Colliders = { new StructureBox { Size = new StructureVec3(1f, 0.5f, 2f) } }
            });
            model.Pieces.Add(new StructurePiece { Id = "bed", Prefab = "bed" });
            var report = new StructureValidator().Validate(model, new StructureOptions { Suggest = false });
            Assert.Contains(report.Facts, f => f.Kind == StructureFactKind.Bed && f.PieceId == "bed" && f.Key == key && f.Satisfied == roofed);
        }
    }
}
