// Stand-in for the game: ZDOVars, the hashes of the game's ZDO keys.
public static class ZDOVars
{
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_dodgeinv = "dodgeinv".GetStableHashCode();
    public static readonly int s_drops = "drops".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_growStart = "GrowStart".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_spawnAmount = "SpawnAmount".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_type = "type".GetStableHashCode();
}
