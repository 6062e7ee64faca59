/*
 * Turns a target boss into an ordered list of preparation and fight stages for every boss up to it
 * that is not yet defeated. Plan looks the target up, and a fresh Builder walks
 * BossChainData.Steps until it passes the target's Order, planning each undefeated boss through
 * PlanBoss. The Builder seeds a stock of held counts, a set of gear names and a set of defeat keys
 * from WorldFacts. Planning a boss spends from that stock and adds its defeat key, so a later boss
 * neither reuses the same items nor sees that boss's tier gates as closed. Items the game still
 * locks become prep or gear limits instead of stages, and the stage list stops at MaximumStages
 * with a Truncated plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One stage of the boss chain: what to do, where, and why.
    /// </summary>
    public sealed class BossChainStage
    {
        /// <summary>
        /// Sources is passed through BossChainData.Frozen; every other value is stored as given.
        /// Index is zero-based, since Builder.Add passes the current stage count.
        /// </summary>
        public BossChainStage(int index, string bossId, BossChainStageKind kind, CampaignPhaseKind phaseKind, string subject, int amount, string where, string why, bool needsExploration, string unknown, bool recipeKnown, IReadOnlyList<string> sources, int tier = 0, string station = "", int stationLevel = 0)
        {
            Index = index;
            BossId = bossId;
            Kind = kind;
            PhaseKind = phaseKind;
            Subject = subject;
            Amount = amount;
            Where = where;
            Why = why;
            NeedsExploration = needsExploration;
            Unknown = unknown;
            RecipeKnown = recipeKnown;
            Sources = BossChainData.Frozen(sources);
            Tier = tier;
            Station = station;
            StationLevel = stationLevel;
        }

        public int Index { get; }
        public string BossId { get; }
        public BossChainStageKind Kind { get; }
        public CampaignPhaseKind PhaseKind { get; }
        public string Subject { get; }
        public int Amount { get; }
        public string Where { get; }
        public string Why { get; }
        public bool NeedsExploration { get; }
        public string Unknown { get; }
        public bool RecipeKnown { get; }
        public IReadOnlyList<string> Sources { get; }
        public int Tier { get; }
        public string Station { get; }
        public int StationLevel { get; }

        public override string ToString()
        {
            // Index is printed one-based, so the first stage reads "1. ...". The amount suffix
            // appears only when Amount is not 1: Index 0 with Amount 3 gives "1. <boss> <kind>
            // <subject> x3". Where and Unknown must not be null, because their Length is read.
            return (Index + 1) + ". " + BossId + " " + Kind + " " + Subject + (Amount != 1 ? " x" + Amount : "") + (Where.Length > 0 ? " @" + Where : "") + (NeedsExploration ? " [explore]" : "") + (Unknown.Length > 0 ? " [unknown: " + Unknown + "]" : "") + " <" + PhaseKind + "> " + Why;
        }
    }

    /// <summary>
    /// Limit: an item the chain needs, but the game still locks. Never a step.
    /// </summary>
    public sealed class BossChainPrepLimit
    {
        /// <summary>
        /// Builder fills Gate from BossChainCamp.KitGate or BossChainProgression.Gate for the item,
        /// and only when a kit or prep item is short while that gate is at or above the boss's
        /// Order.
        /// </summary>
        public BossChainPrepLimit(string bossId, BossChainStageKind kind, string item, int gate)
        {
            BossId = bossId;
            Kind = kind;
            Item = item;
            Gate = gate;
        }

        public string BossId { get; }
        public BossChainStageKind Kind { get; }
        public string Item { get; }
        public int Gate { get; }
    }

    /// <summary>
    /// Planner switches.
    /// </summary>
    public sealed class BossChainPlanOptions
    {
        /// <summary>
        /// GateGear switches PlanGear to the per-slot tier descent and adds crafting-station notes
        /// to gear stages. Camp adds the camp kit and the camp and coach stages. Portal adds a
        /// portal kit when the altar counts as far. Home adds a return stage after the trophy.
        /// </summary>
        public bool GateGear;
        public bool Camp;
        public bool Portal;
        public bool Home;
        /// <summary>
        /// Called with the boss id and a gear piece's item. If it returns true for any piece of a
        /// tier, that whole tier counts as skipped for that boss in GateGear mode. A null value
        /// skips nothing.
        /// </summary>
        public Func<string, string, bool> Skipped;
    }

    public sealed class BossChainGearLimit
    {
        /// <summary>
        /// PlanGearSlot fills Wanted with the table-tier piece and Reason with "gate",
        /// "unreachable" or "skipped". Gate holds the id of the step whose defeat opens the tier,
        /// or is empty. Next holds the lower-tier piece the plan asks for, or is empty when the
        /// held gear already settles the slot.
        /// </summary>
        public BossChainGearLimit(string bossId, BossChainGearSlot slot, string wanted, string reason, string gate, string next)
        {
            BossId = bossId;
            Slot = slot;
            Wanted = wanted;
            Reason = reason;
            Gate = gate;
            Next = next;
        }

        public string BossId { get; }
        public BossChainGearSlot Slot { get; }
        public string Wanted { get; }
        public string Reason { get; }
        public string Gate { get; }
        public string Next { get; }
    }

    /// <summary>
    /// The chain read as a plan. Status is the state of the chain.
    /// GearLimits are the items the chain settles at below the boss's table tier.
    /// </summary>
    public sealed class BossChainPlan
    {
        public BossChainPlan(BossChainPlanStatus status, BossChainStep target, IReadOnlyList<BossChainStage> stages, string reason, IReadOnlyList<BossChainGearLimit> gearLimits = null, IReadOnlyList<BossChainPrepLimit> prepLimits = null)
        {
            Status = status;
            Target = target;
            // The stages are copied into a new array, so stages the Builder adds later cannot
            // change this plan. Null limit lists become empty lists.
            Stages = Array.AsReadOnly(stages.ToArray());
            Reason = reason;
            GearLimits = Array.AsReadOnly((gearLimits ?? new BossChainGearLimit[0]).ToArray());
            PrepLimits = Array.AsReadOnly((prepLimits ?? new BossChainPrepLimit[0]).ToArray());
        }

        public BossChainPlanStatus Status { get; }
        public BossChainStep Target { get; }
        public IReadOnlyList<BossChainStage> Stages { get; }
        public string Reason { get; }
        public IReadOnlyList<BossChainGearLimit> GearLimits { get; }
        public IReadOnlyList<BossChainPrepLimit> PrepLimits { get; }
        /// <summary>
        /// Both properties are computed on every read. Bosses lists the boss ids of Fight stages in
        /// plan order.
        /// </summary>
        public bool NeedsExploration => Stages.Any(s => s.NeedsExploration);
        public IReadOnlyList<string> Bosses => Stages.Where(s => s.Kind == BossChainStageKind.Fight).Select(s => s.BossId).ToList().AsReadOnly();

        public string Describe()
        {
            var lines = new StringBuilder();
            // The header reads, for example, "Ready -> <id>: 12 stages to <name>". Each stage's
            // ToString line follows it.
            lines.Append(Status).Append(Target != null ? " -> " + Target.Id : "").Append(": ").Append(Reason).AppendLine();
            foreach (var stage in Stages)
            {
                lines.AppendLine(stage.ToString());
            }
            return lines.ToString();
        }
    }

    // ---- planning --------------------------------------------------------

    /// <summary>
    /// Meads, food, the gear and the summon items for one boss, then the boss
    /// itself.
    /// </summary>
    public static class BossChainPlanner
    {
        /// <summary>
        /// MaximumStages caps the plan's length. FoodUnits is the number of food units wanted per
        /// boss, summed over its listed foods. MeadUnits is wanted for each mead separately.
        /// </summary>
        public const int MaximumStages = 192;
        public const int FoodUnits = 3;
        public const int MeadUnits = 2;

        /// <summary>
        /// One tier's gear: the first Weapon, Chest and Legs names of that tier.
        /// </summary>
        public static IReadOnlyList<string> GearFor(int tier)
        {
            // Tiers outside 1 to 5 give an empty list. Otherwise the list has one name per slot,
            // in Weapon, Chest, Legs order, taken from the first piece BossChainGear.For returns.
            if (tier < 1 || tier > 5)
            {
                return Array.AsReadOnly(new string[0]);
            }
            var names = new List<string>();
            foreach (var slot in GearSlots)
            {
                names.Add(BossChainGear.For(slot, tier)[0].Item);
            }
            return names.AsReadOnly();
        }

        /// <summary>
        /// Plans the target boss and every boss before it that is not yet
        /// defeated.
        /// </summary>
        public static BossChainPlan Plan(string targetBoss, WorldFacts facts, BossChainPlanOptions options = null)
        {
            var target = BossChainData.Find(targetBoss);
            if (target == null)
            {
                // An unknown target gets an UnknownTarget plan with no stages and no limits. A
                // null facts is replaced by an empty WorldFacts.
                return new BossChainPlan(BossChainPlanStatus.UnknownTarget, null, new BossChainStage[0], "'" + targetBoss + "' is not a boss of the chain", null, null);
            }
            return new Builder(facts ?? new WorldFacts(), target, options).Build();
        }

        private static readonly BossChainGearSlot[] GearSlots = { BossChainGearSlot.Weapon, BossChainGearSlot.Chest, BossChainGearSlot.Legs };
        /// <summary>
        /// SlotNames is read by the same index as GearSlots; PlanGear passes that index on as s.
        /// </summary>
        private static readonly string[] SlotNames = { "weapon", "chest armor", "leg armor" };

        /// <summary>
        /// Each Plan call builds a new Builder, so all of its mutable state starts again from the
        /// facts.
        /// </summary>
        private sealed class Builder
        {
            private readonly WorldFacts facts;
            private readonly BossChainStep target;
            private readonly BossChainPlanOptions options;
            private bool truncated;
            private readonly List<BossChainStage> stages = new List<BossChainStage>();
            /// <summary>
            /// Only positive inventory counts enter the stock, so Held gives 0 and Spend does
            /// nothing for items the player has none of. Lookups ignore case.
            /// </summary>
            private readonly Dictionary<string, int> stock = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Holds equipped item names, every held item name, and each gear piece the plan itself
            /// asks to craft.
            /// </summary>
            private readonly HashSet<string> gear = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Holds the defeat keys from the facts and the keys of bosses already planned in this
            /// run. PlanGearSlot reads it to decide whether a tier's gate is open.
            /// </summary>
            private readonly HashSet<string> downKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            private readonly List<BossChainGearLimit> limits = new List<BossChainGearLimit>();
            private readonly List<BossChainPrepLimit> prepLimits = new List<BossChainPrepLimit>();

            public Builder(WorldFacts facts, BossChainStep target, BossChainPlanOptions options)
            {
                this.facts = facts;
                this.target = target;
                this.options = options ?? new BossChainPlanOptions();
                if (facts.Inventory != null)
                {
                    foreach (var item in facts.Inventory)
                    {
                        if (item.Value > 0)
                        {
                            stock[item.Key] = item.Value;
                        }
                    }
                }
                if (facts.Equipped != null)
                {
                    foreach (var item in facts.Equipped)
                    {
                        gear.Add(item);
                    }
                }
                // A piece in hand is gear in every question a boss page asks.
                foreach (var held in stock.Keys)
                {
                    gear.Add(held);
                }
                if (facts.DefeatedKeys != null)
                {
                    foreach (var key in facts.DefeatedKeys)
                    {
                        downKeys.Add(key);
                    }
                }
            }

            public BossChainPlan Build()
            {
                // The loop stops at the first step whose Order exceeds the target's, or once the
                // stage cap is hit. Whether to plan a step is decided by facts.Defeated, not by
                // downKeys.
                foreach (var step in BossChainData.Steps)
                {
                    if (step.Order > target.Order || truncated)
                    {
                        break;
                    }
                    if (!facts.Defeated(step.DefeatKey))
                    {
                        PlanBoss(step);
                        // Adding the key after planning lets the next bosses treat this one as
                        // down when their gear gates are checked.
                        downKeys.Add(step.DefeatKey);
                    }
                }
                if (truncated)
                {
                    return new BossChainPlan(BossChainPlanStatus.Truncated, target, stages, "the plan reached " + MaximumStages + " stages and was cut", limits, prepLimits);
                }
                // Zero stages can only mean nothing was planned: every boss that is planned adds
                // at least its travel, summon and fight stages, and truncation is checked first.
                if (stages.Count == 0)
                {
                    return new BossChainPlan(BossChainPlanStatus.AlreadyDefeated, target, stages, target.NameRu + " and every boss before it are already defeated", limits, prepLimits);
                }
                return new BossChainPlan(BossChainPlanStatus.Ready, target, stages, stages.Count + " stages to " + target.NameRu, limits, prepLimits);
            }

            private void Add(BossChainStep boss, BossChainStageKind kind, CampaignPhaseKind phase, string subject, int amount, string where, string why, bool explore = false, string unknown = "", bool recipeKnown = true, IReadOnlyList<string> sources = null, int tier = 0, string station = "", int stationLevel = 0)
            {
                // Once 192 stages exist, each further Add is dropped and truncated is set. The
                // current boss's remaining stages are lost too, and Build then stops before the
                // next step.
                if (stages.Count >= MaximumStages)
                {
                    truncated = true;
                    return;
                }
                stages.Add(new BossChainStage(stages.Count, boss.Id, kind, phase, subject, amount, where, why, explore, unknown, recipeKnown, sources ?? new string[0], tier, station, stationLevel));
            }

            private int Held(string item)
            {
                int held;
                return stock.TryGetValue(item, out held) ? held : 0;
            }

            /// <summary>
            /// Spending keeps one boss's needs off the next one's page.
            /// </summary>
            private void Spend(string item, int units)
            {
                // Nothing happens for non-positive units or items not in stock. The count is
                // clamped at zero, so spending 3 of 2 held leaves 0.
                int held;
                if (units <= 0 || !stock.TryGetValue(item, out held))
                {
                    return;
                }
                stock[item] = Math.Max(0, held - units);
            }

            /// <summary>
            /// Preparation stages come before the altar. Travel, summon, fight and trophy always
            /// follow in that order, and the Fight stage is the one the plan's Bosses list reads.
            /// </summary>
            private void PlanBoss(BossChainStep boss)
            {
                PlanGear(boss);
                PlanFood(boss);
                PlanMeads(boss);
                PlanSummonItems(boss);
                if (options.Camp)
                {
                    PlanCampKit(boss);
                }
                if (options.Portal)
                {
                    PlanPortalKit(boss);
                }
                PlanAltar(boss);
                Add(boss, BossChainStageKind.Travel, CampaignPhaseKind.None, boss.Id, 1, boss.Altar.Location, "walk to the altar of " + boss.NameRu + " in " + boss.Biome);
                if (options.Camp)
                {
                    // These stages are added whenever Camp is set, even when the kit was listed as
                    // short or as a prep limit.
                    Add(boss, BossChainStageKind.StageCamp, CampaignPhaseKind.SummonBoss, boss.Id, 1, boss.Altar.Location, "make a small camp (workbench, roof, fire pit) 25-40 m from the altar of " + boss.NameRu + " on the side we come from; said aloud and skipped without the kit or the right to build");
                    Add(boss, BossChainStageKind.SummonCoach, CampaignPhaseKind.SummonBoss, boss.Id, 1, boss.Altar.Location, "eat up to " + FoodUnits + " food buffs and rest by the camp fire until Rested and health and stamina are at the readiness floor, then summon; a bad fight breaks off to that fire");
                }
                // The spawn delay uses invariant culture with up to three decimals, so 3.5 prints
                // as "3.5".
                Add(boss, BossChainStageKind.Summon, CampaignPhaseKind.SummonBoss, boss.Id, boss.Summon.Count, boss.Altar.Location, "offer " + boss.Summon.Count + " " + boss.Summon.Item + (boss.Altar.OnStands ? " on the item stands" : " in the bowl") + "; " + boss.NameRu + " appears after " + boss.Altar.SpawnDelaySeconds.ToString("0.###", CultureInfo.InvariantCulture) + " s");
                Add(boss, BossChainStageKind.Fight, CampaignPhaseKind.FightBoss, boss.Id, 1, boss.Altar.Location, "defeat " + boss.NameRu + " (" + boss.DefeatKey + "), hazards: " + string.Join(", ", boss.Prep.ArenaHazards));
                Add(boss, BossChainStageKind.UnlockProduce, CampaignPhaseKind.TakeTrophy, boss.Unlock.Item, 1, boss.Altar.Location, "take " + boss.Unlock.Item + (boss.Unlock.Army.Length > 0 ? ", it opens " + boss.Unlock.Army : "") + (boss.Unlock.Output.Length > 0 ? " and " + boss.Unlock.Output : ""));
                if (options.Home)
                {
                    Add(boss, BossChainStageKind.ReturnHome, CampaignPhaseKind.None, boss.Id, 1, "", "after the kill of " + boss.NameRu + " and the loot go home: through a portal pair when one is known and clearly shorter, else on foot");
                }
            }

            private void PlanCampKit(BossChainStep boss)
            {
                // The Hammer line is a tool: it counts as fully held when it is in gear, otherwise
                // as none, its stage asks for 1, and it is never spent. Other lines come from
                // stock and are spent by the full bill amount. With a bill of 10 and 4 held, the
                // stage asks for 6 and the stock drops to 0. A short item whose KitGate is at or
                // above the boss's Order becomes a prep limit instead of a stage.
                foreach (var line in BossCampKit.Bill)
                {
                    var tool = string.Equals(line.Key, "Hammer", StringComparison.Ordinal);
                    var have = tool ? (gear.Contains(line.Key) ? line.Value : 0) : Held(line.Key);
                    var missing = line.Value - have;
                    if (missing > 0 && BossChainCamp.KitGate(line.Key) >= boss.Order)
                    {
                        prepLimits.Add(new BossChainPrepLimit(boss.Id, BossChainStageKind.CampKit, line.Key, BossChainCamp.KitGate(line.Key)));
                    }
                    else if (missing > 0)
                    {
                        Add(boss, BossChainStageKind.CampKit, CampaignPhaseKind.BuildKit, line.Key, tool ? 1 : missing, "", "camp kit for " + boss.NameRu + ": " + line.Value + " " + line.Key + ", " + have + " held");
                    }
                    if (!tool)
                    {
                        Spend(line.Key, line.Value);
                    }
                }
            }

            private void PlanPortalKit(BossChainStep boss)
            {
                // The kit is planned only when BossChainCamp.Far accepts the distance. The
                // distance is cut to whole metres in the text. Lines are gated and spent the same
                // way as the camp kit.
                var distance = facts.AltarDistance(boss);
                if (!BossChainCamp.Far(distance))
                {
                    return;
                }
                foreach (var line in BossChainCamp.PortalBill)
                {
                    var have = Held(line.Key);
                    var missing = line.Value - have;
                    if (missing > 0 && BossChainCamp.KitGate(line.Key) >= boss.Order)
                    {
                        prepLimits.Add(new BossChainPrepLimit(boss.Id, BossChainStageKind.PortalKit, line.Key, BossChainCamp.KitGate(line.Key)));
                    }
                    else if (missing > 0)
                    {
                        Add(boss, BossChainStageKind.PortalKit, CampaignPhaseKind.BuildKit, line.Key, missing, "", "portal kit for " + boss.NameRu + " (the altar is " + ((int)distance).ToString(CultureInfo.InvariantCulture) + " m from the base): " + line.Value + " " + line.Key + ", " + have + " held");
                    }
                    Spend(line.Key, line.Value);
                }
            }

            private void PlanGear(BossChainStep boss)
            {
                // The boss's gear tier is clamped to 1..5 before any lookup.
                var tableTier = Math.Max(1, Math.Min(boss.Prep.GearTier, 5));
                for (int s = 0; s < GearSlots.Length; s++)
                {
                    var slot = GearSlots[s];
                    var bestHeld = BestHeldTier(slot);
                    if (options.GateGear)
                    {
                        PlanGearSlot(boss, slot, s, tableTier, bestHeld);
                    }
                    else if (bestHeld < tableTier)
                    {
                        var piece = BossChainGear.For(slot, tableTier)[0];
                        AddGear(boss, piece, "tier " + tableTier + " " + SlotNames[s] + " for " + boss.NameRu + (bestHeld > 0 ? " (best held: tier " + bestHeld + ")" : " (none held)"));
                        gear.Add(piece.Item);
                    }
                }
            }

            private int BestHeldTier(BossChainGearSlot slot)
            {
                // This is the highest tier of any piece in this slot that is in gear, or 0 when
                // none is held.
                int best = 0;
                foreach (var piece in BossChainGear.Pieces)
                {
                    if (piece.Slot == slot && piece.Tier > best && gear.Contains(piece.Item))
                    {
                        best = piece.Tier;
                    }
                }
                return best;
            }

            /// <summary>
            /// GateGear: the best tier whose gate falls open is the mark of the
            /// line, and the page is written when short of the table tier. The
            /// descent looks at every tier from the table tier down.
            /// </summary>
            private void PlanGearSlot(BossChainStep boss, BossChainGearSlot slot, int s, int tableTier, int bestHeld)
            {
                // minTier is clamped between 1 and the table tier. The descent keeps only the
                // first closing reason it meets and stops at the first open tier. Example: with
                // table tier 4, if tier 4's gate boss is not down, gate becomes "gate" and next
                // becomes that boss; if tier 3 then has a sourced piece and is not skipped, the
                // mark is 3.
                var minTier = Math.Max(1, Math.Min(boss.Prep.MinGearTier, tableTier));
                var mark = 0;
                var gate = "";
                var next = "";
                for (int tier = tableTier; tier >= minTier; tier--)
                {
                    var gateStep = BossChainData.Find(BossChainGear.GateOf(tier));
                    // A gate id that BossChainData.Find does not know counts as open.
                    if (gateStep != null && !downKeys.Contains(gateStep.DefeatKey))
                    {
                        if (gate.Length == 0)
                        {
                            gate = "gate";
                            next = gateStep.Id;
                        }
                    }
                    else if (BossChainGear.Best(slot, tier, boss, Sourced) == null)
                    {
                        if (gate.Length == 0)
                        {
                            gate = "unreachable";
                        }
                    }
                    else if (TierSkipped(boss, tier))
                    {
                        if (gate.Length == 0)
                        {
                            gate = "skipped";
                        }
                    }
                    else
                    {
                        mark = tier;
                        break;
                    }
                }
                // The table-tier piece is looked up without the Sourced filter. If no such piece
                // exists, the slot gets neither a limit nor a stage.
                var table = BossChainGear.Best(slot, tableTier, boss, null);
                if (table == null)
                {
                    return;
                }
                if (mark == 0)
                {
                    // Every tier from the table tier down to minTier is closed, so only a limit is
                    // recorded and no stage is added.
                    limits.Add(new BossChainGearLimit(boss.Id, slot, table.Item, gate.Length > 0 ? gate : "gate", next, ""));
                    return;
                }
                var wants = BossChainGear.Best(slot, mark, boss, Sourced);
                if (wants == null)
                {
                    return;
                }
                var settled = IsFit(slot, mark, wants, boss, bestHeld);
                // A limit is recorded whenever the mark is below the table tier, even when held
                // gear already settles the slot. In that case its last field is empty.
                if (mark < tableTier)
                {
                    limits.Add(new BossChainGearLimit(boss.Id, slot, table.Item, gate, next, settled ? "" : wants.Item));
                }
                if (settled)
                {
                    return;
                }
                var why = "tier " + mark + " " + SlotNames[s] + " for " + boss.NameRu + ": " + wants.Item;
                if (wants.IsWeapon)
                {
                    // Weapon value uses the invariant culture with one decimal.
                    why += " (" + wants.Family + ", worth " + BossChainGear.WeaponValue(wants, boss).ToString("0.#", CultureInfo.InvariantCulture) + " a hit against " + boss.NameRu + ")";
                }
                else if (wants.Resists.Any(type => boss.Prep.IncomingDamage.Contains(type)))
                {
                    why += " (resists " + string.Join("/", wants.Resists) + ", which " + boss.NameRu + " deals)";
                }
                why += bestHeld > 0 ? " (best held: tier " + bestHeld + ")" : " (none held)";
                if (mark < tableTier)
                {
                    why += "; the table asks tier " + tableTier + ", closed (" + gate + (next.Length > 0 ? " " + next : "") + ")";
                }
                AddGear(boss, wants, why);
                // The piece joins gear, so the next bosses' BestHeldTier and IsFit count it as
                // held.
                gear.Add(wants.Item);
            }

            private bool Sourced(BossChainGearPiece piece)
            {
                // When facts.Knows is false for the marker "?gear-sourced", every piece passes.
                // Otherwise only pieces facts.Knows accepts pass.
                return !facts.Knows("?gear-sourced") || facts.Knows(piece.Item);
            }

            private bool TierSkipped(BossChainStep boss, int tier)
            {
                // A tier counts as skipped if the callback rejects any piece of that tier,
                // whatever its slot.
                if (options.Skipped == null)
                {
                    return false;
                }
                foreach (var piece in BossChainGear.Pieces)
                {
                    if (piece.Tier == tier && options.Skipped(boss.Id, piece.Item))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// A slot is settled at the mark once a piece at the mark's tier or
            /// better is held; a weapon also needs a value close to the best one's.
            /// </summary>
            private bool IsFit(BossChainGearSlot slot, int tier, BossChainGearPiece best, BossChainStep boss, int bestHeld)
            {
                if (slot != BossChainGearSlot.Weapon)
                {
                    // Armor is settled by the best held tier alone. A weapon instead needs a held
                    // weapon at the mark's tier or above that is worth at least 0.67 of the wanted
                    // piece. With a wanted value of 30 the bar is 20.1, and the 0.001 slack lets a
                    // value of exactly 20.1 pass despite float rounding.
                    return bestHeld >= tier;
                }
                var value = BossChainGear.WeaponValue(best, boss);
                foreach (var piece in BossChainGear.Pieces)
                {
                    if (piece.IsWeapon && piece.Tier >= tier && gear.Contains(piece.Item) && BossChainGear.WeaponValue(piece, boss) + 0.001f >= 0.67f * value)
                    {
                        return true;
                    }
                }
                return false;
            }

            private void AddGear(BossChainStep boss, BossChainGearPiece piece, string why)
            {
                // A known recipe gives a Craft stage, an unknown one gives a ChainItem stage with
                // a note. In GateGear mode, a base station below the piece's required level adds a
                // note with both levels. The amount is always 1.
                var known = facts.Knows(piece.Item);
                var forge = "";
                if (options.GateGear && facts.StationLevel(piece.Station) < piece.StationLevel)
                {
                    forge = "; needs " + piece.Station + " level " + piece.StationLevel + ", the base has " + facts.StationLevel(piece.Station);
                }
                Add(boss, BossChainStageKind.Craft, known ? CampaignPhaseKind.Craft : CampaignPhaseKind.ChainItem, piece.Item, 1, "", why + (known ? "" : "; recipe not known yet") + forge, false, "", known, null, piece.Tier, piece.Station, piece.StationLevel);
            }

            private void PlanFood(BossChainStep boss)
            {
                var foods = boss.Prep.Foods;
                // Held food is summed over all listed foods. The stage names the first plannable
                // food facts knows, else the first plannable one; plannable[0] is only reached
                // when the list is non-empty. When food is short and none is plannable, each
                // listed food becomes a prep limit.
                var plannable = BossChainProgression.PlannableOf(foods, boss);
                var held = foods.Sum(Held);
                var need = FoodUnits - held;
                var given = Math.Min(held, FoodUnits);
                if (need > 0 && plannable.Count == 0)
                {
                    foreach (var food in foods)
                    {
                        prepLimits.Add(new BossChainPrepLimit(boss.Id, BossChainStageKind.Food, food, BossChainProgression.Gate(food)));
                    }
                }
                else if (need > 0)
                {
                    var food = plannable.FirstOrDefault(facts.Knows) ?? plannable[0];
                    var known = facts.Knows(food);
                    Add(boss, BossChainStageKind.Food, CampaignPhaseKind.FoodProvide, food, need, "", "food for the fight with " + boss.NameRu + ": " + FoodUnits + " units of " + string.Join("/", foods) + ", " + held + " held" + (known ? "" : "; recipe not known yet"), false, "", known);
                }
                // At most FoodUnits units are spent, taken from the foods in list order. Example:
                // with A at 2 and B at 5 held, nothing is asked for, 2 of A and 1 of B are spent,
                // leaving A at 0 and B at 4.
                foreach (var food in foods)
                {
                    var spent = Math.Min(Held(food), given);
                    Spend(food, spent);
                    given -= spent;
                }
            }

            private void PlanMeads(BossChainStep boss)
            {
                foreach (var mead in boss.Prep.Meads)
                {
                    PlanMead(boss, mead, BossChainStageKind.Mead, "utility mead");
                }
                foreach (var mead in boss.Prep.ResistMeads)
                {
                    PlanMead(boss, mead, BossChainStageKind.ResistMead, "resist mead (" + string.Join("/", boss.Prep.IncomingDamage) + " damage)");
                }
            }

            private void PlanMead(BossChainStep boss, string mead, BossChainStageKind kind, string label)
            {
                // A mead with fewer than 2 units held is a prep limit when not plannable for this
                // boss, and a stage for the shortfall otherwise: 1 held gives a stage for 1. The
                // full 2 units are spent either way.
                var have = Held(mead);
                if (have < MeadUnits && !BossChainProgression.Plannable(mead, boss))
                {
                    prepLimits.Add(new BossChainPrepLimit(boss.Id, kind, mead, BossChainProgression.Gate(mead)));
                }
                else if (have < MeadUnits)
                {
                    var known = facts.Knows(mead);
                    Add(boss, kind, CampaignPhaseKind.FoodProvide, mead, MeadUnits - have, "", label + " for " + boss.NameRu + ": " + MeadUnits + " units, " + have + " held" + (known ? "" : "; recipe not known yet"), false, "", known);
                }
                Spend(mead, MeadUnits);
            }

            private void PlanSummonItems(BossChainStep boss)
            {
                var summon = boss.Summon;
                var held = Held(summon.Item);
                var need = summon.Count - held;
                if (need > 0)
                {
                    // The sources are classified in this order: no sources gives a gather stage
                    // flagged for exploration; any "recipe:" source gives a craft stage; only
                    // "creature_drop:" sources give a hunt stage; anything else gives a gather
                    // stage with a load note.
                    var craftable = summon.Sources.Any(s => s.StartsWith("recipe:", StringComparison.Ordinal));
                    var hunting = summon.Sources.Count > 0 && summon.Sources.All(s => s.StartsWith("creature_drop:", StringComparison.Ordinal));
                    if (summon.Sources.Count == 0)
                    {
                        Add(boss, BossChainStageKind.GatherSummon, CampaignPhaseKind.ChainItem, summon.Item, need, "", "get " + need + " " + summon.Item + " for the " + boss.NameRu + " offering; no source is known", true, "where " + summon.Item + " comes from", true, summon.Sources);
                    }
                    else if (craftable)
                    {
                        Add(boss, BossChainStageKind.CraftSummon, CampaignPhaseKind.ChainItem, summon.Item, need, "", "craft " + need + " " + summon.Item + " for the " + boss.NameRu + " offering (" + string.Join(", ", summon.Sources) + ")", false, "", true, summon.Sources);
                    }
                    else if (hunting)
                    {
                        // The hunt stage's subject is the text after the first colon of the first
                        // source, so "creature_drop:x" gives "x".
                        Add(boss, BossChainStageKind.GatherSummon, CampaignPhaseKind.HuntCreature, summon.Sources[0].Substring(summon.Sources[0].IndexOf(':') + 1), need, "", "hunt for " + need + " " + summon.Item + " for the " + boss.NameRu + " offering (" + string.Join(", ", summon.Sources) + ")", false, "", true, summon.Sources);
                    }
                    else
                    {
                        Add(boss, BossChainStageKind.GatherSummon, CampaignPhaseKind.ChainItem, summon.Item, need, "", "gather " + need + " " + summon.Item + " for the " + boss.NameRu + " offering (" + string.Join(", ", summon.Sources) + ")" + Load(summon), false, "", true, summon.Sources);
                    }
                }
                // The full offering count is spent even when some of it was still missing, so
                // later bosses do not count those items.
                Spend(summon.Item, summon.Count);
            }

            /// <summary>
            /// When one pack load cannot carry what is needed, says how many trips
            /// to the altar that makes.
            /// </summary>
            private static string Load(BossChainSummon summon)
            {
                // The note is empty when one visit's load covers the whole count. Otherwise it
                // quotes the summon's own PerVisit and Trips values.
                if (summon.PerVisit >= summon.Count)
                {
                    return "";
                }
                return "; heavy (" + summon.UnitWeight.ToString("0.###", CultureInfo.InvariantCulture) + " each): one pack load carries " + summon.PerVisit + ", so " + summon.Trips + " trips to the altar";
            }

            /// <summary>
            /// Reaching the boss site: a known altar is on the map; otherwise the
            /// boss's biome is explored first when not yet explored, then the altar
            /// is found inside it.
            /// </summary>
            private void PlanAltar(BossChainStep boss)
            {
                // A known altar gives a single FindAltar stage. An unknown altar gives an
                // ExploreBiome stage, only when the biome is not yet explored, and then a
                // FindAltar stage flagged for exploration whose Where is the biome rather than the
                // location.
                if (facts.KnowsAltar(boss))
                {
                    Add(boss, BossChainStageKind.FindAltar, CampaignPhaseKind.FindLocation, boss.Altar.Location, 1, boss.Altar.Location, "the altar of " + boss.NameRu + " is on the map");
                }
                else
                {
                    if (!facts.Explored(boss.Biome))
                    {
                        Add(boss, BossChainStageKind.ExploreBiome, CampaignPhaseKind.Explore, boss.Biome, 1, boss.Biome, "the altar of " + boss.NameRu + " is not known: explore " + boss.Biome, true, "where the altar of " + boss.NameRu + " is");
                    }
                    Add(boss, BossChainStageKind.FindAltar, CampaignPhaseKind.FindLocation, boss.Altar.Location, 1, boss.Biome, "find the altar " + boss.Altar.Location + " in " + boss.Biome + (boss.Id == "queen" ? " (inside the dungeon Mistlands_DvergrBossEntrance1)" : ""), true, "where the altar of " + boss.NameRu + " is");
                }
            }
        }
    }
}
