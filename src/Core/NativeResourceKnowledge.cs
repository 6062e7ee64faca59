/*
 * Turns the knowledge base into per-item lists of NativeKnowledgeRow, one row per source and
 * yielded item, built first from pickables and then from destructibles. Rows() builds the whole
 * index on first use and keeps it in byItem, so KnownItems and RowsFor read the same dictionary
 * afterwards. PickablePlaces and BiomesOf only feed that build. The KnowledgeEngine made in the
 * constructor decides which sources are placed in the world and which tool chains reach a
 * destructible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core;

// One yield of one source, in the shape the resolver reads. The game's
// numbers (minimum/maximum amount, kind, gate) come from the datapack
// the agent's FactPack verified; nothing here invents a value.
public sealed class NativeKnowledgeRow
{
    public string Item = "";
    public string Source = "";
    public NativeSourceKind Kind;
    public NativeToolSkill Skill;
    public int MinTier;
    public int AmountMin;
    public int AmountMax;
    public string[] Biomes = System.Array.Empty<string>();
}

public sealed class KnowledgeBaseResourceRows : INativeResourceKnowledge
{
    private readonly KnowledgeBase kb;
    private readonly KnowledgeEngine engine;
    /// <summary>
    /// Null until Rows() first runs; from then on it holds the finished index, and this instance
    /// never rebuilds it.
    /// </summary>
    private Dictionary<string, List<NativeKnowledgeRow>>? byItem;

    public KnowledgeBaseResourceRows(KnowledgeBase knowledgeBase)
    {
        kb = knowledgeBase ?? throw new ArgumentNullException(nameof(knowledgeBase));
        engine = new KnowledgeEngine(kb);
    }

    /// <summary>
    /// The keys are sorted ordinally and copied to a list, so callers get a fixed order whatever
    /// the dictionary's insertion order.
    /// </summary>
    public IEnumerable<string> KnownItems() =>
        Rows().Keys.OrderBy(i => i, StringComparer.Ordinal).ToList();

    /// <summary>
    /// A null or unknown item gives an empty sequence instead of throwing.
    /// </summary>
    public IEnumerable<NativeKnowledgeRow> RowsFor(string item) =>
        item != null && Rows().TryGetValue(item, out var rows)
            ? (IEnumerable<NativeKnowledgeRow>)rows
            : Array.Empty<NativeKnowledgeRow>();

    // Where a pickable or plain pickable item appears in the datapack:
    // the maps list one "location part" per spot a thing sits in.
    private Dictionary<string, SortedSet<string>> PickablePlaces()
    {
        var places = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        foreach (var part in kb.Parts)
        {
            if (part.Kind != KbPartKind.Pickable &&
                part.Kind != KbPartKind.PickableItem) continue;
            // A part with an empty name or location cannot be matched to a source or a place, so
            // it is dropped.
            if (part.Name.Length == 0 || part.Location.Length == 0) continue;
            if (!places.TryGetValue(part.Name, out var seen))
                places[part.Name] = seen = new SortedSet<string>(StringComparer.Ordinal);
            seen.Add(part.Location);
        }
        return places;
    }

    private Dictionary<string, List<NativeKnowledgeRow>> Rows()
    {
        if (byItem != null) return byItem;
        var rows = new Dictionary<string, List<NativeKnowledgeRow>>(StringComparer.Ordinal);
        void Add(NativeKnowledgeRow row)
        {
            // Rows with no item name never enter the index.
            if (row.Item.Length == 0) return;
            if (!rows.TryGetValue(row.Item, out var list)) rows[row.Item] = list = new List<NativeKnowledgeRow>();
            list.Add(row);
        }

        var places = PickablePlaces();
        // Pickables and plain pickable items: the placement rules the
        // game writes into its maps decide where the thing spawns.
        foreach (var p in kb.Pickables.OrderBy(x => x.Id, StringComparer.Ordinal))
        {
            places.TryGetValue(p.Id, out var spots);
            // A pickable is kept when the engine says it is placed or when any map part puts it
            // somewhere; otherwise it gives no rows.
            if (!engine.IsPlaced(p.Id) && spots == null) continue;
            var biomes = BiomesOf([p.Id], spots ?? (IEnumerable<string>)Array.Empty<string>());
            // Several yields of the same item collapse into one row, and yields with an empty item
            // are skipped.
            foreach (var group in p.Yields.Where(y => y.Item.Length > 0)
                .GroupBy(y => y.Item, StringComparer.Ordinal))
            {
                var first = group.First(); // first order wins
                Add(new NativeKnowledgeRow
                {
                    Item = group.Key, Source = p.Id,
                    Kind = NativeSourceKind.Pickable, Skill = NativeToolSkill.None,
                    MinTier = 0, AmountMin = first.Min, AmountMax = first.Max,
                    Biomes = biomes,
                });
            }
        }
        // Destructibles: axe/pickaxe leaves, stone, trees.
        foreach (var d in kb.Destructibles.OrderBy(x => x.Id, StringComparer.Ordinal))
        {
            // A destructible with an empty drop table or no placed chain gives no rows.
            if (d.Drops.Entries.Count == 0) continue;
            var chains = engine.PlacedChains(d);
            if (chains.Count == 0) continue;
            // Picks the easiest chain: the lowest highest-tier step first, then the fewest steps,
            // then the root id. For example, chains with tiers [0,2] and [1] have maxima 2 and 1,
            // so the second wins and the tier is 1.
            var first = chains
                .OrderBy(c => c.Max(x => x.MinToolTier))
                .ThenBy(c => c.Count)
                .ThenBy(c => c[0].Id, StringComparer.Ordinal).First();
            int tier = first.Max(x => x.MinToolTier);
            var needs = new HashSet<string>(first.SelectMany(x => x.Needs), StringComparer.Ordinal);
            // When a chain needs both, pickaxe wins over chop. A tree step with no chop need still
            // means the axe.
            NativeToolSkill skill = needs.Contains("pickaxe")
                ? NativeToolSkill.Pickaxes
                : needs.Contains("chop") || first.Any(x => x.IsTree)
                    ? NativeToolSkill.Axes : NativeToolSkill.None;
            // The kind flags are checked in priority order, so a destructible flagged both
            // MineRock5 and MineRock becomes MineRock5.
            NativeSourceKind kind =
                (d.Kinds & KbDestructibleKind.MineRock5) != 0 ? NativeSourceKind.MineRock5 :
                (d.Kinds & KbDestructibleKind.MineRock) != 0 ? NativeSourceKind.MineRock :
                (d.Kinds & KbDestructibleKind.TreeBase) != 0 ? NativeSourceKind.Tree :
                (d.Kinds & KbDestructibleKind.TreeLog) != 0 ? NativeSourceKind.TreeLog :
                NativeSourceKind.Destructible;
            // Biomes come from the root of every placed chain, not only the chosen one.
            var roots = chains.Select(c => c[0].Id).ToList();
            var locations = roots
                .SelectMany(r => kb.PartsReferencing(r))
                .Where(x => x.Kind == KbPartKind.Resource && x.Location.Length > 0)
                .Select(x => x.Location);
            var biomes = BiomesOf(roots, locations);
            foreach (var group in d.Drops.Entries
                .Where(e => e.Item.Length > 0 && e.Weight > 0)
                .GroupBy(e => e.Item, StringComparer.Ordinal))
            {
                var first2 = group.First();
                Add(new NativeKnowledgeRow
                {
                    Item = group.Key, Source = d.Id,
                    Kind = kind, Skill = skill, MinTier = tier,
                    AmountMin = first2.Min, AmountMax = first2.Max, Biomes = biomes,
                });
            }
        }
        return byItem = rows;
    }

    // The biomes a source stands on: its own vegetation data from the
    // pack, or, when that gives none, the biome flags of the locations
    // it appears in.
    private string[] BiomesOf(IEnumerable<string> roots, IEnumerable<string> locations)
    {
        // Sorted ordinally, so the same input always returns the same array order.
        var set = new SortedSet<string>(StringComparer.Ordinal);
        void AddFlags(KbBiome flags)
        {
            foreach (KbBiome bit in Enum.GetValues(typeof(KbBiome)))
            {
                // None and All are skipped, so a source never lists them. Every other enum value
                // whose bits are all set in flags is added by its name.
                if (bit == KbBiome.None || bit == KbBiome.All) continue;
                if ((flags & bit) == bit) set.Add(bit.ToString());
            }
        }
        foreach (var root in roots)
            foreach (var v in kb.VegetationOf(root)) AddFlags(v.Biomes);
        // Location flags are only a fallback, used when no vegetation entry of any root named a
        // biome.
        if (set.Count == 0)
            foreach (var name in locations)
                if (kb.TryGetLocation(name, out var loc) && loc != null) AddFlags(loc.Biomes);
        return set.ToArray();
    }
}
