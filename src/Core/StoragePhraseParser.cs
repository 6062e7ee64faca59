/*
 * Maps a normalized utterance to one of the storage intents. TryParse strips quotes and some
 * punctuation, then looks the whole text up in three ordinal dictionaries in turn: one maps to a
 * fixed intent kind, the restock one adds a purpose or tool key, and the trip one adds a purpose
 * key. Only if none of them hits are the two "where" regexes tried, and these capture the item as
 * free text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Storage voice forms. Exact-phrase sets for sorting, status, tool return, restock and trip
    // advice; StorageWhere is the one parameterised form, where the item is free text.
    //
    // Pure logic.
    public static class StoragePhraseParser
    {
        /// <summary>
        /// Match timeout for both regexes; exceeding it throws RegexMatchTimeoutException out of
        /// TryParse.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Item is 3 to 40 characters, starting and ending with a letter, with letters,
        /// apostrophes, spaces or hyphens between; a two-letter item fails to match.
        /// </summary>
        private const string Item = "(?<item>[a-zа-я][a-zа-я' -]{1,38}[a-zа-я])";

        /// <summary>
        /// Exact whole-text keys; the intent is built from the kind alone, with no quantity or key.
        /// </summary>
        private static readonly Dictionary<string, DialogueIntentKind> Exact = new Dictionary<string, DialogueIntentKind>(StringComparer.Ordinal)
        {
            { "разложи вещи по сундукам", DialogueIntentKind.StorageSortOrder },
            { "разложи все по сундукам", DialogueIntentKind.StorageSortOrder },
            { "разложи по сундукам", DialogueIntentKind.StorageSortOrder },
            { "разложи добычу по сундукам", DialogueIntentKind.StorageSortOrder },
            { "разложи вещи по сундукам пожалуйста", DialogueIntentKind.StorageSortOrder },
            { "sort things into the chests", DialogueIntentKind.StorageSortOrder },
            { "sort the loot into the chests", DialogueIntentKind.StorageSortOrder },
            { "put my things into the chests", DialogueIntentKind.StorageSortOrder },
            { "что у нас в сундуках", DialogueIntentKind.StorageStatus },
            { "что в сундуках", DialogueIntentKind.StorageStatus },
            { "что у нас на складе", DialogueIntentKind.StorageStatus },
            { "покажи запасы", DialogueIntentKind.StorageStatus },
            { "какие у нас запасы", DialogueIntentKind.StorageStatus },
            { "статус склада", DialogueIntentKind.StorageStatus },
            { "what is in the chests", DialogueIntentKind.StorageStatus },
            { "show the stock", DialogueIntentKind.StorageStatus },
            { "storage status", DialogueIntentKind.StorageStatus },
            { "верни инструмент в сундук", DialogueIntentKind.StorageReturnTool },
            { "верни топор в сундук", DialogueIntentKind.StorageReturnTool },
            { "положи топор на место", DialogueIntentKind.StorageReturnTool },
            { "положи кирку на место", DialogueIntentKind.StorageReturnTool },
            { "верни кирку в сундук", DialogueIntentKind.StorageReturnTool },
            { "положи инструмент назад", DialogueIntentKind.StorageReturnTool },
            { "положи инструмент обратно в сундук", DialogueIntentKind.StorageReturnTool },
            { "положи инструмент обратно", DialogueIntentKind.StorageReturnTool },
            { "put the tool back", DialogueIntentKind.StorageReturnTool },
            { "return the tool to the chest", DialogueIntentKind.StorageReturnTool }
        };

        // Restock orders: the value is the purpose or tool key, empty for general supplies.
        private static readonly Dictionary<string, string> Restock = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "возьми припасы", "" }, { "возьми припасы из сундуков", "" }, { "возьми припасы в поход", "" },
            { "собери припасы в поход", "" }, { "собери меня в поход", "" },
            { "возьми припасы на охоту", "hunt" },
            { "возьми припасы в шахту", "mining" },
            { "возьми припасы в подземелье", "dungeon" },
            { "возьми припасы на босса", "boss" },
            { "возьми топор из сундука", "axe" }, { "возьми топор", "axe" },
            { "возьми кирку из сундука", "pickaxe" }, { "возьми кирку", "pickaxe" },
            { "take an axe from the chest", "axe" }, { "take a pickaxe from the chest", "pickaxe" },
            { "take supplies from the chests", "" }, { "stock up for the trip", "" },
            { "stock up for the hunt", "hunt" }, { "stock up for mining", "mining" },
            { "stock up for the dungeon", "dungeon" },
            { "take supplies", "" }, { "take the supplies", "" }, { "take supplies for the trip", "" },
            { "take supplies for the hunt", "hunt" }, { "take supplies for mining", "mining" },
            { "take supplies for the dungeon", "dungeon" }, { "take supplies for the boss", "boss" },
            { "take an axe", "axe" }, { "take the axe", "axe" }, { "take the axe from the chest", "axe" },
            { "take a pickaxe", "pickaxe" }, { "take the pickaxe", "pickaxe" },
            { "take the pickaxe from the chest", "pickaxe" }
        };

        // Trip advice: the value is the trip purpose, empty for a general trip.
        private static readonly Dictionary<string, string> Trip = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "что взять в поход", "" }, { "что взять с собой", "" }, { "что взять с собой в поход", "" },
            { "что взять на охоту", "hunt" },
            { "что взять в шахту", "mining" }, { "что взять добывать руду", "mining" },
            { "что взять в подземелье", "dungeon" },
            { "что взять на босса", "boss" },
            { "что взять в дальний путь", "travel" },
            { "what should i take on a trip", "" }, { "what to take on a trip", "" },
            { "what to take hunting", "hunt" }, { "what to take mining", "mining" },
            { "what to take to the dungeon", "dungeon" }
        };

        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default(DialogueParseResult);
            // Empty text or text over 80 characters returns false before any lookup.
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 80) return false;
            // Strips guillemets, double quotes, question and exclamation marks and commas, then
            // trims, so "что в сундуках?" hits its dictionary entry.
            string t = normalized.Replace("«", "").Replace("»", "").Replace("\"", "").Replace("?", "").Replace("!", "").Replace(",", "").Trim();

            DialogueIntentKind kind;
            // The fixed-kind table is checked first, then restock, then trip advice; the first
            // dictionary containing the text decides the intent.
            if (Exact.TryGetValue(t, out kind))
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(kind));
                return true;
            }
            string key;
            if (Restock.TryGetValue(t, out key))
            {
                // An empty key means general supplies; otherwise it holds a purpose such as "hunt"
                // or a tool such as "axe".
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.StorageRestockOrder, 0, key));
                return true;
            }
            if (Trip.TryGetValue(t, out key))
            {
                // The key is the trip purpose, empty for a general trip.
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.StorageTripAdvice, 0, key));
                return true;
            }

            // Russian pattern first, then English; no match returns false with result at default.
            Match m = WhereRu.Match(t);
            if (!m.Success) m = WhereEn.Match(t);
            if (!m.Success) return false;
            // The captured item text becomes the intent key as spoken, with no mapping to a
            // resource name.
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.StorageWhere, 0, m.Groups["item"].Value.Trim()));
            return true;
        }

        /// <summary>
        /// Example: "где у нас лежит железный лом" matches the "где" branch, and the item captures
        /// "железный лом".
        /// </summary>
        private static readonly Regex WhereRu = new Regex(
            @"\A(?:где (?:у нас |мы |ты )?(?:лежит|лежат|хранится|хранятся|храним|хранишь)|в каком сундуке (?:у нас )?(?:лежит|лежат|хранится|хранятся)) " + Item + @"\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// The optional "the " is tried before the item, so "where are the arrows stored" captures
        /// "arrows" rather than "the arrows".
        /// </summary>
        private static readonly Regex WhereEn = new Regex(
            @"\A(?:where (?:is|are) (?:the )?" + Item + @" (?:stored|kept)|where do (?:we|you) keep (?:the )?" + Item + @"|which chest (?:has|holds) (?:the )?" + Item + @")\z", RegexOptions.CultureInvariant, Limit);
    }
}
