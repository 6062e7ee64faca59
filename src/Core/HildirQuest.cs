using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>One of Hildir's quests: its number, the chest and its key, the dungeon that holds it,
/// the boss, the biome and the dungeon's display names.</summary>
public sealed class HildirQuest
{
    /// <summary>
    /// Dungeon is matched exactly by TraderCatalog.Display, which then returns DungeonRu or
    /// DungeonEn.
    /// </summary>
    public readonly int Number;
    public readonly string Chest, Key, Dungeon, Boss;
    public readonly string DungeonRu, DungeonEn;
    public readonly KbBiome Biome;

    public HildirQuest(int number, string chest, string key, string dungeon, string boss, KbBiome biome, string dungeonRu, string dungeonEn)
    {
        Number = number; Chest = chest; Key = key; Dungeon = dungeon; Boss = boss;
        Biome = biome; DungeonRu = dungeonRu; DungeonEn = dungeonEn;
    }
}
