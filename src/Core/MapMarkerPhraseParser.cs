/*
 * Recognises a fixed set of Russian and English map-marker phrases and turns each into a status,
 * on or off intent. TryParse removes quote marks, question marks and exclamation marks, trims the
 * text, then looks it up in one table. There is no partial or fuzzy matching, so a phrase must
 * equal a key character for character after that cleanup.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Exact map-marker commands.</summary>
    public static class MapMarkerPhraseParser
    {
        /// <summary>
        /// Keys are compared ordinally, so case must already match exactly. TryParse keeps commas,
        /// full stops and apostrophes, which is why both the "dont" and "don't" spellings appear as
        /// separate keys.
        /// </summary>
        private static readonly Dictionary<string, DialogueIntentKind> Exact =
            new Dictionary<string, DialogueIntentKind>(StringComparer.Ordinal)
            {
                ["что ты отметил на карте"] = DialogueIntentKind.MapMarkerStatus,
                ["что отмечено на карте"] = DialogueIntentKind.MapMarkerStatus,
                ["что на карте отмечено"] = DialogueIntentKind.MapMarkerStatus,
                ["что ты нанес на карту"] = DialogueIntentKind.MapMarkerStatus,
                ["какие метки ты поставил"] = DialogueIntentKind.MapMarkerStatus,
                ["какие метки ты поставил на карте"] = DialogueIntentKind.MapMarkerStatus,
                ["покажи отмеченные места"] = DialogueIntentKind.MapMarkerStatus,
                ["что ты отметила"] = DialogueIntentKind.MapMarkerStatus,
                ["статус меток"] = DialogueIntentKind.MapMarkerStatus,
                ["what did you mark on the map"] = DialogueIntentKind.MapMarkerStatus,
                ["what have you marked"] = DialogueIntentKind.MapMarkerStatus,
                ["what have you marked on the map"] = DialogueIntentKind.MapMarkerStatus,
                ["what is marked on the map"] = DialogueIntentKind.MapMarkerStatus,
                ["map marker status"] = DialogueIntentKind.MapMarkerStatus,

                ["отмечай на карте"] = DialogueIntentKind.MapMarkersOn,
                ["отмечай места на карте"] = DialogueIntentKind.MapMarkersOn,
                ["отмечай находки на карте"] = DialogueIntentKind.MapMarkersOn,
                ["отмечай все на карте"] = DialogueIntentKind.MapMarkersOn,
                ["ставь метки на карте"] = DialogueIntentKind.MapMarkersOn,
                ["ставь метки"] = DialogueIntentKind.MapMarkersOn,
                ["включи метки на карте"] = DialogueIntentKind.MapMarkersOn,
                ["включи отметки на карте"] = DialogueIntentKind.MapMarkersOn,
                ["mark the map"] = DialogueIntentKind.MapMarkersOn,
                ["mark places on the map"] = DialogueIntentKind.MapMarkersOn,
                ["mark things on the map"] = DialogueIntentKind.MapMarkersOn,
                ["map marking on"] = DialogueIntentKind.MapMarkersOn,
                ["turn on map marking"] = DialogueIntentKind.MapMarkersOn,

                ["не отмечай на карте"] = DialogueIntentKind.MapMarkersOff,
                ["не отмечай места на карте"] = DialogueIntentKind.MapMarkersOff,
                ["не отмечай ничего на карте"] = DialogueIntentKind.MapMarkersOff,
                ["не ставь метки"] = DialogueIntentKind.MapMarkersOff,
                ["не ставь метки на карте"] = DialogueIntentKind.MapMarkersOff,
                ["выключи метки на карте"] = DialogueIntentKind.MapMarkersOff,
                ["выключи отметки на карте"] = DialogueIntentKind.MapMarkersOff,
                ["перестань отмечать на карте"] = DialogueIntentKind.MapMarkersOff,
                ["не отмечай"] = DialogueIntentKind.MapMarkersOff,
                ["dont mark the map"] = DialogueIntentKind.MapMarkersOff,
                ["don't mark the map"] = DialogueIntentKind.MapMarkersOff,
                ["do not mark the map"] = DialogueIntentKind.MapMarkersOff,
                ["stop marking the map"] = DialogueIntentKind.MapMarkersOff,
                ["map marking off"] = DialogueIntentKind.MapMarkersOff,
                ["turn off map marking"] = DialogueIntentKind.MapMarkersOff,
            };

        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default;
            // The 60-character cap applies to the raw input, before any punctuation is stripped.
            // Null or empty input is never treated as a map command.
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 60)
            {
                return false;
            }

            // Characters are removed anywhere in the string, not only at the ends. So «что
            // отмечено на карте?» and "map marker status!" both reduce to their keys, and Trim
            // then clears spaces left at the edges.
            string text = normalized.Replace("«", "").Replace("»", "")
                .Replace("\"", "").Replace("?", "").Replace("!", "").Trim();
            // A phrase with any extra or missing word, such as "please mark the map", finds no key
            // and returns false.
            if (!Exact.TryGetValue(text, out DialogueIntentKind kind))
            {
                return false;
            }

            // Map intents carry no number or payload, so the count is 0 and the resource string is
            // empty.
            result = DialogueParseResult.Parsed(new DialogueIntent(kind, 0, ""));
            return true;
        }
    }
}
