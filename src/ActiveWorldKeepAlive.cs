/*
 * Keeps the world loaded and simulated around companion characters who are away from the player,
 * using Harmony patches on the engine's zone and object methods. Initialize resets all state and
 * resolves the patch targets and a zone-poking delegate. Pump samples frame time, applies deferred
 * unpatching, installs the patches once a lease exists, and drops stale leases. GetOrCreate and
 * Find hand out one lease per companion; Tick feeds each lease and throttles Evaluate, whose state
 * machine decides whether to keep loaded and which ring of sectors to hold. PokeZones, Augment and
 * Claim read those sectors from inside the patched engine calls, and every caught exception goes
 * through Fault, which latches the feature off until Reset.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

internal static class ActiveWorldKeepAlive
{
    /// <summary>
    /// UnpatchSelf removes only the patches registered under this id, so patches that other mods
    /// put on the same methods stay in place.
    /// </summary>
    internal const string HarmonyId = "altarex.valheim.livingcompanion.activeworld";

    private static Harmony? harmony;
    private static ManualLogSource? log;
    private static ActiveWorldTargets? targets;
    /// <summary>
    /// Bound in Initialize to targets.PokeLocalZone. Its bool result counts as a zone creation in
    /// PokeZones. While it is null, Install fails and PokeZones does nothing.
    /// </summary>
    private static Func<ZoneSystem, Vector2s, bool>? poke;

    /// <summary>
    /// Latched by a failed Install so that Pump does not retry on every call; only Initialize and
    /// Reset clear it.
    /// </summary>
    private static bool installFailed;
    /// <summary>
    /// Set by Fault, which can run inside a patch body, and consumed at the start of the next Pump,
    /// where unpatching happens outside any patched method.
    /// </summary>
    private static bool unpatchRequested;

    /// <summary>
    /// The summary that RefreshActive recomputes: true only when not faulted, not killed, patches
    /// installed and at least one lease keeps loaded. It is volatile, so every read sees the latest
    /// write instead of a cached value.
    /// </summary>
    internal static volatile bool Active;
    internal static bool Killed { get; private set; }
    internal static bool Faulted { get; private set; }
    internal static string FaultText { get; private set; } = "";
    internal static bool Supported { get; private set; }
    internal static string SupportText { get; private set; } = "not checked";
    internal static bool Installed { get; private set; }

    /// <summary>
    /// Cumulative counters that only StatusLines reports; Initialize zeroes all of them except
    /// InjectedLastTick.
    /// </summary>
    internal static long ZonePokes;
    internal static long ZoneCreations;
    internal static long ObjectsInjectedTotal;
    internal static long Claims;
    internal static long FaultCount;
    internal static long Augmentations;
    internal static int InjectedLastTick;

    internal static readonly ActiveWorldCostMeter Cost = new();
    internal static readonly ActiveWorldNoticeTracker Notices = new();
    internal static readonly ActiveWorldFrameGauge FrameGauge = new();

    /// <summary>
    /// One lease per companion body. Its size is capped by MaxNpcs in GetOrCreate and trimmed by
    /// Pump.
    /// </summary>
    private static readonly List<ActiveWorldLease> Leases = new(2);

    internal static double SmoothedFrameMs
        => FrameGauge.SmoothedMs(Time.realtimeSinceStartupAsDouble);

    /// <summary>
    /// Seconds since the gauge last recorded a frame. It is infinite while LastSampleAt is NaN,
    /// meaning no sample exists yet, so any freshness test on it fails.
    /// </summary>
    internal static double FrameReadingAgeSeconds
        => double.IsNaN(FrameGauge.LastSampleAt)
            ? double.PositiveInfinity
            : Time.realtimeSinceStartupAsDouble - FrameGauge.LastSampleAt;

    internal static IReadOnlyList<ActiveWorldLease> AllLeases => Leases;

    /// <summary>
    /// Must run before Pump. If target resolution or delegate binding fails, Supported stays false,
    /// and Pump then never installs the patches.
    /// </summary>
    internal static void Initialize(ManualLogSource logger)
    {
        log = logger;
        Killed = false;
        Faulted = false;
        installFailed = false;
        unpatchRequested = false;
        FaultText = "";
        Leases.Clear();
        Active = false;
        Notices.Reset();
        Cost.Reset();
        ZonePokes = ZoneCreations = ObjectsInjectedTotal = Claims = FaultCount = Augmentations = 0;
        FrameGauge.Reset();

        // Resolve returns null and gives the reason through the out parameter, and that reason
        // becomes the text shown in the status output.
        targets = ActiveWorldTargets.Resolve(out string reason);
        Supported = targets != null;
        SupportText = Supported
            ? "all patch targets match the audited 1.0.16/1.0.17 signatures"
            : reason;

        if (targets != null)
        {
            try
            {
                // CreateDelegate throws when the resolved method's signature does not match the
                // delegate type. The catch then turns that mismatch into an unsupported state
                // instead of letting it fail inside a patch later.
                poke = (Func<ZoneSystem, Vector2s, bool>)Delegate.CreateDelegate(
                    typeof(Func<ZoneSystem, Vector2s, bool>), targets.PokeLocalZone);
            }
            catch (Exception exception)
            {
                Supported = false;
                SupportText = "PokeLocalZone delegate failed: " + exception.GetType().Name;
                poke = null;
            }
        }
    }

    internal static void Pump()
    {
        try
        {
            SampleFrame();
            // Unpatching is deferred to this point so that Harmony never removes a patch while the
            // patched method is running.
            if (unpatchRequested)
            {
                unpatchRequested = false;
                Unpatch();
            }
            // Install happens lazily, only when the first lease exists, and a kill, a fault or a
            // failed install blocks it. Killing the feature later does not uninstall the patches;
            // it only clears Active.
            if (!Installed && !installFailed && !Faulted && Supported
                && ActiveWorldConfig.Settings.Enabled && !Killed && Leases.Count > 0)
            {
                Install();
            }
            if (Leases.Count == 0)
            {
                return;
            }
            double now = Time.realtimeSinceStartupAsDouble;
            // The loop walks backwards so that RemoveAt does not shift any lease that has not been
            // visited yet.
            for (int index = Leases.Count - 1; index >= 0; index--)
            {
                ActiveWorldLease lease = Leases[index];
                // A companion whose owner stops pumping keeps no zones loaded.
                if (now - lease.LastHeartbeat > 12.0 && lease.KeepLoaded)
                {
                    // The 12 s limit is much longer than the 3 s freshness window in Gather. A
                    // brief stall therefore only makes the heartbeat stale, while a long one
                    // releases the lease with the NpcOrphaned reason.
                    ForceRelease(lease, ActiveWorldReason.NpcOrphaned);
                }
                // The slot rules decide removal from three inputs: whether the lease keeps loaded,
                // whether its trip is running, and the heartbeat age.
                if (ActiveWorldSlotRules.Removable(lease.KeepLoaded, lease.Trip is { Running: true },
                    now - lease.LastHeartbeat))
                {
                    Leases.RemoveAt(index);
                }
            }
            // Active is recomputed after the removals so that removed leases no longer count.
            RefreshActive();
        }
        catch (Exception exception)
        {
            Fault("Pump", exception);
        }
    }

    private static void SampleFrame()
    {
        // Unscaled delta time is used so that game time scaling does not distort the reading; for
        // example, 0.0167 s is stored as 16.7 ms.
        FrameGauge.Add(Time.realtimeSinceStartupAsDouble, Time.unscaledDeltaTime * 1000.0);
    }

    /// <summary>
    /// Applies four patches: a postfix on CreateLocalZones, prefixes on CreateObjects and
    /// RemoveObjects, and a postfix on ReleaseNearbyZDOS. If any step throws, the patches already
    /// applied are rolled back and the failure is latched.
    /// </summary>
    private static void Install()
    {
        try
        {
            // Without targets or the delegate, the failure is latched before any Harmony instance
            // is created.
            if (targets == null || poke == null)
            {
                installFailed = true;
                return;
            }
            harmony = new Harmony(HarmonyId);
            harmony.Patch(targets.CreateLocalZones,
                postfix: new HarmonyMethod(typeof(ActiveWorldPatches), nameof(ActiveWorldPatches.AfterCreateLocalZones)));
            harmony.Patch(targets.CreateObjects,
                prefix: new HarmonyMethod(typeof(ActiveWorldPatches), nameof(ActiveWorldPatches.BeforeCreateObjects)));
            harmony.Patch(targets.RemoveObjects,
                prefix: new HarmonyMethod(typeof(ActiveWorldPatches), nameof(ActiveWorldPatches.BeforeRemoveObjects)));
            harmony.Patch(targets.ReleaseNearbyZDOS,
                postfix: new HarmonyMethod(typeof(ActiveWorldPatches), nameof(ActiveWorldPatches.AfterReleaseNearbyZDOS)));
            Installed = true;
            log?.LogInfo("ActiveWorld keep-alive patches installed (feature enabled in config).");
        }
        catch (Exception exception)
        {
            installFailed = true;
            Installed = false;
            log?.LogWarning("ActiveWorld patches could not be installed; the feature stays off: "
                            + exception.GetType().Name + " " + exception.Message);
            try
            {
                // This undoes a partial install, for example when two patches were applied before
                // the third threw. An error during rollback is swallowed so that it does not
                // replace the original failure in the log.
                harmony?.UnpatchSelf();
            }
            catch (Exception)
            {
                // ignore
            }
            harmony = null;
            // Supported stays true here; it is installFailed that keeps Pump from retrying until
            // Reset.
            SupportText = "install failed: " + exception.GetType().Name;
        }
    }

    private static void Unpatch()
    {
        try
        {
            harmony?.UnpatchSelf();
        }
        catch (Exception exception)
        {
            log?.LogWarning("ActiveWorld unpatch failed: " + exception.GetType().Name);
        }
        harmony = null;
        // Installed is cleared even when UnpatchSelf throws. After a fault, Faulted still blocks
        // reinstallation until Reset.
        Installed = false;
    }

    // --- operator controls ------------------------------------------------

    internal static void SetKilled(bool value)
    {
        // While Killed is set, Pump will not install the patches and RefreshActive keeps Active
        // false. Clearing it does not restore any lease; the leases recover through later
        // evaluations.
        Killed = value;
        if (value)
        {
            // Empty the sets immediately so the call site returns to zero work
            // on the very next frame; the machines settle over the next ticks.
            foreach (ActiveWorldLease lease in Leases)
            {
                // ForceRelease maps the KillSwitch reason to the Off phase, not Cooldown.
                ForceRelease(lease, ActiveWorldReason.KillSwitch);
            }
        }
        RefreshActive();
    }

    internal static void Fault(string where, Exception exception)
    {
        try
        {
            // Faulted is set first, so even if logging or diagnostics throw later in this method,
            // the latch still holds.
            Faulted = true;
            FaultCount++;
            FaultText = where + ": " + exception.GetType().Name + " " + exception.Message;
            Active = false;
            unpatchRequested = true; // removing our own postfix from inside it is unsafe
            foreach (ActiveWorldLease lease in Leases)
            {
                // Every lease is denied with the Faulted phase and its trip is cleared, so nothing
                // stays held while the feature is latched off.
                lease.Decision = ActiveWorldDecision.Denied(ActiveWorldPhase.Faulted, ActiveWorldReason.Faulted);
                ClearTrip(lease);
            }
            log?.LogError("ActiveWorld fault, keep-alive released and latched off until "
                          + "'lc_activeworld reset': " + FaultText);
            CompanionDiagnostics.RecordSession("activeworld-fault", FaultText);
        }
        catch (Exception)
        {
            // This is the last resort if logging or diagnostics threw. Faulted is already set, so
            // only Active needs clearing.
            Active = false;
        }
    }

    internal static void Reset()
    {
        // Reset clears the latches and the state of each lease, but not the counters. The next
        // Pump reinstalls the patches if the feature is enabled and leases remain.
        Faulted = false;
        FaultText = "";
        installFailed = false;
        Killed = false;
        foreach (ActiveWorldLease lease in Leases)
        {
            // The state machine is reset before the new decision is assigned, so the next Evaluate
            // starts from a clean machine.
            lease.Machine.Reset();
            ClearTrip(lease);
            lease.Decision = ActiveWorldDecision.Denied(ActiveWorldPhase.Off, ActiveWorldReason.None);
        }
        RefreshActive();
    }

    internal static void RefreshActive()
    {
        bool active = false;
        // For example, a single installed lease with KeepLoaded set gives true; the same lease
        // while Killed is set gives false.
        if (!Faulted && !Killed && Installed)
        {
            foreach (ActiveWorldLease lease in Leases)
            {
                if (lease.KeepLoaded)
                {
                    active = true;
                    break;
                }
            }
        }
        Active = active;
    }

    internal static void ForceRelease(ActiveWorldLease lease, ActiveWorldReason why)
    {
        // The kill switch ends in the Off phase. Any other reason, such as an orphaned lease, ends
        // in Cooldown.
        lease.Decision = ActiveWorldDecision.Denied(
            why == ActiveWorldReason.KillSwitch ? ActiveWorldPhase.Off : ActiveWorldPhase.Cooldown,
            why);
        ClearTrip(lease);
        // This assignment comes after ClearTrip because ClearTrip blanks Status. The status shows
        // zero zones and a NaN distance because no facts are gathered here.
        lease.Status = ActiveWorldTexts.Status(lease.Decision.Phase, why, 0, float.NaN, 0d, CompanionLocalization.Text);
    }

    private static void ClearTrip(ActiveWorldLease lease)
    {
        lease.Sectors.Clear();
        lease.Travel.Cancel();
        if (lease.Trip != null)
        {
            // Running is set to false before the reference is dropped, so any other holder of the
            // same trip object sees it as ended.
            lease.Trip.Running = false;
        }
        lease.Trip = null;
        lease.ReturnSession = false;
        lease.InjectedLast = 0;
        lease.LoadedZones = 0;
        lease.Status = "";
    }

    /// <summary>The stop command: end the task in every phase and on a session in return.</summary>
    internal static void CancelTrip(CompanionHumanoid body)
    {
        // This is a no-op when there is no lease or no trip; with no trip it does not even reset
        // the machine.
        if (body == null || Leases.Count == 0)
        {
            return;
        }
        try
        {
            ActiveWorldLease? lease = Find(body);
            if (lease == null || lease.Trip == null)
            {
                return;
            }
            // The machine is reset, then the lease is denied with the Idle phase and the TaskEnded
            // reason, so the companion leaves keep-alive immediately instead of passing through
            // Cooldown.
            lease.Machine.Reset();
            ClearTrip(lease);
            lease.Decision = ActiveWorldDecision.Denied(ActiveWorldPhase.Idle, ActiveWorldReason.TaskEnded);
            RefreshActive();
        }
        catch (Exception exception)
        {
            Fault("CancelTrip", exception);
        }
    }

    internal static ActiveWorldLease? Find(CompanionHumanoid body)
    {
        if (body == null)
        {
            return null;
        }
        for (int index = 0; index < Leases.Count; index++)
        {
            if (ReferenceEquals(Leases[index].Body, body))
            {
                return Leases[index];
            }
        }
        for (int index = 0; index < Leases.Count; index++)
        {
            ActiveWorldLease lease = Leases[index];
            // The == null test catches a C# null, while !lease.Body catches a Unity object that
            // has been destroyed but is still referenced.
            if (lease.Zdo != null && (lease.Body == null || !lease.Body))
            {
                ZNetView? view = body.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && ReferenceEquals(view.GetZDO(), lease.Zdo))
                {
                    lease.Body = body;
                    return lease;
                }
            }
        }
        return null;
    }

    internal static ActiveWorldLease? GetOrCreate(CompanionHumanoid body)
    {
        // Returns null when every slot is taken and none is reusable. At most one reusable lease
        // is evicted per call.
        ActiveWorldLease? existing = Find(body);
        if (existing != null)
        {
            return existing;
        }
        if (Leases.Count >= ActiveWorldConfig.Settings.MaxNpcs)
        {
            // Forgetting a released companion frees the slot; anything still
            // holding a trip, an independent session or a fresh heartbeat
            // keeps its place and this caller waits its turn.
            double now = Time.realtimeSinceStartupAsDouble;
            for (int index = 0; index < Leases.Count; index++)
            {
                ActiveWorldLease lease = Leases[index];
                if (ActiveWorldSlotRules.Reusable(lease.KeepLoaded, lease.Trip is { Running: true }, now - lease.LastHeartbeat))
                {
                    Leases.RemoveAt(index);
                    RefreshActive();
                    break;
                }
            }
            if (Leases.Count >= ActiveWorldConfig.Settings.MaxNpcs)
            {
                return null;
            }
        }
        // If the body's view is not valid, Zdo stays null, and Find's rebinding pass can never
        // match this lease.
        ZNetView? view = body.GetComponent<ZNetView>();
        ActiveWorldLease created = new()
        {
            Body = body,
            Zdo = view != null && view.IsValid() ? view.GetZDO() : null,
            LastHeartbeat = Time.realtimeSinceStartupAsDouble
        };
        Leases.Add(created);
        return created;
    }

    // --- evaluation ---------------------------------------------------------

    internal static ActiveWorldFacts Gather(ActiveWorldLease lease, double now)
    {
        // Builds a snapshot of the inputs the state machine reads, including the player, the
        // companion, the trip, performance and cost values; it does not change the lease.
        ActiveWorldFacts facts = new() { Now = now };
        CompanionHumanoid? body = lease.Body;
        ZNet? net = ZNet.instance;

        facts.GameSupported = Supported && !installFailed;
        facts.KillSwitchOff = Killed;
        facts.Faulted = Faulted;
        facts.IsServer = net != null && net.IsServer();
        // Without a ZNet instance, PeerConnections defaults to 1.
        facts.PeerConnections = net != null ? net.GetPeerConnections() : 1;

        Player? player = Player.m_localPlayer;
        facts.PlayerPresent = player != null;
        facts.PlayerAlive = player != null && !player.IsDead();
        facts.PlayerTeleporting = player != null && player.IsTeleporting();
        bool bodyAlive = body != null && body;
        ZNetView? bodyView = bodyAlive ? body!.GetComponent<ZNetView>() : null;
        bool identityValid = bodyView != null && bodyView.IsValid();
        // Commander is 0 when the body is gone or its view is invalid, and PlayerIsCommander is
        // then false.
        long commander = bodyAlive && identityValid ? body!.Commander : 0;
        facts.PlayerIsCommander = player != null && commander != 0 && player.GetPlayerID() == commander;
        facts.NpcAlive = bodyAlive && identityValid && !body!.IsDead();
        facts.NpcExecutor = identityValid && bodyView!.IsOwner();
        facts.HeartbeatFresh = now - lease.LastHeartbeat <= 3.0;

        // When the body is gone, the position recorded by the last Tick is used instead.
        Vector3 position = bodyAlive ? body!.transform.position : lease.Position;
        // With no player the distance is NaN. Any comparison with NaN is false, so
        // DistanceToPlayer > 55 cannot make TaskNeedsFar true.
        facts.DistanceToPlayer = player != null ? PlayerDistance(position, player.transform.position) : float.NaN;
        facts.GrantStored = ActiveWorldRights.Granted(body);

        ActiveWorldTrip? trip = lease.Trip;
        if (trip != null)
        {
            facts.Task = trip.Kind;
            facts.TaskRunning = trip.Running;
            facts.TaskOwnedByCommander = trip.Owner != 0 && trip.Owner == commander;
            // With no player, atTask is infinite, so any running trip needs far loading. With a
            // player, a destination 80 m away gives true, while both distances within 55 m give
            // false.
            float atTask = player != null ? PlayerDistance(trip.Destination, player.transform.position) : float.PositiveInfinity;
            facts.TaskNeedsFar = trip.Running && (atTask > 55f
                                                  || facts.DistanceToPlayer > 55f);
        }

        facts.ObservedEnemies = lease.Enemies;
        facts.HealthFraction = lease.Health;
        facts.SmoothedFrameMs = (float)SmoothedFrameMs;
        facts.PerfLevel = PerfProbe.Enabled ? PerfProbe.Model.Level : 0;
        facts.PatchAverageMs = Cost.AverageMs;
        facts.InjectedObjects = lease.InjectedLast;
        // The companion's own zone is not an extra one: ring 1 keeps 8 zones beyond it.
        facts.LoadedExtraZones = Math.Max(0, lease.LoadedZones - 1);
        return facts;
    }

    private static float PlayerDistance(Vector3 a, Vector3 b) =>
        ActiveWorldGeometry.LevelAwareDistance(a.x, a.y, a.z, b.x, b.y, b.z);

    // ----------------------------------------------------------------------

    internal static void Tick(ActiveWorldLease lease, double now, int enemies, float healthFraction)
    {
        // Every call records the heartbeat, position, enemy count and health. Evaluate runs at
        // most every 0.5 s: calls at 10.0, 10.3 and 10.6 evaluate at 10.0 and 10.6. A destroyed
        // body returns before the heartbeat is updated, so the lease ages towards the orphan limit
        // in Pump.
        try
        {
            CompanionHumanoid? body = lease.Body;
            if (body == null || !body)
            {
                return;
            }
            lease.LastHeartbeat = now;
            lease.Position = body.transform.position;
            lease.Enemies = enemies;
            lease.Health = healthFraction;
            if (now - lease.LastEvaluate < 0.5)
            {
                return;
            }
            lease.LastEvaluate = now;
            Evaluate(lease, now);
        }
        catch (Exception exception)
        {
            Fault("Tick", exception);
        }
    }

    internal static void Evaluate(ActiveWorldLease lease, double now)
    {
        ActiveWorldSettings settings = ActiveWorldConfig.Settings;
        ActiveWorldFacts facts = Gather(lease, now);
        lease.Facts = facts;
        ActiveWorldDecision previous = lease.Decision;
        // The machine receives the facts by reference, and its decision replaces the stored one
        // only after the previous decision has been kept for the comparisons below.
        ActiveWorldDecision decision = lease.Machine.Evaluate(in facts, settings);
        lease.Decision = decision;

        if (decision.KeepLoaded)
        {
            Vector3 position = lease.Position;
            // Hold is true only while a kept ring shrinks. For example, a previous ring of 2 and a
            // new ring of 1 give true. A first keep-loaded decision compares the ring with itself
            // and gives false.
            bool hold = decision.RingRadius < (previous.KeepLoaded ? previous.RingRadius : decision.RingRadius);
            lease.Sectors.Update(now, position.x, position.z, decision.RingRadius,
                0.75, hold);
            int loaded = 0;
            ZoneSystem? zones = ZoneSystem.instance;
            if (zones != null)
            {
                // The loop counts which of the lease's sectors the engine already has loaded; the
                // status text and Gather's extra-zone count use this number.
                for (int index = 0; index < lease.Sectors.Count; index++)
                {
                    if (zones.IsZoneLoaded(new Vector2s(lease.Sectors.X(index), lease.Sectors.Z(index))))
                    {
                        loaded++;
                    }
                }
            }
            lease.LoadedZones = loaded;
        }
        else
        {
            if (lease.Sectors.Count != 0)
            {
                lease.Sectors.Clear();
            }
            lease.InjectedLast = 0;
            lease.LoadedZones = 0;
        }

        // Travel is cancelled only on the transition from keeping loaded to not keeping loaded,
        // not on every denied evaluation.
        if (!decision.KeepLoaded && previous.KeepLoaded)
        {
            lease.Travel.Cancel();
        }

        lease.Status = ActiveWorldTexts.Status(decision.Phase, decision.Reason, lease.LoadedZones,
            facts.DistanceToPlayer, decision.HoldSeconds, CompanionLocalization.Text);
        // A diagnostic entry is written only when the phase changes, so repeated evaluations in
        // the same phase leave no trace.
        if (decision.Phase != previous.Phase)
        {
            CompanionDiagnostics.Record(lease.Body, "activeworld",
                "phase " + previous.Phase + "->" + decision.Phase + "; reason=" + decision.Reason
                + "; ring=" + decision.RingRadius + "; zones=" + lease.LoadedZones);
        }

        RefreshActive();
    }

    // --- patch bodies -------------------------------------------------------

    internal static long CostBegin() => System.Diagnostics.Stopwatch.GetTimestamp();

    private static int costFrame = -1;

    internal static void CostEnd(long start)
    {
        // Time spent inside patch bodies is summed per frame. The first call in a new frame closes
        // the previous frame's total into Cost in milliseconds. For example, 25,000 ticks at a
        // frequency of 10,000,000 gives 2.5 ms. Frames with no patch calls add nothing.
        long delta = System.Diagnostics.Stopwatch.GetTimestamp() - start;
        int frame = Time.frameCount;
        if (frame != costFrame)
        {
            // The previous frame's gameplay patch cost closes here.
            if (costFrame >= 0)
            {
                Cost.Add(framePatchTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
            }
            framePatchTicks = 0;
            costFrame = frame;
        }
        framePatchTicks += delta;
    }

    private static long framePatchTicks;

    /// <summary>Postfix of CreateLocalZones(): top up the bounded extra zones.</summary>
    internal static void PokeZones(ZoneSystem zones, bool playerCreated)
    {
        // Per lease, sectors that are already loaded are always poked, but at most one poke per
        // call may go to an unloaded sector, and only when the budget rule allows it.
        if (poke == null || zones == null)
        {
            return;
        }
        double now = Time.realtimeSinceStartupAsDouble;
        foreach (ActiveWorldLease lease in Leases)
        {
            if (!lease.KeepLoaded || lease.Sectors.Count == 0)
            {
                continue;
            }
            bool created = false;
            for (int index = 0; index < lease.Sectors.Count; index++)
            {
                Vector2s zone = new(lease.Sectors.X(index), lease.Sectors.Z(index));
                // This is true only for the companion's own zone, and the budget rule receives it
                // as a separate input.
                bool ownNeighbour = lease.Sectors.X(index) == lease.Sectors.OwnX && lease.Sectors.Z(index) == lease.Sectors.OwnZ;
                ZonePokes++;
                if (zones.IsZoneLoaded(zone)
                    || (!created && ActiveWorldBudget.ZoneCreationsAllowed(playerCreated, now,
                        lease.LastZoneCreation, ownNeighbour) != 0))
                {
                    if (poke(zones, zone))
                    {
                        created = true;
                        ZoneCreations++;
                        lease.LastZoneCreation = now;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Prefix of CreateObjects(): the engine's awake scan, extended by the
    /// ring zones of every active lease.
    /// </summary>
    internal static void Augment(List<ZDO>? near)
    {
        // Appends objects from the lease sectors to the engine's list of objects around the
        // player, skipping sectors the engine's own scan covers.
        if (near == null)
        {
            return;
        }
        int frame = Time.frameCount;
        // A list that was already augmented in the current frame is skipped, so a second prefix
        // call on the same list does not add its objects twice.
        if (frame == augmentFrame && ReferenceEquals(near, augmentList))
        {
            return;
        }
        augmentFrame = frame;
        augmentList = near;

        ZDOMan? manager = ZDOMan.instance;
        ZNet? net = ZNet.instance;
        ZoneSystem? zones = ZoneSystem.instance;
        if (manager == null || net == null || zones == null)
        {
            return;
        }
        Vector2s playerZone = ZoneSystem.GetZone(net.GetReferencePosition());
        SimulationDistance sim = net.GetSyncedSimulationDistance();
        SimulationDistance queue = new(0, 0, false);
        int injected = 0;
        Augmentations++;
        foreach (ActiveWorldLease lease in Leases)
        {
            if (!lease.KeepLoaded)
            {
                continue;
            }
            int owned = 0;
            for (int index = 0; index < lease.Sectors.Count; index++)
            {
                int x = lease.Sectors.X(index);
                int z = lease.Sectors.Z(index);
                // Never duplicate a zone the engine's own scan already covers.
                if (PlayerNearSet(zones, playerZone, sim, x, z))
                {
                    continue;
                }
                int before = near.Count;
                manager.FindSectorObjects(new Vector2s(x, z), queue, near, null);
                // The growth of the list is credited to this lease, and it becomes the
                // InjectedObjects value in Gather.
                owned += near.Count - before;
            }
            lease.InjectedLast = owned;
            injected += owned;
        }
        // This is the sum over all leases for this call only; ObjectsInjectedTotal keeps the
        // running total.
        InjectedLastTick = injected;
        ObjectsInjectedTotal += injected;
    }

    private static bool PlayerNearSet(ZoneSystem zones, Vector2s playerZone, SimulationDistance sim, int sx, int sz)
    {
        // The near-set test works on the player's zone, the synced near simulation distance and
        // the classic flag, and uses the cached GameWithin delegate for the radius test.
        return ActiveWorldGeometry.InNearSet((int)playerZone.x, (int)playerZone.y,
            sim.NearSimulationDistance, sim.IsClassic, sx, sz, GameWithin);
    }

    // The delegate is cached on purpose so that the near-set check allocates
    // nothing per call.
    private static readonly Func<int, int, int, int, int, bool> GameWithin =
        (ax, az, bx, bz, radius) =>
        {
            // Without a zone system, no sector counts as near, so every sector is treated as
            // outside the player's range.
            ZoneSystem? zones = ZoneSystem.instance;
            return zones != null && zones.ZonesWithinRadius(new Vector2s(ax, az), new Vector2s(bx, bz), radius, false);
        };

    /// <summary>
    /// These two fields remember which list Augment last extended and in which frame.
    /// </summary>
    private static int augmentFrame = -1;
    /// <summary>
    /// Scratch is reused by Claim and cleared before each sector and after each lease, so no ZDO
    /// reference lingers between calls.
    /// </summary>
    private static readonly List<ZDO> Scratch = new(512);
    private static List<ZDO>? augmentList;

    /// <summary>
    /// Postfix of ReleaseNearbyZDOS(): decide at the moment the engine
    /// disowns, before the next receiving-linger tick would consider it.
    /// </summary>
    internal static void Claim()
    {
        // For each lease that keeps loaded, Claim first takes the companion's own object, then up
        // to 256 objects across its sectors outside the player's near set.
        // ActiveWorldClaimRules.MayClaim decides each case.
        ZNet? net = ZNet.instance;
        ZoneSystem? zones = ZoneSystem.instance;
        ZDOMan? manager = ZDOMan.instance;
        if (net == null || zones == null || manager == null)
        {
            return;
        }
        long session = ZDOMan.GetSessionID();
        int peers = net.GetPeerConnections();
        Vector2s playerZone = ZoneSystem.GetZone(net.GetReferencePosition());
        SimulationDistance sim = net.GetSyncedSimulationDistance();
        SimulationDistance queue = new(0, 0, false);
        foreach (ActiveWorldLease lease in Leases)
        {
            if (!lease.KeepLoaded)
            {
                continue;
            }
            // The companion's own object is claimed without the persistence
            // filter.
            ZDO? own = lease.Zdo;
            // The own object is passed as persistent regardless of its real flag, and its last
            // argument differs from the one used for sector objects.
            if (own != null && own.IsValid()
                && ActiveWorldClaimRules.MayClaim(true, own.HasOwner(), session, peers, true, false, true))
            {
                own.SetOwner(session);
                Claims++;
            }
            // The budget restarts for each lease. For example, sectors holding 200 and 100
            // claimable objects give 200 claims plus 56 from the second sector.
            int budget = 256;
            for (int index = 0; index < lease.Sectors.Count && budget > 0; index++)
            {
                int x = lease.Sectors.X(index);
                int z = lease.Sectors.Z(index);
                if (PlayerNearSet(zones, playerZone, sim, x, z))
                {
                    continue;
                }
                Scratch.Clear();
                manager.FindSectorObjects(new Vector2s(x, z), queue, Scratch, null);
                for (int at = 0; at < Scratch.Count && budget > 0; at++)
                {
                    ZDO candidate = Scratch[at];
                    if (candidate == null || !candidate.IsValid())
                    {
                        continue;
                    }
                    if (!ActiveWorldClaimRules.MayClaim(candidate.Persistent, candidate.HasOwner(), session, peers, true, false, false))
                    {
                        continue;
                    }
                    candidate.SetOwner(session);
                    Claims++;
                    budget--;
                }
            }
            Scratch.Clear();
        }
    }

    // --- status -------------------------------------------------------------

    internal static string[] StatusLines()
    {
        // Builds five summary lines, then one line per lease, or "Leases: none" when there are
        // none. The trip length is shown in minutes: 900 s is shown as "15" and 90 s as "1.5".
        ActiveWorldSettings settings = ActiveWorldConfig.Settings;
        List<string> lines = new()
        {
            "ActiveWorld: config Enabled=" + settings.Enabled + " (default true); right for a companion "
            + "that never chose: " + (settings.RightDefault ? "GRANTED by default" : "NOT granted")
            + " ([ActiveWorld] RightDefault=" + settings.RightDefault + "); kill switch "
            + (Killed ? "ON (stopped)" : "off") + "; "
            + (Faulted ? "FAULTED: " + FaultText : "no fault") + "; debug trips "
            + (settings.AllowDebugTrips ? "allowed" : "off"),
            "Game support: " + (Supported ? "yes" : "NO") + " (" + SupportText + "); patches " + (Installed ? "installed" : "not installed")
            + "; keep-alive " + (Active ? "ACTIVE" : "inactive"),
            "Limits: ring " + settings.RingZones + " (" + settings.MaxExtraZones
            + " zones), distance " + settings.MaxDistanceMeters.ToString("0") + " m, "
            + (settings.MaxContinuousSeconds / 60.0).ToString("0.#") + " min per trip, cooldown "
            + settings.CooldownSeconds.ToString("0") + " s, max " + settings.MaxInjectedObjects
            + " objects, min " + settings.MinFps.ToString("0") + " fps, patch budget "
            + settings.PatchBudgetMs.ToString("0.0") + " ms",
            "Counters: zone pokes " + ZonePokes + ", zones created " + ZoneCreations
            + ", objects injected (last tick " + InjectedLastTick + ", total " + ObjectsInjectedTotal
            + "), ownership claims " + Claims + ", augmentations " + Augmentations + ", faults " + FaultCount,
            "Cost: patches avg " + Cost.AverageMs.ToString("0.000") + " ms, max "
            + Cost.MaxMs.ToString("0.000") + " ms per frame; smoothed frame "
            + SmoothedFrameMs.ToString("0.0") + " ms"
        };
        if (Leases.Count == 0)
        {
            lines.Add("Leases: none");
        }
        foreach (ActiveWorldLease lease in Leases)
        {
            lines.Add("Lease: phase " + lease.Decision.Phase + ", reason " + lease.Decision.Reason
                + ", ring " + lease.Decision.RingRadius + ", zones " + lease.Sectors.Count
                + " (" + lease.LoadedZones + " loaded), injected " + lease.InjectedLast
                + ", trip " + (lease.Trip == null ? "none" : lease.Trip.Kind + "/" + lease.Trip.TaskId
                    + (lease.Trip.Running ? "" : " (ended)"))
                + ", " + lease.Status);
        }
        return lines.ToArray();
    }
}
