using System;
using System.Collections.Generic;
using System.Linq;
using CoreRules = Altarex.Valheim.LivingCompanion.Core.ChestSortRules;
using CoreLayout = Altarex.Valheim.LivingCompanion.Core.ChestSortLayout;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// The item moves and grid rewrites behind chest sorting (0.2.6). Two rules put these on one side of the line and the
/// selection rules on the other: nothing is created, destroyed or changed in kind by a move, and every inventory that
/// took part is told it changed so the game saves it at its next periodic save rather than only when someone looks
/// inside. This type takes INVENTORIES and delegates; the chest type finds them. An inventory handed in here must be
/// one the companion is allowed to write (its own pack, or a chest whose container grant names the deposit right).
/// </summary>
internal static class ChestSortTransfer
{
    /// <summary>
    /// An item with no prefab name cannot be identified for a move, so it is never touched. Quest
    /// items and empty stacks are excluded as well.
    /// </summary>
    private static bool Usable(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared != null && !item.m_shared.m_questItem && item.m_stack > 0
            && EconomyInventory.Prefab(item).Length > 0;
    }

    private static bool Eligible(ItemDrop.ItemData item)
    {
        // A worn item is never part of an arrangement move: removing it would take it off its wearer.
        return Usable(item) && !item.m_equipped;
    }

