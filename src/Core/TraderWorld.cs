/*
 * Holds a fixed table of three traders with their ids, camp location names, biomes and Russian and
 * English names. Lookups go by id, by camp or by spoken word. Display falls through from trader to
 * camp to Hildir's quest dungeons, while CampsInData asks the knowledge base rather than the
 * table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>A trader, told the way a player knows it: by its name, its camp and its biome.</summary>
public sealed class TraderInfo
{
    public readonly string Id, Camp, Ru, En, CampRu, CampEn;
    public readonly KbBiome Biome;

    public TraderInfo(string id, string camp, KbBiome biome, string ru, string en, string campRu, string campEn)
    {
        Id = id; Camp = camp; Biome = biome; Ru = ru; En = en; CampRu = campRu; CampEn = campEn;
    }

    public string Name(bool russian) => russian ? Ru : En;
    public string CampName(bool russian) => russian ? CampRu : CampEn;
}

public static class TraderCatalog
{
    public static readonly TraderInfo[] All =
    {
        new TraderInfo("Haldor", "Vendor_BlackForest", KbBiome.BlackForest, "Хальдор", "Haldor", "стоянка Хальдора", "Haldor's camp"),
        new TraderInfo("Hildir", "Hildir_camp", KbBiome.Meadows, "Хильдир", "Hildir", "лагерь Хильдир", "Hildir's camp"),
        new TraderInfo("BogWitch", "BogWitch_Camp", KbBiome.Swamp, "Болотная ведьма", "Bog Witch", "хижина Болотной ведьмы", "the Bog Witch's hut"),
    };

    /// <summary>
    /// Case-sensitive match on the id; null when no trader has it.
    /// </summary>
    public static TraderInfo Get(string id)
    {
        foreach (var t in All) if (string.Equals(t.Id, id, StringComparison.Ordinal)) return t;
        return null;
    }

    /// <summary>
    /// Case-sensitive match on the camp location name; null when none matches.
    /// </summary>
    public static TraderInfo OfCamp(string location)
    {
        foreach (var t in All) if (string.Equals(t.Camp, location, StringComparison.Ordinal)) return t;
        return null;
    }

    /// <summary>How the game itself names the place.</summary>
    public static string Display(string id, bool russian)
    {
        // Trader ids are tried first, then camp names, then quest dungeons; null when the id is
        // none of these.
        var t = Get(id);
        if (t != null) return t.Name(russian);
        var c = OfCamp(id);
        if (c != null) return c.CampName(russian);
        // A dungeon of one of Hildir's quests.
        foreach (var q in HildirQuests.All)
            if (string.Equals(q.Dungeon, id, StringComparison.Ordinal))
                return russian ? q.DungeonRu : q.DungeonEn;
        return null;
    }

    /// <summary>
    /// A null location is false; otherwise the name must match an entry exactly.
    /// </summary>
    public static bool MapIcon(string location) => location != null && Array.IndexOf(IconWhenPlaced, location) >= 0;

    /// <summary>The locations whose trader parts name the given trader, sorted and each listed once.</summary>
    public static List<string> CampsInData(KnowledgeBase kb, string trader)
    {
        if (kb == null) throw new ArgumentNullException(nameof(kb));
        // A null trader is searched as an empty string; duplicate locations are dropped and the
        // rest sorted ordinally.
        return kb.PartsReferencing(trader ?? "")
            .Where(p => p.Kind == KbPartKind.Trader)
            .Select(p => p.Location)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Location names that get a map icon when they are placed.</summary>
    public static readonly string[] IconWhenPlaced =
    {
        "Vendor_BlackForest", "BogWitch_Camp", "Hildir_camp", "Hildir_crypt", "Hildir_cave"
    };

    // Speech words -> a trader.
    static readonly KeyValuePair<string, string>[] Words =
    {
        P("хальдор", "Haldor"), P("хальдора", "Haldor"), P("хальдору", "Haldor"),
        P("халдор", "Haldor"), P("халдора", "Haldor"), P("халдору", "Haldor"),
        P("haldor", "Haldor"), P("торговец", "Haldor"), P("торговца", "Haldor"),
        P("торговцу", "Haldor"), P("торгаш", "Haldor"), P("торгаша", "Haldor"),
        P("гном", "Haldor"), P("trader", "Haldor"), P("merchant", "Haldor"),
        P("хильдир", "Hildir"), P("хилдир", "Hildir"), P("hildir", "Hildir"),
        P("торговка", "Hildir"), P("торговки", "Hildir"), P("торговке", "Hildir"),
        P("ведьма", "BogWitch"), P("ведьмы", "BogWitch"), P("ведьме", "BogWitch"),
        P("ведьму", "BogWitch"), P("bogwitch", "BogWitch"), P("witch", "BogWitch"),
    };

    static KeyValuePair<string, string> P(string word, string trader)
        => new KeyValuePair<string, string>(word, trader);

    /// <summary>
    /// Words are checked in the order given and the first one that matches any listed form wins,
    /// ignoring case; there is no stemming, so only the listed forms count. For the words "к" and
    /// "хальдору" the result is Haldor.
    /// </summary>
    public static string FromWords(IEnumerable<string> words)
    {
        if (words == null) return null;
        foreach (var w in words)
        {
            foreach (var pair in Words)
                if (string.Equals(w, pair.Key, StringComparison.OrdinalIgnoreCase)) return pair.Value;
        }
        return null;
    }

    /// <summary>
    /// Uses the same whole-word, case-ignoring comparison as FromWords.
    /// </summary>
    public static bool IsTraderWord(string word)
        => Words.Any(p => string.Equals(word, p.Key, StringComparison.OrdinalIgnoreCase));
}
