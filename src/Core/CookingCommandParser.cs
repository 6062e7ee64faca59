/*
 * Turns one line of chat into a cooking command, advances a cooking job by one verified port
 * operation, and checks whether a job record belongs to a given context. TryParse normalizes the
 * text, matches fixed status and cancel phrases in Russian and English, then a start verb with an
 * optional leading or trailing count. Advance asks the job for its next step, runs it through the
 * port, and accepts it only if the record moved by exactly one receipt and the one counter for
 * that step. CookingExecutionScope compares a record against world, npc, commander, owner and
 * command values and its active state.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Recognizes only an explicit chat command; never converts free text into chores.</summary>
    public static class CookingCommandParser
    {
        /// <summary>
        /// Returns false only for text that is rejected or unrecognized. A start phrase with no
        /// item, or a count outside 1 to 64, still returns true, with the command's last argument
        /// false.
        /// </summary>
        public static bool TryParse(string text, out CookingCommand command)
        {
            command = default;
            // Null, text over 384 characters, and any line break or NUL are refused before any
            // matching.
            if (text == null || text.Length > 384 || text.IndexOf('\n') >= 0 || text.IndexOf('\r') >= 0 ||
                text.IndexOf('\0') >= 0) return false;
            // Trims, drops trailing '.', '!' and '?', lowercases invariantly, and collapses
            // whitespace runs, since an empty separator array splits on whitespace. For example, "
            // Cook   2 Bread!! " becomes "cook 2 bread".
            string lower = string.Join(" ", text.Trim().TrimEnd('.', '!', '?').ToLowerInvariant()
                .Split(new char[0], System.StringSplitOptions.RemoveEmptyEntries));
            if (lower == "статус готовки" || lower == "как готовка" || lower == "cooking status") {
                command = new CookingCommand(CookingCommandKind.Status, "", 1, true);
                return true;
            }
            if (lower == "отмени готовку" || lower == "останови готовку" ||
                lower == "cancel cooking" || lower == "stop cooking") {
                command = new CookingCommand(CookingCommandKind.Cancel, "", 1, true);
                return true;
            }
            string rest = "";
            bool started = false;
            foreach (string verb in new[] { "приготовь", "испеки", "запеки", "cook", "bake" }) {
                // The verb must be a whole word, so "cookies" does not start a command.
                if (lower == verb || lower.StartsWith(verb + " ", System.StringComparison.Ordinal)) {
                    started = true;
                    rest = lower.Length == verb.Length ? "" : lower.Substring(verb.Length + 1);
                    break;
                }
            }
            if (!started) return false;
            // Bounded forms: bare, a leading count, or a trailing count.
            // A numeral is always an integer count; never guess a Valheim item id or re-interpret text.
            string[] words = rest.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            int count = 1;
            // A word with a leading sign counts as numeric, but NumberStyles.None rejects signs
            // and overflow. Such a word sets count 0, making the command invalid rather than
            // leaving it in the item text.
            if (words.Length > 0 && Numeric(words[0])) {
                if (!int.TryParse(words[0], System.Globalization.NumberStyles.None,
                                  System.Globalization.CultureInfo.InvariantCulture, out count)) count = 0;
                rest = string.Join(" ", words, 1, words.Length - 1);
            } else if (words.Length > 1 && Numeric(words[words.Length - 1])) {
                if (!int.TryParse(words[words.Length - 1], System.Globalization.NumberStyles.None,
                                  System.Globalization.CultureInfo.InvariantCulture, out count)) count = 0;
                rest = string.Join(" ", words, 0, words.Length - 1);
            }
            command = new CookingCommand(CookingCommandKind.Start, rest, count,
                rest.Length > 0 && count >= 1 && count <= 64);
            return true;
        }

        /// <summary>
        /// Any word starting with '-' or '+' returns true at once, so "-abc" counts as numeric.
        /// </summary>
        static bool Numeric(string value)
        {
            if (value.Length == 0) return false;
            if (value[0] == '-' || value[0] == '+') return true;
            for (int i = 0; i < value.Length; i++) if (value[i] < '0' || value[i] > '9') return false;
            return true;
        }
    }

    /// <summary>Advances a native cooking job one engine operation at a time.
    /// Every native outcome is verified before the step is reported as done.</summary>
    public static class CookingExecutionDriver
    {
        public static CookingStep Advance(CookingJob job, CookingFacts observation,
            ICookingOperationPort port)
        {
            // A null observation is passed on to job.Next unchecked.
            if (job == null || port == null) throw new System.ArgumentNullException(job == null ? "job" : "port");
            CookingStep step = job.Next(observation);
            // Record counters are snapshotted before the port runs so the change can be measured
            // afterward.
            bool ok; int loaded = job.Record.Loaded, fuel = job.Record.FuelLoads;
            int released = job.Record.Released, received = job.Record.Received;
            int receipts = job.Record.Receipts.Count;
            switch (step.Kind) {
                case CookingStepKind.Load: ok = port.Load(step.Slot); break;
                case CookingStepKind.Refuel: ok = port.Refuel(); break;
                case CookingStepKind.Release: ok = port.Release(step.Slot); break;
                case CookingStepKind.Pickup: ok = port.Pickup(); break;
                // Steps other than Load, Refuel, Release and Pickup are returned without calling
                // the port.
                default: return step;
            }
            // Requires a still-valid record, no pending operation, exactly one new receipt, and a
            // rise of one in only the counter matching this step kind.
            bool advanced = job.Record.Valid && job.Record.Pending == null &&
                job.Record.Receipts.Count == receipts + 1 &&
                job.Record.Loaded == loaded + (step.Kind == CookingStepKind.Load ? 1 : 0) &&
                job.Record.FuelLoads == fuel + (step.Kind == CookingStepKind.Refuel ? 1 : 0) &&
                job.Record.Released == released + (step.Kind == CookingStepKind.Release ? 1 : 0) &&
                job.Record.Received == received + (step.Kind == CookingStepKind.Pickup ? 1 : 0);
            if (ok && advanced) return step;
            // A port success that the record does not confirm, or any operation still pending,
            // fails the job as Unverified. A plain port failure with nothing pending leaves the
            // job alone but still reports Blocked.
            if (job.Record.Pending != null || ok) job.Fail(CookingReason.Unverified);
            return new CookingStep(CookingStepKind.Blocked, CookingReason.Unverified, -1);
        }
    }

    public static class CookingExecutionScope
    {
        // Compare every authority edge on values the continuation already holds.
        public static bool Matches(CookingRecord record, long world, string npc, long commander, long owner,
            long command)
        {
            // World, commander and owner must be non-zero, while command may be 0. An ownerless
            // record matches only when it is not an explicit order, and an explicit order must
            // also match the command nonce.
            return record != null && record.Valid && world != 0L && commander != 0L && owner != 0L && command >= 0L &&
                record.World == world && record.Npc == npc && record.Commander == commander &&
                (record.Owner == 0L && !record.ExplicitOrder || record.Owner == owner) &&
                (!record.ExplicitOrder || record.CommandNonce == command);
        }
        public static bool OwnsTick(CookingRecord record, bool explicitDriver)
        {
            // Only an active record whose explicit-order flag equals the calling driver's kind
            // owns the tick.
            return record != null && record.Valid && record.State == CookingState.Active &&
                record.ExplicitOrder == explicitDriver;
        }
        public static bool ProtectsInput(CookingRecord record, string prefab)
        {
            // True while an active record for this prefab still has loads outstanding.
            return record != null && record.Valid && record.State == CookingState.Active && record.Input == prefab &&
                record.Loaded < record.Requested;
        }
    }
}
