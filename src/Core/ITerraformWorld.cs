/*
 * Terraforming's world view: NPC facts, tool state and facts per operation kind, a height-grid
 * survey of an area, probing and placing an operation at a point with a height, and a count of
 * cultivated points.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface ITerraformWorld
    {
        TerraformNpcFacts Npc();
        TerraformToolState Tool(TerraformOpKind kind);
        TerraformToolFacts Facts(TerraformOpKind kind);
        HeightGrid Survey(TerraformArea area);
        TerraformSpotFacts Probe(TerraformOpKind kind, FarmPoint point);
        TerraformPlaceResult Place(TerraformOpKind kind, FarmPoint point, float height);
        int Cultivated(IReadOnlyList<FarmPoint> points);
    }
}
