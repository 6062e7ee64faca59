using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core {
    /// <summary>Works out how a request for a chest right combines with the rights the chest already has.</summary>
    public sealed class ChestRightMerge {
        public ChestRightMergeVerdict Verdict { get; }

        /// <summary>The rights the chest should have after the request.</summary>
        public EconomyContainerRights Rights { get; }

        /// <summary>The named goods after the request: the existing ones first, then the new ones.</summary>
        public IReadOnlyList<string> Names { get; }

        /// <summary>Whether the chest lets every item be taken.</summary>
        public bool TakeAny { get; }

        /// <summary>Whether the chest lets every item be deposited.</summary>
        public bool DepositAny { get; }

        /// <summary>The request was already covered by the chest's rights.</summary>
        public bool AlreadyCovered { get; }

        private ChestRightMerge(ChestRightMergeVerdict verdict, EconomyContainerRights rights,
            IReadOnlyList<string> names, bool takeAny, bool depositAny, bool already) {
            Verdict = verdict;
            Rights = rights;
            Names = names;
            TakeAny = takeAny;
            DepositAny = depositAny;
            AlreadyCovered = already;
        }

        private static ChestRightMerge Refused(ChestRightMergeVerdict verdict) {
            return new ChestRightMerge(verdict, EconomyContainerRights.None, Array.Empty<string>(), false, false, false);
        }

        /// <param name="existingRights">What the chest lets the companion do now.</param>
        /// <param name="existingStored">Its stored goods as they stand - null or empty when nothing has been named.</param>
        /// <param name="right">The way the request asks.</param>
        /// <param name="requestAny">Whether the request covers every item.</param>
        /// <param name="requested">The goods it names under that way.</param>
        public static ChestRightMerge Plan(EconomyContainerRights existingRights, IReadOnlyList<string> existingStored,
            EconomyContainerRights right, bool requestAny, IReadOnlyList<string> requested) {
            // Only a single way is accepted. None, or Take and Deposit together, is refused with
            // Widen.
            if (right != EconomyContainerRights.Take && right != EconomyContainerRights.Deposit)
                return Refused(ChestRightMergeVerdict.Widen);

            IReadOnlyList<string> stored = existingStored ?? Array.Empty<string>();
            bool hadAnyTake = EconomyGrantItems.CoversAny(stored, existingRights, EconomyContainerRights.Take);
            bool hadAnyDeposit = EconomyGrantItems.CoversAny(stored, existingRights, EconomyContainerRights.Deposit);
            List<string> existingNames = EconomyGrantItems.Listed(stored);
            // Bits other than Take and Deposit pass through every path unchanged.
            EconomyContainerRights kept = existingRights & ~(EconomyContainerRights.Take | EconomyContainerRights.Deposit); // other bits
            bool heldTake = (existingRights & EconomyContainerRights.Take) != 0;
            bool heldDeposit = (existingRights & EconomyContainerRights.Deposit) != 0;
            // anyWiden means take is held but limited to named goods. sameWiden means the same for
            // deposit.
            bool anyWiden = heldTake && !hadAnyTake;
            bool sameWiden = heldDeposit && !hadAnyDeposit;

            if (requestAny) {
                // a request for everything of one way is that way's answer in full
                var heldAny = right == EconomyContainerRights.Take ? hadAnyTake : hadAnyDeposit;
                if (right == EconomyContainerRights.Take) { hadAnyTake = true; heldTake = true; anyWiden = false; }
                else { hadAnyDeposit = true; heldDeposit = true; sameWiden = false; }
                // If neither way is limited to names and no other bits remain, the named list
                // qualifies nothing, so it is dropped.
                if (!anyWiden && !sameWiden && kept == EconomyContainerRights.None) existingNames = new List<string>();
                // AlreadyCovered reports whether this way covered every item before the request.
                return Finish(kept, heldTake, heldDeposit, existingNames, hadAnyTake, hadAnyDeposit, heldAny);
            }

            requested = requested ?? Array.Empty<string>();
            // the way already covers every item
            if (right == EconomyContainerRights.Take ? hadAnyTake : hadAnyDeposit)
                return Finish(kept, heldTake, heldDeposit, existingNames, hadAnyTake, hadAnyDeposit, true);

            // If neither way is limited to names, the request starts from an empty list and the
            // old names are discarded.
            bool others = right == EconomyContainerRights.Take ? sameWiden : anyWiden;
            bool primary = right == EconomyContainerRights.Take ? anyWiden : sameWiden;
            List<string> names = others || primary ? existingNames : new List<string>();
            // with goods already named, a take must name them all and a deposit must stay within the taken ones
            if (others || primary) {
                // When take is limited, a deposit may only name goods already named. Otherwise any
                // deposit list passes.
                if (right == EconomyContainerRights.Take) {
                    // A take must repeat every named good. With Wood and Stone named, asking for
                    // Wood alone is refused, while Wood, Stone and Coal succeed and store all
                    // three.
                    if (!Covers(requested, names)) return Refused(ChestRightMergeVerdict.Widen);
                }
                else if (anyWiden && !Covers(names, requested)) return Refused(ChestRightMergeVerdict.Widen);
            }

            // the existing names plus the requested ones
            var union = new List<string>(names);
            // Existing names stay first, then new ones follow in request order, each once.
            foreach (var prefab in requested) if (!union.Contains(prefab)) union.Add(prefab);
            if (right == EconomyContainerRights.Take) heldTake = true; else heldDeposit = true;
            return Finish(kept, heldTake, heldDeposit, union, hadAnyTake, hadAnyDeposit, false);
        }

        private static ChestRightMerge Finish(EconomyContainerRights kept, bool heldTake, bool heldDeposit,
            List<string> names, bool takeAny, bool depositAny, bool already) {
            // Take and Deposit are set only when held, on top of the kept bits.
            var rights = kept | (heldTake ? EconomyContainerRights.Take : 0) | (heldDeposit ? EconomyContainerRights.Deposit : 0);
            // at most 32 stored entries per chest
            if (EconomyGrantItems.Stored(names, rights, takeAny, depositAny).Count > 32)
                return Refused(ChestRightMergeVerdict.TooMany);
            // TakeAny and DepositAny are true only when that way is also held.
            return new ChestRightMerge(ChestRightMergeVerdict.Ok, rights, names, takeAny && heldTake,
                depositAny && heldDeposit, already);
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, and an empty part always counts as
        /// covered.
        /// </summary>
        private static bool Covers(IReadOnlyList<string> whole, IReadOnlyList<string> part) {
            var set = new HashSet<string>(whole, StringComparer.Ordinal);
            return set.IsSupersetOf(part);
        }
    }
}
