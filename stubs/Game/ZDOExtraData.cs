// Stand-in for the game: ZDOExtraData, the kinds of links between ZDOs.
public static class ZDOExtraData
{
    public enum ConnectionType : byte { None = 0, Portal = 1, SyncTransform = 2, Spawned = 3, Target = 16 }
}
