/*
 * Gathers the facts that autonomous work decisions rely on, then starts the job a decision picks.
 * The read methods fill an AutoWorkFacts passed by ref for food, fishing, collecting, upkeep and
 * repair. They also set auto* status fields that later steps reuse, such as the food and fish
 * output names that AutoWorkCook hands to the cooking module. Each read either leaves its Known
 * flag unset or writes a reason line when it bails out early. AutoWorkBegin sends a decision to
 * its handler, and the cook and fish handlers start a module and open an autoSession only when
 * that module accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion {
    public sealed partial class CompanionAI : BaseAI {
        /// <summary>
        /// Turns the goods into LogisticsItem entries and asks the logistics rules whether any of
        /// them would fit in one of the chests. Returns false when no good resolves to a known
        /// item. This method does not filter chests by distance or rights; it only records each
        /// chest's distance from home and passes the chests on to the rules.
        /// </summary>
        private bool AutoWorkCollectChest(CompanionEconomy economy, List<HaulChest> chests,
            IReadOnlyDictionary<string, int> goods, Vector3 home) {
            var items = new List<LogisticsItem>();
            foreach (var g in goods) {
                // With no ObjectDB, or an unknown prefab, data stays null and the good is skipped
                // below.
                ItemDrop.ItemData data = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(g.Key)?.GetComponent<ItemDrop>()?.m_itemData : null;
                // Goods with zero or negative counts are dropped too, so a map holding only such
                // entries returns false.
                if (data?.m_shared == null || g.Value < 1) continue;
                // Firewood means a consumable that gives neither food nor food stamina. A
                // consumable with food 0 and stamina 0 is flagged; one with stamina 10 is not.
                bool firewood = data.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                    data.m_shared.m_food <= 0f && data.m_shared.m_foodStamina <= 0f;
                items.Add(new LogisticsItem(g.Key, g.Value, CompanionEconomy.LogisticsCategoryOf(data), false,
                    data.m_shared.m_questItem, firewood, data.m_shared.m_weight));
            }
            if (items.Count == 0) return false;
            var usable = new List<HaulChest>();
            foreach (var c in chests) {
                HaulPoint point = economy.HaulChestPoint(c.Key);
                // A chest whose haul point is not finite never reaches the rules.
                if (!point.Finite) continue;
                float dx = point.X - home.x;
                float dz = point.Z - home.z;
                // Distance is horizontal, and height is ignored. For example, dx 30 and dz 40 give
                // 50. The value is written onto the chest object in the caller's list.
                c.Distance = Mathf.Sqrt(dx * dx + dz * dz);
                usable.Add(c);
            }
            double now;
            var state = BaseLogisticsAdapter.Observe(body, out now);
            return BaseLogisticsRules.WouldPlaceAny(state, usable, BaseLogisticsAdapter.PackItems(body),
                items, GatherLimitSettings.LogisticsPolicy, now);
        }

        /// <summary>
        /// True when at least one chest near home may receive this prefab. The chest needs deposit
        /// rights, must be usable, must allow the item, and must lie within 40 m
        /// horizontally of home.
        /// </summary>
        private static bool AutoWorkChest(CompanionEconomy economy, List<HaulChest> chests, string prefab,
            Vector3 home) {
            foreach (var c in chests) {
                if (!c.DepositRight || !c.Usable || !c.Allows(prefab)) continue;
                HaulPoint point = economy.HaulChestPoint(c.Key);
                if (!point.Finite) continue;
                float dx = point.X - home.x;
                float dz = point.Z - home.z;
                // The limit is inclusive: dx 24 and dz 32 give exactly 40, which passes.
                if (Mathf.Sqrt(dx * dx + dz * dz) <= 40f) return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the food status fields first, so every early return leaves them empty and
        /// f.FoodKnown unset. Gathers the cooking options near base, counts their inputs in the
        /// pack, and plans stock while holding back seed items. Stores the first line worth making,
        /// then picks the best fish that can be cooked from fish held above the seed keep-back.
        /// </summary>
        private void AutoWorkReadFood(ref AutoWorkFacts f) {
            autoFoodOutput = autoFoodShort = autoFishCooked = "";
            autoFoodHeld = autoFoodTarget = autoCookedFish = 0;
            if (!GatherLimitRuntime.TryBase(body, out Vector3 anchor)) return;
            bool missing = false;
            // The callback reads stock for one prefab at a time. It clamps the total into int
            // range, and it flags missing when any stock is unknown.
            CompanionCooking.FoodStockOptions(anchor, 24f, prefab => {
                GatherStock stock = GatherLimitRuntime.ReadStock(body, new[] {
                    prefab
                }, out bool ok);
                if (stock.HasUnknown) missing = true;
                return (int)Math.Min(int.MaxValue, stock.Total);
            }, autoFoodOptions);
            // If any option's stock could not be read, the facts stay unknown, so no cooking plan
            // rests on partial counts.
            if (missing) return;
            Inventory inventory = body.GetInventory();
            var held = new Dictionary<string, int>(StringComparer.Ordinal);
            // Each input prefab is counted once, even when several options share it.
            foreach (CookingFoodOption option in autoFoodOptions)
                foreach (KeyValuePair<string, int> pair in option.Inputs)
                    if (!held.ContainsKey(pair.Key)) held[pair.Key] = EconomyInventory.Count(inventory, pair.Key);
            FarmCatalog.Snapshot farm = FarmCatalog.Current();
            Dictionary<string, int> seedBank =
                FarmSeedBank.KeepBack(farm != null ? farm.Defs : new List<FarmSeedDef>(), 4);
            var policy = new CookingFoodStockPolicy();
            var stock0 = CookingFoodStock.Plan(autoFoodOptions, policy, held, seedBank);
            CookingFoodStockLine line = CookingFoodStock.FirstToMake(stock0, out int want, out string shortItem);
            f.FoodKnown = true;
            f.FoodStations = autoFoodOptions.Count > 0;
            f.FoodWant = want;
            // When nothing needs making, line is null. Make and Held become 0, and the output name
            // becomes empty.
            f.FoodMake = line?.Make ?? 0;
            autoFoodOutput = line != null ? line.Output : "";
            autoFoodShort = shortItem;
            autoFoodTarget = policy.Target;
            autoFoodHeld = line?.Held ?? 0;
            IReadOnlyList<string> fishPrefabs = CompanionFishing.FishPrefabs();
            CookingFoodOption fish = null;
            int fishWant = 0;
            // Only single-input options whose input is a known fish prefab, or named Fish…Raw, are
            // considered. The surplus is what the pack holds beyond the seed keep-back, floored at
            // 0. For example, 7 held with 2 kept back gives 5. The highest CookingFoodStock.Value
            // wins, and a tie keeps the earlier option.
            foreach (CookingFoodOption option in autoFoodOptions) {
                string source = option.Inputs[0].Key;
                if (!(fishPrefabs.Contains(source) || source.StartsWith("Fish", StringComparison.Ordinal) &&
                    source.EndsWith("Raw", StringComparison.Ordinal)) || option.Inputs.Count != 1)
                    continue;
                seedBank.TryGetValue(source, out int k);
                int w = Math.Max(0, (held.TryGetValue(source, out int h) ? h : 0) - k);
                if (w <= 0) continue;
                if (fish == null || CookingFoodStock.Value(option) > CookingFoodStock.Value(fish)) {
                    fish = option;
                    fishWant = w;
                }
            }
            if (fish != null) {
                autoFishCooked = fish.Output;
                autoCookedFish = fish.Held;
                // The cook order is capped at 64, so a surplus of 80 asks for 64.
                f.FishCookMake = Math.Min(fishWant, 64);
                f.CookedFishStock = fish.Held;
            }
        }

        /// <summary>
        /// Leaves f untouched when there is no fishing module or LullFacts reports false, so
        /// FishingEnabled stays false.
        /// </summary>
        private void AutoWorkReadFish(ref AutoWorkFacts f) {
            CompanionFishing fishing = GetComponent<CompanionFishing>();
            if (fishing == null || !fishing.LullFacts(out bool rod, out int bait, out bool over,
                out bool water)) return;
            // FishStockKnown comes from HasUnknown on the stock read, not from the out flag.
            GatherStock fish = GatherLimitRuntime.ReadStock(body, CompanionFishing.FishPrefabs(), out bool knownStock);
            Player commander = Player.m_localPlayer;
            f.FishingEnabled = true;
            f.RodReady = rod;
            f.Bait = bait;
            f.Overweight = over;
            f.WaterNear = water;
            // Stock totals are clamped into int range before storing.
            f.FishStock = (int)Math.Min(int.MaxValue, fish.Total);
            f.FishStockKnown = !fish.HasUnknown;
            f.PackFish = (int)Math.Min(int.MaxValue, fish.Carry);
            // The stock target is fixed at 10 fish.
            f.FishTarget = 10;
            f.MaxCatch = FishingSettings.MaxCatch;
            // The commander counts as near only if the local player exists, is alive, and lies
            // within the configured distance.
            f.FishCommanderNear = commander != null && !commander.IsDead() &&
                Vector3.Distance(transform.position, commander.transform.position) <= FishingSettings.CommanderDistance;
        }

        /// <summary>
        /// Writes a status line on every path. It returns the plan only when the husbandry module
        /// judges a round worth it; otherwise it returns null.
        /// </summary>
        private CollectPlan AutoWorkReadCollect(ref AutoWorkFacts f) {
            autoCollectSummary = autoCollectLine = "";
            CompanionHusbandry husbandry = GetComponent<CompanionHusbandry>();
            if (husbandry == null) {
                autoCollectLine = "no husbandry module";
                return null;
            }
            if (!husbandry.CollectDue) {
                autoCollectLine = "resting after the last round";
                return null;
            }
            // CollectKnown and CollectNoRoom are set even for a refused plan, so the decision can
            // see a refusal for lack of room.
            CollectPlan plan = husbandry.PlanCollectRound(false);
            f.CollectKnown = true;
            f.CollectNoRoom = plan.Refusal == CollectRefusal.NoRoom;
            // A worthwhile plan might read "3 stops, 12 units (Honey 12), eggs left to hatch 0". A
            // refused one reads "not worth a round: " plus the refusal, with the ready units when
            // there are any.
            autoCollectLine = plan.Worth
                ? plan.Targets.Count + " stops, " + plan.TotalUnits + " units (" +
                    string.Join(", ", plan.Expected.Select(p => p.Key + " " + p.Value)) + "), eggs left to hatch " +
                    plan.EggsLeft + (plan.Dropped > 0 ? ", " + plan.Dropped + " dropped for weight" : "") +
                    (plan.FullSources > 0
                        ? ", " + plan.FullSources + " full hive(s) / collector(s): production stopped, ranked above the gathers"
                        : "")
                : "not worth a round: " + plan.Refusal + (plan.TotalUnits > 0
                    ? " (" + plan.TotalUnits + " units ready)" : "");
            if (!plan.Worth) return null;
            // Unit, stop and full-source counts reach the facts only for a plan worth running.
            f.CollectUnits = plan.TotalUnits;
            f.CollectTargets = plan.Targets.Count;
            f.CollectFull = plan.FullSources;
            autoCollectSummary = CompanionHusbandry.CollectSummary(plan);
            return plan;
        }

        /// <summary>
        /// Resets all upkeep state, then needs both the economy module and a base position.
        /// Otherwise UpkeepKnown stays false. It plans a fire round, then a smelter or station job,
        /// then a coal job, and stores the first two plans for the job handlers.
        /// </summary>
        private void AutoWorkReadUpkeep(ref AutoWorkFacts f) {
            autoFireRound = null;
            autoTendPlan = null;
            autoFires.Clear();
            autoStations.Clear();
            autoTendFuel = "";
            autoUpkeepLine = "";
            CompanionEconomy economy = GetComponent<CompanionEconomy>();
            if (economy == null || !GatherLimitRuntime.TryBase(body, out Vector3 home)) return;
            CompanionSmelter smelter = GetComponent<CompanionSmelter>();
            IReadOnlyList<ProgressionContainer> chests = economy.ChainContainers(out bool stock, home);
            Inventory inventory = body.GetInventory();
            // The work radius never exceeds 40 m, the same limit the chest checks
            // use.
            float radius = Math.Min(AutoWorkSettings.WorkRadius, 40f);
            var fires = new List<FireReading>();
            var fireAdrift = new List<string>();
            CompanionBaseKeeper.ReadFires(home, radius, fires, autoFires, body, fireAdrift);
            // Fire fuel wanted per prefab comes from UpkeepWanted at MaxBurnCycles.
            FireRound round = BaseUpkeepRules.PlanFires(fires, prefab => UpkeepWanted(prefab, AutoWorkSettings.MaxBurnCycles),
                8, 20);
            autoFireRound = round;
            f.FireEmpty = round.Empty;
            f.FireLow = round.Low;
            f.FireUnits = round.Units;
            f.FireShort = round.Short;
            string kilnChest = "";
            int kilnFree = 0;
            // With no smelter module, autoStations stays empty, kilnChest stays "" and kilnFree
            // stays 0. The coal facts then report no kiln.
            smelter?.ReadRound(home, radius, prefab => UpkeepWanted(prefab, AutoWorkSettings.MaxBurnCycles),
                autoStations, out kilnChest, out kilnFree, prefab => {
                    CompanionTransfer.Read(CompanionTransferLedger.FuelKindId, out Vector3 p, out string routine);
                    CompanionLoadBank.Credit(inventory, prefab, -CompanionTransfer.CountDeliverable(
                        inventory, prefab, p, CompanionTransferLedger.FuelKindId, routine));
                    return true;
                });
            TendPlan tend = BaseUpkeepRules.PlanStations(autoStations);
            autoTendPlan = tend;
            // With no station job, every tend field falls back to a neutral value:
            // UpkeepNeed.None, 0 units, and TendMode.Load.
            f.TendNeed = tend.Any ? tend.Need : UpkeepNeed.None;
            f.TendUnits = tend.Any ? tend.Units : 0;
            f.TendShort = tend.Short;
            f.TendFuelOnly = tend.Any && tend.FuelOnly;
            f.TendCoalReady = tend.Any && tend.CoalReady;
            f.TendMode = tend.Any ? tend.Mode : TendMode.Load;
            if (tend.Any) {
                // Finds the station the plan chose, so the fuel item that station burns can be
                // recorded. The fuel name is left empty for stations that use no fuel.
                foreach (StationReading r in autoStations)
                    if (r.Key == tend.Key) {
                        autoTendFuel = r.Spec.UsesFuel ? r.Spec.FuelItem : "";
                        break;
                    }
            }
            // The coal figure adds what UpkeepWanted returns for Coal at CoalTarget to the coal
            // already in the pack.
            int coalHeld = UpkeepWanted("Coal",
                AutoWorkSettings.CoalTarget) + EconomyInventory.Count(inventory, "Coal");
            int woodHeld = UpkeepWanted("Wood", AutoWorkSettings.MaxBurnCycles);
            var coalFacts = new CoalFacts {
                KilnStands = kilnChest.Length > 0,
                KilnFree = kilnFree,
                CoalStock = coalHeld,
                StockKnown = stock,
                CoalTarget = AutoWorkSettings.CoalTarget,
                WoodStock = woodHeld,
                WoodReserve = AutoWorkSettings.CoalWoodReserve,
                OreWaiting = tend.CoalOreWaiting,
            };
            // PlanCoal gets the kiln, stock, wood reserve and ore-waiting facts in one struct and
            // returns the need plus the NoKiln and NoWood causes.
            CoalPlan coal = BaseUpkeepRules.PlanCoal(in coalFacts);
            f.CoalNeed = coal.Need;
            f.CoalUnits = coal.WoodUnits;
            f.CoalStock = coalHeld;
            f.CoalTarget = AutoWorkSettings.CoalTarget;
            f.CoalNoKiln = coal.NoKiln;
            f.CoalNoWood = coal.NoWood;
            f.UpkeepKnown = true;
            // Builds a one-line summary of fires, station job and coal. The trailing note appears
            // only when a Take chest could not be read.
            autoUpkeepLine = "fires: " + round.Empty + " out, " + round.Low + " low, " + round.Short +
                " short of fuel" + (fireAdrift.Count > 0 ? ", " + fireAdrift.Count + " resting after a failed approach" : "") +
                ", round = " + round.Units + " units; station job: " + TendLine(tend) +
                (tend.Short ? " (supply missing)" : "") +
                (tend.MillNoChest ? " (a windmill has no permitted Deposit chest for its flour)" : "") +
                (smelter != null && smelter.RoundResting > 0 ? " (" + smelter.RoundResting + " resting after a failed approach)" : "") +
                "; coal " + coalHeld + " of " + AutoWorkSettings.CoalTarget +
                ", wood " + woodHeld + " (reserve " + AutoWorkSettings.CoalWoodReserve + "), kiln " +
                (kilnChest.Length > 0 ? "free x" + kilnFree : "none") + ", coal job " + coal.Need +
                (coal.Need != UpkeepNeed.None ? " x" + coal.WoodUnits : coal.NoWood ? " (no wood above the reserve)" :
                    coal.NoKiln ? " (no kiln)" : "") +
                (stock ? "" : "; a Take chest could not be read");
        }

        /// <summary>
        /// For example, a default-mode plan with Input "Copper", 5 units and CoalReady set reads
        /// "&lt;need&gt; Copper x5 (idle coal-fired machine, ore and coal in hand)". A fuel-only
        /// plan with 3 fuel units for 10 ore reads "&lt;need&gt; fuel only (3 for the 10 ore
        /// inside)".
        /// </summary>
        private static string TendLine(TendPlan tend) {
            if (!tend.Any) return "none";
            switch (tend.Mode) {
                case TendMode.HotTub:
                    return tend.Need + " hot tub wood x" + tend.FuelUnits;
                case TendMode.MillFeed:
                    return tend.Need + " windmill feed " + tend.Input + " x" + tend.Units;
                case TendMode.MillCollect:
                    return tend.Need + " windmill collect " + tend.Output + " x" + tend.Units;
                default:
                    if (tend.FuelOnly) return tend.Need + " fuel only (" + tend.FuelUnits + " for the " + tend.Units + " ore inside)";
                    return tend.Need + " " + tend.Input + " x" + tend.Units +
                        (tend.CoalReady ? " (idle coal-fired machine, ore and coal in hand)" : "");
            }
        }

        /// <summary>
        /// Each missing prerequisite writes its reason to autoRepairLine and leaves RepairKnown
        /// false.
        /// </summary>
        private void AutoWorkReadRepair(ref AutoWorkFacts f) {
            CompanionStructureCare care = GetComponent<CompanionStructureCare>();
            if (care == null) {
                autoRepairLine = "no structure care module";
                return;
            }
            if (!GatherLimitRuntime.TryBase(body, out Vector3 home)) {
                autoRepairLine = "no home";
                return;
            }
            if (!care.ReadBaseRound(home, AutoWorkSettings.WorkRadius, out CompanionStructureCare.BaseRead read)) {
                autoRepairLine = "not read: " + read.Note;
                return;
            }
            f.RepairKnown = true;
            f.RepairPieces = read.Workable;
            f.RepairNoStation = read.NoStation;
            f.RepairHammer = care.PackHammer() != null;
            // The chest search for a hammer runs only when the pack has none and there is work, so
            // the economy scan is skipped otherwise.
            if (!f.RepairHammer && read.Workable > 0)
                f.RepairHammerChest = AutoWorkChestHolds("Hammer", home);
            autoRepairLine = read.Workable + " damaged pieces to mend, " + read.NoStation +
                " need a crafting station that is not in range, " + read.NoAccess +
                " under a ward, " + read.Resting + " resting after a failed approach" +
                "; hammer: " + (f.RepairHammer ? "in the pack" : f.RepairHammerChest ? "in a chest I may take from" : "none");
        }

        /// <summary>
        /// A chest counts only if it is verified, lies within 40 m, and holds more
        /// than its reserve, with a negative reserve read as zero. Example: reserve 1 and one
        /// hammer gives false.
        /// </summary>
        private bool AutoWorkChestHolds(string item, Vector3 home) {
            CompanionEconomy economy = GetComponent<CompanionEconomy>();
            // With no economy module, no chest can count.
            if (economy == null) return false;
            foreach (ProgressionContainer c in economy.ChainContainers(out _, home))
                if (c.Verified && c.Distance <= 40f &&
                    c.Items.TryGetValue(item, out int n) && n > Math.Max(0, c.Reserve)) return true;
            return false;
        }

        /// <summary>
        /// Wood always keeps at least 2 in the pack. The reserve rises to the smelter's protected
        /// units when those are larger. For example, 5 protected gives 5, while 1 protected still
        /// gives 2.
        /// </summary>
        private int UpkeepReserve(string item) {
            int reserve = item == "Wood" ? 2 : 0;
            return Math.Max(reserve, GetComponent<CompanionSmelter>()?.ProtectedUnits(item) ?? 0);
        }

        /// <summary>
        /// Passes the pack count, the wanted units and the item's reserve to the supply rule.
        /// </summary>
        private int UpkeepWanted(string item, int units) {
            return BaseUpkeepRules.SupplyTarget(EconomyInventory.Count(body.GetInventory(), item),
                units, UpkeepReserve(item));
        }

        private int UpkeepSpend(string item, int units) {
            // Units the tend job has set aside for an item count as 0 when none are recorded.
            int kept = autoTendKept.TryGetValue(item, out int k) ? k : 0;
            return BaseUpkeepRules.RoundSpend(EconomyInventory.Count(body.GetInventory(), item),
                kept, UpkeepReserve(item), units);
        }

        /// <summary>
        /// Counts product, wood, stone and fish prefabs in the pack. It sums in a long and clamps
        /// to int, so large stacks cannot overflow.
        /// </summary>
        private int AutoWorkPackUnits() {
            long units = 0;
            Inventory inventory = body.GetInventory();
            if (autoProductItem.Length > 0) units += EconomyInventory.Count(inventory, autoProductItem);
            foreach (string p in GatherLimitItems.PrefabsOf("Wood")) units += EconomyInventory.Count(inventory, p);
            foreach (string p in GatherLimitItems.PrefabsOf("Stone")) units += EconomyInventory.Count(inventory, p);
            foreach (string p in CompanionFishing.FishPrefabs()) units += EconomyInventory.Count(inventory, p);
            return (int)Math.Min(int.MaxValue, units);
        }

        /// <summary>
        /// Builds a compact read line. It adds the upkeep and collect parts only when those reads
        /// succeeded.
        /// </summary>
        private void AutoWorkLogRead(in AutoWorkFacts f) {
            string read = "read: wood " + f.WoodStock + "/" + f.WoodTarget + ", stone " +
                f.StoneStock + "/" + f.StoneTarget + (f.UpkeepKnown ? "; fires out " + f.FireEmpty +
                    " low " + f.FireLow + " units " + f.FireUnits + " short " + f.FireShort + "; station " + f.TendNeed +
                    " x" + f.TendUnits + (f.TendFuelOnly ? " fuel-only" : "") +
                    (f.TendCoalReady ? " coal-ready" : "") + (f.TendShort ? " short" : "") + "; coal " +
                    f.CoalNeed + " x" + f.CoalUnits + " stock " + f.CoalStock + "/" + f.CoalTarget : "") +
                (f.CollectKnown ? "; collect " + f.CollectUnits + " units, " + f.CollectTargets +
                    " stops, " + f.CollectFull + " full, chest " + (f.CollectChest ? "yes" : "no") : "");
            // Identical reads are logged only once, so an unchanged state does not repeat in
            // diagnostics.
            if (read == autoReadLogged) return;
            autoReadLogged = read;
            CompanionDiagnostics.RecordDecision(body, "autowork", read);
        }

        /// <summary>
        /// Always stores the decision and its time, but writes a diagnostic only when the text
        /// changes. Full decisions are marked "decision: " and the others "gate: ".
        /// </summary>
        private void AutoWorkRemember(in AutoWorkDecision d, bool full) {
            autoLast = d;
            autoHaveLast = true;
            autoLastAt = Time.timeAsDouble;
            string text = AutonomousWorkTexts.Line(in d, AutoEn) + " [" + d.ToString() + "]";
            if (text == autoLogged) return;
            autoLogged = text;
            CompanionDiagnostics.Record(body, "autowork", (full ? "decision: " : "gate: ") + text);
        }

        /// <summary>
        /// The result is the handler's result. Eat and Repair are only noted as handed off, and
        /// they return false.
        /// </summary>
        private bool AutoWorkBegin(float dt, in AutoWorkDecision d, in AutoWorkFacts f, double now) {
            BaseRoundsNoticeOnce(d.Kind);
            switch (d.Kind) {
                case AutoWorkKind.Eat:
                case AutoWorkKind.Repair:
                    autoLedger.NoteDelegated(d.Kind, now);
                    return false;
                case AutoWorkKind.ReturnHome:
                    // ReturnHome and Rest open their session and run their first tick in the same
                    // frame.
                    autoSession.Begin(AutoWorkKind.ReturnHome, d.Then, now, navigationCommand, d.Units, 0, d.Lane);
                    AutoWorkAnnounce(in d, in f);
                    return AutoWorkWalk(dt);
                case AutoWorkKind.Rest:
                    autoSession.Begin(AutoWorkKind.Rest, AutoWorkKind.None, now, navigationCommand, 0, 0, 0);
                    AutoWorkAnnounce(in d, in f);
                    return AutoWorkRestTick(dt);
                case AutoWorkKind.GatherWood:
                case AutoWorkKind.GatherStone:
                    return AutoWorkArm(in d, in f, now);
                case AutoWorkKind.Deposit:
                    return AutoWorkDeposit(in d, in f, now);
                case AutoWorkKind.CookStock:
                    return AutoWorkCook(in d, in f, now);
                case AutoWorkKind.Fish:
                    return AutoWorkFish(in d, in f, now);
                case AutoWorkKind.Refuel:
                    return AutoWorkRefuel(in d, in f, now);
                case AutoWorkKind.TendSmelter:
                    return AutoWorkTend(in d, in f, now);
                case AutoWorkKind.Collect:
                    return AutoWorkCollect(in d, in f, now);
                case AutoWorkKind.RepairBase:
                    return AutoWorkRepairBase(in d, in f, now);
                case AutoWorkKind.KeepStock:
                    return AutoWorkKeepStock(in d, in f, now);
                default:
                    return false;
            }
        }

        /// <summary>
        /// The fish-catch reason cooks the chosen fish output; any other reason cooks the planned
        /// food line. Returns false on both paths.
        /// </summary>
        private bool AutoWorkCook(in AutoWorkDecision d, in AutoWorkFacts f, double now) {
            string output = d.Reason == AutoWorkReason.FishCatch ? autoFishCooked : autoFoodOutput;
            Player commander = Player.m_localPlayer;
            string reason = "";
            CompanionCooking cooking = GetComponent<CompanionCooking>();
            // The cooking module is added only when there is something to cook and the body is
            // permitted to cook.
            if (cooking == null && output.Length > 0 && CompanionCooking.PermittedFor(body))
                cooking = gameObject.AddComponent<CompanionCooking>();
            if (output.Length == 0 || commander == null || cooking == null ||
                !cooking.TryBeginAutonomous(commander, output, d.Units, out reason)) {
                // A refusal records a failure for the cooldown and clears the announcement. It
                // logs the first cause found, in the order: no food line, no module, then the
                // module's own reason.
                autoLedger.NoteFailure(AutoWorkKind.CookStock, now, 0);
                autoAnnounced = AutoWorkKind.None;
                CompanionDiagnostics.Record(body, "autowork", "cooking refused: " + (
                    output.Length == 0 ? "no food line" : cooking == null ? "no cooking module" : reason) +
                    "; next try in " + autoLedger.CooldownRemaining(AutoWorkKind.CookStock, now).ToString("0") + " s");
                AutoWorkSettle();
                return false;
            }
            autoAwayFromPost = false;
            // The session is opened only after the module has accepted the job.
            autoSession.Begin(AutoWorkKind.CookStock, AutoWorkKind.None, now, navigationCommand, d.Units, 1800, 0);
            AutoWorkAnnounce(in d, in f);
            CompanionDiagnostics.Record(body, "autowork",
                "cooking started: " + output + " x" + d.Units + " (" + d.Reason + ")");
            return false;
        }

        private bool AutoWorkFish(in AutoWorkDecision d, in AutoWorkFacts f, double now) {
            CompanionFishing fishing = GetComponent<CompanionFishing>();
            string reason = "";
            // A missing module or a refused lull follows the same failure path as cooking, with
            // its own cooldown.
            if (fishing == null || !fishing.BeginLull(d.Units, out reason)) {
                autoLedger.NoteFailure(AutoWorkKind.Fish, now, 0);
                autoAnnounced = AutoWorkKind.None;
                CompanionDiagnostics.Record(body, "autowork", "fishing refused: " + (
                    fishing == null ? "no fishing module" : reason) + "; next try in " +
                    autoLedger.CooldownRemaining(AutoWorkKind.Fish, now).ToString("0") + " s");
                AutoWorkSettle();
                return false;
            }
            // A started job is counted against the current routine day before the session begins.
            autoLedger.NoteJobStarted(RoutineDayIndex());
            autoAwayFromPost = false;
            autoSession.Begin(AutoWorkKind.Fish, AutoWorkKind.None, now, navigationCommand, d.Units, 900, 0);
            AutoWorkAnnounce(in d, in f);
            CompanionDiagnostics.Record(body, "autowork", "lull fishing started: goal=" + d.Units +
                "; fish stock " + f.FishStock + " of " + f.FishTarget + "; bait " + f.Bait);
            return false;
        }
    }
}
