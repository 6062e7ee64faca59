namespace Altarex.Valheim.LivingCompanion.Core;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Decides what to set down at the home chest from the companion's pack.
/// </summary>
public static class GuardianTriage
{
    /// <summary>
    /// The deposit list from the pack contents: items the catalog does not know or lists as Material,
    /// excluding the kept ids, largest stacks first, ordinal tie-break so the order repeats.
    /// </summary>
    public static List<Deposit> DepositList(IReadOnlyDictionary<string, int> inventory,
        IReadinessItemCatalog? items, ISet<string>? keep, int maxStacks = 40)
    {
        // Keys are ordinal. When the catalog lists an id twice, the first role wins.
        var roles = new Dictionary<string, ReadinessItemRole>(System.StringComparer.Ordinal);
        if (items != null)
        {
            foreach (var it in items.Items)
            {
                // Entries with an empty id are ignored.
                if (it != null && it.Id.Length > 0 && !roles.ContainsKey(it.Id))
                {
                    roles[it.Id] = it.Role;
                }
            }
        }

        var list = new List<Deposit>();
        // Largest stacks come first and ties go by ordinal id, so the same pack always gives the
        // same order.
        foreach (var kv in inventory.OrderByDescending(p => p.Value).ThenBy(p => p.Key, System.StringComparer.Ordinal))
        {
            // Empty or negative stacks and kept ids are never deposited.
            if (kv.Value <= 0 || keep != null && keep.Contains(kv.Key))
            {
                continue;
            }

            // Ids the catalog does not know are deposited. Known ones are deposited only when they
            // are Material.
            if (roles.TryGetValue(kv.Key, out var role) && role != ReadinessItemRole.Material)
            {
                continue;
            }

            list.Add(new Deposit { Item = kv.Key, Amount = kv.Value });
            // The cap is checked after adding, so for a positive cap the list holds at most
            // maxStacks entries.
            if (list.Count >= maxStacks)
            {
                break;
            }
        }

        return list;
    }

    public sealed class Deposit
    {
        public string Item = "";

        public int Amount;
    }
}
