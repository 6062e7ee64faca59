/*
 * Builds an in-memory catalog from the game's ObjectDB recipes and ZNetScene prefabs, and answers
 * IRecipeCatalog lookups from it. The catalog holds craft and smelt recipes, harvest, pickup and
 * creature-drop sources, and admitted axe and pickaxe tools. Current() hands out one cached
 * instance while the db and scene objects, their list counts and the ore switch stay unchanged,
 * and otherwise rebuilds it; a failed build returns null and leaves the exception text in
 * LastFailure. The constructor reads recipes, then tools, then prefabs and smelters, sorts each
 * per-output list by Id and writes origin names into sources. All tables are ordinal-keyed and
 * filled only during construction; Dump, CraftNameEntries and DisplayName read them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

internal sealed class ObjectDbRecipeCatalog : IRecipeCatalog
{
    /// <summary>
    /// Cap on scanned entries of db.m_recipes; a longer list sets Incomplete and only the first
    /// 4096 are read.
    /// </summary>
    internal const int MaximumRecipes = 4096;
    /// <summary>
    /// Cap on scanned scene prefabs; a longer list sets Incomplete and only the first 16384 are
    /// read.
    /// </summary>
    internal const int MaximumPrefabs = 16384;
    /// <summary>
    /// Recursion limit for AddLogs; a tree starts at depth 0, so at most four log levels (depths 0
    /// to 3) are read.
    /// </summary>
    internal const int MaximumLogDepth = 4;

    /// <summary>
    /// ReadTools also uses membership in this array to decide whether a name is checked as an axe
    /// or as a pickaxe.
    /// </summary>
    internal static readonly string[] AdmittedAxes = ResourceWoodToolRules.AxePrefabs.ToArray();

    // The ore switch widens the pickaxe class by one prefab. The class
    // is computed at catalog build time and the build is keyed on the switch.
    internal static readonly string[] AdmittedPickaxes =
    {
        "PickaxeAntler", "PickaxeBronze", "PickaxeIron", "PickaxeBlackMetal",
    };

    /// <summary>
    /// Shared instance returned by Current(); it is replaced on every rebuild and set to null when
    /// a build throws.
    /// </summary>
    private static ObjectDbRecipeCatalog cached;

    /// <summary>
    /// Captures the values Current() later compares as its cache key, then fills the tables.
    /// Sorting and origin folding run last because they need every entry the Read steps add.
    /// </summary>
    private ObjectDbRecipeCatalog(ObjectDB db, ZNetScene scene)
    {
        var watch = Stopwatch.StartNew();
        this.db = db;
        this.scene = scene;
        recipeCount = db.m_recipes.Count;
        prefabCount = scene.m_prefabs.Count;
        oreEnabled = ResourceOreSettings.Enabled;
        // Oversized lists do not stop the build; Incomplete only flags that the Read loops stopped
        // at the caps.
        if (recipeCount > MaximumRecipes || prefabCount > MaximumPrefabs)
        {
            Incomplete = true;
        }
        ReadRecipes();
        ReadTools();
        ReadPrefabs();
        // Sorting by Id gives RecipesFor and SourcesFor a stable order that does not depend on
        // recipe or prefab order.
        foreach (var list in recipesByOutput.Values)
        {
            list.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        }
        foreach (var list in sourcesByOutput.Values)
        {
            list.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        }
        // NoteOrigin keeps the names sorted ordinally, so origins {A,B,C,D} become "A,B,C,…",
        // while three or fewer names are joined without the ellipsis.
        foreach (var pair in origins)
        {
            if (sourcesById.TryGetValue(pair.Key, out var source))
            {
                source.Origin = string.Join(",", pair.Value.Take(3)) + (pair.Value.Count > 3 ? ",…" : "");
            }
        }
        // Measures the whole build, including sorting and origin folding.
        BuildMilliseconds = watch.ElapsedMilliseconds;
    }

    internal bool Incomplete { get; private set; }
    internal int RecipeTotal => recipesById.Count;
    internal int SourceTotal => sourcesById.Count;
    internal int ToolTotal => tools.Count;
    internal long BuildMilliseconds { get; private set; }
    /// <summary>
    /// Empty after a successful build; after a failed one, the exception type name and message.
    /// </summary>
    internal static string LastFailure => failure;

    /// <summary>
    /// Returns null while the game singletons or their lists are missing. Unity's bool conversion
    /// treats destroyed objects as missing.
    /// </summary>
    internal static ObjectDbRecipeCatalog Current()
    {
        var db = ObjectDB.instance;
        var scene = ZNetScene.instance;
        if (!db || !scene || db.m_recipes == null || scene.m_prefabs == null)
        {
            return null;
        }
        // Only the object identity, the two list counts and the ore switch are compared; any
        // mismatch triggers a full rebuild.
        if (cached != null && ReferenceEquals(cached.db, db) && ReferenceEquals(cached.scene, scene)
            && cached.recipeCount == db.m_recipes.Count && cached.prefabCount == scene.m_prefabs.Count
            && cached.oreEnabled == ResourceOreSettings.Enabled)
        {
            return cached;
        }
        // A throwing build clears the cache, so the next call retries the build rather than
        // returning stale data.
        try
        {
            cached = new ObjectDbRecipeCatalog(db, scene);
            failure = "";
        }
        catch (Exception exception)
        {
            cached = null;
            failure = exception.GetType().Name + ": " + exception.Message;
            return null;
        }
        return cached;
    }

    // The set of pickaxe prefabs admitted as tool sources in the current run.
    // The stone pick is added only when the ore switch is on.
    internal static IEnumerable<string> AdmittedPickaxeNames()
    {
        if (!ResourceOreSettings.Enabled)
        {
            return AdmittedPickaxes;
        }
        var tierNames = AdmittedPickaxes;
        // With the switch on, the stone pick is appended after the four tier names, so ReadTools
        // visits it last.
        return tierNames.Concat(new[] { "PickaxeStone" });
    }

    /// <summary>
    /// An empty name returns false without touching the db. Otherwise the result is true only when
    /// ObjectDB returns a live item prefab of that name.
    /// </summary>
    public bool IsKnownItem(string item)
    {
        return item.Length > 0 && db && db.GetItemPrefab(item);
    }

    /// <summary>
    /// A known output returns the stored list itself, already sorted by Id; an unknown output gets
    /// a fresh empty list.
    /// </summary>
    public IReadOnlyList<ProgressionRecipe> RecipesFor(string output)
    {
        return recipesByOutput.TryGetValue(output, out var list) ? list : new List<ProgressionRecipe>();
    }

    public IReadOnlyList<ProgressionSource> SourcesFor(string output)
    {
        return sourcesByOutput.TryGetValue(output, out var list) ? list : new List<ProgressionSource>();
    }

    /// <summary>
    /// Matches the exact skill string stored by ReadTools ("Axes" or "Pickaxes") with tier at least
    /// minTier, ordered by tier and then by item name. For example, minTier 2 drops tools of tier 0
    /// and 1.
    /// </summary>
    public IReadOnlyList<ProgressionTool> ToolsFor(string skill, int minTier)
    {
        return tools.Values
            .Where(t => t.Skill == skill && t.Tier >= minTier)
            .OrderBy(t => t.Tier)
            .ThenBy(t => t.Item, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Each Get lookup returns null for an unknown key.
    /// </summary>
    public ProgressionRecipe GetRecipe(string id)
    {
        return recipesById.TryGetValue(id, out var recipe) ? recipe : null;
    }

    public ProgressionSource GetSource(string id)
    {
        return sourcesById.TryGetValue(id, out var source) ? source : null;
    }

    public ProgressionTool GetTool(string item)
    {
        return tools.TryGetValue(item, out var tool) ? tool : null;
    }

    // Read-only structural dump for chat diagnostics and harness testing.
    // chainOnly restricts the dump to the transitive closure of tool items.
    internal string Dump(bool chainOnly, int maxChars = 200000)
    {
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        if (chainOnly)
        {
            // Breadth-first walk that starts from every tool item in ordinal order and follows
            // each input of each recipe producing the current item. The 600-item cap bounds the
            // walk on large catalogs.
            var queue = new Queue<string>(tools.Keys.OrderBy(x => x, StringComparer.Ordinal));
            while (queue.Count > 0 && wanted.Count < 600)
            {
                var item = queue.Dequeue();
                // The same item can be queued more than once; the failed Add skips the repeat, so
                // each item's recipes expand only once.
                if (!wanted.Add(item))
                {
                    continue;
                }
                if (recipesByOutput.TryGetValue(item, out var recipes))
                {
                    foreach (var recipe in recipes)
                    {
                        foreach (var input in recipe.Inputs)
                        {
                            queue.Enqueue(input.Item);
                        }
                    }
                }
            }
        }
        var builder = new System.Text.StringBuilder();
        // Header line with the table totals, so a truncated dump still shows the full counts.
        builder.Append("# catalog recipes=").Append(recipesById.Count).Append(" sources=").Append(sourcesById.Count)
            .Append(" tools=").Append(tools.Count).Append(" chainOnly=").Append(chainOnly).Append('\n');
        // One "T item|skill|tier" line per tool, grouped by skill and then ordered by tier.
        foreach (var tool in tools.Values.OrderBy(t => t.Skill, StringComparer.Ordinal)
                     .ThenBy(t => t.Tier).ThenBy(t => t.Item, StringComparer.Ordinal))
        {
            builder.Append("T ").Append(tool.Item).Append('|').Append(tool.Skill).Append('|').Append(tool.Tier).Append('\n');
        }
        // In chain mode, only sources whose output was reached by the walk are listed; the line
        // format is "S id|kind|output|skill|tier|origin".
        foreach (var source in sourcesById.Values.Where(x => !chainOnly || wanted.Contains(x.Output))
                     .OrderBy(x => x.Output, StringComparer.Ordinal).ThenBy(x => x.Id, StringComparer.Ordinal))
        {
            builder.Append("S ").Append(source.Id).Append('|').Append(source.Kind).Append('|').Append(source.Output)
                .Append('|').Append(source.ToolSkill).Append('|').Append(source.MinToolTier).Append('|')
                .Append(source.Origin).Append('\n');
        }
        // Recipe lines read "R id|kind|output*amount|station@level|item:amount,…", filtered the
        // same way as the sources.
        foreach (var recipe in recipesById.Values.Where(x => !chainOnly || wanted.Contains(x.Output))
                     .OrderBy(x => x.Output, StringComparer.Ordinal).ThenBy(x => x.Id, StringComparer.Ordinal))
        {
            var inputs = string.Join(",", recipe.Inputs.Select(i => i.Item + ":" + i.Amount));
            builder.Append("R ").Append(recipe.Id).Append('|').Append(recipe.Kind).Append('|').Append(recipe.Output)
                .Append('*').Append(recipe.OutputAmount).Append('|').Append(recipe.Station).Append('@')
                .Append(recipe.StationLevel).Append('|').Append(inputs).Append('\n');
        }
        // The cut at maxChars can land mid-line, and the marker is added after it, so the result
        // can exceed maxChars by the marker's length.
        if (builder.Length > maxChars)
        {
            builder.Length = maxChars;
            builder.Append("\n# truncated\n");
        }
        return builder.ToString();
    }

    // Every output item with at least one craft recipe, with its localized
    // display name. Smelt-only items do not appear.
    internal List<CraftNameEntry> CraftNameEntries()
    {
        var entries = new List<CraftNameEntry>(recipesByOutput.Count);
        // Ordinal key order keeps the list stable; an output that has both smelt and craft recipes
        // is still included.
        foreach (var pair in recipesByOutput.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (!pair.Value.Any(r => r.Kind == ProgressionRecipeKind.Craft))
            {
                continue;
            }
            entries.Add(new CraftNameEntry(pair.Key, DisplayName(pair.Key)));
        }
        return entries;
    }


    // Display text for one prefab name, with a fallback to the raw name.
    internal string DisplayName(string id)
    {
        try
        {
            // Station keys registered during the build ("cs:" for crafting stations, "sm:" for
            // smelters) resolve first.
            if (stationNames.TryGetValue(id, out var named))
            {
                return named;
            }
            // A "cs:" key not in the table is localized from the token after the prefix.
            if (id.StartsWith("cs:", StringComparison.Ordinal) && id.Length > 3 && Localization.instance != null)
            {
                return Localization.instance.Localize(id.Substring(3));
            }
            // Item prefabs are named from their shared item name token. A missing prefab, an empty
            // token or a missing Localization falls back to the raw id.
            var prefab = db ? db.GetItemPrefab(id) : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop && Localization.instance != null && drop.m_itemData.m_shared.m_name.Length > 0)
            {
                return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
            }
        }
        catch (Exception)
        {
            // Fall through to the raw prefab name below.
        }
        return id;
    }

    /// <summary>
    /// Returns the GameObject name of a drop, or an empty string for a null or destroyed drop;
    /// ReadRecipes and ReadSmelter treat an empty result as "skip".
    /// </summary>
    private static string Name(ItemDrop drop)
    {
        return drop ? drop.gameObject.name : "";
    }

    /// <summary>
    /// Recipes whose Valid is false are ignored, and so are repeat ids, so the first recipe added
    /// under an id wins. An accepted recipe is indexed both by id and under its output.
    /// </summary>
    private void AddRecipe(ProgressionRecipe recipe)
    {
        if (!recipe.Valid || recipesById.ContainsKey(recipe.Id))
        {
            return;
        }
        recipesById[recipe.Id] = recipe;
        if (!recipesByOutput.TryGetValue(recipe.Output, out var list))
        {
            recipesByOutput[recipe.Output] = list = new List<ProgressionRecipe>();
        }
        list.Add(recipe);
    }

    /// <summary>
    /// Turns each usable ObjectDB recipe into one or more catalog recipes with ids based on
    /// "craft:" plus the output name.
    /// </summary>
    private void ReadRecipes()
    {
        for (var i = 0; i < Math.Min(recipeCount, MaximumRecipes); i++)
        {
            var recipe = db.m_recipes[i];
            // Skips disabled or upgrade-only recipes, recipes without an item, and recipes with no
            // resources or more than 32.
            if (!recipe || !recipe.m_enabled || recipe.m_noCraftOnlyUpgrade || !recipe.m_item || recipe.m_resources == null || recipe.m_resources.Length == 0 || recipe.m_resources.Length > 32)
            {
                continue;
            }
            var output = Name(recipe.m_item);
            var data = recipe.m_item.m_itemData?.m_shared;
            // Quest items can appear in crafting tables without being a
            // normal inventory progression goal.
            if (output.Length == 0 || data == null || data.m_questItem)
            {
                continue;
            }
            // Items carrying any DLC tag are left out of the catalog.
            if (data.m_dlc != null && data.m_dlc.Length > 0)
            {
                continue;
            }
            if (recipe.m_amount < 1)
            {
                continue;
            }
            var station = "";
            var stationLevel = 0;
            // Only quality level 1 is read for the station, its level and the amounts, so upgrade
            // levels never enter the catalog.
            var requiredStation = recipe.GetRequiredStation(1);
            if (requiredStation)
            {
                // The station key is "cs:" plus the station's m_name token. Its display text is
                // stored once, localized when Localization exists.
                station = "cs:" + requiredStation.m_name;
                stationLevel = recipe.GetRequiredStationLevel(1);
                if (!stationNames.ContainsKey(station))
                {
                    stationNames[station] = Localization.instance != null ? Localization.instance.Localize(requiredStation.m_name) : requiredStation.m_name;
                }
            }
            // Keeps requirements that have an item, are not upgrade-only and need a positive
            // amount at level 1; if none remain, the recipe is skipped.
            var requirements = recipe.m_resources.Where(r => r != null && r.m_resItem && !r.m_upgraderResource
                && r.GetAmount(1) > 0).ToList();
            if (requirements.Count == 0)
            {
                continue;
            }
            var baseId = "craft:" + output;
            // A recipe that needs just one of its ingredients becomes one alternative per
            // ingredient. For example, accepting A or B yields "craft:X#A" and "craft:X#B", each
            // with a single input.
            if (recipe.m_requireOnlyOneIngredient)
            {
                foreach (var requirement in requirements.OrderBy(r => Name(r.m_resItem), StringComparer.Ordinal))
                {
                    AddRecipe(new ProgressionRecipe
                    {
                        Id = baseId + "#" + Name(requirement.m_resItem),
                        Output = output,
                        OutputAmount = recipe.m_amount,
                        Station = station,
                        StationLevel = stationLevel,
                        Inputs = new List<ProgressionIngredient>
                        {
                            new ProgressionIngredient(Name(requirement.m_resItem), requirement.GetAmount(1))
                        },
                    });
                }
                continue;
            }
            // Repeated entries for one item are merged and summed, so A:2 and A:3 become a single
            // A:5 input; inputs are listed in ordinal order.
            var inputs = requirements.GroupBy(r => Name(r.m_resItem))
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new ProgressionIngredient(g.Key, g.Sum(r => r.GetAmount(1))))
                .ToList();
            // Further normal recipes for the same output get numbered ids, so a second recipe for
            // X becomes "craft:X#2" and a third "craft:X#3", and all of them survive.
            var id = baseId;
            var serial = 2;
            while (recipesById.ContainsKey(id))
            {
                id = baseId + "#" + serial;
                serial++;
            }
            AddRecipe(new ProgressionRecipe { Id = id, Output = output, OutputAmount = recipe.m_amount, Station = station, StationLevel = stationLevel, Inputs = inputs });
        }
    }

    /// <summary>
    /// Admits named tools that exist in ObjectDB, are not quest items, carry the matching skill
    /// type and deal positive chop or pickaxe damage. The tier is the item's m_toolTier, floored at
    /// 0.
    /// </summary>
    private void ReadTools()
    {
        // The pickaxe part depends on the ore switch, which is why the cache key includes it.
        var names = AdmittedAxes.Concat(AdmittedPickaxeNames());
        foreach (var name in names)
        {
            var prefab = db.GetItemPrefab(name);
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop)
            {
                continue;
            }
            var data = drop.m_itemData.m_shared;
            var axe = AdmittedAxes.Contains(name);
            // The XP gain goes to the tool's own m_skillType.
            // Axes are Axes; pickaxes are Pickaxes. A trimmed or odd
            // serialized tool does not qualify.
            if (data.m_questItem || data.m_skillType != (axe ? Skills.SkillType.Axes : Skills.SkillType.Pickaxes))
            {
                continue;
            }
            if (axe ? data.m_damages.m_chop <= 0 : data.m_damages.m_pickaxe <= 0)
            {
                continue;
            }
            // A name listed twice overwrites the earlier entry, so each item appears at most once.
            tools[name] = new ProgressionTool(name, data.m_skillType.ToString(), Math.Max(0, data.m_toolTier), true);
        }
    }

    /// <summary>
    /// Sources are deduplicated by an id built from kind, optional skill, tier and output. For
    /// example, ToolHarvest, "Pickaxes", tier 2 and output X give "src:ToolHarvest:Pickaxes:2:X",
    /// while a Pickup of X gives "src:Pickup:0:X".
    /// </summary>
    private void AddSource(ProgressionSourceKind kind, string skill, int tier, string output, string origin)
    {
        if (output.Length == 0)
        {
            return;
        }
        var id = "src:" + kind + ":" + (skill.Length > 0 ? skill + ":" : "") + tier + ":" + output;
        // A repeated source only gains another origin name.
        if (sourcesById.ContainsKey(id))
        {
            NoteOrigin(id, origin);
            return;
        }
        // The id keeps the raw tier, while MinToolTier is clamped to at least 0.
        var source = new ProgressionSource
        {
            Id = id,
            Kind = kind,
            Output = output,
            ToolSkill = skill,
            MinToolTier = Math.Max(0, tier),
        };
        // An invalid source is neither stored nor given origins.
        if (!source.Valid)
        {
            return;
        }
        sourcesById[id] = source;
        NoteOrigin(id, origin);
        if (!sourcesByOutput.TryGetValue(output, out var list))
        {
            sourcesByOutput[output] = list = new List<ProgressionSource>();
        }
        list.Add(source);
    }

    /// <summary>
    /// Collects the prefab names a source was found on, in ordinal order. Empty names and names
    /// longer than 64 characters are ignored.
    /// </summary>
    private void NoteOrigin(string id, string origin)
    {
        if (origin.Length == 0 || origin.Length > 64)
        {
            return;
        }
        if (!origins.TryGetValue(id, out var set))
        {
            origins[id] = set = new SortedSet<string>(StringComparer.Ordinal);
        }
        // Once eight names are held, later ones are dropped even if they would sort earlier.
        if (set.Count < 8)
        {
            set.Add(origin);
        }
    }

    /// <summary>
    /// Tables that are missing, have more than 128 entries, or have no drop chance or no maximum
    /// drop count are skipped as a whole.
    /// </summary>
    private void AddTable(DropTable table, ProgressionSourceKind kind, string skill, int tier, string origin)
    {
        if (table == null || table.m_drops == null || table.m_drops.Count > 128 || table.m_dropChance <= 0 || table.m_dropMax <= 0)
        {
            return;
        }
        foreach (var drop in table.m_drops)
        {
            // Each entry must have an ItemDrop item, positive weight and positive maximum stack to
            // become a source.
            if (drop.m_item && drop.m_weight > 0 && drop.m_stackMax > 0 && drop.m_item.GetComponent<ItemDrop>())
            {
                AddSource(kind, skill, tier, drop.m_item.name, origin);
            }
        }
    }

    /// <summary>
    /// Follows a tree's log chain and records each log's destroy drops as Axes harvest at the
    /// highest tier seen so far. For example, tree tier 2, log tier 1 and sub-log tier 3 record
    /// drops at tier 2 and then at tier 3.
    /// </summary>
    private void AddLogs(GameObject logPrefab, int tier, int depth, string origin)
    {
        if (!logPrefab || depth >= MaximumLogDepth)
        {
            return;
        }
        var log = logPrefab.GetComponent<TreeLog>();
        if (!log)
        {
            return;
        }
        var exchangeTier = Math.Max(tier, log.m_minToolTier);
        AddTable(log.m_dropWhenDestroyed, ProgressionSourceKind.ToolHarvest, "Axes", exchangeTier, origin);
        AddLogs(log.m_subLogPrefab, exchangeTier, depth + 1, origin);
    }

    /// <summary>
    /// Scans the scene prefabs once and turns rocks, trees, logs, tree-type destructibles,
    /// pickables and creature drops into sources. Smelters are collected during the scan and read
    /// afterwards.
    /// </summary>
    private void ReadPrefabs()
    {
        // Sorted so the keep-one choice is deterministic.
        var smelters = new SortedDictionary<string, Smelter>(StringComparer.Ordinal);
        for (var i = 0; i < Math.Min(prefabCount, MaximumPrefabs); i++)
        {
            var prefab = scene.m_prefabs[i];
            if (!prefab)
            {
                continue;
            }
            // MineRock and MineRock5 are both recorded as Pickaxes harvest, each at its own
            // minimum tool tier.
            var rock = prefab.GetComponent<MineRock>();
            if (rock)
            {
                AddTable(rock.m_dropItems, ProgressionSourceKind.ToolHarvest, "Pickaxes", rock.m_minToolTier, prefab.name);
            }
            var rock5 = prefab.GetComponent<MineRock5>();
            if (rock5)
            {
                AddTable(rock5.m_dropItems, ProgressionSourceKind.ToolHarvest, "Pickaxes", rock5.m_minToolTier, prefab.name);
            }
            var tree = prefab.GetComponent<TreeBase>();
            if (tree)
            {
                AddTable(tree.m_dropWhenDestroyed, ProgressionSourceKind.ToolHarvest, "Axes", tree.m_minToolTier, prefab.name);
                AddLogs(tree.m_logPrefab, tree.m_minToolTier, 0, prefab.name);
            }
            // Log prefabs are also read directly at their own tier, so a drop may appear under
            // more than one tier id from here and from AddLogs.
            var log = prefab.GetComponent<TreeLog>();
            if (log)
            {
                AddTable(log.m_dropWhenDestroyed, ProgressionSourceKind.ToolHarvest, "Axes", log.m_minToolTier, prefab.name);
            }
            // Only tree-type destructibles count, and their drops come from a DropOnDestroyed
            // component on the same prefab.
            var destructible = prefab.GetComponent<Destructible>();
            if (destructible && destructible.m_destructibleType == DestructibleType.Tree)
            {
                var dropDestroyed = prefab.GetComponent<DropOnDestroyed>();
                if (dropDestroyed)
                {
                    AddTable(dropDestroyed.m_dropWhenDestroyed, ProgressionSourceKind.ToolHarvest, "Axes", destructible.m_minToolTier, prefab.name);
                }
            }
            // Pickups need no tool, so they carry no skill and tier 0.
            var pickable = prefab.GetComponent<Pickable>();
            if (pickable && pickable.m_itemPrefab && pickable.m_itemPrefab.GetComponent<ItemDrop>())
            {
                AddSource(ProgressionSourceKind.Pickup, "", 0, pickable.m_itemPrefab.name, prefab.name);
            }
            // Each creature drop with a positive chance and an ItemDrop prefab becomes a source.
            var drop = prefab.GetComponent<CharacterDrop>();
            if (drop && drop.m_drops != null)
            {
                foreach (var entry in drop.m_drops)
                {
                    if (entry != null && entry.m_prefab && entry.m_chance > 0 && entry.m_prefab.GetComponent<ItemDrop>())
                    {
                        AddSource(ProgressionSourceKind.CreatureDrop, "", 0, entry.m_prefab.name, prefab.name);
                    }
                }
            }
            // Only the first smelter under each prefab name is kept.
            var smelter = prefab.GetComponent<Smelter>();
            if (smelter && !smelters.ContainsKey(prefab.name))
            {
                smelters[prefab.name] = smelter;
            }
        }
        // Reading smelters in ordinal name order fixes which recipe wins when smelt ids collide.
        foreach (var smelterPair in smelters)
        {
            ReadSmelter(smelterPair.Key, smelterPair.Value);
        }
    }

    /// <summary>
    /// Registers the smelter as station "sm:" plus its prefab name, and turns each conversion into
    /// a one-to-one smelt recipe.
    /// </summary>
    private void ReadSmelter(string prefabName, Smelter smelter)
    {
        if (smelter.m_conversion == null || smelter.m_conversion.Count > 128)
        {
            return;
        }
        var station = "sm:" + prefabName;
        // The display text is localized from m_name when possible, and falls back to the prefab
        // name otherwise.
        stationNames[station] = Localization.instance != null && smelter.m_name.Length > 0
            ? Localization.instance.Localize(smelter.m_name) : prefabName;
        var fuel = Name(smelter.m_fuelItem);
        foreach (var conversion in smelter.m_conversion)
        {
            if (conversion == null || !conversion.m_from || !conversion.m_to)
            {
                continue;
            }
            // Example: conversion A>B in smelter P, with fuel F at 2 per product, gives inputs A:1
            // and F:2 and the id "smelt:P:A>B".
            var inputs = new List<ProgressionIngredient> { new ProgressionIngredient(Name(conversion.m_from), 1) };
            if (fuel.Length > 0 && smelter.m_fuelPerProduct > 0)
            {
                inputs.Add(new ProgressionIngredient(fuel, smelter.m_fuelPerProduct));
            }
            AddRecipe(new ProgressionRecipe
            {
                Id = "smelt:" + prefabName + ":" + Name(conversion.m_from) + ">" + Name(conversion.m_to),
                Kind = ProgressionRecipeKind.Smelt,
                Output = Name(conversion.m_to),
                OutputAmount = 1,
                Station = station,
                StationLevel = 0,
                Inputs = inputs,
            });
        }
    }

    private readonly ObjectDB db;
    private readonly ZNetScene scene;
    /// <summary>
    /// Build-time cache key values, compared by Current() against the live game state.
    /// </summary>
    private readonly int recipeCount;
    private readonly int prefabCount;
    private readonly bool oreEnabled;
    /// <summary>
    /// Outputs mapped to their recipes; each list is sorted by Id at the end of construction.
    /// </summary>
    private readonly Dictionary<string, List<ProgressionRecipe>> recipesByOutput = new Dictionary<string, List<ProgressionRecipe>>(StringComparer.Ordinal);
    private readonly Dictionary<string, ProgressionRecipe> recipesById = new Dictionary<string, ProgressionRecipe>(StringComparer.Ordinal);
    private readonly Dictionary<string, List<ProgressionSource>> sourcesByOutput = new Dictionary<string, List<ProgressionSource>>(StringComparer.Ordinal);
    private readonly Dictionary<string, ProgressionSource> sourcesById = new Dictionary<string, ProgressionSource>(StringComparer.Ordinal);
    private readonly Dictionary<string, ProgressionTool> tools = new Dictionary<string, ProgressionTool>(StringComparer.Ordinal);
    /// <summary>
    /// Origin prefab names per source id; the constructor folds them into each source's Origin
    /// text.
    /// </summary>
    private readonly Dictionary<string, SortedSet<string>> origins = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
    /// <summary>
    /// Display text per station key, covering both "cs:" and "sm:" keys.
    /// </summary>
    private readonly Dictionary<string, string> stationNames = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Static, so it outlives a failed build that set the cached instance to null.
    /// </summary>
    private static string failure = "";
}
