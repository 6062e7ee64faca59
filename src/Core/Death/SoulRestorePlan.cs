/*
 * Carries the result of a restore plan: whether it is usable, a mode, the entries to write,
 * skipped names and a reason.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    public sealed class SoulRestorePlan
    {
        public bool Usable;
        public int Mode = 1;
        public readonly List<SoulEntry> Writes = new List<SoulEntry>();
        public readonly List<string> Skipped = new List<string>();
        public string Reason = "";
    }
}
