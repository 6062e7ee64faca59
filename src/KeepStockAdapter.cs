/*
 * Turns a keep-stock dialogue intent into an accepted or rejected result with localized text.
 * Order checks the companion is ready, loads the saved KeepStockBook and dispatches by action to
 * List, Stop or Set; any exception is logged and becomes a savefailed rejection. Set resolves the
 * phrase to one prefab and method, updates the book and saves it only when changed. Stop removes
 * one order or every order; List shows each order with its current stock. Stock combines chest and
 * held counts, and Notes appends warnings about disabled settings or missing rights.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class KeepStockAdapter
    {
        /// <summary>
        /// Formats a text key through KeepStockTexts, using CompanionLocalization.Text for lookup.
        /// </summary>
        private static string T(string key, params object[] args) =>
            KeepStockTexts.Format(key, CompanionLocalization.Text, args);

        internal static DialogueExecutionResult Order(CompanionHumanoid body, DialogueIntent intent,
            string action, string phrase)
        {
            try {
                if (body == null || !body.StateReady)
                    return DialogueExecutionResult.Rejected(T("keepstock.notready"));
                // readable is false when the saved text cannot be loaded. list and set then
                // refuse, but stop "*" still overwrites it.
                bool readable = KeepStockWorld.Load(body, out KeepStockBook book);
                switch (action) {
                case "list": return DialogueExecutionResult.Accepted(readable ? List(body, book) : T("keepstock.unreadable"));
                case "ask": return DialogueExecutionResult.Rejected(T("keepstock.ask", phrase));
                case "stop": return Stop(body, book, readable, phrase);
                case "set": return Set(body, book, readable, phrase, intent.Amount);
                default: return DialogueExecutionResult.Rejected(T("keepstock.notfound", phrase));
                }
            } catch (Exception failure) {
                CompanionDiagnostics.Record(body, "keepstock-refused", failure.GetType().Name + ": " + failure.Message);
                return DialogueExecutionResult.Rejected(T("keepstock.savefailed", failure.GetType().Name));
            }
        }
        private static DialogueExecutionResult Set(CompanionHumanoid body, KeepStockBook book,
            bool readable, string phrase, int amount)
        {
            // The range 1 to 999 is checked before readability, so a bad amount is reported even
            // when the saved text is unreadable; 999 is passed as the message argument.
            if (amount < 1 || amount > 999) return DialogueExecutionResult.Rejected(T("keepstock.set.badamount", 999));
            if (!readable) return DialogueExecutionResult.Rejected(T("keepstock.unreadable"));
            // Resolution cases are checked in turn: Ambiguous, Fermenter, Unsupported, then
            // anything other than Unique is reported as not found.
            KeepStockWorld.Resolution found = KeepStockWorld.Resolve(phrase, out string prefab, out KeepStockMethod method, out string detail);
            if (found == KeepStockWorld.Resolution.Ambiguous)
                return DialogueExecutionResult.Rejected(T("keepstock.ambiguous", phrase, detail));
            if (found == KeepStockWorld.Resolution.Fermenter)
                return DialogueExecutionResult.Rejected(T("keepstock.fermenter", prefab.Length > 0 ? prefab : phrase));
            if (found == KeepStockWorld.Resolution.Unsupported)
                return DialogueExecutionResult.Rejected(T("keepstock.unsupported", KeepStockWorld.DisplayName(prefab)));
            if (found != KeepStockWorld.Resolution.Unique) return DialogueExecutionResult.Rejected(T("keepstock.notfound", phrase));
            string shown = KeepStockWorld.DisplayName(prefab);
            // The previous target is read before Set so the updated message can show the old
            // value; it is 0 when there was no order.
            int previous = book.Find(prefab)?.Target ?? 0;
            KeepStockSetResult result = book.Set(prefab, amount, method);
            if (result == KeepStockSetResult.Full)
                return DialogueExecutionResult.Rejected(T("keepstock.set.full", 5));
            if (result == KeepStockSetResult.NotFound) return DialogueExecutionResult.Rejected(T("keepstock.notfound", phrase));
            // Unchanged skips the save.
            if (result != KeepStockSetResult.Unchanged && !KeepStockWorld.Save(body, book, out string failure))
                return DialogueExecutionResult.Rejected(T("keepstock.savefailed", failure));
            // Stock is read after saving. When it is unknown, the log shows "unknown" and the
            // reply shows "?".
            int stock = Stock(body, prefab, out bool known);
            CompanionDiagnostics.Record(body, "keepstock-order",
                "set " + prefab + " (" + method + ") to " + amount +
                " (" + result + "); stock " + (known ? stock.ToString(CultureInfo.InvariantCulture) : "unknown") +
                "; orders " + book.Count);
            string text = result == KeepStockSetResult.Updated ? T("keepstock.set.updated", shown, amount, previous) :
                result == KeepStockSetResult.Added
                    ? T("keepstock.set.added", shown, amount, known ? stock.ToString(CultureInfo.InvariantCulture) : "?", book.Count, 5)
                    : T("keepstock.set.unchanged", shown, amount);
            return DialogueExecutionResult.Accepted(text + Notes(body, method));
        }
        private static DialogueExecutionResult Stop(CompanionHumanoid body, KeepStockBook book,
            bool readable, string phrase)
        {
            // "*" writes a fresh empty book even when the saved text was unreadable, replacing it;
            // cleared is 0 in that case.
            if (phrase == "*") {
                int cleared = readable ? book.Clear() : 0;
                if (!KeepStockWorld.Save(body, new KeepStockBook(), out string bad))
                    return DialogueExecutionResult.Rejected(T("keepstock.savefailed", bad));
                CompanionDiagnostics.Record(body, "keepstock-order", "stop all (" + cleared + (readable ? "" : ", an unreadable saved text cleared") + ")");
                return DialogueExecutionResult.Accepted(T("keepstock.stop.all", cleared));
            }
            if (!readable) return DialogueExecutionResult.Rejected(T("keepstock.unreadable"));
            string prefab = "";
            // The world resolution is accepted only if the book holds an order for that prefab.
            // Otherwise the phrase is matched against the display names of existing orders, so an
            // order can be stopped by the name the list shows.
            if (KeepStockWorld.Resolve(phrase, out string resolved, out _, out _) ==
                    KeepStockWorld.Resolution.Unique && book.IndexOf(resolved) >= 0) prefab = resolved;
            if (prefab.Length == 0) {
                List<CraftNameEntry> candidates = new List<CraftNameEntry>();
                foreach (KeepStockOrder order in book.Orders)
                    candidates.Add(new CraftNameEntry(order.Item, KeepStockWorld.DisplayName(order.Item)));
                CraftNameMatch match = CraftNameResolver.Resolve(phrase, candidates);
                if (match.Status == CraftNameStatus.Unique) prefab = match.Prefab;
                else if (match.Status == CraftNameStatus.Ambiguous)
                    return DialogueExecutionResult.Rejected(
                        T("keepstock.ambiguous", phrase, string.Join("; ",
                            match.Options.ConvertAll(o => o.Display).ToArray())));
            }
            // No match, or a Remove that reports false, gives the stop.none rejection.
            if (prefab.Length == 0 || !book.Remove(prefab))
                return DialogueExecutionResult.Rejected(T("keepstock.stop.none", phrase));
            if (!KeepStockWorld.Save(body, book, out string failure))
                return DialogueExecutionResult.Rejected(T("keepstock.savefailed", failure));
            CompanionDiagnostics.Record(body, "keepstock-order", "stop " + prefab + "; orders " + book.Count);
            return DialogueExecutionResult.Accepted(T("keepstock.stop.done", KeepStockWorld.DisplayName(prefab), book.Count));
        }
        /// <summary>
        /// Returns a none message for an empty book. Each order shows stock against target, or the
        /// unknown variant; Notes gets KeepStockMethod.None, so the cook note never appears here.
        /// </summary>
        private static string List(CompanionHumanoid body, KeepStockBook book)
        {
            if (book.Count == 0) return T("keepstock.list.none");
            List<string> parts = new List<string>();
            foreach (KeepStockOrder order in book.Orders) {
                int stock = Stock(body, order.Item, out bool known);
                string shown = KeepStockWorld.DisplayName(order.Item);
                parts.Add(known ? T("keepstock.list.item", shown, stock, order.Target)
                    : T("keepstock.list.item.unknown", shown, order.Target));
            }
            return T("keepstock.list", string.Join("; ", parts.ToArray())) + Notes(body, KeepStockMethod.None);
        }
        /// <summary>
        /// Chest stock is clamped at zero, added to the held count as long, and capped at
        /// int.MaxValue; for example 40 in chests plus 12 held gives 52. The sum is returned even
        /// when known is false.
        /// </summary>
        internal static int Stock(CompanionHumanoid body, string prefab, out bool known)
        {
            GatherStock stock = GatherLimitRuntime.ReadStock(body, new[] { prefab }, out _);
            known = !stock.HasUnknown;
            return (int)Math.Min(int.MaxValue,
                Math.Max(0L, stock.InChests) + EconomyInventory.CountHeld(body.GetInventory(), prefab));
        }
        /// <summary>
        /// The chooser-off note takes precedence over the keep-stock-off note. noright is added
        /// when there is no CompanionEconomy or it is not Autonomous, and nocook only for Cook
        /// orders the companion may not cook.
        /// </summary>
        private static string Notes(CompanionHumanoid body, KeepStockMethod method)
        {
            string notes = "";
            if (!AutoWorkSettings.Enabled) notes += T("keepstock.note.chooseroff");
            else if (!KeepStockSettings.Enabled) notes += T("keepstock.note.off");
            CompanionEconomy economy = body.GetComponent<CompanionEconomy>();
            if (economy == null || !economy.Autonomous) notes += T("keepstock.note.noright");
            if (method == KeepStockMethod.Cook && !CompanionCooking.PermittedFor(body)) notes += T("keepstock.note.nocook");
            return notes;
        }
    }
}
