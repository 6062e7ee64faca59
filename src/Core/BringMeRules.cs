using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The pure rules of the "bring me N of X" errand: the gate, peril, how far
/// the commander moved, how many units were asked for and the forward plan
/// over the chests. Nothing is taken from the world here.
/// </summary>
public static class BringMeRules
{
    // ---- Gate ----------------------------------------------------------------

    /// <summary>The first thing that holds the errand, in the order the owner
    /// hears it. Range is taken at the hearing itself and re-checked on every
    /// tick by <see cref="BringMeSession"/>.</summary>
    public static BringMeRefusal Gate(BringMeGateFacts f)
    {
        // The checks run in the order the owner hears them, and the first one that holds is the
        // only refusal given. Range is checked before Busy and NotReady, so a commander who is far
        // away hears TooFar even when the companion is also busy.
        if (!f.Enabled)
        {
            return BringMeRefusal.Off;
        }
        if (!f.CommanderLocal)
        {
            return BringMeRefusal.NoCommander;
        }
        if (f.Danger)
        {
            return BringMeRefusal.Danger;
        }
        // A NaN or negative distance also refuses as TooFar. The range goes through the same
        // BringMeLimits.ClampRange as BringMeSession, so the gate and the per-tick check use the
        // same limit.
        if (float.IsNaN(f.CommanderDistance) || f.CommanderDistance < 0f
            || f.CommanderDistance > BringMeLimits.ClampRange(f.CommanderRange))
        {
            return BringMeRefusal.TooFar;
        }

        if (f.Busy)
        {
            return BringMeRefusal.Busy;
        }
        if (!f.EconomyReady)
        {
            return BringMeRefusal.NotReady;
        }

        return BringMeRefusal.None;
    }

    /// <summary>Peril for the errand: an unknown share of health is peril, and
    /// low health counts only with a threat near and no healing pass in
    /// progress.</summary>
    public static bool Peril(bool dead, float healthShare, bool healing = false, bool threatNear = true)
        => dead || float.IsNaN(healthShare) || !healing && threatNear && healthShare <= 0.3f;

