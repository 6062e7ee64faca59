// Stand-in for the game: GlobalKeys, world-wide flags and settings.
public enum GlobalKeys { NoBossPortals, TeleportAll, NoPortals, NoMap, PlayerEvents, Fire, DeathKeepEquip, DeathDeleteItems, DeathDeleteUnequipped, DeathSkillsReset, NoBuildCost, NoCraftCost, AllPiecesUnlocked, WorldLevel, PassiveMobs, activeBosses }
