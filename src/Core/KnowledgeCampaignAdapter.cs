/*
 * Turns knowledge-base rows into the campaign's item, recipe, piece, creature, altar, location and
 * biome answers. The constructor builds its lookup tables first: item models, station extensions
 * without a piece row, links from a fallen child to the destructibles that produce it, spawner
 * locations per creature, one boss per defeat key, and lastly the biome tables, which the
 * gathering queries read. Later queries fill caches on first use (build tools, sources,
 * obtainability, stand offerings, names) and return the cached answer afterwards. Sources feeds
 * Obtainable, and Obtainable feeds SetMembers, BuildToolOf and the name list, so the first of
 * these calls can trigger many Sources computations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The campaign's read-only view of the knowledge base: the campaign's game model answered
/// from real game data.
/// </summary>
public sealed class KnowledgeCampaignAdapter:
ICampaignKnowledge, ICampaignStructureSource, ICampaignGateKnowledge
{
	/// <summary>
	/// SkillOf compares these ids with the destructibles' needs, and ToItem assigns them as an
	/// item's tool skill.
	/// </summary>
	public const string SkillChop = "chop";
	public const string SkillPickaxe = "pickaxe";

	/// <summary>
	/// One visit to a location gathers at most this much loot.
	/// </summary>
	private const double MaximumLootPerVisit = 40.0;

	/// <summary>
	/// Every query reads from this; it is never null after construction.
	/// </summary>
	private readonly KnowledgeBase kb;
	private readonly Func<string, string> localize;
	/// <summary>
	/// Built by the Names getter on first read; it stays null until then.
	/// </summary>
	private List<CampaignNameEntry> names;
	/// <summary>
	/// Filled the first time BuildToolOf gets a non-empty table list. It maps a build-pieces table
	/// to the tool item that builds from it.
	/// </summary>
	private Dictionary<string, string> buildTools;
	/// <summary>
	/// Filled once in the constructor, keyed by item id. A later row with the same id replaces an
	/// earlier one.
	/// </summary>
	private readonly Dictionary<string, CkItem> items = new Dictionary<string, CkItem>(StringComparer.Ordinal);
	/// <summary>
	/// Station extensions that have no piece or station row of their own. The first station listing
	/// a piece keeps it.
	/// </summary>
	private readonly Dictionary<string, CkPiece> extensionPieces = new Dictionary<string, CkPiece>(StringComparer.Ordinal);
	private readonly Dictionary<string, CkBiome> biomes = new Dictionary<string, CkBiome>(StringComparer.Ordinal);
	/// <summary>
	/// Vegetation prefab to biome names. Having a key here also serves as the test that a prefab is
	/// placed in the world.
	/// </summary>
	private readonly Dictionary<string, string[]> prefabBiomes = new Dictionary<string, string[]>(StringComparer.Ordinal);
	private readonly Dictionary<string, string[]> creatureBiomes = new Dictionary<string, string[]>(StringComparer.Ordinal);
	private readonly Dictionary<string, string[]> locationBiomes = new Dictionary<string, string[]>(StringComparer.Ordinal);
	/// <summary>
	/// A log, sub-log or spawned child prefab, mapped to the destructibles whose fall leads to it.
	/// There are no duplicates, and self-links are skipped.
	/// </summary>
	private readonly Dictionary<string, List<KbDestructible>> parentsOf = new Dictionary<string, List<KbDestructible>>(StringComparer.Ordinal);
	/// <summary>
	/// Creature id to the locations whose spawner or spawn-area parts reference it.
	/// </summary>
	private readonly Dictionary<string, List<string>> spawnerLocations = new Dictionary<string, List<string>>(StringComparer.Ordinal);
	private readonly Dictionary<string, string> bossOfKey = new Dictionary<string, string>(StringComparer.Ordinal);
	/// <summary>
	/// Each computed Sources answer, including empty lists. The cached list instance itself is
	/// handed to callers.
	/// </summary>
	private readonly Dictionary<string, List<CkSource>> sourceCache = new Dictionary<string, List<CkSource>>(StringComparer.Ordinal);
	private readonly Dictionary<string, bool> obtainable = new Dictionary<string, bool>(StringComparer.Ordinal);
	/// <summary>
	/// Keyed by altar id. An altar whose stands give no item is stored with zero stands, so it is
	/// not recomputed.
	/// </summary>
	private readonly Dictionary<string, StandOffering> standOfferings = new Dictionary<string, StandOffering>(StringComparer.Ordinal);

	/// <summary>One altar's stand recipe, summed from every stand that takes the boss's item.</summary>
	private sealed class StandOffering
	{
		/// <summary>
		/// The summed Count of stand parts holding the item, with each part counting at least one.
		/// </summary>
		public int Stands;

		// The item the stands take.
		public string Item = "";
	}

	/// <summary>
	/// Without a localize function, every token localizes to an empty string, so Localized in Names
	/// falls back to the English text.
	/// </summary>
	public KnowledgeCampaignAdapter(KnowledgeBase knowledgeBase, Func<string, string> localize = null)
	{
		kb = knowledgeBase ?? throw new ArgumentNullException(nameof(knowledgeBase));
		this.localize = localize ?? (token => "");
		// Item models are built once here. Item only looks them up and never rebuilds them.
		foreach (KbItem row in kb.Items) items[row.Id] = ToItem(row);
		// An extension gets its own piece model only when neither this map nor the knowledge
		// base's pieces already know it. It counts as buildable at station level 1.
		foreach (KbStation station in kb.Stations)
			foreach (KbStationExtension extension in station.Extensions)
				if (extension.Piece.Length > 0 && !extensionPieces.ContainsKey(extension.Piece) && !kb.TryGetPiece(extension.Piece, out _))
					extensionPieces[extension.Piece] = new CkPiece(extension.Piece, extension.English, "Crafting",
						extension.BuildStation, 1, Ingredients(extension.Resources), "");
		// Children a fall leads to – logs and stumps – reached through their own parents.
		foreach (KbDestructible row in kb.Destructibles)
			foreach (string link in new[] { row.LogPrefab, row.SubLogPrefab, row.SpawnWhenDestroyed })
				if (link.Length > 0 && link != row.Id)
				{
					// A child can have several parents, for example two trees that drop the same
					// log.
					if (!parentsOf.TryGetValue(link, out List<KbDestructible> list)) parentsOf[link] = list = new List<KbDestructible>();
					if (!list.Contains(row)) list.Add(row);
				}
		// Only creature spawners and spawn areas that name both a creature and a location are
		// recorded.
		foreach (KbLocationPart part in kb.Parts)
			if ((part.Kind == KbPartKind.CreatureSpawner || part.Kind == KbPartKind.SpawnArea)
				&& part.Ref.Length > 0 && part.Location.Length > 0)
			{
				if (!spawnerLocations.TryGetValue(part.Ref, out List<string> locations)) spawnerLocations[part.Ref] = locations = new List<string>();
				if (!locations.Contains(part.Location)) locations.Add(part.Location);
			}
		// One boss per gating key: the first summoned boss by id keeps it.
		foreach (KbCreature creature in kb.Creatures.OrderBy(c => c.Id, StringComparer.Ordinal))
			if (creature.IsBoss && creature.DefeatGlobalKey.Length > 0
				&& !bossOfKey.ContainsKey(creature.DefeatGlobalKey)
				&& kb.AltarsOf(creature.Id).Any(Summons)) bossOfKey[creature.DefeatGlobalKey] = creature.Id;
		// Runs last, because the steps above do not read the biome tables, while Sources, Creature
		// and Location do.
		IndexBiomes();
	}

	/// <summary>
	/// Changes whenever the game version, assembly identity or row total changes.
	/// </summary>
	public string Fingerprint => kb.Header.GameVersion + "|" + kb.Header.AssemblyMvid + "|" + kb.TotalRows.ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// Builds a new sorted list on every read.
	/// </summary>
	public IReadOnlyList<CkItem> Items => items.Values.OrderBy(i => i.Id, StringComparer.Ordinal).ToList();

	public CkItem Item(string id) => id != null && items.TryGetValue(id, out CkItem it) ? it : null;

	/// <summary>
	/// A null set name is treated as empty. Checking obtainability can compute and cache Sources
	/// for every member.
	/// </summary>
	public IReadOnlyList<string> SetMembers(string setName) =>
		kb.SetItems(setName ?? "").Where(i => Obtainable(i.Id))
			.Select(i => i.Id).OrderBy(x => x, StringComparer.Ordinal).ToList();

	/// <summary>
	/// Returns an empty string for a null or unknown key.
	/// </summary>
	public string BossOfKey(string key) => key != null && bossOfKey.TryGetValue(key, out string id) ? id : "";

	/// <summary>
	/// Pickaxe wins ties. Pickaxe 10 and chop 10 gives pickaxe; pickaxe 0 and chop 5 gives chop;
	/// both 0 gives no skill. The tool flag is set whenever a skill was found. The last flag is
	/// true only for a one- or two-handed weapon with neither tool damage nor a skill of its own.
	/// </summary>
	private static CkItem ToItem(KbItem row)
	{
		string skill = row.DamagePickaxe > 0f && row.DamagePickaxe >= row.DamageChop ? SkillPickaxe : row.DamageChop > 0f ? SkillChop : "";
		bool melee = row.Type == "OneHandedWeapon" || row.Type == "TwoHandedWeapon" || row.Type == "TwoHandedWeaponLeft";
		return new CkItem(row.Id, row.English, row.Type, skill, row.ToolTier,
			row.SetName, row.SetSize, skill.Length > 0,
			melee && skill.Length == 0 && row.Skill.Length == 0);
	}

	/// <summary>
	/// Ingredients with an empty item or a non-positive amount are dropped.
	/// </summary>
	private static IEnumerable<CkIngredient> Ingredients(IEnumerable<KbIngredient> rows)
		=> rows.Where(r => r.Item.Length > 0 && r.Amount > 0).Select(r => new CkIngredient(r.Item, r.Amount));

	/// <summary>
	/// A null output is treated as empty. With a station, the level is at least 1: station "forge"
	/// with minimum level 0 gives 1. With no station and minimum 0, the level is 0.
	/// </summary>
	public IReadOnlyList<CkRecipe> Recipes(string output)
	{
		var list = new List<CkRecipe>();
		foreach (KbRecipe row in kb.RecipesFor(output ?? ""))
		{
			int level = Math.Max(row.Station.Length > 0 ? 1 : 0, row.MinStationLevel);
			// The option id is the recipe id, "#", and the item. The amount is the recipe amount
			// (at least 1) plus that option's extra: amount 2 with extra 3 gives 5. The copied
			// ingredient carries no extra of its own.
			if (row.OnlyOneIngredient && row.Ingredients.Count > 1)
			{
				// the game crafts with exactly one material, so each option is its own crafting action
				foreach (KbIngredient option in row.Ingredients.OrderBy(x => x.Item, StringComparer.Ordinal))
					list.Add(new CkRecipe(row.Id + "#" + option.Item, row.Output, Math.Max(1, row.Amount) + Math.Max(0, option.ExtraAmountOnlyOne),
						row.Station, level, Ingredients(new[] { new KbIngredient(option.Item, option.Amount, 0, 0) }), row.UpgradeOnly));
				continue;
			}
			// A one-ingredient recipe with a single ingredient also adds that ingredient's extra
			// to the output amount.
			list.Add(new CkRecipe(row.Id, row.Output, Math.Max(1, row.Amount) + (row.OnlyOneIngredient && row.Ingredients.Count == 1 ? Math.Max(0, row.Ingredients[0].ExtraAmountOnlyOne) : 0),
				row.Station, level, Ingredients(row.Ingredients), row.UpgradeOnly));
		}
		return list;
	}

	/// <summary>
	/// Produced amount, seconds and input amount are each raised to at least 1. Seconds are
	/// truncated to whole numbers: 2.7 becomes 2.
	/// </summary>
	public IReadOnlyList<CkConversion> Conversions(string output)
		=> kb.ConversionsFor(output ?? "").Select(c => new CkConversion(c.Device, c.Input, c.Output,
			Math.Max(1, c.ProducedAmount), (int)Math.Max(1, c.SecondsPerProduct), Math.Max(1, c.InputAmount))).ToList();

	/// <summary>
	/// Built from the device's first conversion only. Fuel per product is rounded up and raised to
	/// at least 1 (0.5 gives 1, 2.2 gives 3); with no fuel item it is 0.
	/// </summary>
	public CkDevice Device(string id)
	{
		KbConversion first = kb.ConversionsOf(id ?? "").FirstOrDefault();
		if (first == null) return null;
		return new CkDevice(first.Device, first.FuelItem,
			first.FuelItem.Length == 0 ? 0 : Math.Max(1, (int)Math.Ceiling(first.FuelPerProduct)));
	}

	/// <summary>
	/// Lookup order is piece rows, then station rows, then extension pieces, so a real piece row
	/// shadows a station or extension with the same id.
	/// </summary>
	public CkPiece Piece(string id)
	{
		if (string.IsNullOrEmpty(id)) return null;
		if (kb.TryGetPiece(id, out KbPiece piece) && piece != null)
			return new CkPiece(piece.Id, piece.English, piece.Category, piece.Station,
				piece.Station.Length > 0 ? 1 : 0, Ingredients(piece.Resources), BuildToolOf(piece.Tables));
		if (kb.TryGetStation(id, out KbStation station) && station != null)
			return new CkPiece(station.Id, station.English, "Crafting", station.BuildStation,
				station.BuildStation.Length > 0 ? 1 : 0, Ingredients(station.BuildResources), "");
		return extensionPieces.TryGetValue(id, out CkPiece extension) ? extension : null;
	}

	/// <summary>
	/// The first call with tables checks obtainability for every item with a build table, which can
	/// compute Sources for many items.
	/// </summary>
	private string BuildToolOf(IReadOnlyList<string> tables)
	{
		if (tables.Count == 0) return "";
		if (buildTools == null)
		{
			buildTools = new Dictionary<string, string>(StringComparer.Ordinal);
			// the first obtainable item by id wins each table
			foreach (KbItem item in kb.Items.OrderBy(i => i.Id, StringComparer.Ordinal))
				if (item.BuildPieces.Length > 0 && !buildTools.ContainsKey(item.BuildPieces) && Obtainable(item.Id))
					buildTools[item.BuildPieces] = item.Id;
		}
		foreach (string table in tables) // the first table with a known tool answers
			if (buildTools.TryGetValue(table, out string tool) && tool != null) return tool;
		return "";
	}

	/// <summary>
	/// Every extension is reported at level 1 with its own stack value. Extensions with an empty
	/// piece are skipped.
	/// </summary>
	public CkStation Station(string id)
	{
		if (string.IsNullOrEmpty(id) || !kb.TryGetStation(id, out KbStation station) || station == null) return null;
		return new CkStation(station.Id, station.English,
			station.Extensions.Where(e => e.Piece.Length > 0).Select(e => new CkExtension(e.Piece, 1, e.Stack)));
	}

	/// <summary>
	/// Any id Piece resolves becomes a structure, stations and extension pieces included.
	/// </summary>
	public bool TryGet(string id, out CkStructure structure)
	{
		structure = null;
		CkPiece piece = Piece(id);
		if (piece == null) return false;
		structure = new CkStructure(piece.Id, piece.English, piece.Station, piece.StationLevel, piece.Inputs);
		return true;
	}

	/// <summary>
	/// Gathers five kinds of source in a fixed order (pickables, felled chains, taps, creatures,
	/// loot), caches the answer per item and returns the cached list on later calls.
	/// </summary>
	public IReadOnlyList<CkSource> Sources(string item)
	{
		// Empty or null input is answered without caching.
		if (string.IsNullOrEmpty(item)) return new CkSource[0];
		if (sourceCache.TryGetValue(item, out List<CkSource> cached)) return cached;
		var sources = new List<CkSource>();
		// Only pickables placed as vegetation count, and each yield entry for the item becomes its
		// own source.
		foreach (KbPickable pickable in kb.PickablesOf(item))
			if (prefabBiomes.ContainsKey(pickable.Id))
				foreach (KbDrop drop in pickable.Yields.Where(y => y.Item == item))
					sources.Add(new CkSource(CkSourceKind.Pickable, pickable.Id, item, "", 0,
						Avg(drop.Min, drop.Max), Per1000(drop.Chance), false, BiomesOfPrefab(pickable.Id)));

		// A felled Tree reaches its wood through its sub-logs, so trace every chain it could produce.
		var trees = new Dictionary<string, CkSource>(StringComparer.Ordinal);
		// Droppers are taken by id, so a tie in the trees map below is won by the first source
		// found.
		foreach (KbDestructible dropper in kb.DestructiblesDropping(item).OrderBy(x => x.Id, StringComparer.Ordinal))
		{
			List<KbDropEntry> entries = dropper.Drops.Entries.Where(e => e.Item == item).ToList();
			if (entries.Count == 0) continue;
			// Each weight is floored at 0.0001, so zero-weight entries still count and the total
			// is never zero.
			double totalWeight = dropper.Drops.Entries.Sum(e => Math.Max(0.0001f, e.Weight));
			double share = entries.Sum(e => Math.Max(0.0001f, e.Weight)) / totalWeight;
			// The rounded-up average of the minimum and maximum drop count, at least 1: 1 and 2
			// gives (1+2+1)/2 = 2, and 0 and 0 gives 1.
			int rolls = Math.Max(1, (dropper.Drops.DropMin + dropper.Drops.DropMax + 1) / 2);
			int per = Avg(entries.Min(e => e.Min), entries.Max(e => e.Max));
			// The drop chance is clamped to 0.001..1 and, unless one of each entry drops,
			// multiplied by rolls times share, capped at 1. Chance 1, rolls 2 and share 0.25 give
			// 0.5, which is 500 permille. The result is kept within 1..1000.
			int permille = (int)Math.Max(1, Math.Min(1000, Math.Round(Math.Min(1f, Math.Max(0.001f, dropper.Drops.DropChance))
				* (dropper.Drops.OneOfEach ? 1.0 : Math.Min(1, rolls * share)) * 1000)));
			foreach (List<KbDestructible> chain in PlacedChains(dropper))
			{
				KbDestructible felled = chain[0];
				SkillOf(chain, out string skill, out int tier);
				// The source is named after the top of the chain, the placed prefab the player
				// actually fells. Its yield is per-roll amount times rolls, unless one of each
				// entry drops.
				var source = new CkSource(CkSourceKind.Felled, felled.Id, item, skill, tier,
					Math.Max(1, per * (dropper.Drops.OneOfEach ? 1 : rolls)), permille, skill == SkillPickaxe,
					BiomesOfPrefab(felled.Id));
				// When two chains give the same key, the one with the larger yield times chance is
				// kept.
				if (!trees.TryGetValue(source.Key, out CkSource kept) || source.Yield * source.ChancePermille > kept.Yield * kept.ChancePermille)
					trees[source.Key] = source;
			}
		}
		sources.AddRange(trees.Values.OrderBy(s => s.Key, StringComparer.Ordinal));

		// A field device without inputs that puts out the item, tapped at its placed root prefab.
		foreach (KbConversion conversion in kb.ConversionsFor(item).OrderBy(x => x.Device, StringComparer.Ordinal).ToList())
		{
			// Taps come only from field devices that take no input and put out exactly this item.
			// A device whose root prefab is not placed as vegetation is skipped.
			if (conversion.Input.Length > 0 || !string.Equals(conversion.Output, item, StringComparison.Ordinal)
				|| !MistlandsGatherRules.IsFieldDevice(conversion.Device)) continue;
			string tap = MistlandsGatherRules.RootOf(conversion.Device);
			if (tap.Length == 0 || !prefabBiomes.ContainsKey(tap)) continue;
			// The larger of the device's input capacity and its produced amount, at least 1.
			int per = Math.Max(1, Math.Max(conversion.MaxInput, conversion.ProducedAmount));
			sources.Add(new CkSource(CkSourceKind.Tap, tap, item, "", 0, per, 1000, false, BiomesOfPrefab(tap), conversion.Device));
		}

		// Only creatures the world actually spawns: by a spawn table, a location spawner or a summoning altar.
		foreach (KbCreature creature in kb.CreaturesDropping(item))
			if (Spawned(creature))
				foreach (KbDrop drop in creature.Drops.Where(x => x.Item == item))
					sources.Add(new CkSource(CkSourceKind.Creature, creature.Id, item, "", 0,
						Avg(drop.Min, drop.Max), Per1000(drop.Chance), false, BiomesOfCreature(creature.Id)));
		// Expected count of the item per location, summed over every loot container and placed
		// pickup there.
		var loot = new Dictionary<string, double>(StringComparer.Ordinal);
		foreach (KbLocationPart part in kb.PartsLootingItem(item))
		{
			if (part.Location.Length == 0) continue;
			// Weight is zero only when no loot entry names the item. Then the part's item list is
			// used instead, and each item gets an equal share.
			double weight = part.Loot.Entries.Where(e => e.Item == item).Sum(e => Math.Max(0.0001f, e.Weight));
			double totalWeight = Math.Max(0.0001, part.Loot.Entries.Sum(e => Math.Max(0.0001f, e.Weight)));
			int rolls = Math.Max(1, (part.Loot.DropMin + part.Loot.DropMax + 1) / 2);
			// A container with no loot table is given a chance of 0.5. Chance 1, one roll and
			// weight 1 of total 4 give 0.25.
			double chance = (part.Loot.IsEmpty ? 0.5 : part.Loot.DropChance) * Math.Min(1, rolls * (weight == 0 ? 1.0 / Math.Max(1, part.Items.Count) : weight / totalWeight));
			// The best average amount among the entries that give the item.
			int amount = part.Loot.Entries.Where(e => e.Item == item).Select(e => Avg(e.Min, e.Max))
				.DefaultIfEmpty(Math.Max(1, part.AmountMin)).Max();
			// Each part adds chance times amount times its placement count, with the count at
			// least 1.
			loot[part.Location] = loot.TryGetValue(part.Location, out double current) ? current + chance * amount * Math.Max(1, part.Count) : chance * amount * Math.Max(1, part.Count);
		}
		foreach (KbLocationPart part in kb.PartsReferencing(item)) // a one-off placement
			if ((part.Kind == KbPartKind.Pickable || part.Kind == KbPartKind.PickableItem) && part.Location.Length > 0)
			{
				// The average of the amounts, each raised to 1, times a chance clamped to 1. A
				// chance of zero or less is read as certain.
				double count = Avg(Math.Max(1, part.AmountMin), Math.Max(1, part.AmountMax));
				loot.TryGetValue(part.Location, out double current);
				loot[part.Location] = current
					+ count * Math.Max(0, Math.Min(1, part.Chance <= 0 ? 1 : part.Chance)) * Math.Max(1, part.Count);
			}
		// Locations come out in id order. The expected count per visit is capped at
		// MaximumLootPerVisit and split into a whole yield and a chance: 2.5 gives yield 3 and
		// round(2.5/3×1000) = 833 permille, 0.3 gives 1 and 300, and 100 gives 40 and 1000.
		foreach (KeyValuePair<string, double> pair in loot.OrderBy(p => p.Key, StringComparer.Ordinal))
		{
			if (pair.Value <= 0) continue;
			double visit = Math.Min(pair.Value, MaximumLootPerVisit);
			// The tiny subtraction keeps a value that sits a rounding error above a whole number,
			// such as 3.0000000000004, at yield 3.
			int per = (int)Math.Max(1, Math.Ceiling(visit - 1e-9));
			sources.Add(new CkSource(CkSourceKind.Loot, pair.Key, item, "", 0, per,
				(int)Math.Max(1, Math.Min(1000, Math.Round(visit / per * 1000))), false, BiomesOfLocation(pair.Key)));
		}
		// Stored only after every kind is gathered, so the cache never holds a partial list.
		sourceCache[item] = sources;
		return sources;
	}

	/// <summary>
	/// A negative minimum counts as 0, and the maximum is at least the minimum. The result is
	/// rounded up and at least 1: Avg(1,2) = 2, Avg(0,0) = 1, Avg(3,1) = 3.
	/// </summary>
	private static int Avg(int min, int max) => Math.Max(1, (Math.Max(0, min) + Math.Max(min, max) + 1) / 2);

	/// <summary>
	/// The chance is clamped to 0..1 and scaled to 1..1000: 0.25 gives 250, 0 gives 1, 1.5 gives
	/// 1000.
	/// </summary>
	private static int Per1000(float chance) => (int)Math.Max(1, Math.Min(1000, Math.Round(Math.Min(1f, Math.Max(0f, chance)) * 1000f)));

	// Chains from the dropper up through its parents to whatever is placed in the world (at most three levels).
	private List<List<KbDestructible>> PlacedChains(KbDestructible dropper)
	{
		// Each chain lists the top parent first and the dropper last. The dropper alone counts
		// when it is itself placed.
		var chains = new List<List<KbDestructible>>();
		if (prefabBiomes.ContainsKey(dropper.Id)) chains.Add(new List<KbDestructible> { dropper });
		var frontier = new List<List<KbDestructible>> { new List<KbDestructible> { dropper } };
		// The 24-chain limit is checked only before each level, so the last level can push the
		// count past it. A parent already in the chain is skipped to avoid cycles.
		for (int depth = 0; depth < 3 && frontier.Count > 0 && chains.Count < 24; depth++)
		{
			var next = new List<List<KbDestructible>>();
			foreach (List<KbDestructible> chain in frontier)
				if (parentsOf.TryGetValue(chain[0].Id, out List<KbDestructible> parents))
					foreach (KbDestructible parent in parents.OrderBy(p => p.Id, StringComparer.Ordinal))
						if (!chain.Contains(parent))
						{
							var extended = new List<KbDestructible> { parent };
							extended.AddRange(chain);
							next.Add(extended);
							if (prefabBiomes.ContainsKey(parent.Id)) chains.Add(extended);
						}
			frontier = next;
		}
		return chains;
	}

	/// <summary>
	/// Needs are collected from the whole chain, and the tier is the highest minimum tier in the
	/// chain.
	/// </summary>
	private static void SkillOf(List<KbDestructible> chain, out string skill, out int tier)
	{
		var needs = new HashSet<string>(StringComparer.Ordinal);
		tier = 0;
		foreach (KbDestructible piece in chain)
		{
			foreach (string need in piece.Needs) needs.Add(need);
			if (piece.MinToolTier > tier) tier = piece.MinToolTier;
		}
		// When a chain accepts both chopping and mining, chop is chosen only if some member is a
		// tree.
		bool chop = needs.Contains(SkillChop), pickaxe = needs.Contains(SkillPickaxe);
		// Plain weapon damage at tier 0, or neither chopping nor mining, needs no tool skill.
		if ((needs.Contains("blunt") || needs.Contains("slash") || needs.Contains("pierce")) && tier == 0 || (!chop && !pickaxe)) { skill = ""; return; }
		skill = chop && (!pickaxe || chain.Any(d => d.IsTree)) ? SkillChop : SkillPickaxe;
	}

	/// <summary>
	/// Mirrors the three spawn routes: a spawn table row, a location spawner, or a boss with a
	/// summoning altar.
	/// </summary>
	private bool Spawned(KbCreature c)
		=> kb.SpawnsOf(c.Id).Count > 0 || spawnerLocations.ContainsKey(c.Id) || (c.IsBoss && kb.AltarsOf(c.Id).Any(Summons));

	private static float AttackOf(KbCreature c) => Altarex.Valheim.LivingCompanion.Core.Knowledge.KnowledgeTiers.AttackOf(c);

	/// <summary>
	/// Returns empty when the creature has no spawn rows, has a location spawner, or has any spawn
	/// without a required key. Otherwise boss keys come first, then the rest by ordinal order: keys
	/// "a" and boss key "x_b" give "x_b".
	/// </summary>
	private string GateKeyOf(string creature)
	{
		IReadOnlyList<KbSpawn> spawns = kb.SpawnsOf(creature);
		if (spawns.Count == 0 || spawnerLocations.ContainsKey(creature)
			|| spawns.Any(r => r.RequiredGlobalKey.Length == 0)) return "";
		// the keys its spawns require, a boss's own key ahead
		return spawns.Select(r => r.RequiredGlobalKey).Distinct(StringComparer.Ordinal)
			.OrderBy(k => bossOfKey.ContainsKey(k) ? 0 : 1, Comparer<int>.Default).ThenBy(k => k, StringComparer.Ordinal).First();
	}

	/// <summary>
	/// A creature counts as passive when it is not a boss, has no attacks, has at most 0.01 maximum
	/// damage and has under 100 health. Health is truncated; attack is rounded.
	/// </summary>
	public CkCreature Creature(string id)
	{
		if (string.IsNullOrEmpty(id) || !kb.TryGetCreature(id, out KbCreature c) || c == null) return null;
		bool passive = !c.IsBoss && c.AttackCount == 0 && c.MaxAttackDamage <= .01f && c.Health < 100;
		return new CkCreature(c.Id, c.English, c.IsBoss, passive, (int)c.Health,
			(int)Math.Round((double)AttackOf(c)), 1,
			BiomesOfCreature(c.Id), c.DefeatGlobalKey, GateKeyOf(c.Id));
	}

	/// <summary>
	/// The first altar that summons the boss answers. A non-stand altar reports its own boss items
	/// and zero stands.
	/// </summary>
	public CkAltar AltarOf(string boss)
	{
		foreach (KbAltar altar in kb.AltarsOf(boss ?? ""))
			if (Summons(altar))
			{
				StandOffering offering = StandsOf(altar);
				if (offering == null) return new CkAltar(altar.BossPrefab, altar.BossItem, altar.BossItems,
					LocationOfAltar(altar), 0);
				// The units needed per visit follow the offered item's weight and the number of stands.
				float weight = kb.TryGetItem(offering.Item, out KbItem carried) && carried != null ? carried.Weight : 0f;
				return new CkAltar(
					altar.BossPrefab, offering.Item, BossStands.UnitsPerVisit(weight, offering.Stands),
					LocationOfAltar(altar), offering.Stands);
			}
		return null;
	}

	// The stands in the altar's location that take its item: the altar's own boss item, or else the
	// single item the stands offer. Stands naming another item are not counted.
	private StandOffering StandsOf(KbAltar altar)
	{
		// Non-stand altars, or altars without a boss prefab, return null before the cache is
		// touched.
		if (!altar.UseItemStands || altar.BossPrefab.Length == 0) return null;
		if (!standOfferings.TryGetValue(altar.Id, out StandOffering offering))
		{
			offering = new StandOffering();
			string location = LocationOfAltar(altar);
			if (location.Length > 0)
			{
				List<KbLocationPart> stands = kb.PartsOf(location).Where(p => p.Kind == KbPartKind.ItemStand).ToList();
				string item = altar.BossItem;
				if (item.Length == 0)
				{
					List<string> offered = stands.SelectMany(p => p.Items).Where(i => i.Length > 0).Distinct(StringComparer.Ordinal).ToList();
					// Only an unambiguous offering names the item.
					if (offered.Count == 1) item = offered[0];
				}
				if (item.Length > 0)
				{
					offering.Item = item;
					// A stand part counts only if its item list contains exactly this item.
					offering.Stands = stands.Where(p => p.Items.Contains(item)).Sum(p => Math.Max(1, p.Count));
				}
			}
			standOfferings[altar.Id] = offering;
		}
		// An altar whose stands offer nothing usable returns null, which makes Summons treat it as
		// not summoning.
		return offering.Stands > 0 ? offering : null;
	}

	// An altar with item stands summons only while the stand gate is enabled and its stands are known.
	private bool Summons(KbAltar altar)
		=> altar.UseItemStands ? BossStandGate.Enabled && StandsOf(altar) != null : altar.SummonsBoss;

	private string LocationOfAltar(KbAltar altar)
	{
		// A location-sourced altar resolves its source name directly.
		if (altar.SourceKind == "location") return ResolveLocationId(altar.SourceName);
		// its source is a creature or an item, and the altar has to ride a location part
		KbLocationPart part = kb.PartsReferencing(altar.SourceName).FirstOrDefault(p => p.Location.Length > 0);
		// When no part with a location references the source, the source name itself is resolved
		// as a location.
		return part != null ? ResolveLocationId(part.Location) : ResolveLocationId(altar.SourceName);
	}

	// route destinations and resume work in the plan's own ids, and those are the knowledge base's
	private string ResolveLocationId(string name)
	{
		// The knowledge base's id lookup comes first, then a scan matching prefab name or display
		// name. An unmatched name is returned unchanged.
		if (string.IsNullOrEmpty(name)) return "";
		if (kb.TryGetLocation(name, out KbLocation hit) && hit != null) return hit.Id;
		foreach (KbLocation location in kb.Locations)
			if (string.Equals(location.PrefabName, name, StringComparison.Ordinal)
				|| string.Equals(location.Name, name, StringComparison.Ordinal)) return location.Id;
		return name;
	}

	public CkLocation Location(string id)
	{
		if (string.IsNullOrEmpty(id) || !kb.TryGetLocation(id, out KbLocation loc) || loc == null) return null;
		// The display name falls back to the prefab name when the location has no name.
		return new CkLocation(loc.Id, loc.Name.Length > 0 ? loc.Name : loc.PrefabName, loc.IsDungeon, BiomesOfLocation(loc.Id));
	}

	public CkBiome Biome(string id) => id != null && biomes.TryGetValue(id, out CkBiome b) ? b : null;

	/// <summary>
	/// Runs once from the constructor, and the biome, prefab, location and creature tables come
	/// only from here.
	/// </summary>
	private void IndexBiomes()
	{
		// Each single biome flag that some biome info carries, named after its best-matching info.
		List<KbBiomeInfo> infos = kb.Biomes.Where(b => b.Id.Length > 0 && b.Flags != 0).ToList();
		// Biome infos with an empty id or no flags were already excluded, so a flag is kept only
		// if a usable info carries it.
		bool HasOwnInfo(KbBiome f) => infos.Any(i => (i.Flags & f) != 0);
		List<KbBiome> singles = new[] { KbBiome.Meadows, KbBiome.Swamp, KbBiome.Mountain, KbBiome.BlackForest, KbBiome.Plains,
			KbBiome.AshLands, KbBiome.DeepNorth, KbBiome.Ocean, KbBiome.Mistlands }.Where(HasOwnInfo).ToList();
		// Infos whose flags equal exactly this one come first, then by id. An info whose
		// letters-and-digits name matches the flag name is preferred, so "Black Forest" matches
		// BlackForest. Otherwise the first is used.
		string NameOf(KbBiome f)
		{
			List<KbBiomeInfo> matching = infos.Where(i => (i.Flags & f) != 0)
				.OrderBy(i => i.Flags == f ? 0 : 1).ThenBy(i => i.Id, StringComparer.Ordinal).ToList();
			KbBiomeInfo info = matching.FirstOrDefault(i => NameKey(i.Name.Length > 0 ? i.Name : i.Id) == NameKey(f.ToString())) ?? matching[0];
			return info.Name.Length > 0 ? info.Name : info.Id;
		}
		// Returns flag names in the fixed order of singles. Flags without a usable info are
		// dropped.
		string[] Flagged(KbBiome flags) => singles
			.Where(f => (flags & f) != 0).Select(f => f.ToString()).ToArray();
		// Several vegetation rows for one prefab have their biomes merged.
		foreach (KbVegetation veg in kb.Vegetation)
			if (veg.Prefab.Length > 0) prefabBiomes[veg.Prefab] = Merge(prefabBiomes, veg.Prefab, Flagged(veg.Biomes));
		// One entry per location id; a later row with the same id replaces an earlier one.
		foreach (KbLocation loc in kb.Locations) locationBiomes[loc.Id] = Flagged(loc.Biomes);
		// Spawns without a required key set a creature's biomes; keyed spawns count only for creatures without any.
		var keyed = new Dictionary<string, string[]>(StringComparer.Ordinal);
		// Only spawn rows that fire and name a creature count.
		foreach (KbSpawn spawn in kb.Spawns)
			if (spawn.Fires && spawn.Creature.Length > 0)
			{
				string[] more = Flagged(spawn.Biomes);
				if (spawn.RequiredGlobalKey.Length > 0) keyed[spawn.Creature] = Merge(keyed, spawn.Creature, more);
				else creatureBiomes[spawn.Creature] = Merge(creatureBiomes, spawn.Creature, more);
			}
		// Keyed biomes fill in only for creatures that no unkeyed spawn covers.
		foreach (KeyValuePair<string, string[]> pair in keyed) if (!creatureBiomes.ContainsKey(pair.Key)) creatureBiomes[pair.Key] = pair.Value;
		// A biome without a tier entry defaults to tier 1.
		IReadOnlyDictionary<KbBiome, int> tierOf = KnowledgeTiers.Of(kb);
		foreach (KbBiome flags in singles)
			biomes[flags.ToString()] = new CkBiome(flags.ToString(),
				NameOf(flags), tierOf.TryGetValue(flags, out int tier) ? tier : 1);
	}

	/// <summary>
	/// Merging with an existing entry gives a sorted, distinct union. A first entry is stored as
	/// given, in singles order.
	/// </summary>
	private static string[] Merge(Dictionary<string, string[]> map, string key, string[] more)
		=> map.TryGetValue(key, out string[] have) ? have.Concat(more).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray() : more;

	/// <summary>
	/// Unknown prefabs or locations get an empty array, not null.
	/// </summary>
	private string[] BiomesOfPrefab(string prefab) => prefabBiomes.TryGetValue(prefab, out string[] b) ? b : new string[0];
	private string[] BiomesOfLocation(string id) => locationBiomes.TryGetValue(id, out string[] b) ? b : new string[0];

	// The creature's own spawn biomes first; else the biomes of every location with a spawner for it;
	// else the biomes of the location of an altar that summons it.
	private string[] BiomesOfCreature(string id)
	{
		// An empty spawn-biome entry falls through to the spawner locations, then to altar
		// locations.
		if (creatureBiomes.TryGetValue(id, out string[] read) && read.Length > 0) return read;
		if (spawnerLocations.TryGetValue(id, out List<string> locations))
		{
			// The union, sorted, of the biomes of every location holding a spawner for the
			// creature.
			string[] own = locations.SelectMany(BiomesOfLocation).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
			if (own.Length > 0) return own;
		}
		foreach (KbAltar altar in kb.AltarsOf(id))
		{
			string location = LocationOfAltar(altar);
			if (location.Length > 0 && locationBiomes.TryGetValue(location, out string[] biomeOfAltar)
				&& biomeOfAltar.Length > 0) return biomeOfAltar;
		}
		return new string[0];
	}

	// Whether the world can put one into your hands; each answer is cached.
	private bool Obtainable(string id)
	{
		// True when a recipe with ingredients, a conversion with an input, any gathering source,
		// or a trade yields the item. The first check for an item also caches its Sources.
		if (obtainable.TryGetValue(id, out bool cached)) return cached;
		bool yes = kb.RecipesFor(id).Any(r => r.Ingredients.Count > 0)
			|| kb.ConversionsFor(id).Any(c => c.Input.Length > 0)
			|| Sources(id).Count > 0 || kb.TradesFor(id).Count > 0;
		obtainable[id] = yes;
		return yes;
	}

	/// <summary>
	/// Built once. Entries come in this order: items, stations, pieces that are not stations,
	/// creatures, biomes, locations.
	/// </summary>
	public IReadOnlyList<CampaignNameEntry> Names
	{
		get
		{
			if (names != null) return names;
			var list = new List<CampaignNameEntry>(2048);
			// An empty token, or a localized result that is null or empty, falls back to the
			// English text.
			string Localized(string token, string english) => token.Length > 0 && (localize(token) ?? english) is string s && s.Length > 0 ? s : english;
			// Items sharing an English name: an unobtainable one is left out when another of that name
			// can be obtained.
			Dictionary<string, List<KbItem>> byName = kb.Items.Where(i => i.English.Length > 0).GroupBy(i => i.English, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
			// Two items named "X", one obtainable: the other is left out. When neither is
			// obtainable, both stay.
			bool Shadowed(KbItem i) => i.English.Length > 0 && byName.TryGetValue(i.English, out List<KbItem> same) && same.Count > 1
				&& !Obtainable(i.Id) && same.Any(o => Obtainable(o.Id));
			// An item with a token but no English name falls back to its id as text.
			foreach (KbItem item in kb.Items) if (item.English.Length > 0 || item.Token.Length > 0) if (!Shadowed(item))
				list.Add(new CampaignNameEntry(item.Id, Localized(item.Token, item.English.Length > 0 ? item.English : item.Id), CampaignNameCategory.Item, item.English));
			// Stations are always listed, even with no English name or token.
			foreach (KbStation station in kb.Stations)
				list.Add(new CampaignNameEntry(station.Id, Localized(station.Token, station.English.Length > 0 ? station.English : station.Id), CampaignNameCategory.Station, station.English));
			foreach (KbPiece piece in kb.Pieces)
				if (!kb.TryGetStation(piece.Id, out _) && (piece.English.Length > 0 || piece.Token.Length > 0))
					list.Add(new CampaignNameEntry(piece.Id, Localized(piece.Token, piece.English.Length > 0 ? piece.English : piece.Id), CampaignNameCategory.Piece, piece.English));
			foreach (KbCreature creature in kb.Creatures)
				list.Add(new CampaignNameEntry(creature.Id, Localized(creature.Token, creature.English.Length > 0 ? creature.English : creature.Id),
					creature.IsBoss ? CampaignNameCategory.Boss : CampaignNameCategory.Creature, creature.English));
			// The biome token is "$biome_" plus the lower-cased id, so BlackForest looks up
			// "$biome_blackforest".
			foreach (CkBiome biome in biomes.Values)
				list.Add(new CampaignNameEntry(biome.Id, Localized(biome.Id.Length > 0 ? "$biome_" + biome.Id.ToLowerInvariant() : "", biome.English), CampaignNameCategory.Biome, biome.English));
			// Only named locations are listed, and the name serves as both token and fallback
			// text.
			foreach (KbLocation location in kb.Locations) if (location.Name.Length > 0)
				list.Add(new CampaignNameEntry(location.Id, Localized(location.Name, location.Name), CampaignNameCategory.Location, location.Name));
			names = list;
			return list;
		}
	}

	// Letters and digits only, lower-cased, for comparing names.
	internal static string NameKey(string text) => new string(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}
