using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    // Keeping stock: before the companion takes up a job that needs materials, it takes what
    // its chests hold, one clearly bounded fetch at a time, and only then goes to work. The
    // fetch is an ordinary task of the unchanged economy: the same verified chest, the same
    // weight verdict, nothing in the chest conjured, and nothing deposited. Which materials
    // count as stock of their own is decided one layer up; this class only delivers what it
    // is told.
    internal sealed class AutoWorkSupply
    {
        // Every single fetch must finish inside this; a run past this much means the take
        // is stuck, and it is dropped rather than left dangling forever.
        private const float TaskSeconds = 120f;
        // A chest that was empty, locked or out of reach is not asked again at once; each
        // need gets this many tries in all before the job moves on without it.
        private const float RetrySeconds = 6f;
        private const int MaximumAttempts = 4;
        // Each take is capped, so fetching never tries to swallow a whole chest.
        private const int MaximumTake = 40;

        private readonly CompanionHumanoid body;
        /// <summary>
        /// Units requested by the open take. The completed task must report exactly this many.
        /// </summary>
        private int units;
        /// <summary>
        /// Inventory count of the item just before the take lands. It is compared against the count
        /// after completion.
        /// </summary>
        private int before;
        /// <summary>
        /// The scope captured by Begin (commander, world and command stamp). Drive fails the whole
        /// fetch as soon as any of them differs from the current value.
        /// </summary>
        private long author;
        private long world;
        private long command;
        private float started;
        private float retryAt;
        private readonly List<Want> wants = new List<Want>();
        private string task = "";
        private string item = "";

        internal string Note { get; private set; } = "";

        internal AutoWorkSupply(CompanionHumanoid body)
        {
            this.body = body;
        }

        /// <summary>
        /// Still running while a want is unserved or a take task is open. Done is returned only
        /// when both are empty.
        /// </summary>
        internal bool Active { get { return wants.Count > 0 || task.Length > 0; } }

        // Units taken over the whole operation, for reporting when the job begins.
        internal int Obtained { get; private set; }

        /// <summary>
        /// Counts everything held, including worn tools, unlike Usable. It is used only for the
        /// before/after diff that proves a take arrived.
        /// </summary>
        private int Count(string prefab)
        {
            return EconomyInventory.CountHeld(body.GetInventory(), prefab);
        }

        // What the inventory offers towards a need: quest items and tools that can no longer
        // swing do not count.
        private int Usable(string prefab)
        {
            int enough = 0;
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
            {
                if (item == null || item.m_shared == null || item.m_shared.m_questItem ||
                    item.m_stack <= 0 || EconomyInventory.Prefab(item) != prefab) continue;
                // A worn-out tool sits in the bag but cannot serve the job, so it does not reduce
                // the deficit.
                if (!CompanionStructureCare.CanStillSwing(item)) continue;
                enough += item.m_stack;
            }
            return enough;
        }

        // Starts the operation. Returns false (with the reason in `refusal`) when there is no
        // economy module, or when there is nothing to fetch at all. A new operation replaces
        // the stale state of the previous one.
        internal bool Begin(IReadOnlyDictionary<string, int> wanted,
            long commandStamp, out string refusal)
        {
            // The previous take task is aborted before any state is reset. Otherwise it would be
            // left queued with no one watching it.
            Cancel("a new fetch");
            refusal = "";
            Obtained = 0;
            Note = "";
            if (body.GetComponent<CompanionEconomy>() == null)
            {
                refusal = "no economy module";
                return false;
            }
            // Ordinal key order makes the fetch sequence the same whatever order the dictionary
            // enumerates in.
            foreach (KeyValuePair<string, int> pair in wanted
                .OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                // Needs already covered by usable items, and zero or negative targets, never
                // become wants.
                if (pair.Value <= Usable(pair.Key)) continue;
                wants.Add(new Want { Item = pair.Key, Target = pair.Value });
            }
            // Nothing to fetch returns false with an empty refusal. Callers can tell this apart
            // from a real refusal.
            if (wants.Count == 0) return false;
            author = body.Commander;
            // Without a network instance the world is recorded as 0. Drive then fails on its own
            // network check.
            world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            command = commandStamp;
            return true;
        }

        // Abandoning the operation always deletes the take task with it; an unfinished
        // operation never hands the chain to the next job.
        internal void Cancel(string why)
        {
            if (task.Length > 0) body.GetComponent<CompanionEconomy>()?.ChainAbort(task, "autowork supply: " + why);
            task = "";
            item = "";
            // Obtained and Note survive a cancel, so the outcome can still be reported afterwards.
            units = before = 0;
            wants.Clear();
        }

        private AutoSupplyState Fail(string why)
        {
            Note = why;
            Cancel(why);
            return AutoSupplyState.Failed;
        }

        /// <summary>
        /// Parses a chest key of the form "creator:serial", e.g. "12345:67" gives ZDOID(12345, 67).
        /// A missing colon, an empty creator part, or a non-numeric part fails.
        /// </summary>
        private static bool TryKey(string key, out ZDOID id)
        {
            id = ZDOID.None;
            int cut = key.IndexOf(':');
            if (cut <= 0 || !long.TryParse(key.Substring(0, cut), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out long creator) ||
                !uint.TryParse(key.Substring(cut + 1), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out uint serial)) return false;
            id = new ZDOID(creator, serial);
            return true;
        }

        // The most one chest may be emptied of in a single take for this one material, and
        // only a suggestion: the backpack's real refusal still decides after the weight is
        // re-measured at pickup time.
        private int Ceiling(string prefab)
        {
            // An unknown prefab gives a per-unit weight of 0. The cap is then left to FetchCeiling
            // and MaximumTake.
            GameObject loaded = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop item = loaded ? loaded.GetComponent<ItemDrop>() : null;
            float perUnit = item ? item.m_itemData.GetWeight(1) : 0f;
            // This passes the inventory's current total weight.
            float free = body.GetInventory().GetTotalWeight();
            return Altarex.Valheim.LivingCompanion.Core.CookingFuelRules.FetchCeiling(
                free, perUnit, MaximumTake);
        }

        internal AutoSupplyState Drive(float dt, long commandNow, out bool moves,
            out Vector3 destination, out float stop, out string status)
        {
            moves = false;
            destination = body.transform.position;
            stop = 2f;
            status = "";
            if (!Active) return AutoSupplyState.Done;
            CompanionEconomy economy = body.GetComponent<CompanionEconomy>();
            ZNetView view = body.GetComponent<ZNetView>();
            if (economy == null) return Fail("no economy module");
            if (!view || !view.IsValid() || !view.IsOwner() ||
                body.Commander != author || ZNet.instance == null ||
                ZNet.instance.GetWorldUID() != world || commandNow != command)
                return Fail("the scope of the fetch ended");
            stop = economy.InteractionStopDistance;

            // An open take is always driven to its end before the next want is looked at.
            if (task.Length > 0)
                return DriveTask(economy, dt, out moves, out destination, out stop, out status);

            while (wants.Count > 0)
            {
                Want want = wants[0];
                // The deficit is measured anew on every pass, so what already arrived is not
                // fetched twice.
                int deficit = want.Target - Usable(want.Item);
                if (deficit <= 0 || want.Attempts >= MaximumAttempts)
                {
                    wants.RemoveAt(0);
                    continue;
                }
                // The deficit is rechecked during a retry wait, but nothing new is proposed until
                // the wait ends.
                if (Time.time < retryAt) return AutoSupplyState.Running;

                // The chain may only be proposed when base keeping allows hauling stock and
                // the chain itself is ready.
                string chainBlocker = "";
                if (!economy.BaseKeepingStockHaulAllowed || !economy.ChainReady(out chainBlocker))
                {
                    Note = chainBlocker.Length > 0
                        ? chainBlocker
                        : "the economy may not take stock from chests";
                    // A blocked chain uses up an attempt. Four blocked checks 6 s apart drop the
                    // want.
                    want.Attempts++;
                    retryAt = Time.time + RetrySeconds;
                    return AutoSupplyState.Running;
                }
                Vector3 home;
                Vector3? from = GatherLimitRuntime.TryBase(body, out home) ? (Vector3?)home : null;
                // Only verified chests within 40 m that hold more than their reserve qualify. A
                // negative reserve counts as 0. Ties in distance are broken by ordinal id, so the
                // same chest is picked every time.
                ProgressionContainer supplier = economy.ChainContainers(out _, from)
                    .Where(c => c.Verified && c.Distance <= 40f &&
                        c.Items.TryGetValue(want.Item, out int there) &&
                        there > Math.Max(0, c.Reserve))
                    .OrderBy(c => c.Distance).ThenBy(c => c.Id, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (supplier == null)
                {
                    Note = "no permitted chest holds " + want.Item;
                    wants.RemoveAt(0);
                    continue;
                }
                // Always at least 1 here, because the filter demanded more than the reserve.
                int available = supplier.Items[want.Item] - Math.Max(0, supplier.Reserve);
                // For example: deficit 25, available 10, ceiling 40 gives 10. A ceiling of 0 still
                // asks for 1 unit.
                int amount = Math.Max(1, Math.Min(Math.Min(deficit, available),
                    Ceiling(want.Item)));
                // Counted before queueing, so a bad chest key or a refused take also uses up an
                // attempt.
                want.Attempts++;
                string id = "";
                string blocker = "";
                if (!TryKey(supplier.Id, out ZDOID key) ||
                    !economy.ChainQueueTake(key, want.Item, amount, out id, out blocker))
                {
                    Note = blocker.Length > 0 ? blocker : "the chest key is not valid";
                    retryAt = Time.time + RetrySeconds;
                    return AutoSupplyState.Running;
                }
                task = id;
                item = want.Item;
                units = amount;
                before = Count(want.Item);
                started = Time.time;
                // The new take is driven in the same tick it is queued.
                return DriveTask(economy, dt, out moves, out destination, out stop, out status);
            }
            return AutoSupplyState.Done;
        }

        // One fetch in progress: the generic economy drives the approach, the weight wall
        // and the ZDO diff; this only reports how the task ended back to the auto-work job.
        private AutoSupplyState DriveTask(CompanionEconomy economy, float dt,
            out bool moves, out Vector3 destination, out float stop, out string status)
        {
            moves = false;
            destination = body.transform.position;
            stop = economy.InteractionStopDistance;
            status = "";
            // A timed-out take is dropped but its want stays. The next pass re-measures the
            // deficit and may try again while attempts remain.
            if (Time.time - started > TaskSeconds)
            {
                Note = "the take ran past " + TaskSeconds.ToString("0", CultureInfo.InvariantCulture) + " s";
                Drop(economy);
                return AutoSupplyState.Running;
            }
            if (economy.HasPendingOperation || economy.Failed) return AutoSupplyState.Running;
            // Anything but the very task queued here is dropped: same author, item, kind and
            // requested count.
            if (!economy.ChainTryGetTask(task, out EconomyTask found) || found == null ||
                found.Author != author || found.Item != item ||
                found.Kind != EconomyTaskKind.TakeFromContainer || found.Requested != units)
            {
                Note = "the take task changed";
                Drop(economy);
                return AutoSupplyState.Running;
            }
            if (found.Status == EconomyTaskStatus.Completed)
            {
                // Deleted before executed or against another container leaves the ZDO
                // unchanged: that is never counted as taken.
                bool evidence = economy.BaseKeepingTakeSaved(task, item, units, out int taken) &&
                    taken == units && Count(item) == before + taken;
                // Without that proof the task is kept and polled again. If proof never comes, the
                // timeout drops it.
                if (!evidence) return AutoSupplyState.Running;
                Obtained += taken;
                // The want is not removed here. The next pass re-measures it and removes it once
                // the deficit is gone.
                task = "";
                item = "";
                return AutoSupplyState.Running;
            }
            // A system interruption is not an ending. It falls through and is resumed below.
            if (found.Terminal || found.Status == EconomyTaskStatus.Blocked ||
                (found.Status == EconomyTaskStatus.Interrupted && !found.SystemInterruption))
            {
                Note = "the take ended without the items (" + found.Status + ")";
                Drop(economy);
                return AutoSupplyState.Running;
            }
            // The economy is only driven while this take is its active task.
            if (economy.ActiveTask?.Id != task) return AutoSupplyState.Running;
            economy.ResumeAfterInterruption();
            // Refreshed each tick, so the completion check compares against the count just before
            // the take finished.
            before = Count(item);
            moves = economy.Evaluate(dt, out destination, out status);
            stop = economy.InteractionStopDistance;
            return AutoSupplyState.Running;
        }

        /// <summary>
        /// Unlike Cancel, this drops only the open take and keeps the remaining wants.
        /// </summary>
        private void Drop(CompanionEconomy economy)
        {
            if (task.Length > 0) economy.ChainAbort(task, "autowork supply: " + Note);
            task = "";
            item = "";
        }

        private sealed class Want
        {
            internal string Item = "";
            internal int Target;
            internal int Attempts;
        }
    }
}
