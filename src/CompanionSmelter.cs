/*
 * Lets a companion run Valheim smelters and charcoal kilns for its commander, and saves that work
 * in the companion's ZDO. Command paths first pass CommanderGate and then EnsureLoaded, which
 * lazily decodes the saved record from "lc_smelt_v1" and wraps it in a SmeltJob. The record and
 * job fields hold the same object, and every save goes through SaveRecordInternal, which writes
 * the bytes and reads them back. Chain-facing members (ChainMachines, ChainView, ChainStart)
 * expose nearby machines and job progress to a planner. BeginKilnFeed sets detachAfterLoad, so
 * DetachAfterCommit can later interrupt that job and leave the kiln burning on its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

public sealed partial class CompanionSmelter : MonoBehaviour, ISmeltPort
{
    /// <summary>
    /// Set by BeginKilnFeed and cleared by DetachAfterCommit, but only for the record whose Id
    /// equals detachJobId.
    /// </summary>
    private bool detachAfterLoad;
    private CompanionHumanoid body = null!;
    private ZNetView view = null!;
    /// <summary>
    /// Null until EnsureLoaded decodes a saved record; when job is set, job.Record is this same
    /// object.
    /// </summary>
    private SmeltRecord? record;
    private SmeltJob? job;
    /// <summary>
    /// Set once per ownership period, before decoding, so a bad payload is not re-decoded on every
    /// call; stateFailed then keeps EnsureLoaded false and makes RequiresRetainedDeath true.
    /// </summary>
    private bool stateLoaded;
    private bool stateFailed;
    /// <summary>
    /// Builds planner views from machines within 40 m, nearest first, because NearbySmelters sorts
    /// by distance; machines whose facts are not Found are skipped, and the list stops at 16
    /// entries.
    /// </summary>
    internal List<SmeltMachineView> ChainMachines()
    {
        var list = new List<SmeltMachineView>();
        foreach (var machine in NearbySmelters(40f))
        {
            var facts = FactsOf(machine);
            if (!facts.Found)
            {
                continue;
            }
            list.Add(new SmeltMachineView { Prefab = facts.Spec.Prefab, Spec = facts.Spec, Obs = facts.Obs,
                Found = true, Allowed = facts.Allowed, RoofOk = facts.RoofOk, Blocked = facts.Blocked, Distance = facts.Distance });
            if (list.Count >= 16)
            {
                break;
            }
        }
        return list;
    }
    /// <summary>
    /// Maps the current job's phase to a planner status, counting any received output as success.
    /// Example: Suspended with Received 3 and Expected 0 gives Completed, while Received 3 and
    /// Expected 2 gives Interrupted; Done with Received 0 gives Failed.
    /// </summary>
    internal SmeltJobView ChainView(string reference)
    {
        // Only the current job answers; any other reference, or no job at all, yields None.
        if (job == null || job.Record.Id != reference)
        {
            return SmeltJobView.None;
        }
        var state = job.Record;
        SmeltJobStatus status = state.Phase switch
        {
            SmeltPhase.Done or SmeltPhase.Failed => state.Received > 0 ? SmeltJobStatus.Completed : SmeltJobStatus.Failed,
            SmeltPhase.Suspended => state.Received > 0 && state.Expected == 0 ? SmeltJobStatus.Completed : SmeltJobStatus.Interrupted,
            SmeltPhase.Cancelled => SmeltJobStatus.Interrupted,
            _ => SmeltJobStatus.Running,
        };
        return new SmeltJobView(status, state.Loaded, state.Received, state.Expected, state.Reason);
    }
    /// <summary>
    /// Returns the in-memory record, or else peeks at the saved bytes without changing any state,
    /// so a planner can read the ledger before EnsureLoaded has run.
    /// </summary>
    internal SmeltRecord? ChainLedger()
    {
        if (record != null)
        {
            return record;
        }
        // Once EnsureLoaded has run, the in-memory field is authoritative, so a null record there
        // is returned as null and not re-read from the ZDO.
        if (stateLoaded || view == null || !view.IsValid() || ZNet.instance == null)
        {
            return null;
        }
        long world = ZNet.instance.GetWorldUID();
        string id = view.GetZDO().GetString("lc_id", "");
        if (world == 0L || id.Length == 0)
        {
            return null;
        }
        // A decode failure gives null here; the error text is dropped, and stateFailed is not set
        // by this read.
        return SmeltRecordCodec.TryLoad(view.GetZDO().GetByteArray("lc_smelt_v1", null), world, id,
            out SmeltRecord loaded, out _) ? loaded : null;
    }
    internal int ChainProtected(string item) => Protect(item);
    internal string ChainLine => status;
    internal static bool ChainParse(string producer, out string machine, out string ore, out string output) =>
        ParseProducer(producer, out machine, out ore, out output);
    /// <summary>
    /// Wraps the request as a Smelt chain step whose producer string joins the parts. Example:
    /// machine "m", ore "o" and output "x" become "smelt:m:o&gt;x".
    /// </summary>
    internal SmeltJobStart ChainStart(string machine, string ore, string output, int units)
    {
        var step = new ChainAction
        {
            Kind = ChainActionKind.Smelt,
            Item = output,
            Amount = units,
            Producer = "smelt:" + machine + ":" + ore + ">" + output,
        };
        if (StartForChain(step, out string started, out string refusal))
        {
            return SmeltJobStart.Started(started);
        }
        // A refusal carries both the text from StartForChain and a structured reason that
        // ChainRefusal computes again.
        return SmeltJobStart.Refused(refusal, ChainRefusal(machine, ore, units));
    }
    /// <summary>
    /// Classifies a refusal by checking, in turn, the commander gate and load, a pending journal
    /// entry, a running job, the smelter lookup and the load plan. A running job maps to Ok, and a
    /// load plan that would pass maps to NotSaved.
    /// </summary>
    private SmeltReason ChainRefusal(string machine, string ore, int units)
    {
        if (!CommanderGate() || !EnsureLoaded())
        {
            return SmeltReason.CommanderAway;
        }
        if (record is { Pending: not null })
        {
            return SmeltReason.JournalHeld;
        }
        if (job is { Running: true })
        {
            return SmeltReason.Ok;
        }
        var smelter = FindFor(ore, machine, out string rejected);
        if (smelter == null)
        {
            // An empty rejected string means no machine matched; a non-empty one means a machine
            // matched but was refused.
            return string.IsNullOrEmpty(rejected) ? SmeltReason.NoSmelter : SmeltReason.SmelterForbidden;
        }
        var spec = SpecOf(smelter);
        string fuel = spec.UsesFuel ? spec.FuelItem : "";
        // Units are clamped to 1..40, so 0 becomes 1 and 100 becomes 40. Fuel count and protection
        // are 0 when the machine burns no fuel.
        var loadPlan = SmeltRules.PlanLoad(spec, FactsOf(smelter).Obs, ore, Math.Max(1, Math.Min(units, 40)),
            EconomyInventory.Count(body.GetInventory(), ore), Protect(ore),
            fuel.Length > 0 ? EconomyInventory.Count(body.GetInventory(), fuel) : 0, fuel.Length > 0 ? Protect(fuel) : 0, 4, 420f);
        return loadPlan.Ok ? SmeltReason.NotSaved : loadPlan.Refusal;
    }
    internal bool DetachPending => detachAfterLoad;
    /// <summary>
    /// Finds the kiln either by a saved key or, when key is empty, by choosing among machines
    /// within 40 m that can convert something into output. It returns facts with distance, access
    /// and the output already lying at the machine. Any exception returns false with empty
    /// defaults.
    /// </summary>
    internal bool ObserveKiln(string key, string output, out string foundKey, out CharcoalKilnFacts facts)
    {
        foundKey = "";
        facts = default;
        try
        {
            Smelter? best = null;
            float bestDistance = float.MaxValue;
            if (key.Length > 0)
            {
                best = ResolveSmelter(key);
            }
            else
            {
                foreach (var machine in NearbySmelters(40f))
                {
                    var machineSpec = SpecOf(machine);
                    if (machineSpec.Supported && machineSpec.Conversions.Any(c => c.Value == output))
                    {
                        AimPoint(machine, body.transform.position, out float farness);
                        if (!PrivateArea.CheckAccess(machine.transform.position, 0f, false, false))
                        {
                            // A 1000 m penalty keeps forbidden or full machines as fallbacks.
                            // Example: an open machine at 35 m (35) beats a forbidden one at 2 m
                            // (1002).
                            farness += 1000f;
                        }
                        if (ObserveOnly(machine).Queued >= machineSpec.MaxOre)
                        {
                            farness += 1000f;
                        }
                        if (farness < bestDistance)
                        {
                            bestDistance = farness;
                            best = machine;
                        }
                    }
                }
            }
            if (best == null)
            {
                return false;
            }
            var view = ViewOf(best);
            if (view == null || !view.IsValid())
            {
                return false;
            }
            var spec = SpecOf(best);
            AimPoint(best, body.transform.position, out float distance);
            bool public_ = PrivateArea.CheckAccess(best.transform.position, 0f, false, false);
            // Drops near the machine are only counted when the companion stands within 40 m;
            // otherwise the count is 0.
            int lying = distance <= 40f ? CountLying(best, output) : 0;
            foundKey = KeyOf(best);
            facts = new CharcoalKilnFacts(true, spec, ObserveOnly(best), distance,
                public_, lying);
            // Success also needs a non-empty key, so a machine whose view became invalid reports
            // false.
            return foundKey.Length > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
    /// <summary>
    /// Sums the stacks of drops within 4.5 m of the output point, or of the machine itself when it
    /// has no output point, whose drop prefab name equals item. Drops are de-duplicated by ItemDrop
    /// instance, because one drop can have several colliders in the sphere; negative stacks count
    /// as 0.
    /// </summary>
    private int CountLying(Smelter smelter, string item)
    {
        int total = 0;
        Vector3 from = smelter.m_outputPoint ? smelter.m_outputPoint.position : smelter.transform.position;
        int found = Physics.OverlapSphereNonAlloc(from, 4.5f, buffer,
            LayerMask.GetMask("item"));
        var seen = new HashSet<int>();
        try
        {
            for (int index = 0; index < Math.Min(found, buffer.Length); index++)
            {
                var held = buffer[index] ? buffer[index].GetComponentInParent<ItemDrop>() : null;
                if (!held || !seen.Add(held.GetInstanceID()))
                {
                    continue;
                }
                var itemData = held.m_itemData;
                if (itemData == null || !itemData.m_dropPrefab || itemData.m_dropPrefab.name != item)
                {
                    continue;
                }
                total += Math.Max(0, itemData.m_stack);
            }
        }
        finally
        {
            // Clears the shared buffer in every case, so no collider references stay in it between
            // calls.
            Array.Clear(buffer, 0, buffer.Length);
        }
        return total;
    }
    internal int ProtectedUnits(string item) => Protect(item);
    /// <summary>
    /// Reports a suspended job's Expected units as output still to come; it is false when there is
    /// no job, the job is in another phase, or Expected is 0 or less.
    /// </summary>
    internal bool KilnBurning(out int units)
    {
        units = 0;
        if (job == null || job.Record.Phase != SmeltPhase.Suspended || job.Record.Expected <= 0)
        {
            return false;
        }
        units = job.Record.Expected;
        return true;
    }
    /// <summary>
    /// Starts feeding a kiln chosen by key after checking, in order, the gate, a pending journal
    /// entry, an open job, the key lookup and ward access. Input is capped at 40 units by
    /// CharcoalRules.PlanFeed. On success the job is marked for detaching once its load is
    /// committed.
    /// </summary>
    internal bool BeginKilnFeed(string kilnKey, string input, int units, out string reason)
    {
        reason = "";
        if (!CommanderGate() || !EnsureLoaded())
        {
            reason = T("smelt.not_ready");
            return false;
        }
        if (record is { Pending: not null })
        {
            reason = ReasonText(SmeltReason.JournalHeld);
            return false;
        }
        if (job is { Record.Open: true })
        {
            // A running job reports busy; an open job that is not running asks the player to
            // finish it first, quoting its expected count and localized output name.
            reason = job.Running ? T("smelt.busy") : F("smelt.pending_first", job.Record.Expected, Name(job.Record.Output));
            return false;
        }
        var smelter = ResolveSmelter(kilnKey);
        if (smelter == null)
        {
            reason = ReasonText(SmeltReason.NoSmelter);
            return false;
        }
        if (!PrivateArea.CheckAccess(smelter.transform.position, 0f, false, false))
        {
            reason = ReasonText(SmeltReason.SmelterForbidden);
            return false;
        }
        var spec = SpecOf(smelter);
        var feedPlan = CharcoalRules.PlanFeed(spec, ObserveOnly(smelter), input, Math.Min(units, 40),
            EconomyInventory.Count(body.GetInventory(), input), Protect(input));
        if (!feedPlan.Ok)
        {
            // The refusal text here is the enum name, not a localized sentence.
            reason = feedPlan.Refusal.ToString();
            return false;
        }
        if (!Begin(smelter, input, spec.OutputOf(input), feedPlan.Units, out reason))
        {
            return false;
        }
        // Ties the detach to this new record's Id, so DetachAfterCommit ignores commits from any
        // other job.
        detachAfterLoad = true;
        detachJobId = record!.Id;
        return true;
    }
    /// <summary>
    /// Resumes a suspended job with output still expected, using the current network time, then
    /// stamps the last command and saves it. If the save fails, the job is interrupted again with
    /// NotSaved, so it never runs unsaved.
    /// </summary>
    internal bool ResumeKilnJob(out string reason)
    {
        reason = "";
        if (!CommanderGate() || !EnsureLoaded())
        {
            reason = T("smelt.not_ready");
            return false;
        }
        if (record is { Pending: not null })
        {
            // A pending journal entry gets one recovery attempt; if it is still pending, resuming
            // is refused.
            TryRecover();
            if (record is { Pending: not null })
            {
                reason = ReasonText(SmeltReason.JournalHeld);
                return false;
            }
        }
        if (job == null || job.Record.Phase != SmeltPhase.Suspended || job.Record.Expected <= 0 ||
            !job.Resume(ZNet.instance.GetTimeSeconds()))
        {
            reason = job != null && job.Running ? T("smelt.busy") : T("smelt.none_to_resume");
            return false;
        }
        // Copies the companion's "lc_last_command" value into the record before the save.
        job.Record.Command = view.GetZDO().GetLong("lc_last_command", 0L);
        if (!SaveRecord(job.Record))
        {
            job.Interrupt(SmeltReason.NotSaved);
            reason = ReasonText(SmeltReason.NotSaved);
            return false;
        }
        concludedReported = false;
        navigationReset = true;
        return true;
    }
    /// <summary>
    /// Runs after a commit: for the kiln job flagged by BeginKilnFeed, it clears the flag,
    /// interrupts the job with Command and writes the localized detach note. The flag is cleared
    /// first, so this happens at most once per feed.
    /// </summary>
    private void DetachAfterCommit(SmeltJob j, SmeltRecord r)
    {
        if (!detachAfterLoad || r.Id != detachJobId)
        {
            return;
        }
        detachAfterLoad = false;
        j.Interrupt(SmeltReason.Command);
        r.Note = CompanionLocalization.Text("charcoal.detached",
            "Дрова в печи; она горит сама, а я занят другим.",
            "The wood is in the kiln; it burns on its own and I do other work.");
        concludedReported = true;
        CompanionDiagnostics.Record(body, "charcoal-detached", "loaded=" + r.Loaded + "; expected=" + r.Expected);
    }
    private const float FuelFeedSeconds = 240f;
    private const Pathfinding.AgentType NavAgent = Pathfinding.AgentType.HumanoidNoSwim;
    private const float RouteTtl = 0.6f;
    private const float MachineStandMeters = 1.4f;
    private const float MachineLegacyStop = 1.6f;
    private const float MachineSightUp = 0.2f;
    private const int MaximumFreshStandSearchesPerFrame = 3;
    private int standSearches;
    private WorkApproachBook approach = null!;
    /// <summary>
    /// True while any one of a smelt job, a fuel feed or station processing is running.
    /// </summary>
    public bool Active => (job is { Running: true }) || FuelFeedActive || StationProcessingActive;
    public bool PersistenceError => stateFailed;
    public string LastResult => lastResult;
    /// <summary>
    /// The companion's death must be retained while a decode has failed, a journal entry is still
    /// pending, or processing needs it.
    /// </summary>
    public bool RequiresRetainedDeath => stateFailed || record is { Pending: not null } || ProcessingRequiresRetainedDeath();
    internal SmeltRecord? CurrentRecord => record;
    /// <summary>
    /// Caches the sibling components that every other method dereferences, and creates the helper
    /// world bound to this instance.
    /// </summary>
    private void Awake()
    {
        body = GetComponent<CompanionHumanoid>();
        view = GetComponent<ZNetView>();
        world = new SmelterWorld(this);
    }
    /// <summary>
    /// Looks up both language variants of a text key; an unknown key is returned unchanged as its
    /// own text.
    /// </summary>
    private static string T(string key) =>
        SmeltTexts.TryGet(key, out var entry) ? CompanionLocalization.Text(key, entry.Ru, entry.En) : key;
    /// <summary>
    /// Formats with the invariant culture; a pattern that does not match its arguments is returned
    /// unformatted instead of throwing.
    /// </summary>
    private static string F(string key, params object?[] args)
    {
        string pattern = T(key);
        try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, pattern, args); }
        catch (FormatException) { return pattern; }
    }
    /// <summary>
    /// Resolves a display name, first as an item's localized name and then as a station's name. If
    /// both fail or throw, the prefab string itself is returned.
    /// </summary>
    internal static string Name(string prefab)
    {
        try
        {
            var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            if (item != null && Localization.instance != null)
            {
                return Localization.instance.Localize(item.m_itemData.m_shared.m_name);
            }
            // A station (the charcoal kiln) is no item: its own name.
            var machine = ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<Smelter>();
            if (machine != null) return MachineName(machine);
        }
        catch (Exception)
        {
        }
        return prefab;
    }
    /// <summary>
    /// Prefers the localized m_name; an empty name falls back to the prefab name, and a destroyed
    /// smelter gives an empty string.
    /// </summary>
    private static string MachineName(Smelter smelter)
    {
        try
        {
            if (smelter && Localization.instance != null && smelter.m_name.Length > 0)
            {
                return Localization.instance.Localize(smelter.m_name);
            }
        }
        catch (Exception)
        {
        }
        return smelter ? Utils.GetPrefabName(smelter.gameObject) : "";
    }
    private static string ReasonText(SmeltReason reason) => T(SmeltTexts.ReasonKey(reason));
    /// <summary>
    /// Allows commands only when this peer owns a valid view, and the body is ready, error-free and
    /// alive, unless deathRecovery is set. There must also be no peer connections, and the local
    /// player must be alive and must be the companion's commander.
    /// </summary>
    private bool CommanderGate()
    {
        return view != null && view.IsValid() && view.IsOwner() && body.StateReady &&
            (deathRecovery || !body.IsDead()) &&
            !body.PersistenceError && !body.Survival.Failed && ZNet.instance != null &&
            ZNet.instance.GetPeerConnections() == 0 && Player.m_localPlayer != null &&
            !Player.m_localPlayer.IsDead() && Player.m_localPlayer.GetPlayerID() == body.Commander;
    }
    /// <summary>
    /// Adds to the gate that the acting player is the local player and that the companion can be
    /// reached locally, unless continuation is set.
    /// </summary>
    private bool Authorized(Player player) =>
        CommanderGate() && player != null && player == Player.m_localPlayer && (continuation || body.CanInteractLocally());
    /// <summary>
    /// Loads the saved record at most once per ownership period; it returns false when not owner,
    /// when identity is missing, or after a decode failure.
    /// </summary>
    private bool EnsureLoaded()
    {
        if (view == null || !view.IsValid() || ZNet.instance == null)
        {
            return false;
        }
        if (!view.IsOwner())
        {
            wasOwner = false;
            return false;
        }
        // On gaining ownership, cached state is dropped, so state written by a previous owner is
        // read again.
        if (!wasOwner)
        {
            wasOwner = true;
            stateLoaded = false;
            record = null;
            job = null;
            stateFailed = false;
            stateError = "";
        }
        if (stateLoaded)
        {
            return !stateFailed;
        }
        long world = ZNet.instance.GetWorldUID();
        string id = view.GetZDO().GetString("lc_id", "");
        if (world == 0L || id.Length == 0)
        {
            return false;
        }
        // Marked as loaded before decoding, so a failed decode stays failed instead of being
        // retried.
        stateLoaded = true;
        if (!SmeltRecordCodec.TryLoad(view.GetZDO().GetByteArray("lc_smelt_v1", null), world, id, out SmeltRecord? loaded, out string error))
        {
            stateFailed = true;
            stateError = error;
            return false;
        }
        record = loaded;
        if (record != null)
        {
            job = new SmeltJob(record);
            // A record still marked Running after load is interrupted with Reloaded, given a note
            // and saved straight away.
            if (record.Running)
            {
                job.Interrupt(SmeltReason.Reloaded);
                record.Note = ReasonText(SmeltReason.Reloaded);
                SaveRecord(record);
            }
        }
        return true;
    }
    /// <summary>
    /// Counts a save as done only when the bytes read back from the ZDO exactly equal the encoded
    /// bytes. Dirty is cleared only when the saved value is the job's own record, and any exception
    /// yields false.
    /// </summary>
    private bool SaveRecordInternal(SmeltRecord value)
    {
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return false;
        }
        try
        {
            byte[] encoded = SmeltRecordCodec.Encode(value);
            view.GetZDO().Set("lc_smelt_v1", encoded);
            byte[]? roundTrip = view.GetZDO().GetByteArray("lc_smelt_v1", null);
            if (roundTrip == null || !roundTrip.AsSpan().SequenceEqual(encoded))
            {
                return false;
            }
            if (job != null && ReferenceEquals(job.Record, value))
            {
                job.Dirty = false;
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
    /// <summary>
    /// The explicit interface method and the private SaveRecord both delegate here, so every save
    /// follows the same checked path.
    /// </summary>
    bool ISmeltPort.SaveRecord(SmeltRecord value)
    {
        return SaveRecordInternal(value);
    }
    private bool SaveRecord(SmeltRecord value)
    {
        return SaveRecordInternal(value);
    }
    private static ZNetView? ViewOf(Smelter smelter)
    {
        var found = smelter.GetComponent<ZNetView>();
        if (found == null)
        {
            found = smelter.GetComponentInParent<ZNetView>();
        }
        // Normalizes a destroyed Unity object, which compares equal to null, into a real null.
        return found == null ? null : found;
    }
    /// <summary>
    /// Builds a machine's spec from its component and caches it by prefab name. Conversions are
    /// read only when the list has at most 128 entries, and entries missing either end are skipped.
    /// </summary>
    private SmelterSpec SpecOf(Smelter smelter)
    {
        string prefab = Utils.GetPrefabName(smelter.gameObject);
        if (specs.TryGetValue(prefab, out var existing))
        {
            return existing;
        }
        var spec = new SmelterSpec
        {
            Prefab = prefab,
            FuelItem = smelter.m_fuelItem ? smelter.m_fuelItem.gameObject.name : "",
            MaxOre = smelter.m_maxOre,
            MaxFuel = smelter.m_maxFuel,
            FuelPerProduct = smelter.m_fuelPerProduct,
            SecPerProduct = smelter.m_secPerProduct,
            RequiresRoof = smelter.m_requiresRoof,
            SpawnStack = smelter.m_spawnStack,
            PoweredByWind = smelter.m_windmill,
        };
        if (smelter.m_conversion != null && smelter.m_conversion.Count <= 128)
        {
            foreach (var conversion in smelter.m_conversion)
            {
                if (conversion != null && conversion.m_from && conversion.m_to)
                {
                    spec.Conversions.Add(new KeyValuePair<string, string>(
                        conversion.m_from.gameObject.name, conversion.m_to.gameObject.name));
                }
            }
        }
        // Once 32 prefabs are cached, specs for new prefabs are rebuilt on every call instead of
        // being stored.
        if (specs.Count < 32)
        {
            specs[prefab] = spec;
        }
        return spec;
    }
    /// <summary>
    /// Collects unique smelters from pieces within radius, sorted by squared distance from this
    /// companion, nearest first; the shared pieceScan list is emptied before and after use.
    /// </summary>
    private List<Smelter> NearbySmelters(float radius)
    {
        var result = new List<Smelter>();
        var seen = new HashSet<int>();
        pieceScan.Clear();
        PieceScanShare.InRadius(transform.position, radius, pieceScan);
        try
        {
            for (int i = 0; i < pieceScan.Count; i++)
            {
                var smelter = pieceScan[i] ? pieceScan[i].GetComponent<Smelter>() : null;
                if (smelter && seen.Add(smelter.GetInstanceID()))
                {
                    result.Add(smelter);
                }
            }
        }
        finally
        {
            pieceScan.Clear();
        }
        var origin = transform.position;
        result.Sort((a, b) => ((a.transform.position - origin).sqrMagnitude)
            .CompareTo((b.transform.position - origin).sqrMagnitude));
        return result;
    }
    /// <summary>
    /// Parses a "user:id" key as written by KeyOf, for example "123:45" becoming ZDOID(123, 45). A
    /// missing colon, an empty user part or non-numeric parts give null. The smelter is looked for
    /// on the instance and then in its children, including inactive ones.
    /// </summary>
    private static Smelter? ResolveSmelter(string key)
    {
        int separator = key.IndexOf(':');
        if (separator <= 0 || ZNetScene.instance == null ||
            !long.TryParse(key.Substring(0, separator), NumberStyles.Integer, CultureInfo.InvariantCulture, out long user) ||
            !uint.TryParse(key.Substring(separator + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id))
        {
            return null;
        }
        var instance = ZNetScene.instance.FindInstance(new ZDOID(user, id));
        if (!instance)
        {
            return null;
        }
        var component = instance.GetComponent<Smelter>();
        if (!component)
        {
            component = instance.GetComponentInChildren<Smelter>(true);
        }
        return component ? component : null;
    }
    private static string KeyOf(Smelter smelter)
    {
        var view = ViewOf(smelter);
        if (view == null || !view.IsValid())
        {
            return "";
        }
        var uid = view.GetZDO().m_uid;
        return uid.UserID.ToString() + ":" + uid.ID.ToString();
    }
    /// <summary>
    /// Distance is horizontal length plus any height difference beyond 2 m. Example: delta (3, 3,
    /// 4) gives 5 + 1 = 6.
    /// </summary>
    private static void Nearest(Component? part, Vector3 from, ref float best, ref Vector3 aim)
    {
        if (!part)
        {
            return;
        }
        var point = part.transform.position;
        var delta = point - from;
        float distance = new Vector2(delta.x, delta.z).magnitude + Mathf.Max(0f, Mathf.Abs(delta.y) - 2f);
        if (distance < best)
        {
            best = distance;
            aim = point;
        }
    }
    /// <summary>
    /// Aims at the nearest of the ore, wood and empty switches; when none of them exist, it aims at
    /// the machine itself and uses plain straight-line distance.
    /// </summary>
    private static Vector3 AimPoint(Smelter smelter, Vector3 from, out float distance)
    {
        distance = float.MaxValue;
        var aim = smelter.transform.position;
        Nearest(smelter.m_addOreSwitch, from, ref distance, ref aim);
        Nearest(smelter.m_addWoodSwitch, from, ref distance, ref aim);
        Nearest(smelter.m_emptyOreSwitch, from, ref distance, ref aim);
        if (distance == float.MaxValue)
        {
            distance = Vector3.Distance(from, aim);
        }
        return aim;
    }
    /// <summary>
    /// Casts from the eye to the aim raised by MachineSightUp; a clear line, or a first hit on this
    /// same smelter, counts as visible.
    /// </summary>
    private bool LineVisible(Vector3 aim, Smelter smelter)
    {
        if (!Physics.Linecast(body.m_eye.position, aim + Vector3.up * MachineSightUp, out var hit,
            LayerMask.GetMask("Default", "terrain", "piece", "static_solid")))
        {
            return true;
        }
        return hit.collider && hit.collider.GetComponentInParent<Smelter>() == smelter;
    }
    /// <summary>
    /// Reads the queued ore, fuel and spawn amount from the machine's ZDO, all zero when it has no
    /// valid view.
    /// </summary>
    private static SmelterObservation ObserveOnly(Smelter smelter)
    {
        var view = ViewOf(smelter);
        if (view == null || !view.IsValid())
        {
            return new SmelterObservation(0, 0f, 0);
        }
        var z = view.GetZDO();
        return new SmelterObservation(z.GetInt(ZDOVars.s_queued, 0), z.GetFloat(ZDOVars.s_fuel, 0f), z.GetInt(ZDOVars.s_spawnAmount, 0));
    }
    /// <summary>
    /// Caches visibility and the ward access result per machine for 0.25 s; once more than 16
    /// entries exist, the whole cache is cleared before the new one is stored.
    /// </summary>
    private (bool visible, bool roof) Senses(Smelter smelter, Vector3 aim)
    {
        int key = smelter.GetInstanceID();
        float now = Time.time;
        if (senseCache.TryGetValue(key, out var hit) && now < hit.Item1)
        {
            return (hit.Item2, hit.Item3);
        }
        var fresh = (now + 0.25f, LineVisible(aim, smelter), PrivateArea.CheckAccess(smelter.transform.position, 0f, false, false));
        if (senseCache.Count > 16)
        {
            senseCache.Clear();
        }
        senseCache[key] = fresh;
        return (fresh.Item2, fresh.Item3);
    }
    private float nextRecover;
    private float memoryRetry;
    private bool lastCheated;
    private CompanionSmelter.SmelterWorld world = null!;
    /// <summary>
    /// Lets CommanderGate pass while the body is dead.
    /// </summary>
    private bool deathRecovery;
    private int sweepJobs;
    private bool sweepNext;
    /// <summary>
    /// Lets Authorized skip the local-interaction check.
    /// </summary>
    private bool continuation;
    private CompanionSmelter.FuelFeed? feed;
    private Altarex.Valheim.LivingCompanion.Core.StationProcessingSession? processing;
    private CompanionSmelter.ProcessingPort? processingPort;
    private bool processingLoaded;
    private bool processingFailed;
    private long processingOwner;
    private float processingSaveAt;
    private float processingRecoverAt;
    private float processingWarmAt;
    private bool processingOwnExcluded;
    private bool processingMove;
    private Vector3 processingDestination;
    private float processingArmAt;
    private bool processingArmed;
    /// <summary>
    /// Tracks ownership between EnsureLoaded calls, so regaining ownership resets the loaded state.
    /// </summary>
    private bool wasOwner;
    private bool concludedPending;
    private bool navigationReset;
    private bool concludedReported;
    private bool combat;
}
