/*
 * Runs a per-companion loop in Forage mode that gathers fresh loose Stone drops around the current
 * work site and drops them onto a chosen pile spot. Drive is the per-frame entry point. It creates
 * State lazily, starts a session through TryStart when polling allows, and then lets Step turn a
 * PileTick into a movement target, a pick, a drop or an end. StonePileSession chooses each step;
 * this class only gathers the inputs and performs the world and inventory operations. FindLoose
 * and ChooseSpot share one static collider buffer.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Живой цикл «камень → подальше → дроп в кучу? → ещё». Пока активен,
    /// сам ставит движение/цели и забирает состояние. Нет сессии — напарник
    /// работает своим чередом.</summary>
    internal static class StonePileRuntime
    {
        /// <summary>
        /// Prefab name checked on ground drops and inventory items, and passed to StonePileRules as
        /// the material.
        /// </summary>
        private const string Stone = "Stone";
        /// <summary>
        /// ZDO key holding the requested harvest command id. TryStart treats that id as the task
        /// identity; zero or negative means nothing is requested.
        /// </summary>
        private const string RequestedCommandKey = "lc_forage_requested_command";
        /// <summary>
        /// ZDO key whose value is read when a session starts; a later change counts as a new order
        /// and ends the session.
        /// </summary>
        private const string CommandKey = "lc_last_command";
        private const float SearchRadius = 9f;     // только своя ходка, не дальняя руда
        private const float DepositScan = 16f;     // поиск рудных залежей у места работы
        private const float MaxAgeSeconds = 120f;  // только свежий дроп, отруб могли увезти
        /// <summary>
        /// Minimum gap between start attempts. When no usable spot is found, the next poll moves 30
        /// seconds out instead.
        /// </summary>
        private const float PollSeconds = 3f;
        private const float CooldownSeconds = 20f; // пауза после завершения задачи
        /// <summary>
        /// Spacing between pick or drop operations: while the step stays the same, at most one
        /// operation runs every 0.6 seconds.
        /// </summary>
        private const float OpDelaySeconds = 0.6f;
        /// <summary>
        /// Caps the remembered heaps, dropping the oldest first. Times three, it also caps the rock
        /// positions that ChooseSpot collects.
        /// </summary>
        private const int MaxHeaps = 8;
        /// <summary>
        /// Once the session reports 4 stacks or 60 picked stones, Step stops looking for new
        /// targets.
        /// </summary>
        private const int MaxStacks = 4;
        private const int MaxPicked = 60;
        /// <summary>
        /// Reusable non-alloc overlap buffer. Hits beyond 192 colliders are not returned, and each
        /// slot is cleared after it is read.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[192];

        /// <summary>
        /// Weak keys let a companion's state disappear with the companion, with no explicit
        /// cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<CompanionHumanoid, State> States =
            new ConditionalWeakTable<CompanionHumanoid, State>();

        /// <summary>
        /// Per-companion memory. A non-null Session means a run is active, while Task, Errands,
        /// Skipped and Heaps persist between sessions.
        /// </summary>
        private sealed class State
        {
            internal StonePileSession Session;
            /// <summary>
            /// Command that the errand count and skip list belong to; a different command resets
            /// both.
            /// </summary>
            internal long Task;
            internal long Command;
            /// <summary>
            /// Sessions started for the current Task, fed to StonePileSession.Worth.
            /// </summary>
            internal int Errands;
            /// <summary>
            /// NextPoll gates TryStart, NextOp spaces out inventory operations, and NextScan
            /// throttles target searches.
            /// </summary>
            internal float NextPoll, NextOp, NextScan, StallSince;
            internal float LastMoveAt;
            internal Vector3 LastPosition;
            internal Vector3 SpotPosition;
            internal Vector3 Site;
            internal ItemDrop Target;
            internal readonly List<PilePoint> Heaps = new List<PilePoint>();
            /// <summary>
            /// Instance ids of drops that failed or were refused. FindLoose ignores them until the
            /// task changes.
            /// </summary>
            internal readonly HashSet<int> Skipped = new HashSet<int>();
            /// <summary>
            /// Makes a session add its spot to Heaps at most once, on its first successful drop.
            /// </summary>
            internal bool HeapNoted;
        }

        /// <summary>
        /// True only while a session runs; State left over from earlier sessions does not count.
        /// </summary>
        internal static bool Active(CompanionHumanoid body) =>
            body != null && States.TryGetValue(body, out var state) && state.Session != null;

        /// <summary>
        /// Horizontal distance that ignores height. For example, (0,5,0) to (3,0,4) gives 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            var dx = a.x - b.x;
            var dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        // ----- Цикл -----

        internal static bool Drive(CompanionHumanoid body, CompanionHarvesting harvester, float dt,
            SurvivalNeeds needs, out Vector3 destination, out float stopDistance,
            out string status, out bool moves)
        {
            // The out values default to standing at the current position, so they are set even
            // when false is returned. True means this loop owns movement and status for this
            // frame.
            destination = body != null ? body.transform.position : Vector3.zero;
            stopDistance = 1.3f;
            status = "";
            moves = false;
            try
            {
                if (body == null)
                {
                    return false;
                }

                // Creates State the first time this body is seen.
                var state = States.GetValue(body, _ => new State());
                var view = body.GetComponent<ZNetView>();
                // Only the network owner runs the loop. Losing ownership drops the session but
                // keeps Task, Heaps and Skipped.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    state.Session = null;
                    return false;
                }

                // A running session keeps going even if piling is switched off or the mode
                // changes; Step's NewOrder check handles that.
                if (state.Session == null)
                {
                    if (!GatherLimitSettings.PileEnabled || body.Mode != CompanionMode.Forage)
                    {
                        return false;
                    }
                }

                if (state.Session == null && !TryStart(body, harvester, view, state))
                {
                    return false;
                }

                return Step(body, view, needs, state,
                    out destination, out stopDistance, out status, out moves);
            }
            catch (Exception) // намеренно: живой цикл ловит, напарник не замирает
            {
                return false;
            }
        }

        private static bool TryStart(CompanionHumanoid body, CompanionHarvesting harvester,
            ZNetView view, State state)
        {
            var now = Time.unscaledTime;
            if (harvester == null || !harvester.TryGetWorkSite(out var site) || now < state.NextPoll)
            {
                return false;
            }

            // Set before the remaining checks, so any later rejection still waits PollSeconds
            // before a retry.
            state.NextPoll = now + PollSeconds;
            var command = view.GetZDO().GetLong(RequestedCommandKey, 0L);
            if (command <= 0L || body.IsDead() || body.InventoryMutationLocked
                || body.InAttack() || body.HasHarvestAttack || body.IsSwimming() || !body.StateReady
                || !body.TryReadHarvestPlan(command, out var plan, out _) || plan == null)
            {
                return false;
            }

            // Only the Ore and Stone categories are passed to StonePileRules, which decides
            // whether Stone is piled for this plan.
            var category = GatherLimitItems.CategoryOf(plan.Prefab);
            if (!StonePileRules.UsesPile(Stone, category == GatherLimitCategory.Ore,
                    category == GatherLimitCategory.Stone, GatherLimitSettings.PileEnabled))
            {
                return false; // дерево/еда — своим чередом, не наше дело
            }
            // A new command starts a fresh task: errands and skipped drops from the old one no
            // longer apply.
            if (state.Task != command)
            {
                state.Task = command;
                state.Errands = 0;
                state.Skipped.Clear();
            }

            // Уже несём достаточно кучей ходок — доделываем своим чередом.
            var carried = FindLoose(site, state).Sum(d => Math.Max(0, d.m_itemData.m_stack));
            // Worth compares the loose stone counted above, with negative stacks clamped to zero,
            // against the errands already made for this task.
            if (!StonePileSession.Worth(carried, state.Errands))
            {
                return false;
            }

            // Голая поляна без руды: насыпать камень безопасно. Точка становится
            // кучей только после операции с предметом.
            var spot = ChooseSpot(body, site, state);
            if (!spot.Valid)
            {
                state.NextPoll = now + 30f; // рядом нет руды и кучи — не сыпем наугад
                return false;
            }

            // Высота кучи — из карты, не из ходячей позиции: иначе сыпем на склоне
            // в десятках метров от напарника. Не верим, что всё загружено.
            var spotGround = ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(
                    new Vector3(spot.Point.X, 0f, spot.Point.Z), out var spotHeight)
                ? spotHeight : body.transform.position.y;
            var spotPosition = new Vector3(spot.Point.X, spotGround, spot.Point.Z);
            // Ground height falls back to the body's y when ZoneSystem is missing or gives no
            // height. The spot is refused if its zone is not loaded or liquid stands above 5 cm
            // below ground; for example, ground at 30 with liquid at 29.96 is refused.
            if (!ZoneSystem.instance.IsZoneLoaded(spotPosition)
                || Floating.GetLiquidLevel(spotPosition, 0f, LiquidType.All) > spotGround - 0.05f)
            {
                state.NextPoll = now + 30f; // вода или незагруженный склон — не сыпем
                return false;
            }

            // A start resets the per-session fields but increments Errands, which persists across
            // sessions of the same task.
            state.Session = new StonePileSession();
            state.Session.Start(now);
            // Step compares this snapshot against the live value each tick to detect a new order.
            state.Command = view.GetZDO().GetLong(CommandKey, 0L);
            state.Errands++;
            state.Site = site;
            state.SpotPosition = spotPosition;
            state.Target = null;
            state.HeapNoted = false;
            state.LastPosition = body.transform.position;
            state.LastMoveAt = now;
            state.StallSince = now;
            state.NextOp = 0f;
            state.NextScan = 0f;
            // The count shown is the loose stone near the site, not what is in the inventory.
            body.Status = GatherLimitRuntime.T("gather.pile.start", carried);
            return true;
        }

        /// <summary>
        /// Collects Stone drops within SearchRadius of the site that are not skipped, not quest
        /// items, at least one in stack, network-valid, and spawned no more than MaxAgeSeconds ago
        /// by ZNet time. Several colliders of one drop count once, by instance id.
        /// </summary>
        private static List<ItemDrop> FindLoose(Vector3 site, State state)
        {
            var found = new List<ItemDrop>();
            var count = Physics.OverlapSphereNonAlloc(site, SearchRadius, Buffer, ~0,
                QueryTriggerInteraction.Collide);
            var visited = new HashSet<int>();
            for (var i = 0; i < count; i++)
            {
                var collider = Buffer[i];
                Buffer[i] = null;
                if (collider == null)
                {
                    continue;
                }

                var drop = collider.GetComponentInParent<ItemDrop>();
                if (drop == null || !visited.Add(drop.GetInstanceID())
                    || state.Skipped.Contains(drop.GetInstanceID()))
                {
                    continue;
                }

                var item = drop.m_itemData;
                if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != Stone
                    || item.m_stack < 1 || item.m_shared.m_questItem)
                {
                    continue;
                }

                var view = drop.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }

                // Свежесть — по времени появления дропа.
                try
                {
                    // Spawn time is stored as DateTime ticks. A zero value, a missing ZNet or any
                    // read error counts as not fresh; a drop spawned 100 seconds ago is kept, one
                    // spawned 130 seconds ago is not.
                    var spawned = view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
                    if (spawned <= 0L || ZNet.instance == null
                        || (ZNet.instance.GetTime() - new DateTime(spawned)).TotalSeconds
                        > MaxAgeSeconds)
                    {
                        continue;
                    }
                }
                catch (Exception)
                {
                    continue;
                }

                found.Add(drop);
            }

            return found;
        }

        /// <summary>
        /// Hands StonePileRules.Choose the known heaps, the positions of mine rocks within
        /// DepositScan of the site, the site, the body position, and the base when one exists, or
        /// PilePoint.Unknown otherwise.
        /// </summary>
        private static PileSpot ChooseSpot(CompanionHumanoid body, Vector3 site, State state)
        {
            var piles = new List<PilePoint>(state.Heaps);
            var depleted = new List<PilePoint>();
            var count = Physics.OverlapSphereNonAlloc(site, DepositScan, Buffer, ~0,
                QueryTriggerInteraction.Collide);
            var seen = new HashSet<int>();
            // Collection stops once 24 rock positions (MaxHeaps * 3) are gathered.
            for (var i = 0; i < count && depleted.Count < MaxHeaps * 3; i++)
            {
                var collider = Buffer[i];
                Buffer[i] = null;
                if (collider == null)
                {
                    continue;
                }

                // MineRock5 is looked for first; a plain MineRock on the same collider hierarchy
                // is the fallback.
                Component rock = collider.GetComponentInParent<MineRock5>();
                if (rock == null)
                {
                    rock = collider.GetComponentInParent<MineRock>();
                }

                if (rock == null || !seen.Add(rock.GetInstanceID()))
                {
                    continue;
                }

                var position = rock.transform.position;
                depleted.Add(new PilePoint(position.x, position.z));
            }

            var towards = GatherLimitRuntime.TryBase(body, out var basePosition)
                ? new PilePoint(basePosition.x, basePosition.z)
                : PilePoint.Unknown;
            var position2 = body.transform.position;
            return StonePileRules.Choose(new PilePoint(site.x, site.z),
                new PilePoint(position2.x, position2.z), towards, piles, depleted);
        }

        /// <summary>
        /// Builds a PileTick from the current world state, asks the session for the next step, and
        /// maps it to outputs or an inventory operation. It returns false only when the session has
        /// ended.
        /// </summary>
        private static bool Step(CompanionHumanoid body, ZNetView view,
            SurvivalNeeds needs, State state,
            out Vector3 destination, out float stopDistance, out string status, out bool moves)
        {
            destination = body.transform.position;
            stopDistance = 1.3f;
            status = "";
            moves = false;
            var session = state.Session;
            var now = Time.unscaledTime;
            var position = body.transform.position;
            var inventory = body.GetInventory();

            // Цель пропала или её подняли другим — ищем заново.
            if (state.Target != null && (state.Target.gameObject == null
                || !state.Target.gameObject.activeInHierarchy || state.Target.m_itemData == null))
            {
                state.Target = null;
            }

            // No new target is taken at 4 stacks or 60 picked stones. A search that finds nothing
            // retries one second later; a found target keeps scans immediate once it is cleared.
            if (state.Target == null && now >= state.NextScan)
            {
                state.Target = session.Stacks >= MaxStacks
                                || session.Picked >= MaxPicked
                    ? null
                    : NearestLoose(state, position);
                state.NextScan = state.Target != null ? 0f : now + 1f;
            }

            // Movement under 0.4 m does not count as progress. Stalled turns true after 6 seconds
            // without such movement.
            if (Flat(position, state.LastPosition) > 0.4f)
            {
                state.LastPosition = position;
                state.LastMoveAt = now;
            }

            // Switching piling off counts as a new order only once nothing is carried, so stone
            // already picked still reaches the spot. SpotKnown is always true, because TryStart
            // refuses to start without a valid spot.
            var tick = new PileTick
            {
                Now = now,
                NewOrder = view.GetZDO().GetLong(CommandKey, 0L) != state.Command
                           || body.Mode != CompanionMode.Forage
                           || (!GatherLimitSettings.PileEnabled && session.Carry <= 0),
                Threat = needs.UnsafeEnvironment || needs.RequiresRecovery || needs.RequiresShelter
                         || body.InAttack() || body.IsSwimming() || body.IsDead(),
                Busy = body.HasHarvestAttack,
                HaveDrop = state.Target != null,
                DistanceToDrop = state.Target != null
                    ? Flat(position, state.Target.transform.position) : 0f,
                SpotKnown = true,
                DistanceToSpot = Flat(position, state.SpotPosition),
                Stalled = now - state.LastMoveAt > 6f
            };

            var decision = session.Tick(tick);
            // Every named step keeps the loop in control; all other steps fall to the default
            // branch, which ends the session.
            switch (decision.Step)
            {
                case PileStep.Wait:
                    status = GatherLimitRuntime.T("gather.pile.start", session.Carry);
                    return true;
                case PileStep.WalkToDrop:
                    destination = state.Target.transform.position;
                    stopDistance = 1.2f;
                    moves = true;
                    status = GatherLimitRuntime.T("gather.pile.start", session.Carry);
                    return true;
                // The skipped drop is ignored by later searches, and the stall clock restarts so
                // the skip itself does not count as stalling.
                case PileStep.SkipDrop:
                    if (state.Target != null)
                    {
                        state.Skipped.Add(state.Target.GetInstanceID());
                    }

                    state.Target = null;
                    state.LastMoveAt = now;
                    return true;
                case PileStep.WalkToSpot:
                    destination = state.SpotPosition;
                    stopDistance = 1.3f;
                    moves = true;
                    status = GatherLimitRuntime.T("gather.pile.start", session.Carry);
                    return true;
                // Pick and Drop return true even when NextOp holds them back, keeping the
                // companion on the step until the next operation is allowed.
                case PileStep.Pick:
                    if (now >= state.NextOp)
                    {
                        state.NextOp = now + OpDelaySeconds;
                        Pick(body, inventory, state, session);
                    }

                    status = GatherLimitRuntime.T("gather.pile.start", session.Carry);
                    return true;
                case PileStep.Drop:
                    if (now >= state.NextOp)
                    {
                        state.NextOp = now + OpDelaySeconds;
                        Drop(body, inventory, state, session);
                    }

                    status = GatherLimitRuntime.T("gather.pile.start", session.Carry);
                    return true;
                default:
                    End(body, state, session, decision.Fail);
                    return false;
            }
        }

        /// <summary>
        /// Rescans around the work site, not around the companion, and returns the horizontally
        /// closest drop, or null when none qualifies.
        /// </summary>
        private static ItemDrop NearestLoose(State state, Vector3 from)
        {
            ItemDrop best = null;
            var bestDistance = float.MaxValue;
            var found = FindLoose(state.Site, state);
            foreach (var drop in found)
            {
                var distance = Flat(from, drop.transform.position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = drop;
                }
            }

            return best;
        }

        private static void Pick(CompanionHumanoid body, Inventory inventory, State state,
            StonePileSession session)
        {
            var drop = state.Target;
            if (drop == null)
            {
                return;
            }

            // A drop that is no longer network-valid is skipped for the rest of the task.
            var view = drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                state.Skipped.Add(drop.GetInstanceID());
                state.Target = null;
                return;
            }

            // Ownership is requested and the pick is retried on a later tick; the target stays set
            // meanwhile.
            if (!view.IsOwner())
            {
                drop.RequestOwn();
                return; // владение придёт следующими кадрами; операция — после него.
            }

            // A drop that cannot be picked up yet keeps its target and is tried again after the
            // next NextOp delay.
            if (!drop.CanPickup(true))
            {
                return;
            }

            var item = drop.m_itemData;
            // Items the inventory cannot take, or that would push total weight past 300, are
            // skipped rather than retried.
            if (!NativePickupCapacity.ValidItem(item) || item.m_shared.m_questItem
                || !NativePickupCapacity.CanAccept(inventory, item, item.m_stack)
                || inventory.GetTotalWeight() + item.GetWeight(item.m_stack) > 300f)
            {
                state.Skipped.Add(drop.GetInstanceID());
                state.Target = null;
                return;
            }

            // The gain is measured from the Stone count, so only what actually arrived is
            // recorded.
            var before = EconomyInventory.Count(inventory, Stone);
            body.Pickup(drop.gameObject, false, true);
            var got = EconomyInventory.Count(inventory, Stone) - before;
            state.Target = null;
            if (got > 0)
            {
                session.NotePick(got);
                // Память о грузе до дропа в кучу: вылет посреди цикла не теряет проделанного.
                body.SaveState();
            }
            else
            {
                // Nothing arrived, so this drop is skipped to stop repeated attempts on it.
                state.Skipped.Add(drop.GetInstanceID());
            }
        }

        private static void Drop(CompanionHumanoid body, Inventory inventory, State state,
            StonePileSession session)
        {
            var wanted = session.Carry;
            // Takes the first unequipped Stone stack. The amount is capped by what the session
            // still carries; a stack of 50 with Carry 30 drops 30.
            var item = inventory.GetAllItems().FirstOrDefault(i => i != null
                && i.m_shared != null && !i.m_equipped && i.m_stack > 0
                && EconomyInventory.Prefab(i) == Stone);
            if (item == null || wanted < 1)
            {
                session.NoteDropRefused();
                return;
            }

            body.SetLookDir(state.SpotPosition - body.transform.position, 0f);
            var amount = Math.Min(item.m_stack, wanted);
            var before = EconomyInventory.Count(inventory, Stone);
            body.DropItem(inventory, item, amount);
            // Success is judged by the change in inventory count, not by DropItem itself; no
            // change reports a refusal to the session.
            var dropped = before - EconomyInventory.Count(inventory, Stone);
            if (dropped > 0)
            {
                session.NoteDrop(dropped);
                body.SaveState();
                // The spot becomes a heap only after its first real drop. With 8 heaps already
                // stored, the oldest is removed first.
                if (!state.HeapNoted)
                {
                    state.HeapNoted = true;
                    if (state.Heaps.Count >= MaxHeaps)
                    {
                        state.Heaps.RemoveAt(0);
                    }

                    state.Heaps.Add(new PilePoint(state.SpotPosition.x,
                        state.SpotPosition.z));
                }
            }
            else
            {
                session.NoteDropRefused();
            }
        }

        /// <summary>
        /// Clears the session and holds off new starts for CooldownSeconds. The note reports stone
        /// still carried ahead of stone dropped. The commander hears it unless the session ended
        /// for a new order or a threat.
        /// </summary>
        private static void End(CompanionHumanoid body, State state, StonePileSession session,
            PileFail fail)
        {
            state.Session = null;
            state.Target = null;
            state.NextPoll = Time.unscaledTime + CooldownSeconds;
            var note = session.Carry > 0
                ? GatherLimitRuntime.T("gather.pile.keep", session.Carry)
                : session.Dropped > 0
                    ? GatherLimitRuntime.T("gather.pile.dropped", session.Dropped)
                    : "";
            if (note.Length == 0)
            {
                return; // ничего не насыпали: не шумим — обычный возврат скажет своё.
            }

            body.Status = note;
            if (fail != PileFail.NewOrder && fail != PileFail.Threat)
            {
                try
                {
                    body.TellCommander(note);
                }
                catch (Exception) // намеренно: реплика не должна ломать цикл
                {
                }
            }
        }
    }
}
