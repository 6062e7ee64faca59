// Stand-in for the game: Version, the running game's version and the item save-format versions.
public static class Version
{
    public enum Item { ChunksNCheats = 109, Current = 110 }
    public static readonly GameVersion CurrentVersion = new GameVersion(1, 0, 20);
}
