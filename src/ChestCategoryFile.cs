/*
 * Keeps the chest category table in a static field and refreshes it from a text file in the config
 * folder. Tick checks at most every two seconds unless forced. If the file is missing, Tick first
 * writes it from the game's item database, giving each item its built-in category. When the file's
 * stamp changes, Tick parses the text again. An invalid parse leaves its Problem for TakeProblem
 * to hand out once. A thrown exception restores the built-in table and delays the next check to 30
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// chest-categories.txt: user-editable item → category rules next to the other LivingCompanion files
    /// (BepInEx/config/LivingCompanion/). It is written from the built-in categories on first start and read
    /// again while the game runs whenever it changes. A broken file never stops work: the built-in categories
    /// are used.
    /// </summary>
    internal static class ChestCategoryFile
    {
        internal const string FileName = "chest-categories.txt";

        private static ChestCategoryTable table = ChestCategoryTable.BuiltIn;
        /// <summary>
        /// This start value is one that no real stamp is likely to match, so the first check that
        /// finds the file reads it.
        /// </summary>
        private static long stamp = long.MinValue;
        /// <summary>
        /// Zero lets the very first Tick run at once.
        /// </summary>
        private static float nextCheck;
        private static string pendingWarning = "";
        /// <summary>
        /// This is set only when a write throws and is never cleared, so a failed first-start write
        /// is not tried again this session.
        /// </summary>
        private static bool writeGaveUp;
        private static ManualLogSource log;

        internal static string FilePath
        {
            get { return Path.Combine(Paths.ConfigPath, "LivingCompanion", FileName); }
        }

        internal static ChestCategoryTable Table
        {
            get { return table; }
        }

        internal static void Tick(bool force = false)
        {
            float now = Time.unscaledTime;
            if (now < nextCheck && !force)
            {
                return;
            }
            // Unscaled time keeps the check running while the game is paused. It is set before the
            // try block so the catch block can push it further out to 30 seconds.
            nextCheck = now + 2f;
            try
            {
                string path = FilePath;
                if (!File.Exists(path))
                {
                    // Returns early while the item database is not ready. Tick retries two seconds
                    // later.
                    if (writeGaveUp || !TryWriteFirstStart(path))
                    {
                        return;
                    }
                }
                FileInfo info = new FileInfo(path);
                // The stamp XORs the last write time with the length, so an edit that changes
                // either one usually changes the stamp.
                long current = info.Exists ? info.LastWriteTimeUtc.Ticks ^ info.Length : 0;
                if (current == stamp)
                {
                    return;
                }
                // The stamp is stored before reading. If the read throws, the same unchanged file
                // is not retried, and the built-in table set in the catch block stays in place.
                stamp = current;
                string text = File.ReadAllText(path, Encoding.UTF8);
                // The parsed table replaces the current one whether or not it is Valid.
                table = ChestCategoryTable.Parse(text);
                if (table.Valid)
                {
                    pendingWarning = "";
                    Log().LogInfo("LC_DIAG chest-categories: chest-categories.txt read, " + table.ExactCount + " item names and " + table.WildcardCount + " wildcards override the built-in categories");
                }
                else
                {
                    string message = "chest-categories.txt is not valid (" + table.Problem + "): the built-in categories stay in use";
                    Log().LogWarning("LC_DIAG chest-categories: " + message);
                    pendingWarning = table.Problem;
                }
            }
            catch (Exception ex)
            {
                table = ChestCategoryTable.BuiltIn;
                nextCheck = now + 30f;
                Log().LogWarning("LC_DIAG chest-categories: chest-categories.txt could not be read (" + ex.GetType().Name + "): the built-in categories stay in use");
            }
        }

        /// <summary>
        /// Returns the pending problem and clears it, so each problem is handed out once. An empty
        /// result means nothing is pending.
        /// </summary>
        internal static string TakeProblem()
        {
            string text = pendingWarning;
            pendingWarning = "";
            return text;
        }

        private static ManualLogSource Log()
        {
            if (log == null)
            {
                log = Logger.CreateLogSource("LivingCompanion.ChestSort");
            }
            return log;
        }

        private static bool TryWriteFirstStart(string path)
        {
            ObjectDB database = ObjectDB.instance;
            // Needs at least 100 items and a ZNetScene, which means the game's item list is
            // loaded. Otherwise Tick tries again later.
            if (database == null || database.m_items == null || database.m_items.Count < 100 || ZNetScene.instance == null)
            {
                return false;
            }
            List<KeyValuePair<string, ChestSortCategory>> rows = new List<KeyValuePair<string, ChestSortCategory>>(database.m_items.Count);
            foreach (GameObject item in database.m_items)
            {
                // Unity's bool conversion skips destroyed or missing prefabs.
                if (!item)
                {
                    continue;
                }
                ItemDrop drop = item.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                {
                    continue;
                }
                rows.Add(new KeyValuePair<string, ChestSortCategory>(item.name, ChestSortWorld.BuiltInCategory(item.name, drop.m_itemData.m_shared)));
            }
            try
            {
                string text = ChestCategoryTable.Render(rows);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writes UTF-8 without a byte order mark.
                File.WriteAllText(path, text, new UTF8Encoding(false));
                Log().LogInfo("LC_DIAG chest-categories: wrote chest-categories.txt with " + rows.Count + " items from the built-in categories; edit it to move items (see the comments inside)");
                return true;
            }
            catch (Exception ex)
            {
                writeGaveUp = true;
                Log().LogWarning("LC_DIAG chest-categories: chest-categories.txt could not be written (" + ex.GetType().Name + "): the built-in categories stay in use");
                return false;
            }
        }
    }
}
