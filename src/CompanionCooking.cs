/*
 * Runs a cooking job for a companion NPC: it puts one raw unit at a time on a cooking rack or
 * oven, waits, releases the cooked unit and picks it up into the pack, and keeps a ledger (a
 * CookingRecord encoded in the NPC's ZDO under "lc_cooking_v1") of every step. TryBegin,
 * TryBeginOrder and TryBeginAutonomous go through TryBeginOwned, which picks the nearest
 * admissible station and saves a new Running record. Advance and DriveExplicit then call
 * AdvanceOwned, which gathers CookingFacts, asks the job for the next step, and performs native
 * Load/Refuel/Release/Pickup through CookingExecutionDriver and the NativeOperations adapter.
 * Before each mutation, Prepare saves a pending operation; afterwards, SaveReceipt acknowledges it
 * or holds the job. Update calls RecoverHeld once per second to settle a pending operation left by
 * an interruption. The job, the loaded/failed/opHold flags and the walk target are shared across
 * all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Awake takes the CompanionHumanoid and ZNetView from the same GameObject. Every other cooperating
/// component (economy, AI, base keeper, smelter, brewing and so on) is looked up with GetComponent
/// at the point of use and may be absent.
/// </summary>
public sealed class CompanionCooking : MonoBehaviour
{
    /// <summary>
    /// Only stations whose prefab name is in this list are used: Recognizes, TryResolveOutput,
    /// FoodStockOptions and TryBeginOwned all filter by it.
    /// </summary>
    private static readonly string[] RackPrefabs = { "piece_cookingstation", "piece_cookingstation_iron", "piece_oven" };
    /// <summary>
    /// Reflective handle to CookingStation's non-public IsFireLit. If it is not found, the field is
    /// null and FireSafety reports the wood as unsafe instead of guessing whether the fire is lit.
    /// </summary>
    private static readonly MethodInfo FireGetter = typeof(CookingStation).GetMethod("IsFireLit", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Reflective handle to CompanionAI's non-public "observedEnemies" count. Facts treats a null
    /// handle, a missing AI or a positive count as combat.
    /// </summary>
    private static readonly FieldInfo ThreatCounter = typeof(CompanionAI).GetField("observedEnemies", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Static, so it is shared by every instance; FoodStockOptions clears it both before the scan
    /// and in a finally block, so no piece outlives one call.
    /// </summary>
    private static readonly List<Piece> foodScan = new();
    /// <summary>
    /// Fixed 512-slot buffer for OverlapSphereNonAlloc in NearbyProducts. A completely full buffer
    /// is treated as an error, because the scan may have dropped colliders.
    /// </summary>
    private readonly Collider[] products = new Collider[512];
    /// <summary>
    /// Scratch list for FireSafety's piece scan; it is cleared before use and in finally.
    /// </summary>
    private readonly List<Piece> pieceScratch = new();
    /// <summary>
    /// Scratch list for TryBeginOwned's 32 m station scan; it is cleared before use and in finally.
    /// </summary>
    private readonly List<Piece> orderScan = new();
    /// <summary>
    /// Localized text of the most recent reason or recovery verdict. It stays empty while nothing
    /// needs reporting, and callers such as DriveExplicit show it as status.
    /// </summary>
    public string LastReason { get; private set; } = "";
    /// <summary>
    /// Job id (32 hex digits from Guid "N") of the job started through TryBeginAutonomous; it is
    /// empty when no autonomous job is tracked.
    /// </summary>
    private string autonomousJob = "";
    /// <summary>
    /// Radius around the station within which burning fireplaces are checked for spread risk and
    /// blocked smoke.
    /// </summary>
    private const float FireScanMeters = 6f;
    /// <summary>
    /// True only while a job is Running and its id equals the stored autonomous id. Once another
    /// job replaces it, this turns false even if the id is still stored.
    /// </summary>
    internal bool AutonomousJobActive => Active && this.autonomousJob.Length > 0 && job!.Record.Job == this.autonomousJob;
    /// <summary>
    /// While the autonomous job is the current job, this reads the live Received count. Otherwise
    /// it returns the value cached by ForgetAutonomous, or 0 after TryBeginAutonomous.
    /// </summary>
    internal int AutonomousReceived => job is { } active && this.autonomousJob.Length > 0 && active.Record.Job == this.autonomousJob ? active.Record.Received : this.autonomousReceived;
    /// <summary>
    /// Set by ForgetAutonomous: true when an explicit order displaced a running autonomous job,
    /// false when the job was dropped for other reasons.
    /// </summary>
    internal bool AutonomousReplaced { get; private set; }

    /// <summary>
    /// Stops tracking the autonomous job but keeps its final Received count. This does nothing when
    /// no job is tracked, so AutonomousReplaced keeps its earlier value.
    /// </summary>
    private void ForgetAutonomous(bool replaced)
    {
        if (this.autonomousJob.Length == 0) return;
        // This must run before the id is cleared, because AutonomousReceived only reads the live
        // job while autonomousJob is non-empty.
        this.autonomousReceived = AutonomousReceived;
        this.autonomousJob = "";
        AutonomousReplaced = replaced;
    }
    /// <summary>
    /// Both fields are assigned in Awake; the null-forgiving initializers only silence nullable
    /// warnings until then.
    /// </summary>
    private CompanionHumanoid body = null!;
    private ZNetView view = null!;
    /// <summary>
    /// Null until EnsureLoaded decodes a stored record or TryBeginOwned creates a new one.
    /// </summary>
    private CookingJob? job;
    /// <summary>
    /// Set once EnsureLoaded has tried to decode the ledger during the current ownership period.
    /// Losing ownership clears it, so the ledger is read again later.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Set when the ledger cannot be decoded or a save is not acknowledged. Advance then reports
    /// Unverified, and RecoverHeld refuses to run unless opHold is also set.
    /// </summary>
    private bool failed;
    /// <summary>
    /// Remembers whether this peer owned the NPC on the previous EnsureLoaded call, so that
    /// regaining ownership discards the in-memory job.
    /// </summary>
    private bool previousOwner;
    /// <summary>
    /// Set by Hold when a pending operation is still in the ledger. It lets RecoverHeld and
    /// TryBeginOwned proceed despite failed, and a successful recovery clears both flags.
    /// </summary>
    private bool opHold;
    /// <summary>
    /// AdvanceOwned does real work at most every 0.2 s of game time; calls in between return Wait.
    /// </summary>
    private float nextStep;
    /// <summary>
    /// WarmNavigation runs at most every 5 s.
    /// </summary>
    private float nextNavigation;
    /// <summary>
    /// Update calls RecoverHeld at most once per second.
    /// </summary>
    private float nextRecover;
    /// <summary>
    /// Movement request read by WantsWalk and DriveExplicit. AdvanceOwned clears it at the start of
    /// each real step, so it only stays true if that step asks to walk again.
    /// </summary>
    private bool walk;
    /// <summary>
    /// True only for the duration of DriveExplicit's AdvanceOwned call, through try/finally; Facts
    /// copies it into Combat and CombatTakeOff.
    /// </summary>
    private bool dangerTakeOff;
    /// <summary>
    /// Cached Received count of the last autonomous job; AutonomousReceived returns it once the
    /// live job is no longer that job.
    /// </summary>
    private int autonomousReceived;

    /// <summary>
    /// Walk target set by AdvanceOwned, either from its own planning or from the base keeper's fire
    /// or fuel service.
    /// </summary>
    private Vector3 destination;
    /// <summary>
    /// Arrival tolerance for destination: 0.8 m for a drop, 0.4 m for a standing point, or whatever
    /// the base keeper supplies.
    /// </summary>
    private float stopDistance;
    /// <summary>
    /// Only a Running record counts as active; Done, interrupted or failed jobs remain in job but
    /// are inactive.
    /// </summary>
    public bool Active => job is not null && job.Record.State == CookingState.Running;
    /// <summary>
    /// Uses job! because Active already proved job is not null.
    /// </summary>
    public bool ExplicitOrderActive => Active && job!.Record.ExplicitOrder;
    /// <summary>
    /// Reports whether the ledger still holds something that must not be discarded, either a
    /// pending operation or an unreadable ledger. It leans towards true whenever it cannot decide.
    /// </summary>
    public bool RequiresRetainedDeath
    {
        get
        {
            // A failed ledger or a pending operation already known in memory means yes, without
            // reading the ZDO.
            if (failed || job?.Record.Pending is not null) return true;
            // If the ledger is already loaded, the check above was complete. A non-owner cannot
            // read authoritatively, so it answers false.
            if (loaded || !view || !view.IsValid() || !view.IsOwner()) return false;
            // Peeks at the raw bytes before forcing a load. A null or empty array means there is
            // no ledger at all.
            byte[] raw = view.GetZDO().GetByteArray("lc_cooking_v1", null)!;
            if (raw is null || raw.Length == 0) return false;
            // A successful load answers by whether the decoded job has a pending operation.
            if (EnsureLoaded() && !failed) return job?.Record.Pending is not null;
            // The bytes exist but could not be loaded or verified yet, so the ledger is assumed to
            // need retaining.
            return true;
        }
    }
    /// <summary>
    /// Leaving is allowed when no retained ledger is needed and the job, if any, reports it can be
    /// replaced; with no job at all it defaults to true.
    /// </summary>
    public bool SafeToLeave => !RequiresRetainedDeath && (job?.Record.SafeToReplace ?? true);
    /// <summary>
    /// Returns a record decoded from the job's own encoding, with the same world, NPC and
    /// commander, rather than handing out job.Record itself. It returns null when there is no job
    /// or when encoding or decoding fails.
    /// </summary>
    public CookingRecord? Snapshot
    {
        get
        {
            // Triggers a lazy load only if nothing has been loaded yet, so reading Snapshot can
            // populate job from the ZDO.
            if (job is null && !loaded) EnsureLoaded();
            if (job is null) return null;
            try { return CookingRecordCodec.TryDecode(CookingRecordCodec.Encode(job.Record), job.Record.World, job.Record.Npc, job.Record.Commander, out CookingRecord snapshot) ? snapshot : null; }
            catch (Exception ex) when (ex is System.IO.IOException or ArgumentException) { return null; }
        }
    }

    private void Awake() { body = GetComponent<CompanionHumanoid>(); view = GetComponent<ZNetView>(); }

    /// <summary>
    /// On disable, a running job is marked interrupted with reason Reloaded and saved, so the
    /// persisted record is no longer Running. EnsureLoaded applies the same conversion if the
    /// component stops without reaching this point.
    /// </summary>
    private void OnDisable()
    {
        walk = false;
        EndFireService();
        if (job is not null && Active)
        {
            job.Interrupt(CookingReason.Reloaded);
            Save();
        }
    }

    /// <summary>
    /// Releases any fire-lighting or fuel-fetching task the base keeper took on for cooking; it is
    /// called whenever the job stops or movement is dropped.
    /// </summary>
    private void EndFireService() => GetComponent<CompanionBaseKeeper>()?.CancelCookingFireService();

    /// <summary>
    /// The companion acts only when this peer owns the NPC and the body is ready, alive and free of
    /// persistence or survival failures. There must be no connected peers, and the local player
    /// must be alive and be this companion's commander.
    /// </summary>
    private bool OwnerReady()
        => body && view && view.IsValid() && view.IsOwner() && body.StateReady && !body.IsDead()
           && !body.PersistenceError && !body.Survival.Failed && ZNet.instance is not null
           && ZNet.instance.GetPeerConnections() == 0 && Player.m_localPlayer is not null
           && !Player.m_localPlayer.IsDead() && Player.m_localPlayer.GetPlayerID() == body.Commander;

    /// <summary>
    /// Reads the campaign rights flags from the NPC's ZDO (0 when absent) and lets CookingRules
    /// decide together with the registration switch.
    /// </summary>
    private bool Permitted => view && view.IsValid()
                              && CookingRules.Permitted((CampaignRights)view.GetZDO().GetInt("lc_campaign_rights", 0), CookingCampaignRegistration.Enabled);

    /// <summary>
    /// Loads the ledger once per ownership period and returns whether a verified state is
    /// available. The result is false while preconditions are missing, on decode failure, or when a
    /// Running record cannot be re-saved as interrupted.
    /// </summary>
    private bool EnsureLoaded()
    {
        // Losing ownership resets loading and movement, so the next owner period starts from the
        // ZDO again.
        if (!view || !view.IsValid() || !view.IsOwner())
        {
            previousOwner = false; loaded = false; walk = false; return false;
        }

        // On the first call after gaining ownership, the in-memory job and failure flag are
        // dropped, because the ZDO may have changed under another owner.
        if (!previousOwner)
        {
            previousOwner = true; loaded = false; job = null; failed = false;
        }

        // Once loaded, the answer is cached: success unless the load or a later save failed.
        if (loaded) return !failed;
        // A zero world UID or an invalid NPC id returns false without setting loaded, so the next
        // call retries.
        if (!body.StateReady || ZNet.instance is null || ZNet.instance.GetWorldUID() == 0L || !CookingRules.Id(view.GetZDO().GetString("lc_id")))
            return false;

        // Marked loaded before decoding, so a bad ledger is reported once through failed rather
        // than decoded again on every call.
        loaded = true;
        // The decode is given this world's UID, the NPC id and the commander. A false result
        // leaves failed set and job untouched.
        if (!CookingRecordCodec.TryDecode(view.GetZDO().GetByteArray("lc_cooking_v1"), ZNet.instance.GetWorldUID(),
                view.GetZDO().GetString("lc_id"), body.Commander, out CookingRecord? record))
        {
            failed = true;
            LastReason = ReasonText(CookingReason.Unverified);
            return false;
        }

        // A successful decode with a null record means no job was stored.
        if (record is not null)
        {
            job = new CookingJob(record);
            // A record still marked Running was saved mid-job, so it is turned into a Reloaded
            // interruption and persisted before anything can act on it.
            if (record.State == CookingState.Running)
            {
                job.Interrupt(CookingReason.Reloaded);
                if (!Save()) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Writes the encoded job record to the ZDO, then reads it back and compares the bytes. A
    /// mismatch or any exception counts as a refused save.
    /// </summary>
    private bool Save()
    {
        if (job is null || !view || !view.IsValid() || !view.IsOwner()) return false;
        try
        {
            byte[] bytes = CookingRecordCodec.Encode(job.Record);
            view.GetZDO().Set("lc_cooking_v1", bytes);
            // Read-back comparison: if the ZDO does not return the same bytes just written, the
            // save is treated as not acknowledged.
            if (!EconomyRules.Same(bytes, view.GetZDO().GetByteArray("lc_cooking_v1", null)))
                throw new InvalidOperationException("Cooking ledger save was not acknowledged");
            return true;
        }
        catch (Exception ex)
        {
            // A refused save marks the ledger failed and clears opHold, so RecoverHeld stays
            // blocked until ownership changes and the ledger is reloaded.
            failed = true;
            opHold = false; walk = false;
            LastReason = ReasonText(CookingReason.Unverified);
            CompanionDiagnostics.Record(body, "cook-ledger-refused", ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// True when some listed rack prefab has a conversion producing this output whose
    /// CookingConversion is Valid. Prefabs with more than 128 conversions are skipped entirely.
    /// </summary>
    public static bool Recognizes(string? output)
    {
        if (!CookingRules.Id(output) || ZNetScene.instance is null) return false;
        foreach (string rackPrefab in RackPrefabs)
        {
            GameObject? rack = ZNetScene.instance.GetPrefab(rackPrefab);
            CookingStation? station = rack is null ? null : rack.GetComponent<CookingStation>();
            if (station is null || station.m_conversion is null || station.m_conversion.Count > 128) continue;
            foreach (CookingStation.ItemConversion conversion in station.m_conversion)
                if (conversion is not null && conversion.m_from is not null && conversion.m_to is not null &&
                    conversion.m_to.gameObject.name == output &&
                    new CookingConversion(conversion.m_from.gameObject.name, output, conversion.m_cookTime).Valid) return true;
        }
        return false;
    }

    /// <summary>
    /// Convenience overload without the options text and without a pack to consult.
    /// </summary>
    public static bool TryResolveOutput(string target, out string output, out bool ambiguous)
        => TryResolveOutput(target, out output, out ambiguous, out _, null);

    /// <summary>
    /// Builds one name row per valid conversion on every listed rack prefab (an output cooked on
    /// two racks yields two rows) and lets CookingNameResolver match the player's text. Only a
    /// Unique result sets output; otherwise ambiguous and the comma-joined options describe the
    /// failure.
    /// </summary>
    public static bool TryResolveOutput(string target, out string output, out bool ambiguous,
        out string options, Inventory? pack = null)
    {
        output = ""; ambiguous = false; options = "";
        // Blank input, text over 128 characters or a missing scene gives a plain false with no
        // options.
        if (string.IsNullOrWhiteSpace(target) || target.Length > 128 || ZNetScene.instance is null)
            return false;
        List<CookingNameRow> rows = new();
        foreach (string rackPrefab in RackPrefabs)
        {
            GameObject? rack = ZNetScene.instance.GetPrefab(rackPrefab);
            CookingStation? station = rack is null ? null : rack.GetComponent<CookingStation>();
            if (station is null || station.m_conversion is null || station.m_conversion.Count > 128) continue;
            foreach (CookingStation.ItemConversion conversion in station.m_conversion)
                if (conversion is not null && conversion.m_from is not null && conversion.m_to is not null &&
                    new CookingConversion(conversion.m_from.gameObject.name, conversion.m_to.gameObject.name,
                        conversion.m_cookTime).Valid)
                    rows.Add(new CookingNameRow(conversion.m_from.gameObject.name, DisplayName(conversion.m_from),
                        conversion.m_to.gameObject.name, DisplayName(conversion.m_to)));
        }
        // With a pack, the resolver gets a predicate that is true when the pack holds at least one
        // item of the given raw prefab.
        CookingNameResult r = CookingNameResolver.Resolve(target, rows,
            pack is null ? null : (Func<string, bool>)(raw => EconomyInventory.Count(pack, raw) > 0));
        if (r.Status == CraftNameStatus.Unique) { output = r.Output; return true; }
        ambiguous = r.Status == CraftNameStatus.Ambiguous;
        options = string.Join(", ", r.Options);
        return false;
    }

    /// <summary>
    /// Lists foods that the racks placed near home can make. It gives one option per distinct
    /// output, with one input unit each, and fills Held from the stock callback clamped to zero.
    /// The list is capped at 256 entries, and into is always cleared first.
    /// </summary>
    internal static void FoodStockOptions(Vector3 home, float radius, Func<string, int> stock,
        List<CookingFoodOption> into)
    {
        into.Clear();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foodScan.Clear();
        PieceScanShare.InRadius(home, radius, foodScan);
        try
        {
            for (int pi = 0; pi < foodScan.Count; pi++)
            {
                // The Unity truthiness check skips pieces destroyed since the scan.
                CookingStation? station = foodScan[pi] ? foodScan[pi].GetComponent<CookingStation>() : null;
                if (!station || Array.IndexOf(RackPrefabs, Utils.GetPrefabName(station.gameObject)) < 0
                    || station.m_conversion is null || station.m_conversion.Count > 128) continue;

                foreach (CookingStation.ItemConversion conversion in station.m_conversion)
                {
                    if (conversion is null || !conversion.m_from || !conversion.m_to) continue;
                    string input = conversion.m_from.gameObject.name;
                    string result = conversion.m_to.gameObject.name;
                    ItemDrop.ItemData.SharedData? shared = conversion.m_to.m_itemData?.m_shared;
                    if (shared is null) continue;
                    // An output counts as food only if health, stamina and eitr add up to more
                    // than zero, e.g. 0 + 0 + 0 is skipped. seen.Add runs last, so the first
                    // station that validly cooks an output claims it.
                    if (!new CookingConversion(input, result, conversion.m_cookTime).Valid
                        || shared.m_food + shared.m_foodStamina + shared.m_foodEitr <= 0f
                        || !seen.Add(result)) continue;
                    var option = new CookingFoodOption
                    {
                        Output = result,
                        Health = shared.m_food,
                        Stamina = shared.m_foodStamina,
                        Eitr = shared.m_foodEitr,
                        Duration = shared.m_foodBurnTime,
                        Makeable = true,
                        Held = Math.Max(0, stock(result)),
                    };
                    option.Inputs.Add(new KeyValuePair<string, int>(input, 1));
                    into.Add(option);
                    // Returning from inside try still runs the finally block, so the shared scan
                    // list is cleared even when the cap is hit.
                    if (into.Count >= 256) return;
                }
            }
        }
        finally
        {
            foodScan.Clear();
        }
    }

    /// <summary>
    /// Localized item name for a prefab; it falls back to the prefab name when the object database
    /// or the ItemDrop is missing.
    /// </summary>
    internal static string ItemName(string prefab)
    {
        GameObject? item = ObjectDB.instance is null ? null : ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop? drop = item is null ? null : item.GetComponent<ItemDrop>();
        return drop is null ? prefab : DisplayName(drop);
    }

    /// <summary>
    /// Uses the raw shared name token when Localization is not initialized yet.
    /// </summary>
    private static string DisplayName(ItemDrop item)
        => Localization.instance is null
            ? item.m_itemData.m_shared.m_name
            : Localization.instance.Localize(item.m_itemData.m_shared.m_name);

    // --- native projection and fail-closed observations ------------------------------------

    private static CookingSpec Spec(CookingStation station)
    {
        // Copies the station's native settings into a CookingSpec. RequiresRoof is always false
        // here; fuel fields stay empty or zero unless the station uses fuel; BurntItem is empty
        // when the station has no overcooked item.
        var specification = new CookingSpec
        {
            Prefab = Utils.GetPrefabName(station.gameObject),
            Slots = station.m_slots is null ? 0 : station.m_slots.Length,
            RequiresFire = station.m_requireFire,
            UsesFuel = station.m_useFuel,
            RequiresRoof = false,
            CanOvercook = station.m_canOvercookItems,
            FuelItem = station.m_useFuel && station.m_fuelItem is not null ? station.m_fuelItem.gameObject.name : "",
            MaxFuel = station.m_useFuel ? station.m_maxFuel : 0,
            SecondsPerFuel = station.m_useFuel ? station.m_secPerFuel : 0D,
            BurntItem = station.m_overCookedItem is null ? "" : station.m_overCookedItem.gameObject.name,
        };
        // Conversions are copied without the Valid check, and only when there are at most 128;
        // null entries are skipped.
        if (station.m_conversion is not null && station.m_conversion.Count <= 128)
            foreach (CookingStation.ItemConversion conversion in station.m_conversion)
                if (conversion is not null && conversion.m_from is not null && conversion.m_to is not null)
                    specification.Conversions.Add(new CookingConversion(conversion.m_from.gameObject.name,
                        conversion.m_to.gameObject.name, conversion.m_cookTime));
        return specification;
    }

    /// <summary>
    /// Persistent identity of a networked object as "UserID:ID" in invariant digits, e.g. user 123
    /// and id 45 give "123:45". A null or invalid view gives an empty string.
    /// </summary>
    private static string Key(ZNetView? owner)
        => owner is not null && owner.IsValid()
            ? owner.GetZDO().m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" +
              owner.GetZDO().m_uid.ID.ToString(CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// True only when the key parses, ZDOMan exists and no ZDO with that id remains. An empty or
    /// malformed key, e.g. "" with separator -1, counts as not gone.
    /// </summary>
    private static bool ZdoGone(string key)
    {
        int separator = key.IndexOf(':');
        return separator > 0 && ZDOMan.instance is not null
               && long.TryParse(key[..separator], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)
               && uint.TryParse(key[(separator + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id)
               && ZDOMan.instance.GetZDO(new ZDOID(user, id)) is null;
    }

    /// <summary>
    /// Turns a Key string back into the live instantiated object. It returns null on a malformed
    /// key, a missing scene, or an object that is not instantiated nearby.
    /// </summary>
    private static GameObject? Resolve(string key)
    {
        int separator = key.IndexOf(':');
        return separator <= 0 || ZNetScene.instance is null
               || !long.TryParse(key[..separator], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)
               || !uint.TryParse(key[(separator + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id)
               ? null : ZNetScene.instance.FindInstance(new ZDOID(user, id));
    }

    /// <summary>
    /// The station the job recorded, if it is currently instantiated.
    /// </summary>
    private CookingStation? Machine()
    {
        GameObject? item = job is null ? null : Resolve(job.Record.Machine);
        return item is null ? null : item.GetComponent<CookingStation>();
    }

    /// <summary>
    /// The released product on the ground that the job recorded; it is null before a release or
    /// once the object no longer resolves.
    /// </summary>
    private ItemDrop? Product()
    {
        GameObject? item = job is null || job.Record.Drop.Length == 0 ? null : Resolve(job.Record.Drop);
        return item is null ? null : item.GetComponent<ItemDrop>();
    }

    /// <summary>
    /// A point 2 m from the station on the horizontal side facing the body. If the body is within
    /// about 0.32 m horizontally (squared distance under 0.1), it uses world forward instead. For
    /// example, a body at (5,0,0) and a station at the origin give (2,0,0).
    /// </summary>
    private Vector3 StandingPoint(CookingStation station)
    {
        Vector3 bearing = body.transform.position - station.transform.position; bearing.y = 0f;
        if (bearing.sqrMagnitude < .1f) bearing = Vector3.forward;
        return station.transform.position + bearing.normalized * 2f;
    }

    /// <summary>
    /// Asks Pathfinding for a path to the drop or the standing point at most every 5 s. It only
    /// does so when the facts show a ready, unengaged, authorized companion within 32 m of a found,
    /// owned, accessible station.
    /// </summary>
    private void WarmNavigation(CookingStation station, CookingFacts facts)
    {
        if (Time.time < nextNavigation || Pathfinding.instance is null || !facts.BodyReady || facts.Combat
            || facts.InventoryBusy || !facts.Authorized || !facts.Found || !facts.Owned || !facts.Allowed
            || facts.Distance > 32f)
            return;
        nextNavigation = Time.time + 5f;
        ItemDrop? product = facts.DropPresent ? Product() : null;
        // This local shadows the destination field, so the walk target used by WantsWalk is not
        // changed here.
        Vector3 destination = product ? product.transform.position : StandingPoint(station);
        // Targets more than 35 m away are skipped even though the station itself passed the 32 m
        // check.
        if (Vector3.Distance(body.transform.position, destination) > 35f)
            return;
        Pathfinding.instance.HavePath(body.transform.position, destination, Pathfinding.AgentType.HumanoidNoSwim);
    }

    /// <summary>
    /// Sums stack sizes of every pack item whose prefab matches; it is used as the before and after
    /// count around each operation.
    /// </summary>
    private int Count(string prefab) => body.GetInventory().GetAllItems().Where(i => EconomyInventory.Prefab(i) == prefab).Sum(i => i.m_stack);

    /// <summary>
    /// Reads each slot's item name, float value and status from the station's ZDO keys "slot{i}"
    /// and "slotstatus{i}". The list is empty when the view is invalid or the station has more than
    /// 16 slots.
    /// </summary>
    private static List<CookingSlot> Slots(CookingStation station)
    {
        var result = new List<CookingSlot>();
        ZNetView? owner = station.GetComponent<ZNetView>();
        if (!owner || !owner.IsValid() || station.m_slots is null || station.m_slots.Length > 16) return result;
        ZDO zdo = owner.GetZDO();
        for (int i = 0; i < station.m_slots.Length; i++)
            result.Add(new CookingSlot(i, zdo.GetString("slot" + i, ""), zdo.GetFloat("slot" + i, 0f),
                (CookingSlotStatus)zdo.GetInt("slotstatus" + i, 0)));
        return result;
    }

    /// <summary>
    /// Line of sight from the companion's eye to the first slot, or to 1 m above the station when
    /// it has no slots. A clear line, or a first hit on this same station, counts as visible.
    /// </summary>
    private bool Visible(CookingStation station)
    {
        Vector3 target = station.m_slots is { Length: > 0 } && station.m_slots[0] ? station.m_slots[0].position : station.transform.position + Vector3.up;
        if (!Physics.Linecast(body.m_eye.position, target, out RaycastHit hit, LayerMask.GetMask("Default", "terrain", "piece", "static_solid")))
            return true;
        return hit.collider && hit.collider.GetComponentInParent<CookingStation>() == station;
    }

    /// <summary>
    /// Checks that one unit of the output would fit: it clones the item data with stack 1 and tests
    /// both slot capacity and total weight against the carry limit. An unknown prefab means it does
    /// not fit.
    /// </summary>
    private bool FitsOutput(string output)
    {
        GameObject? product = ObjectDB.instance is null ? null : ObjectDB.instance.GetItemPrefab(output);
        ItemDrop? item = product is null ? null : product.GetComponent<ItemDrop>();
        if (item is null) return false;
        ItemDrop.ItemData probe = item.m_itemData.Clone(); probe.m_dropPrefab = product; probe.m_stack = 1;
        return NativePickupCapacity.CanAccept(body.GetInventory(), probe, 1)
               && body.GetInventory().GetTotalWeight() + probe.GetWeight(1) <= body.MaxCarryWeight();
    }

    /// <summary>
    /// Reports whether the required fire is lit, whether smoke from nearby fires is blocked, and
    /// whether nearby fires are in a safe area. Stations that need no fire count as lit, and the 6
    /// m fireplace scan still runs for them.
    /// </summary>
    private void FireSafety(CookingStation station, out bool fireLit, out bool roofOk, out bool safeWood)
    {
        fireLit = !station.m_requireFire;
        roofOk = true;
        safeWood = true;
        if (station.m_requireFire)
        {
            // Without the reflective getter, a fire-requiring station is reported unlit and
            // unsafe, and the scan is skipped, so roofOk stays true.
            if (FireGetter is null)
            {
                safeWood = false;
                return;
            }
            fireLit = (bool)FireGetter.Invoke(station, null);
        }

        // Every burning fireplace within 6 m can clear safeWood or roofOk; a single offending fire
        // is enough.
        pieceScratch.Clear();
        Piece.GetAllPiecesInRadius(station.transform.position, FireScanMeters, pieceScratch);
        try
        {
            foreach (Piece piece in pieceScratch)
            {
                Fireplace? fire = piece ? piece.GetComponent<Fireplace>() : null;
                if (!fire || !fire.IsBurning()) continue;
                if (!CompanionBaseKeeper.SafeFireArea(fire)) safeWood = false;
                if (fire.m_smokeSpawner && fire.m_smokeSpawner.IsBlocked()) roofOk = false;
            }
        }
        finally
        {
            pieceScratch.Clear();
        }
    }

    /// <summary>
    /// Gathers one snapshot of everything the job's rules need. With a null station only the body,
    /// permission, combat, time and gone flags are filled; the station, slot, fuel and drop fields
    /// keep their defaults.
    /// </summary>
    private CookingFacts Facts(CookingStation station)
    {
        var ai = GetComponent<CompanionAI>();
        // A missing AI component or reflection handle is treated as combat, so cooking pauses
        // rather than ignoring threats.
        var facts = new CookingFacts
        {
            Authorized = Permitted,
            BodyReady = OwnerReady(),
            InventoryBusy = body.InventoryMutationLocked || body.InAttack() || body.Evasion.Busy,
            Combat = dangerTakeOff || !ai
                     || ThreatCounter is null || (int)ThreatCounter.GetValue(ai) > 0,
            CombatTakeOff = dangerTakeOff,
            Now = ZNet.instance is null ? 0D : ZNet.instance.GetTimeSeconds(),
        };
        // Gone checks run only while exactly one unit is outstanding. The machine counts as gone
        // only if a slot was recorded, the station does not resolve and its ZDO no longer exists.
        if (job is { Record.Outstanding: 1 })
        {
            facts.MachineGone = job.Record.Slot >= 0 && !station && ZdoGone(job.Record.Machine);
            facts.DropGone = job.Record.Drop.Length > 0 && !Product() && ZdoGone(job.Record.Drop);
        }
        if (!station) return facts;
        ZNetView? owner = station.GetComponent<ZNetView>();
        facts.Found = owner is not null && owner.IsValid();
        facts.Owned = owner is not null && owner.IsValid() && owner.IsOwner();
        facts.Allowed = PrivateArea.CheckAccess(station.transform.position, 0f, false, false);
        facts.Spec = Spec(station);
        facts.Slots = Slots(station);
        facts.Visible = Visible(station);
        facts.Distance = Vector3.Distance(body.transform.position, station.transform.position);
        if (facts.Spec.UsesFuel)
        {
            // Fuel reads the station's ZDO fuel value, or NaN when the view is invalid.
            facts.Fuel = owner is not null && owner.IsValid() ? owner.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : double.NaN;
            facts.HeldFuel = EconomyInventory.Count(body.GetInventory(), facts.Spec.FuelItem);
            // Two Wood are kept back: Refuel requires HeldFuel above ReservedFuel, so with 3 Wood
            // held one can be spent and with 2 none can.
            facts.ReservedFuel = facts.Spec.FuelItem == "Wood" ? 2 : 0;
        }
        FireSafety(station, out facts.FireLit, out facts.RoofOk, out facts.SafeWood);
        if (job is not null)
        {
            facts.HeldInput = EconomyInventory.Count(body.GetInventory(), job.Record.Input);
            facts.OutputFits = FitsOutput(job.Record.Output);
            // The listed drop counts as present only if its key, output prefab and stack of
            // exactly 1 all match the record.
            if (Product() is { } product)
            {
                ZNetView? productView = product.GetComponent<ZNetView>();
                facts.DropPresent = product && productView is not null && productView.IsValid()
                                    && Key(productView) == job.Record.Drop
                                    && EconomyInventory.Prefab(product.m_itemData) == job.Record.Output
                                    && product.m_itemData.m_stack == 1;
                facts.DropPickable = facts.DropPresent && product.CanPickup(true);
                facts.DropDistance = Vector3.Distance(body.transform.position, product.transform.position);
                facts.DropFits = facts.DropPresent
                                 && NativePickupCapacity.CanAccept(body.GetInventory(), product.m_itemData, 1)
                                 && body.GetInventory().GetTotalWeight() + product.m_itemData.GetWeight(1) <= body.MaxCarryWeight();
                // A present drop owned by another peer gets an ownership request, so
                // MutationAuthority can pass on a later pickup attempt.
                if (facts.DropPresent && !productView!.IsOwner()) product.RequestOwn();
            }
        }
        return facts;
    }

    // --- public plans ----------------------------------------------------------------------

    public bool TryBegin(Player commander, string output, int units, out string reason)
        => TryBeginOwned(commander, output, units, false, out reason);

    /// <summary>
    /// Admission for a new or resumed job. In order, it checks readiness, that no job is active,
    /// permission, pack size, the request itself, recovery of any pending operation, other pack
    /// users, cleanup of a burnt slot, and resumption of an unfinished order. Only then does it
    /// scan for the nearest admissible station and save a new Running record.
    /// </summary>
    private bool TryBeginOwned(Player commander, string output, int units, bool explicitOrder, out string reason)
    {
        reason = ""; walk = false;
        // A failed load is tolerated only when opHold and loaded are both set, i.e. a held pending
        // operation is known. The caller must also be the local player, and the body must accept
        // local interaction.
        if (!EnsureLoaded() && (!opHold || !loaded) || !OwnerReady() || commander != Player.m_localPlayer || !body.CanInteractLocally())
        {
            reason = ReasonText(CookingReason.NotReady);
            return false;
        }
        if (Active) { reason = ReasonText(CookingReason.InventoryBusy); return false; }
        if (!Permitted) { reason = ReasonText(CookingReason.PermissionOff); return false; }
        // A pack whose captured bytes exceed 65536 is refused, since each operation stores
        // inventory snapshots in the ledger.
        if (body.CaptureInventoryBytes().Length > 65536)
        {
            reason = ReasonText(CookingReason.NoCapacity); return false;
        }
        // Units must be between 1 and 64, and the output must be recognized on a listed rack
        // prefab.
        if (!CookingRules.Id(output) || units is < 1 or > 64 || !Recognizes(output))
        {
            reason = ReasonText(CookingReason.Unsupported); return false;
        }
        CompanionEconomy? economy = GetComponent<CompanionEconomy>();
        // A pending operation must be resolved, without write-off, before anything new starts; the
        // reason from that attempt is reported.
        if (job?.Record.Pending is not null && !RecoverHeld(false))
        {
            reason = LastReason.Length > 0 ? LastReason : ReasonText(CookingReason.Unverified);
            return false;
        }
        // CanUseCookingInventory may fill reason itself; the InventoryBusy fallback only covers
        // the smelter, progression driver or a missing economy component.
        if (economy is null || !economy.CanUseCookingInventory(out reason) ||
            GetComponent<CompanionSmelter>() is { Active: true } ||
            GetComponent<ProgressionDriver>() is { Active: true })
        {
            if (reason.Length == 0) reason = ReasonText(CookingReason.InventoryBusy);
            return false;
        }
        // A burnt job that recorded a slot first checks whether the burnt item has left that slot.
        // It confirms this on a reachable owned station of the same prefab, or treats a station
        // whose ZDO is gone as removed.
        if (job is { } exhausted && exhausted.Record.Reason == CookingReason.Burnt && exhausted.Record.Slot >= 0
            && exhausted.Record.Pending is null)
        {
            CookingStation? priorMachine = Machine();
            ZNetView? priorMachineView = priorMachine ? priorMachine.GetComponent<ZNetView>() : null;
            if (priorMachine && priorMachineView is not null && priorMachineView.IsValid()
                && priorMachineView.IsOwner() && Spec(priorMachine).Prefab == exhausted.Record.Station
                && PrivateArea.CheckAccess(priorMachine.transform.position, 0f, false, false)
                && Vector3.Distance(body.transform.position, priorMachine.transform.position) <= 32f)
            {
                List<CookingSlot> priorSlots = Slots(priorMachine);
                // AcknowledgeBurntRemoval gets whether the recorded slot is now empty. Only when
                // it accepts and the save then fails does admission stop with the save's reason.
                if (exhausted.Record.Slot < priorSlots.Count
                    && exhausted.AcknowledgeBurntRemoval(priorSlots[exhausted.Record.Slot].Empty) && !Save())
                {
                    reason = LastReason;
                    return false;
                }
            }
            else if (!priorMachine && ZdoGone(exhausted.Record.Machine)
                     && exhausted.AcknowledgeBurntRemoval(true) && !Save())
            {
                reason = LastReason;
                return false;
            }
        }

        // A job that is not safe to replace may only be resumed by an identical order. That means
        // the same explicit flag and output, units equal to either the remainder or the original
        // request, and the same owner (or no owner for a non-explicit job). For example, with
        // Requested 5 and Received 2, asking for 3 or 5 resumes.
        if (job is not null && !job.Record.SafeToReplace)
        {
            int remaining = job.Record.Requested - job.Record.Received;
            if (job.Record.ExplicitOrder == explicitOrder && job.Record.Output == output
                && (units == remaining || units == job.Record.Requested)
                && (job.Record.Owner == 0L && !job.Record.ExplicitOrder
                    || job.Record.Owner == view.GetZDO().GetOwner()) && job.Resume() && Save())
                return true;
            // The refusal names the open order's output and remaining count, e.g. "(CookedMeat:
            // 3)".
            reason = CompanionLocalization.Text("cooking.order.pending", "Прежний заказ ещё не закрыт: повтори тот же заказ, и я закончу его или пойму, что блюдо забрали", "The earlier order is still open: repeat the same order and I will finish it or notice that the dish was taken") + " (" + job.Record.Output + ": " + remaining.ToString(CultureInfo.InvariantCulture) + ")";
            return false;
        }

        // Among stations within 32 m that can cook the output, the nearest one passing every gate
        // is selected. Each rejected station overwrites reason, so only the last rejection
        // survives if none is selected.
        CookingStation? selected = null; CookingConversion selectedConversion = default; float distance = float.PositiveInfinity;
        bool visibleStation = false, fullyAdmissible = false;
        orderScan.Clear();
        Piece.GetAllPiecesInRadius(body.transform.position, 32f, orderScan);
        try
        {
            for (int i = 0; i < orderScan.Count; i++)
            {
                CookingStation? station = orderScan[i] ? orderScan[i].GetComponent<CookingStation>() : null;
                if (!station) continue;
                CookingSpec specification = Spec(station);
                if (Array.IndexOf(RackPrefabs, specification.Prefab) < 0
                    || !specification.TryOutput(output, out CookingConversion conversion)) continue;
                // visibleStation means some rack can cook this output; fullyAdmissible means the
                // pack also holds an input for one. Together they choose between MissingMaterial
                // and MissingStation below.
                visibleStation = true;
                if (EconomyInventory.Count(body.GetInventory(), conversion.Input) < 1) continue;
                fullyAdmissible = true;
                CookingFacts facts = Facts(station);
                facts.OutputFits = FitsOutput(output);
                CookingReason gate = CookingRules.Gate(facts, true);
                var rackBuild = GetComponent<CompanionBaseKeeper>();
                // A missing fire is not disqualifying when the base keeper is enabled, granted and
                // the output fits, because AdvanceOwned hands MissingFire to the keeper's fire
                // service.
                bool fireBuildable = gate == CookingReason.MissingFire && rackBuild is not null
                                                                       && rackBuild.ModuleEnabled && rackBuild.Granted && facts.OutputFits;
                // Any occupied slot rejects the station as holding foreign food, even when every
                // other gate passed.
                if ((gate != CookingReason.None && !fireBuildable) || facts.Slots.Any(s => !s.Empty))
                    reason = ReasonText(gate == CookingReason.None ? CookingReason.ForeignSlot : gate);
                else if (specification.UsesFuel
                         && CookingFuelRules.Need(facts, conversion.Seconds).Kind == CookingStepKind.Blocked)
                    reason = ReasonText(CookingFuelRules.Need(facts, conversion.Seconds).Reason);
                else if (facts.Distance < distance) { distance = facts.Distance; selected = station; selectedConversion = conversion; }
            }
        }
        finally { orderScan.Clear(); }
        if (!selected)
        {
            if (reason.Length == 0) reason = ReasonText(visibleStation && !fullyAdmissible ? CookingReason.MissingMaterial : CookingReason.MissingStation);
            return false;
        }
        CookingSpec startSpec = Spec(selected);
        // The record binds the job to this world, NPC, commander, current ZDO owner and last
        // command nonce. AdvanceOwned and MutationAuthority check those through
        // CookingExecutionScope.Matches, so a change of owner or command cancels the job.
        job = new CookingJob(new CookingRecord
        {
            World = ZNet.instance.GetWorldUID(), Npc = view.GetZDO().GetString("lc_id"), Commander = body.Commander,
            Job = Guid.NewGuid().ToString("N"), Machine = Key(selected.GetComponent<ZNetView>()), Station = startSpec.Prefab,
            Input = selectedConversion.Input, Output = output, BurntItem = startSpec.BurntItem,
            FuelItem = startSpec.UsesFuel ? startSpec.FuelItem : "",
            MaxFuel = startSpec.UsesFuel ? startSpec.MaxFuel : 0,
            SecondsPerFuel = startSpec.UsesFuel ? startSpec.SecondsPerFuel : 0D,
            Owner = view.GetZDO().GetOwner(), CommandNonce = view.GetZDO().GetLong("lc_last_command", 0L),
            ExplicitOrder = explicitOrder,
            Requested = units, CookSeconds = selectedConversion.Seconds,
            Started = ZNet.instance.GetTimeSeconds(), State = CookingState.Running,
        });
        if (!Save()) { reason = LastReason; return false; }
        // Throttles are reset so the first Advance call acts immediately.
        LastReason = ""; nextStep = 0f; nextNavigation = 0f;
        return true;
    }

    public CookingStep Advance(float dt)
        => AdvanceOwned(dt, false);

    /// <summary>
    /// One tick of the running job. It checks identity and permission, observes the station, takes
    /// the job's next step, may hand fire or fuel problems to the base keeper, and then performs
    /// walks or native operations. Any exception during execution holds the job as Unverified.
    /// </summary>
    private CookingStep AdvanceOwned(float dt, bool explicitDriver)
    {
        if (!EnsureLoaded() || !Active)
            return new CookingStep(CookingStepKind.Blocked,
                failed ? CookingReason.Unverified : job?.Record.Reason ?? CookingReason.NotReady);
        // A tick that CookingExecutionScope does not assign to this caller changes nothing and
        // reports InventoryBusy.
        if (!CookingExecutionScope.OwnsTick(job.Record, explicitDriver))
            return new CookingStep(CookingStepKind.Blocked, CookingReason.InventoryBusy);
        if (!Permitted)
        {
            // Losing permission interrupts and saves the job, and releases the fire service in the
            // same step.
            walk = false; job.Interrupt(CookingReason.PermissionOff); Save(); EndFireService();
            return new CookingStep(CookingStepKind.Blocked, CookingReason.PermissionOff);
        }
        CookingRecord record = job.Record;
        // If the body stops being ready, or the record no longer matches the world, NPC,
        // commander, owner or last command, the job is cancelled.
        if (!OwnerReady() || !CookingExecutionScope.Matches(record, ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id"),
                body.Commander, view.GetZDO().GetOwner(), view.GetZDO().GetLong("lc_last_command", 0L)))
        {
            Interrupt(CookingReason.Cancelled);
            return new CookingStep(CookingStepKind.Blocked, CookingReason.NotReady);
        }
        // The dt check comes after the identity gates, so an invalid dt never cancels a job; it
        // only blocks this tick.
        if (!CookingRules.Finite(dt) || dt < 0f) return new CookingStep(CookingStepKind.Blocked, CookingReason.InvalidObservation);
        if (Time.time < nextStep) return new CookingStep(CookingStepKind.Wait, CookingReason.None);
        // walk is cleared here and only set again by a Walk step or a keeper service, so stale
        // movement never carries over.
        walk = false; nextStep = Time.time + .2f;
        CookingStation? station = Machine();
        CookingFacts facts = Facts(station);
        CookingStep step = job.Next(facts);
        LastReason = ReasonText(step.Reason);
        try
        {
            if (station)
            {
                if (step.Kind is CookingStepKind.Wait or CookingStepKind.Walk) WarmNavigation(station, facts);
            }
            // Fire and fuel service take over the step only while no operation is pending. If the
            // keeper accepts, its walk target and status replace the job's own plan.
            if (station && step.Reason == CookingReason.MissingFire && job.Record.Pending == null)
            {
                CompanionBaseKeeper? keep = GetComponent<CompanionBaseKeeper>();
                if (keep && keep.TryServiceCookingFire(station, dt, facts.Combat,
                        out bool fireMove, out Vector3 firePoint, out float fireStop, out string fireStatus))
                {
                    walk = fireMove; destination = firePoint; stopDistance = fireStop; LastReason = fireStatus;
                    return new CookingStep(fireMove ? CookingStepKind.Walk : CookingStepKind.Wait, CookingReason.MissingFire);
                }
            }
            if (station && step.Reason == CookingReason.MissingFuel && job.Record.Pending == null)
            {
                CompanionBaseKeeper? keep = GetComponent<CompanionBaseKeeper>();
                if (keep && keep.TryFetchCookingFuel(station, dt, facts.Combat,
                        out bool fuelMove, out Vector3 fuelPoint, out float fuelStop, out string fuelStatus))
                {
                    walk = fuelMove; destination = fuelPoint; stopDistance = fuelStop; LastReason = fuelStatus;
                    return new CookingStep(fuelMove ? CookingStepKind.Walk : CookingStepKind.Wait, CookingReason.MissingFuel);
                }
            }

            switch (step.Kind)
            {
                case CookingStepKind.Walk:
                    // Walking prefers the listed drop with a 0.8 m stop. Otherwise it walks to the
                    // station's standing point with a 0.4 m stop, but refuses if that point lies
                    // within 0.3 m of a burning effect area.
                    if (Product() is { } listed) { destination = listed.transform.position; stopDistance = .8f; }
                    else if (station)
                    {
                        destination = StandingPoint(station); stopDistance = .4f;
                        if (EffectArea.IsPointInsideArea(destination, EffectArea.Type.Burning, .3f))
                            return new CookingStep(CookingStepKind.Blocked, CookingReason.UnsafeWood);
                    }
                    else return new CookingStep(CookingStepKind.Blocked, CookingReason.MissingStation);
                    walk = true;
                    break;
                // Native operations run through the driver, which calls back into Load, Refuel,
                // Release or Pickup via NativeOperations. A blocked result is saved and returned
                // in place of the planned step.
                case CookingStepKind.Load or CookingStepKind.Release or CookingStepKind.Pickup or CookingStepKind.Refuel:
                    CookingStep result = CookingExecutionDriver.Advance(job, facts,
                        new NativeOperations(this, station));
                    if (result.Kind == CookingStepKind.Blocked)
                    {
                        LastReason = ReasonText(result.Reason); Save(); return result;
                    }
                    break;
                case CookingStepKind.Burnt:
                    // Burnt marks the unit as burnt in the record, which is then saved;
                    // TryBeginOwned later confirms the slot was cleared.
                    job.Burnt(); Save();
                    break;
                case CookingStepKind.Taken:
                    // The diagnostic records whether the taken unit had already been dropped on
                    // the ground or was still in the slot.
                    string kind = job.Record.Drop.Length > 0 ? "drop" : "slot";
                    if (job.Taken()) CompanionDiagnostics.Record(body, "cook-unit-taken", kind);
                    Save();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception from observation or mutation holds the job as Unverified, leaving a
            // pending operation, if any, for RecoverHeld.
            Hold(CookingReason.Unverified);
            CompanionDiagnostics.Record(body, "cook-operation-refused", ex.GetType().Name);
            return new CookingStep(CookingStepKind.Blocked, CookingReason.Unverified);
        }
        // A step that finished or stopped the job also releases the keeper's fire service.
        if (!Active) EndFireService();
        return step;
    }

    /// <summary>
    /// Exposes the walk request as a CampaignPoint; run is always false. It returns true only when
    /// walking is requested and the point is known.
    /// </summary>
    public bool WantsWalk(out CampaignPoint target, out float stop, out bool run)
    {
        target = walk ? new CampaignPoint(destination.x, destination.y, destination.z) : CampaignPoint.Unknown;
        stop = stopDistance; run = false;
        return walk && target.Known;
    }

    /// <summary>
    /// Static form of Permitted for callers holding only the body.
    /// </summary>
    internal static bool PermittedFor(CompanionHumanoid body)
    {
        ZNetView? view = body ? body.GetComponent<ZNetView>() : null;
        return view && view.IsValid()
               && CookingRules.Permitted((CampaignRights)view.GetZDO().GetInt("lc_campaign_rights", 0), CookingCampaignRegistration.Enabled);
    }

    /// <summary>
    /// An autonomous job is started as an explicit order and then remembered by its job id, with a
    /// fresh received count and the replaced flag cleared.
    /// </summary>
    internal bool TryBeginAutonomous(Player commander, string output, int units, out string reason)
    {
        if (!TryBeginOrder(commander, output, units, out reason)) return false;
        autonomousJob = job!.Record.Job; autonomousReceived = 0; AutonomousReplaced = false;
        return true;
    }
    /// <summary>
    /// Cancels only the tracked autonomous job; an order started otherwise is left running.
    /// </summary>
    internal void InterruptAutonomous()
    {
        if (!AutonomousJobActive) return;
        ForgetAutonomous(false); Interrupt(CookingReason.Cancelled);
    }

    /// <summary>
    /// Starts an explicit order. A running autonomous job is cancelled first and marked replaced.
    /// Campaign, goal loop, brewing or hauling activity refuses the order. After TryBeginOwned, the
    /// explicit flag, owner and command nonce are written again, which also updates a job that was
    /// resumed rather than created.
    /// </summary>
    public bool TryBeginOrder(Player commander, string output, int units, out string reason)
    {
        reason = "";
        if (AutonomousJobActive) { ForgetAutonomous(true); Interrupt(CookingReason.Cancelled); } else ForgetAutonomous(false);
        if (GetComponent<CompanionCampaign>()?.Open is true || GetComponent<CompanionGoalLoop>()?.Open is true
                                                          || GetComponent<CompanionBrewing>()?.Active is true || GetComponent<CompanionHaul>()?.Active is true)
        {
            reason = ReasonText(CookingReason.InventoryBusy);
            return false;
        }
        if (!TryBeginOwned(commander, output, units, true, out reason)) return false;
        job!.Record.ExplicitOrder = true;
        job.Record.Owner = view.GetZDO().GetOwner();
        job.Record.CommandNonce = view.GetZDO().GetLong("lc_last_command", 0L);
        if (Save()) return true;
        reason = LastReason;
        return false;
    }

    /// <summary>
    /// Lets other pack users ask whether an input prefab is reserved by this job's record; a null
    /// record is passed through when there is no job.
    /// </summary>
    public bool ProtectsQueuedInput(string prefab)
        => CookingExecutionScope.ProtectsInput(job?.Record, prefab);

    /// <summary>
    /// Drives an explicit order for an outside loop. It returns true while the order stays active,
    /// with movement, stop distance and status filled in. It returns false when nothing is loaded
    /// or the order ended, with status then giving Finished or the last reason.
    /// </summary>
    public bool DriveExplicit(float dt, bool danger, bool engaged, out bool moves,
        out Vector3 target, out float stop, out string status)
    {
        moves = false; target = Vector3.zero; stop = 0f; status = "";
        if (!EnsureLoaded() || !ExplicitOrderActive) return false;
        if (danger && engaged)
        {
            // Engaged danger pauses the ordered task without stopping it.
            walk = false;
            status = ReasonText(CookingReason.Combat);
            return true;
        }
        // Danger without engagement is passed into Facts only for this one tick, and the finally
        // block clears it even if the tick throws.
        dangerTakeOff = danger;
        CookingStep step;
        try { step = AdvanceOwned(dt, true); }
        finally { dangerTakeOff = false; }
        // Danger that blocks the step pauses the ordered task like the engaged case above.
        if (danger && step.Kind == CookingStepKind.Blocked && step.Reason == CookingReason.Combat)
        {
            walk = false;
            status = ReasonText(CookingReason.Combat);
            return true;
        }

        if (!ExplicitOrderActive)
        {
            // A job that reached Done reports Finished; any other end reports the last stored
            // reason.
            status = job is { Record.State: CookingState.Done } ? ReasonText(CookingReason.Finished) : LastReason;
            return false;
        }
        moves = walk; target = destination; stop = stopDistance;
        // Without a specific reason, the status shows progress as received over requested, e.g.
        // "Cooking: 2/5 in the pack".
        status = LastReason.Length > 0 ? LastReason : CompanionLocalization.Format("cooking.status.wait", "Готовлю: {0}/{1} в рюкзаке", "Cooking: {0}/{1} in the pack", job!.Record.Received, job.Record.Requested);
        // A blocked step never moves, even if walk was set earlier in that tick.
        if (step.Kind == CookingStepKind.Blocked) moves = false;
        return true;
    }

    /// <summary>
    /// Movement and the fire service are always released. Only a running job is marked interrupted
    /// and saved.
    /// </summary>
    public void Interrupt(CookingReason reason = CookingReason.Cancelled)
    {
        walk = false; EndFireService();
        if (job is null || !Active) return;
        job.Interrupt(reason); Save();
    }

    /// <summary>
    /// Marks the job failed with the given reason and stops movement and fire service. opHold
    /// remembers whether a pending operation survives, so recovery may still settle it.
    /// </summary>
    private void Hold(CookingReason reason) { failed = true; opHold = job?.Record.Pending != null; walk = false; EndFireService(); job?.Fail(reason); LastReason = ReasonText(reason); Save(); }

    // --- bounded, acknowledgement-driven native mutations ------------------------------------

    private CookingOperation Prepare(CookingOperationKind kind, int before,
        byte[]? after = null, double machineBefore = 0D, double machineAfter = 0D)
    {
        // Records an operation with BeforeCount equal to AfterCount and a snapshot of the live
        // pack, stores it as the job's pending operation and saves it. The throw means no
        // inventory or station change is attempted unless the pending entry is durable.
        var operation = new CookingOperation
        {
            Id = Guid.NewGuid().ToString("N"), Kind = kind, BeforeCount = before, AfterCount = before,
            InventoryBefore = body.CaptureInventoryBytes(), InventoryAfter = after ?? Array.Empty<byte>(),
            MachineBefore = machineBefore, MachineAfter = machineAfter,
        };
        job!.Record.Pending = operation;
        // Fail closed: no machine mutation is observable before its ledger is durable.
        if (!Save()) throw new InvalidOperationException("Cooking operation preparation was not saved");
        return operation;
    }

    /// <summary>
    /// Saves the body state and confirms that the persisted inventory bytes match the expected
    /// snapshot; a persistence error counts as failure.
    /// </summary>
    private bool PersistInventory(byte[] expected)
    {
        body.SaveState();
        return !body.PersistenceError && EconomyInventory.SavedMatchesSnapshot(
            body.GetInventory(), view.GetZDO().GetByteArray("lc_inventory_v1", null), expected);
    }

    /// <summary>
    /// Closes an operation after the native call. An unacknowledged result holds the job as
    /// Unverified. A failed save puts the operation back as Pending before holding, so recovery
    /// still sees it.
    /// </summary>
    private bool SaveReceipt(CookingOperation operation, bool acknowledged)
    {
        if (!acknowledged) { Hold(CookingReason.Unverified); return false; }
        if (Save()) return true;
        job!.Record.Pending = operation; Hold(CookingReason.Unverified); return false;
    }

    /// <summary>
    /// Permission for a native mutation. The target object must be valid, owned here and still
    /// match the recorded key; the companion must be ready and permitted; the record must match the
    /// world, NPC, commander, owner and last command; and the target must be accessible and within
    /// reach.
    /// </summary>
    private bool MutationAuthority(ZNetView? owner, string expectedKey, float reach)
    {
        if (owner is null || !owner.IsValid() || !owner.IsOwner() || Key(owner) != expectedKey
            || !OwnerReady() || !Permitted || job is null)
            return false;
        if (!CookingExecutionScope.Matches(job.Record,
                ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id"), body.Commander,
                view.GetZDO().GetOwner(), view.GetZDO().GetLong("lc_last_command", 0L))) return false;
        return PrivateArea.CheckAccess(owner.transform.position, 0f, false, false)
               && Vector3.Distance(body.transform.position, owner.transform.position) <= reach;
    }

    /// <summary>
    /// Puts one input unit into an empty station. It re-confirms the step, computes the expected
    /// pack on a copy, saves the pending operation, removes and persists the unit, saves again,
    /// re-checks authority, sends the add RPC and then verifies the slot.
    /// </summary>
    private bool Load(CookingStation station, int slot)
    {
        CookingRecord record = job!.Record;
        ZNetView? owner = station.GetComponent<ZNetView>(); CookingFacts facts = Facts(station);
        CookingStep ordered = job.Next(facts);
        // The step is re-derived from fresh facts, and every slot must be empty, so a load never
        // lands next to someone else's food.
        if (ordered.Kind != CookingStepKind.Load || owner is null || !owner.IsOwner()
            || Slots(station).Any(s => !s.Empty)) return false;
        ItemDrop.ItemData? held = body.GetInventory().GetAllItems().FirstOrDefault(i =>
            EconomyInventory.Eligible(i) && EconomyInventory.Prefab(i) == record.Input);
        if (held is null || !MutationAuthority(owner, record.Machine, 2.5f)) return false;
        // The expected post-load inventory is computed on a copy, so the live pack is untouched
        // until the ledger holds the pending operation.
        Inventory after = EconomyInventory.Copy(body.GetInventory());
        ItemDrop.ItemData prototype = after.GetAllItems().First(i =>
            EconomyInventory.Eligible(i) && EconomyInventory.Prefab(i) == record.Input);
        if (!after.RemoveItem(prototype, 1)) return false;
        byte[] expected = EconomyInventory.Capture(after);
        // The held item's cheated flag is captured before removal and passed with the RPC.
        int before = Count(record.Input); bool cheated = held.m_cheated;
        EconomyInventory.MemorySnapshot snapshot = new(body.GetInventory());
        CookingOperation operation = Prepare(CookingOperationKind.Load, before, expected);
        try
        {
            if (!body.GetInventory().RemoveItem(held, 1) || !EconomyInventory.MatchesSnapshot(body.GetInventory(), expected)
                || !PersistInventory(expected)) return RollBack(snapshot, operation);
            // The item is in no inventory until this save is acknowledged.
            operation.AfterCount = Count(record.Input); operation.Stage = CookingOperationStage.InventorySaved;
            if (!Save()) return RollBack(snapshot, operation);
            // Authority is checked again after the saves, since ownership or position could change
            // between the first check and the RPC.
            if (!MutationAuthority(owner, record.Machine, 2.5f)) return RollBack(snapshot, operation);
        }
        catch (Exception ex)
        {
            CompanionDiagnostics.Record(body, "cook-debit-refused", ex.GetType().Name);
            return RollBack(snapshot, operation);
        }
        // From here the unit belongs to the station; failures after this point are not rolled back
        // into the pack.
        owner.InvokeRPC("RPC_AddItem", record.Input, cheated);
        operation.Stage = CookingOperationStage.MachineSent;
        List<CookingSlot> observedSlots = Slots(station);
        // Accepted only if the slot count is unchanged, the target slot holds the input with
        // status Empty, and exactly one slot is occupied.
        bool observed = observedSlots.Count == facts.Slots.Count && observedSlots[slot].Item == record.Input
                        && observedSlots[slot].Status == CookingSlotStatus.Empty && observedSlots.Count(s => !s.Empty) == 1;
        return SaveReceipt(operation, observed && job.AcknowledgeLoad(operation.Id, before, Count(record.Input),
            slot, observedSlots[slot].Item, true));
    }

    /// <summary>
    /// Adds one fuel unit to the station using the same save-debit-persist-send sequence as Load.
    /// It keeps the reserved fuel and requires the fuel reading to be unchanged since Facts.
    /// </summary>
    private bool Refuel(CookingStation station)
    {
        CookingRecord record = job!.Record;
        ZNetView? owner = station.GetComponent<ZNetView>(); CookingFacts facts = Facts(station);
        if (owner is null || !owner.IsOwner() || job.Next(facts).Kind != CookingStepKind.Refuel
            || !station.m_useFuel || record.FuelItem.Length == 0) return false;
        ItemDrop.ItemData? held = body.GetInventory().GetAllItems().FirstOrDefault(i =>
            EconomyInventory.Eligible(i) && EconomyInventory.Prefab(i) == record.FuelItem);
        // HeldFuel must exceed ReservedFuel, so the Wood reserve is never spent.
        if (held is null || facts.HeldFuel <= facts.ReservedFuel || !MutationAuthority(owner, record.Machine, 2.5f))
            return false;
        Inventory after = EconomyInventory.Copy(body.GetInventory());
        ItemDrop.ItemData prototype = after.GetAllItems().First(i =>
            EconomyInventory.Eligible(i) && EconomyInventory.Prefab(i) == record.FuelItem);
        if (!after.RemoveItem(prototype, 1)) return false;
        byte[] expected = EconomyInventory.Capture(after);
        int before = Count(record.FuelItem);
        double fuelBefore = owner.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        // The live fuel must equal the observed value and leave room for one more unit. For
        // example, with MaxFuel 10, fuel 9 passes and 9.5 does not.
        if (fuelBefore != facts.Fuel || fuelBefore > record.MaxFuel - 1) return false;
        EconomyInventory.MemorySnapshot snapshot = new(body.GetInventory());
        // The expected fuel after the RPC is recorded as one more than before.
        CookingOperation operation = Prepare(CookingOperationKind.Refuel, before, expected,
            fuelBefore, (float)fuelBefore + 1f);
        try
        {
            if (!body.GetInventory().RemoveItem(held, 1) || !EconomyInventory.MatchesSnapshot(body.GetInventory(), expected)
                || !PersistInventory(expected)) return RollBack(snapshot, operation);
            operation.AfterCount = Count(record.FuelItem); operation.Stage = CookingOperationStage.InventorySaved;
            if (!Save()) return RollBack(snapshot, operation);
            if (!MutationAuthority(owner, record.Machine, 2.5f)) return RollBack(snapshot, operation);
        }
        catch (Exception ex)
        {
            CompanionDiagnostics.Record(body, "cook-debit-refused", ex.GetType().Name);
            return RollBack(snapshot, operation);
        }
        owner.InvokeRPC("RPC_AddFuel");
        operation.Stage = CookingOperationStage.MachineSent;
        // The actual fuel after the RPC is read back and passed to AcknowledgeFuel with the before
        // value and whether the station is still owned here.
        operation.MachineAfter = owner.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        return SaveReceipt(operation, job.AcknowledgeFuel(operation.Id, before, Count(record.FuelItem), fuelBefore,
            operation.MachineAfter, true, owner.IsOwner()));
    }

    /// <summary>
    /// Restores the live pack from the memory snapshot and checks that the persisted inventory
    /// equals the pre-operation bytes. Only then is the pending operation cleared. If restoring
    /// fails, the job is held, so recovery can compare the pack with both snapshots.
    /// </summary>
    private bool RollBack(EconomyInventory.MemorySnapshot live, CookingOperation operation)
    {
        bool restored = false;
        try { live.Restore(); restored = PersistInventory(operation.InventoryBefore); }
        catch (Exception) { restored = false; }
        if (!restored) { Hold(CookingReason.Unverified); return false; }
        job!.Record.Pending = null; Save(); return false;
    }

    /// <summary>
    /// Maps the ZDO key of each dropped item within 8 m whose prefab is the job's output to that
    /// item. Triggers are included, and items without a key are skipped.
    /// </summary>
    private Dictionary<string, ItemDrop> NearbyProducts(CookingStation station)
    {
        var result = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
        // Transforms are synced first, so objects moved this frame are found at their current
        // positions.
        Physics.SyncTransforms();
        int count = Physics.OverlapSphereNonAlloc(station.transform.position, 8f, products,
            LayerMask.GetMask("item"), QueryTriggerInteraction.Collide);
        // A full buffer may have missed items, so it is cleared and treated as an error;
        // AdvanceOwned's catch then holds the job.
        if (count >= products.Length) { Array.Clear(products, 0, products.Length); throw new InvalidOperationException("Cooking output observation exceeds collider bound"); }
        try
        {
            for (int i = 0; i < count; i++)
            {
                ItemDrop? item = products[i] is null ? null : products[i].GetComponentInParent<ItemDrop>();
                if (item is null || EconomyInventory.Prefab(item.m_itemData) != job!.Record.Output) continue;
                string key = Key(item.GetComponent<ZNetView>());
                if (key.Length > 0) result[key] = item;
            }
        }
        finally { Array.Clear(products, 0, products.Length); }
        return result;
    }

    /// <summary>
    /// Asks the station to drop its finished unit and identifies it by difference. It takes the
    /// product keys nearby before the RPC and accepts only the case of exactly one new key, with
    /// stack 1 and the right prefab.
    /// </summary>
    private bool Release(CookingStation station, int slot)
    {
        ZNetView? owner = station.GetComponent<ZNetView>();
        if (owner is null || !owner.IsOwner() || job!.Next(Facts(station)).Kind != CookingStepKind.Release) return false;
        Dictionary<string, ItemDrop> before = NearbyProducts(station);
        // The pending operation records the current output count; Release itself changes no
        // inventory, so no expected pack is stored.
        CookingOperation operation = Prepare(CookingOperationKind.Release, Count(job.Record.Output), null, 0D, 0D);
        if (!MutationAuthority(owner, job.Record.Machine, 2.5f)) { Hold(CookingReason.Unverified); return false; }
        owner.InvokeRPC("RPC_RemoveDoneItem", body.transform.position, 1);
        operation.Stage = CookingOperationStage.MachineSent;

        var ordinary = NearbyProducts(station)
            .Where(pair => !before.ContainsKey(pair.Key))
            .ToArray();
        bool observed = ordinary.Length == 1 && ordinary[0].Value.m_itemData.m_stack == 1
            && EconomyInventory.Prefab(ordinary[0].Value.m_itemData) == job.Record.Output;
        return SaveReceipt(operation, observed && job.AcknowledgeRelease(operation.Id, Slots(station)[slot].Empty,
            ordinary[0].Key,
            ordinary[0].Value.m_itemData.m_stack));
    }

    /// <summary>
    /// Picks up the recorded drop. It re-confirms the Pickup step, predicts the pack with one added
    /// unit, saves the pending operation, checks authority within 2 m and calls the body's native
    /// pickup. It then demands exactly one more output, an unchanged input count, and a matching
    /// persisted pack.
    /// </summary>
    private bool Pickup(ItemDrop drop)
    {
        if (!drop || job is null) return false;
        drop.Load();
        if (job.Next(Facts(Machine())).Kind != CookingStepKind.Pickup) return false;
        ZNetView? productView = drop.GetComponent<ZNetView>();
        string productKey = Key(productView);
        int before = Count(job.Record.Output), inputBefore = Count(job.Record.Input);
        Inventory after = EconomyInventory.Copy(body.GetInventory());
        ItemDrop.ItemData product = drop.m_itemData.Clone();
        // Only a single-unit drop that fits into the copied pack proceeds; otherwise nothing is
        // recorded.
        if (product.m_stack != 1 || !after.AddItem(product)) return false;
        byte[] expected = EconomyInventory.Capture(after);
        CookingOperation operation = Prepare(CookingOperationKind.Pickup, before, expected, 0D, 0D);
        if (!productView || !MutationAuthority(productView, productKey, 2f))
        { Hold(CookingReason.Unverified); return false; }

        bool native = body.Pickup(drop.gameObject, false, true);
        int actual = Count(job.Record.Output);
        operation.AfterCount = actual; operation.Stage = CookingOperationStage.MachineSent;
        // The receipt is acknowledged only if the native pickup reported success, inputs are
        // unchanged, the output count rose by exactly one, and the live and persisted packs match
        // the prediction.
        bool unchanged = native && inputBefore == Count(job.Record.Input)
                         && CookingRules.ExactPickup(before, actual, 1)
                         && EconomyInventory.MatchesSnapshot(body.GetInventory(), expected) && PersistInventory(expected);
        return SaveReceipt(operation,
            job.AcknowledgePickup(operation.Id, productKey, before, actual, native, unchanged));
    }

    // --- bounded exact presentation ---------------------------------------------------------

    public static string ReasonText(CookingReason reason) => reason switch
    {
        CookingReason.None => "",
        CookingReason.PermissionOff => CompanionLocalization.Text("cooking.reason.permissionoff", "Автономная готовка не разрешена", "Autonomous cooking is not permitted"),
        CookingReason.MissingStation => CompanionLocalization.Text("cooking.reason.missingstation", "Не наблюдаю свободную разрешённую стойку для этого продукта", "No observed free permitted cooking rack for this product"),
        CookingReason.MissingMaterial => CompanionLocalization.Text("cooking.reason.missingmaterial", "Нет разрешённого сырья в рюкзаке", "No usable raw input in the pack"),
        CookingReason.MissingFuel => CompanionLocalization.Text("cooking.reason.missingfuel", "Для печи нет топлива сверх запаса", "No oven fuel above the reserve"),
        CookingReason.MissingFire => CompanionLocalization.Text("cooking.reason.missingfire", "Стойке нужен действующий безопасный огонь", "The rack needs an active safe fire"),
        CookingReason.MissingRoof => CompanionLocalization.Text("cooking.reason.missingroof", "Огню нужна крыша или свободный выход дыма", "The fire needs weather cover or a clear smoke outlet"),
        CookingReason.UnsafeWood => CompanionLocalization.Text("cooking.reason.unsafewood", "Этот огонь может поджечь соседние постройки: готовка остановлена", "This fire could ignite neighbouring structures: cooking stopped"),
        CookingReason.NoCapacity => CompanionLocalization.Text("cooking.reason.nocapacity", "Нет места для настоящего готового продукта", "No capacity for the real cooked product"),
        CookingReason.ForeignSlot => CompanionLocalization.Text("cooking.reason.foreignslot", "В стойке есть чужая еда; её не трогаю", "The rack contains another user's food"),
        CookingReason.Burnt => CompanionLocalization.Text("cooking.reason.burnt", "Штатная станция сожгла сырьё; готовая еда не засчитана", "The stock station burnt the input; no food was credited"),
        CookingReason.Finished => CompanionLocalization.Text("cooking.reason.finished", "Готовка подтверждена настоящим приростом рюкзака", "Cooking confirmed by the real pack increase"),
        CookingReason.Cancelled => CompanionLocalization.Text("cooking.reason.cancelled", "Готовка отменена; загруженное сырьё осталось в стойке", "Cooking cancelled; loaded input remains in the rack"),
        CookingReason.Reloaded => CompanionLocalization.Text("cooking.reason.reloaded", "Готовка прервана загрузкой; повторный расход запрещён до проверки", "Cooking interrupted by reload; spending waits for verification"),
        CookingReason.NotReady => CompanionLocalization.Text("cooking.reason.notready", "Не готов: нет живого командира рядом или тело занято", "Not ready: no living commander nearby or the body is busy"),
        CookingReason.Ownership => CompanionLocalization.Text("cooking.reason.ownership", "Станция сейчас не под моим управлением", "The station is not under my control right now"),
        CookingReason.Forbidden => CompanionLocalization.Text("cooking.reason.forbidden", "Станция стоит в чужой защищённой зоне", "The station stands inside somebody else's protected area"),
        CookingReason.Combat => CompanionLocalization.Text("cooking.reason.combat", "Рядом опасность: готовку приостановил", "Danger nearby: cooking paused"),
        CookingReason.InventoryBusy => CompanionLocalization.Text("cooking.reason.inventorybusy", "Занят другим делом с рюкзаком: закончи или отмени его", "Busy with another task that holds my pack: finish or cancel it first"),
        CookingReason.Full => CompanionLocalization.Text("cooking.reason.full", "В стойке нет свободного места", "The rack has no free slot"),
        CookingReason.TooFar => CompanionLocalization.Text("cooking.reason.toofar", "Станция слишком далеко", "The station is too far away"),
        CookingReason.Invisible => CompanionLocalization.Text("cooking.reason.invisible", "Не вижу станцию: мешает стена или предмет", "I cannot see the station: a wall or object is in the way"),
        CookingReason.InvalidObservation => CompanionLocalization.Text("cooking.reason.invalidobservation", "Не могу надёжно прочитать состояние станции", "I cannot read the station state reliably"),
        CookingReason.Unverified => CompanionLocalization.Text("cooking.reason.unverified", "Прежний заказ не подтверждён: журнал удерживает остаток до проверки", "The earlier order is not verified: the ledger holds the remainder until it is checked"),
        CookingReason.Timeout => CompanionLocalization.Text("cooking.reason.timeout", "Готовка не уложилась в разумное время и остановлена", "Cooking took too long and was stopped"),
        CookingReason.DropMissing => CompanionLocalization.Text("cooking.reason.dropmissing", "Не вижу готовое блюдо там, где оно появилось", "I cannot see the finished dish where it appeared"),
        CookingReason.Taken => CompanionLocalization.Text("cooking.reason.taken", "Кто-то забрал блюдо из стойки или с земли; в рюкзак оно не попало и не засчитано", "Somebody took the dish from the rack or the ground; it never reached the pack and is not credited"),
        CookingReason.Unsupported => CompanionLocalization.Text("cooking.reason.unsupported", "Не знаю такого рецепта для стойки или печи", "No known recipe for the rack or oven"),
        _ => CompanionLocalization.Text("cooking.reason." + reason.ToString().ToLowerInvariant(),
            "Готовка ждёт безопасного подтверждённого состояния: " + reason,
            "Cooking waits for a safe verified state: " + reason)
    };

    private void Update()
    {
        // Retries recovery of a held operation once per second without writing anything off.
        if (Time.time < nextRecover) return; nextRecover = Time.time + 1f; RecoverHeld(false);
    }
    /// <summary>
    /// Settles a pending operation from what the pack and station show now. With writeOff set, an
    /// unprovable operation may be written off instead of staying held. It returns true only when a
    /// verdict or write-off was saved.
    /// </summary>
    internal bool RecoverHeld(bool writeOff)
    {
        // It needs a loaded job with a pending operation and a ready owner. A failed ledger is
        // only accepted when opHold marks a held operation.
        if ((!loaded || job is null) && !EnsureLoaded() || job?.Record.Pending is null || failed && !opHold || !OwnerReady())
            return false;
        CookingOperation operation = job.Record.Pending!; CookingStation? station = Machine();
        CookingFacts facts = Facts(station); ItemDrop? listed = Product();
        // Evidence for the verdict: whether the pack equals the before or after snapshot (an empty
        // snapshot never matches), the count of the item this kind of operation touches, station
        // readings, and whether the drop is present or gone.
        CookingRecoveryFacts recovery = new()
        {
            InventoryBefore = operation.InventoryBefore.Length != 0
                              && EconomyInventory.MatchesSnapshot(body.GetInventory(), operation.InventoryBefore),
            InventoryAfter = operation.InventoryAfter.Length != 0
                             && EconomyInventory.MatchesSnapshot(body.GetInventory(), operation.InventoryAfter),
            Count = Count(operation.Kind == CookingOperationKind.Refuel ? job.Record.FuelItem
                          : operation.Kind == CookingOperationKind.Load ? job.Record.Input : job.Record.Output),
            MachineObserved = station && facts.Found && facts.Owned && facts.Spec is not null
                              && CookingRules.ValidSlots(facts),
            Slots = facts.Slots, Fuel = facts.Fuel, DropPresent = listed is not null,
            DropGone = listed is null && job.Record.Drop.Length > 0 && ZdoGone(job.Record.Drop),
        };
        bool recovered = job.Recover(recovery, out CookingRecoveryVerdict verdict);
        // A write-off is attempted only when recovery itself could not decide.
        bool wrote = !recovered && writeOff && job.WriteOff();
        if (!recovered && !wrote)
        {
            LastReason = RecoveryText(CookingRecoveryVerdict.Held, false);
            return false;
        }
        LastReason = RecoveryText(verdict, wrote);
        CompanionDiagnostics.Record(body, "cook-recover-" + (wrote ? "writeoff" : verdict.ToString()),
            "kind=" + operation.Kind + "; loaded=" + job.Record.Loaded + "; received=" + job.Record.Received
            + "; lost=" + job.Record.Lost + "; fuelLoads=" + job.Record.FuelLoads);
        // A verdict that cannot be saved leaves the flags as they are, so the next Update retries.
        if (!Save()) return false;
        // A saved verdict clears a hold that Hold set while an operation was pending.
        if (opHold) { failed = false; opHold = false; }
        if (!Active) EndFireService();
        return true;
    }

    /// <summary>
    /// Fixed text for a held, unproven operation, for callers outside this class.
    /// </summary>
    internal static string HeldText => RecoveryText(CookingRecoveryVerdict.Held, false);

    /// <summary>
    /// A write-off message takes priority over the verdict. Any verdict without its own text,
    /// including Held, gets the instruction to repeat the order or cancel cooking.
    /// </summary>
    private static string RecoveryText(CookingRecoveryVerdict verdict, bool writtenOff)
    {
        if (writtenOff) return CompanionLocalization.Text("cooking.recover.writtenoff", "Неподтверждённую операцию со стойкой списал: без возврата и без выдуманной еды", "The unproven rack operation was written off: no refund and no invented food");
        return verdict switch
        {
            CookingRecoveryVerdict.Nothing => CompanionLocalization.Text("cooking.recover.nothing", "Прерванная операция не успела начаться: рюкзак и стойка прежние", "The interrupted operation never started: the pack and the rack are unchanged"),
            CookingRecoveryVerdict.LoadDone or CookingRecoveryVerdict.RefuelDone or CookingRecoveryVerdict.PickupDone =>
                CompanionLocalization.Text("cooking.recover.proven", "Прерванная операция подтверждена по рюкзаку и стойке и записана", "The interrupted operation is proven by the pack and the rack and was recorded"),
            CookingRecoveryVerdict.LoadLost or CookingRecoveryVerdict.RefuelLost or CookingRecoveryVerdict.ReleaseLost =>
                CompanionLocalization.Text("cooking.recover.lost", "Сырьё или блюдо ушло, но в нужном месте его не найти: возврата и еды не засчитываю", "The unit is gone and cannot be found where it should be: no refund and no food is credited"),
            _ => CompanionLocalization.Text("cooking.order.held", "Прошлая операция со стойкой не подтверждена: по рюкзаку и стойке этого не доказать. Повтори заказ, чтобы я проверил снова, или скажи «отмени готовку»: спишу её без возврата и без выдумки", "The last rack operation is not proven: the pack and the rack cannot show it. Repeat the order and I will check again, or say \"cancel cooking\": I will write it off with no refund and no invention"),
        };
    }

    /// <summary>
    /// Adapter handed to CookingExecutionDriver. Each call does nothing when the station (or the
    /// drop, for Pickup) no longer exists as a Unity object; otherwise it forwards to the host's
    /// method.
    /// </summary>
    private sealed class NativeOperations : ICookingOperationPort
    {
        private readonly CompanionCooking host;
        private readonly CookingStation? station;
        public NativeOperations(CompanionCooking host, CookingStation? station) { this.host = host; this.station = station; }
        public bool Load(int slot) => station && host.Load(station, slot);
        public bool Refuel() => station && host.Refuel(station);
        public bool Release(int slot) => station && host.Release(station, slot);
        /// <summary>
        /// The drop is resolved again from the record at call time rather than captured at
        /// construction.
        /// </summary>
        public bool Pickup() { ItemDrop? item = host.Product(); return item && host.Pickup(item); }
    }
}
