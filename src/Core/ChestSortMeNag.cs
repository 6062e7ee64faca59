using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Sort-Me leftovers told on the companion's own runs: each one is mentioned the first time it
    /// shows up. A leftover that is gone from the status is forgotten, so it is told again if it
    /// comes back.
    /// </summary>
    public static class ChestSortMeNag
    {
        public static List<string> Fresh(HashSet<string> announced, List<string> status)
        {
            if (announced == null) throw new ArgumentNullException(nameof(announced));
            var fresh = new List<string>();
            if (status == null) { announced.Clear(); return fresh; }
            announced.RemoveWhere(key => !status.Contains(key));
            foreach (string key in status)
            {
                if (announced.Add(key)) fresh.Add(key);
            }
            return fresh;
        }
    }
}
