/*
 * Walks the companion to machines, surveys nearby stations for a work round, starts and ends smelt
 * rounds, and keeps station-processing state on the companion's network object. ProductRoute
 * caches a standing spot for each dropped item. ReadRound builds one StationReading per usable
 * station and picks the nearest serviceable kiln. BeginRound runs a fixed series of gates before
 * handing off to Begin or BeginMillFeed, then records the round's job id. RoundReceived merges
 * progress from the job and the fuel feed. LoadProcessing must succeed before processing state is
 * read; it reloads whenever the ZDO owner changes, and SaveProcessing reads every write back to
 * check it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
  public sealed partial class CompanionSmelter : MonoBehaviour, ISmeltPort
  {
    /// <summary>
    /// High-water mark of units received this round: RoundReceived only raises it through Math.Max,
    /// and NewRound or ForgetRound set it back to zero.
    /// </summary>
    private int roundReceived;

    /// <summary>
    /// Finds a spot to stand near a dropped item, keyed by the item's instance id and reused until
    /// Until passes. Each frame allows three fresh searches; the fourth and later calls in the same
    /// frame get the drop's own position marked Ready, with Until 0 and no cache entry, so a later
    /// frame searches again.
    /// </summary>
    private RouteReading ProductRoute(ItemDrop drop)
    {
      int id = drop.GetInstanceID();
      float now = Time.time;
      if (routeCache.TryGetValue(id, out RouteReading cached) && now < cached.Until)
        return cached;
      Vector3 at = drop.transform.position, me = body.transform.position;
      // The search budget counts per frame, so the counter resets whenever the frame number
      // changes.
      if (standFrame != Time.frameCount) { standFrame = Time.frameCount; standSearches = 0; }
      if (standSearches >= 3)
        return new RouteReading { Until = 0f, Ready = true, Stand = at };
      standSearches++;
      RouteReading reading = new RouteReading { Until = now + RouteTtl, Ready = false, Stand = at };
      // Candidate coordinates are written into the standX/standZ buffers; only the first count
      // entries are valid.
      int count = SmeltRules.StandCandidates(
        at.x, at.z, me.x, me.z, 0.9f, standX, standZ);
      bool keptFallback = false;
      int mask = SolidMask;
      for (int i = 0; i < count; i++)
      {
        // Drops candidates with no ground or whose ground is more than 1.2 units above or below
        // the item.
        if (!GroundAt(standX[i], standZ[i], at.y, out float y)
          || Mathf.Abs(y - at.y) > 1.2f) continue;
        Vector3 stand = new Vector3(standX[i], y, standZ[i]);
        // A capsule of radius 0.3 from 0.5 to 1.5 above the ground must be free of solid geometry,
        // otherwise the body would not fit there.
        if (Physics.CheckCapsule(stand + Vector3.up * 0.5f,
          stand + Vector3.up * 1.5f, 0.3f, mask, QueryTriggerInteraction.Ignore)) continue;
        // The first clear spot is kept as a fallback, so an unreachable result still points
        // somewhere sensible with Ready false.
        if (!keptFallback) { keptFallback = true; reading.Stand = stand; }
        if (RouteTo(stand))
        {
          reading.Stand = stand;
          reading.Ready = true;
          break;
        }
      }
      // Once more than 24 items are cached, the whole cache is cleared rather than trimmed, which
      // bounds its size.
      if (routeCache.Count > 24) routeCache.Clear();
      routeCache[id] = reading;
      return reading;
    }

    /// <summary>
    /// With no owned work target, returns Walk toward StableAim at the legacy stop distance;
    /// otherwise the approach book decides and overwrites all three outputs.
    /// </summary>
    private WorkApproachVerdict MachineGoal(
      Smelter smelter, bool enforce, out Vector3 destination, out float stop, out string note)
    {
      destination = StableAim(smelter);
      stop = MachineLegacyStop;
      note = "";
      if (!MachineTarget(smelter, out WorkTarget owned))
        return WorkApproachVerdict.Walk;
      approach ??= WorkApproachBook.For(body);
      return approach.Walk(owned, enforce, out destination, out stop, out note);
    }

    /// <summary>
    /// Aims at the add-ore switch first, then the add-wood switch, then the empty-ore switch, and
    /// the machine's root last.
    /// </summary>
    private static Vector3 StableAim(Smelter smelter) =>
      smelter.m_addOreSwitch != null ? smelter.m_addOreSwitch.transform.position
        : smelter.m_addWoodSwitch != null ? smelter.m_addWoodSwitch.transform.position
        : smelter.m_emptyOreSwitch != null ? smelter.m_emptyOreSwitch.transform.position
        : smelter.transform.position;

    /// <summary>
    /// Asks the pathfinder whether a path exists from the body to the machine's stand point and
    /// ignores the answer; it returns early when there is no machine or no pathfinder.
    /// </summary>
    internal void WarmNavigation()
    {
      Smelter smelter = Machine();
      if (smelter == null || Pathfinding.instance == null) return;
      Vector3 goal = AimPoint(smelter, body.transform.position, out _);
      Pathfinding.instance.HavePath(
        body.transform.position,
        MachineStand(goal),
        Pathfinding.AgentType.HumanoidNoSwim);
    }

    /// <summary>
    /// True while a fuel feed runs, or while the current job is running and carries this round's
    /// id.
    /// </summary>
    internal bool RoundJobActive =>
      FuelFeedActive
      || (roundJob.Length > 0 && job != null && job.Running && job.Record.Id == roundJob);

    internal int RoundReceived
    {
      get
      {
        // Math.Max keeps the count from dropping when the job or the feed reports less, for
        // example after either is replaced.
        if (job != null && roundJob.Length > 0 && job.Record.Id == roundJob)
          roundReceived = Math.Max(roundReceived, job.Record.Received);
        if (feed != null) roundReceived = Math.Max(roundReceived, feed.Loaded);
        return roundReceived;
      }
    }
    internal string RoundOutput => roundOutput;
    internal string RoundJobId => roundJob;
    internal int RoundResting { get; private set; }

    /// <summary>
    /// Fills stations with every keyed smelter within radius of home, serviceable or not. It also
    /// reports the nearest serviceable kiln and how much ore it can still take: MaxOre 25 with 10
    /// queued gives kilnFree 15, and the result never goes below 0. RoundResting counts stations
    /// the approach book told it to skip.
    /// </summary>
    internal void ReadRound(Vector3 home, float radius, Func<string, int> supply,
      List<StationReading> stations, out string kilnKey, out int kilnFree,
      Func<string, bool> depositFor = null)
    {
      kilnKey = "";
      kilnFree = 0;
      float nearest = float.MaxValue;
      RoundResting = 0;
      int reserve = AutoWorkSettings.MillSeedReserve;
      // The search is padded by 8 units; the exact distance check against home below keeps only
      // machines within radius.
      foreach (Smelter smelter in NearbySmelters(radius + 8f))
      {
        SmelterSpec spec = SpecOf(smelter);
        bool hotTub = BaseUpkeepRules.IsHotTub(spec);
        bool mill = BaseUpkeepRules.IsWindMill(spec);
        // Hot tubs are kept even when their spec is invalid, but only if the HotTub setting is on.
        if (!spec.Valid && !hotTub) continue;
        if (hotTub && !AutoWorkSettings.HotTub) continue;
        ZNetView smelterView = ViewOf(smelter);
        if (smelterView == null || !smelterView.IsValid()) continue;
        float distance = Vector3.Distance(
          smelter.transform.position, home);
        if (distance > radius) continue;
        SmelterObservation observation = ObserveOnly(smelter);
        // Machines that need no roof count as covered; the others need a roof check point that is
        // under a roof.
        bool covered = !smelter.m_requiresRoof ||(smelter.m_roofCheckPoint
          && Cover.IsUnderRoof(smelter.m_roofCheckPoint.position));
        bool blockedExit = smelter.m_smokeSpawner != null
          && smelter.m_smokeSpawner.IsBlocked();
        // Serviceable needs all of these: ownership of the network object, build access, cover, a
        // smoke exit that is not blocked, and a supported spec (hot tubs and mills pass without
        // one).
        bool serviceable = smelterView.IsOwner()
          && PrivateArea.CheckAccess(smelter.transform.position, 0f, false, false)
          && (covered && !blockedExit) && (spec.Supported || hotTub || mill);
        // Hot tubs and mills are only serviced when the commander built them, and mills are also
        // skipped when their sails are covered.
        if (serviceable && (hotTub || mill) && !BuiltByCommander(smelter))
          serviceable = false;
        if (serviceable && mill && BaseUpkeepRules.SailsCovered(SailCover(smelter)))
          serviceable = false;
        // Skipped targets still appear in the list but are marked unserviceable and counted as
        // resting.
        if (serviceable && WorkApproachBook.TargetSkipped(
          body, smelterView.GetZDO().m_uid))
        {
          serviceable = false;
          RoundResting++;
        }
        string key = KeyOf(smelter);
        // Stations without a key are left out entirely, even if they were already counted as
        // resting.
        if (key.Length == 0) continue;
        StationReading reading = new StationReading
        {
          Key = key,
          Spec = spec,
          Obs = observation,
          Serviceable = serviceable,
          Distance = distance,
          Active = hotTub && smelter.IsActive()
        };
        // If an input appears twice, the first conversion wins. Negative supply is clamped to 0,
        // and seed crops keep the mill seed reserve back.
        foreach (KeyValuePair<string, string> conversion in spec.Conversions)
        {
          if (reading.Inputs.ContainsKey(conversion.Key)) continue;
          int stock = Math.Max(0, supply(conversion.Key));
          reading.Inputs[conversion.Key] = BaseUpkeepRules.IsSeedCrop(conversion.Key)
            ? BaseUpkeepRules.SpendableSeed(stock, reserve) : stock;
        }
        reading.FuelAvailable = spec.UsesFuel ? Math.Max(0, supply(spec.FuelItem)) : 0;
        // For mills, counts product lying near the machine and asks depositFor whether a chest
        // takes that product.
        if (mill)
        {
          string product = BaseUpkeepRules.MillProduct(spec);
          reading.Lying = product.Length > 0
            ? CountLying(smelter, product) : 0;
          reading.OutputChest = product.Length > 0 && depositFor != null
            && depositFor(product);
        }
        stations.Add(reading);
        // The strict comparison means the first kiln found wins when two are the same distance
        // away.
        if (!serviceable || !BaseUpkeepRules.IsKiln(spec)
          || distance >= nearest) continue;
        nearest = distance;
        kilnKey = key;
        kilnFree = Math.Max(0, spec.MaxOre - observation.Queued);
      }
    }

    /// <summary>
    /// Returns the cover fraction at the windmill propeller, or NaN when there is no windmill or
    /// propeller or the cover query throws.
    /// </summary>
    private static float SailCover(Smelter smelter)
    {
      try
      {
        Windmill turbine = smelter.m_windmill;
        if (turbine == null || turbine.m_propeller == null) return float.NaN;
        Cover.GetCoverForPoint(
          turbine.m_propeller.position, out float fraction, out _, 0.5f);
        return fraction;
      }
      catch (Exception)
      {
        return float.NaN;
      }
    }

    /// <summary>
    /// Clears the round's fields but keeps a feed that is not finished yet.
    /// </summary>
    private void NewRound()
    {
      roundJob = "";
      roundReceived = 0;
      roundOutput = "";
      LastFeedUnits = -1;
      if (feed != null && feed.Done) feed = null;
    }

    /// <summary>
    /// Checks gates in order: commander and state, processing block, held journal, open job,
    /// machine found, mill branch, support, access, ore above its protected amount. Any failure
    /// sets reason and returns false. continuation stays true for the whole call and the finally
    /// block resets it on every exit.
    /// </summary>
    internal bool BeginRound(string machineKey, string ore,
      int units, out string reason)
    {
      reason = "";
      NewRound();
      // Drops any feed, even an unfinished one that NewRound kept.
      feed = null;
      continuation = true;
      try
      {
        if (!CommanderGate() || !EnsureLoaded())
        {
          reason = stateFailed
            ? EconomyLiveText.Format("eco.smelt.state_damaged", stateError)
            : T("smelt.not_ready");
          return false;
        }
        if (LoadProcessing() && StationProcessingRules.Blocks(processing?.Record))
        {
          reason = ProcessingBlockedText();
          return false;
        }
        if (record != null && record.Pending != null)
        {
          reason = ReasonText(SmeltReason.JournalHeld);
          return false;
        }
        if (job != null && job.Record.Open)
        {
          OpenJobBlocks(out reason);
          return false;
        }
        Smelter smelter = ResolveSmelter(machineKey);
        if (smelter == null)
        {
          reason = ReasonText(SmeltReason.NoSmelter);
          return false;
        }
        SmelterSpec spec = SpecOf(smelter);
        // Windmills branch off to the mill feed before the smelter support checks below.
        if (BaseUpkeepRules.IsWindMill(spec))
          return BeginMillFeed(smelter, spec, ore, units, out reason);
        if (!spec.Supported || BaseUpkeepRules.IsKiln(spec)
          || !spec.Converts(ore))
        {
          reason = ReasonText(SmeltReason.SmelterUnsupported);
          return false;
        }
        if (!PrivateArea.CheckAccess(smelter.transform.position, 0f, false, false))
        {
          reason = ReasonText(SmeltReason.SmelterForbidden);
          return false;
        }
        int stock = EconomyInventory.Count(body.GetInventory(), ore);
        int protect = Protect(ore);
        if (stock - protect <= 0)
        {
          reason = F("smelt.no_ore", Name(ore));
          return false;
        }
        // Asks for at least 1 and at most 40 units. For example, units 100, stock 30 and protect 5
        // give min(100, 25, 40) = 25.
        int requested = Math.Max(1, Math.Min(Math.Min(units, stock - protect), 40));
        SmelterFacts facts = FactsOf(smelter);
        string fuel = spec.UsesFuel ? spec.FuelItem : "";
        // Fuel stock and its protected amount are only counted when the machine burns fuel;
        // otherwise both are passed as 0.
        SmeltLoadPlan plan = SmeltRules.PlanLoad(
          spec, facts.Obs, ore, requested, stock, protect,
          fuel.Length > 0
            ? EconomyInventory.Count(body.GetInventory(), fuel) : 0,
          fuel.Length > 0 ? Protect(fuel) : 0, 4, 420f);
        if (!plan.Ok)
        {
          // The refusal text gets a capital first letter and a closing period.
          reason = char.ToUpperInvariant(ReasonText(plan.Refusal)[0])
            + ReasonText(plan.Refusal).Substring(1) + ".";
          return false;
        }
        if (!Begin(smelter, ore, spec.OutputOf(ore), requested, out reason))
          return false;
        // The round takes the id of record as Begin left it and starts counting from zero.
        roundJob = record.Id;
        roundReceived = 0;
        roundOutput = spec.OutputOf(ore);
        CompanionDiagnostics.Record(body, "smelt-round",
          "started: machine=" + spec.Prefab + "; ore=" + ore
          + "; requested=" + requested + "; planned ore="
          + plan.Ore + "; fuel=" + plan.Fuel);
        return true;
      }
      finally
      {
        continuation = false;
      }
    }

    /// <summary>
    /// Saves the latest received count before ending the fuel feed or aborting the chained job.
    /// </summary>
    internal void EndRoundJob(string why)
    {
      if (!RoundJobActive) return;
      roundReceived = RoundReceived;
      if (FuelFeedActive)
        EndFuelFeed(why);
      else
        AbortForChain(why);
    }

    /// <summary>
    /// Ends an unfinished fuel feed with a reason, then clears every round field, including the
    /// received count.
    /// </summary>
    internal void ForgetRound()
    {
      if (job != null && roundJob.Length > 0 && job.Record.Id == roundJob)
        roundReceived = job.Record.Received;
      if (feed != null)
      {
        roundReceived = Math.Max(roundReceived, feed.Loaded);
        if (!feed.Done) EndFuelFeed("the round was forgotten");
        feed = null;
      }
      roundJob = "";
      roundReceived = 0;
      roundOutput = "";
    }

    public bool StationProcessingActive => processing?.Record.Active ?? false;

    /// <summary>
    /// Campaign ownership needs the record to be both a campaign and active.
    /// </summary>
    public bool StationProcessingCampaignOwned =>
      (processing?.Record.Campaign ?? false) && processing.Record.Active;

    public bool StationProcessingHeld => processingFailed || processing?.Record.Held == true;

    public StationProcessingRecord StationProcessingSnapshot => processing?.Record;

    /// <summary>
    /// True when some smelter prefab other than the charcoal kiln has a valid conversion that
    /// produces output. Text that fails StationProcessingRules.Text with limit 128 is rejected
    /// first.
    /// </summary>
    internal static bool RecognizesProcessingOutput(string output)
    {
      if (ZNetScene.instance == null || !StationProcessingRules.Text(output, 128)) return false;
      foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
      {
        if (!prefab) continue;
        Smelter machine = prefab.GetComponent<Smelter>();
        if (!machine || Utils.GetPrefabName(prefab) == "charcoal_kiln") continue;
        SmelterSpec spec = ProcessingSpec(machine);
        if (spec.Valid && spec.Conversions.Any(c => c.Value == output)) return true;
      }
      return false;
    }

    /// <summary>
    /// Runs one step of DriveProcessing with false and throws away all of its outputs.
    /// </summary>
    internal void AdvanceProcessingCampaign(float dt)
    {
      DriveProcessing(dt, false, out _, out _, out _, out _);
    }

    /// <summary>
    /// A failed store always keeps the death, and a held session keeps it unless its own exclusion
    /// is set. Before the session has loaded, it decodes the stored blob directly, and a decode
    /// error also keeps the death.
    /// </summary>
    private bool ProcessingRequiresRetainedDeath()
    {
      if (processingFailed) return true;
      if (processing?.Record.Held == true) return !processingOwnExcluded;
      if (processingLoaded || view == null || !view.IsValid()
        || !view.IsOwner() || ZNet.instance == null) return false;
      byte[] blob = view.GetZDO().GetByteArray("lc_station_processing_v1");
      if (blob == null) return false;
      try
      {
        return StationProcessingCodec.Decode(
          blob, ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id", "")).Held;
      }
      catch (Exception)
      {
        return true;
      }
    }

    private static string ProcessingText(string key) => StationProcessingTranslationDefaults.Text(key);

    /// <summary>
    /// Needs a valid view that this client owns, a running network and a ready body. A change of
    /// owner drops the cached session so the new owner reloads it. Loading happens once per owner:
    /// a missing blob counts as success with no session, and a decode error marks the store failed.
    /// </summary>
    private bool LoadProcessing()
    {
      if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null
        || !body.StateReady) return false;
      long owner = view.GetZDO().GetOwner();
      if (processingOwner != owner)
      {
        processingOwner = owner;
        processingLoaded = false;
        processing = null;
        processingFailed = false;
        processingPort = null;
      }
      if (processingLoaded) return !processingFailed;
      processingLoaded = true;
      processingPort = new ProcessingPort(this);
      byte[] blob = view.GetZDO().GetByteArray("lc_station_processing_v1");
      if (blob == null) return true;
      try
      {
        StationProcessingRecord decoded = StationProcessingCodec.Decode(
          blob, ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id", ""));
        processing = new StationProcessingSession(decoded);
        // Only active records are reattached to the port when loaded.
        if (decoded.Active) processing.Reload(processingPort);
        return !processingFailed;
      }
      catch (Exception)
      {
        processingFailed = true;
        return false;
      }
    }

    /// <summary>
    /// Encodes the record, writes it, then reads it back and compares the bytes. A mismatch or
    /// exception sets processingFailed, so LoadProcessing returns false until the owner changes.
    /// </summary>
    private bool SaveProcessing(StationProcessingRecord state)
    {
      if (view == null || !view.IsValid() || !view.IsOwner()) return false;
      try
      {
        byte[] blob = StationProcessingCodec.Encode(state);
        view.GetZDO().Set("lc_station_processing_v1", blob);
        bool verified = (view.GetZDO().GetByteArray("lc_station_processing_v1") ?? Array.Empty<byte>()).AsSpan().SequenceEqual(blob);
        if (!verified) processingFailed = true;
        return verified;
      }
      catch (Exception)
      {
        processingFailed = true;
        return false;
      }
    }

    /// <summary>
    /// Only runs for records written by the current commander, and at most every 2 seconds once the
    /// gates pass. During death recovery only held records go on to smelt recovery. Otherwise it
    /// first settles pending economy transfers, reconciles transfers and pickups, and settles
    /// terminal records.
    /// </summary>
    private void RecoverProcessing()
    {
      if (Time.time < processingRecoverAt || !LoadProcessing() || processing == null
        || processingPort == null || !CommanderGate() || processing.Record.Smelt.Author != body.Commander) return;
      processingRecoverAt = Time.time + 2f;
      StationProcessingRecord record = processing.Record;
      CompanionEconomy economy = GetComponent<CompanionEconomy>();
      if (deathRecovery)
      {
        if (!record.Held) return;
      }
      else
      {
        if (record.Transfer.Length > 0 && economy != null && economy.StationProcessingRead(record).Pending) economy.Evaluate(0f, out _, out _);
        if (!record.Held) return;
        if (record.Transfer.Length > 0 && !record.Active) processing.ReconcileTransfer(processingPort);
        if (record.PendingPickup.Length > 0) processing.ReconcilePickup(processingPort);
        if (record.Terminal && processing.Settle(processingPort))
          CompanionDiagnostics.Record(body, "station-settled", "receipts="
            + record.Receipts.Count + "; received="
            + record.Smelt.Received + "; delivered=" + record.Delivered);
      }
      if (record.Smelt.Pending == null) return;
      Smelter machine = ResolveSmelter(processing.Record.Smelt.SmelterKey);
      if (machine == null) return;
      SmelterSpec spec = ProcessingSpec(machine);
      if (!StationProcessingRules.Supports(
        spec, processing.Record.Smelt.Ore, processing.Record.Smelt.Output)) return;
      SmeltLoader.RecoverOutcome outcome = SmeltLoader.Recover(
        processingPort, processing.Record.Smelt,
        StationProcessingRules.TransactionSpec(spec));
      // Ore or fuel found during recovery marks the load unverified. A record that is not held but
      // has loaded items resumes in the Wait phase, and the record is then saved.
      if (outcome.Resolved && (outcome.Ore > 0 || outcome.Fuel > 0))
        processing.Record.UnverifiedLoad = true;
      if (!processing.Record.Held && processing.Record.Smelt.Loaded > 0)
        processing.Record.ResumePhase = StationProcessingPhase.Wait;
      SaveProcessing(processing.Record);
    }

    /// <summary>
    /// Copies the machine's settings into a spec. It adds no conversions when the list is missing
    /// or longer than 128, and returns a blank SmelterSpec if any conversion is null or has no
    /// input or output.
    /// </summary>
    private static SmelterSpec ProcessingSpec(Smelter machine)
    {
      SmelterSpec spec = new SmelterSpec
      {
        Prefab = Utils.GetPrefabName(machine.gameObject),
        FuelItem = machine.m_fuelItem ? machine.m_fuelItem.gameObject.name : "",
        MaxOre = machine.m_maxOre, MaxFuel = machine.m_maxFuel,
        FuelPerProduct = machine.m_fuelPerProduct, SecPerProduct = machine.m_secPerProduct,
        RequiresRoof = machine.m_requiresRoof, SpawnStack = machine.m_spawnStack,
        PoweredByWind = machine.m_windmill
      };
      if (machine.m_conversion == null || machine.m_conversion.Count > 128) return spec;
      foreach (Smelter.ItemConversion conversion in machine.m_conversion)
      {
        if (conversion == null || !conversion.m_from || !conversion.m_to) return new SmelterSpec();
        spec.Conversions.Add(new KeyValuePair<string, string>(
          conversion.m_from.gameObject.name, conversion.m_to.gameObject.name));
      }
      return spec;
    }
  }
}
