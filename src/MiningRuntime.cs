/*
 * Turns mining rule results from Core into localized text and records mined stone spots. Render
 * looks up a line's key in MiningTexts and formats it with the line's arguments. PickaxeSuggestion
 * and CarryNote build their output through Render, while SearchHint goes to CompanionLocalization
 * directly. Missing data yields an empty string, and PickaxeName and CarryNote also turn
 * exceptions into fallbacks. NoteBrokenStone forwards the hit point of pile and deposit targets to
 * the foraging component.
 */
using System;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

internal static class MiningRuntime
{
    internal static string Render(in Altarex.Valheim.LivingCompanion.Core.MiningLine line)
    {
        // An empty line, or a key absent from MiningTexts, renders as an empty string, so
        // CarryNote's concatenation simply skips it.
        if (line.IsEmpty
            || !Altarex.Valheim.LivingCompanion.Core.MiningTexts.TryGet(line.Key, out var entry))
            return "";
        return CompanionLocalization.Format(entry.Key, entry.Ru, entry.En, line.Args);
    }

    // "" for every skill but pickaxes, and for tiers without a known pickaxe.
    // The name goes through Localize; an empty or untranslated result falls
    // back to the English name.
    internal static string PickaxeSuggestion(
        Altarex.Valheim.LivingCompanion.Core.NativeToolSkill skill,
        int tier)
    {
        // PickaxeName is handed to TrySuggestion as the naming function for a ladder rung.
        if (skill != Altarex.Valheim.LivingCompanion.Core.NativeToolSkill.Pickaxes ||
            !Altarex.Valheim.LivingCompanion.Core.MiningPickaxeLadder.TrySuggestion(
                tier, PickaxeName, out var line))
            return "";
        return Render(in line);
    }

    private static string PickaxeName(Altarex.Valheim.LivingCompanion.Core.MiningPickaxeLadder.Rung rung)
    {
        try
        {
            // When Localization.instance is missing, the result is an empty string, which the
            // check below turns into rung.En.
            string said = Localization.instance != null
                ? Localization.instance.Localize(rung.Token)
                : "";
            return string.IsNullOrEmpty(said)
                || said.StartsWith("$", StringComparison.Ordinal)
                || said.StartsWith("[", StringComparison.Ordinal)
                ? rung.En
                : said;
        }
        catch (Exception)
        {
            // An exception from localization also falls back to the English name, so the
            // suggestion can still be built.
            return rung.En;
        }
    }

    // "; " followed by the placement hint for the item; "" when none.
    internal static string SearchHint(string item)
    {
        // Both lookups must succeed. An item without a placement row, or a row whose TextKey has
        // no MiningTexts entry, yields an empty string.
        if (!Altarex.Valheim.LivingCompanion.Core.MiningPlacement.TryGet(item, out var row) ||
            !Altarex.Valheim.LivingCompanion.Core.MiningTexts.TryGet(row.TextKey, out var text))
            return "";
        return "; " + CompanionLocalization.Text(text.Key, text.Ru, text.En);
    }

    // Lines about carrying the given amount of a resource; "" on any failure.
    internal static string CarryNote(CompanionHumanoid body, string resource, int amount)
    {
        try
        {
            // A non-positive amount or a missing ObjectDB ends the note before any lookup is made.
            if (body == null || ObjectDB.instance == null || amount <= 0)
                return "";
            // The resource string is used as an ObjectDB prefab name. A prefab without ItemDrop,
            // item data or shared data produces no note.
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(resource)?.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                return "";
            // This per-unit weight and the localized name go to AcceptLines, together with the
            // body's current inventory weight and maximum carry weight.
            float each = drop.m_itemData.m_shared.m_weight;
            string name = Localization.instance != null
                ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name)
                : resource;
            // full is built only when OreCarryRules has a goal phrase key for the resource and
            // GoalLoopRules supports it. It renders that key with the amount as its only argument;
            // otherwise an empty string is passed on.
            string taken = Altarex.Valheim.LivingCompanion.Core.OreCarryRules.GoalPhraseKey(resource);
            string full = taken.Length > 0 && Altarex.Valheim.LivingCompanion.Core.GoalLoopRules.SupportedResource(resource)
                ? Render(new Altarex.Valheim.LivingCompanion.Core.MiningLine(taken, new object[] { amount }))
                : "";
            string lines = "";
            // Each line from AcceptLines is rendered and appended in order, with no separator
            // added between them.
            foreach (Altarex.Valheim.LivingCompanion.Core.MiningLine line in
                Altarex.Valheim.LivingCompanion.Core.OreCarryRules.AcceptLines(
                    amount,
                    body.GetInventory().GetTotalWeight(),
                    body.MaxCarryWeight(),
                    each, name, full))
                lines += Render(in line);
            return lines;
        }
        catch (Exception)
        {
            // Any exception from the game objects or the rules makes the whole note empty rather
            // than partial.
            return "";
        }
    }

    internal static void NoteBrokenStone(CompanionForaging foraging, NativeHarvestTarget target)
    {
        // A null foraging component or a null target is ignored.
        if (foraging == null || target == null)
            return;
        // Only piles, deposits and deposit shells count as broken stone.
        if (!NativeHarvestTargets.IsPile(target)
            && target.SourceKind != NativeHarvestSourceKind.Deposit
            && target.SourceKind != NativeHarvestSourceKind.DepositShell)
            return;
        // The target's HitPoint is what gets recorded as the mined spot.
        foraging.NoteMinedSpot(target.HitPoint);
    }
}
