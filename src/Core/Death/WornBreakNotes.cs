/*
 * Remembers up to 16 recently broken worn items as prefab#quality keys, ordered oldest to newest,
 * and answers whether a given item is among them.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// The observed breaks of worn items, keyed by item id (prefab, quality). Bounded and
    /// oldest-dropped: past the capacity the oldest key is forgotten.
    /// </summary>
    public sealed class WornBreakNotes
    {
        public const int Capacity = 16;

        private readonly List<string> keys = new List<string>();

        public int Count => keys.Count;

        /// <summary>
        /// KeyOf("Axe", 2) gives "Axe#2"; the same prefab at another quality is a separate key.
        /// </summary>
        public static string KeyOf(string prefab, int quality) => prefab + "#" + quality;

        public bool Note(string prefab, int quality)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return false;
            }
            string key = KeyOf(prefab, quality);
            // Removing the key and adding it again moves a repeated note to the newest end, so the
            // list never holds a duplicate.
            keys.Remove(key);
            keys.Add(key);
            // With 16 keys already held, a 17th note drops the key at index 0, which is the least
            // recently noted.
            while (keys.Count > Capacity)
            {
                keys.RemoveAt(0);
            }
            return true;
        }

        public bool Broke(string prefab, int quality)
        {
            return !string.IsNullOrEmpty(prefab) && keys.Contains(KeyOf(prefab, quality));
        }

        public void Forget(string prefab, int quality)
        {
            if (!string.IsNullOrEmpty(prefab))
            {
                keys.Remove(KeyOf(prefab, quality));
            }
        }

        public void Clear()
        {
            keys.Clear();
        }
    }
}
