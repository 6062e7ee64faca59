/*
 * Decides which worn item the companion upgrades, fetches materials for, or proposes to the owner,
 * and supplies the related voice matching, spare-gear counting and message texts.
 * GearUpgradeRules.StateOf classifies one candidate. Decide walks the candidates in slot-priority
 * order and turns the first fitting state into a decision, which WantsSourcing and ProposalKey
 * then read. GearSurplusRules counts the pack copies beyond the one kept per prefab.
 * GearUpgradeTexts holds bilingual entries with numbered placeholders and a pipe-separated list of
 * failure reasons indexed by GearUpgradeWhy.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // One item the companion could upgrade: its prefab and slot, its quality, the station it needs
    // and the one found near home, the owner's craft right, and the materials.
    public sealed class GearUpgradeCandidate
    {
        /// <summary>
        /// Never null, because the constructor maps null to "". StateOf treats an empty prefab as
        /// NoRecipe.
        /// </summary>
        public string Prefab { get; }
        public GearUpgradeSlot Slot { get; }
        /// <summary>
        /// Current level. StateOf rejects a value below 1 or above MaximumQuality as NoRecipe
        /// before any other test.
        /// </summary>
        public int Quality { get; }
        public int MaxQuality { get; }
        public bool RecipeUsable { get; }
        public string Station { get; }
        /// <summary>
        /// StationLevelFound at 0 or below means no station was found at all (NoStation). A found
        /// level below this needed level gives StationLevel.
        /// </summary>
        public int StationLevelNeeded { get; }
        public int StationLevelFound { get; }
        /// <summary>
        /// Without this right, Decide never returns Upgrade or Fetch for the item. At most it
        /// proposes the item with a NoRight offer.
        /// </summary>
        public bool CraftRight { get; }
        /// <summary>
        /// Never null, because a null list becomes an empty array, which StateOf then reports as
        /// NoRecipe.
        /// </summary>
        public IReadOnlyList<ToolReplacementMaterial> Materials { get; }

        /// <summary>
        /// One level above the current one, with no cap at MaxQuality; quality 3 gives 4 even when
        /// 3 is already the top level.
        /// </summary>
        public int NextQuality { get { return Quality + 1; } }

        /// <summary>
        /// Strings and the list are normalised against null, but the numbers are stored as given;
        /// StateOf does the range checks.
        /// </summary>
        public GearUpgradeCandidate(string prefab, GearUpgradeSlot slot, int quality, int maxQuality, bool recipeUsable, string station, int stationLevelNeeded, int stationLevelFound, bool craftRight, IReadOnlyList<ToolReplacementMaterial> materials)
        {
            Prefab = prefab ?? "";
            Slot = slot;
            Quality = quality;
            MaxQuality = maxQuality;
            RecipeUsable = recipeUsable;
            Station = station ?? "";
            StationLevelNeeded = stationLevelNeeded;
            StationLevelFound = stationLevelFound;
            CraftRight = craftRight;
            Materials = materials ?? Array.Empty<ToolReplacementMaterial>();
        }
    }

    /// <summary>
    /// Result of Decide. Chosen is an index into the list passed to Decide, or -1 when nothing was
    /// chosen.
    /// </summary>
    public readonly struct GearUpgradeDecision
    {
        public readonly GearUpgradeVerdict Verdict;
        public readonly int Chosen;
        public readonly GearUpgradeState State;
        public readonly GearUpgradeOffer Offer;

        public GearUpgradeDecision(GearUpgradeVerdict verdict, int chosen, GearUpgradeState state, GearUpgradeOffer offer)
        {
            Verdict = verdict;
            Chosen = chosen;
            State = state;
            Offer = offer;
        }

        /// <summary>
        /// Verdict None with Chosen -1. State reads MaxQuality and Offer None whatever the cause,
        /// so check Verdict before trusting State.
        /// </summary>
        public static readonly GearUpgradeDecision Nothing = new GearUpgradeDecision(GearUpgradeVerdict.None, -1, GearUpgradeState.MaxQuality, GearUpgradeOffer.None);
    }

    public static class GearUpgradeRules
    {
        // With more candidates than this nothing is decided.
        public const int MaximumCandidates = 8;
        /// <summary>
        /// Upper bound that StateOf accepts for a candidate's current quality.
        /// </summary>
        public const int MaximumQuality = 64;

        /// <summary>
        /// The base level is raised to at least 1, then one level is added per quality step above
        /// 1. With minimum 2 and quality 3 the result is 2 + 2 = 4; with minimum 0 and quality 1 it
        /// is 1. A quality of 0 or below adds nothing.
        /// </summary>
        public static int RequiredStationLevel(int minStationLevel, int quality)
        {
            return Math.Max(1, minStationLevel) + (Math.Max(0, quality - 1));
        }

        // Quality one takes the plain amount; higher qualities scale the per-level amount.
        public static int RequirementAmount(int amount, int amountPerLevel, int quality)
        {
            // Quality 1, 0 or negative all take the plain amount.
            if (quality <= 1)
            {
                return amount;
            }

            // The multiplier is quality - 1 up to quality 3, then 4 plus half a step per level.
            // Quality 2 gives 1, 3 gives 2, 4 gives 4, 5 gives 4.5 and 6 gives 5, so the
            // multiplier jumps from 2 to 4 between qualities 3 and 4. With amountPerLevel 3 at
            // quality 5, floor(4.5 * 3) = floor(13.5) = 13.
            return (int)Math.Floor((quality >= 4 ? 4d + ((quality - 4) / 2d) : quality - 1) * amountPerLevel);
        }

        /// <summary>
        /// The checks run in a fixed order and the first failing one decides the result. An item
        /// already at its top level reports MaxQuality even if its recipe is unusable, and a
        /// missing station is reported before any material problem.
        /// </summary>
        public static GearUpgradeState StateOf(GearUpgradeCandidate c)
        {
            if (c == null || c.Prefab.Length == 0 || c.Quality < 1 || c.Quality > GearUpgradeRules.MaximumQuality)
            {
                return GearUpgradeState.NoRecipe;
            }
            // Runs before the recipe test. A MaxQuality of 0 or below makes every otherwise valid
            // item count as maxed.
            if (c.Quality >= c.MaxQuality)
            {
                return GearUpgradeState.MaxQuality;
            }
            if (!c.RecipeUsable)
            {
                return GearUpgradeState.NoRecipe;
            }
            // An empty station name skips both station tests, so the item needs no station.
            if (c.Station.Length > 0)
            {
                if (c.StationLevelFound <= 0)
                {
                    return GearUpgradeState.NoStation;
                }
                if (c.StationLevelFound < c.StationLevelNeeded)
                {
                    return GearUpgradeState.StationLevel;
                }
            }

            // haveRecipe records that at least one real material line exists; pack and unreachable
            // collect shortage flags across all lines.
            bool haveRecipe = false;
            bool pack = false;
            bool unreachable = false;
            foreach (ToolReplacementMaterial material in c.Materials)
            {
                // Lines with an empty item name or a need of 0 or less are ignored. If every line
                // is ignored, the item is NoRecipe.
                if (material.Item.Length == 0 || material.Need <= 0)
                {
                    continue;
                }
                haveRecipe = true;
                if (material.Short)
                {
                    pack = true;
                }
                if (material.Unreachable)
                {
                    unreachable = true;
                }
            }

            if (!haveRecipe)
            {
                return GearUpgradeState.NoRecipe;
            }
            // An unreachable material outranks a short one; one unreachable line plus one short
            // line gives Materials, not Fetch.
            if (unreachable)
            {
                return GearUpgradeState.Materials;
            }
            // No counted line is short, so everything is already in the pack.
            if (!pack)
            {
                return GearUpgradeState.Ready;
            }
            // Something is short but every short item can be reached, so it can be fetched.
            return GearUpgradeState.Fetch;
        }

        /// <summary>
        /// Orders slots by the enum's underlying value; a lower value is tried first.
        /// </summary>
        private static int Priority(GearUpgradeSlot slot)
        {
            return (byte)slot;
        }

        /// <summary>
        /// Returns Nothing when away from home, when there is no list, or when there are more than
        /// MaximumCandidates entries. Null entries are skipped. With the right to craft, a Ready
        /// item is searched for first, then a Fetch item. Otherwise the first item that is still
        /// upgradable becomes a proposal.
        /// </summary>
        public static GearUpgradeDecision Decide(IReadOnlyList<GearUpgradeCandidate> candidates, bool atHome)
        {
            if (!atHome || candidates == null || candidates.Count == 0 || candidates.Count > MaximumCandidates)
            {
                return GearUpgradeDecision.Nothing;
            }

            // Holds indices rather than candidates, so Chosen can point back into the caller's
            // list.
            var order = new List<int>(candidates.Count);
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i] != null)
                {
                    order.Add(i);
                }
            }

            // Ties on slot fall back to list position. List.Sort is not stable, so without this,
            // items in the same slot could swap order between calls.
            order.Sort(delegate (int a, int b)
            {
                int pa = GearUpgradeRules.Priority(candidates[a].Slot);
                int pb = GearUpgradeRules.Priority(candidates[b].Slot);
                return pa == pb ? a.CompareTo(b) : pa.CompareTo(pb);
            });

            // A ready recipe beats one that still needs fetching
            foreach (GearUpgradeState want in new[] { GearUpgradeState.Ready, GearUpgradeState.Fetch })
            {
                // The state loop is the outer one, so a Ready item in a late slot beats a Fetch
                // item in an early slot. Within one state, the earliest slot wins.
                foreach (int index in order)
                {
                    GearUpgradeCandidate c = candidates[index];
                    if (!c.CraftRight)
                    {
                        continue;
                    }
                    GearUpgradeState state = StateOf(c);
                    if (state == want)
                    {
                        GearUpgradeVerdict verdict = want == GearUpgradeState.Ready ? GearUpgradeVerdict.Upgrade : GearUpgradeVerdict.Fetch;
                        // A chosen Upgrade or Fetch carries no offer; offers belong only to
                        // proposals.
                        return new GearUpgradeDecision(verdict, index, state, GearUpgradeOffer.None);
                    }
                }
            }

            // Second pass, which also covers items without craft right. Any Ready or Fetch item
            // that has the right was already returned above, so a Ready or Fetch state reaching
            // this loop means only the right is missing.
            foreach (int index in order)
            {
                GearUpgradeCandidate c = candidates[index];
                GearUpgradeState state = StateOf(c);
                if (state == GearUpgradeState.MaxQuality || state == GearUpgradeState.NoRecipe)
                {
                    continue;
                }
                GearUpgradeOffer offer;
                switch (state)
                {
                    case GearUpgradeState.Ready:
                    case GearUpgradeState.Fetch:
                        offer = GearUpgradeOffer.NoRight;
                        break;
                    case GearUpgradeState.Materials:
                        offer = GearUpgradeOffer.Materials;
                        break;
                    case GearUpgradeState.StationLevel:
                        offer = GearUpgradeOffer.StationLevel;
                        break;
                    // Reached for NoStation, and for any state not listed above.
                    default:
                        offer = GearUpgradeOffer.Station;
                        break;
                }
                return new GearUpgradeDecision(GearUpgradeVerdict.Propose, index, state, offer);
            }

            // Reached only when every non-null candidate is MaxQuality or NoRecipe, or all entries
            // are null.
            return GearUpgradeDecision.Nothing;
        }

        /// <summary>
        /// True only for a Materials proposal on an item the owner lets it craft, with a usable
        /// recipe, below its top level and with a high-enough station or none needed. In other
        /// words, missing materials are the only blocker. The candidate is not matched against
        /// decision.Chosen here, so the caller must pass the one the decision points to.
        /// </summary>
        public static bool WantsSourcing(GearUpgradeDecision decision, GearUpgradeCandidate candidate)
        {
            return candidate != null
                && decision.Verdict == GearUpgradeVerdict.Propose
                && decision.State == GearUpgradeState.Materials
                && decision.Offer == GearUpgradeOffer.Materials
                && candidate.CraftRight
                && candidate.RecipeUsable
                && candidate.Quality < candidate.MaxQuality
                && (candidate.Station.Length == 0 || candidate.StationLevelFound >= candidate.StationLevelNeeded);
        }

        /// <summary>
        /// Prefab, current quality and the offer's byte value joined by '|'; an empty string when
        /// the decision is not a proposal. The key changes once the quality rises or the offer
        /// changes, and stays the same for a repeat of the same proposal.
        /// </summary>
        public static string ProposalKey(GearUpgradeCandidate c, GearUpgradeDecision d)
        {
            return c == null || d.Verdict != GearUpgradeVerdict.Propose ? "" : c.Prefab + "|" + c.Quality + "|" + (byte)d.Offer;
        }
    }

    // Which slot the owner's voice is asking about, from one item name and its skill.
    public static class GearUpgradeVoiceRules
    {
        /// <summary>
        /// A null slot never matches. Gear matches any slot. Weapon-kind targets need the hands
        /// slot plus an exact, case-sensitive skill name, and a null skill is compared as "".
        /// </summary>
        public static bool Matches(GearUpgradeTarget target, GearUpgradeSlot? slot, string skill)
        {
            if (!slot.HasValue)
            {
                return false;
            }
            GearUpgradeSlot s = slot.Value;
            string sk = skill ?? "";
            switch (target)
            {
                case GearUpgradeTarget.Gear: return true;
                case GearUpgradeTarget.Weapon: return s == GearUpgradeSlot.Hands;
                // The four worn armour slots; the off-hand slot is not armour here.
                case GearUpgradeTarget.Armor: return s == GearUpgradeSlot.Chest || s == GearUpgradeSlot.Legs || s == GearUpgradeSlot.Helmet || s == GearUpgradeSlot.Shoulder;
                case GearUpgradeTarget.Sword: return s == GearUpgradeSlot.Hands && sk == "Swords";
                case GearUpgradeTarget.Axe: return s == GearUpgradeSlot.Hands && sk == "Axes";
                case GearUpgradeTarget.Club: return s == GearUpgradeSlot.Hands && sk == "Clubs";
                case GearUpgradeTarget.Spear: return s == GearUpgradeSlot.Hands && sk == "Spears";
                case GearUpgradeTarget.Knife: return s == GearUpgradeSlot.Hands && sk == "Knives";
                case GearUpgradeTarget.Bow: return s == GearUpgradeSlot.Hands && sk == "Bows";
                case GearUpgradeTarget.Crossbow: return s == GearUpgradeSlot.Hands && sk == "Crossbows";
                case GearUpgradeTarget.Polearm: return s == GearUpgradeSlot.Hands && sk == "Polearms";
                case GearUpgradeTarget.Shield: return s == GearUpgradeSlot.OffHand;
                case GearUpgradeTarget.Helmet: return s == GearUpgradeSlot.Helmet;
                case GearUpgradeTarget.Chest: return s == GearUpgradeSlot.Chest;
                case GearUpgradeTarget.Legs: return s == GearUpgradeSlot.Legs;
                case GearUpgradeTarget.Cape: return s == GearUpgradeSlot.Shoulder;
                default: return false;
            }
        }

        /// <summary>
        /// Gear has no case and, like any unlisted target, gets the default word for gear.
        /// </summary>
        public static string WordRu(GearUpgradeTarget target)
        {
            switch (target)
            {
                case GearUpgradeTarget.Weapon: return "оружие";
                case GearUpgradeTarget.Armor: return "броня";
                case GearUpgradeTarget.Sword: return "меч";
                case GearUpgradeTarget.Axe: return "топор";
                case GearUpgradeTarget.Club: return "дубина";
                case GearUpgradeTarget.Spear: return "копьё";
                case GearUpgradeTarget.Knife: return "нож";
                case GearUpgradeTarget.Bow: return "лук";
                case GearUpgradeTarget.Crossbow: return "арбалет";
                case GearUpgradeTarget.Polearm: return "алебарда";
                case GearUpgradeTarget.Shield: return "щит";
                case GearUpgradeTarget.Helmet: return "шлем";
                case GearUpgradeTarget.Chest: return "нагрудник";
                case GearUpgradeTarget.Legs: return "поножи";
                case GearUpgradeTarget.Cape: return "плащ";
                default: return "снаряжение";
            }
        }

        /// <summary>
        /// Targets not listed use their lower-cased enum name, so Crossbow gives "crossbow" and
        /// Shield gives "shield".
        /// </summary>
        public static string WordEn(GearUpgradeTarget target)
        {
            switch (target)
            {
                case GearUpgradeTarget.Legs: return "leg armor";
                case GearUpgradeTarget.Chest: return "chest armor";
                case GearUpgradeTarget.Gear: return "gear";
                default: return target.ToString().ToLowerInvariant();
            }
        }
    }

    // What counts as spare gear in the pack: one copy of each prefab is kept for use; the extra
    // copies the companion may wear can go to a chest.
    public static class GearSurplusRules
    {
        /// <summary>
        /// One pack slot as seen by DepositUnits. Stack defaults to 1.
        /// </summary>
        public readonly struct Slot
        {
            public readonly string Prefab;
            // May the companion wear any copy of this item at all
            public readonly bool Eligible;
            // Is this copy the extra one, above the single copy kept for use
            public readonly bool Surplus;
            public readonly int Stack;

            public Slot(string prefab, bool eligible, bool surplus, int stack = 1)
            {
                Prefab = prefab ?? "";
                Eligible = eligible;
                Surplus = surplus;
                Stack = stack;
            }
        }

        // Units the companion may give away, per prefab.
        public static Dictionary<string, int> DepositUnits(IReadOnlyList<Slot> pack)
        {
            // Keys are compared ordinally, so prefab names differing only in case are counted
            // apart.
            var units = new Dictionary<string, int>(StringComparer.Ordinal);
            if (pack == null)
            {
                return units;
            }
            // Prefabs whose kept copy has been seen; every later slot of such a prefab is skipped.
            var kept = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < pack.Count; i++)
            {
                Slot s = pack[i];
                // Slots with no prefab, not eligible, or with a stack below 1 are ignored.
                if (s.Prefab.Length == 0 || !s.Eligible || s.Stack < 1 || kept.Contains(s.Prefab))
                {
                    continue;
                }
                // Only single-unit surplus slots count. A surplus slot with a stack of 2 is taken
                // as the kept copy instead. Tracing slots [A surplus, A not surplus, A surplus]
                // gives A = 1: the first slot counts, the second is kept, and the third is
                // skipped.
                if (s.Surplus && s.Stack == 1)
                {
                    units.TryGetValue(s.Prefab, out int more);
                    units[s.Prefab] = more + 1;
                }
                else
                {
                    // The copy to keep: later slots of the same prefab are not counted.
                    kept.Add(s.Prefab);
                }
            }
            return units;
        }

        /// <summary>
        /// Adds only positive counts, and a null dictionary gives 0.
        /// </summary>
        public static int Total(IReadOnlyDictionary<string, int> units)
        {
            int n = 0;
            if (units != null)
            {
                foreach (KeyValuePair<string, int> kv in units)
                {
                    if (kv.Value > 0)
                    {
                        n += kv.Value;
                    }
                }
            }
            return n;
        }
    }

    public static class GearUpgradeTexts
    {
        /// <summary>
        /// Hands out the entry array itself as a read-only list, including WhyEntry as its last
        /// element.
        /// </summary>
        public static IReadOnlyList<GatherLimitTexts.Entry> All()
        {
            return Entries;
        }

        /// <summary>
        /// list is a '|'-separated text indexed by the GearUpgradeWhy value. A missing or empty
        /// part falls back to the same part of WhyEntry's Russian text. For example, an English
        /// list with three parts and index 5 returns Russian part 5. An index outside the Russian
        /// list as well gives "".
        /// </summary>
        public static string Pick(string list, GearUpgradeWhy why)
        {
            string[] parts = (list ?? "").Split('|');
            int index = (int)why;
            if (index >= 0 && index < parts.Length && parts[index].Length > 0)
            {
                return parts[index];
            }
            string[] ru = WhyEntry.Ru.Split('|');
            return index < 0 || index >= ru.Length ? "" : ru[index];
        }

        /// <summary>
        /// Linear, case-sensitive search that returns the first entry with the key, or a default
        /// entry and false.
        /// </summary>
        public static bool TryGet(string key, out GatherLimitTexts.Entry entry)
        {
            foreach (GatherLimitTexts.Entry candidate in Entries)
            {
                if (string.Equals(candidate.Key, key, StringComparison.Ordinal))
                {
                    entry = candidate;
                    return true;
                }
            }
            entry = default(GatherLimitTexts.Entry);
            return false;
        }

        /// <summary>
        /// Returns the key of the matching entry in Entries, or "" for None and any other offer.
        /// Note that StationLevel maps to "stationlow" and NoRight maps to "right".
        /// </summary>
        public static string OfferKey(GearUpgradeOffer offer)
        {
            switch (offer)
            {
                case GearUpgradeOffer.Hunt: return "gear.upgrade.offer.hunt";
                case GearUpgradeOffer.Chain: return "gear.upgrade.offer.chain";
                case GearUpgradeOffer.StationLevel: return "gear.upgrade.offer.stationlow";
                case GearUpgradeOffer.Materials: return "gear.upgrade.offer.materials";
                case GearUpgradeOffer.Station: return "gear.upgrade.offer.station";
                case GearUpgradeOffer.NoRight: return "gear.upgrade.offer.right";
                default: return "";
            }
        }

        /// <summary>
        /// Eight '|'-separated parts per language, in GearUpgradeWhy order, because Pick indexes
        /// them by that value. Reordering the parts, or putting a '|' inside one, shifts every
        /// reason after it.
        /// </summary>
        public static readonly GatherLimitTexts.Entry WhyEntry = new GatherLimitTexts.Entry("gear.upgrade.why",
            "нет твоего права изготовления этого предмета"
            + "|предмета для улучшения у меня нет или он уже на высшем уровне"
            + "|рецепт улучшения недоступен"
            + "|нет станции нужного уровня рядом (или она без крыши, без огня, не видна, под чужим защитным столбом)"
            + "|в рюкзаке не хватает материалов"
            + "|журнал имущества не подтвердил изменение: предметы восстановлены или удержаны журналом"
            + "|результат превысит переносимый вес"
            + "|это снаряжение я не использую: улучшаю только то, что ношу",
            "your craft permission for this item is missing"
            + "|I hold no such item to upgrade or it is at its top level"
            + "|the upgrade recipe is unavailable"
            + "|no station of the needed level is near (or it lacks a roof or fire, is out of sight, or is under someone else's ward)"
            + "|my pack lacks materials"
            + "|the inventory journal did not confirm the change: the items were restored or are held by the journal"
            + "|the result would exceed my carry weight"
            + "|I do not use this gear: I only upgrade what I wear");

        /// <summary>
        /// The {0} to {4} placeholders are filled by position. Most entries take the item name as
        /// {0} and the target level as {1}, and the station entries add the station name and
        /// levels.
        /// </summary>
        private static readonly GatherLimitTexts.Entry[] Entries = new GatherLimitTexts.Entry[]
        {
            new GatherLimitTexts.Entry("gear.upgrade.start",
                "Улучшаю «{0}» до уровня {1}: материалы из рюкзака, станция «{2}».",
                "Upgrading \"{0}\" to level {1}: materials from my pack, station \"{2}\"."),
            new GatherLimitTexts.Entry("gear.upgrade.fetch",
                "Беру из разрешённых сундуков материалы, чтобы улучшить «{0}» до уровня {1}.",
                "Taking materials from the chests you allowed to upgrade \"{0}\" to level {1}."),
            new GatherLimitTexts.Entry("gear.upgrade.done",
                "Улучшил «{0}»: теперь уровень {1}.",
                "Upgraded \"{0}\": it is level {1} now."),
            new GatherLimitTexts.Entry("gear.upgrade.failed",
                "Улучшить «{0}» не вышло: {1}",
                "Could not upgrade \"{0}\": {1}"),
            new GatherLimitTexts.Entry("gear.upgrade.offer.right",
                "Могу улучшить «{0}» до уровня {1}: станция и материалы есть. Нужно твоё право: скажи «разрешаю улучшать снаряжение» или разреши этот предмет во вкладке «Хозяйство».",
                "I can upgrade \"{0}\" to level {1}: the station and the materials are here. I need your permission: say \"you may upgrade your gear\" or allow this item in the Supplies tab."),
            new GatherLimitTexts.Entry("gear.upgrade.offer.station",
                "Чтобы улучшить «{0}» до уровня {1}, нужна станция «{2}» уровня {3} рядом с домом.",
                "To upgrade \"{0}\" to level {1} I need a \"{2}\" of level {3} near home."),
            new GatherLimitTexts.Entry("gear.upgrade.offer.materials",
                "Чтобы улучшить «{0}» до уровня {1}, не хватает: {2}.",
                "To upgrade \"{0}\" to level {1} I am missing: {2}."),
            new GatherLimitTexts.Entry("gear.upgrade.short",
                "{0}: есть {1} из {2}",
                "{0}: have {1} of {2}"),
            new GatherLimitTexts.Entry("gear.surplus.trip",
                "Ношу лишнее снаряжение ({0} шт.): отнесу его в разрешённый сундук.",
                "I carry spare gear ({0} pcs): taking it to a chest you allowed."),
            new GatherLimitTexts.Entry("gear.upgrade.walk",
                "Иду к станции, чтобы улучшить «{0}».",
                "Walking to the station to upgrade \"{0}\"."),
            new GatherLimitTexts.Entry("gear.upgrade.working",
                "Улучшаю «{0}» до уровня {1}.",
                "Upgrading \"{0}\" to level {1}."),
            new GatherLimitTexts.Entry("gear.upgrade.offer.stationlow",
                "Чтобы улучшить «{0}» до уровня {1}, нужна станция «{2}» уровня {3}, а рядом с домом у меня только уровня {4}. Сначала подними её (например, скажи «улучши верстак»).",
                "To upgrade \"{0}\" to level {1} I need a \"{2}\" of level {3}, but near home I only have level {4}. Raise it first (for example, say \"upgrade the workbench\")."),
            // The companion names what it would make itself and waits for one confirmation
            new GatherLimitTexts.Entry("gear.upgrade.offer.chain",
                "Чтобы улучшить «{0}» до уровня {1}, не хватает: {2}. Всё нужное я могу добыть и изготовить сам ({3}). Скажи «подтверждаю изготовление» — и я займусь этим; «отмени изготовление» — откажусь.",
                "To upgrade \"{0}\" to level {1} I am missing: {2}. I can get and make everything myself ({3}). Say \"confirm crafting\" and I will start; \"cancel crafting\" and I will drop it."),
            new GatherLimitTexts.Entry("gear.upgrade.offer.hunt",
                "Чтобы улучшить «{0}» до уровня {1}, не хватает: {2}. {3} добывается с существ: цепочка изготовления не охотится, отдай мне отдельный приказ добыть это.",
                "To upgrade \"{0}\" to level {1} I am missing: {2}. {3} comes from creatures: the crafting chain does not hunt, give me a separate order to get it."),
            new GatherLimitTexts.Entry("gear.upgrade.chainname",
                "{0}: улучшение до уровня {1}",
                "{0}: upgrade to level {1}"),
            WhyEntry,
        };
    }
}
