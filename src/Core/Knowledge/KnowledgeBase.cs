/*
 * Turns a loosely filled KnowledgeDraft into a read-only, indexed view of game data. TryCreate
 * runs the nested Validator in two phases. First, Canonicalize checks the header and every row,
 * drops rejected rows, sorts rows by id and their inner lists into a fixed order, and records
 * error messages; any message makes creation fail. Then CheckReferences walks the canonical rows
 * and counts references to ids that no table defines; these are reported but do not block
 * creation. The private constructor wraps the canonical lists and builds id dictionaries and
 * reverse indexes, and the public lookups only read those maps afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    /// <summary>
    /// Immutable, validated game knowledge. Safe to share across threads and to cache.
    /// </summary>
    public sealed class KnowledgeBase
    {
        /// <summary>
        /// Number of tables, which is also the bit width of the partial mask. The header check and
        /// IsPartial both use it, so bit i of PartialMask stands for TableNames[i] and for
        /// TableCounts()[i].
        /// </summary>
        public const int TableCount = 16;
        /// <summary>
        /// The order here matches TableCounts() and the partial-mask bits: index 0 is items and
        /// index 15 is biomes. Adding a table means changing this array, TableCount, TableCounts
        /// and the header mask check together.
        /// </summary>
        public static readonly string[] TableNames =
        {
            "items", "recipes", "pieces", "stations", "conversions", "pickables", "destructibles",
            "creatures", "spawns", "vegetation", "locations", "parts", "altars", "loot", "trades", "biomes"
        };

        /// <summary>
        /// The header accepted by Canonicalize; its PartialMask is what IsPartial reads.
        /// </summary>
        public KbHeader Header { get; }
        /// <summary>
        /// Each list below holds the accepted rows of one table in ordinal Id order, as sorted by
        /// Validator.Rows, with any inner ingredient, drop or id lists already sorted too.
        /// </summary>
        public IReadOnlyList<KbItem> Items { get; }
        public IReadOnlyList<KbRecipe> Recipes { get; }
        public IReadOnlyList<KbPiece> Pieces { get; }
        public IReadOnlyList<KbStation> Stations { get; }
        public IReadOnlyList<KbConversion> Conversions { get; }
        public IReadOnlyList<KbPickable> Pickables { get; }
        public IReadOnlyList<KbDestructible> Destructibles { get; }
        public IReadOnlyList<KbCreature> Creatures { get; }
        public IReadOnlyList<KbSpawn> Spawns { get; }
        public IReadOnlyList<KbVegetation> Vegetation { get; }
        public IReadOnlyList<KbLocation> Locations { get; }
        public IReadOnlyList<KbLocationPart> Parts { get; }
        public IReadOnlyList<KbAltar> Altars { get; }
        public IReadOnlyList<KbLoot> Loot { get; }
        public IReadOnlyList<KbTrade> Trades { get; }
        public IReadOnlyList<KbBiomeInfo> Biomes { get; }

        /// <summary>
        /// Counts every unresolved reference found by CheckReferences. It can be larger than
        /// UnresolvedReferences.Count, because that list keeps only the first 64 descriptions.
        /// </summary>
        public int UnresolvedReferenceCount { get; }
        public IReadOnlyList<string> UnresolvedReferences { get; }

        /// <summary>
        /// Exact-id maps. Ids are unique after validation, so the assignments in the constructor
        /// never replace an earlier row. Ordinal comparison makes every lookup case-sensitive.
        /// </summary>
        private readonly Dictionary<string, KbItem> items = new Dictionary<string, KbItem>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbRecipe> recipes = new Dictionary<string, KbRecipe>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbPiece> pieces = new Dictionary<string, KbPiece>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbStation> stations = new Dictionary<string, KbStation>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbConversion> conversions = new Dictionary<string, KbConversion>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbPickable> pickables = new Dictionary<string, KbPickable>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbDestructible> destructibles = new Dictionary<string, KbDestructible>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbCreature> creatures = new Dictionary<string, KbCreature>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbLocation> locations = new Dictionary<string, KbLocation>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbAltar> altars = new Dictionary<string, KbAltar>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbLoot> loot = new Dictionary<string, KbLoot>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbBiomeInfo> biomes = new Dictionary<string, KbBiomeInfo>(StringComparer.Ordinal);

        /// <summary>
        /// Reverse indexes from a referenced id to each row that mentions it. The buckets are
        /// filled while walking rows in id order, so each bucket is already in ordinal order of the
        /// owning row's id.
        /// </summary>
        private readonly Dictionary<string, List<KbRecipe>> recipesByOutput = new Dictionary<string, List<KbRecipe>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbConversion>> conversionsByOutput = new Dictionary<string, List<KbConversion>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbConversion>> conversionsByDevice = new Dictionary<string, List<KbConversion>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbPickable>> pickablesByItem = new Dictionary<string, List<KbPickable>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbDestructible>> destructiblesByDrop = new Dictionary<string, List<KbDestructible>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbCreature>> creaturesByDrop = new Dictionary<string, List<KbCreature>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbSpawn>> spawnsByCreature = new Dictionary<string, List<KbSpawn>>(StringComparer.Ordinal);
        /// <summary>
        /// Spawns and vegetation get separate id maps because their per-creature and per-prefab
        /// maps hold lists. Parts and trades have no id map and are reachable only through their
        /// indexes or the public lists.
        /// </summary>
        private readonly Dictionary<string, KbSpawn> spawnsById = new Dictionary<string, KbSpawn>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbVegetation> vegetationByIdMap = new Dictionary<string, KbVegetation>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbVegetation>> vegetationByPrefab = new Dictionary<string, List<KbVegetation>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbLocation>> locationsByName = new Dictionary<string, List<KbLocation>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbLocationPart>> partsByLocation = new Dictionary<string, List<KbLocationPart>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbLocationPart>> partsByRef = new Dictionary<string, List<KbLocationPart>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbLocationPart>> partsByLootItem = new Dictionary<string, List<KbLocationPart>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbAltar>> altarsByBoss = new Dictionary<string, List<KbAltar>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbAltar>> altarsBySource = new Dictionary<string, List<KbAltar>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbLoot>> lootByItem = new Dictionary<string, List<KbLoot>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbLoot>> lootByPrefab = new Dictionary<string, List<KbLoot>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbTrade>> tradesByItem = new Dictionary<string, List<KbTrade>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbItem>> itemsBySet = new Dictionary<string, List<KbItem>>(StringComparer.Ordinal);
        /// <summary>
        /// Items with positive chop or pickaxe damage; the constructor sorts both lists by ToolTier
        /// and then Id once all items are added.
        /// </summary>
        private readonly List<KbItem> chopTools = new List<KbItem>();
        private readonly List<KbItem> pickaxeTools = new List<KbItem>();

        /// <summary>
        /// Called only from TryCreate, after Canonicalize recorded no errors. It sets the public
        /// lists first, then fills every map from the same canonical rows, and sorts the tool lists
        /// last.
        /// </summary>
        private KnowledgeBase(KnowledgeDraft canonical, List<string> unresolved, int unresolvedTotal)
        {
            Header = canonical.Header;
            Items = Ro.List(canonical.Items);
            Recipes = Ro.List(canonical.Recipes);
            Pieces = Ro.List(canonical.Pieces);
            Stations = Ro.List(canonical.Stations);
            Conversions = Ro.List(canonical.Conversions);
            Pickables = Ro.List(canonical.Pickables);
            Destructibles = Ro.List(canonical.Destructibles);
            Creatures = Ro.List(canonical.Creatures);
            Spawns = Ro.List(canonical.Spawns);
            Vegetation = Ro.List(canonical.Vegetation);
            Locations = Ro.List(canonical.Locations);
            Parts = Ro.List(canonical.Parts);
            Altars = Ro.List(canonical.Altars);
            Loot = Ro.List(canonical.Loot);
            Trades = Ro.List(canonical.Trades);
            Biomes = Ro.List(canonical.Biomes);
            UnresolvedReferenceCount = unresolvedTotal;
            UnresolvedReferences = Ro.List(unresolved);

            foreach (KbItem item in canonical.Items)
            {
                items[item.Id] = item;
                // An item with an empty set name is kept out of itemsBySet, so SetNames never
                // yields an empty key.
                if (item.SetName.Length > 0) Add(itemsBySet, item.SetName, item);
                // An item with both damage kinds lands in both tool lists.
                if (item.DamageChop > 0f) chopTools.Add(item);
                if (item.DamagePickaxe > 0f) pickaxeTools.Add(item);
            }
            foreach (KbRecipe recipe in canonical.Recipes)
            {
                recipes[recipe.Id] = recipe;
                // Upgrade-only recipes stay reachable through TryGetRecipe and Recipes but are
                // left out of RecipesFor.
                if (!recipe.UpgradeOnly) Add(recipesByOutput, recipe.Output, recipe);
            }
            foreach (KbPiece piece in canonical.Pieces) pieces[piece.Id] = piece;
            foreach (KbStation station in canonical.Stations) stations[station.Id] = station;
            foreach (KbConversion conversion in canonical.Conversions)
            {
                conversions[conversion.Id] = conversion;
                // A conversion with an empty output is still indexed by device on the next line,
                // so ConversionsOf lists it while ConversionsFor does not.
                if (conversion.Output.Length > 0) Add(conversionsByOutput, conversion.Output, conversion);
                Add(conversionsByDevice, conversion.Device, conversion);
            }
            foreach (KbPickable pickable in canonical.Pickables)
            {
                pickables[pickable.Id] = pickable;
                // Distinct keeps a row from appearing twice in one item's bucket. For example,
                // yields Wood, Wood, Resin put the pickable once under Wood and once under Resin.
                // The same pattern is used for destructibles, creatures, parts and loot tables.
                foreach (string item in pickable.Yields.Select(y => y.Item).Distinct(StringComparer.Ordinal))
                    Add(pickablesByItem, item, pickable);
            }
            foreach (KbDestructible dest in canonical.Destructibles)
            {
                destructibles[dest.Id] = dest;
                foreach (string item in dest.Drops.Entries.Select(y => y.Item).Distinct(StringComparer.Ordinal))
                    Add(destructiblesByDrop, item, dest);
            }
            foreach (KbCreature creature in canonical.Creatures)
            {
                creatures[creature.Id] = creature;
                foreach (string item in creature.Drops.Select(y => y.Item).Distinct(StringComparer.Ordinal))
                    Add(creaturesByDrop, item, creature);
            }
            foreach (KbSpawn spawn in canonical.Spawns)
            {
                spawnsById[spawn.Id] = spawn;
                // Only spawns with Fires set are indexed by creature; the others remain reachable
                // through TryGetSpawn and Spawns.
                if (spawn.Fires) Add(spawnsByCreature, spawn.Creature, spawn);
            }
            foreach (KbVegetation veg in canonical.Vegetation)
            {
                vegetationByIdMap[veg.Id] = veg;
                Add(vegetationByPrefab, veg.Prefab, veg);
            }
            foreach (KbLocation location in canonical.Locations)
            {
                locations[location.Id] = location;
                // A location is indexed under its prefab name and, when it differs, under its
                // display name, so LocationsNamed accepts either. The inequality check stops a
                // location whose two names match from being listed twice in one bucket.
                if (location.PrefabName.Length > 0) Add(locationsByName, location.PrefabName, location);
                if (location.Name.Length > 0 && location.Name != location.PrefabName)
                    Add(locationsByName, location.Name, location);
            }
            foreach (KbLocationPart part in canonical.Parts)
            {
                // Every part goes into partsByLocation, while partsByRef skips parts with an empty
                // Ref.
                Add(partsByLocation, part.Location, part);
                if (part.Ref.Length > 0) Add(partsByRef, part.Ref, part);
                foreach (string item in part.Loot.Entries.Select(e => e.Item).Distinct(StringComparer.Ordinal))
                    Add(partsByLootItem, item, part);
            }
            foreach (KbAltar altar in canonical.Altars)
            {
                altars[altar.Id] = altar;
                if (altar.BossPrefab.Length > 0) Add(altarsByBoss, altar.BossPrefab, altar);
                if (altar.SourceName.Length > 0) Add(altarsBySource, altar.SourceName, altar);
            }
            foreach (KbLoot table in canonical.Loot)
            {
                loot[table.Id] = table;
                // Indexed without a length check, because Prefab passed the required-id check in
                // Canonicalize.
                Add(lootByPrefab, table.Prefab, table);
                foreach (string item in table.Table.Entries.Select(e => e.Item).Distinct(StringComparer.Ordinal))
                    Add(lootByItem, item, table);
            }
            // Trades are indexed only by item; there is no lookup by trade id or by trader.
            foreach (KbTrade trade in canonical.Trades) Add(tradesByItem, trade.Item, trade);
            foreach (KbBiomeInfo biome in canonical.Biomes) biomes[biome.Id] = biome;

            // Ties on ToolTier fall back to ordinal Id, so the order is fully determined. For
            // example, tiers 2, 0, 2 with ids B, A, C sort as A(0), B(2), C(2).
            Comparison<KbItem> byTier = (a, b) => a.ToolTier != b.ToolTier
                ? a.ToolTier.CompareTo(b.ToolTier) : string.CompareOrdinal(a.Id, b.Id);
            chopTools.Sort(byTier);
            pickaxeTools.Sort(byTier);
        }

        /// <summary>
        /// Creates the bucket the first time a key is seen and then appends, so a stored bucket is
        /// never empty.
        /// </summary>
        private static void Add<TValue>(Dictionary<string, List<TValue>> map, string key, TValue value)
        {
            if (!map.TryGetValue(key, out List<TValue> list)) { list = new List<TValue>(); map.Add(key, list); }
            list.Add(value);
        }

        /// <summary>
        /// The null check is needed because Dictionary.TryGetValue throws on a null key; a null or
        /// unknown key takes the same fallback branch.
        /// </summary>
        private static IReadOnlyList<T> Get<T>(Dictionary<string, List<T>> map, string key)
            => key != null && map.TryGetValue(key, out List<T> list) ? list : Ro.List<T>(null);

        // ------- exact Id lookups -------

        public bool TryGetItem(string id, out KbItem item) => items.TryGetValue(id ?? "", out item);
        /// <summary>
        /// Like TryGetItem above, each exact lookup maps null to the empty string, because
        /// Dictionary.TryGetValue throws ArgumentNullException on null. An unknown id returns false
        /// and leaves the out value at its default.
        /// </summary>
        public bool TryGetRecipe(string id, out KbRecipe recipe) => recipes.TryGetValue(id ?? "", out recipe);
        public bool TryGetPiece(string id, out KbPiece piece) => pieces.TryGetValue(id ?? "", out piece);
        public bool TryGetStation(string id, out KbStation station) => stations.TryGetValue(id ?? "", out station);
        public bool TryGetConversion(string id, out KbConversion conversion) => conversions.TryGetValue(id ?? "", out conversion);
        public bool TryGetPickable(string id, out KbPickable pickable) => pickables.TryGetValue(id ?? "", out pickable);
        public bool TryGetDestructible(string id, out KbDestructible destructible) => destructibles.TryGetValue(id ?? "", out destructible);
        public bool TryGetCreature(string id, out KbCreature creature) => creatures.TryGetValue(id ?? "", out creature);
        public bool TryGetLocation(string id, out KbLocation location) => locations.TryGetValue(id ?? "", out location);
        public bool TryGetAltar(string id, out KbAltar altar) => altars.TryGetValue(id ?? "", out altar);
        public bool TryGetLoot(string id, out KbLoot table) => loot.TryGetValue(id ?? "", out table);
        /// <summary>
        /// Spawns and vegetation are looked up in their separate id maps rather than in the
        /// list-valued indexes.
        /// </summary>
        public bool TryGetSpawn(string id, out KbSpawn spawn) => spawnsById.TryGetValue(id ?? "", out spawn);
        public bool TryGetVegetation(string id, out KbVegetation vegetation) => vegetationByIdMap.TryGetValue(id ?? "", out vegetation);
        public bool TryGetBiome(string id, out KbBiomeInfo biome) => biomes.TryGetValue(id ?? "", out biome);

        // ------- indexed lookups (empty when unknown) -------

        public IReadOnlyList<KbRecipe> RecipesFor(string item) => Get(recipesByOutput, item);
        /// <summary>
        /// ConversionsFor is keyed by what a conversion outputs, and ConversionsOf by the device
        /// that runs it.
        /// </summary>
        public IReadOnlyList<KbConversion> ConversionsFor(string output) => Get(conversionsByOutput, output);
        public IReadOnlyList<KbConversion> ConversionsOf(string device) => Get(conversionsByDevice, device);
        public IReadOnlyList<KbPickable> PickablesOf(string item) => Get(pickablesByItem, item);
        public IReadOnlyList<KbDestructible> DestructiblesDropping(string item) => Get(destructiblesByDrop, item);
        public IReadOnlyList<KbCreature> CreaturesDropping(string item) => Get(creaturesByDrop, item);
        /// <summary>
        /// Returns only spawns with Fires set, because the constructor indexes only those.
        /// </summary>
        public IReadOnlyList<KbSpawn> SpawnsOf(string creature) => Get(spawnsByCreature, creature);
        public IReadOnlyList<KbVegetation> VegetationOf(string prefab) => Get(vegetationByPrefab, prefab);
        public IReadOnlyList<KbLocationPart> PartsOf(string location) => Get(partsByLocation, location);
        /// <summary>
        /// Accepts either a location's prefab name or its display name.
        /// </summary>
        public IReadOnlyList<KbLocation> LocationsNamed(string name) => Get(locationsByName, name);
        public IReadOnlyList<KbLocationPart> PartsReferencing(string reference) => Get(partsByRef, reference);
        public IReadOnlyList<KbLocationPart> PartsLootingItem(string item) => Get(partsByLootItem, item);
        public IReadOnlyList<KbAltar> AltarsOf(string boss) => Get(altarsByBoss, boss);
        public IReadOnlyList<KbAltar> AltarsAt(string sourceName) => Get(altarsBySource, sourceName);
        public IReadOnlyList<KbLoot> LootWith(string item) => Get(lootByItem, item);
        public IReadOnlyList<KbLoot> LootOfPrefab(string prefab) => Get(lootByPrefab, prefab);
        public IReadOnlyList<KbTrade> TradesFor(string item) => Get(tradesByItem, item);
        public IReadOnlyList<KbItem> SetItems(string setName) => Get(itemsBySet, setName);
        /// <summary>
        /// Ordered by ToolTier and then Id, so the first entry has the lowest tier.
        /// </summary>
        public IReadOnlyList<KbItem> ChopTools => chopTools;
        public IReadOnlyList<KbItem> PickaxeTools => pickaxeTools;
        /// <summary>
        /// Re-sorts the set names ordinally on every enumeration instead of relying on the
        /// dictionary's key order.
        /// </summary>
        public IEnumerable<string> SetNames => itemsBySet.Keys.OrderBy(k => k, StringComparer.Ordinal);

        /// <summary>
        /// Builds a new array on every call, in TableNames order, so index i lines up with bit i of
        /// the partial mask.
        /// </summary>
        public int[] TableCounts()
            => new[] { Items.Count, Recipes.Count, Pieces.Count, Stations.Count,
                       Conversions.Count, Pickables.Count, Destructibles.Count, Creatures.Count,
                       Spawns.Count, Vegetation.Count, Locations.Count, Parts.Count,
                       Altars.Count, Loot.Count, Trades.Count, Biomes.Count };

        /// <summary>
        /// Sums TableCounts(), which allocates a fresh array on each read.
        /// </summary>
        public int TotalRows { get { int sum = 0; foreach (int n in TableCounts()) sum += n; return sum; } }

        /// <summary>True when the dump marked this table partial.</summary>
        public bool IsPartial(int tableIndex)
            => tableIndex >= 0 && tableIndex < TableCount && (Header.PartialMask & (1 << tableIndex)) != 0;

        /// <summary>
        /// Validates and builds. The only way to get a KnowledgeBase: every row, id, reference and
        /// limit is checked, and references to unknown records are reported.
        /// </summary>
        public static bool TryCreate(KnowledgeDraft draft, out KnowledgeBase knowledge,
            out IReadOnlyList<string> errors)
        {
            // The outputs are assigned before any check, so knowledge stays null on every path
            // except success.
            knowledge = null;
            var problems = new List<string>();
            // errors refers to the same list as problems, so messages added later by the validator
            // or by the catch block are visible to the caller.
            errors = problems;
            if (draft == null) { problems.Add("no draft"); return false; }

            try
            {
                // The validator appends straight into problems, so its cap of 32 messages bounds
                // what the caller receives.
                var validator = new Validator(problems);
                KnowledgeDraft canonical = validator.Canonicalize(draft);
                // Failing rows were already dropped from canonical, but any recorded message still
                // rejects the whole draft. A draft is accepted only when the header and every row
                // pass.
                if (problems.Count > 0)
                {
                    return false;
                }

                var unresolved = new List<string>();
                int unresolvedTotal = 0;
                // Unresolved references never fail creation; the first 64 descriptions and the
                // full count are passed into the knowledge base for callers to inspect.
                validator.CheckReferences(canonical, unresolved, ref unresolvedTotal);
                knowledge = new KnowledgeBase(canonical, unresolved, unresolvedTotal);
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException
                                       || ex is OverflowException || ex is NullReferenceException)
            {
                // A malformed draft must never throw out of the loader.
                problems.Add("invalid draft: " + ex.GetType().Name);
                // Only these exception types are caught. For example, a null nested collection
                // dereferenced during validation ends here as a NullReferenceException and becomes
                // a single error naming the type.
                knowledge = null;
                return false;
            }
        }

        // ===================================================================== validation

        private sealed class Validator
        {
            /// <summary>
            /// The list shared with TryCreate; Fail is the only method that appends to it.
            /// </summary>
            private readonly List<string> errors;
            /// <summary>
            /// The clipped key of the row being checked. Rows sets it around each check call, so
            /// every Fail from that check is tagged; it is null otherwise, so header messages carry
            /// no row tag.
            /// </summary>
            private string currentRow;

            internal Validator(List<string> errors) { this.errors = errors; }

            // ---------- primitives ----------

            private bool Fail(string message)
            {
                // Always returns false, so checks can be written as condition || Fail(...) and
                // chained with &&.
                if (currentRow != null)
                    message += " (row " + currentRow + ")";
                // Keeps at most 32 real messages plus one marker. At 31 messages a failure makes
                // 32; the next failure adds the suppression line as number 33; every later failure
                // adds nothing but still returns false.
                if (errors.Count < 32)
                    errors.Add(message);
                else if (errors.Count == 32)
                    errors.Add("further errors suppressed");
                return false;
            }

            /// <summary>
            /// Null becomes &lt;null&gt;. A string of up to 40 characters has its control
            /// characters replaced by '?'. A longer string is cut to its first 40 characters plus
            /// "...", so a 50-character id yields 43 characters.
            /// </summary>
            private static string Clip(string s)
                => s == null ? "<null>" : (s.Length <= 40 ? new string(s.Select(c => char.IsControl(c) ? '?' : c).ToArray())
                                                          : s.Substring(0, 40) + "...");

            /// <summary>
            /// A required id is judged by KnowledgeLimits.ValidId; Opt below uses
            /// KnowledgeLimits.ValidOptionalId instead.
            /// </summary>
            private bool Id(string table, string id)
                => KnowledgeLimits.ValidId(id) || Fail(table + ": invalid id '" + Clip(id) + "'");

            private bool Opt(string table, string what, string id)
                => KnowledgeLimits.ValidOptionalId(id) || Fail(table + ": invalid " + what + " '" + Clip(id) + "'");

            private bool Text(string table, string what, string text)
                => KnowledgeLimits.ValidText(text) || Fail(table + ": invalid " + what);

            /// <summary>
            /// Takes long so int fields widen without overflow, and both bounds are inclusive. For
            /// example, value 17 with range 0..16 reports "tool tier 17 outside 0..16". Callers
            /// pass another field as min to enforce ordering, such as a maximum checked against its
            /// minimum.
            /// </summary>
            private bool Int(string table, string what, long value, long min, long max)
                => (value >= min && value <= max) || Fail(table + ": " + what + " " + value + " outside " + min + ".." + max);

            /// <summary>
            /// The range test is delegated to KnowledgeLimits.FiniteIn; the message shows the value
            /// and both bounds.
            /// </summary>
            private bool Flt(string table, string what, float value, float min, float max)
                => KnowledgeLimits.FiniteIn(value, min, max) || Fail(table + ": " + what + " " + value + " outside " + min + ".." + max);

            /// <summary>
            /// Shared limit for altitude values: -100000 to 100000.
            /// </summary>
            private bool Metres(string table, string what, float value)
                => Flt(table, what, value, -100000f, 100000f);

            /// <summary>
            /// Each part is joined with &amp;&amp;, so only the first failing part is reported. An
            /// altitude band must not be inverted. Distances must lie in 0..100000, and a maximum
            /// of 0 is accepted with any minimum: min 500 with max 0 passes, while min 500 with max
            /// 200 fails as inverted.
            /// </summary>
            private bool Band(string table, float altMin, float altMax, float distMin, float distMax)
                => Metres(table, "altitude min", altMin) && Metres(table, "altitude max", altMax)
                   && (altMax >= altMin || Fail(table + ": altitude band is inverted"))
                   && Flt(table, "distance min", distMin, 0f, 100000f)
                   && Flt(table, "distance max", distMax, 0f, 100000f)
                   && (distMax == 0f || distMax >= distMin || Fail(table + ": distance band is inverted"));

            /// <summary>
            /// Enum.IsDefined requires a named member, so a value cast from an unnamed number is
            /// rejected.
            /// </summary>
            private bool Defined<TEnum>(string table, TEnum value) where TEnum : struct
                => Enum.IsDefined(typeof(TEnum), value) || Fail(table + ": undefined enum value " + value);

            /// <summary>
            /// Rejects any bit outside allowed. For example, allowed 3 accepts 0 through 3 and
            /// rejects 4.
            /// </summary>
            private bool Mask(string table, string what, int value, int allowed)
                => (value & ~allowed) == 0 || Fail(table + ": " + what + " has unknown bits");

            /// <summary>
            /// Because &amp;&amp; binds tighter than ||, the list fails when it is null, longer
            /// than 128, or holds a bad id. All stops at the first bad id, and that id's own
            /// message is recorded before the generic "bad" message.
            /// </summary>
            private bool IdList(string table, string what, IReadOnlyList<string> list)
                => list != null && list.Count <= 128 && list.All(s => Id(table, s))
                   || Fail(table + ": bad " + what);

            /// <summary>Copy rows, check each, reject duplicate ids, and sort by id.</summary>
            private List<T> Rows<T>(string table, IEnumerable<T> rows, Func<T, string> key,
                Func<T, bool> check, bool uniqueKey = true) where T : class
            {
                // A null table gives an empty list and records no error.
                var result = new List<T>();
                if (rows == null) return result;
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (T row in rows)
                {
                    // A null row is reported and skipped; scanning continues.
                    if (row == null) { Fail(table + ": null row"); continue; }
                    // The cap counts accepted rows. When 100000 rows have been accepted, one error
                    // is recorded and the rest of the input is not read.
                    if (result.Count >= 100000) { Fail(table + ": more than " + 100000 + " rows"); break; }
                    // The clipped key tags every message from this row's check. It is cleared
                    // right after the check, so later messages are not tagged with a stale row.
                    currentRow = Clip(key(row));
                    bool ok = check(row);
                    currentRow = null;
                    // A row that fails any check is dropped here; its messages are already
                    // recorded.
                    if (!ok) continue;
                    // Duplicates are detected only among rows that passed their check, and the
                    // first such row in input order is kept.
                    if (uniqueKey && !seen.Add(key(row)))
                        Fail(table + ": duplicate id '" + Clip(key(row)) + "'");
                    else
                        result.Add(row);
                }
                // The ordinal sort by key gives a canonical order that does not depend on input
                // order.
                result.Sort((a, b) => string.CompareOrdinal(key(a), key(b)));
                return result;
            }

            /// <summary>
            /// A null ingredient fails without its own message; Ingredients then records the
            /// list-level message.
            /// </summary>
            private bool Ingredient(string table, KbIngredient i)
                => i != null && Id(table, i.Item)
                   && Int(table, "ingredient amount", i.Amount, 0, 1000000)
                   && Int(table, "amount per level", i.AmountPerLevel, 0, 1000000)
                   && Int(table, "extra amount", i.ExtraAmountOnlyOne, 0, 1000000);

            private bool Ingredients(string table, IReadOnlyList<KbIngredient> list)
                => list != null && list.Count <= 32 && list.All(i => Ingredient(table, i))
                   || Fail(table + ": bad ingredient list");

            /// <summary>
            /// Orders by every field, so two drafts that list the same ingredients in different
            /// orders canonicalize to the same sequence.
            /// </summary>
            private static IReadOnlyList<KbIngredient> SortIngredients(IReadOnlyList<KbIngredient> list)
                => list.OrderBy(i => i.Item, StringComparer.Ordinal).ThenBy(i => i.Amount)
                       .ThenBy(i => i.AmountPerLevel).ThenBy(i => i.ExtraAmountOnlyOne).ToList();

            /// <summary>
            /// Max is checked against Min, so Min 3 with Max 2 fails as "drop max 2 outside
            /// 3..1000000". Chance must lie in 0..1.
            /// </summary>
            private bool Drop(string table, KbDrop d)
                => d != null && Id(table, d.Item) && Int(table, "drop min", d.Min, 0, 1000000)
                   && Int(table, "drop max", d.Max, d.Min, 1000000)
                   && Flt(table, "drop chance", d.Chance, 0f, 1f);

            /// <summary>
            /// A list fails when it is null, has more than 512 drops, or holds one bad drop.
            /// </summary>
            private bool Drops(string table, IReadOnlyList<KbDrop> list)
                => list != null && list.Count <= 512 && list.All(d => Drop(table, d)) || Fail(table + ": bad drop list");

            /// <summary>
            /// Orders by every field, including LevelMultiplier and OnePerPlayer, so equal content
            /// yields an equal sequence.
            /// </summary>
            private static IReadOnlyList<KbDrop> SortDrops(IReadOnlyList<KbDrop> list)
                => list.OrderBy(d => d.Item, StringComparer.Ordinal).ThenBy(d => d.Min).ThenBy(d => d.Max)
                       .ThenBy(d => d.Chance).ThenBy(d => d.LevelMultiplier).ThenBy(d => d.OnePerPlayer).ToList();

            /// <summary>
            /// Checks the table-level min, max and chance first. Then each entry must be non-null
            /// with a valid id, Max not below Min, and a weight in 0..1000000. At most 512 entries
            /// are allowed.
            /// </summary>
            private bool Table(string table, KbDropTable t)
                => t != null
                   && Int(table, "drop min", t.DropMin, 0, 1000000) && Int(table, "drop max", t.DropMax, t.DropMin, 1000000)
                   && Flt(table, "drop chance", t.DropChance, 0f, 1f)
                   && t.Entries.Count <= 512 && t.Entries.All(e => e != null && Id(table, e.Item)
                       && Int(table, "entry min", e.Min, 0, 1000000) && Int(table, "entry max", e.Max, e.Min, 1000000)
                       && Flt(table, "entry weight", e.Weight, 0f, 1000000f))
                   || Fail(table + ": bad drop table");

            /// <summary>
            /// A table with no entries and all-zero limits and chance is replaced by
            /// KbDropTable.Empty. Any other table is rebuilt with its entries in a fixed field
            /// order and keeps its OneOfEach flag.
            /// </summary>
            private static KbDropTable SortTable(KbDropTable t)
            {
                if (t.Entries.Count == 0 && t.DropMin == 0 && t.DropMax == 0 && t.DropChance == 0f)
                    return KbDropTable.Empty;
                return new KbDropTable(t.DropMin, t.DropMax, t.DropChance, t.OneOfEach,
                    t.Entries.OrderBy(e => e.Item, StringComparer.Ordinal).ThenBy(e => e.Min).ThenBy(e => e.Max)
                        .ThenBy(e => e.Weight).ThenBy(e => e.DontScale));
            }

            // ---------- Canonicalize ----------

            internal KnowledgeDraft Canonicalize(KnowledgeDraft d)
            {
                // Every table below follows one pattern. Rows validates and sorts, and the loop
                // copies each accepted row into c, either as is or rebuilt with inner lists sorted
                // ordinally (ingredients, drops, drop tables, id lists, environments, station
                // extensions). Each row check is one && chain, so a row reports its first failing
                // field, plus a list-level message when an inner element fails. Recipes also
                // reject a nonzero station level without a station. Many maximum fields take their
                // minimum as lower bound, for example spawn group, level and per-zone counts.
                var c = new KnowledgeDraft();

                // Only the first failing header rule is reported, because the checks form one
                // else-if chain, and all identity fields share a single message. Only schema 1 is
                // accepted. The hash fields must be empty or 64 and 32 lowercase hex characters.
                // PartialMask may use only the low TableCount bits, i.e. 0..65535. After a header
                // failure the rows are still checked, so one call collects errors from every
                // table.
                KbHeader h = d.Header;
                if (h == null) Fail("header: missing");
                else if (h.SchemaVersion != 1) Fail("header: unsupported schema " + h.SchemaVersion);
                else if (!KnowledgeLimits.ValidText(h.GameVersion) || !KnowledgeLimits.ValidText(h.GameVersionString)
                         || !KnowledgeLimits.ValidText(h.Source) || !KnowledgeLimits.ValidText(h.DumpLanguage)
                         || h.GameBuild < -1 || !Hex(h.AssemblySha256, 64) || !Hex(h.AssemblyMvid, 32)
                         || h.DumpSchemaVersion < 0 || (h.PartialMask & ~((1 << TableCount) - 1)) != 0)
                    Fail("header: invalid game identity");
                else c.Header = h;

                // ---- items ----
                foreach (KbItem r in Rows("items", d.Items, x => x.Id, x =>
                    Id("items", x.Id) && Text("items", "token", x.Token) && Text("items", "english", x.English)
                    && Text("items", "dlc", x.Dlc) && Text("items", "type", x.Type) && Text("items", "skill", x.Skill)
                    && Opt("items", "set name", x.SetName) && Opt("items", "build pieces", x.BuildPieces)
                    && Int("items", "tool tier", x.ToolTier, 0, 16) && Int("items", "set size", x.SetSize, 0, 32)
                    && Int("items", "max stack", x.MaxStack, 0, 1000000)
                    && Flt("items", "chop damage", x.DamageChop, 0f, 100000f)
                    && Flt("items", "pickaxe damage", x.DamagePickaxe, 0f, 100000f)
                    && Flt("items", "weight", x.Weight, 0f, 100000f)))
                    c.Items.Add(r);

                // ---- recipes ----
                foreach (KbRecipe r in Rows("recipes", d.Recipes, x => x.Id, x =>
                    Id("recipes", x.Id) && Id("recipes", x.Output) && Int("recipes", "amount", x.Amount, 1, 1000000)
                    && Opt("recipes", "station", x.Station) && Int("recipes", "min station level", x.MinStationLevel, 0, 16)
                    && (x.Station.Length > 0 || x.MinStationLevel == 0 || Fail("recipes: station level without a station"))
                    && Ingredients("recipes", x.Ingredients)))
                    c.Recipes.Add(new KbRecipe(r.Id, r.Output, r.Amount, r.Station, r.MinStationLevel,
                        SortIngredients(r.Ingredients), r.OnlyOneIngredient, r.UpgradeOnly));

                // ---- pieces ----
                foreach (KbPiece r in Rows("pieces", d.Pieces, x => x.Id, x =>
                    Id("pieces", x.Id) && Text("pieces", "token", x.Token) && Text("pieces", "english", x.English)
                    && Text("pieces", "category", x.Category) && Opt("pieces", "station", x.Station)
                    && Opt("pieces", "extension of", x.ExtensionOf) && Flt("pieces", "extension distance", x.ExtensionMaxDistance, 0f, 1000f)
                    && Mask("pieces", "biomes", (int)x.OnlyInBiomes, 895)
                    && IdList("pieces", "tables", x.Tables) && Ingredients("pieces", x.Resources)))
                    c.Pieces.Add(new KbPiece(r.Id, r.Token, r.English, r.Category, r.Station,
                        SortIngredients(r.Resources), r.Tables.OrderBy(t => t, StringComparer.Ordinal),
                        r.ExtensionOf, r.ExtensionMaxDistance, r.ExtensionStack, r.OnlyInBiomes, r.AllowedInDungeons));

                // ---- stations ----
                foreach (KbStation r in Rows("stations", d.Stations, x => x.Id, x =>
                    Id("stations", x.Id) && Text("stations", "token", x.Token) && Text("stations", "english", x.English)
                    && Opt("stations", "build station", x.BuildStation) && Ingredients("stations", x.BuildResources)
                    && Int("stations", "max level", x.MaxLevel, 0, 16) && Flt("stations", "build range", x.BuildRange, 0f, 1000f)
                    && (x.Extensions.Count <= 64 && x.Extensions.All(e => e != null && Id("stations", e.Piece)
                        && Text("stations", "extension name", e.English) && Opt("stations", "extension build station", e.BuildStation)
                        && Flt("stations", "extension distance", e.MaxDistance, 0f, 1000f) && Ingredients("stations", e.Resources))
                       || Fail("stations: bad extension list"))))
                    c.Stations.Add(new KbStation(r.Id, r.Token, r.English, r.BuildStation,
                        SortIngredients(r.BuildResources), r.MaxLevel, r.BuildRange, r.RequireRoof, r.RequireFire,
                        r.Extensions.OrderBy(e => e.Piece, StringComparer.Ordinal)
                            .Select(e => new KbStationExtension(e.Piece, e.English, e.MaxDistance, e.Stack,
                                e.BuildStation, SortIngredients(e.Resources)))));

                // ---- conversions ----
                foreach (KbConversion r in Rows("conversions", d.Conversions, x => x.Id, x =>
                    Id("conversions", x.Id) && Id("conversions", x.Device) && Opt("conversions", "input", x.Input)
                    && Opt("conversions", "output", x.Output) && Opt("conversions", "fuel", x.FuelItem)
                    && Text("conversions", "kind", x.Kind) && Text("conversions", "device name", x.DeviceEnglish)
                    && Text("conversions", "skill", x.Skill)
                    && Int("conversions", "input amount", x.InputAmount, 0, 10000)
                    && Int("conversions", "produced", x.ProducedAmount, 0, 10000)
                    && Int("conversions", "max input", x.MaxInput, 0, 100000) && Int("conversions", "max fuel", x.MaxFuel, 0, 100000)
                    && Flt("conversions", "fuel per product", x.FuelPerProduct, 0f, 10000f)
                    && Flt("conversions", "seconds", x.SecondsPerProduct, 0f, 10000000f)
                    && Mask("conversions", "biomes", (int)x.Biomes, 895)))
                    c.Conversions.Add(r);

                // ---- pickables ----
                foreach (KbPickable r in Rows("pickables", d.Pickables, x => x.Id, x =>
                    Id("pickables", x.Id) && Text("pickables", "kind", x.Kind)
                    && Flt("pickables", "respawn", x.RespawnMinutes, 0f, 100000000f) && Drops("pickables", x.Yields)))
                    c.Pickables.Add(new KbPickable(r.Id, r.Kind, r.RespawnMinutes, SortDrops(r.Yields)));

                // ---- destructibles ----
                foreach (KbDestructible r in Rows("destructibles", d.Destructibles, x => x.Id, x =>
                    Id("destructibles", x.Id) && Mask("destructibles", "kinds", (int)x.Kinds, 63)
                    && Flt("destructibles", "health", x.Health, 0f, 1000000000f) && Int("destructibles", "min tool tier", x.MinToolTier, 0, 16)
                    && IdList("destructibles", "needs", x.Needs) && Table("destructibles", x.Drops)
                    && Opt("destructibles", "log", x.LogPrefab) && Opt("destructibles", "stub", x.StubPrefab)
                    && Opt("destructibles", "sub log", x.SubLogPrefab) && Opt("destructibles", "spawn when destroyed", x.SpawnWhenDestroyed)))
                    c.Destructibles.Add(new KbDestructible(r.Id, r.Kinds, r.Health, r.MinToolTier,
                        r.Needs.OrderBy(n => n, StringComparer.Ordinal), SortTable(r.Drops),
                        r.LogPrefab, r.StubPrefab, r.SubLogPrefab, r.SpawnWhenDestroyed));

                // ---- creatures ----
                foreach (KbCreature r in Rows("creatures", d.Creatures, x => x.Id, x =>
                    Id("creatures", x.Id) && Text("creatures", "token", x.Token) && Text("creatures", "english", x.English)
                    && Text("creatures", "faction", x.Faction) && Text("creatures", "group", x.Group)
                    && Opt("creatures", "boss event", x.BossEvent) && Opt("creatures", "defeat key", x.DefeatGlobalKey)
                    && Opt("creatures", "trophy", x.Trophy) && Flt("creatures", "health", x.Health, 0f, 1000000000f)
                    && Flt("creatures", "attack damage", x.MaxAttackDamage, 0f, 1000000000f) && Int("creatures", "attack count", x.AttackCount, 0, 1000)
                    && Drops("creatures", x.Drops)))
                    c.Creatures.Add(new KbCreature(r.Id, r.Token, r.English, r.Faction, r.Group, r.IsBoss, r.BossEvent,
                        r.DefeatGlobalKey, r.Health, r.Flying, r.CanSwim, r.Tameable, r.NightOnly, r.MaxAttackDamage,
                        r.AttackCount, r.Trophy, SortDrops(r.Drops), r.DayOnly));

                // ---- spawns ----
                foreach (KbSpawn r in Rows("spawns", d.Spawns, x => x.Id, x =>
                    Id("spawns", x.Id) && Id("spawns", x.Creature) && Opt("spawns", "global key", x.RequiredGlobalKey)
                    && Mask("spawns", "biomes", (int)x.Biomes, 895)
                    && Mask("spawns", "areas", (int)x.Areas, 3)
                    && Band("spawns", x.AltitudeMin, x.AltitudeMax, x.DistanceMin, x.DistanceMax)
                    && Int("spawns", "group min", x.GroupMin, 0, 10000) && Int("spawns", "group max", x.GroupMax, x.GroupMin, 10000)
                    && Int("spawns", "max spawned", x.MaxSpawned, 0, 100000)
                    && Int("spawns", "min level", x.MinLevel, 0, 64) && Int("spawns", "max level", x.MaxLevel, x.MinLevel, 64)
                    && Flt("spawns", "chance", x.Chance, 0f, 100000f) && Flt("spawns", "interval", x.Interval, 0f, 10000000f)
                    && IdList("spawns", "environments", x.Environments)))
                    c.Spawns.Add(new KbSpawn(r.Id, r.Creature, r.Biomes, r.Areas, r.AltitudeMin, r.AltitudeMax,
                        r.DistanceMin, r.DistanceMax, r.GroupMin, r.GroupMax, r.MaxSpawned, r.Chance, r.Interval,
                        r.MinLevel, r.MaxLevel, r.AtNight, r.AtDay, r.InForest, r.OutsideForest, r.InLava, r.OutsideLava,
                        r.RequiredGlobalKey, r.Environments.OrderBy(e => e, StringComparer.Ordinal)));

                // ---- vegetation ----
                foreach (KbVegetation r in Rows("vegetation", d.Vegetation, x => x.Id, x =>
                    Id("vegetation", x.Id) && Id("vegetation", x.Prefab)
                    && Mask("vegetation", "biomes", (int)x.Biomes, 895)
                    && Mask("vegetation", "areas", (int)x.Areas, 3)
                    && Band("vegetation", x.AltitudeMin, x.AltitudeMax, x.DistanceMin, x.DistanceMax)
                    && Flt("vegetation", "per zone min", x.PerZoneMin, 0f, 100000f) && Flt("vegetation", "per zone max", x.PerZoneMax, x.PerZoneMin, 100000f)))
                    c.Vegetation.Add(r);

                // ---- locations ----
                foreach (KbLocation r in Rows("locations", d.Locations, x => x.Id, x =>
                    Id("locations", x.Id) && Text("locations", "name", x.Name) && Opt("locations", "prefab name", x.PrefabName)
                    && Opt("locations", "group", x.Group) && Text("locations", "dungeon algorithm", x.DungeonAlgorithm)
                    && Text("locations", "interior environment", x.InteriorEnvironment)
                    && Mask("locations", "biomes", (int)x.Biomes, 895)
                    && Mask("locations", "areas", (int)x.Areas, 3)
                    && Band("locations", x.AltitudeMin, x.AltitudeMax, x.DistanceMin, x.DistanceMax)
                    && Int("locations", "quantity", x.Quantity, 0, 1000000)
                    && Int("locations", "enemy min level", x.EnemyMinLevel, 0, 64) && Int("locations", "enemy max level", x.EnemyMaxLevel, x.EnemyMinLevel, 64)))
                    c.Locations.Add(r);

                // ---- parts ----
                foreach (KbLocationPart r in Rows("parts", d.Parts, x => x.Id, x =>
                    Id("parts", x.Id) && Id("parts", x.Location) && Text("parts", "scope", x.Scope) && Defined("parts", x.Kind)
                    && Opt("parts", "ref", x.Ref) && Text("parts", "name", x.Name)
                    && Opt("parts", "global key", x.GlobalKey) && Opt("parts", "blocking key", x.BlockingKey)
                    && Int("parts", "count", x.Count, 0, 1000000) && Int("parts", "amount min", x.AmountMin, 0, 1000000)
                    && Int("parts", "amount max", x.AmountMax, x.AmountMin, 1000000) && Flt("parts", "chance", x.Chance, 0f, 1f)
                    && Int("parts", "level min", x.LevelMin, 0, 64) && Int("parts", "level max", x.LevelMax, x.LevelMin, 64)
                    && Flt("parts", "respawn", x.RespawnMinutes, 0f, 100000000f) && x.Items.Count <= 128 && Table("parts", x.Loot)))
                    c.Parts.Add(new KbLocationPart(r.Id, r.Location, r.Kind, r.Scope, r.Ref, r.Name, r.Count,
                        r.AmountMin, r.AmountMax, r.Chance, r.LevelMin, r.LevelMax, r.RespawnMinutes,
                        r.GlobalKey, r.BlockingKey, r.Items.OrderBy(i => i, StringComparer.Ordinal), SortTable(r.Loot)));

                // ---- altars ----
                foreach (KbAltar r in Rows("altars", d.Altars, x => x.Id, x =>
                    Id("altars", x.Id) && Text("altars", "source kind", x.SourceKind) && Opt("altars", "source name", x.SourceName)
                    && Text("altars", "english", x.English) && Opt("altars", "boss item", x.BossItem) && Opt("altars", "boss", x.BossPrefab)
                    && Opt("altars", "trophy", x.BossTrophy) && Opt("altars", "defeat key", x.BossDefeatKey)
                    && Opt("altars", "set key", x.SetGlobalKey) && Int("altars", "boss items", x.BossItems, 0, 1000)))
                    c.Altars.Add(r);

                // ---- loot ----
                foreach (KbLoot r in Rows("loot", d.Loot, x => x.Id, x =>
                    Id("loot", x.Id) && Text("loot", "source", x.Source) && Id("loot", x.Prefab) && Table("loot", x.Table)))
                    c.Loot.Add(new KbLoot(r.Id, r.Source, r.Prefab, SortTable(r.Table)));

                // ---- trades ----
                foreach (KbTrade r in Rows("trades", d.Trades, x => x.Id, x =>
                    Id("trades", x.Id) && Id("trades", x.Trader) && Text("trades", "trader name", x.TraderEnglish)
                    && Id("trades", x.Item) && Opt("trades", "key", x.RequiredGlobalKey)
                    && Int("trades", "stack", x.Stack, 0, 100000) && Int("trades", "price", x.Price, 0, 100000000)))
                    c.Trades.Add(r);

                // ---- biomes ----
                foreach (KbBiomeInfo r in Rows("biomes", d.Biomes, x => x.Id, x =>
                    Id("biomes", x.Id) && Text("biomes", "name", x.Name)
                    && Mask("biomes", "flags", (int)x.Flags, 895)
                    && IdList("biomes", "environments", x.Environments)))
                    c.Biomes.Add(new KbBiomeInfo(r.Id, r.Name, r.Flags,
                        r.Environments.OrderBy(e => e, StringComparer.Ordinal)));

                // c is returned even when errors were recorded; TryCreate discards it in that
                // case.
                return c;
            }

            /// <summary>Lowercase hex of the given length, or empty.</summary>
            private static bool Hex(string text, int length)
            {
                // Accepts the empty string or a string of exactly length characters.
                if (text == null || (text.Length != 0 && text.Length != length)) return false;
                // Only 0-9 and a-f pass, so uppercase hex is rejected; a 64-character digest
                // containing one 'A' fails.
                foreach (char c in text) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
                return true;
            }

            // ---------- cross references ----------

            internal void CheckReferences(KnowledgeDraft c, List<string> unresolved, ref int total)
            {
                // The known ids come from the canonical rows.
                var itemIds = new HashSet<string>(c.Items.Select(x => x.Id), StringComparer.Ordinal);
                // Stations count as pieces here, so a conversion device may name either.
                var pieceIds = new HashSet<string>(c.Pieces.Select(x => x.Id).Concat(c.Stations.Select(x => x.Id)), StringComparer.Ordinal);
                var stationIds = new HashSet<string>(c.Stations.Select(x => x.Id), StringComparer.Ordinal);
                var creatureIds = new HashSet<string>(c.Creatures.Select(x => x.Id), StringComparer.Ordinal);
                var locationIds = new HashSet<string>(c.Locations.Select(x => x.Id), StringComparer.Ordinal);
                // Only the first 64 misses are described, but count keeps increasing past that.
                const int ListCap = 64;
                int count = 0;
                void Need(HashSet<string> set, string id, string owner, string kind)
                {
                    // Empty ids and the literal "?" count as no reference and are skipped. A null
                    // id would throw NullReferenceException here, which TryCreate's handler turns
                    // into a failed build.
                    if (id.Length == 0 || id == "?" || set.Contains(id)) return;
                    count++;
                    // Each entry has the form "owner -> kind id", for example "recipe X -> item
                    // Y".
                    if (unresolved.Count < ListCap) unresolved.Add(owner + " -> " + kind + " " + id);
                }

                foreach (KbRecipe r in c.Recipes)
                {
                    // A recipe is checked for its output, each ingredient and its station.
                    Need(itemIds, r.Output, "recipe " + r.Id, "item");
                    foreach (KbIngredient i in r.Ingredients) Need(itemIds, i.Item, "recipe " + r.Id, "item");
                    Need(stationIds, r.Station, "recipe " + r.Id, "station");
                }
                foreach (KbPiece p in c.Pieces)
                {
                    foreach (KbIngredient i in p.Resources) Need(itemIds, i.Item, "piece " + p.Id, "item");
                    Need(stationIds, p.Station, "piece " + p.Id, "station");
                }
                foreach (KbStation s in c.Stations)
                {
                    foreach (KbIngredient i in s.BuildResources) Need(itemIds, i.Item, "station " + s.Id, "item");
                    Need(stationIds, s.BuildStation, "station " + s.Id, "station");
                    foreach (KbStationExtension e in s.Extensions)
                        foreach (KbIngredient i in e.Resources) Need(itemIds, i.Item, "station " + s.Id, "item");
                }
                foreach (KbConversion x in c.Conversions)
                {
                    // A conversion device is checked against pieces and stations; its input,
                    // output and fuel are checked against items.
                    Need(pieceIds, x.Device, "conversion " + x.Id, "piece");
                    Need(itemIds, x.Input, "conversion " + x.Id, "item");
                    Need(itemIds, x.Output, "conversion " + x.Id, "item");
                    Need(itemIds, x.FuelItem, "conversion " + x.Id, "item");
                }
                foreach (KbPickable p in c.Pickables)
                    foreach (KbDrop y in p.Yields) Need(itemIds, y.Item, "pickable " + p.Id, "item");
                foreach (KbDestructible d in c.Destructibles)
                    foreach (KbDropEntry e in d.Drops.Entries) Need(itemIds, e.Item, "destructible " + d.Id, "item");
                foreach (KbCreature cr in c.Creatures)
                {
                    foreach (KbDrop y in cr.Drops) Need(itemIds, y.Item, "creature " + cr.Id, "item");
                    // A creature's trophy is checked as an item alongside its drops.
                    Need(itemIds, cr.Trophy, "creature " + cr.Id, "item");
                }
                foreach (KbSpawn sp in c.Spawns)
                    Need(creatureIds, sp.Creature, "spawn " + sp.Id, "creature");
                foreach (KbLocationPart p in c.Parts)
                {
                    Need(locationIds, p.Location, "part " + p.Id, "location");
                    // Ref is resolved according to the part's kind: spawner kinds against
                    // creatures and pickable kinds against items. The Ref of any other kind is not
                    // checked.
                    if (p.Kind == KbPartKind.CreatureSpawner || p.Kind == KbPartKind.SpawnArea)
                        Need(creatureIds, p.Ref, "part " + p.Id, "creature");
                    else if (p.Kind == KbPartKind.Pickable || p.Kind == KbPartKind.PickableItem)
                        Need(itemIds, p.Ref, "part " + p.Id, "item");
                    foreach (KbDropEntry e in p.Loot.Entries) Need(itemIds, e.Item, "part " + p.Id, "item");
                }
                foreach (KbAltar a in c.Altars)
                {
                    Need(creatureIds, a.BossPrefab, "altar " + a.Id, "creature");
                    Need(itemIds, a.BossItem, "altar " + a.Id, "item");
                    Need(itemIds, a.BossTrophy, "altar " + a.Id, "item");
                    // SourceName is resolved only when the source kind is exactly "location".
                    if (a.SourceKind == "location") Need(locationIds, a.SourceName, "altar " + a.Id, "location");
                }
                foreach (KbLoot l in c.Loot)
                    foreach (KbDropEntry e in l.Table.Entries) Need(itemIds, e.Item, "loot " + l.Id, "item");
                foreach (KbTrade t in c.Trades) Need(itemIds, t.Item, "trade " + t.Id, "item");

                // total is overwritten, not added to, so the incoming value of the ref argument
                // has no effect.
                total = count;
            }
        }
    }
}
