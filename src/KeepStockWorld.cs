using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

// The keep-stock state and the world reads behind it: the saved book, the phrase resolvers, the
// recipe plans. Recipes come from the ObjectDB catalog - its chain-craft eligibility rule,
// one rule - not from a second list in this mod.
internal static class KeepStockWorld
{
    /// <summary>
    /// The ZDO key of the saved book. Changing it leaves existing saved orders unread.
    /// </summary>
    internal const string StateKey = "lc_keepstock_v1";
    /// <summary>
    /// Recipes with more resources than this are rejected by CraftRecipe.
    /// </summary>
    private const int MaxInputs = 32;
    // Only these three cooking stations are read for a keep-stock cook order; a product of a
    // different station is not a keep-stock job.
    private static readonly string[] CookStations = { "piece_cookingstation", "piece_cookingstation_iron", "piece_oven" };

    internal static bool Load(CompanionHumanoid body, out KeepStockBook book)
    {
        book = new KeepStockBook();
        ZNetView view = body != null ? body.GetComponent<ZNetView>() : null;
        // With no valid view the result is true with an empty book. It is false only when the
        // saved text fails to decode.
        return view == null || !view.IsValid()
            || KeepStockCodec.TryDecode(view.GetZDO().GetString(StateKey, ""), out book);
    }