    /// <summary>Per-identity totals of a set of inventories: how much of each combination is inside them.</summary>
    private static Dictionary<string, long> Totals(params Inventory[] inventories)
    {
        Dictionary<string, long> totals = new(StringComparer.Ordinal);
        foreach (Inventory inventory in inventories)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Every item counts here, worn and quest items included. The check therefore
                // covers whole inventories, not just the stacks being moved.
                string key = EconomyInventory.Prefab(item) + "|" + item.m_quality + "|" + item.m_shared?.m_name;
                totals.TryGetValue(key, out long previous);
                totals[key] = previous + item.m_stack;
            }
        }
        return totals;
    }

    private static bool Same(Dictionary<string, long> a, Dictionary<string, long> b)
    {
        // With equal counts, a one-way check is enough to prove the two dictionaries are equal.
        return a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out long v) && v == p.Value);
    }

    private static bool SameIdentity(ItemDrop.ItemData item, Core.ChestSortMove move)
    {
        return item.m_quality == move.Quality && EconomyInventory.Prefab(item) == move.Prefab
            && ChestSortWorld.Variant(item) == move.Variant;
    }

    private static bool Matches(ItemDrop.ItemData item, Core.ChestSortMove move)
    {
        return Eligible(item) && SameIdentity(item, move);
    }

    /// <summary>
    /// A matching item that is worn or wielded, counted but not takeable.
    /// </summary>
    private static bool MatchesWorn(ItemDrop.ItemData item, Core.ChestSortMove move)
    {
        return Usable(item) && item.m_equipped && SameIdentity(item, move);
    }

    /// <summary>How much of a matching combination an inventory holds.</summary>
    private static long Units(Inventory inventory, Core.ChestSortMove move)
    {
        // Only takeable stacks count, so worn stacks do not add to the before/after deltas.
        return inventory.GetAllItems().Where(i => Matches(i, move)).Sum(i => (long)i.m_stack);
    }

    /// <summary>Tell an inventory it changed, so it saves at its next periodic save.</summary>
    private static void Notify(Inventory inventory, Action? handler)
    {
        // A throwing listener must not turn a finished, verified move into a reported failure.
        try { handler?.Invoke(); } catch (Exception) { }
    }

    /// <summary>
    /// Stop wearing/wielding the worn matching stacks in <paramref name="pack"/> until <paramref name="units"/> of them
    /// are free in the inventory, so the take-and-place that follows moves them instead of being refused (n139).
    /// </summary>
    private static void ReleaseCarried(Inventory pack, Core.ChestSortMove move, int units, Func<ItemDrop.ItemData, bool>? unequip)
    {
        // This list holds worn and unworn stacks alike, because the core rule picks indices
        // against both. MatchesWorn then limits the unequip to stacks that are actually worn.
        List<ItemDrop.ItemData> worn = pack.GetAllItems().Where(i => Usable(i) && SameIdentity(i, move)).ToList();
        foreach (int index in CoreRules.CarriedGearToRelease(worn.Select(i => i.m_stack).ToList(), worn.Select(i => i.m_equipped).ToList(), units))
        {
            if (MatchesWorn(worn[index], move)) unequip?.Invoke(worn[index]);
        }
    }

    /// <summary>
    /// Move up to <paramref name="units"/> of one identity from <paramref name="source"/> into <paramref name="dest"/>,
    /// merging into a stack inside the destination and preserving every property. The whole move is one recovery unit:
    /// both inventories are snapshotted first and put back exactly, at the recorded positions, if anything cannot be
    /// brought to a verified state.
    /// </summary>
    /// <returns>The units that actually moved; 0 when nothing moved or the state could not be verified and was restored.</returns>
    internal static int Move(Inventory source, Inventory dest, Core.ChestSortMove move, int units, bool destIsPack, out string error,
        Func<ItemDrop.ItemData, bool>? unequip = null, Func<byte[], bool>? savePack = null, float carryLimit = 300f)
    {
        error = "";
        try
        {
            // Smallest stacks come first. The smallest stack also stands for the identity in the
            // capacity and weight checks below.
            List<ItemDrop.ItemData> onHand = source.GetAllItems().Where(i => Matches(i, move)).OrderBy(i => i.m_stack).ToList();
            long onHandUnits = onHand.Sum(i => (long)i.m_stack);
            // Stacks the companion is wearing or wielding still have to leave for a move to have somewhere to go (n139):
            // the take below refuses an equipped stack, so count them in and release them up to the amount this move can
            // place. Only a move into a chest releases anything.
            if (unequip != null && !destIsPack && onHandUnits < units)
            {
                ReleaseCarried(source, move, units, unequip);
                onHand = source.GetAllItems().Where(i => Matches(i, move)).OrderBy(i => i.m_stack).ToList();
                onHandUnits = onHand.Sum(i => (long)i.m_stack);
            }
            // A single move carries at most 1000 units. For example, asking for 5000 with 3000 on
            // hand moves 1000.
            int amount = (int)Math.Min(Math.Min(units, onHandUnits), 1000L);
            if (amount < 1) { error = "none"; return 0; }
            ItemDrop.ItemData item = onHand[0];
            amount = Math.Min(amount, EconomyInventory.Capacity(dest, item));
            if (destIsPack)
            {
                // The companion's own pack is also bound by the carry weight limit; a chest is not.
                float packWeight = dest.GetTotalWeight();
                float unitWeight = item.GetWeight(1);
                // A NaN, infinite or negative weight would make the room calculation meaningless,
                // so the move is refused.
                if (!Core.EconomyRules.Finite(packWeight) || !Core.EconomyRules.Finite(unitWeight) || packWeight < 0f || unitWeight < 0f)
                {
                    error = "weight";
                    return 0;
                }
                amount = CoreRules.PackRoomUnits(amount, carryLimit, packWeight, unitWeight);
            }
            if (amount < 1) { error = "capacity"; return 0; }

            Inventory withdrawn = EconomyInventory.Copy(source);
            Inventory placed = EconomyInventory.Copy(dest);
            // Staged on detached copies first: a move the copies refuse never touches the live inventories.
            if (!Apply(withdrawn, placed, move, amount)) { error = "staging"; return 0; }

            // These counts are taken on the live inventories after staging, immediately before the
            // real change.
            Dictionary<string, long> before = Totals(source, dest);
            long sourceBefore = Units(source, move);
            long destBefore = Units(dest, move);
            EconomyInventory.MemorySnapshot sourceBackup = new(source);
            EconomyInventory.MemorySnapshot destBackup = new(dest);
            // Listeners are detached so the remove/add steps, and a possible restore, do not fire
            // change events on half-moved content. The finally block puts them back.
            Action? sourceChanged = source.m_onChanged;
            Action? destChanged = dest.m_onChanged;
            source.m_onChanged = null;
            dest.m_onChanged = null;
            bool ok = false;
            try
            {
                // Totals per identity must be unchanged, and the moved identity must shift by
                // exactly amount from source to dest.
                ok = Apply(source, dest, move, amount)
                    && Same(Totals(source, dest), before)
                    && Units(source, move) == sourceBefore - amount
                    && Units(dest, move) == destBefore + amount;
                if (!ok)
                {
                    sourceBackup.Restore();
                    destBackup.Restore();
                    error = "verify";
                }
                else if (savePack != null)
                {
                    // The bytes the pack's own save produces must read back to this exact content; otherwise the move
                    // is undone and the next tending run retries against the restored state.
                    if (!PackSaved(savePack, destIsPack ? dest : source))
                    {
                        error = "not saved";
                        ok = false;
                        sourceBackup.Restore();
                        destBackup.Restore();
                        // The restored content is saved again so the saved bytes match it. The
                        // result is ignored because the error is already set.
                        PackSaved(savePack, destIsPack ? dest : source); // save the restored content again
                    }
                }
            }
            catch (Exception ex)
            {
                // An earlier reason such as "verify" is kept in preference to the exception's
                // message.
                if (error.Length == 0) error = ex.GetBaseException().Message;
                try
                {
                    sourceBackup.Restore();
                    destBackup.Restore();
                }
                catch (Exception) { /* keep the original exception as the reported reason */ }
                ok = false;
            }
            finally
            {
                source.m_onChanged = sourceChanged;
                dest.m_onChanged = destChanged;
            }
            // Tell the game the inventories changed whatever the recovery did, so its own periodic save writes the outcome
            // (the restored content is the same known-good set). Without this a move could end changed on disk but still
            // marked clean when nothing else happens to the inventory afterwards.
            Notify(source, sourceChanged);
            Notify(dest, destChanged);
            // A restore that failed to bring the totals back is reported as "inconsistent" instead
            // of the first reason.
            if (!ok && !Same(Totals(source, dest), before)) error = "inconsistent";
            return ok ? amount : 0;
        }
        catch (Exception ex)
        {
            error = ex.GetBaseException().Message;
            return 0;
        }
    }

    /// <summary>
    /// Remove one stack piece at a time, smallest stack first, placing each into <paramref name="dest"/>; stops the
    /// instant either side refuses, leaving the recovery unit (the whole-inventory snapshot) to decide the outcome.
    /// Returns true only when exactly <paramref name="amount"/> units were moved.
    /// </summary>
    private static bool Apply(Inventory source, Inventory dest, Core.ChestSortMove move, int amount)
    {
        int remaining = amount;
        // ToList makes the loop run over a fixed list, so RemoveItem does not change what is being
        // enumerated.
        foreach (ItemDrop.ItemData item in source.GetAllItems().Where(i => Matches(i, move)).OrderBy(i => i.m_stack).ToList())
        {
            int take = Math.Min(remaining, item.m_stack);
            // The piece is cloned before the remove, so it carries the original's properties even
            // when the whole stack leaves.
            ItemDrop.ItemData piece = item.Clone();
            piece.m_stack = take;
            piece.m_equipped = false; // a copy is never worn even if the original was
            // A refusal stops at once and leaves a partial move. The caller's snapshot restores
            // it.
            if (!source.RemoveItem(item, take)) return false;
            if (!dest.AddItem(piece)) return false;
            remaining -= take;
            if (remaining == 0) break;
        }
        return remaining == 0;
    }

    /// <summary>
    /// Capture an inventory through the game's own save format and let the save's owner prove the bytes read back
    /// to this content. False means the bytes are not trustworthy.
    /// </summary>
    private static bool PackSaved(Func<byte[], bool> savePack, Inventory pack)
    {
        try { return savePack.Invoke(EconomyInventory.Capture(pack)); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Give a chest or the pack a clean arrangement: part-stacks of one identity merged, stacks grouped and placed
    /// in the order the layout plans. The orders live in Core.ChestSortLayout.
    /// </summary>
    internal static bool Tidy(Inventory inventory, out string error)
    {
        error = "";
        try
        {
            List<ItemDrop.ItemData> live = inventory.GetAllItems();
            List<Core.ChestSortItem> items = live.Select(ChestSortWorld.ModelOf).ToList();
            // An already tidy inventory returns true without being touched or notified.
            if (CoreLayout.IsTidy(items, inventory.GetWidth(), inventory.GetHeight())) return true; // nothing to do
            Core.ChestSortArrangement plan = CoreLayout.Arrange(items, inventory.GetWidth(), inventory.GetHeight());
            if (!plan.Fits)
            {
                error = "layout";
                return false;
            }
            Dictionary<string, long> totals = Totals(inventory);
            EconomyInventory.MemorySnapshot backup = new(inventory);
            Action? changed = inventory.m_onChanged;
            inventory.m_onChanged = null;
            bool ok = false;
            try
            {
                // Keeper and Removed are indices into the original item order. The array keeps
                // them valid while live is shortened below.
                ItemDrop.ItemData[] snapshot = live.ToArray();
                foreach (Core.ChestSortPlacement placement in plan.Placements)
                {
                    ItemDrop.ItemData piece = snapshot[placement.Keeper];
                    piece.m_stack = placement.Stack;          // write inventory data first, then move it
                    piece.m_gridPos = new Vector2i(placement.X, placement.Y);
                }
                // Merged-away stacks are removed through live, the list GetAllItems returned. The
                // check below reads that same list.
                foreach (int index in plan.Removed) live.Remove(snapshot[index]);
                // Distinct slots must equal the item count, so no two stacks share a cell.
                HashSet<(int, int)> slots = new(live.Select(i => (i.m_gridPos.x, i.m_gridPos.y)));
                // Totals must be unchanged, every planned placement must be present, and each
                // stack must sit inside the grid with between 1 and its maximum stack size.
                ok = Same(Totals(inventory), totals)
                    && live.Count == plan.Placements.Count && slots.Count == live.Count
                    && live.All(i => i.m_gridPos.x >= 0 && i.m_gridPos.x < inventory.GetWidth()
                        && i.m_gridPos.y >= 0 && i.m_gridPos.y < inventory.GetHeight()
                        && i.m_stack >= 1 && i.m_stack <= i.m_shared.m_maxStackSize);
                if (!ok)
                {
                    backup.Restore();
                    error = "verify";
                }
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                try { backup.Restore(); } catch (Exception) { }
                ok = false;
            }
            finally
            {
                inventory.m_onChanged = changed;
            }
            Notify(inventory, changed);  // periodic save applies (the re-arranged content is verified, or restored)
            if (!ok && !Same(Totals(inventory), totals)) error = "inconsistent";
            return ok;
        }
        catch (Exception ex)
        {
            error = ex.GetBaseException().Message;
            return false;
        }
    }
}
