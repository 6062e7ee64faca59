// Stand-in for the game: LiquidType, water or tar.
public enum LiquidType { Water, Tar, All = 10, Any = 11 }