    internal static bool Save(CompanionHumanoid body, KeepStockBook book, out string reason)
    {
        reason = "";
        ZNetView view = body != null ? body.GetComponent<ZNetView>() : null;
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            reason = "not the owner of the companion";
            return false;
        }
        string text = KeepStockCodec.Encode(book);
        view.GetZDO().Set(StateKey, text);
        // A read-back mismatch reports failure even though Set ran.
        if (view.GetZDO().GetString(StateKey, "") != text)
        {
            reason = "the saved text did not read back";
            return false;
        }
        return true;
    }

    // The game's own name of an item; the prefab when it has none.
    internal static string DisplayName(string prefab)
    {
        try
        {
            GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
            if (drop && drop.m_itemData?.m_shared != null && Localization.instance != null)
            {
                return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
            }
        }
        catch (Exception) { }
        return prefab;
    }

    // The recipe behind a craft order, under the same rule for every caller: nothing when the
    // catalog is not ready or the item is not worked by a craft order.
    internal static Recipe CraftRecipe(string item)
    {
        ObjectDB db = ObjectDB.instance;
        GameObject go = db ? db.GetItemPrefab(item) : null;
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        Recipe recipe = drop ? db.GetRecipe(drop.m_itemData) : null;
        // Rejected: disabled, upgrade-only or one-of-ingredient recipes, a product other than the
        // item, and a missing, empty, oversized or null-holding resource list.
        if (!recipe || !recipe.m_enabled || recipe.m_noCraftOnlyUpgrade || recipe.m_requireOnlyOneIngredient
            || !recipe.m_item || recipe.m_item.gameObject.name != item
            || recipe.m_resources == null || recipe.m_resources.Length == 0 || recipe.m_resources.Length > MaxInputs
            || recipe.m_resources.Any(r => r == null))
        {
            return null;
        }
        ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData?.m_shared;
        // Quest items, items with a DLC tag and items outside the chain-craft rule are not
        // keep-stock crafts.
        if (shared == null || shared.m_questItem || shared.m_dlc.Length > 0
            || !EconomyRules.ChainCraft(item))
        {
            return null;
        }
        return recipe;
    }

    // The crafting plan of one item at its home: what the loop needs to judge a crafting line -
    // the ingredients, the station and whether that station is usable (finished, close enough,
    // accessible). Cooking options are passed in, as the caller already has them.
    // A craft gets a plan of its own recipe; a cook gets a plan of one ingredient, from a
    // matching cooking option (ready) or from one of the three known stations' conversion
    // tables (not ready). Anything else is not a keep-stock recipe.
    internal static KeepStockRecipe RecipeAtHome(string item, KeepStockMethod method, Vector3 home,
        float radius, IReadOnlyList<CookingFoodOption> cookOptions)
    {
        if (method == KeepStockMethod.Craft)
        {
            Recipe recipe = CraftRecipe(item);
            if (recipe == null)
            {
                return null;
            }
            KeepStockRecipe plan = new()
            {
                Method = KeepStockMethod.Craft,
                Output = item,
                Yield = Math.Max(1, recipe.m_amount)
            };
            Dictionary<string, int> inputs = new(StringComparer.Ordinal);
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                // Upgrade-only resources are skipped, and amounts are taken at quality 1.
                // Non-positive amounts are dropped.
                if (!requirement.m_resItem || requirement.m_upgraderResource)
                {
                    continue;
                }
                string prefab = requirement.m_resItem.gameObject.name;
                int amount = requirement.GetAmount(1);
                if (amount <= 0)
                {
                    continue;
                }
                // A prefab listed twice is summed into one input.
                inputs[prefab] = (inputs.TryGetValue(prefab, out int has) ? has : 0) + amount;
            }
            // Inputs are added in ordinal key order, so the same recipe always gives the same
            // plan.
            foreach (KeyValuePair<string, int> pair in inputs.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                plan.Inputs.Add(pair);
            }
            CraftingStation required = recipe.GetRequiredStation(1);
            // A recipe needing no station is always ready.
            if (!required)
            {
                plan.StationReady = true;
                return plan;
            }
            plan.Station = Localization.instance != null
                ? Localization.instance.Localize(required.m_name) : required.m_name;
            // The nearest station of that name within radius of home, not of the companion.
            CraftingStation at = CraftingStation.FindClosestStationInRange(required.m_name, home, radius);
            // Ready means not an upgrader, has a craft tab, is at or above the required level, and
            // is accessible at its position.
            plan.StationReady = at && !at.m_upgrader && at.m_hasCraftTab
                && at.GetLevel(true) >= recipe.GetRequiredStationLevel(1)
                && PrivateArea.CheckAccess(at.transform.position, 0f, false, false);
            return plan;
        }
        if (method == KeepStockMethod.Cook)
        {
            foreach (CookingFoodOption option in cookOptions)
            {
                // Only single-input options qualify. The plan is one input per output with yield
                // 1, whatever the option's amounts.
                if (option.Output != item || option.Inputs.Count != 1)
                {
                    continue;
                }
                return new KeepStockRecipe
                {
                    Method = KeepStockMethod.Cook,
                    Output = item,
                    Yield = 1,
                    Station = CookStationName(),
                    StationReady = true,
                    Inputs = { new KeyValuePair<string, int>(option.Inputs[0].Key, 1) }
                };
            }
            // The fallback names the ingredient from a station's table, but StationReady stays
            // false.
            string from = CookInput(item);
            if (from.Length == 0)
            {
                return null;
            }
            return new KeepStockRecipe
            {
                Method = KeepStockMethod.Cook,
                Output = item,
                Yield = 1,
                Station = CookStationName(),
                StationReady = false,
                Inputs = { new KeyValuePair<string, int>(from, 1) }
            };
        }
        return null;
    }

    // The name of the first known cooking station, as a cook plan names its station.
    private static string CookStationName()
    {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(CookStations[0]) : null;
        Piece piece = go ? go.GetComponent<Piece>() : null;
        return piece && Localization.instance != null
            ? Localization.instance.Localize(piece.m_name) : CookStations[0];
    }

    // The ingredient a cooking station converts into the output (any of the three known
    // stations), by the station's own conversion table; "" when none does.
    private static string CookInput(string output)
    {
        if (ZNetScene.instance == null)
        {
            return "";
        }
        foreach (string name in CookStations)
        {
            GameObject go = ZNetScene.instance.GetPrefab(name);
            CookingStation station = go ? go.GetComponent<CookingStation>() : null;
            if (station == null || station.m_conversion == null)
            {
                continue;
            }
            foreach (CookingStation.ItemConversion conversion in station.m_conversion)
            {
                if (conversion != null && conversion.m_from && conversion.m_to
                    && conversion.m_to.gameObject.name == output)
                {
                    // The first match wins, in CookStations order.
                    return conversion.m_from.gameObject.name;
                }
            }
        }
        return "";
    }

    // A product of a fermenter (ItemConversion pairs of the fermenter prefabs in the scene), its
    // own path: Fermenter is a different conversion table.
    internal static bool FermenterOutput(string spoken, out string name)
    {
        name = "";
        if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null)
        {
            return false;
        }
        List<CraftNameEntry> outputs = new();
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            Fermenter fermenter = prefab ? prefab.GetComponent<Fermenter>() : null;
            if (fermenter == null || fermenter.m_conversion == null)
            {
                continue;
            }
            foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
            {
                // seen keeps an output shared by several fermenters from being listed twice.
                if (conversion != null && conversion.m_to && seen.Add(conversion.m_to.gameObject.name))
                {
                    outputs.Add(new CraftNameEntry(conversion.m_to.gameObject.name,
                        DisplayName(conversion.m_to.gameObject.name)));
                }
            }
        }
        CraftNameMatch match = CraftNameResolver.Resolve(spoken, outputs);
        if (match.Status == CraftNameStatus.None)
        {
            return false;
        }
        // A unique match returns the display name. An ambiguous one returns the spoken text
        // unchanged.
        name = match.Status == CraftNameStatus.Unique ? DisplayName(match.Prefab) : spoken;
        return true;
    }

    // One spoken name read: a cook product of a cooking station, else a craft of the ObjectDB,
    // then a fermenter product. Unsupported is a named craft without an eligible recipe.
    internal enum Resolution : byte { None, Unique, Ambiguous, Fermenter, Unsupported }

    internal static Resolution Resolve(string spoken, out string prefab, out KeepStockMethod method,
        out string options)
    {
        prefab = "";
        method = KeepStockMethod.None;
        options = "";
        // A unique cooking match wins over any craft match.
        if (CompanionCooking.TryResolveOutput(spoken, out string cooked, out bool cookAmbiguous,
                out string cookOptions) && cooked.Length > 0)
        {
            prefab = cooked;
            method = KeepStockMethod.Cook;
            return Resolution.Unique;
        }
        ObjectDbRecipeCatalog catalog = ObjectDbRecipeCatalog.Current();
        CraftNameMatch craft = catalog != null
            ? CraftNameResolver.Resolve(spoken, catalog.CraftNameEntries())
            : new CraftNameMatch();
        if (craft.Status == CraftNameStatus.Unique)
        {
            prefab = craft.Prefab;
            method = KeepStockMethod.Craft;
            // A uniquely named craft without an eligible recipe is Unsupported, not None.
            return CraftRecipe(craft.Prefab) == null ? Resolution.Unsupported : Resolution.Unique;
        }
        if (craft.Status == CraftNameStatus.Ambiguous)
        {
            options = string.Join("; ", craft.Options.Select(o => o.Display.Length > 0 ? o.Display : o.Prefab))
                + (craft.TotalMatches > craft.Options.Count ? $"; +{craft.TotalMatches - craft.Options.Count}" : "");
            if (cookAmbiguous && cookOptions.Length > 0)
            {
                options += "; " + cookOptions;
            }
            return Resolution.Ambiguous;
        }
        // Cooking ambiguity is reported alone only when the craft names matched nothing.
        if (cookAmbiguous)
        {
            options = cookOptions;
            return Resolution.Ambiguous;
        }
        if (FermenterOutput(spoken, out string brewed))
        {
            prefab = brewed;
            // method stays None for a fermenter product.
            return Resolution.Fermenter;
        }
        return Resolution.None;
    }
}
