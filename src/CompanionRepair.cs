/*
 * Lets an NPC companion restore the durability of its own carried items at nearby crafting
 * stations, and craft a fresh harvest tool when every carried copy is spent and cannot be
 * repaired. Order, SetStanding, TryBeginForHarvest and TryBeginProactive check the commander gate,
 * pick an item and a station, and start work. Drive is then called with a frame delta and a combat
 * flag; it runs pending release first, then a field shelter, then a replacement, and otherwise the
 * repair errand, which reads the game through the nested World adapter. A replacement writes a
 * marker into the same ZDO int that holds the standing permission, so that RecoveryTick, called
 * from Update, can release an economy task and a crafting permission left behind by an earlier
 * session. Each repair is saved and compared with the persisted inventory, and is rolled back when
 * they differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

// The NPC repairs its own equipment at crafting stations. A repair uses no
// materials. Every change is local and is checked before success is reported.
// The control flow lives in RepairErrand.
public sealed class CompanionRepair : MonoBehaviour
{
    // The owner's standing repair permission, kept per NPC on its own ZDO.
    internal const string PermissionKey = "lc_repair_perm";

    /// <summary>
    /// Both are fetched in Awake. Every other method assumes Awake has already run.
    /// </summary>
    private CompanionHumanoid body = null!;
    private ZNetView view = null!;
    /// <summary>
    /// Passed to the errand in Awake and to every RepairRules.SelectItem call, so item choice and
    /// the errand share one record of attempts.
    /// </summary>
    private readonly RepairLedger ledger = new();
    /// <summary>
    /// Display names of the items Apply verified during the current errand. Conclude builds the
    /// result sentence from it, and BeginState and ResetExecution clear it.
    /// </summary>
    private readonly List<string> repairedNames = new();
    /// <summary>
    /// The latest outcome sentence. StatusText and LastResult show it, and Finish, Conclude,
    /// ShelterTick and ResetExecution overwrite it.
    /// </summary>
    private string lastResult = "";
    private string status = "";
    private float concludedAt = float.NegativeInfinity;
    private RepairErrand errand = null!;
    private World world = null!;
    /// <summary>
    /// Copied from errand.Reason when Conclude runs.
    /// </summary>
    private RepairReason lastReason;

    // While a task repair runs, tools of the task's skill and tier are marked
    // as the current task's tools.
    private bool taskTool;
    /// <summary>
    /// Set whenever an outcome is ready. ConsumeConcluded hands it out once and clears it, and
    /// BeginState clears it for a new errand.
    /// </summary>
    private bool concludedPending;
    /// <summary>
    /// True when the running errand came from a harvest task. Conclude reports a task errand that
    /// repaired nothing as a harvest issue.
    /// </summary>
    private bool taskOrigin;
    /// <summary>
    /// The lc_last_command value and ZDO owner captured in BeginState. ResetExecution compares them
    /// with the live ZDO to decide whether the errand survives.
    /// </summary>
    private long errandCommand;
    private long errandOwner;
    private Skills.SkillType taskSkill;
    private int taskTier;
    /// <summary>
    /// Set 30 s ahead after any failed proactive attempt, so a worn tool is not re-evaluated every
    /// frame.
    /// </summary>
    private float proactiveBlockedUntil;
    /// <summary>
    /// Next time MaybeStartStanding may look. Combat, a missing Standing permission or an early
    /// call return before it is advanced, so those cases are checked again on the next call.
    /// </summary>
    private float autoCheckAt;
    /// <summary>
    /// Refusal cache for one task. Refuse fills these three fields for 2 s, and TryBeginForHarvest
    /// replays the text while the same task asks again.
    /// </summary>
    private float refusalUntil;
    private long refusalTask;
    private string refusalText = "";
    /// <summary>
    /// The station named in messages. World.TryFindStation sets it as a side effect, Drive sets it
    /// on Move and Wait steps, and MaybeStartStanding sets it after a begin.
    /// </summary>
    private CraftingStation? currentStation;

    // When a tool cannot be repaired, it is replaced. The economy crafts a new
    // one, sometimes after the NPC has fetched the missing materials from
    // allowed chests. A marker on the ZDO records the replacement so that a
    // restart can release what this NPC itself started.
    private bool replacing;
    /// <summary>
    /// Prefab name of the tool being replaced. It is empty when no replacement runs.
    /// </summary>
    private string replaceItem = "";
    /// <summary>
    /// One leg per (chest, item, units) line of the fetch plan. FetchTick works through them in
    /// list order.
    /// </summary>
    private readonly List<FetchLeg> fetchLegs = new();
    /// <summary>
    /// Whether queueing the craft added a crafting permission. Finish turns it into releaseItem so
    /// the permission can be revoked afterwards.
    /// </summary>
    private bool replaceAddedPermission;
    /// <summary>
    /// Mirrors whether the ZDO marker is known to be written. RunRelease clears a marker it sees
    /// set while no replacement runs.
    /// </summary>
    private bool markerSet;
    /// <summary>
    /// Becomes true once the marker check has finished for this ownership. Update resets it
    /// whenever this client is not the owner, so regaining ownership runs recovery again.
    /// </summary>
    private bool recoveryDone;
    private float nextRecoveryCheck;
    /// <summary>
    /// Economy task id of the queued craft. Empty during the fetch stage, when the leg tasks carry
    /// their own ids.
    /// </summary>
    private string replaceTaskId = "";
    /// <summary>
    /// Release work still owed: an economy task to abort and a prefab whose added permission must
    /// be revoked. While either is non-empty, TryBeginReplacement refuses to start a new
    /// replacement.
    /// </summary>
    private string releaseTaskId = "";
    private string releaseItem = "";
    private ReplaceStage replaceStage;
    private string fetchNote = "";
    private Skills.SkillType replaceSkill;
    private int replaceTier;
    /// <summary>
    /// The task whose attempts replaceAttempts counts. A different task id resets the count and the
    /// blocked note.
    /// </summary>
    private long budgetTask;
    /// <summary>
    /// A task whose replacement was deferred, together with deferUntil, one second after the
    /// deferral. TryBeginForHarvest returns false for that task until then.
    /// </summary>
    private long deferTask;
    private int replaceAttempts;
    /// <summary>
    /// Seconds of active fetch or craft work. Combat frames are not added, and 240 s ends the
    /// replacement as a timeout.
    /// </summary>
    private float replaceActive;
    /// <summary>
    /// Set 5 s ahead by Backoff and 60 s ahead by a failed Finish. ToolReplacementRules.MayStart
    /// reads it together with the attempt count.
    /// </summary>
    private float replaceBlockedUntil;
    private float deferUntil;
    private string blockedNote = "";
    /// <summary>
    /// Last line sent to the commander and when, in unscaled time. Announce uses them to drop a
    /// repeat within 20 s.
    /// </summary>
    private string spokenText = "";
    /// <summary>
    /// Same pair for blocked notes, which ReportBlocked drops when repeated within 90 s.
    /// </summary>
    private string blockedSpoken = "";
    private float spokenAt = float.NegativeInfinity;
    private float blockedSpokenAt = float.NegativeInfinity;

    // Field shelter: a command to repair at a station that only lacks a roof
    // first asks the building system for a shelter, then repairs as usual.
    // A reset or a new command takes the claim back.
    private bool shelterPending;
    /// <summary>
    /// Station the shelter is built over. ShelterTick ends the shelter when it is destroyed.
    /// </summary>
    private CraftingStation? shelterStation;
    /// <summary>
    /// Scope and command identity of the order that asked for the shelter. The repair begun after
    /// the roof stands reuses them, and ResetExecution checks them.
    /// </summary>
    private RepairScope shelterScope;
    private long shelterCommand;
    private long shelterOwner;

    // One approach decision per station: a spot near the station with a
    // navmesh path. A spot where the walk stalls is written off and the
    // next one is tried.
    private int approachStation;
    private bool approachHave;
    private Vector3 approachPoint;
    private float approachRadius;
    /// <summary>
    /// Smallest horizontal distance to the spot seen so far. A new reading must beat it by 0.5 m to
    /// count as progress.
    /// </summary>
    private float approachBest;
    private float approachProgressAt;
    /// <summary>
    /// While now is before this time, no new spot is picked and the walk goes to the station
    /// itself.
    /// </summary>
    private float approachRetryAt;
    private readonly List<ApproachSpot> approachTried = new();
    /// <summary>
    /// Lazily built static layer mask for the capsule check. Zero means it has not been built yet.
    /// </summary>
    private static int approachMask;

    /// <summary>
    /// The ObjectDB instance the recipe cache was filled from. RecipeFor clears the cache when
    /// ObjectDB.instance changes.
    /// </summary>
    private ObjectDB? recipeDb;
    private readonly Dictionary<string, Recipe?> recipes = new(StringComparer.Ordinal);
    /// <summary>
    /// Static scratch list shared by all instances. TryFindStation clears it before each fill and
    /// after use.
    /// </summary>
    private static readonly List<CraftingStation> stationBuffer = new();

    /// <summary>
    /// True while a repair errand runs or a replacement owns the NPC.
    /// </summary>
    public bool Active => errand is { Running: true } || replacing;
    public string LastResult => lastResult;

    /// <summary>
    /// SetStanding stores 1 for allowed and 2 for forbidden in the low two bits of the int. The
    /// other bits are kept and also carry the replacement marker through ToolReplacementRules, so
    /// the marker does not affect how the permission reads.
    /// </summary>
    internal RepairPermission StandingPermission
    {
        get
        {
            // Without a valid view there is no ZDO to read, so the permission reads as None.
            if (view == null || !view.IsValid())
            {
                return RepairPermission.None;
            }
            int stored = view.GetZDO().GetInt(PermissionKey, 0);
            if (ToolReplacementRules.IsStanding(stored))
            {
                return RepairPermission.Standing;
            }
            return ToolReplacementRules.IsForbidden(stored) ? RepairPermission.Forbidden : RepairPermission.None;
        }
    }

    /// <summary>
    /// World is handed this instance so it can read the body and the task-tool fields directly.
    /// </summary>
    private void Awake()
    {
        body = GetComponent<CompanionHumanoid>();
        view = GetComponent<ZNetView>();
        errand = new RepairErrand(ledger);
        world = new World(this);
    }

    // The replacement bookkeeping runs on the owning client about once a
    // second. A marker left over from before a restart is released once the
    // economy is ready.
    private void Update()
    {
        // A non-owner does nothing and forgets that recovery ran, so taking ownership later checks
        // the marker again.
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            recoveryDone = false;
            return;
        }
        if (Time.unscaledTime < nextRecoveryCheck)
        {
            return;
        }
        // Unscaled time keeps this one-second cadence independent of Time.timeScale.
        nextRecoveryCheck = Time.unscaledTime + 1.0f;
        try
        {
            RecoveryTick();
        }
        catch (Exception exception)
        {
            // The exception is recorded and swallowed, so one failing tick does not stop later
            // ticks.
            CompanionDiagnostics.Record(body, "repair-replace-recovery", exception.GetType().Name);
        }
    }

    /// <summary>
    /// Looks up a localization key, with a Russian and an English fallback text.
    /// </summary>
    private static string T(string key, string ru, string en) => CompanionLocalization.Text(key, ru, en);

    internal static string ReasonText(RepairReason reason) =>
        T(RepairText.Key(reason), RepairText.Russian(reason), RepairText.English(reason));

    /// <summary>
    /// Any scope other than Gear or Tools reads as all worn items.
    /// </summary>
    private static string ScopeText(RepairScope scope) => scope switch
    {
        RepairScope.Gear => T("repair.scope.gear", "снаряжение", "gear"),
        RepairScope.Tools => T("repair.scope.tools", "инструменты", "tools"),
        _ => T("repair.scope.all", "все вещи с износом", "all worn items"),
    };

    /// <summary>
    /// Localizes a game token and returns the raw token when there is no localization instance or
    /// the call throws.
    /// </summary>
    private static string Display(string token)
    {
        try
        {
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }
        catch (Exception)
        {
            return token;
        }
    }

    private static string StationName(CraftingStation? station) =>
        station ? Display(station!.m_name) : "";

    // Checks that owner authority and a live commander hold right now.
    private bool CommanderGate()
    {
        // Besides owner authority and a healthy, ready NPC, this requires that ZNet has no peer
        // connections and that the live local player is the NPC's recorded commander.
        return view != null && view.IsValid() && view.IsOwner() && body.StateReady && !body.IsDead()
            && !body.PersistenceError && !body.Survival.Failed
            && ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0
            && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead()
            && Player.m_localPlayer.GetPlayerID() == body.Commander;
    }

    private bool Authorized(Player player)
    {
        // The caller must be the very local player object, not just a player with the same ID.
        return CommanderGate() && player != null && ReferenceEquals(player, Player.m_localPlayer);
    }

    // A direct order: the NPC picks one worn item in the scope, finds a
    // station that can repair it and starts the errand.
    internal DialogueExecutionResult Order(Player player, RepairScope scope)
    {
        if (!Authorized(player))
        {
            return DialogueExecutionResult.Rejected(
                T("repair.not_ready", "Ремонт сейчас недоступен: нужен живой командир рядом и готовое состояние.", "Repair is unavailable right now: I need my commander nearby and a ready state."));
        }
        // markTask false, so no item is flagged as a current task tool for an ordered repair.
        world.Refresh(markTask: false);
        float now = Time.time;
        // A negative index means nothing in the scope qualifies, and reason says why. That reason
        // becomes the refusal text.
        int index = RepairRules.SelectItem(world, RepairPermission.Order, scope, ledger, now, out RepairReason reason);
        if (index < 0)
        {
            return DialogueExecutionResult.Rejected(ReasonText(reason));
        }
        RepairItemFacts item = world.GetItem(index);
        if (!world.TryFindStation(item, 40f, out RepairStationFacts station, out RepairReason stationReason))
        {
            // A failed search that still reports Ok is shown as NoStationFound, so the refusal
            // never reads as success.
            return DialogueExecutionResult.Rejected(ReasonText(stationReason == RepairReason.Ok ? RepairReason.NoStationFound : stationReason));
        }
        RepairReason verdict = RepairRules.StationVerdict(item, station);
        // An unusable station may only lack a roof. BeginShelter returns a result when a shelter
        // starts or is refused, and null lets the plain rejection below run.
        if (verdict == RepairReason.StationUnusable
            && BeginShelter(world.StationById(station.Id), scope) is { } sheltered)
        {
            return sheltered;
        }
        if (verdict != RepairReason.Ok)
        {
            return DialogueExecutionResult.Rejected(ReasonText(verdict));
        }
        // A new order replaces whatever errand runs, so that errand is cancelled before Begin.
        if (errand.Running)
        {
            errand.Cancel(RepairReason.Cancelled, now);
        }
        // The errand is keyed to lc_last_command, the same value BeginState records, which
        // ResetExecution later compares with the live ZDO.
        if (!errand.Begin(RepairPermission.Order, scope, 40f,
                view.GetZDO().GetLong("lc_last_command", 0L), now, out RepairReason beginReason))
        {
            return DialogueExecutionResult.Rejected(ReasonText(beginReason));
        }
        BeginState(fromTask: false);
        // The station name comes from currentStation, which the TryFindStation call above set.
        return DialogueExecutionResult.Accepted(
            T("repair.order.accepted", "Принято: иду чинить {0} к станции «{1}». Материалы не нужны, прочность вернётся до штатного максимума; результат подтвержу после ремонта.", "Understood: I am going to repair {0} at the \"{1}\" station. No materials are needed; durability returns to the stock maximum, and I will confirm after the repair.")
                .Replace("{0}", ScopeText(scope))
                .Replace("{1}", StationName(currentStation)));
    }

    // The owner's standing permission. A refusal stops only an errand or a
    // replacement that depended on it.
    internal DialogueExecutionResult SetStanding(Player player, bool allowed)
    {
        if (!Authorized(player))
        {
            return DialogueExecutionResult.Rejected(
                T("repair.not_ready", "Ремонт сейчас недоступен: нужен живой командир рядом и готовое состояние.", "Repair is unavailable right now: I need my commander nearby and a ready state."));
        }
        ZDO zdo = view.GetZDO();
        // Example: the stored value 14 has forbidden bits 2. Allowing gives (14 & ~3) | 1 = 12 | 1
        // = 13, and the upper bits, 12, stay as they were.
        int bits = allowed ? 1 : 2;
        int stored = zdo.GetInt(PermissionKey, 0);
        zdo.Set(PermissionKey, (stored & ~3) | bits);
        // The value is read back, and a mismatch in the low two bits is reported as not saved.
        if ((zdo.GetInt(PermissionKey, 0) & 3) != bits)
        {
            return DialogueExecutionResult.Rejected(
                T("repair.perm_unsaved", "Разрешение на ремонт не удалось сохранить; прежнее оставлено.", "I could not save the repair permission; the previous one is kept."));
        }
        // An ordered errand survives a refusal. Errands begun under any other permission are
        // cancelled with Forbidden.
        if (!allowed && errand.Running && errand.Permission != RepairPermission.Order)
        {
            errand.Cancel(RepairReason.Forbidden, Time.time);
        }
        // A running replacement is ended through Finish, which also schedules the release of its
        // task and permission.
        if (!allowed && replacing)
        {
            Finish(false, T("repair.replace.forbidden", "самостоятельные действия с имуществом запрещены", "acting on my own gear is forbidden"), out _);
        }
        return DialogueExecutionResult.Accepted(allowed
            ? T("repair.allow", "Разрешено: буду сам чинить своё снаряжение у ближайшей станции, когда останется 20% прочности или меньше, и всегда чинить инструмент текущей добычи. Материалы не нужны.", "Allowed: I will repair my own gear at the nearest station when 20% durability or less is left, and always repair the tool of the current harvest. No materials are needed.")
            : T("repair.forbid", "Понял: сам снаряжение чинить не буду, даже инструмент добычи. Разовый ремонт — по команде «почини инструменты».", "Understood: I will not repair gear on my own, not even the harvest tool. A one-off repair needs the command \"repair your tools\"."));
    }

    // State for the status report: the wear of the NPC's own gear, the
    // permission and whether a station is in reach.
    public string StatusText()
    {
        // The whole report is guarded, so a status query returns a sentence naming the exception
        // type instead of throwing.
        try
        {
            if (view == null || !view.IsValid())
            {
                return T("repair.not_ready", "Ремонт сейчас недоступен: нужен живой командир рядом и готовое состояние.", "Repair is unavailable right now: I need my commander nearby and a ready state.");
            }
            world.Refresh(markTask: false);
            List<string> parts = new();
            List<string> worn = new();
            // Only worn items are listed. A broken one gets a broken tag after its durability.
            for (int index = 0; index < world.ItemCount; index++)
            {
                RepairItemFacts facts = world.GetItem(index);
                if (!facts.Worn)
                {
                    continue;
                }
                worn.Add(RepairText.Describe(Display(facts.Name), facts.Durability, facts.MaxDurability)
                    + (facts.Broken ? " (" + T("repair.broken", "сломано", "broken") + ")" : ""));
            }
            parts.Add(worn.Count == 0
                ? T("repair.status.none", "Все мои вещи с износом целы.", "All my items with wear are intact.")
                : T("repair.status.worn", "Износ моих вещей: ", "Wear of my items: ") + string.Join("; ", worn) + ".");
            RepairPermission permission = StandingPermission;
            parts.Add(permission == RepairPermission.Forbidden
                ? T("repair.status.forbidden", "Сам чинить запрещено.", "Repairing by myself is forbidden.")
                : permission == RepairPermission.Standing
                    ? T("repair.status.allowed", "Сам чиню при 20% и ниже.", "I repair by myself at 20% or less.")
                    : T("repair.status.default", "Сам чиню только инструмент текущей добычи; остальное — по команде.", "I repair by myself only the tool of the current harvest; the rest on command."));
            if (worn.Count > 0)
            {
                // The report uses the item an order would pick. TryFindStation also updates
                // currentStation, which StationName reads below.
                int index = RepairRules.SelectItem(world, RepairPermission.Order, RepairScope.All, ledger, Time.time, out RepairReason reason);
                if (index >= 0)
                {
                    RepairItemFacts facts = world.GetItem(index);
                    string near;
                    if (!world.TryFindStation(facts, 40f, out RepairStationFacts station, out RepairReason stationReason))
                    {
                        near = ReasonText(stationReason == RepairReason.Ok ? RepairReason.NoStationFound : stationReason);
                    }
                    else
                    {
                        RepairReason verdict = RepairRules.StationVerdict(facts, station);
                        near = verdict == RepairReason.Ok
                            ? T("repair.status.station", "Подходящая станция: «{0}» в {1} м.", "Suitable station: \"{0}\" {1} m away.")
                                .Replace("{0}", StationName(currentStation))
                                .Replace("{1}", station.Distance.ToString("0"))
                            : ReasonText(verdict);
                    }
                    parts.Add(near);
                }
            }
            if (lastResult.Length > 0)
            {
                parts.Add(T("repair.status.last", "Последний ремонт: ", "Last repair: ") + lastResult);
            }
            // The live step status is added only while an errand or a replacement runs.
            if (Active)
            {
                parts.Add(status);
            }
            return string.Join(" ", parts);
        }
        catch (Exception exception)
        {
            return T("repair.status.error", "Состояние ремонта не удалось прочитать: ", "I could not read the repair state: ") + exception.GetType().Name;
        }
    }

    // Repair of the harvest tool before a work order may use it. When the
    // tool cannot be repaired, a replacement is tried instead.
    internal bool TryBeginForHarvest(Skills.SkillType skill, int tier, long task, ref string message)
    {
        // A true result holds the harvest and message says why; false means this component does
        // not hold it. A running replacement holds it with its current status.
        if (replacing)
        {
            message = status;
            return true;
        }
        // When the gate fails or an errand already runs, the result is whether an errand runs, and
        // message is left unchanged.
        if (!CommanderGate() || errand.Running)
        {
            return errand is { Running: true };
        }
        // After a deferral the same task gets false for one second, so logistics can act first.
        if (Time.time < deferUntil && deferTask == task)
        {
            return false;
        }
        // A false result here covers both a usable copy and spent copies that cannot be repaired.
        // OwnToolsAllSpent separates them: for example, three carried axes at 0 durability that
        // are marked not repairable lead to a replacement.
        if (!OwnToolNeedsRepair(skill, tier))
        {
            if (!OwnToolsAllSpent(skill, tier))
            {
                return false;
            }
            if (TryBeginReplacement(skill, tier, task,
                    T("repair.replace.unrepairable", "инструмент не подлежит ремонту", "the tool cannot be repaired"), out string replaced) != ReplaceStart.Started)
            {
                ReportBlocked(replaced);
                return false;
            }
            message = status;
            return true;
        }
        float now = Time.time;
        // A refusal given to this task in the last 2 s is repeated instead of being worked out
        // again.
        if (now < refusalUntil && refusalTask == task)
        {
            message = refusalText;
            return true;
        }
        if (StandingPermission == RepairPermission.Forbidden)
        {
            return Refuse(task, now, ReasonText(RepairReason.Forbidden), ref message);
        }
        // The task skill and tier must be set before Refresh so that matching copies are described
        // as task tools.
        SetTaskTool(skill, tier);
        world.Refresh(markTask: true);
        string broken = T("repair.harvest.broken", "Инструмент сломан или изношен. ", "The tool is broken or worn out. ");
        string hint = " " + T("repair.harvest.hint", "Что делать: дай мне другой такой же инструмент или построй над верстаком крышу («построй мастерскую»).", "What to do: hand me another tool of the same kind, or roof the workbench (\"build a workshop\").");
        // CurrentTask permission with Tools scope, so only the harvest tool class is considered.
        int index = RepairRules.SelectItem(world, RepairPermission.CurrentTask, RepairScope.Tools, ledger, now, out RepairReason reason);
        if (index < 0)
        {
            return Impossible(reason, skill, tier, task, now, broken, hint, ref message);
        }
        RepairItemFacts item = world.GetItem(index);
        if (!world.TryFindStation(item, 40f, out RepairStationFacts station, out RepairReason stationReason))
        {
            return Impossible(stationReason == RepairReason.Ok ? RepairReason.NoStationFound : stationReason, skill, tier, task, now, broken, hint, ref message);
        }
        RepairReason verdict = RepairRules.StationVerdict(item, station);
        if (verdict != RepairReason.Ok)
        {
            return Impossible(verdict, skill, tier, task, now, broken, hint, ref message);
        }
        // An ErrandBudget refusal returns false without text; other refusals are cached along with
        // the last result.
        if (!errand.Begin(RepairPermission.CurrentTask, RepairScope.Tools, 40f, task, now, out reason))
        {
            if (reason == RepairReason.ErrandBudget)
            {
                return false;
            }
            return Refuse(task, now, ReasonText(reason) + " " + (lastResult.Length > 0 ? lastResult : ""), ref message);
        }
        BeginState(fromTask: true);
        // currentStation was set by the TryFindStation call above.
        message = T("repair.started_harvest", "Инструмент сломан: иду чинить к станции «{0}», потом вернусь к добыче.", "The tool is broken: I am going to repair it at the \"{0}\" station, then I return to the harvest.")
            .Replace("{0}", StationName(currentStation));
        return true;
    }

    // Remembers a refusal for the task briefly so that it is not re-evaluated
    // every frame.
    private bool Refuse(long task, float now, string text, ref string message)
    {
        // Always returns true, so the caller holds the harvest and shows the text.
        refusalTask = task;
        refusalText = text;
        refusalUntil = now + 2.0f;
        message = text;
        return true;
    }

    // A repair that is impossible for good tries the replacement path before
    // refusing.
    private bool Impossible(RepairReason reason, Skills.SkillType skill, int tier, long task,
        float now, string broken, string hint, ref string message)
    {
        // Only reasons that ToolReplacementRules counts as permanently impossible try a
        // replacement. A deferred replacement returns false, and a failed one adds its note after
        // the refusal.
        string refusal = broken + ReasonText(reason) + hint;
        if (!ToolReplacementRules.RepairImpossible(reason))
        {
            return Refuse(task, now, refusal, ref message);
        }
        ReplaceStart replaceStart = TryBeginReplacement(skill, tier, task, ReasonText(reason), out string replaceNote);
        if (replaceStart == ReplaceStart.Started)
        {
            message = status;
            return true;
        }
        if (replaceStart == ReplaceStart.Deferred)
        {
            return false;
        }
        return Refuse(task, now, replaceNote.Length > 0 ? refusal + " " + replaceNote : refusal, ref message);
    }

    // True when at least one carried tool of the skill and tier is present and
    // every such copy has no durability left.
    private bool OwnToolsAllSpent(Skills.SkillType skill, int tier)
    {
        // Any copy that does not use durability, or still has some, returns false at once. Copies
        // of another kind neither count nor block.
        bool has = false;
        foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
        {
            if (item?.m_shared == null || item.m_shared.m_skillType != skill || item.m_shared.m_toolTier < tier)
            {
                continue;
            }
            if (!item.m_shared.m_useDurability || item.m_durability > 0.0f)
            {
                return false;
            }
            if (RepairItemOps.KindOf(item) == RepairKind.Tool)
            {
                has = true;
            }
        }
        return has;
    }

    /// <summary>
    /// Outcome of a replacement attempt. Deferred means that logistics was given the first turn.
    /// </summary>
    private enum ReplaceStart : byte { No, Started, Deferred }
    private enum ReplaceStage : byte { None, Fetch, Craft }

    /// <summary>
    /// A verified chest as a ZDOID, with per-prefab counts above its reserve.
    /// </summary>
    private sealed class FetchSource
    {
        internal ZDOID Id;
        internal Dictionary<string, int> Offer = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// One take from one chest. Units is what the plan asked for, Moved is the task's completed
    /// count, and Wait adds up the seconds during which the take could not be queued.
    /// </summary>
    private sealed class FetchLeg
    {
        internal ZDOID Chest;
        internal string Item = "";
        internal int Units;
        internal int Moved;
        internal bool Started;
        internal bool Done;
        internal float Wait;
        internal string TaskId = "";
    }

    /// <summary>
    /// Checks run in a fixed order: budget reset, pending release, attempt limit, permission,
    /// economy presence, station-craft mode, busy logistics, chain readiness, a busy economy, a
    /// tool fetch by logistics, and then the candidate decision. The earlier checks return No
    /// without a note, while later blocks go through Backoff.
    /// </summary>
    private ReplaceStart TryBeginReplacement(Skills.SkillType skill, int tier, long task, string lead, out string note)
    {
        note = "";
        float now = Time.time;
        if (task != budgetTask)
        {
            budgetTask = task;
            replaceAttempts = 0;
            blockedNote = "";
        }
        // A replacement never starts while the previous one still has a task or permission to
        // release.
        if (releaseTaskId.Length > 0 || releaseItem.Length > 0)
        {
            return ReplaceStart.No;
        }
        // The cached blocked note is repeated, so the caller can explain the wait.
        if (!ToolReplacementRules.MayStart(replaceAttempts, now, replaceBlockedUntil))
        {
            note = blockedNote;
            return ReplaceStart.No;
        }
        if (StandingPermission == RepairPermission.Forbidden)
        {
            return ReplaceStart.No;
        }
        CompanionEconomy? economy = GetComponent<CompanionEconomy>();
        if (economy == null)
        {
            return ReplaceStart.No;
        }
        // While station crafting is enabled the replacement path is off, backed off for 5 s.
        if (CompanionEconomy.StationCraftRuntimeEnabled)
        {
            return Backoff(now, T("repair.replace.mode", "автоматическая замена выключена настройкой станционного изготовления", "automatic replacement is off while station crafting is enabled"), out note);
        }
        CompanionLogistics? logistics = GetComponent<CompanionLogistics>();
        // Logistics already at work defers for one second instead of blocking.
        if (logistics != null && logistics.Active)
        {
            return Defer(task, now);
        }
        if (!economy.ChainReady(out string chainBlock))
        {
            return Backoff(now, chainBlock, out note);
        }
        if (economy.ActiveTask != null)
        {
            return Backoff(now, T("repair.replace.busy", "хозяйство занято другим поручением", "the economy is busy with another order"), out note);
        }
        // A same-kind tool the logistics can bring is picked up first.
        if (logistics != null && logistics.OfferToolFetch(skill, tier))
        {
            return Defer(task, now);
        }
        // The fetch sources are computed first, so the crafting decision sees
        // what the allowed chests would add.
        List<FetchSource> sources = FetchSources(economy);
        // Candidates are built with the chest offers, so materials can count what a fetch would
        // add.
        List<ToolReplacementCandidate> candidates = ReplacementCandidates(skill, sources);
        ToolReplacementDecision decision = ToolReplacementRules.Decide(
            skill.ToString(), tier, candidates);
        if (decision.Verdict == ToolReplacementVerdict.FirstCraft
            || decision.Verdict == ToolReplacementVerdict.Fetch)
        {
            ToolReplacementCandidate pick = candidates[decision.Chosen];
            // Plan tuples are (index into sources, item, units), as BeginFetch reads them.
            List<(int, string, int)>? plan = decision.Verdict == ToolReplacementVerdict.Fetch
                ? ToolReplacementRules.PlanFetch(pick.Materials, sources.Select<FetchSource, IReadOnlyDictionary<string, int>>(s => s.Offer).ToList())
                : null;
            if (decision.Verdict == ToolReplacementVerdict.FirstCraft)
            {
                return BeginCraft(economy, skill, tier, pick.Prefab, lead, out note);
            }
            // A Fetch verdict whose plan is empty is rebuilt as a blocked decision on missing
            // materials, so the note below names the shortage.
            if (plan != null && plan.Count > 0)
            {
                return BeginFetch(skill, tier, pick.Prefab, plan, sources, lead);
            }
            decision = new ToolReplacementDecision(ToolReplacementVerdict.Blocked, -1,
                decision.Chosen, ToolReplacementState.MissingMaterials);
        }
        return Backoff(now, ReplacementNote(decision, candidates), out note);
    }

    /// <summary>
    /// Records the note for later repeats and blocks new starts for 5 s.
    /// </summary>
    private ReplaceStart Backoff(float now, string text, out string note)
    {
        note = text;
        blockedNote = text;
        replaceBlockedUntil = now + 5.0f;
        return ReplaceStart.No;
    }

    /// <summary>
    /// Returns Deferred for one second for this task, without touching the attempt count.
    /// </summary>
    private ReplaceStart Defer(long task, float now)
    {
        deferTask = task;
        deferUntil = now + 1.0f;
        return ReplaceStart.Deferred;
    }

    private ReplaceStart BeginCraft(CompanionEconomy economy, Skills.SkillType skill, int tier, string prefab, string lead, out string note)
    {
        note = "";
        float now = Time.time;
        // Queues one craft of the prefab. A refusal from the economy becomes the backoff note.
        if (!economy.ChainQueueCraft(prefab, 1, out string taskId, out bool permissionAdded, out string refusal))
        {
            return Backoff(now, refusal, out note);
        }
        replacing = true;
        replaceStage = ReplaceStage.Craft;
        replaceSkill = skill;
        replaceTier = tier;
        replaceItem = prefab;
        replaceTaskId = taskId;
        replaceAddedPermission = permissionAdded;
        replaceActive = 0.0f;
        // The attempt counts against this task's budget, which MayStart reads.
        replaceAttempts += 1;
        fetchNote = "";
        fetchLegs.Clear();
        // The marker records the prefab and whether a permission was added, so recovery after a
        // restart can revoke it. If it cannot be saved, Finish undoes the start and the backoff
        // note is Finish's result sentence.
        if (!WriteMarker(prefab, permissionAdded))
        {
            Finish(false, T("repair.replace.markerfail", "не удалось сохранить метку замены", "I could not save the replacement marker"), out _);
            return Backoff(now, lastResult, out note);
        }
        status = T("repair.replace.started", "Починить сейчас нельзя: {0}. Изготавливаю новый «{1}» из своих материалов, потом вернусь к добыче.", "Repair is not possible now: {0}. I am crafting a new \"{1}\" from my own materials, then I return to the harvest.")
            .Replace("{0}", lead).Replace("{1}", ItemTitle(prefab));
        Announce(status);
        return ReplaceStart.Started;
    }

    private ReplaceStart BeginFetch(Skills.SkillType skill, int tier, string prefab,
        List<(int, string, int)> plan, List<FetchSource> sources, string lead)
    {
        // Here the marker is written before any state changes, so a failed write leaves no
        // replacement running.
        if (!WriteMarker(prefab, false))
        {
            return Backoff(Time.time, T("repair.replace.markerfail", "не удалось сохранить метку замены", "I could not save the replacement marker"), out _);
        }
        replacing = true;
        replaceStage = ReplaceStage.Fetch;
        replaceSkill = skill;
        replaceTier = tier;
        replaceItem = prefab;
        replaceTaskId = "";
        replaceAddedPermission = false;
        replaceActive = 0.0f;
        replaceAttempts += 1;
        fetchNote = "";
        fetchLegs.Clear();
        foreach ((int source, string item, int units) in plan)
        {
            // Legs keep plan order, and FetchTick handles them one at a time.
            fetchLegs.Add(new FetchLeg { Chest = sources[source].Id, Item = item, Units = units });
        }
        status = T("repair.replace.fetching", "Починить сейчас нельзя: {0}. Беру недостающее из разрешённого сундука, потом сделаю новый «{1}» и вернусь к добыче.", "Repair is not possible now: {0}. I am taking the missing materials from a chest you allowed, then I craft a new \"{1}\" and return to the harvest.")
            .Replace("{0}", lead).Replace("{1}", ItemTitle(prefab));
        Announce(status);
        return ReplaceStart.Started;
    }

    // Verified containers within the home trip range. Each offer keeps the
    // container's reserve in place.
    private static List<FetchSource> FetchSources(CompanionEconomy economy)
    {
        // Empty when logistics is disabled. Chests come nearest first, and only verified ones
        // within the home trip range are used.
        var sources = new List<FetchSource>();
        if (!GatherLimitSettings.LogisticsEnabled)
        {
            return sources;
        }
        float range = GatherLimitSettings.HomeTripRange;
        var containers = economy.ChainContainers(out _);
        foreach (ProgressionContainer container in containers.OrderBy(c => c.Distance))
        {
            if (!container.Verified || container.Distance > range)
            {
                continue;
            }
            // Ids must read "user:id" with both parts non-zero. For example "12345:67" becomes
            // ZDOID(12345, 67); anything else is skipped.
            int separator = container.Id.IndexOf(':');
            if (separator <= 0 || !long.TryParse(container.Id.Substring(0, separator), out long user)
                || !uint.TryParse(container.Id.Substring(separator + 1), out uint id) || user == 0 || id == 0)
            {
                continue;
            }
            var source = new FetchSource { Id = new ZDOID(user, id) };
            // A negative reserve counts as 0. A chest holding 10 of an item with reserve 4 offers
            // 6, and one holding 4 offers none.
            int reserve = Math.Max(0, container.Reserve);
            foreach (KeyValuePair<string, int> offer in container.Items)
            {
                int available = offer.Value - reserve;
                if (available > 0)
                {
                    source.Offer[offer.Key] = available;
                }
            }
            if (source.Offer.Count > 0)
            {
                sources.Add(source);
            }
        }
        return sources;
    }

    private List<ToolReplacementCandidate> ReplacementCandidates(Skills.SkillType skill,
        List<FetchSource>? sources = null)
    {
        var candidates = new List<ToolReplacementCandidate>();
        ObjectDB? db = ObjectDB.instance;
        Inventory inventory = body.GetInventory();
        // One candidate per ladder prefab, in ladder order. A prefab without item data becomes an
        // empty candidate with no recipe and no materials.
        foreach (string ladderPrefab in ToolReplacementRules.Ladder(skill.ToString()))
        {
            GameObject? prefab = db ? db!.GetItemPrefab(ladderPrefab) : null;
            var drop = prefab ? prefab!.GetComponent<ItemDrop>() : null;
            if (!drop || drop!.m_itemData?.m_shared == null)
            {
                candidates.Add(new ToolReplacementCandidate(ladderPrefab, skill.ToString(), 0, "", false, false, null));
                continue;
            }
            Recipe? recipe = RecipeFor(drop!.m_itemData);
            // The recipe must be enabled, craftable and not upgrade-only, must need all its
            // ingredients, must produce exactly this prefab, and must list resources.
            bool ladderMatch = recipe != null && recipe!.m_enabled && !recipe!.m_noCraftOnlyUpgrade
                && !recipe!.m_requireOnlyOneIngredient && recipe!.m_item && recipe!.m_item!.gameObject.name == ladderPrefab
                && recipe!.m_resources != null && recipe!.m_resources.Length > 0;
            // Station and level are taken for quality 1, the quality of a fresh craft.
            CraftingStation? station = ladderMatch ? recipe!.GetRequiredStation(1) : null;
            string stationName = station ? station!.m_name : "";
            // "Usable now" means a usable station of the required kind and
            // level within 60 m of the NPC.
            bool stationUsable = false;
            if (ladderMatch && station)
            {
                CraftingStation? local = CraftingStation.FindClosestStationInRange(station!.m_name,
                    body.transform.position, 60f);
                // The nearby station must be a crafting station, not an upgrader, at the required
                // level, usable under World.Usable and accessible under private-area rules.
                stationUsable = local && !local!.m_upgrader && local!.m_hasCraftTab
                    && local!.GetLevel(true) >= recipe!.GetRequiredStationLevel(1)
                    && World.Usable(local) && PrivateArea.CheckAccess(local.transform.position, 0.0f, false, false);
            }
            List<ToolReplacementMaterial> materials = ladderMatch && recipe != null
                ? MaterialsOf(recipe, inventory, sources)
                : new List<ToolReplacementMaterial>();
            ItemDrop.ItemData.SharedData shared = drop!.m_itemData.m_shared;
            candidates.Add(new ToolReplacementCandidate(ladderPrefab, shared.m_skillType.ToString(),
                shared.m_toolTier, stationName, ladderMatch, stationUsable, materials));
        }
        return candidates;
    }

    // One material line per prefab: the need, the best single-quality count
    // carried, and what the fetch sources offer.
    private static List<ToolReplacementMaterial> MaterialsOf(Recipe recipe, Inventory inventory, List<FetchSource>? sources)
    {
        // One line per prefab, keeping only non-upgrade requirements with a quality-1 amount above
        // zero.
        var materials = new List<ToolReplacementMaterial>();
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement.m_resItem && !requirement.m_upgraderResource && requirement.GetAmount(1) > 0)
            {
                string item = requirement.m_resItem!.gameObject.name;
                int need = requirement.GetAmount(1);
                // The same material listed twice is merged into one line.
                int share = materials.FindIndex(m => m.Item == item);
                if (share >= 0)
                {
                    need += materials[share].Need;
                    materials.RemoveAt(share);
                }
                // Reachable sums the offers for this prefab over all chests, after their reserves.
                int reachable = 0;
                if (sources != null)
                {
                    foreach (FetchSource source in sources)
                    {
                        if (source.Offer.TryGetValue(item, out int offered))
                        {
                            reachable += offered;
                        }
                    }
                }
                materials.Add(new ToolReplacementMaterial(item, need,
                    BestQualityCount(inventory, item), reachable));
            }
        }
        return materials;
    }

    // The largest total of one quality among eligible stacks of the prefab
    // that meet the current world level.
    private static int BestQualityCount(Inventory inventory, string prefab)
    {
        // Stacks are summed per quality, and the largest sum wins. For example quality 1 stacks of
        // 10 and 5 against one quality 2 stack of 12 give 15.
        var perQuality = new Dictionary<int, int>();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item?.m_shared == null || !EconomyInventory.Eligible(item) || EconomyInventory.Prefab(item) != prefab || item.m_worldLevel < Game.m_worldLevel)
            {
                continue;
            }
            perQuality[item.m_quality] = (perQuality.TryGetValue(item.m_quality, out int sum) ? sum : 0) + item.m_stack;
        }
        int best = 0;
        foreach (int count in perQuality.Values)
        {
            best = Math.Max(best, count);
        }
        return best;
    }

    /// <summary>
    /// Picks a refusal sentence from the decision's focus candidate: none, no recipe, station not
    /// ready, or the shortages.
    /// </summary>
    private static string ReplacementNote(ToolReplacementDecision decision, IReadOnlyList<ToolReplacementCandidate> candidates)
    {
        if (decision.Focus < 0 || decision.Focus >= candidates.Count)
        {
            return T("repair.replace.none", "простой замены этому инструменту нет", "there is no basic replacement for this tool");
        }
        ToolReplacementCandidate focus = candidates[decision.Focus];
        string title = ItemTitle(focus.Prefab);
        if (decision.FocusState == ToolReplacementState.NoRecipe)
        {
            return T("repair.replace.norecipe", "рецепта «{0}» нет", "there is no recipe for \"{0}\"").Replace("{0}", title);
        }
        if (decision.FocusState == ToolReplacementState.StationNotReady)
        {
            return T("repair.replace.station", "для «{0}» нужен рабочий «{1}» с крышей рядом со мной", "\"{0}\" needs a working \"{1}\" with a roof near me")
                .Replace("{0}", title).Replace("{1}", Display(focus.Station));
        }
        // Unreachable materials are named first; otherwise the short ones.
        List<string> shortages = new();
        foreach (ToolReplacementMaterial material in focus.Materials)
        {
            if (material.Unreachable)
            {
                shortages.Add(T("repair.replace.short", "{0}: есть {1} из {2}", "{0}: have {1} of {2}")
                    .Replace("{0}", ItemTitle(material.Item)).Replace("{1}", material.Total.ToString()).Replace("{2}", material.Need.ToString()));
            }
        }
        if (shortages.Count == 0)
        {
            foreach (ToolReplacementMaterial material in focus.Materials)
            {
                if (material.Short)
                {
                    shortages.Add(T("repair.replace.short", "{0}: есть {1} из {2}", "{0}: have {1} of {2}")
                        .Replace("{0}", ItemTitle(material.Item)).Replace("{1}", material.Have.ToString()).Replace("{2}", material.Need.ToString()));
                }
            }
        }
        return T("repair.replace.missing", "для «{0}» не хватает: {1}", "\"{0}\" is missing: {1}")
            .Replace("{0}", title).Replace("{1}", string.Join("; ", shortages));
    }

    /// <summary>
    /// Localized item name for a prefab, or the prefab name itself when the lookup fails or throws.
    /// </summary>
    private static string ItemTitle(string prefab)
    {
        try
        {
            ObjectDB? db = ObjectDB.instance;
            GameObject? item = db ? db!.GetItemPrefab(prefab) : null;
            ItemDrop? drop = item ? item!.GetComponent<ItemDrop>() : null;
            return drop != null && drop!.m_itemData?.m_shared != null ? Display(drop!.m_itemData.m_shared.m_name) : prefab;
        }
        catch (Exception)
        {
            return prefab;
        }
    }

    // Drives the replacement while it owns the NPC: the fetch legs first,
    // then the economy's crafting task, read fresh every tick.
    private bool ReplacementTick(float dt, bool combat, out bool move, out Vector3 destination, out float stopDistance, out string text)
    {
        // Returns true while the replacement holds the NPC. Finish returns false, and combat also
        // returns false without ending the replacement.
        move = false;
        destination = transform.position;
        stopDistance = 1.5f;
        text = status;
        CompanionEconomy? economy = GetComponent<CompanionEconomy>();
        // Losing the economy or the commander gate ends the replacement as failed.
        if (economy == null || !economy.ReadyForControl || !CommanderGate())
        {
            return Finish(false, T("repair.replace.unavailable", "командир или хозяйство сейчас недоступны", "my commander or the economy is unavailable right now"), out text);
        }
        // In the fetch stage the legs are driven first; FetchTick moves on to crafting once they
        // are all done.
        if (replaceStage == ReplaceStage.Fetch)
        {
            return FetchTick(economy, dt, combat, out move, out destination, out stopDistance, out text);
        }
        if (!economy.ChainTryGetTask(replaceTaskId, out EconomyTask? task) || task == null)
        {
            return Finish(false, T("repair.replace.lost", "задача хозяйства пропала", "the economy task is gone"), out text);
        }
        if (task!.Status == EconomyTaskStatus.Completed)
        {
            return Finish(true, "", out text);
        }
        if (task.Terminal || task.Status == EconomyTaskStatus.Blocked || task.Status == EconomyTaskStatus.Interrupted)
        {
            return Finish(false, StoppedBy(task), out text);
        }
        if (combat)
        {
            text = status;
            return false;
        }
        // Only time after combat is counted, and once it passes 240 s the craft fails as too slow.
        if (replaceActive >= 240f)
        {
            return Finish(false, T("repair.replace.timeout", "изготовление затянулось", "the crafting took too long"), out text);
        }
        replaceActive += dt;
        // The economy moves the NPC; its destination and stop distance are handed straight back to
        // Drive.
        move = economy.Evaluate(dt, out destination, out string progress);
        stopDistance = economy.InteractionStopDistance;
        status = T("repair.replace.progress", "Изготавливаю «{0}» из своих материалов: {1}", "Crafting \"{0}\" from my own materials: {1}")
            .Replace("{0}", ItemTitle(replaceItem)).Replace("{1}", progress);
        text = status;
        // The task is read again after Evaluate, because one evaluation can complete or stop it.
        if (economy.ChainTryGetTask(replaceTaskId, out EconomyTask? now) && now != null)
        {
            if (now!.Status == EconomyTaskStatus.Completed)
            {
                return Finish(true, "", out text);
            }
            if (now!.Terminal || now!.Status == EconomyTaskStatus.Blocked || now!.Status == EconomyTaskStatus.Interrupted)
            {
                return Finish(false, StoppedBy(now), out text);
            }
        }
        return true;
    }

    /// <summary>
    /// The economy's own reason when it gave one, otherwise a generic stop sentence.
    /// </summary>
    private static string StoppedBy(EconomyTask task)
    {
        if (!string.IsNullOrEmpty(task.Reason))
        {
            return task.Reason;
        }
        return T("repair.replace.stopped", "хозяйство остановило изготовление", "the economy stopped the crafting");
    }

    // Ends the replacement and hands the started task and any added crafting
    // permission to the release step.
    private bool Finish(bool success, string detail, out string text)
    {
        // The task left to release is the craft task, or, during fetch, the first leg that started
        // and never finished.
        string item = replaceItem;
        string taskId = replaceStage != ReplaceStage.Fetch
            ? replaceTaskId
            : fetchLegs.FirstOrDefault(l => l.Started && !l.Done)?.TaskId ?? "";
        replacing = false;
        replaceActive = 0.0f;
        taskTool = false;
        replaceStage = ReplaceStage.None;
        fetchLegs.Clear();
        releaseTaskId = taskId;
        // Only a permission this replacement added is revoked later.
        releaseItem = replaceAddedPermission ? item : "";
        replaceTaskId = "";
        replaceItem = "";
        replaceAddedPermission = false;
        if (!success)
        {
            // A failure blocks new replacements for 60 s; a success leaves the block as it was.
            replaceBlockedUntil = Time.time + 60f;
        }
        lastResult = success
            ? T("repair.replace.done", "Изготовил новый «{0}» из своих материалов; сломанный инструмент остаётся до ремонта. Возвращаюсь к добыче.", "I crafted a new \"{0}\" from my own materials; the broken tool stays until it is repaired. Back to the harvest.")
                .Replace("{0}", ItemTitle(item))
            : T("repair.replace.failed", "новый «{0}» не изготовил: {1}", "I did not craft a new \"{0}\": {1}")
                .Replace("{0}", ItemTitle(item)).Replace("{1}", detail);
        status = lastResult;
        text = lastResult;
        concludedPending = true;
        concludedAt = Time.time;
        if (success)
        {
            Announce(lastResult);
        }
        else
        {
            CompanionStatusReporter.Note(this, ActivityHintKind.HarvestIssue, lastResult);
        }
        // Release runs at once. Finish returns false so tick callers stop driving the replacement.
        RunRelease();
        return false;
    }

    // Aborts the replacement's leftover economy task and revokes the crafting
    // permission it added, then clears the marker.
    private void RunRelease()
    {
        // Called every Drive and from recovery. With nothing owed, a marker still set while no
        // replacement runs is cleared.
        if (releaseTaskId.Length == 0 && releaseItem.Length == 0)
        {
            if (markerSet && !replacing)
            {
                ClearMarker();
            }
            return;
        }
        CompanionEconomy? economy = GetComponent<CompanionEconomy>();
        // Release waits while the economy cannot be controlled, and retries on a later call.
        if (economy == null || !economy.ReadyForControl)
        {
            return;
        }
        if (releaseTaskId.Length > 0)
        {
            // A task that is gone or terminal is done. A live one is aborted, and its id is
            // dropped only once a later pass sees it terminal.
            if (!economy.ChainTryGetTask(releaseTaskId, out EconomyTask? task) || task == null || task!.Terminal)
            {
                releaseTaskId = "";
            }
            else
            {
                economy.ChainAbort(releaseTaskId, T("repair.replace.released", "замена снята", "the replacement was released"));
            }
        }
        if (releaseTaskId.Length == 0 && releaseItem.Length > 0)
        {
            // When the player set the permission after the chain, it is left in place; otherwise
            // it is revoked. A failed revoke keeps releaseItem so a later call tries again.
            if (ToolReplacementRules.PlayerSetPermissionAfterChain(economy.RecentEvents, releaseItem))
            {
                releaseItem = "";
            }
            else if (economy.ChainRevokeCraft(releaseItem))
            {
                releaseItem = "";
            }
        }
        // The marker is cleared only when both task and permission are released.
        if (releaseTaskId.Length == 0 && releaseItem.Length == 0 && !replacing)
        {
            ClearMarker();
        }
    }

    /// <summary>
    /// Merges the prefab and the added flag into the stored int and reads it back. markerSet, and
    /// the result, reflect whether the read-back matches.
    /// </summary>
    private bool WriteMarker(string prefab, bool added)
    {
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return false;
        }
        ZDO zdo = view.GetZDO();
        int value = ToolReplacementRules.WithMarker(zdo.GetInt(PermissionKey, 0), prefab, added);
        zdo.Set(PermissionKey, value);
        markerSet = zdo.GetInt(PermissionKey, 0) == value;
        return markerSet;
    }

    /// <summary>
    /// Only the marker bits are removed, so the standing permission bits stay.
    /// </summary>
    private void ClearMarker()
    {
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }
        ZDO zdo = view.GetZDO();
        int stored = zdo.GetInt(PermissionKey, 0);
        if (ToolReplacementRules.HasMarkerBits(stored))
        {
            zdo.Set(PermissionKey, ToolReplacementRules.WithoutMarker(stored));
        }
        markerSet = false;
    }

    // Once per session: a marker left from an earlier run releases the task
    // and permission this NPC had started for that replacement.
    private void RecoveryTick()
    {
        // Recovery yields to a running replacement and to owed release work. After that it
        // inspects the stored marker once.
        if (replacing)
        {
            return;
        }
        if (releaseTaskId.Length > 0 || releaseItem.Length > 0)
        {
            RunRelease();
            return;
        }
        if (recoveryDone)
        {
            return;
        }
        int stored = view.GetZDO().GetInt(PermissionKey, 0);
        if (!ToolReplacementRules.HasMarkerBits(stored))
        {
            recoveryDone = true;
            return;
        }
        CompanionEconomy? economy = GetComponent<CompanionEconomy>();
        if (economy == null || !economy.ReadyForControl)
        {
            return;
        }
        // recoveryDone is set only after the economy is ready, so a not-ready economy is checked
        // again the next second.
        recoveryDone = true;
        markerSet = true;
        // An unreadable marker is recorded and cleared without releasing anything.
        if (!ToolReplacementRules.TryReadMarker(stored, out string item, out bool added))
        {
            CompanionDiagnostics.Record(body, "repair-replace-recovery", "unreadable marker " + stored.ToString());
            ClearMarker();
            return;
        }
        EconomyTask? active = economy.ActiveTask;
        // Only an active economy task authored by the commander is claimed for release.
        if (active != null && active.Author == body.Commander)
        {
            if (active.Kind == EconomyTaskKind.Take || active.Kind == EconomyTaskKind.Craft && active.Item == item)
            {
                releaseTaskId = active.Id;
            }
        }
        releaseItem = added ? item : "";
        CompanionDiagnostics.Record(body, "repair-replace-recovery", "releasing " + item + "; task=" + releaseTaskId + "; permission=" + added.ToString());
        RunRelease();
    }

    // Takes the legs in order, each its own bounded job, then crafts the
    // tool. The wait for a busy chest is bounded.
    private bool FetchTick(CompanionEconomy economy, float dt, bool combat, out bool move, out Vector3 destination, out float stopDistance, out string text)
    {
        // Returns true while a leg is in progress or has just finished, and false during combat.
        // Once every leg is done, control passes to the craft.
        move = false;
        destination = transform.position;
        stopDistance = 1.5f;
        text = status;
        FetchLeg? pending = fetchLegs.FirstOrDefault(l => !l.Done);
        if (pending == null)
        {
            return CraftAfterFetch(economy, out text);
        }
        if (combat)
        {
            text = status;
            return false;
        }
        if (replaceActive >= 240f)
        {
            return Finish(false, T("repair.replace.timeout", "изготовление затянулось", "the crafting took too long"), out text);
        }
        if (!pending.Started)
        {
            // A take that cannot be queued retries each tick. After 5 s of accumulated waiting the
            // leg is given up with the economy's note, and the later craft decision judges whether
            // enough arrived.
            if (!economy.ChainQueueTake(pending.Chest, pending.Item, pending.Units, out string taskId, out string note, false))
            {
                pending.Wait += dt;
                replaceActive += dt;
                if (pending.Wait >= 5f)
                {
                    pending.Done = true;
                    fetchNote = note;
                }
                return true;
            }
            pending.TaskId = taskId;
            pending.Started = true;
        }
        else
        {
            // A task that vanished counts as a finished leg with nothing recorded as moved.
            if (!economy.ChainTryGetTask(pending.TaskId, out EconomyTask? task) || task == null)
            {
                pending.Done = true;
            }
            else
            {
                if (task!.Status == EconomyTaskStatus.Completed)
                {
                    pending.Moved = task!.Completed;
                    pending.Done = true;
                    return true;
                }
                // Blocked or interrupted takes are aborted, and the reason is kept for the final
                // note.
                if (task.Status == EconomyTaskStatus.Blocked || task.Status == EconomyTaskStatus.Interrupted)
                {
                    economy.ChainAbort(task.Id, task.Reason);
                    pending.Moved = task!.Completed;
                    pending.Done = true;
                    fetchNote = StoppedBy(task);
                    return true;
                }
                if (task!.Terminal)
                {
                    pending.Moved = task!.Completed;
                    pending.Done = true;
                    return true;
                }
            }
        }
        // A leg that finished on this tick returns before Evaluate, so the next leg starts on the
        // next tick.
        if (pending.Done)
        {
            return true;
        }
        replaceActive += dt;
        move = economy.Evaluate(dt, out destination, out string progress);
        stopDistance = economy.InteractionStopDistance;
        status = T("repair.replace.fetch_progress", "Беру из сундука для «{0}»: {1}", "Taking from a chest for \"{0}\": {1}")
            .Replace("{0}", ItemTitle(replaceItem)).Replace("{1}", progress);
        text = status;
        return true;
    }

    // With the legs taken: decide afresh and queue the craft of the chosen
    // tool.
    private bool CraftAfterFetch(CompanionEconomy economy, out string text)
    {
        // The decision runs without chest offers, because the fetched materials are now carried.
        // Anything but FirstCraft fails, with the fetch note added when one exists.
        text = status;
        List<ToolReplacementCandidate> candidates = ReplacementCandidates(replaceSkill);
        ToolReplacementDecision decision = ToolReplacementRules.Decide(replaceSkill.ToString(), replaceTier, candidates);
        if (decision.Verdict != ToolReplacementVerdict.FirstCraft)
        {
            return Finish(false, fetchNote.Length > 0 && decision.Focus >= 0
                ? ReplacementNote(decision, candidates) + "; " + fetchNote
                : ReplacementNote(decision, candidates), out text);
        }
        string prefab = candidates[decision.Chosen].Prefab;
        if (!economy.ChainQueueCraft(prefab, 1, out string taskId, out bool added, out string refusal))
        {
            return Finish(false, refusal, out text);
        }
        replaceItem = prefab;
        replaceTaskId = taskId;
        replaceAddedPermission = added;
        replaceStage = ReplaceStage.Craft;
        // The marker is rewritten with the real permission-added flag from the craft queue.
        if (!WriteMarker(prefab, added))
        {
            return Finish(false, T("repair.replace.markerfail", "не удалось сохранить метку замены", "I could not save the replacement marker"), out text);
        }
        status = T("repair.replace.progress", "Изготавливаю «{0}» из своих материалов: {1}", "Crafting \"{0}\" from my own materials: {1}")
            .Replace("{0}", ItemTitle(prefab)).Replace("{1}", "");
        text = status;
        return true;
    }

    // Tells the commander a line, not repeating the same line within 20 s,
    // and only when reports are enabled.
    private void Announce(string text)
    {
        try
        {
            // An empty line, or the same line within 20 s of unscaled time, is dropped.
            if (string.IsNullOrEmpty(text) || (text == spokenText && Time.unscaledTime - spokenAt < 20.0f))
            {
                return;
            }
            var reports = GetComponent<CompanionReports>();
            // Silent when reports are disabled by config or refused by the player. Any exception
            // is swallowed, so announcing never breaks a tick.
            if (!CompanionReports.ConfigEnabled || (reports != null && !reports.PlayerAllowsReports))
            {
                return;
            }
            spokenText = text;
            spokenAt = Time.unscaledTime;
            body.TellCommander(text);
        }
        catch (Exception)
        {
        }
    }

    // Notes why a replacement could not start, not repeating the same note
    // within 90 s.
    private void ReportBlocked(string note)
    {
        // The same note within 90 s is dropped; a new note always goes out.
        if (string.IsNullOrEmpty(note) || (note == blockedSpoken && Time.unscaledTime - blockedSpokenAt < 90.0f))
        {
            return;
        }
        blockedSpoken = note;
        blockedSpokenAt = Time.unscaledTime;
        CompanionStatusReporter.Note(this, ActivityHintKind.HarvestIssue,
            T("repair.harvest.broken", "Инструмент сломан или изношен. ", "The tool is broken or worn out. ") + note);
    }

    // Proactive repair of the held working tool at 20% or less, before it
    // breaks. A repair that cannot be started is tried again later.
    internal bool TryBeginProactive(ItemDrop.ItemData? tool, Skills.SkillType skill, int tier, long task, ref string message)
    {
        // Skips a missing tool, a running errand or replacement, and the 30 s cooldown. Only a
        // tool above 0 durability and at 20% or less qualifies: 18 of 100 proceeds, 25 of 100 does
        // not.
        if (tool?.m_shared == null || errand == null || errand.Running || replacing || Time.time < proactiveBlockedUntil)
        {
            return false;
        }
        if (!tool!.m_shared.m_useDurability || tool!.m_durability <= 0f || !RepairItemOps.Worn(tool)
            || tool!.GetDurabilityPercentage() > 0.2f)
        {
            return false;
        }
        // Every failed check below starts the 30 s cooldown, so the same tool is not re-tried each
        // frame.
        if (!CommanderGate() || StandingPermission == RepairPermission.Forbidden)
        {
            proactiveBlockedUntil = Time.time + 30f;
            return false;
        }
        SetTaskTool(skill, tier);
        world.Refresh(markTask: true);
        float now = Time.time;
        int index = RepairRules.SelectItem(world, RepairPermission.CurrentTask, RepairScope.Tools, ledger, now, out RepairReason reason);
        RepairItemFacts item = index >= 0 ? world.GetItem(index) : default;
        if (index < 0 || !world.TryFindStation(item, 40f, out RepairStationFacts station, out reason)
            || RepairRules.StationVerdict(world.GetItem(index), station) != RepairReason.Ok)
        {
            proactiveBlockedUntil = now + 30f;
            return false;
        }
        if (!errand.Begin(RepairPermission.CurrentTask, RepairScope.Tools, 40f, task, now, out reason))
        {
            proactiveBlockedUntil = now + 30f;
            return false;
        }
        BeginState(fromTask: true);
        message = T("repair.started_low", "Инструмент почти изношен: иду чинить к станции «{0}», потом вернусь к добыче.", "The tool is nearly worn out: I am going to repair it at the \"{0}\" station, then I return to the harvest.")
            .Replace("{0}", StationName(currentStation));
        return true;
    }

    // True when every carried tool of the skill and tier is spent and at least
    // one of them is a repairable tool.
    private bool OwnToolNeedsRepair(Skills.SkillType skill, int tier)
    {
        // Any usable copy, or one without durability, returns false. Otherwise the result is true
        // when at least one spent copy is repairable, not a quest item, worn and a tool.
        bool needs = false;
        foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
        {
            if (item?.m_shared == null || item.m_shared.m_skillType != skill || item.m_shared.m_toolTier < tier)
            {
                continue;
            }
            if (!item.m_shared.m_useDurability || item.m_durability > 0.0f)
            {
                return false;
            }
            if (item.m_shared.m_canBeReparied && !item.m_shared.m_questItem && RepairItemOps.Worn(item)
                && RepairItemOps.KindOf(item) == RepairKind.Tool)
            {
                needs = true;
            }
        }
        return needs;
    }

    private void SetTaskTool(Skills.SkillType skill, int tier)
    {
        taskTool = true;
        taskSkill = skill;
        taskTier = tier;
    }

    /// <summary>
    /// Prepares state for a new errand. Task errands keep the task-tool flag, while other errands
    /// clear it.
    /// </summary>
    private void BeginState(bool fromTask)
    {
        repairedNames.Clear();
        concludedPending = false;
        taskOrigin = fromTask;
        status = "";
        if (!fromTask)
        {
            taskTool = false;
        }
        errandCommand = view.GetZDO().GetLong("lc_last_command", 0L);
        errandOwner = view.GetZDO().GetOwner();
    }

    // Drives the release, the field shelter, the replacement and the repair
    // errand. Returns false when the NPC is idle and nothing is driven.
    internal bool Drive(float dt, bool combat, out bool move, out Vector3 destination, out float stopDistance, out string text)
    {
        // Returns true while this component steers the NPC, through the out parameters.
        move = false;
        destination = transform.position;
        stopDistance = 1.5f;
        text = status;
        if (errand == null || view == null || !view.IsValid() || !view.IsOwner())
        {
            return false;
        }
        // Release runs on every call, so a task or permission left by Finish is released even when
        // nothing else is driven.
        RunRelease();
        if (shelterPending)
        {
            // A shelter that returns false falls through, for example during combat or once the
            // repair has begun.
            if (ShelterTick(dt, combat, out move, out destination, out stopDistance, out text))
            {
                return true;
            }
        }
        if (replacing)
        {
            return ReplacementTick(dt, combat, out move, out destination, out stopDistance, out text);
        }
        if (!errand.Running)
        {
            // Standing upkeep is considered only while no errand runs; an errand it begins is
            // stepped on this same call.
            MaybeStartStanding(combat);
            if (!errand.Running)
            {
                return false;
            }
        }
        world.Combat = combat;
        world.Refresh(markTask: taskTool);
        // The hold time at the station comes from FastCraftPolicy, with one second as the base.
        errand.HoldSeconds = FastCraftPolicy.RepairHoldSeconds(1.0f);
        RepairStep step = errand.Step(Time.time, dt, world);
        switch (step.Kind)
        {
            case RepairStepKind.Move:
            {
                CraftingStation? station = world.StationById(step.Station.Id);
                // A station that vanished cancels the errand as forbidden and concludes it on this
                // call.
                if (station == null || !station)
                {
                    errand.Cancel(RepairReason.StationForbidden, Time.time);
                    return Conclude(out text);
                }
                CraftingStation next = station!;
                currentStation = next;
                destination = next.transform.position;
                // Stop at 1.5 m or 80% of the use distance, whichever is smaller; a use distance
                // of 1.5 gives 1.2 m.
                stopDistance = Mathf.Min(1.5f, next.m_useDistance * 0.8f);
                move = true;
                // When an approach spot with a path exists, it replaces the station's own position
                // and stop distance.
                if (ApproachFor(next, out Vector3 spot, out float spotStop))
                {
                    destination = spot;
                    stopDistance = spotStop;
                }
                status = T("repair.go", "Иду к станции «{0}» чинить: {1}", "Going to the \"{0}\" station to repair: {1}")
                    .Replace("{0}", StationName(next))
                    .Replace("{1}", Display(world.GetItem(step.ItemIndex).Name));
                text = status;
                return true;
            }
            case RepairStepKind.Wait:
            {
                // A combat wait hands control back to the caller.
                if (step.Reason == RepairReason.CombatPriority)
                {
                    return false;
                }
                CraftingStation? station = step.ItemIndex >= 0 ? world.StationById(step.Station.Id) : null;
                if (station != null && station)
                {
                    CraftingStation next = station!;
                    currentStation = next;
                    // Keeping the station in use matters because Apply refuses a station that does
                    // not report InUse.
                    next.PokeInUse();
                    body.SetLookDir(next.transform.position - body.m_eye.position, 0.0f);
                    status = T("repair.work", "Чиню у станции «{0}»: {1}", "Repairing at the \"{0}\" station: {1}")
                        .Replace("{0}", StationName(next))
                        .Replace("{1}", Display(world.GetItem(step.ItemIndex).Name));
                }
                else if (step.Reason != RepairReason.Ok)
                {
                    status = ReasonText(step.Reason);
                }
                text = status;
                return true;
            }
            case RepairStepKind.Apply:
            {
                RepairItemFacts item = world.GetItem(step.ItemIndex);
                bool applied = Apply(item, step.Station.Id, out string displayName);
                // The errand learns the outcome for this item key, so it can move on or stop.
                errand.Applied(item.Key, applied, Time.time);
                if (applied)
                {
                    repairedNames.Add(displayName);
                }
                // When the errand ends with this apply, the result is concluded on this same call.
                if (!errand.Running)
                {
                    return Conclude(out text);
                }
                text = status;
                return true;
            }
            case RepairStepKind.Finished:
            case RepairStepKind.Refused:
                return Conclude(out text);
            default:
                return false;
        }
    }

    // The approach decision for a station: a navmesh spot near it with a path.
    // A spot where the walk makes no progress is written off and the next one
    // is tried.
    private bool ApproachFor(CraftingStation station, out Vector3 destination, out float stop)
    {
        // Returns false when no usable spot is known, and Drive then walks to the station itself.
        destination = default;
        stop = 0.0f;
        if (!station || !RepairApproachRules.Valid(station.m_useDistance) || Pathfinding.instance == null)
        {
            return false;
        }
        float now = Time.time;
        int identity = station.GetInstanceID();
        if (identity != approachStation)
        {
            approachStation = identity;
            approachHave = false;
            approachTried.Clear();
            approachRetryAt = 0.0f;
        }
        Vector3 here = transform.position;
        if (approachHave)
        {
            Vector3 delta = new Vector3(approachPoint.x - here.x, 0.0f, approachPoint.z - here.z);
            float remaining = delta.magnitude;
            // Progress means beating the best distance by 0.5 m. With a best of 6.0, a reading of
            // 5.4 resets the stall clock, while 5.7 does not.
            if (remaining < approachBest - 0.5f)
            {
                approachBest = remaining;
                approachProgressAt = now;
            }
            else if (RepairApproachRules.Stalled(approachBest, remaining, now - approachProgressAt))
            {
                approachTried.Add(new ApproachSpot(approachPoint.x, approachPoint.z, approachRadius));
                CompanionDiagnostics.Record(body, "repair-approach", "spot written off at " + approachPoint.ToString("F1") + "; tried=" + approachTried.Count);
                // Dropping the spot makes the block below pick another on this same call.
                approachHave = false;
                // The errand's watchdog starts over for the next spot.
                errand?.RestartApproach();
            }
        }
        if (!approachHave)
        {
            if (now < approachRetryAt)
            {
                return false;
            }
            if (!PickApproach(station, here, now))
            {
                // Nothing qualifies; the written-off spots get another try
                // later, and the walk meanwhile goes to the station itself.
                approachRetryAt = now + 3.0f;
                // The written-off list is emptied, so those spots may qualify again after the 3 s
                // wait.
                if (approachTried.Count > 0)
                {
                    approachTried.Clear();
                }
                return false;
            }
        }
        destination = approachPoint;
        // Stop distance comes from the station's use distance and the spot's radius.
        stop = RepairApproachRules.StopDistance(station.m_useDistance, approachRadius);
        return true;
    }

    private bool PickApproach(CraftingStation station, Vector3 here, float now)
    {
        Vector3 center = station.transform.position;
        List<ApproachSpot> spots = RepairApproachRules.Spots(center.x, center.z, station.m_useDistance);
        float[] heights = new float[spots.Count];
        // The filter skips spots near written-off ones and fills heights for spots that pass
        // SpotClear. Spots are then tried in the order Rank returns, and the first with a
        // HumanoidNoSwim path wins.
        List<int> clear = RepairApproachRules.Rank(spots,
            i => !RepairApproachRules.NearTried(spots[i], approachTried) && SpotClear(station, spots[i], out heights[i]),
            here.x, here.z);
        foreach (int candidate in clear)
        {
            ApproachSpot spot = spots[candidate];
            Vector3 point = new Vector3(spot.X, heights[candidate], spot.Z);
            if (Pathfinding.instance.HavePath(here, point, Pathfinding.AgentType.HumanoidNoSwim))
            {
                approachPoint = point;
                approachRadius = spot.Radius;
                approachHave = true;
                // The starting distance becomes the best so far, so the stall check counts from
                // the pick.
                approachBest = new Vector3(point.x - here.x, 0.0f, point.z - here.z).magnitude;
                approachProgressAt = now;
                CompanionDiagnostics.Record(body, "repair-approach", "spot chosen at " + point.ToString("F1") + "; clear spots=" + clear.Count + "/" + spots.Count + "; tried=" + approachTried.Count);
                return true;
            }
        }
        CompanionDiagnostics.Record(body, "repair-approach", "no spot with a navmesh path; clear spots=" + clear.Count + "/" + spots.Count + "; tried=" + approachTried.Count + "; the walk goes to the station itself");
        return false;
    }

    // Solid ground above water level, close in height to the station, inside
    // its use distance, with room for a standing capsule.
    private bool SpotClear(CraftingStation station, ApproachSpot spot, out float height)
    {
        // The probe starts at the station's height. The solid ground must be at 30 or above and
        // within 1 m of the station's height, and the spot must lie inside 95% of the use
        // distance.
        height = 0.0f;
        Vector3 probe = new Vector3(spot.X, station.transform.position.y, spot.Z);
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetSolidHeight(probe, out float solid, 1)
            || solid < 30f || System.Math.Abs(solid - station.transform.position.y) > 1f)
        {
            return false;
        }
        Vector3 candidate = new Vector3(spot.X, solid, spot.Z);
        if (Vector3.Distance(candidate, station.transform.position) >= station.m_useDistance * 0.95f)
        {
            return false;
        }
        if (approachMask == 0)
        {
            approachMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
        }
        // A capsule of radius 0.45 from 0.55 to 1.4 m above the ground must hit nothing on the
        // listed layers.
        if (Physics.CheckCapsule(candidate + Vector3.up * 0.55f,
            candidate + Vector3.up * 1.4f, 0.45f, approachMask))
        {
            return false;
        }
        height = solid;
        return true;
    }

    /// <summary>
    /// Returns whether an outcome was concluded since the last call, and clears the flag.
    /// </summary>
    internal bool ConsumeConcluded()
    {
        bool value = concludedPending;
        concludedPending = false;
        return value;
    }

    /// <summary>
    /// A replacement always ends here. The shelter and the errand are kept only when
    /// RepairRules.ErrandSurvivesReset accepts the recorded command and owner.
    /// </summary>
    internal void ResetExecution()
    {
        if (replacing)
        {
            Finish(false, T("repair.replace.reset", "поручение сменилось", "the assignment changed"), out _);
        }
        // A field shelter the asking command no longer owns is taken back,
        // including the building job it queued.
        if (shelterPending)
        {
            ZDO? barrelZdo = view != null && view.IsValid() ? view.GetZDO() : null;
            long barrel = barrelZdo == null ? 0L : barrelZdo.GetLong("lc_last_command", 0L);
            long barrelOwner = barrelZdo == null ? 0L : barrelZdo.GetOwner();
            // The shelter is judged as an Order, with the command and owner recorded in
            // BeginShelter.
            bool keep = barrelZdo != null && RepairRules.ErrandSurvivesReset(RepairPermission.Order,
                shelterPending, shelterCommand, barrel, shelterOwner, barrelOwner, view!.IsOwner());
            if (!keep)
            {
                shelterPending = false;
                GetComponent<CompanionBuilding>()?.CancelFieldShelterIfOurs("another command");
            }
        }
        // An errand that still belongs to the current command survives the
        // reset.
        if (errand is { Running: true })
        {
            ZDO? ownerZdo = view != null && view.IsValid() ? view.GetZDO() : null;
            long current = ownerZdo == null ? 0L : ownerZdo.GetLong("lc_last_command", 0L);
            long owner = ownerZdo == null ? 0L : ownerZdo.GetOwner();
            bool keep = ownerZdo != null && RepairRules.ErrandSurvivesReset(
                errand.Permission, errand.Running, errandCommand, current, errandOwner, owner, view!.IsOwner());
            CompanionDiagnostics.Record(body, "repair-reset", (keep ? "kept the ordered errand" : "cancelled the errand") + "; permission=" + errand.Permission + "; errandCommand=" + errandCommand + "; currentCommand=" + current + "; errandOwner=" + errandOwner + "; currentOwner=" + owner);
            if (keep)
            {
                // A kept errand returns at once, so the names, the task-tool flag and the status
                // below stay.
                return;
            }
            errand.Cancel(RepairReason.Cancelled, Time.time);
            lastResult = ReasonText(RepairReason.Cancelled);
        }
        repairedNames.Clear();
        taskTool = false;
        status = "";
    }

    /// <summary>
    /// Marks an outcome ready. The result names the repaired items, or gives the errand's reason
    /// when none were repaired.
    /// </summary>
    private bool Conclude(out string text)
    {
        concludedPending = true;
        concludedAt = Time.time;
        lastReason = errand.Reason;
        if (repairedNames.Count > 0)
        {
            lastResult = T("repair.done", "Починил у станции «{0}»: {1}. Прочность вернулась до штатного максимума; предметы и материалы не менялись.", "Repaired at the \"{0}\" station: {1}. Durability returned to the stock maximum; no items or materials changed.")
                .Replace("{0}", StationName(currentStation))
                .Replace("{1}", string.Join(", ", repairedNames));
            try
            {
                // The event text is cut to 300 characters, and a fresh GUID makes each repair its
                // own event.
                string digest = lastResult.Length > 300 ? lastResult.Substring(0, 300) : lastResult;
                GetComponent<CompanionDialogue>()?.RecordVerifiedGameEvent("repair:" + Guid.NewGuid().ToString("N"),
                    MemoryGameEvent.WorkCompleted, body.Commander, digest);
            }
            catch (Exception)
            {
            }
        }
        else
        {
            lastResult = ReasonText(errand.Reason);
        }
        status = lastResult;
        text = lastResult;
        // A task repair that repaired nothing is reported as a harvest issue.
        if (repairedNames.Count == 0 && taskOrigin)
        {
            CompanionStatusReporter.Note(this, ActivityHintKind.HarvestIssue, lastResult);
        }
        taskTool = false;
        return true;
    }

    // Restores the planned item's durability at the station, verifies the
    // saved inventory and rolls back when the save does not match.
    private bool Apply(RepairItemFacts planned, int stationId, out string displayName)
    {
        // Finds the planned item by key, rechecks the station, restores durability, then saves and
        // verifies. On any mismatch the old durability is put back and saved.
        displayName = "";
        Inventory inventory = body.GetInventory();
        ItemDrop.ItemData? target = null;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item?.m_shared == null)
            {
                continue;
            }
            RepairItemFacts facts = RepairItemOps.Describe(item, RecipeFor, Game.m_worldLevel, false);
            if (facts.Key == planned.Key)
            {
                target = item;
                break;
            }
        }
        CraftingStation? station = world.StationById(stationId);
        // No repair while the item is no longer worn, the station is gone, the inventory is locked
        // or the NPC is attacking.
        if (target == null || station == null || !station || !RepairItemOps.Worn(target) || body.InventoryMutationLocked || body.InAttack())
        {
            return false;
        }
        CraftingStation stationItem = station!;
        RepairItemFacts pick = RepairItemOps.Describe(target, RecipeFor, Game.m_worldLevel, false);
        RepairStationFacts place = world.Facts(stationItem);
        // The verdict is taken again from fresh facts, and the station must report itself in use.
        if (RepairRules.StationVerdict(pick, place) != RepairReason.Ok || !place.InUse)
        {
            return false;
        }
        string fingerprint = RepairItemOps.Fingerprint(target);
        // Fingerprint and maximum are captured before the restore, so the check after saving can
        // compare them.
        float maxDurability = target.GetMaxDurability();
        if (!RepairItemOps.Restore(target, out float previous))
        {
            return false;
        }
        bool saved = false;
        try
        {
            byte[] previousInventory = body.CaptureInventoryBytes();
            body.SaveState();
            byte[] persisted = view.GetZDO().GetByteArray("lc_inventory_v1", null!);
            // Success needs no persistence error, durability at the maximum, an unchanged
            // fingerprint, and saved bytes that match the captured snapshot.
            saved = !body.PersistenceError && target.m_durability == maxDurability && RepairItemOps.Fingerprint(target) == fingerprint
                && EconomyInventory.SavedMatchesSnapshot(inventory, persisted, previousInventory);
        }
        catch (Exception exception)
        {
            saved = false;
            CompanionDiagnostics.Record(body, "repair-save-failed", exception.GetType().Name);
        }
        if (!saved)
        {
            // Rollback restores the previous durability and saves again; a failure of that save is
            // only recorded.
            target.m_durability = previous;
            try
            {
                body.SaveState();
            }
            catch (Exception rollback)
            {
                CompanionDiagnostics.Record(body, "repair-save-failed", "rollback " + rollback.GetType().Name);
            }
            return false;
        }
        displayName = Display(target.m_shared.m_name);
        try
        {
            // Restored armor is re-equipped and saved again; an error there does not undo the
            // repair.
            if (RepairItemOps.KindOf(target) == RepairKind.Armor && body.TryReequipArmor(target))
            {
                body.SaveState();
            }
        }
        catch (Exception exception)
        {
            CompanionDiagnostics.Record(body, "repair-save-failed", "equip " + exception.GetType().Name);
        }
        try
        {
            stationItem.m_repairItemDoneEffects.Create(stationItem.transform.position, Quaternion.identity);
        }
        catch (Exception)
        {
        }
        // The crafting skill advances a little per verified repair.
        try
        {
            // The crafting gain is derived from the durability before the repair and the maximum.
            body.RaiseSkill(Skills.SkillType.Crafting, RepairItemOps.CraftingSkillGain(previous, maxDurability));
        }
        catch (Exception)
        {
        }
        return true;
    }

    /// <summary>
    /// Null results are cached too. The cache is keyed by the shared item name and stops growing at
    /// 256 entries, after which uncached names are looked up each time.
    /// </summary>
    private Recipe? RecipeFor(ItemDrop.ItemData item)
    {
        ObjectDB? db = ObjectDB.instance;
        if (db == null)
        {
            return null;
        }
        // A reloaded database invalidates the cache.
        if (!ReferenceEquals(db, recipeDb))
        {
            recipeDb = db;
            recipes.Clear();
        }
        string name = item.m_shared.m_name;
        if (recipes.TryGetValue(name, out Recipe? recipe))
        {
            return recipe;
        }
        recipe = db!.GetRecipe(item);
        if (recipes.Count < 256)
        {
            recipes[name] = recipe;
        }
        return recipe;
    }

    // The errand's view of the live game: the NPC's own worn items, nearby
    // stations and the commander gate.
    private sealed class World : IRepairWorld
    {
        /// <summary>
        /// The facts cache keeps usability and access per station instance for one second, and is
        /// emptied once it holds more than 64 entries. seen maps instance IDs to stations for
        /// StationById.
        /// </summary>
        private readonly CompanionRepair owner;
        internal bool Combat;
        private readonly List<RepairItemFacts> items = new();
        private readonly Dictionary<int, (float Until, bool Usable, bool Accessable)> stationCache = new();
        private readonly Dictionary<int, CraftingStation> seen = new();

        internal World(CompanionRepair owner)
        {
            this.owner = owner;
        }

        public bool CombatActive => Combat;
        /// <summary>
        /// Any of these flags makes the inventory unavailable to the errand.
        /// </summary>
        public bool InventoryBusy => owner.body.InventoryMutationLocked || owner.body.InAttack() || owner.body.Evasion.Busy || owner.body.PersistenceError || !owner.body.StateReady;
        public bool CommanderAvailable => owner.CommanderGate();

        public int ItemCount => items.Count;

        public RepairItemFacts GetItem(int index) => items[index];

        /// <summary>
        /// Rebuilds the item list from durability items only. An item counts as a task tool only
        /// when marking is asked for and it matches the task skill, is at least the task tier, and
        /// is a tool.
        /// </summary>
        internal void Refresh(bool markTask)
        {
            items.Clear();
            foreach (ItemDrop.ItemData item in owner.body.GetInventory().GetAllItems())
            {
                if (item?.m_shared == null || !item.m_shared.m_useDurability)
                {
                    continue;
                }
                bool inTask = markTask && owner.taskTool && item.m_shared.m_skillType == owner.taskSkill
                    && item.m_shared.m_toolTier >= owner.taskTier && RepairItemOps.KindOf(item) == RepairKind.Tool;
                items.Add(RepairItemOps.Describe(item, owner.RecipeFor, Game.m_worldLevel, inTask));
            }
        }

        /// <summary>
        /// Only stations that went through Facts can be found. A destroyed one returns null.
        /// </summary>
        internal CraftingStation? StationById(int id) =>
            seen.TryGetValue(id, out CraftingStation station) && station ? station : null;

        internal RepairStationFacts Facts(CraftingStation station)
        {
            int id = station.GetInstanceID();
            float now = Time.time;
            // Usability and access are recomputed when missing or older than one second; the
            // remaining facts are read fresh on each call.
            if (!stationCache.TryGetValue(id, out (float Until, bool Usable, bool Accessable) status) || now >= status.Until)
            {
                status = (now + 1.0f, Usable(station), PrivateArea.CheckAccess(station.transform.position, 0.0f, false, false));
                if (stationCache.Count > 64)
                {
                    stationCache.Clear();
                }
                stationCache[id] = status;
            }
            seen[id] = station;
            return new RepairStationFacts(id, station.m_name, station.GetLevel(true),
                Vector3.Distance(owner.body.transform.position, station.transform.position),
                station.m_useDistance, station.m_canRepair, status.Usable, status.Accessable);
        }

        internal static bool Usable(CraftingStation station)
        {
            // A station that needs a roof needs a roof check point, supported cover and at least
            // 70% coverage. A station that needs fire must also stand in a burning area.
            if (CompanionStationRules.RoofRequired(station.m_craftRequireRoof))
            {
                if (!station.m_roofCheckPoint)
                {
                    return false;
                }
                Cover.GetCoverForPoint(station.m_roofCheckPoint.position, out float coverPercentage, out bool hasSupport);
                if (!hasSupport || coverPercentage < 0.7f)
                {
                    return false;
                }
            }
            return !station.m_craftRequireFire || EffectArea.IsPointPlus025InsideBurningArea(station.transform.position);
        }

        /// <summary>
        /// Searches the repair station name, then the craft station name when it differs. A ready
        /// station beats an unready one, and among equals the nearer wins; for example, a ready
        /// station at 30 m beats an unready one at 10 m.
        /// </summary>
        public bool TryFindStation(in RepairItemFacts item, float radius, out RepairStationFacts station, out RepairReason reason)
        {
            station = default;
            reason = RepairReason.NoStationFound;
            Vector3 here = owner.body.transform.position;
            var names = new List<string>(2);
            if (item.RepairStation.Length > 0)
            {
                names.Add(item.RepairStation);
            }
            if (item.CraftStation.Length > 0 && item.CraftStation != item.RepairStation)
            {
                names.Add(item.CraftStation);
            }
            // With no station name at all, the item has no recipe to repair by.
            if (names.Count == 0)
            {
                reason = RepairReason.NoRecipe;
                return false;
            }
            RepairStationFacts best = default;
            bool haveBest = false;
            bool bestReady = false;
            foreach (string name in names)
            {
                stationBuffer.Clear();
                CraftingStation.FindStationsInRange(name, here, radius, stationBuffer);
                foreach (CraftingStation candidate in stationBuffer)
                {
                    if (!candidate)
                    {
                        continue;
                    }
                    RepairStationFacts facts = Facts(candidate);
                    bool ready = RepairRules.StationVerdict(item, facts) == RepairReason.Ok;
                    if (!haveBest || (ready && !bestReady) || (ready == bestReady && facts.Distance < best.Distance))
                    {
                        best = facts;
                        haveBest = true;
                        bestReady = ready;
                    }
                }
            }
            stationBuffer.Clear();
            if (haveBest)
            {
                station = best;
                reason = RepairReason.Ok;
                // The winner also becomes the owner's currentStation.
                owner.currentStation = StationById(best.Id);
                return true;
            }
            foreach (string name in names)
            {
                stationBuffer.Clear();
                // With nothing in radius, a matching station within 120 m changes the reason to
                // StationTooFar.
                CraftingStation.FindStationsInRange(name, here, 120f, stationBuffer);
                if (stationBuffer.Count > 0)
                {
                    reason = RepairReason.StationTooFar;
                }
            }
            stationBuffer.Clear();
            return false;
        }

        bool IRepairWorld.TryFindStation(in RepairItemFacts item, float radius, out RepairStationFacts station, out RepairReason reason) =>
            TryFindStation(item, radius, out station, out reason);
    }

    // Asks the building system for a shelter over a station that lacks only
    // its roof, and parks the order until the roof stands.
    private DialogueExecutionResult? BeginShelter(CraftingStation? station, RepairScope scope)
    {
        // Null means the shelter does not apply and the caller handles the order itself.
        var building = GetComponent<CompanionBuilding>();
        if (building == null || station == null || !station || !FieldShelterNative.RoofMissing(station!))
        {
            return null;
        }
        // A zero-delta drive only asks whether the building system starts, refuses or does not
        // apply.
        FieldShelterStep step = building.DriveFieldShelter(station!, 0.0f, out _, out _, out _, out string text);
        if (step == FieldShelterStep.Refused)
        {
            return DialogueExecutionResult.Rejected(text);
        }
        if (step != FieldShelterStep.Working)
        {
            return null;
        }
        // Any running errand is cancelled, because the order now waits on the roof.
        if (errand.Running)
        {
            errand.Cancel(RepairReason.Cancelled, Time.time);
        }
        shelterPending = true;
        shelterStation = station;
        shelterScope = scope;
        shelterCommand = view.GetZDO().GetLong("lc_last_command", 0L);
        shelterOwner = view.GetZDO().GetOwner();
        status = text;
        lastResult = "";
        return DialogueExecutionResult.Accepted(text + " " + T("repair.shelter.then", "Когда навес будет готов, сразу починю. Материалы на ремонт не нужны.", "As soon as the shelter stands I will repair at once. The repair itself needs no materials."));
    }

    // Drives the shelter until the roof stands, then starts the ordered
    // repair with the recorded scope.
    private bool ShelterTick(float dt, bool combat, out bool move, out Vector3 destination, out float stopDistance, out string text)
    {
        // Returns true while the shelter steers the NPC or a refusal was just concluded. It
        // returns false during combat, when the shelter is dropped, or once the repair begins.
        move = false;
        destination = transform.position;
        stopDistance = 0.5f;
        text = status;
        var building = GetComponent<CompanionBuilding>();
        if (building == null || shelterStation == null || !shelterStation || !CommanderGate())
        {
            shelterPending = false;
            return false;
        }
        if (combat)
        {
            return false;
        }
        FieldShelterStep step = building.DriveFieldShelter(shelterStation!, dt, out move, out destination, out stopDistance, out text);
        status = text;
        if (step == FieldShelterStep.Working)
        {
            return true;
        }
        // Done while the roof is still missing keeps waiting.
        if (step == FieldShelterStep.Done && FieldShelterNative.RoofMissing(shelterStation!))
        {
            return true;
        }
        shelterPending = false;
        if (step == FieldShelterStep.Refused)
        {
            lastResult = text;
            concludedPending = true;
            concludedAt = Time.time;
            move = false;
            return true;
        }
        move = false;
        world.Refresh(markTask: false);
        // The repair is begun with the asking command's id, so reset checks still tie it to that
        // order.
        if (errand.Begin(RepairPermission.Order, shelterScope, 40f, shelterCommand, Time.time, out _))
        {
            BeginState(fromTask: false);
        }
        return false;
    }

    // Autonomous upkeep under the standing permission, checked every 3 s,
    // only while the commander is close and a usable station is near.
    private void MaybeStartStanding(bool combat)
    {
        // Needs the Standing permission, Follow mode and the commander within 30 m. The station
        // must be within 25 m of the NPC and 40 m of the player.
        if (combat || Time.time < autoCheckAt || StandingPermission != RepairPermission.Standing)
        {
            return;
        }
        autoCheckAt = Time.time + 3.0f;
        if (body.Mode != CompanionMode.Follow || !CommanderGate() || body.InventoryMutationLocked || body.InAttack())
        {
            return;
        }
        Player player = Player.m_localPlayer;
        if (Vector3.Distance(player.transform.position, transform.position) > 30f)
        {
            return;
        }
        world.Refresh(markTask: false);
        float now = Time.time;
        int index = RepairRules.SelectItem(world, RepairPermission.Standing, RepairScope.All, ledger, now, out RepairReason reason);
        if (index < 0)
        {
            return;
        }
        RepairItemFacts item = world.GetItem(index);
        if (!world.TryFindStation(item, 25.0f, out RepairStationFacts station, out reason)
            || RepairRules.StationVerdict(item, station) != RepairReason.Ok)
        {
            return;
        }
        CraftingStation? selected = world.StationById(station.Id);
        if (!selected || Vector3.Distance(player.transform.position, selected!.transform.position) > 40f)
        {
            return;
        }
        // The id changes with each new command and every 900 s. For command 5 at time 1900 it is 5
        // × 31 + 2 = 157.
        long epoch = view.GetZDO().GetLong("lc_last_command", 0L) * 31 + (long)(now / 900f);
        if (errand.Begin(RepairPermission.Standing, RepairScope.All, 25.0f, epoch, now, out reason))
        {
            currentStation = selected;
            BeginState(fromTask: false);
        }
    }
}
