/*
 * Adds stone stock, stone per operation, station nearness and a raise change value to the
 * terraform world.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface ITerraformFillWorld : ITerraformWorld
    {
        int Stone();
        int StonePerOp();
        bool StationNear();
        float RaiseChange();
    }
}
