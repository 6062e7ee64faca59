/*
 * Works out which kinds of unfinished work still hold a dead companion's body, records and reports
 * those holds, and lets the commander approve a release or list kept bodies. Each HoldAtDeath
 * probe reads one feature's saved bytes from the ZDO, and NoteDeathHold stores the combined result
 * under lc_dead_hold_v1. KeptBodyLine and DeathReleaseRequest later read that stored value back.
 * The rest of the file arms a commander goal portion as a forage command on this body, and
 * ReadGoalPortion lets the caller that armed it poll its progress.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Death;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionHumanoid : Humanoid, Interactable
    {
        /// <summary>
        /// Returns None when there is no economy component, and the heavier EconomyJournal hold
        /// whenever a pending operation exists, the death identity can't be read, the codec says
        /// retained death is required, or anything throws. Only a clean check gives the lighter
        /// EconomyLatch.
        /// </summary>
        private DeathHold EconomyHoldAtDeath()
        {
            try
            {
                var economy = GetComponent<CompanionEconomy>();
                if (economy == null) return DeathHold.None;
                if (economy.HasPendingOperation) return DeathHold.EconomyJournal;
                if (!DeathIdentity(out var world, out var owner)) return DeathHold.EconomyJournal;
                return EconomyCodec.RequiresRetainedDeath(m_nview.GetZDO().GetByteArray("lc_economy_v1"), world, owner)
                    ? DeathHold.EconomyJournal : DeathHold.EconomyLatch;
            }
            catch (Exception) { return DeathHold.EconomyJournal; }
        }

        /// <summary>
        /// Follows the same shape as the economy probe. A missing lc_build_v1 record gives
        /// BuildingMemory, and so does a decoded plan whose parts all pass BuildPartMayMoveItems as
        /// false. A persistence error, an identity or decode failure, or any part whose status may
        /// move items gives BuildingJournal.
        /// </summary>
        private DeathHold BuildingHoldAtDeath()
        {
            try
            {
                var building = GetComponent<CompanionBuilding>();
                if (building == null) return DeathHold.None;
                if (building.PersistenceError || !DeathIdentity(out long world, out string owner))
                    return DeathHold.BuildingJournal;
                var bytes = m_nview.GetZDO().GetByteArray("lc_build_v1");
                if (bytes == null) return DeathHold.BuildingMemory;
                if (!BuildingPlanCodec.TryDecode(bytes, world, owner, Commander, out var plan, out _) || plan == null)
                    return DeathHold.BuildingJournal;
                foreach (var part in plan.Parts)
                    if (DeathHoldRules.BuildPartMayMoveItems(part.Status))
                        return DeathHold.BuildingJournal;
                return DeathHold.BuildingMemory;
            }
            catch (Exception) { return DeathHold.BuildingJournal; }
        }

        /// <summary>
        /// Unlike the other probes this one never returns None, because it checks no component. A
        /// body with no lc_station_build_v1 bytes still carries StationBuildBookkeeping.
        /// </summary>
        private DeathHold StationBuildHoldAtDeath()
        {
            try
            {
                if (!DeathIdentity(out long world, out string owner)) return DeathHold.StationBuildJournal;
                var bytes = m_nview.GetZDO().GetByteArray("lc_station_build_v1");
                if (bytes == null) return DeathHold.StationBuildBookkeeping;
                if (!StationJournalCodec.TryDecode(bytes, world, owner, Commander,
                        out var journal, out _) || journal == null)
                    return DeathHold.StationBuildJournal;
                foreach (var part in journal.Parts)
                    if (DeathHoldRules.BuildPartMayMoveItems(part.Status)) return DeathHold.StationBuildJournal;
                return DeathHold.StationBuildBookkeeping;
            }
            catch (Exception) { return DeathHold.StationBuildJournal; }
        }

        /// <summary>
        /// Three sources can report a pending smelt: the live component's current record, the
        /// legacy lc_smelt_v1 bytes, and the smelt part of lc_station_processing_v1. Any one of
        /// them, or a decode that throws, gives SmeltJournal.
        /// </summary>
        private DeathHold SmelterHoldAtDeath()
        {
            try
            {
                var smelter = GetComponent<CompanionSmelter>();
                if (smelter == null) return DeathHold.None;
                if (smelter.PersistenceError || smelter.CurrentRecord?.Pending != null ||
                    !DeathIdentity(out long world, out string owner)) return DeathHold.SmeltJournal;
                var zdo = m_nview.GetZDO();
                var legacy = zdo.GetByteArray("lc_smelt_v1");
                if (legacy != null && SmeltRecordCodec.Decode(legacy, world, owner).Pending != null)
                    return DeathHold.SmeltJournal;
                var fireplaces = zdo.GetByteArray("lc_station_processing_v1");
                if (fireplaces != null && StationProcessingCodec.Decode(fireplaces, world, owner).Smelt.Pending != null)
                    return DeathHold.SmeltJournal;
                return DeathHold.SmeltBookkeeping;
            }
            catch (Exception) { return DeathHold.SmeltJournal; }
        }

        /// <summary>
        /// Writes the hold mask only when it differs from the stored int, so repeated calls don't
        /// rewrite an unchanged ZDO value. The diagnostic is logged only when the mask changes from
        /// deathHoldNoted. The commander message is sent only for retain verdicts and only when
        /// ShouldTell allows it for the current retry count.
        /// </summary>
        private void NoteDeathHold(DeathHold holds, DeathHoldVerdict verdict)
        {
            try
            {
                var zdo = m_nview.GetZDO();
                if (zdo.GetInt("lc_dead_hold_v1", 0) != (int)holds) zdo.Set("lc_dead_hold_v1", (int)holds);
                if (holds != deathHoldNoted)
                {
                    deathHoldNoted = holds;
                    // These are the light holds that are dropped along with the body. The log
                    // lists them apart from the blocking set so both parts of the mask are
                    // visible.
                    var natural = holds & (DeathHold.DialogueMemory | DeathHold.BuildingMemory | DeathHold.ScoutMemory
                        | DeathHold.ForagingReceipt | DeathHold.CollectReceipt | DeathHold.EconomyLatch | DeathHold.SmeltBookkeeping
                        | DeathHold.StationBuildBookkeeping | DeathHold.BaseKeepingReceipt | DeathHold.CookingLedger
                        | DeathHold.BrewingCustody | DeathHold.FishingReceipt | DeathHold.TradeLedger);
                    CompanionDiagnostics.Record(this, "death-hold", "verdict=" + verdict
                        + "; keeps=" + string.Join(",", DeathHoldRules.Names(DeathHoldRules.Blocking(holds)))
                        + (natural == DeathHold.None ? "" : "; let go with the body (no unit in flight): "
                            + string.Join(",", DeathHoldRules.Names(natural))));
                }
                if (verdict != DeathHoldVerdict.RetainState && verdict != DeathHoldVerdict.RetainJournal) return;
                var blocking = DeathHoldRules.Blocking(holds);
                if (!DeathHoldRules.ShouldTell(deathHoldTold, blocking, DeathRetryAttempts)) return;
                // Remembering the blocking set that was last told lets ShouldTell hold back
                // repeats of the same message.
                deathHoldTold = blocking;
                var place = transform.position;
                TellCommander(SoulSay("soul.hold.kept", DeathHoldWords(blocking),
                    Whole(place.x), Whole(place.z)));
            }
            catch (Exception) { }
        }

        /// <summary>The reasons a death is kept, read plainly.</summary>
        internal static string DeathHoldWords(DeathHold blocking)
        {
            // Groups the blocking bits into at most three phrases (state, incident, journal)
            // joined with "; ". A mask that holds only light holds gives an empty string.
            var words = new List<string>();
            if ((blocking & (DeathHold.StateNotReady | DeathHold.StateDamaged | DeathHold.SurvivalFailed | DeathHold.Skills)) != 0)
                words.Add(SoulSay("soul.hold.state",
                    string.Join(", ", DeathHoldRules.Names(blocking & (DeathHold.StateNotReady | DeathHold.StateDamaged
                        | DeathHold.SurvivalFailed | DeathHold.Skills)))));
            if ((blocking & DeathHold.IncidentJournal) != 0)
                words.Add(SoulSay("soul.hold.incident"));
            if ((blocking & (DeathHold.EconomyJournal | DeathHold.SmeltJournal | DeathHold.BuildingJournal
                | DeathHold.StationBuildJournal)) != 0)
                words.Add(SoulSay("soul.hold.journal",
                    string.Join(", ", DeathHoldRules.Names(blocking & (DeathHold.EconomyJournal | DeathHold.SmeltJournal
                        | DeathHold.BuildingJournal | DeathHold.StationBuildJournal)))));
            return string.Join("; ", words);
        }

        /// <summary>
        /// Sets the archived flag first and reads it back, returning false if the write did not
        /// take. If the body has an incident and the soul return can't be scheduled, the flag is
        /// cleared again so the body is not left archived without a respawn.
        /// </summary>
        private bool ArchiveDeadBody(DeathBeginResult record)
        {
            var zdo = m_nview.GetZDO();
            zdo.Set("lc_dead_archived_v1", true);
            if (!zdo.GetBool("lc_dead_archived_v1", false)) return false;
            var incident = record?.Incident;
            if (incident != null && !ScheduleSoulReturn(incident))
            {
                zdo.Set("lc_dead_archived_v1", false);
                return false;
            }
            var place = transform.position;
            CompanionDiagnostics.Record(this, "death-hold", "archived by the commander; holds="
                + string.Join(",", DeathHoldRules.Names(StoredDeathHolds))
                + "; respawn " + (incident != null ? "scheduled" : "not scheduled (no incident)"));
            TellCommander(SoulSay(incident != null ? "soul.hold.archived" : "soul.hold.archived.noincident",
                Whole(place.x), Whole(place.z)));
            return true;
        }

        /// <summary>
        /// Release takes two steps. A call without confirm stamps deathReleaseOfferedAt and
        /// describes the outcome. A confirming call must follow within RoleNoteSeconds * 5 unscaled
        /// seconds; for example, a RoleNoteSeconds of 10 gives a 50-second window. The call is
        /// refused unless this client owns a valid, dead body.
        /// </summary>
        internal string DeathReleaseRequest(bool confirm)
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !IsDead())
                return SoulSay("soul.console.release.none");
            if (DeathArchived) return SoulSay("soul.console.release.archived");
            var holds = StoredDeathHolds;
            var blocking = DeathHoldRules.Blocking(holds);
            string name = GraveOwnerName();
            // With nothing blocking, the death is only finishing, so there is nothing to release
            // and the held line is shown instead.
            if (blocking == DeathHold.None)
            {
                var place = transform.position;
                return SoulSay("soul.console.held", name, Whole(place.x), Whole(place.z),
                    SoulSay("soul.hold.finishing"));
            }
            if (!confirm)
            {
                deathReleaseOfferedAt = Time.unscaledTime;
                // Decide is asked with approval assumed true, so the offer describes what
                // confirming would do: archive the body, or keep a journal.
                var decision = DeathHoldRules.Decide(holds, true) == DeathHoldVerdict.Archive
                    ? SoulSay("soul.release.what.archive", DeathHoldWords(blocking))
                    : SoulSay("soul.release.what.journal", DeathHoldWords(blocking));
                return SoulSay("soul.console.release.offer", name, decision);
            }
            if (deathReleaseOfferedAt < 0f || Time.unscaledTime - deathReleaseOfferedAt > RoleNoteSeconds * 5f)
                return SoulSay("soul.console.release.expired");
            // Resetting the stamp to -1 makes one offer good for one approval only. Zeroing the
            // retry count lets RetryDeathFinish start over with the approval set.
            deathReleaseOfferedAt = -1f;
            deathReleaseApproved = true;
            DeathRetryAttempts = 0;
            CompanionDiagnostics.Record(this, "death-hold", "release approved by the commander; holds="
                + string.Join(",", DeathHoldRules.Names(holds)));
            RetryDeathFinish();
            return SoulSay("soul.console.release.done", name);
        }

        /// <summary>
        /// GetAllZDOsWithPrefabIterative keeps adding to the list and returns true once every
        /// sector has been walked. The loop is capped at 10000 calls. The result holds only bodies
        /// of this commander that are flagged retained or archived; without a ZDOMan it is empty.
        /// </summary>
        internal static List<ZDO> KeptBodies(long commander)
        {
            var all = new List<ZDO>();
            var kept = new List<ZDO>();
            int sector = 0;
            if (ZDOMan.instance == null) return kept;
            for (int i = 0; i < 10000; i++)
            {
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative("Altarex_LivingCompanion_v1", all, ref sector)) break;
            }
            foreach (var zdo in all)
            {
                if (zdo.GetLong(CommanderKey, 0L) != commander) continue;
                if (zdo.GetBool("lc_dead_retained", false) ||
                    zdo.GetBool("lc_dead_archived_v1", false)) kept.Add(zdo);
            }
            return kept;
        }

        /// <summary>
        /// The display name is the stored NPC name, else the first 8 characters of lc_id, else "?".
        /// Archived bodies are reported before any hold is read.
        /// </summary>
        internal static string KeptBodyLine(ZDO zdo)
        {
            var place = zdo.GetPosition();
            string id = zdo.GetString("lc_id");
            string kept = zdo.GetString("lc_npc_name");
            string name = kept.Length > 0 ? kept
                : (id.Length >= 8 ? id.Substring(0, 8) : "?");
            if (zdo.GetBool("lc_dead_archived_v1", false))
                return SoulSay("soul.console.archived", name, Whole(place.x), Whole(place.z));
            var blocking = DeathHoldRules.Blocking(
                DeathHoldRules.FromStored(zdo.GetInt("lc_dead_hold_v1", 0)));
            return SoulSay("soul.console.held", name, Whole(place.x), Whole(place.z),
                blocking == DeathHold.None ? SoulSay("soul.hold.finishing") : DeathHoldWords(blocking));
        }

        /// <summary>Accepts or refuses a portion of a commander-scoped goal.</summary>
        internal GoalArmResult TryArmGoalPortion(string prefab, int limit, float radius, Vector3 anchor,
            out long nonce, out string reason, bool handOnly = false)
        {
            nonce = 0L;
            reason = "";
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsDead() || !StateReady
                || PersistenceError || Survival.Failed || InventoryMutationLocked || Player.m_localPlayer == null
                || Player.m_localPlayer.IsDead() || Player.m_localPlayer.GetPlayerID() != Commander
                || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0 || lastCommand == long.MaxValue)
            {
                reason = "state";
                return GoalArmResult.NotReady;
            }
            var mode = Mode;
#pragma warning disable IDE0055
            // Build mode is accepted only while the building component reports an open trip. Apart
            // from that, only Follow, Stay, Guard and Forage can take a portion.
            bool tripOpen = mode == CompanionMode.Build
                && GetComponent<CompanionBuilding>() is CompanionBuilding building && building.TripOpen;
#pragma warning restore IDE0055
            if (mode != CompanionMode.Follow && mode != CompanionMode.Stay
                && mode != CompanionMode.Guard && mode != CompanionMode.Forage && !tripOpen)
            {
                reason = "mode"; return GoalArmResult.Busy;
            }
            bool prefabLegacy = TargetGatherFilter.IsLegacy(prefab);
            bool harvestable = false;
            // A non-legacy prefab must be known to the native resource plan. If it is a harvest
            // and handOnly is false, the held tools must pass the gate, otherwise the result is
            // NeedTool with the gate's message.
            if (!prefabLegacy)
            {
                if (!NativeResourceLive.TryGet(out var native)) { reason = "items"; return GoalArmResult.NotReady; }
                var plan = native.Plan(prefab);
                if (!plan.Known) { reason = "no-source: " + plan.Reason; return GoalArmResult.Refused; }
                harvestable = plan.IsHarvest;
                if (harvestable && !handOnly)
                {
                    var gate = native.Gate(prefab, NativeResourceLive.HeldTools(m_inventory));
                    if (!gate.Allowed) { reason = gate.Message;
                        CompanionDiagnostics.RecordDecision(this, "goal-portion", "refused: prefab=" + prefab
                            + "; " + gate.Message); return GoalArmResult.NeedTool; }
                }
            }
            // Limits are inclusive: limit from 1 to 20, radius from 12 to 64 and finite, and the
            // anchor must be finite. A radius of 10 or a limit of 0 is refused with reason
            // "request".
            if (!TargetGatherFilter.Supported(prefab)
                || limit < 1 || limit > 20
                || float.IsNaN(radius) || float.IsInfinity(radius)
                || radius < 12f || radius > 64f
                || !BuildingPlan.FinitePosition(anchor.x, anchor.y, anchor.z)) { reason = "request"; return GoalArmResult.Refused; }
            var item = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            // The item lookup above is null both when ObjectDB is missing and when the prefab has
            // no ItemDrop. This check tells the two apart: a missing ObjectDB means not ready,
            // while an unknown item or a quest item is refused.
            if (ObjectDB.instance == null) { reason = "items"; return GoalArmResult.NotReady; }
            if (item == null || item.m_itemData.m_shared.m_questItem) { reason = "item"; return GoalArmResult.Refused; }
            var foraging = GetComponent<CompanionForaging>();
            if (foraging == null || !foraging.ReadyForControl || foraging.InventoryHoldRequired)
            { reason = "forage"; return GoalArmResult.NotReady; }
            var zdo = m_nview.GetZDO();
            long owner = zdo.GetOwner();
            // Keeps command ticks strictly increasing. If lastCommand is already ahead of the
            // clock, for example lastCommand = now + 5, the new value is lastCommand + 1.
            long commandTicks = Math.Max(DateTime.UtcNow.Ticks, lastCommand + 1L);
            long world = ZNet.instance.GetWorldUID();
            string id = zdo.GetString("lc_id");
            // The pending flag is raised before any command or target bytes are written. It is
            // cleared further down only after every check passes, so each earlier return or
            // exception leaves it set.
            zdo.Set(GatherTargetPendingKey, true);
            try
            {
                ApplyCommand(Player.m_localPlayer, 6, commandTicks);
                zdo.Set("lc_anchor", anchor);
                // This is read after ApplyCommand. The verification below requires it to equal
                // commandTicks, so ApplyCommand must have stored this command's ticks under the
                // requested-command key.
                long task = zdo.GetLong("lc_forage_requested_command");
                var filter = new TargetGatherFilter
                {
                    World = world,
                    Npc = id,
                    Author = Commander,
                    Task = task,
                    Prefab = prefab,
                    Limit = limit,
                    Radius = radius
                };
                if (!filter.Valid) { reason = "filter"; return GoalArmResult.Refused; }
                var filterBytes = filter.Encode();
                zdo.Set(GatherTargetKey, filterBytes);
                byte[] planBytes = null;
                ForageHarvestKind kind = 0;
                // A harvest plan is written only when a harvest kind is known: legacy prefabs look
                // it up by prefab, and others only if the native plan marked them as a harvest.
                // The plan carries its own copy of the filter bytes.
                if (!handOnly)
                {
                    var kindKnown = prefabLegacy
                        ? ForageHarvestPlan.TryKind(prefab, out kind)
                        : harvestable && ForageHarvestPlan.TryKindFor(prefab, out kind);
                    if (kindKnown)
                    {
                        var plan = new ForageHarvestPlan
                        {
                            World = world,
                            Npc = id,
                            Author = Commander,
                            Task = task,
                            Kind = kind,
                            Prefab = prefab,
                            Limit = limit,
                            Radius = radius,
                            FilterBytes = (byte[])filterBytes.Clone()
                        };
                        planBytes = plan.Encode();
                        zdo.Set(HarvestPlanKey, planBytes);
                    }
                }
                SaveState();
                ForageHarvestPlan active;
                // After SaveState the write is trusted only if ownership and both command stamps
                // are unchanged and no persistence or survival failure appeared. The stored filter
                // and plan bytes must match what was written, and the plan must read back as
                // active exactly when one was written. The saved inventory must also equal a fresh
                // capture.
                if (!m_nview.IsValid() || !m_nview.IsOwner() || zdo.GetOwner() != owner
                    || task != commandTicks || zdo.GetLong("lc_last_command") != commandTicks
                    || PersistenceError || Survival.Failed
                    || !zdo.GetByteArray(GatherTargetKey, null).AsSpan()
                        .SequenceEqual(filterBytes.AsSpan())
                    || (planBytes != null && !zdo.GetByteArray(HarvestPlanKey, null).AsSpan()
                        .SequenceEqual(planBytes.AsSpan()))
                    || !ForageHarvestPlan.TryReadActive(
                        zdo.GetByteArray(HarvestPlanKey, null),
                        zdo.GetByteArray(GatherTargetKey, null),
                        world, id, Commander, task, out active, out _)
                    || (planBytes == null) != (active == null)
                    || !CaptureInventoryBytes().AsSpan().SequenceEqual(
                        (zdo.GetByteArray(InventoryKey, null) ?? Array.Empty<byte>()).AsSpan()))
                { reason = "save"; return GoalArmResult.Refused; }
                zdo.Set(GatherTargetPendingKey, false);
                // The cleared flag is read back. If it still reads true, the portion counts as not
                // armed.
                if (zdo.GetBool(GatherTargetPendingKey, false)) { reason = "gate"; return GoalArmResult.Refused; }
                // The nonce the caller gets back is the command's ticks. It is the portionToken
                // that ReadGoalPortion later compares against the forage keys.
                nonce = commandTicks;
                CompanionDiagnostics.RecordDecision(this, "goal-portion", "armed: prefab=" + prefab
                    + "; limit=" + limit + "; radius=" + radius.ToString("0") + "; task=" + task);
                return GoalArmResult.Armed;
            }
            catch (Exception e) { reason = e.GetType().Name; return GoalArmResult.Refused; }
        }

        /// <summary>Reads the body's portion state for the caller that armed it.
        /// <c>Superseded</c> means another command or portion owns the body now;
        /// <c>Active</c> implies the same body is still foraging for this portion.</summary>
        internal void ReadGoalPortion(long portionToken, long ownCommand,
            out bool superseded, out bool active, out int collected)
        {
            superseded = false;
            active = false;
            collected = 0;
            // All outputs stay false or zero for a missing or invalid view, or for a token that is
            // zero or negative.
            if (m_nview == null || !m_nview.IsValid() || portionToken <= 0L) return;
            var zdo = m_nview.GetZDO();
            long requested = zdo.GetLong("lc_forage_requested_command");
            long commanded = zdo.GetLong("lc_forage_command");
            long last = zdo.GetLong("lc_last_command");
            // The portion is superseded if the requested forage command has moved on, or if the
            // caller passes its own command and the last command differs. For example, token 500,
            // requested 500, last 501 and ownCommand 500 gives superseded.
            superseded = requested != portionToken || (ownCommand != 0L && last != ownCommand);
            // Collected counts only while the running forage command is this token, and is clamped
            // at zero. Active also requires the body to still be in Forage mode.
            collected = commanded == portionToken ? Math.Max(0, zdo.GetInt("lc_forage_collected")) : 0;
            active = !superseded && Mode == CompanionMode.Forage;
        }
    }
}