    /// <summary>Straight-line distance of the commander from where the errand
    /// began.</summary>
    public static float CommanderMoved(float startX, float startY, float startZ,
        float x, float y, float z)
    {
        float dx = x - startX;
        float dy = y - startY;
        float dz = z - startZ;
        // For example, a move of (3, 0, 4) from the start gives 5 m.
        return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    // ---- Planning --------------------------------------------------------------

    /// <summary>
    /// How many units the hearing asked for; <c>0</c> when the sentence
    /// named no amount for a stackable item, which is a refusal and never a
    /// silent "1".
    /// </summary>
    public static int Wanted(string mode, int spoken, int maxStack)
        => mode == "all"
            ? 999
            : mode == "n"
                ? Math.Max(1, Math.Min(999, spoken))
                : maxStack <= 1 ? 1 : 0;

    /// <summary>
    /// The forward plan of the errand: which of the verified chests serve,
    /// how much of the item each gives, and exactly what remains after that.
    /// Every refusal the hearing names comes out of this method, in the order
    /// the owner hears them (<see cref="BringMeRefusal"/>). The result is one
    /// <see cref="BringMeLeg"/> per distinct chest, at most six of them; a
    /// positive <see cref="BringMePlan.Planned"/> always comes with at least
    /// one leg, and the sum of the legs is the count the errand may work
    /// towards.
    /// </summary>
    /// <param name="mode">How many the hearing asked for: "all",
    /// "n" or anything else for an unnamed amount (<see cref="BringMeParse"/>).</param>
    /// <param name="spoken">The amount named when
    /// <paramref name="mode"/> is <c>"n"</c>; unused otherwise.</param>
    /// <param name="candidates">The items the hearing may mean; exact matches
    /// are preferred over the others.</param>
    /// <param name="chests">The known chests; only verified ones with a key that
    /// is unique among them, at a real non-negative distance within
    /// <paramref name="reach"/>, serve, nearest first.</param>
    /// <param name="weightRoom">Pack weight left below the carrying
    /// limit.</param>
    /// <param name="reach">Maximum distance to a serving chest, in metres. A
    /// missing or non-positive value leaves no chest and refuses as
    /// <see cref="BringMeRefusal.NoChests"/>.</param>
    public static BringMePlan Plan(
        string mode, int spoken, IReadOnlyList<BringMeCandidate> candidates,
        IReadOnlyList<BringMeChest> chests, float weightRoom, float reach = 40f)
    {
        // This one empty array is shared by every refusal, so a refused plan never carries legs.
        BringMeLeg[] none = [];
        if (candidates == null || candidates.Count == 0)
        {
            // A null or empty candidate list refuses with an empty prefab and name, because no
            // item was identified.
            return new BringMePlan(BringMeRefusal.UnknownItem, none, "", "", 0, 0, 0, BringMeShort.None);
        }

        // ---- Which chests count at all, nearest to the commander first ----
        BringMeChest[] usable = (chests ?? [])
            .Where(c => c != null && c.Verified && c.Key.Length > 0
                && !float.IsNaN(c.Distance) && c.Distance >= 0f && c.Distance <= reach)
            .GroupBy(c => c.Key, StringComparer.Ordinal)
            .Where(g => g.Count() == 1).Select(g => g.First())
            .OrderBy(c => c.Distance).ThenBy(c => c.Key, StringComparer.Ordinal).ToArray();

        // ---- Which prefab the hearing refers to: exact names first, best stocked
        BringMeCandidate[] tier = candidates.Where(c => c != null && c.Prefab.Length > 0).ToArray();
        // This refuses when every candidate was null or had an empty prefab.
        if (tier.Length == 0)
        {
            return new BringMePlan(BringMeRefusal.UnknownItem, none, "", "", 0, 0, 0, BringMeShort.None);
        }

        // When any candidate is an exact match, only exact matches compete. Among those, the most
        // units over the usable chests wins, and ties go to the ordinally first prefab. The stock
        // is summed as long so that many full chests cannot overflow.
        BringMeCandidate[] named = tier.Any(c => c.Exact) ? tier.Where(c => c.Exact).ToArray() : tier;
        (BringMeCandidate chosen, long stacks) = named
            .Select(c => (c, usable.Sum(ch => (long)ch.Available(c.Prefab))))
            .OrderByDescending(s => s.Item2)
            .ThenBy(s => s.Item1.Prefab, StringComparer.Ordinal)
            .First();
        // Clamped so the stock still fits an int after a long sum.
        int stock = (int)Math.Min(int.MaxValue, stacks);

        BringMeCandidate item = chosen;
        int available = stock;

        // ---- Why nothing can be brought, most specific free refusal first ---
        if (usable.Length == 0)
        {
            // Chests that share a key are all dropped, not just the extra copies, so duplicated
            // keys alone can cause NoChests. This check comes before NotInChests, so with no chest
            // the owner hears about chests and not about stock.
            return new BringMePlan(BringMeRefusal.NoChests, none, item.Prefab, item.Name, 0, 0, 0, BringMeShort.None);
        }
        if (available < 1)
        {
            return new BringMePlan(BringMeRefusal.NotInChests, none, item.Prefab, item.Name, 0, 0, 0, BringMeShort.None);
        }

        // ---- Units the hearing asked for; a refusal when none were named ----
        int wanted = Wanted(mode, spoken, item.MaxStack);
        // Wanted is 0 only for an unnamed amount of a stackable item (MaxStack above 1), and that
        // leads to a question rather than a silent 1.
        if (wanted == 0)
        {
            return new BringMePlan(BringMeRefusal.HowMany, none, item.Prefab, item.Name, 0, 0, available, BringMeShort.None);
        }

        // ---- What the limits allow: slots first, then weight ----------------
        long byWeight = item.SlotRoom;
        // A non-positive unit weight means weight sets no limit, and only SlotRoom caps the take.
        if (item.UnitWeight > 0f)
        {
            // Negative room counts as 0. The small epsilon keeps float rounding from losing a
            // whole unit: room 10 with unit weight 2.5 gives floor(4.00004) = 4.
            byWeight = Math.Min(byWeight, (long)Math.Floor(
                (Math.Max(0f, weightRoom) + 0.0001f) / item.UnitWeight));
        }
        if (byWeight < 1)
        {
            // NoRoom still reports wanted and available, marked as a Capacity shortfall.
            return new BringMePlan(BringMeRefusal.NoRoom, none, item.Prefab, item.Name, wanted, 0, available, BringMeShort.Capacity);
        }

        // ---- Lay the units over the chests, nearest first, one trip wide ----
        List<BringMeLeg> offers = new();
        // "all" asks for 999, so in that mode the pack limit is usually what binds.
        long remaining = Math.Min(wanted, byWeight);
        long got = 0;
        foreach (BringMeChest ch in usable)
        {
            // At most six legs. Units beyond the sixth chest are left out and show up as a cut
            // below.
            if (remaining < 1 || offers.Count >= 6)
            {
                break;
            }
            // Each chest gives at most 1000 units. With 50 still wanted and a chest holding 30,
            // this leg takes 30 and 20 remain.
            int give = (int)Math.Min(remaining, Math.Min(ch.Available(item.Prefab), 1000));
            if (give < 1)
            {
                continue;
            }
            offers.Add(new BringMeLeg(ch.Key, item.Prefab, give));
            remaining -= give;
            got += give;
        }
        // This check keeps the rule that a positive plan always has at least one leg.
        if (got < 1)
        {
            return new BringMePlan(BringMeRefusal.NotInChests, none, item.Prefab, item.Name, wanted, 0, available, BringMeShort.None);
        }

        // ---- What the cut means when even the chosen prefab comes up short --
        BringMeShort cut = BringMeShort.None;
        // For "all", a cut is only ever Capacity, meaning the pack, the six-leg limit or the
        // per-chest cap. For a number, getting less than both wanted and stock is Capacity, and
        // getting all of the stock is Stock. For example, wanted 20 with stock 12 and room for 30
        // gives 12 and Stock; wanted 20 with stock 50 and room for 8 gives 8 and Capacity.
        if (mode == "all")
        {
            if (got < available)
            {
                cut = BringMeShort.Capacity;
            }
        }
        else
        {
            if (got < wanted)
            {
                cut = got < Math.Min(wanted, available) ? BringMeShort.Capacity : BringMeShort.Stock;
            }
        }
        // For "all", Wanted is reported as the amount got, so the placeholder 999 never reaches
        // the owner's text.
        return new BringMePlan(BringMeRefusal.None, offers, item.Prefab, item.Name,
            mode == "all" ? (int)got : wanted, (int)got, available, cut);
    }
}
