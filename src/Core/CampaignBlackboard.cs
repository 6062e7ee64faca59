/*
 * Keeps a small ordered list of key/value entries, each with a point, and finds them by a linear
 * ordinal scan. Set cleans its inputs, updates an existing entry in place, or appends a new one
 * while fewer than 32 are held. TryGet and Remove match the key exactly as given, without
 * cleaning, so they only find the stored trimmed form.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Shared conversational memory: up to 32 keyed entries, keys and values
    /// trimmed and capped in length.
    /// </summary>
    public sealed class CampaignBlackboard
    {
        public IReadOnlyList<Entry> Entries => entries;
        public int Count => entries.Count;

        /// <summary>
        /// Returns false when the cleaned key is empty or a new key would exceed 32 entries. A null
        /// value is stored as "". Key "  mood  " is stored as "mood".
        /// </summary>
        public bool Set(string key, string value, CampaignPoint point = default)
        {
            key = Clean(key, 96);
            value = Clean(value, 160);
            if (key.Length == 0) return false;
            for (int a = 0; a < entries.Count; a++)
                if (string.Equals(entries[a].Key, key, StringComparison.Ordinal))
                {
                    entries[a].Value = value;
                    entries[a].Point = point;
                    return true;
                }
            // The cap applies only to new keys, so updating an existing key still succeeds when 32
            // are held.
            if (entries.Count >= 32) return false;
            // TryGet hands out this same object, and later Set calls change it in place, so
            // holders of an Entry see the update.
            entries.Add(new Entry { Key = key, Value = value, Point = point });
            return true;
        }

        public bool TryGet(string key, out Entry entry)
        {
            entry = null;
            if (key == null) return false;
            for (int a = 0; a < entries.Count; a++)
                if (string.Equals(entries[a].Key, key, StringComparison.Ordinal))
                {
                    entry = entries[a];
                    return true;
                }
            return false;
        }

        public bool Remove(string key)
        {
            for (int a = 0; a < entries.Count; a++)
                if (string.Equals(entries[a].Key, key, StringComparison.Ordinal))
                {
                    entries.RemoveAt(a);
                    return true;
                }
            return false;
        }

        public void Clear() => entries.Clear();
        /// <summary>
        /// Null or empty text gives "". Trimming happens before the cut, so a 200-character value
        /// keeps its first 160 trimmed characters.
        /// </summary>
        private static string Clean(string text, int limit)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string value = text.Trim();
            return value.Length <= limit ? value : value.Substring(0, limit);
        }

        private readonly List<Entry> entries = new List<Entry>();

        public sealed class Entry
        {
            public string Key = "";
            public string Value = "";
            public CampaignPoint Point;
        }
    }
}
