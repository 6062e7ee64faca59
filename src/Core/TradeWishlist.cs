/*
 * Judges whether a trader's ware is worth buying and builds a sorted buy list. Judge tries the
 * curated table first, then the clothing prefixes, then the knowledge base's recipes and building
 * pieces that consume the item, and otherwise falls back to Unknown. Recommend keeps one trader's
 * trades that are unlocked by the given global keys and judged useful (or situational on request),
 * drops non-stacking items already owned, and sorts the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>How much a trader's ware is worth buying, and why.</summary>
public sealed class TradeAdvice
{
    public string Item = "";
    public TradeWorth Worth;
    /// <summary>
    /// Lower values sort first in Recommend.
    /// </summary>
    public int Priority;
    public string Ru = "";
    public string En = "";

    public string Reason(bool russian) => russian ? Ru : En;
}

/// <summary>Whether a trader's wares are worth buying: a curated list first, then clothing,
/// then whatever the knowledge base says the item is used for.</summary>
public static class TradeWishlist
{
    static TradeAdvice A(string item, TradeWorth worth, int priority, string ru, string en) =>
        new TradeAdvice { Item=item, Worth=worth, Priority=priority, Ru=ru, En=en };

    /// <summary>Decorative clothing: dresses, tunics, hats and the sweat band.</summary>
    public static bool IsClothing(string item) => item != null && (item.StartsWith("ArmorDress", StringComparison.Ordinal)
        || item.StartsWith("ArmorTunic", StringComparison.Ordinal)
        || item.StartsWith("HelmetHat", StringComparison.Ordinal) || item == "HelmetSweatBand");

    /// <summary>
    /// Curated entries are matched with exact string equality and returned as the shared instance,
    /// so callers get the same object each time; the recipe and piece searches return the first
    /// match in knowledge-base order.
    /// </summary>
    public static TradeAdvice Judge(KnowledgeBase kb, string item)
    {
        // A null knowledge base throws instead of being treated as empty.
        if (kb == null) throw new ArgumentNullException(nameof(kb));
        foreach (var c in Curated) if (c.Item == item) return c;
        if (IsClothing(item))
            return A(item, TradeWorth.Cosmetic, 0,
                "одежда Хильдир: только для вида (брони почти нет)",
                "Hildir's clothes: looks only (almost no armor)");

        // Used by a recipe or a building piece: the text names what it is needed for.
        foreach (var r in kb.Recipes)
            foreach (var ing in r.Ingredients) if (ing.Item == item)
                return A(item, TradeWorth.Useful, 5,
                    "нужен для «" + Name(kb, r.Output) + "»", "needed for \"" + Name(kb, r.Output) + "\"");
        // A piece is named by its English name, or by its id when that name is empty.
        foreach (var p in kb.Pieces)
            foreach (var ing in p.Resources) if (ing.Item == item)
                return A(item, TradeWorth.Useful, 5,
                    "нужен для «" + (p.English.Length > 0 ? p.English : p.Id) + "»", "needed for \"" + (p.English.Length > 0 ? p.English : p.Id) + "\"");
        // Items nothing consumes get Unknown, which Recommend never includes.
        return A(item, TradeWorth.Unknown, 0, "польза не известна", "use unknown");
    }

    /// <summary>
    /// Falls back to the raw id when the item is unknown or has no English name.
    /// </summary>
    static string Name(KnowledgeBase kb, string id)
    {
        return kb.TryGetItem(id, out var it) && it.English.Length>0 ? it.English : id;
    }

    /// <summary>The trader's wares worth having, best priority first, then cheapest.</summary>
    public static List<KeyValuePair<KbTrade, TradeAdvice>> Recommend(KnowledgeBase kb, string trader,
        ICollection<string> keys, Func<string, int> owned = null, bool includeSituational = false)
    {
        if (kb == null) throw new ArgumentNullException(nameof(kb));
        var list = new List<KeyValuePair<KbTrade, TradeAdvice>>();
        // Null keys count as none; global keys are compared without regard to case.
        var have = new HashSet<string>(keys ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        foreach (var o in kb.Trades)
        {
            // The trader id is compared case-sensitively; offers with a stack below 1 or a
            // negative price are skipped.
            if (o.Trader != trader || o.Stack < 1 || o.Price < 0) continue;
            // An empty required key means the offer is always available.
            if (o.RequiredGlobalKey.Length>0 && !have.Contains(o.RequiredGlobalKey)) continue;
            var a = Judge(kb, o.Item);
            // Cosmetic and Unknown wares are never recommended; Situational ones only when asked
            // for.
            if (a.Worth == TradeWorth.Useful || (includeSituational && a.Worth == TradeWorth.Situational))
            {
                // A second tool changes nothing.
                if (OneIsEnough(kb, o.Item) && (owned?.Invoke(o.Item) ?? 0) > 0) continue;
                list.Add(new KeyValuePair<KbTrade, TradeAdvice>(o, a));
            }
        }
        // Ties on priority are broken by price, then by id. BeltStrength (priority 1) comes before
        // FishingRod (priority 2) whatever their prices.
        return list.OrderBy(p => p.Value.Priority).ThenBy(p => p.Key.Price).ThenBy(p => p.Key.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>A second copy of an item that does not stack (rod, axe, hoe) is of no use.</summary>
    public static bool OneIsEnough(KnowledgeBase kb, string item)
    {
        // An item unknown to the knowledge base is not treated as one-is-enough.
        return kb.TryGetItem(item, out var it) && it.MaxStack <= 1;
    }

    /// <summary>Hand-judged advice for wares whose worth the data alone does not tell.</summary>
    public static readonly TradeAdvice[] Curated =
    {
        A("BeltStrength", TradeWorth.Useful, 1, "+150 к переносимому весу — первая покупка", "+150 carry weight: the first purchase"),
        A("FishingRod", TradeWorth.Useful, 2, "удочка: рыба — хорошая еда", "a rod: fish is good food"),
        A("FishingBait", TradeWorth.Useful, 3, "наживка для удочки", "bait for the rod"),
        A("HelmetDverger", TradeWorth.Useful, 4, "свет на голове: пещеры, склепы, Туманные земли", "a head light: caves, crypts, the Mistlands"),

        A("BarrelRings", TradeWorth.Situational, 6, "только для бочки-сундука", "only for the barrel chest"),
        A("Thunderstone", TradeWorth.Situational, 6, "только для мусоросжигателя", "only for the obliterator"),

        A("ChickenEgg", TradeWorth.Situational, 5, "куры на ферме: яйца на еду", "chickens at the farm: eggs for food"),

        A("MeadTrollPheromones", TradeWorth.Situational, 7, "приманка для троллей, не еда", "a troll lure, not food"),

        A("HelmetYule", TradeWorth.Cosmetic, 0, "праздничный колпак: только для вида", "the yule hat: looks only"),
        A("HelmetRootCrown", TradeWorth.Cosmetic, 0, "только для вида", "looks only"),
        A("BarberKit", TradeWorth.Cosmetic, 0, "цирюльня: меняет только внешность", "the barber: changes looks only"),
        A("Sparkler", TradeWorth.Cosmetic, 0, "забава, не свет в бою", "a toy, not a battle light"),
        A("FireworksRocket_White", TradeWorth.Cosmetic, 0, "фейерверк: только для красоты", "fireworks: for show only"),
        A("Ironpit", TradeWorth.Cosmetic, 0, "украшение: железная чаша для огня", "decoration: an iron fire pit"),
        A("Feaster", TradeWorth.Cosmetic, 0, "поднос: раскладывает еду на столе для красоты", "a serving tray: sets food out on tables for show"),

        A("ArmorHarvester1", TradeWorth.Situational, 8, "комплект урожая (с соломенной шляпой): свой эффект комплекта, для фермера", "the harvester set (with the straw hat): a set effect, for a farmer"),
        A("ArmorHarvester2", TradeWorth.Situational, 8, "комплект урожая (с соломенной шляпой): свой эффект комплекта, для фермера", "the harvester set (with the straw hat): a set effect, for a farmer"),
        A("HelmetStrawHat", TradeWorth.Situational, 8, "часть комплекта урожая: эффект только вместе с одеждой урожая", "part of the harvester set: an effect only with the harvester wear"),
    };
}
