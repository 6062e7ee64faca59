namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Where one stack goes in the tidied chest: the line that keeps it, its size and its cell.</summary>
    public sealed class ChestSortPlacement
    {
        public int Keeper { get; }
        public int Stack { get; }
        public int X { get; }
        public int Y { get; }

        public ChestSortPlacement(int keeper, int stack, int x, int y)
        {
            Keeper = keeper; Stack = stack; X = x; Y = y;
        }
    }
}
