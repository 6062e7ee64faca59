using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion {
    public sealed partial class CompanionSmelter : MonoBehaviour, ISmeltPort {
        static string UpkeepText(string key, params object[] args) {
            return BaseUpkeepTexts.Format(key, (k, ru, en) => CompanionLocalization.Text(k, ru, en), args);
        }

        // Whether the building was made by THIS commander: only the player's own
        // work may be touched.
        bool BuiltByCommander(Smelter smelter) {
            // A null smelter or one without a Piece counts as not built by the commander.
            Piece piece = smelter ? smelter.GetComponent<Piece>() : null;
            return piece && CollectOwnership.Ours(piece.GetCreator(), body.Commander);
        }

        // The gate shared by public feed runs that do not smelt: entry, loaded state,
        // an immutable round and the single log machine. The caller checks the
        // machine against its own rules and only then constructs the round, so no
        // refusal describes the previous one still in memory.
        bool FeedGate(string machineKey, out Smelter smelter, out string reason) {
            // Both outs are set first so every refusal returns them defined.
            reason = ""; smelter = null;
            if (!CommanderGate() || !EnsureLoaded()) {
                reason = stateFailed ? EconomyLiveText.Format("eco.smelt.state_damaged", stateError) : T("smelt.not_ready");
                return false;
            }
            // The processing block is consulted only when the processing record loads.
            if (LoadProcessing()) {
                if (StationProcessingRules.Blocks(processing?.Record)) {
                    reason = ProcessingBlockedText();
                    return false;
                }
            }
            if (record != null && record.Pending != null) { reason = ReasonText(SmeltReason.JournalHeld); return false; }
            if (job != null && job.Record.Open) { OpenJobBlocks(out reason); return false; }
            smelter = ResolveSmelter(machineKey);
            if (smelter == null) { reason = ReasonText(SmeltReason.NoSmelter); return false; }
            return true;
        }

        // Serve a machine with fuel only, without smelting: one stepwise run of the
        // live tick, and a refused load spends nothing. A hot tub is served only
        // when the commander built it; a kiln is never served this way.
        internal bool BeginFuelFeed(string machineKey, int units, out string reason) {
            NewRound();
            Smelter smelter;
            if (!FeedGate(machineKey, out smelter, out reason)) return false;
            SmelterSpec spec = SpecOf(smelter);
            bool hot = BaseUpkeepRules.IsHotTub(spec);
            // A hot tub skips the Supported and UsesFuel test. Any other machine must pass it and
            // must not be a kiln.
            if (!hot && (!spec.Supported || !spec.UsesFuel || BaseUpkeepRules.IsKiln(spec))) { reason = ReasonText(SmeltReason.SmelterUnsupported); return false; }
            if (!PrivateArea.CheckAccess(smelter.transform.position, 0f, false, false)) { reason = ReasonText(SmeltReason.SmelterForbidden); return false; }
            // Tub ownership is tested after area access, so a forbidden area reports forbidden
            // first.
            if (hot && !BuiltByCommander(smelter)) { reason = UpkeepText("upkeep.tub.notmine"); return false; }
            string fuel = spec.FuelItem;
            // Protected units are never spent. For example, 10 held and 4 protected leave 6, and a
            // negative result becomes 0.
            int free = Math.Max(0, EconomyInventory.Count(body.GetInventory(), fuel) - Protect(fuel));
            // The request is raised to at least 1 and capped at what the pack can spare. For
            // example, units 0 with free 6 asks for 1.
            int wanted = BaseUpkeepRules.FeedUnits(spec, ObserveOnly(smelter), Math.Min(Math.Max(1, units), free));
            // An empty pack reports missing fuel. Otherwise the machine itself wanted nothing.
            if (wanted < 1) { reason = free < 1 ? F("smelt.no_ore", Name(fuel)) : (hot ? UpkeepText("upkeep.tub.skip") : ReasonText(SmeltReason.NoFuel)); return false; }
            // Round counters are reset only after every check passed, so a refusal leaves the
            // previous round's figures intact.
            roundJob = ""; roundReceived = 0; roundOutput = "";
            feed = new FuelFeed { Key = machineKey, Wanted = wanted, Item = fuel, Kind = hot ? FeedKind.HotTub : FeedKind.DryFuel };
            CompanionDiagnostics.Record(body, "smelt-round", (hot ? "hot tub feed started: machine=" : "fuel-only feed started: machine=") + spec.Prefab + "; fuel=" + fuel + "; wanted=" + wanted + "; " + (hot ? "fuel inside=" + ObserveOnly(smelter).Fuel.ToString("0.00", CultureInfo.InvariantCulture) : "queued ore=" + ObserveOnly(smelter).Queued));
            return true;
        }

        // Start topping up a windmill with barley grains the pack can spare, only
        // when the commander built it and the area allows access.
        bool BeginMillFeed(Smelter smelter, SmelterSpec spec, string ore, int units, out string reason) {
            reason = "";
            // Only Barley is fed, even when the spec converts other ores.
            if (ore != "Barley" || !spec.Converts(ore)) { reason = ReasonText(SmeltReason.SmelterUnsupported); return false; }
            if (!PrivateArea.CheckAccess(smelter.transform.position, 0f, false, false) || !BuiltByCommander(smelter)) { reason = ReasonText(SmeltReason.SmelterForbidden); return false; }
            int free = Math.Max(0, EconomyInventory.Count(body.GetInventory(), ore) - Protect(ore));
            if (free < 1) { reason = F("smelt.no_ore", Name(ore)); return false; }
            SmelterObservation all = ObserveOnly(smelter);
            // Same clamp as the fuel feed: at least 1, at most the spare grains, then limited by
            // the mill's own rule.
            int wanted = BaseUpkeepRules.MillFeedUnits(spec, all, Math.Min(Math.Max(1, units), free));
            if (wanted < 1) { reason = UpkeepText("upkeep.mill.skip"); return false; }
            roundJob = ""; roundReceived = 0; roundOutput = "";
            feed = new FuelFeed { Key = KeyOf(smelter), Wanted = wanted, Item = ore, Kind = FeedKind.MillOre };
            CompanionDiagnostics.Record(body, "smelt-round", "windmill feed started: machine=" + spec.Prefab + "; ore=" + ore + "; wanted=" + wanted + "; queued=" + all.Queued + "; power now=" + WindPower(smelter));
            return true;
        }

        // Gather the product a windmill has left lying: only when nothing is queued
        // or being processed any more and at least one product lies there.
        internal bool BeginMillCollect(string machineKey, string output, out string reason) {
            NewRound();
            Smelter smelter;
            if (!FeedGate(machineKey, out smelter, out reason)) return false;
            SmelterSpec spec = SpecOf(smelter);
            // An empty product name, or one that is not this mill's product, is refused.
            if (!BaseUpkeepRules.IsWindMill(spec) || output.Length == 0 || output != BaseUpkeepRules.MillProduct(spec)) { reason = ReasonText(SmeltReason.SmelterUnsupported); return false; }
            if (!PrivateArea.CheckAccess(smelter.transform.position, 0f, false, false) || !BuiltByCommander(smelter)) { reason = ReasonText(SmeltReason.SmelterForbidden); return false; }
            SmelterObservation before = ObserveOnly(smelter);
            int lying = CountLying(smelter, output);
            // Collecting waits until the mill has nothing queued and nothing processed, and needs
            // at least one product lying there.
            if (before.Queued > 0 || before.Processed > 0 || lying < 1) { reason = UpkeepText("upkeep.mill.nothing", MachineName(smelter)); return false; }
            roundJob = ""; roundReceived = 0; roundOutput = output;
            // Wanted records the count seen at the start. The run stops when none lie there, not
            // when Wanted is reached.
            feed = new FuelFeed { Key = machineKey, Wanted = lying, Item = output, Kind = FeedKind.MillCollect };
            CompanionDiagnostics.Record(body, "smelt-round", "windmill collect started: machine=" + spec.Prefab + "; product=" + output + "; lying=" + lying);
            return true;
        }

        /// <summary>
        /// Used only in diagnostics. Any error reading the windmill's power gives "n/a".
        /// </summary>
        static string WindPower(Smelter smelter) { try { return smelter.m_windmill ? smelter.m_windmill.GetPowerOutput().ToString("0.00", CultureInfo.InvariantCulture) : "n/a"; } catch (Exception) { return "n/a"; } }

        void EndFuelFeed(string why) {
            FuelFeed f = feed;
            if (f == null || f.Done) return;
            // Done guards the end, so a second call is ignored and the first reason and unit count
            // stand.
            f.Done = true; f.End = why; LastFeedUnits = f.Loaded; concludedPending = true; navigationReset = true;
            CompanionDiagnostics.Record(body, "smelt-round", f.Kind + " feed ended (" + why + "): units=" + f.Loaded + " of " + f.Wanted);
        }

        // True while a feed run is going on.
        internal bool FuelFeedActive { get { return feed != null && !feed.Done; } }

        static bool FeedMachineUsable(FuelFeed f, in SmelterFacts facts) {
            if (!facts.Found || !facts.Allowed) return false;
            switch (f.Kind) {
                case FeedKind.HotTub: return BaseUpkeepRules.IsHotTub(facts.Spec);
                case FeedKind.MillOre:
                case FeedKind.MillCollect: return BaseUpkeepRules.IsWindMill(facts.Spec);
                // Dry fuel needs a supported machine that uses fuel.
                default: return facts.Spec.Supported && facts.Spec.UsesFuel;
            }
        }

        string FeedGoText(FuelFeed f, Smelter smelter) {
            switch (f.Kind) {
                case FeedKind.HotTub: return UpkeepText("upkeep.tub.go", MachineName(smelter));
                case FeedKind.MillOre: return UpkeepText("upkeep.mill.go", MachineName(smelter));
                case FeedKind.MillCollect: return UpkeepText("upkeep.mill.collect.go", MachineName(smelter));
                default: return F("smelt.feed.go", MachineName(smelter));
            }
        }

        // The tick's branch for a feed run. It walks until the machine is in reach,
        // waits while the companion is busy, claims the machine's ZNetView and loads
        // only once it owns it. A missing machine, lost ownership, an unusable
        // machine or a spent time budget ends the run.
        bool DriveFuelFeed(float dt, bool threat, out bool move, out Vector3 destination, out float stopDistance, out string text) {
            move = false; destination = transform.position; stopDistance = 1.5f; text = status;
            FuelFeed f = feed;
            if (f == null || f.Done) return false;
            if (!view || !view.IsValid() || !view.IsOwner() || !CommanderGate() || body.PersistenceError) {
                EndFuelFeed("the commander, the owner or the saved state is gone");
                return false;
            }
            // Under threat the run returns before Age grows, so time spent threatened does not use
            // up the time budget.
            if (threat) return false;
            f.Age += dt;
            if (f.Age > FuelFeedSeconds) { EndFuelFeed("time budget spent"); return false; }
            Smelter smelter = ResolveSmelter(f.Key);
            if (smelter == null) { EndFuelFeed("machine lost"); return false; }
            // Busy waits return after Age has grown, so they do count toward FuelFeedSeconds.
            if (body.InventoryMutationLocked || body.InAttack() || body.Evasion.Busy || !body.StateReady) return true;
            SmelterFacts facts = FactsOf(smelter);
            if (!FeedMachineUsable(f, facts)) { EndFuelFeed("the machine is not usable"); return false; }
            if (facts.Spec.RequiresRoof && !facts.RoofOk) { EndFuelFeed("the machine has no roof"); return false; }
            // Collecting branches off before the reach check. It walks to each lying product, not
            // to the machine.
            if (f.Kind == FeedKind.MillCollect) return DriveMillCollect(f, smelter, dt, out move, out destination, out stopDistance, out text);
            if (!facts.InReach) {
                // RouteWait grows only while no route is confirmed and drops back to zero as soon
                // as one is.
                f.RouteWait = facts.RouteReady ? 0f : f.RouteWait + dt;
                FeedRouteStep route = SmeltRules.FeedRouteGate(facts.RouteReady, f.RouteWait);
                if (route == FeedRouteStep.Hold) return true;
                // The Unconfirmed flag makes this log line appear at most once per run.
                if (route == FeedRouteStep.WalkUnconfirmed && !f.Unconfirmed) {
                    f.Unconfirmed = true;
                    CompanionDiagnostics.Record(body, "smelt-round", f.Kind + " feed: no route to the " + MachineName(smelter) + " confirmed after " + 8f.ToString("0", CultureInfo.InvariantCulture) + " s (neither the probe point beside the switch nor a checked stand point has one; the switch is " + facts.Distance.ToString("0.0", CultureInfo.InvariantCulture) + " m away): the walk is tried anyway, as the smelting job does");
                }
                f.Hold = 0f;
                string goText;
                if (MachineGoal(smelter, true, out destination, out stopDistance, out goText) == WorkApproachVerdict.GiveUp) {
                    EndFuelFeed("the machine cannot be reached");
                    return false;
                }
                move = true; text = status = goText.Length > 0 ? goText : FeedGoText(f, smelter);
                return true;
            }
            if (!facts.Owned) {
                ZNetView v = ViewOf(smelter);
                if (v != null && v.IsValid() && !v.IsOwner()) v.ClaimOwnership();
                f.OwnerWait += dt;
                // OwnerWait is never reset in this branch, so the 4 s cover all ownership waits of
                // the run together.
                if (f.OwnerWait > 4f) { EndFuelFeed("the machine is owned by another peer"); return false; }
                return true;
            }
            // Hold grows only while in reach and owned. It needs 0.8 s before loading and starts
            // again from zero after any walk.
            f.Hold += dt;
            if (f.Hold < 0.8f) return true;
            // Each load ends the run on every path, so a feed run makes at most one load attempt.
            if (f.Kind == FeedKind.MillOre) LoadOreNow(smelter, f); else LoadFuelNow(smelter, f);
            text = status;
            return true;
        }

        // The commander's own pack paying for the machine: the spent units and the stack
        // state are staged and saved BEFORE the RPCs run, so no crash leaves a charged
        // unit that never reached the machine. The fuel level is read back, and a
        // partially accepted load refunds the units it never received, so the pack
        // pays no more and no less than the machine kept.
        void LoadFuelNow(Smelter smelter, FuelFeed f) {
            ISmeltPort port = this;
            SmelterSpec spec = SpecOf(smelter);
            ZNetView zn = ViewOf(smelter);
            string fuel = spec.FuelItem;
            bool hot = f.Kind == FeedKind.HotTub;
            SmelterObservation before = ObserveOnly(smelter);
            int free = Math.Max(0, EconomyInventory.Count(body.GetInventory(), fuel) - Protect(fuel));
            // Pack and machine are re-read here because either may have changed during the walk.
            // Wanted is only an upper bound.
            int apply = BaseUpkeepRules.FeedUnits(spec, before, Math.Min(f.Wanted, free));
            // Ownership is checked again right before paying, so no debit happens for a machine
            // this peer no longer owns.
            if (apply < 1 || zn == null || !zn.IsValid() || !zn.IsOwner()) { EndFuelFeed(hot ? "the tub is cold, full or burns long enough now" : (before.Queued < 1 ? "no ore inside any more" : (before.Fuel > 0f ? "the machine has fuel now" : "no fuel to spend"))); return; }
            // Both the saved bytes and the live object are taken before staging, so a failed debit
            // can restore memory and disk alike.
            byte[] snap = port.Snapshot();
            object live = port.Live();
            byte[] staged = port.StageDebit("", 0, fuel, apply);
            if (staged == null) { EndFuelFeed("the pack changed"); return; }
            bool debited;
            // Debit and Persist short-circuit, so the staged bytes are saved only after the
            // in-memory debit succeeds. A throw counts as a failed debit.
            try { debited = port.Debit("", 0, fuel, apply) && port.Persist(staged); } catch (Exception) { debited = false; }
            if (!debited) {
                // Rolls back both the live pack and the saved state to what they were before
                // staging. Errors here are swallowed because the run ends either way.
                try { port.Restore(live); port.Persist(snap); } catch (Exception) { }
                EndFuelFeed("the pack was not saved");
                return;
            }
            // calls is raised before each RPC, so a throw on the k-th call still counts that call
            // as sent. The throw also stops the loop, leaving calls below apply.
            int calls = 0;
            try {
                for (int i = 0; i < apply; i++) {
                    calls++;
                    zn.InvokeRPC("RPC_AddFuel");
                }
            } catch (Exception) { }
            SmelterObservation after = ObserveOnly(smelter);
            // The fuel gain is rounded to whole units. For example, before 2.0 and after 5.0 give
            // 3. FeedLoaded weighs that against apply and the calls sent.
            int loaded = BaseUpkeepRules.FeedLoaded(apply, calls, (int)Math.Round(after.Fuel - before.Fuel));
            // Units paid for but not taken. For example, apply 5 and loaded 3 refund 2.
            int refund = apply - loaded;
            if (refund > 0) {
                bool credited = false;
                // The refund is saved from a fresh snapshot. A failed credit is only logged, and
                // the run still ends.
                try { credited = port.Credit(fuel, refund) && port.Persist(port.Snapshot()); } catch (Exception) { credited = false; }
                if (!credited) CompanionDiagnostics.Record(body, "smelt-round", "fuel-only feed: the refund of " + refund + " " + fuel + " was not acknowledged (the pack as it stands is the truth)");
            }
            f.Loaded += loaded;
            status = loaded > 0 ? (hot ? UpkeepText("upkeep.tub.fed", MachineName(smelter), loaded, Name(fuel)) : F("smelt.feed.loaded", MachineName(smelter), loaded, Name(fuel))) : ReasonText(SmeltReason.LoadFailed);
            EndFuelFeed(loaded > 0 ? "done" : "the machine took no fuel");
        }

        // Top up a windmill with grains: the debit is staged and saved BEFORE the
        // RPC_AddOre calls go out, the windmill queue is read back, and every grain
        // the machine did not take goes back to the pack through the credit path.
        void LoadOreNow(Smelter smelter, FuelFeed f) {
            ISmeltPort port = this;
            SmelterSpec spec = SpecOf(smelter);
            ZNetView zn = ViewOf(smelter);
            string ore = f.Item;
            SmelterObservation before = ObserveOnly(smelter);
            int free = Math.Max(0, EconomyInventory.Count(body.GetInventory(), ore) - Protect(ore));
            int apply = BaseUpkeepRules.MillFeedUnits(spec, before, Math.Min(f.Wanted, free));
            // The first matching reason wins: a full queue, then no barley, then anything else.
            if (apply < 1 || !spec.Converts(ore) || zn == null || !zn.IsValid() || !zn.IsOwner()) { EndFuelFeed(before.Queued >= spec.MaxOre ? "the windmill is full" : free < 1 ? "no barley to spend" : "nothing to load"); return; }
            byte[] snap = port.Snapshot();
            object live = port.Live();
            byte[] staged = port.StageDebit(ore, apply, "", 0);
            if (staged == null) { EndFuelFeed("the pack changed"); return; }
            bool debited;
            try { debited = port.Debit(ore, apply, "", 0) && port.Persist(staged); } catch (Exception) { debited = false; }
            if (!debited) {
                try { port.Restore(live); port.Persist(snap); } catch (Exception) { }
                EndFuelFeed("the pack was not saved");
                return;
            }
            int calls = 0;
            try {
                for (int i = 0; i < apply; i++) {
                    calls++;
                    zn.InvokeRPC("RPC_AddOre", ore, lastCheated);
                }
            } catch (Exception) { }
            SmelterObservation after = ObserveOnly(smelter);
            // Loaded grains are judged by the growth of the queue, not the number of calls.
            int loaded = BaseUpkeepRules.FeedLoaded(apply, calls, after.Queued - before.Queued);
            int refund = apply - loaded;
            if (refund > 0) {
                bool credited = false;
                try { credited = port.Credit(ore, refund) && port.Persist(port.Snapshot()); } catch (Exception) { credited = false; }
                if (!credited) CompanionDiagnostics.Record(body, "smelt-round", "windmill feed: the refund of " + refund + " " + ore + " was not acknowledged (the pack as it stands is the truth)");
            }
            f.Loaded += loaded;
            status = loaded > 0 ? UpkeepText("upkeep.mill.fed", MachineName(smelter), loaded, Name(ore)) : ReasonText(SmeltReason.LoadFailed);
            CompanionDiagnostics.Record(body, "smelt-round", "windmill feed: loaded=" + loaded + " of " + apply + "; queue " + before.Queued + " -> " + after.Queued + "; power now=" + WindPower(smelter));
            EndFuelFeed(loaded > 0 ? "done" : "the machine took no ore");
        }

        // Products lying around the current machine's output point, read once a frame.
        void ScanDrops(string item) {
            // At most one scan per frame. Later calls in the same frame reuse the drops list.
            if (scanFrame == Time.frameCount) return;
            scanFrame = Time.frameCount;
            drops.Clear();
            Smelter smelter = Machine();
            if (smelter == null) return;
            int n = Physics.OverlapSphereNonAlloc(smelter.m_outputPoint ? smelter.m_outputPoint.position : smelter.transform.position, 4.5f, buffer, LayerMask.GetMask("item"));
            // One drop can have several colliders, so its instance id is counted once.
            HashSet<int> seen = new HashSet<int>();
            // The shared buffer is cleared in all cases so no collider references outlive the
            // scan.
            try {
                // n is capped at the buffer length before indexing.
                for (int i = 0; i < Math.Min(n, buffer.Length); i++) {
                    ItemDrop d = buffer[i] ? buffer[i].GetComponentInParent<ItemDrop>() : null;
                    if (!d || !seen.Add(d.GetInstanceID())) continue;
                    ItemDrop.ItemData it = d.m_itemData;
                    if (it == null || !it.m_dropPrefab || it.m_dropPrefab.name != item) continue;
                    drops.Add(d);
                }
            } finally { Array.Clear(buffer, 0, buffer.Length); }
        }

        // Lying windmill products inside a 4.5 m sphere around the machine's output
        // point, on the item layer, matched by their drop prefab name.
        void ScanLying(Smelter smelter, string item) {
            // Own frame stamp, so this scan runs at most once per frame independent of ScanDrops.
            if (lyingFrame == Time.frameCount) return;
            lyingFrame = Time.frameCount;
            drops.Clear();
            int n = Physics.OverlapSphereNonAlloc(smelter.m_outputPoint ? smelter.m_outputPoint.position : smelter.transform.position, 4.5f, buffer, LayerMask.GetMask("item"));
            HashSet<int> seen = new HashSet<int>();
            try {
                for (int i = 0; i < Math.Min(n, buffer.Length); i++) {
                    ItemDrop d = buffer[i] ? buffer[i].GetComponentInParent<ItemDrop>() : null;
                    if (!d || !seen.Add(d.GetInstanceID())) continue;
                    ItemDrop.ItemData it = d.m_itemData;
                    if (it == null || !it.m_dropPrefab || it.m_dropPrefab.name != item) continue;
                    drops.Add(d);
                }
            } finally { Array.Clear(buffer, 0, buffer.Length); }
        }

        // Walk to the nearest lying product and let the smelting path put it away.
        // No route for more than 8 s, three refused pickups or 24 picks end the run,
        // so a failure never loops.
        bool DriveMillCollect(FuelFeed f, Smelter smelter, float dt, out bool move, out Vector3 destination, out float stopDistance, out string text) {
            move = false; destination = transform.position; stopDistance = 0.45f; text = status;
            // After 24 counted pickups the run ends whatever still lies there.
            if (f.Picks >= 24) { EndFuelFeed("pickup limit"); return false; }
            ScanLying(smelter, f.Item);
            if (drops.Count == 0) {
                text = status = f.Loaded > 0 ? UpkeepText("upkeep.mill.collected", MachineName(smelter), f.Loaded, Name(f.Item)) : UpkeepText("upkeep.mill.nothing", MachineName(smelter));
                EndFuelFeed(f.Loaded > 0 ? "done" : "nothing lies there any more");
                return false;
            }
            // The nearest live product is taken each tick. Destroyed entries are skipped.
            Vector3 from = body.transform.position; int pick = -1; float best = float.MaxValue;
            for (int i = 0; i < drops.Count; i++) {
                if (!drops[i]) continue;
                float d = Vector3.Distance(from, drops[i].transform.position);
                if (d < best) { best = d; pick = i; }
            }
            if (pick < 0) { EndFuelFeed("the products are gone"); return false; }
            ItemDrop drop = drops[pick];
            // Beyond 1.8 m the companion walks first.
            if (best > 1.8f) {
                // Out of reach: walk to the product's stand point while its route
                // resolves; a route that stays unresolved for more than 8 s ends the run.
                RouteReading sm = ProductRoute(drop);
                if (!sm.Ready) {
                    if ((f.RouteWait += dt) > 8f) { EndFuelFeed("no route to the product"); return false; }
                    return true;
                }
                f.RouteWait = 0f;
                destination = sm.Stand; stopDistance = 0.45f; move = true;
                text = status = UpkeepText("upkeep.mill.collect.go", MachineName(smelter));
                return true;
            }
            ZNetView zn = drop.GetComponent<ZNetView>();
            ItemDrop.ItemData item = drop.m_itemData;
            // Quest items and drops without a valid view are never picked up.
            if (zn == null || !zn.IsValid() || item == null || !NativePickupCapacity.ValidItem(item) || item.m_shared.m_questItem) { EndFuelFeed("the product cannot be picked up"); return false; }
            Inventory inv = body.GetInventory();
            // The whole stack must fit both the pack's slots and the carry weight.
            if (!NativePickupCapacity.CanAccept(inv, item, item.m_stack) || inv.GetTotalWeight() + item.GetWeight(item.m_stack) > body.MaxCarryWeight()) { EndFuelFeed("no room in the pack for the product"); return false; }
            if (!zn.IsOwner()) {
                // Ownership is requested every tick until it arrives or the 4 s run out.
                drop.RequestOwn();
                if ((f.OwnerWait += dt) > 4f) { EndFuelFeed("the product is owned by another peer"); return false; }
                return true;
            }
            // Reset on success, so each product gets its own 4 s ownership wait.
            f.OwnerWait = 0f;
            if (!drop.CanPickup(true)) {
                if ((f.PickWait += dt) > 3f) { EndFuelFeed("the product cannot be picked up yet"); return false; }
                return true;
            }
            f.PickWait = 0f;
            pickupLedger.Output = f.Item;
            SmeltLoader.PickupOutcome got = SmeltLoader.Pickup(this, pickupLedger, new SmeltDropFact(pick, item.m_stack, 0f, 0d, true, true, true));
            if (got.Counted) {
                // Units count even when saving failed. The run then ends so the unsaved state is
                // not built on.
                f.Loaded += got.Units; f.Picks++;
                if (!got.Saved) { status = text = ReasonText(SmeltReason.NotSaved); EndFuelFeed("the pack was not saved"); return false; }
            } else if (++f.Refusals >= 3) { EndFuelFeed("the pickup was refused three times"); return false; }
            status = text = UpkeepText("upkeep.mill.collected", MachineName(smelter), f.Loaded, Name(f.Item));
            return true;
        }

        static int SolidMask { get { return LayerMask.GetMask("Default", "static_solid", "Default_small", "piece"); } }
        static Vector3 Level(Vector3 v) { v.y = 0f; return v; }

        // Whether the companion can get there, asked of the real pathfinder. Without
        // a pathfinder, or when the point is already underfoot, it counts as reachable.
        bool RouteTo(Vector3 point) {
            if (Pathfinding.instance == null) return true;
            Vector3 from = body.transform.position;
            // Only horizontal distance counts. Height is flattened away.
            if (Level(from - point).magnitude < RouteTtl) return true;
            // A route that needs swimming does not count.
            return Pathfinding.instance.HavePath(from, point, Pathfinding.AgentType.HumanoidNoSwim);
        }

        // The ground height at one map point, searched from the given height.
        static bool GroundAt(float x, float z, float nearY, out float y) {
            // Without a ZoneSystem, or when no ground is found, y keeps nearY and the result is
            // false.
            y = nearY;
            return ZoneSystem.instance != null
                && ZoneSystem.instance.GetSolidHeight(new Vector3(x, nearY, z), out y, 2);
        }

        // Where the companion is to stand to come at a machine: a point
        // MachineStandMeters from the machine's aim, toward the companion, on the
        // ground found near the companion's own height (or at that height when no
        // ground is found). Without such a point, the companion's own position.
        Vector3 MachineStand(Vector3 aim) {
            Vector3 from = body.transform.position;
            if (!SmeltRules.MachineProbe(aim.x, aim.z, from.x, from.z, MachineStandMeters, out float px, out float pz))
                return from;
            Vector3 p = new Vector3(px, aim.y, pz);
            // Without ground the stand point keeps the companion's own height.
            if (GroundAt(p.x, p.z, from.y, out float y)) p.y = y; else p.y = from.y;
            return p;
        }

        // Whether there is a way to the machine: a route to the stand point in front
        // of it, or a stand point the shared approach search accepts. The answer is
        // cached per machine for RouteTtl, since it is asked many times a second.
        bool MachineRouteReady(Smelter smelter, Vector3 aim) {
            int id = smelter.GetInstanceID(); float now = Time.time;
            // A cached answer is reused until its Until time passes.
            if (routeCache.TryGetValue(id, out RouteReading r) && now < r.Until) return r.Ready;
            // The direct stand point is tried first. The shared search runs only when it has no
            // route.
            bool ready = RouteTo(MachineStand(aim)) || ApproachStandReady(smelter);
            // The cache is emptied wholesale once it passes 24 machines, which keeps it bounded.
            if (routeCache.Count > 24) routeCache.Clear();
            // Stand holds the machine's aim, not the stand point that was tested.
            routeCache[id] = new RouteReading { Until = now + RouteTtl, Ready = ready, Stand = aim };
            return ready;
        }

        // The machine as a work target, so its stand search is the shared one of every
        // other station. Without a valid view there is no target.
        bool MachineTarget(Smelter smelter, out WorkTarget target) {
            target = default;
            ZNetView machineView = ViewOf(smelter);
            if (machineView == null || !machineView.IsValid()) return false;
            target = new WorkTarget(machineView.GetZDO().m_uid, machineView.transform, StableAim(smelter),
                smelter.transform.position.y, 2.5f, MachineLegacyStop, MachineSightUp,
                WorkTargetKind.Machine);
            return true;
        }

        // The shared stand-point search of every station and workplace, asked whether
        // any stand point for the machine can be reached.
        bool ApproachStandReady(Smelter smelter) {
            if (!MachineTarget(smelter, out WorkTarget target)) return false;
            // The approach book is fetched once and kept for later calls.
            if (approach == null) approach = WorkApproachBook.For(body);
            return approach.StandReachable(in target);
        }
    }
}
