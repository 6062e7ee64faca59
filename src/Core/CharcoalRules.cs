/*
 * Pure rules for charcoal work: choosing which wood to burn, sizing a kiln load and timing it,
 * deciding when to go back for the coal, and planning the coal needed before smelting. None of the
 * methods keep state; each takes counts, specs and observations and returns a value or a plan.
 * ChooseInput picks an input, PlanFeed sizes a load of it, NewTicket and Extend time that load,
 * and ReturnReason reads the timed ticket. PlanChain and CharcoalChainPlan.Stages describe the
 * whole chain from wood to bars.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;
using System.Linq;

public static class CharcoalRules
{
    /// <summary>
    /// Returns the kiln input that converts to output, or an empty string when the kiln is null or
    /// unsupported, or has no usable input for that output. The available callback reports the
    /// stock of an item.
    /// </summary>
    public static string ChooseInput(
        SmelterSpec kiln,
        string output,
        Func<string, int> available,
        bool allowRefined)
    {
        if (kiln == null || !kiln.Supported || string.IsNullOrEmpty(output))
        {
            return "";
        }

        var candidates = new List<string>();
        foreach (var pair in kiln.Conversions)
        {
            if (pair.Value == output && !candidates.Contains(pair.Key))
            {
                candidates.Add(pair.Key);
            }
        }

        if (candidates.Count == 0)
        {
            return "";
        }

        // Refined woods are dropped unless allowRefined is set; plain wood and any unlisted input
        // always pass.
        var usable = candidates
            .Where(item => allowRefined || IsPlainWood(item) || !IsRefinedWood(item))
            .ToList();
        if (usable.Count == 0)
        {
            return "";
        }

        // Plain wood sorts first, then unlisted inputs, then refined woods, with ordinal name
        // order breaking ties so the order is stable.
        usable.Sort((a, b) =>
        {
            var rank = Rank(a).CompareTo(Rank(b));
            return rank != 0 ? rank : string.CompareOrdinal(a, b);
        });

        var best = "";
        var bestStock = 0;
        // Stock outweighs rank, because a later item wins only with strictly more stock. Wood with
        // 3 and FineWood with 10 gives FineWood, while equal stock keeps Wood.
        foreach (var item in usable)
        {
            var stock = Math.Max(0, available(item));
            if (stock > bestStock)
            {
                best = item;
                bestStock = stock;
            }
        }

        // When no item has positive stock, the best-ranked usable input is returned rather than an
        // empty string.
        return best.Length > 0 ? best : usable[0];
    }

    public static bool IsPlainWood(string item)
    {
        return item == "Wood";
    }

    public static bool IsRefinedWood(string item)
    {
        return item == "FineWood" || item == "RoundLog"
               || item == "ElderBark" || item == "YggdrasilWood";
    }

    private static int Rank(string item)
    {
        return IsPlainWood(item) ? 0 : IsRefinedWood(item) ? 2 : 1;
    }

    /// <summary>
    /// Sizes one kiln load and its burn time. Otherwise it sets Refusal to the first failed check,
    /// in this order: unsupported kiln or invalid observation, input not converted, nothing wanted,
    /// no unprotected stock, full kiln.
    /// </summary>
    public static CharcoalFeedPlan PlanFeed(
        SmelterSpec kiln,
        SmelterObservation obs,
        string input,
        int wanted,
        int held,
        int protectedUnits)
    {
        var plan = new CharcoalFeedPlan {Input = input ?? ""};
        if (kiln == null || !kiln.Supported || !obs.Valid)
        {
            plan.Refusal = CharcoalFeedRefusal.Unsupported;
            return plan;
        }

        if (string.IsNullOrEmpty(input) || !kiln.Converts(input))
        {
            plan.Refusal = CharcoalFeedRefusal.NotConvertible;
            return plan;
        }

        if (wanted < 1)
        {
            plan.Refusal = CharcoalFeedRefusal.NothingWanted;
            return plan;
        }

        // Protected units are never fed, and a negative protected count counts as zero. Holding
        // only protected wood gives ProtectedInput; holding none gives NoInput.
        var ownHeld = Math.Max(0, held - Math.Max(0, protectedUnits));
        if (ownHeld < 1)
        {
            plan.Refusal = held > 0
                ? CharcoalFeedRefusal.ProtectedInput
                : CharcoalFeedRefusal.NoInput;
            return plan;
        }

        var room = kiln.MaxOre - obs.Queued;
        if (room < 1)
        {
            plan.Refusal = CharcoalFeedRefusal.KilnFull;
            return plan;
        }

        plan.Units = Math.Min(Math.Min(Math.Min(wanted, ownHeld), room), 24);
        // Seconds covers the queue already in the kiln plus this load: 4 queued and 10 fed at 30
        // each gives 420.
        plan.Seconds = (obs.Queued + plan.Units) * kiln.SecPerProduct;
        return plan;
    }

    /// <summary>
    /// Opens a ticket whose units start only after the existing queue drains. With now 100, 2
    /// queued, 30 per product and 5 units, FedAt is 160 and ReadyAt is 310.
    /// </summary>
    public static KilnTicket NewTicket(
        string key,
        SmelterSpec kiln,
        SmelterObservation obs,
        string input,
        int units,
        double now)
    {
        var queueEnds = now + Math.Max(0, obs.Queued) * (double)kiln.SecPerProduct;
        return new KilnTicket
        {
            Key = key ?? "",
            Prefab = kiln.Prefab,
            Input = input ?? "",
            Outstanding = units,
            FedAt = queueEnds,
            ReadyAt = queueEnds + units * (double)kiln.SecPerProduct,
            SecPerProduct = kiln.SecPerProduct,
        };
    }

    public static void Extend(KilnTicket ticket, SmelterSpec kiln, int units)
    {
        // Added units are timed after the later of ReadyAt and FedAt, without looking at the
        // current clock.
        ticket.Outstanding += units;
        ticket.ReadyAt = Math.Max(ticket.ReadyAt, ticket.FedAt)
                         + units * (double)kiln.SecPerProduct;
    }

    /// <summary>
    /// Checks in this order: a null or closed ticket, the predicted finish plus a 3 second margin,
    /// an observed empty queue after FedAt, and, only when idle, partial progress.
    /// </summary>
    public static CharcoalReturn ReturnReason(
        KilnTicket ticket,
        double now,
        bool idle,
        in CharcoalKilnFacts kiln)
    {
        if (ticket == null || !ticket.Open)
        {
            return CharcoalReturn.None;
        }

        if (now >= ticket.ReadyAt + 3.0)
        {
            return CharcoalReturn.Ready;
        }

        if (kiln.Found
            && kiln.Obs.Valid
            && kiln.Obs.Queued == 0
            && now > ticket.FedAt)
        {
            return CharcoalReturn.Verified;
        }

        if (idle)
        {
            var done = ticket.Produced(now);
            // An idle return needs at least 5 products, or all outstanding ones if there are
            // fewer, either by predicted time or by items lying at the kiln. With 3 outstanding
            // the threshold is 3; with 20 it is 5.
            if (done >= Math.Min(5, ticket.Outstanding) && done > 0)
            {
                return CharcoalReturn.IdlePartial;
            }

            if (kiln.Lying >= Math.Min(5, ticket.Outstanding) && kiln.Lying > 0)
            {
                return CharcoalReturn.IdlePartial;
            }
        }

        return CharcoalReturn.None;
    }

    /// <summary>
    /// Wood to gather for one batch is the target minus unprotected stock, capped at MaxOre or 24
    /// and at pack capacity. ToProduce 30, 8 held, 2 protected, MaxOre 25 and capacity 15 gives 15.
    /// </summary>
    public static int GatherUnits(
        CharcoalOrder order,
        SmelterSpec kiln,
        int held,
        int protectedUnits,
        in GoalCarryFacts carry)
    {
        var need = order.ToProduce - Math.Max(0, held - Math.Max(0, protectedUnits));
        if (need < 1)
        {
            return 0;
        }

        var batch = Math.Max(1, Math.Min(kiln.MaxOre, 24));
        return Math.Max(0, Math.Min(Math.Min(need, batch),
            GoalLoopRules.Capacity(in carry)));
    }

    public static bool HasRoomFor(in GoalCarryFacts carry, int units)
    {
        return units <= 0 || GoalLoopRules.Capacity(in carry) >= units;
    }

    /// <summary>
    /// Picks the nearest usable chest that has a put right, free space, a key and a non-NaN
    /// distance. Ties go to more free space, then to ordinal key order. Free only has to be
    /// positive.
    /// </summary>
    public static CharcoalChest ChooseStoreChest(
        IReadOnlyList<CharcoalChest> chests,
        int units)
    {
        return chests == null || units < 1
            ? null
            : chests.Where(
                    c => c != null
                         && c.Usable
                         && c.PutRight
                         && c.Free > 0
                         && c.Key.Length > 0
                         && !float.IsNaN(c.Distance))
                .OrderBy(c => c.Distance)
                .ThenByDescending(c => c.Free)
                .ThenBy(c => c.Key, StringComparer.Ordinal)
                .FirstOrDefault();
    }

    /// <summary>
    /// Splits a coal need between unprotected pack stock and chests with a take right. Why explains
    /// an empty result and is cleared once anything is taken.
    /// </summary>
    public static CharcoalFuelPlan PlanFuel(
        int need,
        int packHeld,
        int packProtected,
        in GoalCarryFacts carry,
        IReadOnlyList<CharcoalChest> chests)
    {
        var plan = new CharcoalFuelPlan();
        if (need < 1)
        {
            plan.Why = "nothing needed";
            return plan;
        }

        plan.FromPack = Math.Min(need, Math.Max(0, packHeld - Math.Max(0, packProtected)));
        var deficit = need - plan.FromPack;
        plan.Missing = deficit;
        if (deficit < 1)
        {
            plan.Why = "the pack has it";
            return plan;
        }

        var carryView = carry;
        carryView.FreeSlots = Math.Max(0, carry.FreeSlots - 2);
        var room = GoalLoopRules.Capacity(in carryView);
        if (room < 1)
        {
            plan.Why = "no room in the pack";
            return plan;
        }

        // One trip takes at most 40, and no more than the room; any shortfall from these caps
        // stays in Missing.
        var remaining = Math.Min(Math.Min(deficit, 40), room);
        if (chests != null)
        {
            // Chests with NaN distance sort last instead of being skipped. Need 50 with 12 held
            // and 2 protected takes 10 from the pack. With room 30, a chest of 20 reserving 5
            // gives 15 and the next chest gives 15, leaving Missing at 10.
            foreach (
                var chest in chests
                    .Where(c => c != null && c.Usable && c.TakeRight && c.Key.Length > 0)
                    .OrderBy(c => float.IsNaN(c.Distance) ? float.MaxValue : c.Distance)
                    .ThenBy(c => c.Key, StringComparer.Ordinal))
            {
                if (remaining < 1)
                {
                    break;
                }

                var eligible = chest.Units - Math.Max(0, chest.Reserve);
                if (eligible < 1)
                {
                    continue;
                }

                var take = Math.Min(remaining, eligible);
                plan.Chests.Add(new KeyValuePair<string, int>(chest.Key, take));
                plan.Take += take;
                remaining -= take;
            }
        }

        plan.Missing = deficit - plan.Take;
        plan.Why = plan.Take > 0 ? "" : "no chest with a take right holds it";
        return plan;
    }

    /// <summary>
    /// Works backwards from a bar count to the coal the smelter needs, what pack and chests cover,
    /// and the shortfall in coal, ore and wood. Need 20, pack 8 with 3 protected and chests 6 give
    /// available 11, deficit 9 and FromChests 6; with 4 wood held, WoodShort is 5.
    /// </summary>
    public static CharcoalChainPlan PlanChain(
        SmelterSpec smelter,
        SmelterSpec kiln,
        int bars,
        int oreHeld,
        int coalPack,
        int coalChests,
        int woodHeld,
        bool kilnStands,
        int packProtectedCoal = 0)
    {
        var plan = new CharcoalChainPlan
        {
            Bars = Math.Max(0, bars),
        };
        if (smelter == null || !smelter.Supported || bars < 1)
        {
            return plan;
        }

        plan.CoalNeeded = smelter.UsesFuel
            ? SmeltRules.FuelNeeded(smelter, bars, 0f)
            : 0;
        var ownCoal = Math.Max(0, coalPack - Math.Max(0, packProtectedCoal));
        plan.CoalAvailable = Math.Max(0, ownCoal + Math.Max(0, coalChests));
        plan.CoalDeficit = Math.Max(0, plan.CoalNeeded - plan.CoalAvailable);
        plan.OreShort = Math.Max(0, bars - Math.Max(0, oreHeld));
        plan.WoodShort = Math.Max(0, plan.CoalDeficit - Math.Max(0, woodHeld));
        plan.NeedsKiln = plan.CoalDeficit > 0 && !kilnStands;
        plan.KilnSeconds = plan.CoalDeficit > 0 && kiln != null && kiln.Supported
            ? SmeltRules.Seconds(kiln, plan.CoalDeficit)
            : 0f;
        plan.FromChests = Math.Min(
            Math.Max(0, coalChests),
            Math.Max(0, plan.CoalNeeded - Math.Max(0, coalPack - Math.Max(0, packProtectedCoal))));
        return plan;
    }
}

public sealed class CharcoalChainPlan
{
    public int Bars;
    public int CoalNeeded;
    public int CoalAvailable;
    public int CoalDeficit;
    public int OreShort;
    public int WoodShort;
    public int FromChests;
    public bool NeedsKiln;
    public float KilnSeconds;

    /// <summary>
    /// Tokens always follow this order: ask to build the kiln, gather wood, burn and store coal,
    /// mine ore, take coal, smelt. The PlanChain example yields gather:wood:5, kiln:coal:9,
    /// store:coal, take:coal:6, then smelt:bars with the bar count.
    /// </summary>
    public IReadOnlyList<string> Stages()
    {
        var stages = new List<string>();
        if (Bars < 1)
        {
            return stages;
        }

        if (NeedsKiln)
        {
            stages.Add("ask:build-kiln");
        }

        if (CoalDeficit > 0)
        {
            if (WoodShort > 0)
            {
                stages.Add("gather:wood:" + WoodShort);
            }

            stages.Add("kiln:coal:" + CoalDeficit);
            stages.Add("store:coal");
        }

        if (OreShort > 0)
        {
            stages.Add("mine:ore:" + OreShort);
        }

        if (FromChests > 0)
        {
            stages.Add("take:coal:" + FromChests);
        }

        stages.Add("smelt:bars:" + Bars);
        return stages;
    }
}
