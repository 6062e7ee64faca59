/*
 * Translates terraform refusals into the shared farm refusal set. It also decides which refusals
 * end a whole order and builds a lowercase message key from a refusal's name.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    // Maps the typed terraform refusals onto the chores' refusal vocabulary.
    public static class TerraformRefusals
    {
        /// <summary>
        /// Most codes map one to one. Piece, NothingToDo and Commander all collapse into NoSpace,
        /// so the chore side cannot tell them apart. Unlisted codes such as NotReady, Fault,
        /// Disabled, NoStone and NoStation fall to NotReady.
        /// </summary>
        public static FarmRefusal ToFarm(TerraformRefusal r)
        {
            switch (r)
            {
                case TerraformRefusal.NoTool: return FarmRefusal.NoTool;
                case TerraformRefusal.ToolWorn: return FarmRefusal.ToolWorn;
                case TerraformRefusal.NoStamina: return FarmRefusal.NoStamina;
                case TerraformRefusal.NoGround: return FarmRefusal.NoGround;
                case TerraformRefusal.ZoneNotLoaded: return FarmRefusal.ZoneNotLoaded;
                case TerraformRefusal.NoBuild: return FarmRefusal.NoBuild;
                case TerraformRefusal.Ward: return FarmRefusal.Ward;
                case TerraformRefusal.Water: return FarmRefusal.Water;
                case TerraformRefusal.TooSteep: return FarmRefusal.TooSteep;
                case TerraformRefusal.Danger: return FarmRefusal.Danger;
                case TerraformRefusal.Night: return FarmRefusal.Night;
                case TerraformRefusal.Budget: return FarmRefusal.Budget;
                case TerraformRefusal.Timeout: return FarmRefusal.Timeout;
                case TerraformRefusal.Interrupted: return FarmRefusal.Interrupted;
                case TerraformRefusal.NoPath: return FarmRefusal.NoPath;
                case TerraformRefusal.Busy: return FarmRefusal.Busy;
                case TerraformRefusal.WrongMode: return FarmRefusal.WrongMode;
                case TerraformRefusal.Piece: return FarmRefusal.NoSpace;
                case TerraformRefusal.NothingToDo: return FarmRefusal.NoSpace;
                case TerraformRefusal.Commander: return FarmRefusal.NoSpace;
                // A refusal the chores vocabulary has no word for; the
                // terraform key still names what refused.
                default: return FarmRefusal.NotReady;
            }
        }

        // Refusals after which no further placement in this order can land.
        public static bool EndsOrder(TerraformRefusal r)
        {
            // Eight codes end the order. Spot refusals such as Ward, Water, TooSteep or NoPath are
            // absent, so a fill run only blocks that node and tries others. NoStamina and NoStone
            // are absent as well.
            return r == TerraformRefusal.NoTool || r == TerraformRefusal.ToolWorn || r == TerraformRefusal.NotReady
                || r == TerraformRefusal.Fault || r == TerraformRefusal.Danger || r == TerraformRefusal.Interrupted
                || r == TerraformRefusal.Night || r == TerraformRefusal.Disabled;
        }

        /// <summary>
        /// For example, TooSteep gives terraform.refuse.toosteep. Invariant lowercasing keeps the
        /// key the same under any current culture.
        /// </summary>
        public static string Key(TerraformRefusal r)
        {
            return "terraform.refuse." + r.ToString().ToLowerInvariant();
        }
    }
}
