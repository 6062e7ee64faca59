/*
 * Starts, stops and finishes the companion's own jobs: refuelling fires, station work at the
 * smelter, kiln or windmill, husbandry collection, base repair, wood and stone gathering, and
 * deposit legs. Each starter checks its module and the plan of the last read. When the job cannot
 * run, it records a cooldown failure in autoLedger, clears autoAnnounced and logs the reason.
 * Otherwise it begins autoSession, announces the streak once and logs the start. Upkeep and repair
 * jobs may first begin a SupplyStep that takes items out of chests, and the starter then returns
 * true. When no walk is needed, the matching AutoWorkStart method is called at once and hands the
 * work to the executing module, setting autoUpkeepStarted or autoUpkeepFailed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Autonomous work the companion takes on itself: the upkeep rounds (fires, station jobs,
    /// collection, base repair), the gathering and deposit legs, their announcements and their stops.
    /// </summary>
    public sealed partial class CompanionAI
    {
        /// <summary>Starts the refuel round for the fires of the last read. When the pack comes up
        /// short the fuel is taken out of the chests first.</summary>
        bool AutoWorkRefuel(in AutoWorkDecision d, in AutoWorkFacts f, double now)
        {
            // The round was built by the last read; when it is missing or empty, or the keeper
            // module is absent or disabled, the job is refused with a cooldown.
            FireRound round = autoFireRound;
            CompanionBaseKeeper keeper = GetComponent<CompanionBaseKeeper>();
            if (round == null || !round.Any || keeper == null || !keeper.ModuleEnabled)
                return AutoWorkUpkeepRefused(AutoWorkKind.Refuel, now,
                    round == null || !round.Any ? "no fire to fuel in the last read"
                    : "the base keeper is not available");
            // For each fuel item, UpkeepWanted turns the fuel units the round needs into the count
            // to ask the supply step for.
            var wanted = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var fuel in round.Fuel) wanted[fuel.Key] = UpkeepWanted(fuel.Key, fuel.Value);
            // Clears the previous round's outcome flags so that a stale started or failed state
            // cannot be read for this round.
            autoUpkeepStarted = autoUpkeepFailed = autoTendCoal = false;
            // SupplyStep.Begin returns false with an empty reason when nothing has to be fetched.
            // It returns false with a reason when the fetch cannot start, and only that second
            // case refuses the job.
            autoUpkeepSupplying = SupplyStep.Begin(wanted, navigationCommand, out string supplyWhy);
            if (!autoUpkeepSupplying && supplyWhy.Length > 0)
                return AutoWorkUpkeepRefused(AutoWorkKind.Refuel, now, supplyWhy);
            autoAwayFromPost = false;
            // The session is tagged with the current navigationCommand and the round's total fuel
            // units.
            autoSession.Begin(AutoWorkKind.Refuel, AutoWorkKind.None, now, navigationCommand, round.Units, 900, 0);
            AutoWorkAnnounce(in d, in f);
            CompanionDiagnostics.Record(body, "autowork",
                "refuel round: " + round.Targets.Count + " fires (" + round.Empty + " out, "
                    + round.Low + " low), " + round.Units + " units of fuel; "
                    + (autoUpkeepSupplying ? "taking the fuel out of the chests first"
                        : "the pack holds the fuel"));
            // With the fuel already in the pack the keeper round starts immediately. Otherwise the
            // result is true while the chest walk runs, and false after a refusal or a direct
            // start.
            if (!autoUpkeepSupplying) AutoWorkStartRefuel(round);
            return autoUpkeepSupplying;
        }

        /// <summary>
        /// Hands the round's fires that are still loaded over to <see cref="CompanionBaseKeeper"/>'s
        /// own round.
        /// </summary>
        void AutoWorkStartRefuel(FireRound round)
        {
            // Builds the keeper's target list only from fires that are still registered in
            // autoFires and whose Fireplace object still exists.
            CompanionBaseKeeper keeper = GetComponent<CompanionBaseKeeper>();
            var targets = new List<CompanionBaseKeeper.RoundTarget>();
            foreach (var fire in round.Targets)
            {
                if (!autoFires.TryGetValue(fire.Key, out Fireplace hearth) || !hearth) continue;
                targets.Add(new CompanionBaseKeeper.RoundTarget(hearth, fire.Key, fire.FuelItem,
                    fire.Units));
            }
            // This default reason is logged only when BeginRound is never reached; if BeginRound
            // is called, its out parameter overwrites it.
            string why = "no fire of the round is loaded any more";
            if (keeper == null || targets.Count == 0 || !keeper.BeginRound(targets, out why))
            {
                autoUpkeepFailed = true;
                CompanionDiagnostics.Record(body, "autowork",
                    "refuel round refused: " + why);
                return;
            }
            // The closing log lists the pack's current count of each fuel item, so the counts
            // after the supply walk can be checked against the round's needs.
            autoUpkeepStarted = true;
            CompanionDiagnostics.Record(body, "autowork",
                "refuel round started: " + targets.Count + " fires, fuel in the pack: "
                    + string.Join(", ", round.Fuel.Select(p =>
                        p.Key + " " + EconomyInventory.Count(body.GetInventory(), p.Key))));
        }

        /// <summary>Starts the station job: wood for the kiln, or the chosen tend plan — an ore
        /// lane, a fuel-only feed, or a windmill to empty.</summary>
        bool AutoWorkTend(in AutoWorkDecision d, in AutoWorkFacts f, double now)
        {
            // Kiln wood is the job when the reason is CoalNeeded or CoalLow. That job needs only
            // the charcoal module, while every other station job needs a non-empty autoTendPlan.
            bool coal = d.Reason == AutoWorkReason.CoalNeeded || d.Reason == AutoWorkReason.CoalLow;
            TendPlan plan = autoTendPlan;
            if (GetComponent<CompanionSmelter>() == null
                || (coal && GetComponent<CompanionCharcoal>() == null)
                || (!coal && (plan == null || !plan.Any)))
                return AutoWorkUpkeepRefused(AutoWorkKind.TendSmelter, now,
                    "no station job in the last read, or the module is missing", d.Lane);
            var wanted = new Dictionary<string, int>(StringComparer.Ordinal);
            // The wanted list differs by plan. A coal job asks for wood, and a windmill collection
            // asks for nothing. Other plans ask for the ore input unless the plan is fuel-only,
            // plus fuel when the plan needs fuel units and a fuel item is known.
            if (coal)
                wanted["Wood"] = UpkeepWanted("Wood", d.Units);
            else if (plan.Mode != TendMode.MillCollect)
            {
                if (!plan.FuelOnly) wanted[plan.Input] = UpkeepWanted(plan.Input, plan.Units);
                if (plan.FuelUnits > 0 && autoTendFuel.Length > 0)
                    wanted[autoTendFuel] = UpkeepWanted(autoTendFuel, plan.FuelUnits);
            }
            autoTendCoal = coal;
            autoUpkeepStarted = autoUpkeepFailed = false;
            // Records how many of each wanted item the pack held before any supply walk adds to
            // it.
            autoTendKept.Clear();
            foreach (var pair in wanted)
                autoTendKept[pair.Key] = EconomyInventory.Count(body.GetInventory(), pair.Key);
            autoUpkeepSupplying = SupplyStep.Begin(wanted, navigationCommand, out string supplyWhy);
            if (!autoUpkeepSupplying && supplyWhy.Length > 0)
                return AutoWorkUpkeepRefused(AutoWorkKind.TendSmelter, now, supplyWhy, d.Lane);
            autoAwayFromPost = false;
            autoSession.Begin(AutoWorkKind.TendSmelter, AutoWorkKind.None, now, navigationCommand,
                d.Units, 2400, d.Lane);
            AutoWorkAnnounce(in d, in f);
            CompanionDiagnostics.Record(body, "autowork",
                "tend: " + d.Reason + (!coal && plan != null && plan.Mode >= TendMode.FuelOnly
                        ? " [" + plan.Mode + "]" : "") + " x" + d.Units
                    + (coal ? " (wood for the kiln, above the reserve of "
                        + AutoWorkSettings.CoalWoodReserve + ")"
                        : plan.FuelOnly
                            ? " at " + plan.Key + " (fuel only: " + plan.FuelUnits + " " + autoTendFuel
                                + " for the ore inside)"
                            : " at " + plan.Key + " with " + plan.Input)
                    + "; " + (autoUpkeepSupplying ? "taking the supply out of the chests first"
                              : "the pack holds the supply"));
            // With the supply already in the pack the station job starts at once. The result is
            // true only while the chest walk runs.
            if (!autoUpkeepSupplying) AutoWorkStartTend(d.Units);
            return autoUpkeepSupplying;
        }

        /// <summary>
        /// Starts the station job chosen by AutoWorkTend through one of four paths: a kiln order, a
        /// windmill collection, a fuel-only feed or an ore round. Each path ends by setting exactly
        /// one of autoUpkeepStarted or autoUpkeepFailed.
        /// </summary>
        void AutoWorkStartTend(int units)
        {
            string why = "";
            if (autoTendCoal)
            {
                CompanionCharcoal charcoal = GetComponent<CompanionCharcoal>();
                Player player = Player.m_localPlayer;
                // UpkeepSpend yields how much wood may be given; the refusal text names this as
                // the wood above what is protected, so a result below one means nothing to hand
                // over.
                int wood = UpkeepSpend("Wood", units);
                if (charcoal == null || player == null || wood < 1)
                {
                    autoUpkeepFailed = true;
                    CompanionDiagnostics.Record(body, "autowork",
                        "coal job refused: no wood in the pack above what is protected");
                    return;
                }
                DialogueExecutionResult order;
                // The kiln order is placed on behalf of the local player inside a RemoteTalkScope
                // entered for this body, and the scope is disposed right after the call.
                using (RemoteTalkScope.Handle remote = RemoteTalkScope.Enter(body))
                    order = charcoal.Order(player, wood);
                if (!order.Success)
                {
                    autoUpkeepFailed = true;
                    CompanionDiagnostics.Record(body, "autowork",
                        "coal job refused: " + order.Message);
                    return;
                }
                autoUpkeepStarted = true;
                CompanionDiagnostics.Record(body, "autowork",
                    "coal job started: " + wood + " wood for the kiln");
                return;
            }
            CompanionSmelter smelter = GetComponent<CompanionSmelter>();
            TendPlan plan = autoTendPlan;
            // A missing smelter module or an empty plan fails the job without a diagnostic record.
            if (smelter == null || plan == null || !plan.Any)
            {
                autoUpkeepFailed = true;
                return;
            }
            if (plan.Mode == TendMode.MillCollect)
            {
                // Emptying a windmill takes no items from the pack, only the station key and the
                // expected output.
                if (!smelter.BeginMillCollect(plan.Key, plan.Output, out why))
                {
                    autoUpkeepFailed = true;
                    CompanionDiagnostics.Record(body, "autowork",
                        "windmill collect refused: " + why);
                    return;
                }
                autoUpkeepStarted = true;
                return;
            }
            if (plan.FuelOnly)
            {
                // The spend is computed before the fuel name is checked. The refusal text tests
                // the causes in order: no fuel item for the machine, then no fuel in the pack,
                // then the smelter's own reason.
                int fuel = UpkeepSpend(autoTendFuel, plan.FuelUnits);
                if (autoTendFuel.Length == 0 || fuel < 1
                    || !smelter.BeginFuelFeed(plan.Key, fuel, out why))
                {
                    autoUpkeepFailed = true;
                    CompanionDiagnostics.Record(body, "autowork",
                        "fuel-only feed refused: " + (autoTendFuel.Length == 0 ? "the machine uses no fuel"
                                     : fuel < 1 ? "no fuel in the pack" : why));
                    return;
                }
                autoUpkeepStarted = true;
                return;
            }
            // An ore round spends the plan's input from the pack; below one unit it is refused
            // before the smelter is asked.
            int ore = UpkeepSpend(plan.Input, plan.Units);
            if (ore < 1 || !smelter.BeginRound(plan.Key, plan.Input, ore, out why))
            {
                autoUpkeepFailed = true;
                CompanionDiagnostics.Record(body, "autowork",
                    "station job refused: " + (ore < 1 ? "no ore in the pack" : why));
                return;
            }
            autoUpkeepStarted = true;
        }

        /// <summary>Starts the husbandry collection round.</summary>
        bool AutoWorkCollect(in AutoWorkDecision d, in AutoWorkFacts f, double now)
        {
            // Collection has no supply step, so this starter always returns false. The out reason
            // from TryStartCollectRound is logged on success too, as the round's description.
            CompanionHusbandry husbandry = GetComponent<CompanionHusbandry>();
            string why = "";
            if (husbandry == null || !husbandry.TryStartCollectRound(out why))
                return AutoWorkUpkeepRefused(AutoWorkKind.Collect, now,
                    husbandry == null ? "no husbandry module" : why);
            autoAwayFromPost = false;
            autoSession.Begin(AutoWorkKind.Collect, AutoWorkKind.None, now, navigationCommand, d.Units, 900, 0);
            AutoWorkAnnounce(in d, in f);
            CompanionDiagnostics.Record(body, "autowork",
                "collect round started (" + d.Reason + "): " + why + "; " + autoCollectLine);
            return false;
        }

        /// <summary>Stops the husbandry collection round if one is running.</summary>
        void AutoWorkStopCollect(string why)
        {
            CompanionHusbandry husbandry = GetComponent<CompanionHusbandry>();
            if (husbandry == null || !husbandry.CollectActive) return;
            husbandry.CancelCollect();
            CompanionDiagnostics.Record(body, "autowork", "collect round stopped: " + why);
        }

        /// <summary>Ends the collection round: a timeout always stops it, an interruption stops it
        /// only when the switch or the right is gone.</summary>
        void AutoWorkFinishCollect(AutoWorkEnd end)
        {
            // The round is allowed to carry on when autonomous work is enabled, base rounds are
            // switched on and the granted rights include the collect right. Any end other than a
            // timeout or an interruption leaves the round running.
            bool carry = AutoWorkSettings.Enabled && AutoWorkSettings.BaseRounds
                && (AutoWorkGranted() & AutonomousWorkChooser.RightFor(AutoWorkKind.Collect)) != 0;
            if (end == AutoWorkEnd.TimedOut || (end == AutoWorkEnd.Interrupted && !carry))
                AutoWorkStopCollect("the job ended (" + end + ")");
        }

        /// <summary>Starts the base repair round; without a working hammer in the pack one is taken
        /// out of a chest first.</summary>
        bool AutoWorkRepairBase(in AutoWorkDecision d, in AutoWorkFacts f, double now)
        {
            // Any earlier round's flags are cleared before the hammer check, including the coal
            // and supplying flags.
            CompanionStructureCare care = GetComponent<CompanionStructureCare>();
            if (care == null)
                return AutoWorkUpkeepRefused(AutoWorkKind.RepairBase, now, "no structure care module");
            autoUpkeepStarted = autoUpkeepFailed = autoTendCoal = autoUpkeepSupplying = false;
            if (care.PackHammer() == null)
            {
                // A missing hammer always needs a fetch. A supply step that cannot begin refuses
                // the job even without a reason, unlike the refuel and tend starters, which
                // proceed when nothing has to be fetched.
                var wanted = new Dictionary<string, int>(StringComparer.Ordinal) { ["Hammer"] = 1 };
                autoUpkeepSupplying = SupplyStep.Begin(wanted, navigationCommand, out string supplyWhy);
                if (!autoUpkeepSupplying)
                    return AutoWorkUpkeepRefused(AutoWorkKind.RepairBase, now,
                        supplyWhy.Length > 0 ? supplyWhy : "no working hammer in the pack and none to fetch");
            }
            autoAwayFromPost = false;
            autoSession.Begin(AutoWorkKind.RepairBase, AutoWorkKind.None, now, navigationCommand, d.Units, 600, 0);
            AutoWorkAnnounce(in d, in f);
            CompanionDiagnostics.Record(body, "autowork",
                "base repair: " + d.Units + " damaged pieces (" + autoRepairLine + "); "
                    + (autoUpkeepSupplying ? "taking a hammer out of a chest first"
                        : "the hammer is in the pack"));
            // When the hammer is already in the pack the repair round starts at once; the result
            // is true only while a hammer is being fetched.
            if (!autoUpkeepSupplying) AutoWorkStartRepair();
            return autoUpkeepSupplying;
        }

        /// <summary>Puts the working hammer into the right hand and starts the structure-care round
        /// around the base point.</summary>
        void AutoWorkStartRepair()
        {
            CompanionStructureCare care = GetComponent<CompanionStructureCare>();
            // The round is centred on the base point from GatherLimitRuntime; without one the job
            // fails.
            if (care == null || !GatherLimitRuntime.TryBase(body, out Vector3 home))
            {
                autoUpkeepFailed = true;
                CompanionDiagnostics.Record(body, "autowork",
                    "base repair refused: no structure care module or no home");
                return;
            }
            ItemDrop.ItemData hammer = care.PackHammer();
            if (hammer == null)
            {
                autoUpkeepFailed = true;
                CompanionDiagnostics.Record(body, "autowork",
                    "base repair refused: no working hammer in the pack");
                return;
            }
            // The current right-hand item is captured before the hammer goes in, so it can be
            // given back after the round.
            ItemDrop.ItemData previous = AutoWorkRightHand();
            // If the hammer is not already held, it is equipped. The final check confirms the
            // hammer is held, so a failed equip or an equip that did not reach the right hand both
            // refuse the job.
            if (!body.HoldsOwnRightHandItem(hammer) && !body.EquipItem(hammer, false)
                || !body.HoldsOwnRightHandItem(hammer))
            {
                autoUpkeepFailed = true;
                CompanionDiagnostics.Record(body, "autowork",
                    "base repair refused: the hammer could not be put into the right hand");
                return;
            }
            // Set before BeginBaseRound so that AutoWorkRestoreHand, which does nothing while this
            // flag is false, can put the old item back if the round is refused.
            autoRepairEquipped = true;
            if (!care.BeginBaseRound(home, AutoWorkSettings.WorkRadius, out string why))
            {
                autoUpkeepFailed = true;
                // When the hammer was already the right-hand item there is nothing to go back to,
                // so null is passed.
                AutoWorkRestoreHand(previous != hammer ? previous : null);
                CompanionDiagnostics.Record(body, "autowork", "base repair refused: " + why);
                return;
            }
            // Kept for AutoWorkStopRepair, which hands it to AutoWorkRestoreHand when the round
            // ends.
            autoRepairHand = previous != hammer ? previous : null;
            autoUpkeepStarted = true;
            CompanionDiagnostics.Record(body, "autowork",
                "base repair round started: radius "
                    + StructureCareRound.Radius(AutoWorkSettings.WorkRadius).ToString("0")
                    + " m round home");
        }

        /// <summary>The item equipped in the right hand, if any.</summary>
        ItemDrop.ItemData AutoWorkRightHand()
        {
            // Returns the first equipped pack item that the body reports in its own right hand, or
            // null when none is.
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
                if (item != null && item.m_equipped && body.HoldsOwnRightHandItem(item)) return item;
            return null;
        }

        /// <summary>Equips the previous item back only when the right hand still holds a build
        /// tool (or nothing) after the repair's hammer.</summary>
        void AutoWorkRestoreHand(ItemDrop.ItemData previous)
        {
            // Runs at most once per equip of the hammer, because the flag is cleared before any
            // other step.
            if (!autoRepairEquipped) return;
            autoRepairEquipped = false;
            ItemDrop.ItemData current = AutoWorkRightHand();
            // If the right hand holds something that is not a build tool, the hand has been
            // changed since the hammer went in, and that choice is left alone.
            if (current != null && current.m_shared?.m_buildPieces == null) return;
            try
            {
                // The previous item is re-equipped only if it is still in the pack and not already
                // equipped. EquipAvailable then fills any empty slot unless the body is dead, and
                // any exception from equipping is swallowed.
                if (previous != null && !previous.m_equipped
                    && body.GetInventory().ContainsItem(previous)) body.EquipItem(previous, false);
                if (!body.IsDead()) body.EquipAvailable();
            }
            catch (Exception) { }
        }

        /// <summary>Stops the repair round: the supply walk, the structure-care round and the
        /// borrowed hammer.</summary>
        void AutoWorkStopRepair(string why)
        {
            // Cancels any hammer fetch still under way, ends the structure-care round, then
            // restores the hand.
            autoSupplyStep?.Cancel(why);
            autoUpkeepSupplying = false;
            GetComponent<CompanionStructureCare>()?.EndBaseRound(why);
            ItemDrop.ItemData previous = autoRepairHand;
            // The stored item is cleared before the restore, so a second stop finds nothing left
            // to restore.
            autoRepairHand = null;
            AutoWorkRestoreHand(previous);
        }

        /// <summary>An upkeep job that could not start: the failure is remembered for the cooldown,
        /// the reason logged and the streak settled.</summary>
        bool AutoWorkUpkeepRefused(AutoWorkKind kind, double now, string why, int lane = 0)
        {
            // The failure is noted per kind and lane, so a refused station lane cools down apart
            // from other lanes of the same kind.
            autoLedger.NoteFailure(kind, now, lane);
            // Clearing autoAnnounced lets the next successful start of this subject be announced
            // again.
            autoAnnounced = AutoWorkKind.None;
            CompanionDiagnostics.Record(body, "autowork",
                kind + " refused: " + why + "; next try in "
                    + autoLedger.CooldownRemaining(kind, now, lane).ToString("0") + " s"
                    + (lane != 0 ? " (lane " + lane + ")" : ""));
            AutoWorkSettle();
            // Always false, so a starter can return this call directly as its own result.
            return false;
        }

        /// <summary>Stops an upkeep round's machinery: the supply walk, the keeper's refuel round,
        /// and — when asked — the kiln order or the smelter's round job.</summary>
        void AutoWorkStopUpkeep(AutoWorkKind kind, string why, bool executors = true)
        {
            // The supply walk is always cancelled, whatever the kind and the executors flag.
            autoSupplyStep?.Cancel(why);
            autoUpkeepSupplying = false;
            // For refuel, the keeper's round is ended whatever the executors flag says.
            if (kind == AutoWorkKind.Refuel)
            {
                GetComponent<CompanionBaseKeeper>()?.EndRound(why);
                return;
            }
            if (executors)
            {
                // A kiln order is cancelled only while the kiln interaction is open and a local
                // player exists, inside the same remote talk scope used to place it.
                if (autoTendCoal)
                {
                    CompanionCharcoal charcoal = GetComponent<CompanionCharcoal>();
                    if (charcoal != null && charcoal.Open && Player.m_localPlayer != null)
                    {
                        using (RemoteTalkScope.Handle remote = RemoteTalkScope.Enter(body))
                            charcoal.Cancel(Player.m_localPlayer);
                    }
                }
                else GetComponent<CompanionSmelter>()?.EndRoundJob(why);
            }
        }

        /// <summary>Ends an upkeep round: the smelter's output is counted, a timeout always stops the
        /// executors and an interruption stops them only when the switch or the right is gone.</summary>
        void AutoWorkFinishUpkeep(AutoWorkKind kind, AutoWorkEnd end)
        {
            // The product is counted only for a smelter round, not a kiln job, and only when the
            // round named an output and received at least one unit.
            CompanionSmelter smelter = GetComponent<CompanionSmelter>();
            if (kind == AutoWorkKind.TendSmelter && !autoTendCoal
                && smelter != null && smelter.RoundOutput.Length > 0 && smelter.RoundReceived > 0)
            {
                int got = Math.Max(0, smelter.RoundReceived);
                // Units add up while the output item stays the same and start over when it
                // changes. The sum is taken in long and capped at int.MaxValue. For example, 5
                // copper held plus 3 received gives 8; if bronze then arrives with 2 units, the
                // count becomes 2 bronze.
                autoProductUnits = autoProductItem == smelter.RoundOutput
                    ? (int)Math.Min(int.MaxValue, (long)autoProductUnits + got) : got;
                autoProductItem = smelter.RoundOutput;
            }
            // Here any overlap with the kind's right is enough. AutoWorkYieldOwned requires the
            // whole right.
            bool supervised = AutoWorkSettings.Enabled
                && (AutoWorkGranted() & AutonomousWorkChooser.RightFor(kind)) != 0;
            // Executors are stopped on a timeout, or on an interruption once supervision is gone.
            // Other ends leave the kiln or smelter job running, while the supply walk and the
            // refuel keeper round are always stopped.
            AutoWorkStopUpkeep(kind, "the job ended (" + end + ")",
                end == AutoWorkEnd.TimedOut || (end == AutoWorkEnd.Interrupted && !supervised));
            if (kind == AutoWorkKind.TendSmelter) smelter?.ForgetRound();
            autoUpkeepStarted = autoUpkeepFailed = false;
        }

        /// <summary>Stops an own job's executors when a player's order is waiting or the switch or
        /// the right is gone; checked at most every half second.</summary>
        bool AutoWorkYieldOwned()
        {
            // Stock-keeping jobs are judged by their own yield rule.
            if (autoSession.Active && autoSession.Kind == AutoWorkKind.KeepStock)
                return KeepStockYield();
            // Only these job kinds are watched here; any other session is never yielded by this
            // method.
            if (!autoSession.Active || (autoSession.Kind != AutoWorkKind.CookStock
                    && autoSession.Kind != AutoWorkKind.Fish && autoSession.Kind != AutoWorkKind.Refuel
                    && autoSession.Kind != AutoWorkKind.TendSmelter
                    && autoSession.Kind != AutoWorkKind.Collect
                    && autoSession.Kind != AutoWorkKind.RepairBase))
                return false;
            // The check runs at most once every half second of game time.
            if (Time.timeAsDouble < autoYieldCheckAt) return false;
            autoYieldCheckAt = Time.timeAsDouble + 0.5;
            AutoWorkRights right = AutonomousWorkChooser.RightFor(autoSession.Kind);
            // The job keeps going only if the switch is on, every bit of its right is granted,
            // base rounds or base repair are on for collection or repair, and no player's order is
            // waiting.
            if (AutoWorkSettings.Enabled && (AutoWorkGranted() & right) == right
                && (autoSession.Kind != AutoWorkKind.Collect || AutoWorkSettings.BaseRounds)
                && (autoSession.Kind != AutoWorkKind.RepairBase || AutoWorkSettings.BaseRepair)
                && !AutoWorkOrderWaits())
                return false;
            if (autoSession.Kind == AutoWorkKind.Fish)
                GetComponent<CompanionFishing>()?.EndLull();
            else if (autoSession.Kind == AutoWorkKind.Refuel || autoSession.Kind == AutoWorkKind.TendSmelter)
                AutoWorkStopUpkeep(autoSession.Kind, "a player's order is waiting, or the switch / the right is gone");
            else if (autoSession.Kind == AutoWorkKind.Collect)
                AutoWorkStopCollect("a player's order is waiting, or the switch / the right is gone");
            else if (autoSession.Kind == AutoWorkKind.RepairBase)
                AutoWorkStopRepair("a player's order is waiting, or the switch / the right is gone");
            else GetComponent<CompanionCooking>()?.InterruptAutonomous();
            CompanionDiagnostics.Record(body, "autowork",
                "own " + autoSession.Kind + " job ended: a player's order is waiting, or the switch / the right is gone");
            return true;
        }

        /// <summary>Says one streak's chosen first sentence once.</summary>
        void AutoWorkAnnounce(in AutoWorkDecision d, in AutoWorkFacts f)
        {
            // The sentence is said once per subject. autoAnnounced goes back to None on a refused
            // start, so the next successful start speaks again.
            AutoWorkKind subject = d.Subject;
            if (autoAnnounced == subject) return;
            autoAnnounced = subject;
            // Stone and wood counts are the defaults; the branches below replace them for other
            // subjects.
            int held = subject == AutoWorkKind.GatherStone ? f.StoneStock : f.WoodStock;
            int target = subject == AutoWorkKind.GatherStone ? f.StoneTarget : f.WoodTarget;
            string pack = "";
            if (subject == AutoWorkKind.Fish)
            {
                held = f.FishStock;
                target = f.FishTarget;
            }
            else if (subject == AutoWorkKind.Refuel)
            {
                // For refuel, the held and target slots carry the number of empty fires and low
                // fires.
                held = f.FireEmpty;
                target = f.FireLow;
            }
            else if (subject == AutoWorkKind.TendSmelter)
            {
                held = f.CoalStock;
                target = f.CoalTarget;
            }
            else if (subject == AutoWorkKind.Collect)
                pack = autoCollectSummary;
            else if (subject == AutoWorkKind.KeepStock)
                KeepStockAnnounce(in d, ref held, ref target, ref pack);
            else if (subject == AutoWorkKind.CookStock)
            {
                // The sentence is about cooked fish when the reason is a fish catch, or when the
                // companion returns home with no food output set. In that case the target is a
                // fixed 10 fish.
                bool back = d.Reason == AutoWorkReason.FishCatch
                    || (d.Kind == AutoWorkKind.ReturnHome && autoFoodOutput.Length == 0);
                held = back ? autoCookedFish : autoFoodHeld;
                target = back ? 10 : autoFoodTarget;
                pack = CompanionCooking.ItemName(back ? autoFishCooked : autoFoodOutput);
            }
            bool coalJob = d.Reason == AutoWorkReason.CoalNeeded || d.Reason == AutoWorkReason.CoalLow;
            // For station jobs other than kiln wood, the mode-specific sentence is used; if it
            // comes back empty, the general sentence is said instead.
            string say = subject == AutoWorkKind.TendSmelter && !coalJob && autoTendPlan != null
                ? BaseUpkeepTexts.Say(autoTendPlan.Mode, d.Units, AutoText)
                : "";
            AutoWorkSayOnce(say.Length > 0 ? say
                                : AutonomousWorkTexts.Say(in d, held, target, AutoText, pack));
        }

        /// <summary>Says the one sentence if non-empty.</summary>
        void AutoWorkSayOnce(string say)
        {
            if (say.Length == 0) return;
            // The status is set before telling the commander, and any exception from TellCommander
            // is swallowed, so the status stays set even if the message fails.
            body.Status = say;
            try { body.TellCommander(say); } catch (Exception) { }
        }

        /// <summary>The "I am hungry" sentence's reason part: with edible food in the pack the
        /// missing right is named, with none the food is asked for.</summary>
        static string AutoFoodNeed(int edible)
            => edible > 0 ? AutoText(
                   "autowork.food.rule",
                   "Сам я не съем: нужны разрешение «ешь сам когда голоден» и две одинаковые порции. Скажи «поешь» — съем одну сейчас.",
                   "I will not eat on my own: I need the right \"eat on your own when hungry\" and two identical portions. Say \"eat\" and I eat one now.")
                : AutoText(
                   "autowork.food.none",
                   "Мне нужна еда: положи в рюкзак 2 порции съедобного через E (ягоды, грибы, мясо или рыба) и скажи «поешь».",
                   "I need food: put 2 portions of edible food into my pack with E (berries, mushrooms, meat or fish) and say \"eat\".");

        /// <summary>Arms a wood or stone gathering portion around the base for one own round.</summary>
        bool AutoWorkArm(in AutoWorkDecision d, in AutoWorkFacts f, double now)
        {
            AutoWorkKind kind = d.Kind;
            // Without a base point the failure is remembered for the cooldown without a log entry
            // or a streak settle.
            if (!GatherLimitRuntime.TryBase(body, out Vector3 home))
            {
                autoLedger.NoteFailure(kind, now, 0);
                autoAnnounced = AutoWorkKind.None;
                return false;
            }
            // Any kind other than GatherStone gathers wood.
            string prefab = kind == AutoWorkKind.GatherStone ? "Stone" : "Wood";
            // The portion is clamped by the chooser and bounded by the work radius around home.
            // The stamp returned identifies the armed goal.
            GoalArmResult result = body.TryArmGoalPortion(prefab,
                AutonomousWorkChooser.ClampPortion(d.Units), AutoWorkSettings.WorkRadius,
                home, out long stamp, out string why, handOnly: false);
            if (result != GoalArmResult.Armed)
            {
                autoLedger.NoteFailure(kind, now, 0);
                autoAnnounced = AutoWorkKind.None;
                CompanionDiagnostics.Record(body, "autowork",
                    "arm refused: " + kind + "; " + result + "; " + why + "; next try in "
                    + autoLedger.CooldownRemaining(kind, now).ToString("0") + " s");
                AutoWorkSettle();
                return false;
            }
            // Counts one more job for today's day index.
            autoLedger.NoteJobStarted(RoutineDayIndex());
            autoAwayFromPost = false;
            // The session is tied to the goal stamp rather than navigationCommand, and
            // autoSeenCommand and autoSeenUnits start a fresh baseline for that stamp.
            autoSession.Begin(kind, AutoWorkKind.None, now, stamp, d.Units,
                300d, 0);
            autoSeenCommand = stamp;
            autoSeenUnits = 0;
            AutoWorkAnnounce(in d, in f);
            CompanionDiagnostics.Record(body, "autowork",
                "armed: " + kind + "; prefab=" + prefab + "; units=" + d.Units + "; stamp=" + stamp
                + "; jobs today=" + autoLedger.JobsOn(RoutineDayIndex()));
            return true;
        }

        /// <summary>Runs one deposit leg: plans the carried goods into the permitted chests and
        /// walks them in. Nothing to deposit is a remembered failure with its cooldown.</summary>
        bool AutoWorkDeposit(in AutoWorkDecision d, in AutoWorkFacts f, double now)
        {
            CompanionLogistics logistics = GetComponent<CompanionLogistics>();
            // PlanSort is called only when the logistics module exists; its two out results are
            // discarded and keepJob is false.
            LogisticsDepositPlan plan = logistics == null ? null
                : BaseLogisticsAdapter.PlanSort(body, out _, out _, keepJob: false, null);
            string why = "";
            // A missing module, no plan, an empty plan or a refused Begin is each logged under its
            // own reason and put on the deposit cooldown.
            if (logistics == null || plan == null || !plan.Any || !logistics.Begin(plan, out why))
            {
                autoLedger.NoteFailure(AutoWorkKind.Deposit, now, 0);
                autoAnnounced = AutoWorkKind.None;
                CompanionDiagnostics.Record(body, "autowork",
                    "deposit refused: " + (logistics == null ? "no logistics module"
                        : plan == null ? "no plan" : !plan.Any ? "nothing a permitted chest takes" : why)
                    + "; next try in "
                    + autoLedger.CooldownRemaining(AutoWorkKind.Deposit, now).ToString("0") + " s");
                return false;
            }
            autoSession.Begin(AutoWorkKind.Deposit, AutoWorkKind.None, now, navigationCommand, d.Units, 600, 0);
            // The pack's unit count at the start is kept as the baseline for the deposit leg.
            autoStartPack = AutoWorkPackUnits();
            autoSeenUnits = 0;
            AutoWorkAnnounce(in d, in f);
            CompanionDiagnostics.Record(body, "autowork",
                "deposit started: pack=" + autoStartPack);
            // The deposit starter returns false whether the leg started or not.
            return false;
        }
    }
}
